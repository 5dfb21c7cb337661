using System;
using System.Collections.Generic;

namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// IAlphabet interface describes streams of atomic labels that the automaton
    /// accepts as input / generates as output.
    /// </summary>
    public interface IAlphabet
    {
        /// <summary>
        /// Enumerate the labels in this alphabet
        /// </summary>
        IEnumerable<LabelId> Labels
        {
            // Encode may add a label, so the set enumerated here can grow. Lookup answers without
            // adding anything, and GetSymbol maps a label back to the string it was encoded from.
            get;
        }
        /// <summary>
        /// Associate a label with a label string.  If a label has not already been
        /// associated with this string, create an association.
        /// </summary>
        /// <param name="symbol">The symbol</param>
        /// <returns>Either existing or new label.</returns>
        LabelId Encode(String symbol);

        /// <summary>
        /// Return the label associated with a symbol.  If a label has not been
        /// associated with this symbol, return Label.InvalidLabel.
        /// </summary>
        /// <param name="symbol">Symbol for which to lookup label id.</param>
        /// <returns>The label or Label.InvalidLabel</returns>
        LabelId Lookup(String symbol);

        /// <summary>
        /// Return the string associated with this label
        /// </summary>
        /// <param name="lid">Label for which to return symbol</param>
        /// <returns>String associated with that label</returns>
        string GetSymbol(LabelId lid);
    }
}
