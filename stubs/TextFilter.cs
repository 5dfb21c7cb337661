// Stand-in for TextFilter, the outside text-normalization library of the sentiment tools (not available): the
// filters SentimentAnalyzer chains before it extracts n-grams.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TextFilter
{
    /// <summary>
    /// Rewrites a text into a normalized form.
    /// </summary>
    public interface ITextFilter
    {
        string Filter(string text);
    }

    /// <summary>
    /// Collapses each run of white space into one blank and trims the ends.
    /// </summary>
    public class NormalizeWhitespaceFilter : ITextFilter
    {
        static readonly Regex Blanks = new Regex(@"\s+");

        public string Filter(string text)
        {
            return Blanks.Replace(text, " ").Trim();
        }
    }

    /// <summary>
    /// Writes every kind of double quote as " and every kind of single quote as '.
    /// </summary>
    public class NormalizeQuote : ITextFilter
    {
        static readonly Regex Doubles = new Regex("``|''|[\u201C\u201D\u201E\u201F\u00AB\u00BB]");
        static readonly Regex Singles = new Regex("[`\u2018\u2019\u201A\u201B]");

        public string Filter(string text)
        {
            return Singles.Replace(Doubles.Replace(text, "\""), "'");
        }
    }

    /// <summary>
    /// Replaces each number (digits, with decimal points or thousands separators) by the word NUM.
    /// </summary>
    public class NormalizeNumbersFilter : ITextFilter
    {
        static readonly Regex Numbers = new Regex(@"\d+([.,]\d+)*");

        public string Filter(string text)
        {
            return Numbers.Replace(text, "NUM");
        }
    }

    /// <summary>
    /// Lower-cases the text.
    /// </summary>
    public class LowercaseFilter : ITextFilter
    {
        public string Filter(string text)
        {
            return text.ToLowerInvariant();
        }
    }

    /// <summary>
    /// Runs its filters one after the other, in the order they were added.
    /// </summary>
    public class CompositeFilter : ITextFilter
    {
        private List<ITextFilter> m_filters = new List<ITextFilter>();

        public void AddFilter(ITextFilter filter)
        {
            m_filters.Add(filter);
        }

        public string Filter(string text)
        {
            foreach (ITextFilter filter in m_filters)
                text = filter.Filter(text);
            return text;
        }
    }
}
