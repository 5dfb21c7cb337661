/*
 * Derives every output and intermediate file name for phrase-table building from one base
 * phrase-pair path. Each name appends fixed suffixes to that base, and ".gz" is added last when
 * the compressed flag set at construction is true, except for the parameter file.
 */
using System;
using System.Collections.Generic;
using Common.IO;

using BoolFeatures = System.Collections.Generic.IDictionary<string, bool>;
using DoubleFeatures = System.Collections.Generic.IDictionary<string, double>;

namespace Common.MT.PhraseExtraction
{
	public class PhraseTableBuilderFileNames
	{
		private string m_sPhrasePairFile;
		private bool m_fCompressed;
		public PhraseTableBuilderFileNames( string sPhrasePairFile, bool fCompressed )
		{
			m_sPhrasePairFile = sPhrasePairFile;
			m_fCompressed = fCompressed;
		}
		public string IntermediateFile( int pass, bool fSorted )
		{
			return IntermediateFile( pass, fSorted, false );
		}
		public string IntermediateFile( int pass, bool fSorted, bool multipleFiles )
		{
			// For base "pp" and pass 2 with multipleFiles true, this gives "pp.*.pass2". Pass 3
			// gives "pp.counts" instead of a pass suffix.
			string sFile = m_sPhrasePairFile +
							( multipleFiles ? ".*" : "" ) +
							( pass == 3 ? ".counts" : String.Format( ".pass{0}", pass ) );
			if ( fSorted ) sFile += ".sorted"; 
			if ( m_fCompressed ) sFile += ".gz"; 
			return sFile;
		}
		public string IntermediateFileSorted( string filename )
		{
			// A trailing ".gz" is removed first so that ".sorted" comes before it. When
			// compressed, "x.pass1.gz" becomes "x.pass1.sorted.gz".
			string sFile = filename.EndsWith( @".gz" ) ? filename.Remove( filename.Length - @".gz".Length ) : filename;
			sFile += ".sorted";
			if ( m_fCompressed ) sFile += ".gz";
			return sFile;
		}
		public string ParameterFile()
		{
			return m_sPhrasePairFile + ".phraseExtractionParameters";
		}
		public string SortedOriginalTableFile()
		{
			string sFile = m_sPhrasePairFile + ".orig.sorted";
			if ( m_fCompressed ) sFile += ".gz"; 
			return sFile;
		}
		public string  CountsNoAlignOrientFile()
		{
			string sFile = m_sPhrasePairFile + ".counts.noAlignOrient";
			if ( m_fCompressed ) sFile += ".gz"; 
			return sFile;
		}
	}
}
