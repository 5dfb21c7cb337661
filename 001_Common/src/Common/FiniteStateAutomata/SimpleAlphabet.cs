/*
 * Keeps a two-way symbol table preloaded with eps and <other>. Encode gives each unseen string the
 * next list position as its id, Lookup only reads and throws on unknown symbols, and GetSymbol
 * maps an id back through the list.
 */
using System.Collections;
using System.Collections.Generic;

namespace Common.FiniteStateAutomata
{
	public class SimpleAlphabet : IAlphabet
	{
		Dictionary<string, LabelId> m_dict = new Dictionary<string, LabelId> { { "eps", LabelId.Epsilon }, { "<other>", LabelId.Other } };
		List<string> m_list = new List<string> { "eps", "<other>" };

		public IEnumerable<LabelId> Labels
		{
			// The order is that of the dictionary values, and the count includes the two preloaded
			// entries.
			get { return m_dict.Values; }
		}

		public string GetSymbol(LabelId lid)
		{
			if (lid.ID == LabelId.Epsilon.ID)
			{
				return "eps";
			}
			else
			{
				int id = lid.ID;
				if (id < 0 || id >= m_list.Count)
				{
					throw new UnknownLabelIdException(id + " out of bounds (" + m_list.Count + ")");
				}
				return m_list[id];
			}
		}

		public LabelId Encode(string symbol)
		{
			LabelId lid;
			if (m_dict.TryGetValue(symbol, out lid))
			{
				return lid;
			}
			else
			{
				// The new id equals the symbol's index in m_list, which GetSymbol relies on.
				lid.ID = m_list.Count;
				m_list.Add(symbol);
				m_dict[symbol] = lid;
				return lid;
			}
		}

        public LabelId Lookup(string symbol)
        {
            LabelId lid;
            if (m_dict.TryGetValue(symbol, out lid))
            {
                return lid;
            }
            else
            {
                throw new UnknownSymbolException();
            }            
        }
	}
}
