/*
 * Builds a Derivation from a parse tree by tagging each terminal "O" when a constituent of two or
 * more terminals starts there (or, for END, ends there) and "C" otherwise. The word/tag pairs then
 * go to Derivation.ReadFromAlign with the stored feature handler.
 */
using System.Collections.Generic;

using Common.Morph;
using Common.Collections;

namespace Common.Parsing.ChartCellPruning
{
	class DerivFromTree
	{
		private IFeatureHandler m_fh;

		public DerivFromTree( IFeatureHandler fh )
		{
			m_fh = fh;
		}

		public enum Dtype
		{
			START,
			END
		}

		public Derivation BuildDerivFromTree( ParseTree pt, Dtype dtype )
		{
			Bitmask iSpans = new Bitmask();
			foreach ( ParseTree.Nonterminal nt in pt.Nonterminals )
			{
				// Right is exclusive, so one-terminal spans are skipped; Left 2 and Right 5 marks
				// position 2 for START and 4 for END.
				if ( nt.Left < nt.Right - 1 )
				{
					if( dtype == Dtype.START )
						iSpans[nt.Left] = true;
					if( dtype == Dtype.END )
						iSpans[nt.Right - 1] = true;
				}
			}

			int iPos = 0;
			List<Pair<string, string>> lpsAligns = new List<Pair<string, string>>( );
			foreach ( ParseTree.Terminal t in pt.Terminals )
			{
				string sAlign = "C";
				if ( iSpans[iPos] )
					sAlign = "O";
				lpsAligns.Add( new Pair<string, string>(
					t.Lex,
					sAlign ) );
				iPos++;
			}

			Derivation d = new Derivation( );
			d.ReadFromAlign( lpsAligns, m_fh );
			return d;
		}
	}
}
