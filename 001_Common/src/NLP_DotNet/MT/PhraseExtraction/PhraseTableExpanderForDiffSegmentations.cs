using DoubleDicts = System.Collections.Generic.Dictionary<string, System.Collections.Generic.KeyValuePair<string, double>[]>;
using System;
using Common.IO;
using System.Text;
using System.Collections.Generic;

namespace Common.MT.PhraseExtraction
{
	/// <summary>
	/// Provides a method that converts one segtation of phrase table to another segmentaion using a phrase dictionary
	/// </summary>
	public static class PhraseTableExpanderForDiffSegmentations
	{

		private static string[] m_ExpandPhraseTableDelimiter = new string[] { @"|||" };
		/// <summary>
		/// Expands the phrase table using a phrase dictionary.
		/// </summary>
		/// <param name="textPhraseTableIn">The input phrase table</param>
		/// <param name="textPhraseTableOut">The output phrase table</param>
		/// <param name="dict_untokenized">The words in a untokenized dictionary</param>
		/// <param name="dict_tokenized">The words in a tokenized dictionary</param>
		/// <param name="vqCodeBook">The vq code book</param>
		/// <param name="outputEncoding">The output encoding</param>
		public static void ExpandPhraseTable( string textPhraseTableIn, string textPhraseTableOut, string dict_untokenized, string dict_tokenized,
			string vqCodeBook, Encoding outputEncoding )
		{
			Dictionary<string, HashSet<string>> dict = ReadDictionary( new System.IO.StreamReader( dict_tokenized ), new System.IO.StreamReader( dict_untokenized ) );
			SimplePhraseTableStorage simplePhraseTableStorage = new SimplePhraseTableStorage( vqCodeBook );
			System.IO.StreamWriter textWriter = GZHelper.OpenWriterMaybeGZ( textPhraseTableOut, outputEncoding );
			using ( System.IO.StreamReader phraseTableReader = GZHelper.OpenReaderMaybeGZDetectEncoding( textPhraseTableIn, Encoding.UTF8 ) )
			{

				string line;
				while ( (line = phraseTableReader.ReadLine()) != null )
				{
					// At most four columns, so any further "|||" stays inside the last one. Fewer
					// than three is a format error.
					var cols = line.Split( m_ExpandPhraseTableDelimiter, 4, StringSplitOptions.RemoveEmptyEntries );
					if ( cols.Length < 3 ) throw new FormatException( "Bad phrase table line : " + line );

					cols = Array.ConvertAll( cols, x => x.Trim() );

					HashSet<string> list;
					// Only lines whose source phrase is a dictionary key are written. All other
					// lines are dropped.
					if ( dict.TryGetValue( cols[0], out list ) )
					{
						foreach ( string s in list )
						{
							// Each alternative segmentation gets its own pair with the same target
							// and features. A missing fourth column becomes empty.
							simplePhraseTableStorage.AppendPhrase( new SimplePhrasePair( s, cols[1] ), cols[2], cols.Length > 3 ? cols[3] : "" );
						}
					}
				}
			}
			// Output is written only after the whole input has been read, in the order the storage
			// gives.
			foreach ( var l in simplePhraseTableStorage.OrderedStorage )
			{
				textWriter.WriteLine( "{0} ||| {1} ||| {2} ||| {3}", l.Key.Source, l.Key.Target, l.Value.Features, l.Value.AdditionalInfo );
			}
			
			textWriter.Close();
		}


		/// <summary>
		/// Creates a phrase dictionary, assumes there are 2 parallel texts, one untokenized and one tokenized 
		/// </summary>
		/// <param name="source">The tokenized text</param>
		/// <param name="target">The untokenized text</param>
		/// <returns>The dictionary</returns>
		private static Dictionary<string, HashSet<string>> ReadDictionary( System.IO.TextReader source, System.IO.TextReader target )
		{
			var dict = new Dictionary<string, HashSet<string>>();
			string line1;
			string line2;
			// Lines are paired by position, and reading stops at the end of the shorter file.
			// Tokenized lines are the keys.
			while ( (line1 = source.ReadLine()) != null && (line2 = target.ReadLine()) != null )
			{
				line1 = line1.ToLower();
				line2 = line2.ToLower();
				// Lines that are equal apart from case get no entry, so their phrase table lines
				// are dropped from the output.
				if ( !line1.Equals( line2 ) )
				{
					HashSet<string> list;
					// The HashSet collapses repeated pairs.
					if ( dict.TryGetValue( line1, out list ) ) list.Add( line2 );
					else
					{
						list = new HashSet<string> { line2 };
						dict.Add( line1, list );
					}
				}
			}
			return dict;
		}
	}
}
