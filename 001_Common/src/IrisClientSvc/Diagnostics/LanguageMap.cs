using System.Globalization;

namespace LanguageMapper
{
    /// <summary>
    /// One row of the language table (langs.csv) that Mapper loads: external (culture) name, neutral name,
    /// internal three-letter name, full name, default flag, and the .NET culture when there is one.
    /// </summary>
    public class LanguageMap
    {
        public LanguageMap(string externalName, string neutralName, string internalName, string fullName, bool isDefault, CultureInfo culture)
        {
            ExternalName = externalName;
            NeutralName = neutralName;
            InternalName = internalName;
            FullName = fullName;
            IsDefault = isDefault;
            Culture = culture;
        }

        public string ExternalName { get; private set; }
        public string NeutralName { get; private set; }
        public string InternalName { get; private set; }
        public string FullName { get; private set; }
        public bool IsDefault { get; private set; }
        public CultureInfo Culture { get; private set; }

        /// <summary>The entry of this entry's neutral language (null for a neutral entry).</summary>
        public LanguageMap NeutralLang { get; set; }

        /// <summary>The default entry of this entry's language.</summary>
        public LanguageMap DefaultLang { get; set; }

        public string FullNameFirstWord
        {
            get { return FullName.Split(' ')[0]; }
        }

        public bool IsWindowsDefined
        {
            get { return Culture != null; }
        }

        public bool IsCultureInvariant
        {
            get { return InternalName == "IVL"; }
        }

        public bool IsCultureNeutral
        {
            get { return !IsCultureInvariant && ExternalName == NeutralName; }
        }

        public bool IsCultureSpecific
        {
            get { return !IsCultureInvariant && !IsCultureNeutral; }
        }

        public override string ToString()
        {
            return string.Format(@"ExtName: ""{0,8}"" NeutName: ""{1,4}"" IntName: ""{2,3}"" Def: {3} FullName: ""{4}""",
                                 ExternalName, NeutralName, InternalName, IsDefault, FullName);
        }
    }
}
