using System;

namespace Microsoft.Research.Nlp
{
    /// <summary>
    /// Names an analysis as Type[/Format[/Implementation]]. A request may leave Format and Implementation out.
    /// </summary>
    public class AnalysisName : IComparable<AnalysisName>
    {
        public string Type { get; private set; }
        public string Format { get; private set; }
        public string Implementation { get; private set; }

        public AnalysisName(string type) : this(type, null, null) { }

        public AnalysisName(string type, string format) : this(type, format, null) { }

        public AnalysisName(string type, string format, string implementation)
        {
            Type = type;
            Format = format;
            Implementation = implementation;
        }

        /// <summary>
        /// True when this (provided) name satisfies the request: same type, and the same format and
        /// implementation wherever the request names them.
        /// </summary>
        public bool IsInstantiationOf(AnalysisName request)
        {
            return Type == request.Type
                && (request.Format == null || Format == request.Format)
                && (request.Implementation == null || Implementation == request.Implementation);
        }

        int Parts
        {
            get { return (Format == null ? 0 : 1) + (Implementation == null ? 0 : 1); }
        }

        /// <summary>
        /// More specific names (more parts given) sort first, then by ordinal name.
        /// </summary>
        public int CompareTo(AnalysisName other)
        {
            int c = other.Parts.CompareTo(Parts);
            return c != 0 ? c : string.CompareOrdinal(ToString(), other.ToString());
        }

        public override string ToString()
        {
            string s = Type;
            if (Format != null)
                s += "/" + Format;
            if (Implementation != null)
                s += "/" + Implementation;
            return s;
        }
    }
}
