namespace Microsoft.MT.Common.Tokenization
{
    /// <summary>
    /// One factoid found in a sentence: its type, its source text, its translation and its position.
    /// Its class token ("$" + type name) stands for it in the decoder's strings.
    /// </summary>
    public class Factoid
    {
        private FactoidType m_type;
        private string m_source;

        public Factoid(FactoidType type, string source, string target, int position)
        {
            m_type = type;
            m_source = source;
        }

        /// <summary>True for the types that are factoids (not none, Default or AllUnsure).</summary>
        public static bool IsAFactoid(FactoidType ft)
        {
            return ft != FactoidType.none && ft != FactoidType.Default && ft != FactoidType.AllUnsure;
        }

        /// <summary>True for the markup-tag types.</summary>
        public static bool IsTag(FactoidType ft)
        {
            return ft == FactoidType.began || ft == FactoidType.endan || ft == FactoidType.beganend ||
                   ft == FactoidType.htmltag || ft == FactoidType.xmltag;
        }

        /// <summary>The class token of a factoid type, e.g. "$number".</summary>
        public static string FClassName(FactoidType ft)
        {
            // Enum ToString gives the member name, so renaming a FactoidType member changes its
            // token; an undefined value gives its digits, e.g. "$42".
            return "$" + ft.ToString();
        }

        /// <summary>The string that stands for this factoid in the decoder's input under the representation r.</summary>
        public string RawDecoderString(FResult.representation r)
        {
            // Ordered comparison: any value at or above Full gives the class token, and only lower
            // ones give the source text.
            return r >= FResult.Symbols.Full ? FClassName(m_type) : m_source;
        }
    }
}
