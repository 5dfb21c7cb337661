using System.Collections.Generic;
using Common.Text;

namespace Common.Text
{
    /// <summary>
    /// A (static) class that defines certain script/locale pairs 
    /// where the script is sufficient to determine the locale.
    /// </summary>
    public static class SpecialScripts
    {
        /// <summary>
        /// Keys are the uppercase TLAs used below with the default ordinal comparer, so "jpn" does
        /// not match "JPN".
        /// </summary>
        private static readonly Dictionary<string, HashSet<Unicode.Script>> s_AllowedScripts;

        // A collection of all of the 'known' scripts.
        private static readonly HashSet<Unicode.Script> s_KnownScripts;


        static SpecialScripts()
        {
            s_AllowedScripts = new Dictionary<string, HashSet<Unicode.Script>>();
            s_KnownScripts = new HashSet<Unicode.Script>();

            RegisterScripts("ARA", Unicode.Script.Arabic);
            RegisterScripts("CHS", Unicode.Script.Han);
            RegisterScripts("CHT", Unicode.Script.Han);
            RegisterScripts("JPN", Unicode.Script.Han,
                                   Unicode.Script.Hiragana,
                                   Unicode.Script.Katakana);
            RegisterScripts("KOR", Unicode.Script.Hangul);
            RegisterScripts("HEB", Unicode.Script.Hebrew);
            RegisterScripts("HIN", Unicode.Script.Devanagari);
            RegisterScripts("THA", Unicode.Script.Thai);
            RegisterScripts("RUS", Unicode.Script.Cyrillic);
        }

        /// <summary>
        /// Registering a TLA again replaces its set, while s_KnownScripts keeps the scripts from
        /// the earlier registration.
        /// </summary>
        private static void RegisterScripts(string tla, params Unicode.Script[] scripts)
        {
            s_AllowedScripts[tla] = new HashSet<Unicode.Script>(scripts);
            s_KnownScripts.UnionWith(scripts);
        }

        /// <summary>
        /// Checks if the given amount (TLA) is one that's included in our collection
        /// of supported scripts.
        /// </summary>
        /// <param name="TLA"></param>
        /// <param name="s"> Returns a list of acceptable scripts when TLA is supported. </param>
        /// <returns></returns>
        public static bool IsSpecialLang(string TLA, out HashSet<Unicode.Script> s)
        {
            // s is cleared first so a false return never hands back a set left over from an
            // earlier call.
            s = null;

            // No language
            if (string.IsNullOrEmpty(TLA)) return false;

            // Check if it's one of the languages we're supporting here.
            return s_AllowedScripts.TryGetValue(TLA, out s);
        }

        /// <summary>
        /// CHS is tried first because Han is shared by CHS, CHT and JPN, and dictionary enumeration
        /// order is not defined. Text that the CHS set accepts therefore always reports CHS.
        /// Returns null when no registered set accepts the phrase.
        /// </summary>
        public static string IsAnyScript(string phrase)
        {
            if (Unicode.IsThisScript(phrase, s_AllowedScripts["CHS"], false))
                return "CHS";

            foreach (var kvp in s_AllowedScripts)
                if (Unicode.IsThisScript(phrase, kvp.Value, false))
                    return kvp.Key;

            return null;
        }

        /// <summary>
        /// Returns null for an unregistered tla; a null tla throws from TryGetValue.
        /// </summary>
        public static HashSet<Unicode.Script> GetAllowedScripts(string tla)
        {
            HashSet<Unicode.Script> ret;
            s_AllowedScripts.TryGetValue(tla, out ret);
            return ret;
        }

    }
}
