/*
 * LabelId is an ordered integer label id in which 0 is reserved for Epsilon and 1 for Other; an
 * IAlphabet turns symbol strings into these ids and back, and ToString(IAlphabet) joins the two
 * for printing.
 */
using System;

namespace Common.FiniteStateAutomata
{
    public struct LabelId : IComparable<LabelId>
    {
        public static readonly LabelId Epsilon = new LabelId(0);
        public static readonly LabelId Other = new LabelId(1);

        int m_id;
        public LabelId(int i)
        {
            m_id = i;
        }

        public int ID
        {
            get { return m_id; }
            set { m_id = value; }
        }

        /// <summary>
        /// Orders labels by raw id, so Epsilon (0) and Other (1) sort before any label with a
        /// larger id.
        /// </summary>
        public int CompareTo(LabelId other)
        {
            return m_id.CompareTo(other.m_id);
        }

        public override string ToString()
        {
            return ID.ToString();    
        }

        public string ToString(IAlphabet alphabet)
        {
            if (ID == Epsilon.ID) return Epsilon.ToString();
            if (ID == Other.ID) return Other.ToString();
            else return alphabet.GetSymbol(this);
        }
    }

    public interface IAlphabet
    {
        /// <summary>
        /// Converts the symbol to its corresponding integer-based id.
        /// </summary>
        LabelId Encode(string symbol);

        /// <summary>
        /// Gets the symbol associated with the specified id.
        /// </summary>
        string GetSymbol(LabelId id);
    }
}
