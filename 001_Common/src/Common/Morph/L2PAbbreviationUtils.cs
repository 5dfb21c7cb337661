using System.Collections.Generic;
using System.Linq;
using Common.Text;
using Common.Collections;

namespace Common.Morph
{
	/// <summary>
	/// Utilities for parsing abbreviations, especially all-letters words
	/// </summary>
	public class L2PAbbreviationUtils
	{
		IVocab m_voc;
		TranslationTable m_ttable;
		FeatureHandler m_fh;
		MonoDecoder m_decoder;

		public L2PAbbreviationUtils(IVocab v)
		{
			m_voc = v;
			
			// our feature handler is basically a stub for deriving scores
			m_fh = new FeatureHandler(0, 0, false, "null", m_voc);

			// hand-build ttable from nothing
			// this is a bit of a cheat to get it to do what we want
			m_ttable = new TranslationTable(m_voc);
			// Each row maps one letter to its spoken letter name as space-separated phones.
			foreach (Pair<string, string> pair in 
				RomanjiiUtils.PairsFrom2DArray<string>(letterNames))
			{
				m_ttable.Add(pair.First, pair.Second);
			}

			// get a decoder
			m_decoder = new MonoDecoder(1, m_ttable, m_fh, m_voc);
		}

		public Derivation Align(string sSrc, string sTarget)
		{
			SourceSequence ss = new SourceSequence(sSrc.TokenizeToArray(m_voc));
			IList<int> pTarget = sTarget.TokenizeToArray(m_voc);
			Derivation dRet = m_decoder.Decode(ss, pTarget);
			// Returns null unless the decoded output is exactly sTarget as a string, spacing
			// included.
			if (dRet.Output(m_voc) == sTarget) { return dRet; }
			return null;
		}

		static string[,] letterNames = new string[,]{
/*a*/{"a", "ey"},
/*b*/{"b", "b iy"},
/*c*/{"c", "s iy"},
/*d*/{"d", "d iy"},
/*e*/{"e", "iy"},
/*f*/{"f", "eh f"},
/*g*/{"g", "jh iy"},
/*h*/{"h", "ey ch"},
/*i*/{"i", "ay"},
/*j*/{"j", "jh ey"},
/*k*/{"k", "k ey"},
/*l*/{"l", "eh l"},
/*m*/{"m", "eh m"},
/*n*/{"n", "eh n"},
/*o*/{"o", "ow"},
/*p*/{"p", "p iy"},
/*q*/{"q", "k y uw"},
/*r*/{"r", "aa r"},
/*s*/{"s", "eh s"},
/*t*/{"t", "t iy"},
/*u*/{"u", "y uw"},
/*v*/{"v", "v iy"},
/*w*/{"w", "d ah b ax l y uw"},
/*x*/{"x", "eh k s"},
/*y*/{"y", "w ay"},
/*z*/{"z", "z iy"}
		};
	}
}
