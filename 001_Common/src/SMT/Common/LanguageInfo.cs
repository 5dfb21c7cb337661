using System.Globalization;

namespace MachineTranslation.Training
{
	/// <summary>
	/// A supported language as LanguageInfoMapper hands it out: its culture, its single-letter code
	/// (null when it has none) and the mapping rule it was asked with.
	/// </summary>
	public class LanguageInfo
	{
		public LanguageInfo( CultureInfo culture, string singleLetter ) : this( culture, singleLetter, null )
		{
		}

		public LanguageInfo( CultureInfo culture, string singleLetter, string mappingRule )
		{
			m_culture = culture;
			SingleLetter = singleLetter;
			MappingRule = mappingRule;
		}

		private CultureInfo m_culture;
		public string SingleLetter { get; private set; }
		public string MappingRule { get; private set; }

		public int LCID
		{
			get { return m_culture.LCID; }
		}
	}
}
