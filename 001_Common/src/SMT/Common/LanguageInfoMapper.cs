using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;

namespace MachineTranslation.Training
{
	/// <summary>
	/// Implementation of LanguageInfoMapper class. Holds data about supported languages.
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public class LanguageInfoMapper
	{
		protected static Hashtable m_dictBy3Letter				= new Hashtable();
		protected static StringDictionary m_abbrevDict			= new StringDictionary();
		/// <summary>
		/// Must stay after the two dictionaries, because static fields initialise in order and this
		/// constructor fills both.
		/// </summary>
		protected static LanguageInfoMapper theInstance			= new LanguageInfoMapper();

		private LanguageInfoMapper()
		{
			// Add language codes that are different then 'Windows': LanguageName-Abbrevs, ex:  ENU is what Windows calls EN-US (English, U.S.)
			// In "Trados-like" apps all the languages are 3 letter, and it is easier to eyeball, than flip between 3-letter 
			// and Windows-style language names

			m_abbrevDict.Add( "CHS", "C" );	// Chinese - simplified
			m_abbrevDict.Add( "DEU", "G" );	// German
			m_abbrevDict.Add( "ENU", "E" );	// English - US
			m_abbrevDict.Add( "ESN", "S" );	// Spanish - Spain (modern)
			m_abbrevDict.Add( "FRA", "F" );	// French
			m_abbrevDict.Add( "ITA", "I" );	// Italian
			m_abbrevDict.Add( "JPN", "J" );	// Japanese
			m_abbrevDict.Add( "KOR", "K" );	// Korean
			m_abbrevDict.Add( "RUS", "R" );	// Russian
			m_abbrevDict.Add( "PTB", "P" );	// Portuguese - Brazil
			m_abbrevDict.Add( "CHT", "T" );	// Chinese - traditional
			m_abbrevDict.Add( "NLD", "N" );	// Dutch 
			m_abbrevDict.Add( "ARA", "A" );	// Arabic 
			m_abbrevDict.Add( "HEB", "H" );	// Hebrew 

			// Several cultures share a three-letter name; the first one enumerated is kept, and
			// ContainsKey stops Hashtable.Add from throwing on the repeat.
			foreach( CultureInfo ci in CultureInfo.GetCultures( CultureTypes.AllCultures ) )
			{
				// StringDictionary returns null for absent keys, so unlisted languages get a null
				// single letter.
				LanguageInfo li = new LanguageInfo( ci, m_abbrevDict[ ci.ThreeLetterWindowsLanguageName ] );
				if( !m_dictBy3Letter.ContainsKey( ci.ThreeLetterWindowsLanguageName ) )
					m_dictBy3Letter.Add( ci.ThreeLetterWindowsLanguageName, li );
			}

			// Neutral cultures then overwrite those entries, so a three-letter lookup returns the
			// neutral culture when one exists.
			foreach( CultureInfo ci in CultureInfo.GetCultures( CultureTypes.NeutralCultures ) )
			{
				LanguageInfo li = new LanguageInfo( ci, m_abbrevDict[ ci.ThreeLetterWindowsLanguageName ] );
				m_dictBy3Letter[ ci.ThreeLetterWindowsLanguageName ] = li;
			}
		}

		/// <summary>
		/// Gets LanguageInfo object for the specified language name.
		/// </summary>
		/// <param name="strLangName">Language name. </param>
		/// <returns>Instance of LanguageInfo class.</returns>
		/// <Remarks>
		///	Valid values for strLangName(s):
		///		1) Single letter Language Codes: "J", "G", "C", "E" and "F"
		///		2) 3 Letter "Trados Code" abbreviation: "JPN", "DEU", "CHS", "ENU", "FRA"
		///		3) CultureInfo Names (aka: "Windows style") like: "JA", "JA-JP", "DE", "DE-DE", "ZH", "ZH-CN", "EN", "EN-US", "FR"
		///		4) Display Name, as in: "English (United States)".
		/// </Remarks>
		public static LanguageInfo GetLanguageInfo( string strLangName, string MappingRule )
		{
			LanguageInfo langInfoTemp = GetLanguageInfo( strLangName );
			return new LanguageInfo( new CultureInfo( langInfoTemp.LCID ), langInfoTemp.SingleLetter, MappingRule );
		}

		public static LanguageInfo GetLanguageInfo( string strLangName )
		{
			string strLangCodeToLookFor = strLangName.ToUpper();

			// "G" becomes "DEU". A letter with no mapping comes back unchanged, so a length still
			// of 1 means unknown.
			if( strLangCodeToLookFor.Length == 1 )
			{
				strLangCodeToLookFor = ConvertSingleLetterToWinAbbrev( strLangCodeToLookFor );

				if( strLangCodeToLookFor.Length == 1 )
					throw new ArgumentException( "Invalid language specified" );
			}

			// to speed things up a little, only look for the exact language object if what we're given
			// is a 3-letter abbreviation or a 2-letter Neutral culture code
			// (if the single-letter code has not been converted to Windows abbreviation - this will generate an exception)

			if( strLangCodeToLookFor.Length != 3 )
			{
				// will throw exception if language doesn't exist
				CultureInfo ci;
				// Names other than three letters are tried as culture names first, then compared
				// against upper-cased display names.
				try
				{
					// CultureNotFoundException derives from ArgumentException, so an unknown name
					// falls through to the display-name search.
					ci = CultureInfo.GetCultureInfo( strLangCodeToLookFor, true );
					return new LanguageInfo( ci, m_abbrevDict[ ci.ThreeLetterWindowsLanguageName ] );
				}
				catch( ArgumentException )
				{}

				//see if the name is "cute" and is a full Display Name, like "English (United States)" or just "Afrikaans"
				foreach( CultureInfo ci_2 in CultureInfo.GetCultures( CultureTypes.AllCultures ) )
				{
					if( ci_2.DisplayName.ToUpper() == strLangCodeToLookFor.Trim() )
						return new LanguageInfo( ci_2, m_abbrevDict[ ci_2.ThreeLetterWindowsLanguageName ] );
				}
				throw new ArgumentException();
			}

			// Hashtable returns null for a missing key rather than throwing.
			LanguageInfo temp = ( LanguageInfo )m_dictBy3Letter[ strLangCodeToLookFor ];

			if( temp == null )
				throw new ArgumentException();

			return temp;
		}

		/// <summary>
		/// Gets LanguageInfo object for specified language LCID.
		/// </summary>
		/// <param name="iLCID">Locale ID</param>
		/// <returns>Instance of LanguageInfo class.</returns>
		public static LanguageInfo GetLanguageInfo( int iLCID, string MappingRule )
		{
			LanguageInfo langInfoTemp = GetLanguageInfo( iLCID );
			return new LanguageInfo( new CultureInfo( langInfoTemp.LCID ), langInfoTemp.SingleLetter, MappingRule );
		}

		/// <summary>
		/// Gets LanguageInfo object for specified language LCID.
		/// </summary>
		/// <param name="iLCID">Locale ID</param>
		/// <returns>Instance of LanguageInfo class.</returns>
		public static LanguageInfo GetLanguageInfo( int iLCID )
		{
			CultureInfo ci = new CultureInfo( iLCID );

			if( ci == null )
				throw new ArgumentException( "LCID value " + iLCID.ToString() + " is invalid." );
			
			return new LanguageInfo( ci, m_abbrevDict[ ci.ThreeLetterWindowsLanguageName ] );
		}

		/// <summary>
		/// StringDictionary stores keys lower-cased, hence ToUpper on the returned key.
		/// </summary>
		protected static string ConvertSingleLetterToWinAbbrev( string singleLetter )
		{
			foreach( DictionaryEntry de in m_abbrevDict )
				if( ( string )de.Value == singleLetter )
					return ( ( string )de.Key ).ToUpper();

			return singleLetter;	// no transl, non-Windows 3-letter code
		}
	}
}
