/*
 * Two exception types for analysis requests: one names a language without registered analyzers,
 * one carries the caller's message.
 */
using System;

namespace Microsoft.Research.Nlp
{
    public class UnsupportedLanguageException : Exception
    {
        public UnsupportedLanguageException(string language) : base("No analyzer is registered for language " + language) { }
    }

    public class UndefinedAnalyzerException : Exception
    {
        public UndefinedAnalyzerException(string message) : base(message) { }
    }
}
