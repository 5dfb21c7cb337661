using System;
using System.Collections.Generic;

namespace Common.Tagging
{
    /// <summary>
    /// The tokens of a sentence. Feature extractors look a few places left and right of a token: before the first
    /// token the sequence reads "[PRE]", after the last "[POST]".
    /// </summary>
    public class TokenSequence
    {
        private string[] m_tokens;

        public TokenSequence(string[] tokens)
        {
            m_tokens = tokens;
        }

        public int Count
        {
            get { return m_tokens.Length; }
        }

        public string this[int i]
        {
            get { return i < 0 ? "[PRE]" : i >= m_tokens.Length ? "[POST]" : m_tokens[i]; }
        }
    }

    /// <summary>
    /// A tagged sentence read from a line of "token|tag" items separated by spaces.
    /// </summary>
    public class TaggedSequence
    {
        public TokenSequence TokenSequence;
        public List<string> TagSequence = new List<string>();

        public TaggedSequence(string line)
        {
            string[] items = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string[] tokens = new string[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                int bar = items[i].LastIndexOf('|');
                tokens[i] = items[i].Substring(0, bar);
                TagSequence.Add(items[i].Substring(bar + 1));
            }
            TokenSequence = new TokenSequence(tokens);
        }
    }
}
