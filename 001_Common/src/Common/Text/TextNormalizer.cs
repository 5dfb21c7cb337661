//------------------------------------------------------------------------------
// <summary>
//      This is the class that does the actual work of the locale-aware
//      normalization
//
//      Basic operation:
//      An ordered collection of ReplaceRuleSets, each one representing
//      a particular normalization transform, is initialized from an
//      embedded XML resource.  Each ReplaceSet is either applied to all
//      languages, or certain, defined, languages.  Two methods are exposed
//      that allow normalizing either single-strings, or a string-array.
//
//      ReplaceRuleSet entries are one or more ReplaceRules, which can be
//      regex or non-regex.  Any non-regex replace operations performed
//      within a regex replace operation recursion are 'hard-coded' to allow the
//      operation (basic string -> string replace), because allowing recursion
//      for those rules is likely to be undesireable.
//
//      The returned result is a single string, unless multiple strings are being
//      normalized via the string[] interface. Some replace operations might
//      imply an alignment change, which will result in a returned false bool.
//
//      Subclassing:
//      This class is written to allow clean subclassing, to simplify implementing
//      alignment-correction in a different server-class context.
// </summary>
//------------------------------------------------------------------------------
namespace Common.Text {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Xml;
    using System.Xml.Serialization;

    /// <summary>
    /// Allows locale-aware text normalization
    /// </summary>
    public class TextNormalizer {
        /// <summary>
        /// The class that holds a single text replace operation
        /// </summary>
        public class ReplaceRule {
            /// <summary>
            /// The key constructor
            /// </summary>
            /// <param name="find">The text to find</param>
            /// <param name="replace">The replacement text</param>
            /// <param name="useRegEx">true if find is a regular expression</param>
            public ReplaceRule(string find, string replace, bool useRegEx) {
                // The regex is compiled here, so an invalid pattern throws while Init runs, not on
                // first use.
                UseRegEx = useRegEx;
                Find = find;
                Replace = replace;

                AlignmentValidAfterNonRegExReplace = false;

                if (UseRegEx) {
                    // always compile all regexs, since they are initialized up-front.
                    _Regex = new Regex(find, RegexOptions.Compiled);
                } else {
                    // A plain replacement with equal length and separators in the same places maps
                    // each occurrence char for char, so alignment holds however many occurrences
                    // there are.
                    if (DoSpaceLocationsMatch(Find, Replace)) {
                        AlignmentValidAfterNonRegExReplace = true;
                    }
                }
            }

            /// <summary>
            /// Applies this replace rule to the input, with recursion
            /// if the replace-rule is regex-based. Output is same
            /// as input if nothing was done.
            /// </summary>
            /// <param name="input">input string</param>
            /// <param name="output">output string</param>
            /// <returns></returns>
            public bool Apply(string input, out string output) {
                bool alignmentValid = true;

                if (_Regex != null) {
                    // Each match is checked on its own; a single match whose result moves or
                    // changes separators marks the whole output as misaligned. Result expands
                    // group references such as $1.
                    MatchEvaluator evaluator = match => {
                        string result = match.Result(Replace);
                        if (!DoSpaceLocationsMatch(match.Value, result)) {
                            alignmentValid = false;
                        }
                        return result;
                    };
                    // Input with no match returns unchanged and skips the replace passes.
                    Match m = _Regex.Match(input);
                    if (m.Success) {
                        input = _Regex.Replace(input, evaluator);

                        string lastValue;
                        // Passes repeat until nothing matches or a pass changes nothing, so text
                        // created by one replacement is also rewritten. For example, a rule that
                        // collapses two spaces into one turns four spaces into two and then into
                        // one. The loop ends only when the text stops changing or stops matching.
                        while (_Regex.IsMatch(input)) {
                            lastValue = input;

                            input = _Regex.Replace(input, evaluator);

                            // if nothing changed in this iteration, drop out.
                            if (input == lastValue) {
                                break;
                            }
                        }
                    }
                } else {
                    // A plain replacement runs in a single pass and is not repeated. When the rule
                    // does not preserve space positions, any occurrence at all clears the
                    // alignment flag.
                    if (input.Contains(Find)) {
                        if (!AlignmentValidAfterNonRegExReplace) {
                            alignmentValid = false;
                        }
                        input = input.Replace(Find, Replace);
                    }
                }

                output = input;
                return (alignmentValid);
            }


            /// <summary>
            /// Returns true if (after a non-regex replace) it is guaranteed alignment will be preserved.
            /// </summary>
            public bool AlignmentValidAfterNonRegExReplace { get; set; }


            /// <summary>
            /// _Regex is non-null exactly when UseRegEx was true at construction; Apply branches on
            /// it.
            /// </summary>
            protected Regex _Regex;
            protected bool UseRegEx;
            protected string Find;
            protected string Replace;
        }


        /// <summary>
        /// A collection of replace rules with a common set
        /// of applicable languages
        /// </summary>
        public class ReplaceRuleSet {
            /// <summary>
            /// The key constructor
            /// </summary>
            /// <param name="replaceRules">The list of replace rules</param>
            /// <param name="applicableLanguages">Either a list of locales TransformRules
            /// apply to, or null when isApplicableToAllLanguages set true.</param>
            /// <param name="isApplicableToAllLanguages">true when rules should apply to
            /// all languages, regardless of content of applicableLanguages </param>
            public ReplaceRuleSet(
                List<ReplaceRule> replaceRules, 
                HashSet<LanguageMapper.LanguageMap> applicableLanguages = null, 
                bool isApplicableToAllLanguages = false
                ) {
                // With applicableLanguages null and isApplicableToAllLanguages false, the set
                // applies to no language.
                ReplaceRules = replaceRules;
                ApplicableLanguages = applicableLanguages;
                IsApplicableToAllLanguages = isApplicableToAllLanguages;
            }


            /// <summary>
            /// Applies this rule set to the input (if locale is aplicable)
            /// </summary>
            /// <param name="input">string tobe normalized</param>
            /// <param name="lm">The language to check applicability against</param>
            /// <param name="output">The resulting normalized output</param>
            /// <returns></returns>
            public bool Apply(string input, LanguageMapper.LanguageMap lm, out string output) {
                bool alignmentValid = true;

                // A set also applies when the language's NeutralLang is listed, so listing a
                // neutral language covers all of its specific locales.
                if (IsApplicableToAllLanguages ||
                    (ApplicableLanguages != null &&
                     (ApplicableLanguages.Contains(lm)
                      || ApplicableLanguages.Contains(lm.NeutralLang)))
                    ) {
                    foreach (ReplaceRule rule in ReplaceRules) {
                        // Rules are chained in list order, each one seeing the previous rule's
                        // output. Once any rule reports a change in alignment, &= keeps the result
                        // false.
                        alignmentValid &= rule.Apply(input, out input);
                    }
                }

                output = input;
                return (alignmentValid);
            }


            protected bool IsApplicableToAllLanguages;
            protected HashSet<LanguageMapper.LanguageMap> ApplicableLanguages;

            protected List<ReplaceRule> ReplaceRules;
        }


        /// <summary>
        /// Returns true if the strings have spaces in the same location, else returns false.
        /// </summary>
        /// <param name="str1">The first string</param>
        /// <param name="str2">The second string</param>
        /// <returns>true if the strings have spaces in the same location, else false.</returns>
        public static bool DoSpaceLocationsMatch(string str1, string str2) {
            // Different lengths always return false, even when neither string contains a
            // separator.
            if (str1.Length != str2.Length) {
                return (false);
            }

            for (int i = 0; i < str1.Length; i++) {
                // Char.IsSeparator covers Unicode space, line and paragraph separators only, so a
                // tab or newline changed into a letter is not caught here.
                if (Char.IsSeparator(str1, i) ^ Char.IsSeparator(str2, i)) {
                    return (false);
                }
            }

            return (true);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public TextNormalizer() {
        }


        /// <summary>
        /// Initializes the object, and implicitly invokes all the necesary precomputation.
        /// This operation is idempotent, and threadsafe; repeat invocations are a no-op. 
        /// </summary>
        public void Init() {
            // Double-checked lock: the outer test skips the lock once Init has finished, and the
            // inner test stops two threads that waited on the lock from both building the tables.
            if (!Initialized) {
                lock (_InitLock) {
                    if (!Initialized) {
                        // read the resource XML file
                        TextNormalization TextNormalizerConfig;
                        // The stream is looked up by the exact name in ConfigFileName; a missing
                        // resource gives a null stream, and XmlReader.Create throws on it.
                        using (XmlReader xr = XmlReader.Create(Assembly.GetExecutingAssembly().GetManifestResourceStream(ConfigFileName))) {
                            // We serialize and flatten everything (e.g. locale alliases, etc) right

                            // here so all subsequent text processing is as fast and efficient as possible.
                            XmlSerializer xs = new XmlSerializer(typeof(TextNormalization));
                            TextNormalizerConfig = (TextNormalization)xs.Deserialize(xr);
                        }


                        // Aliases must be built before the rules, because a LocaleGroup reference
                        // resolves against Alias2LanguageMap.
                        InitializeAlias2LanguageMap(TextNormalizerConfig);

                        InitializeNormalizerRules(TextNormalizerConfig);

                        // Set only after both tables are built, so an exception during Init leaves
                        // it false.
                        Initialized = true;
                    }
                }
            }
        }

        /// <summary> Applies all the normalization to the input. </summary>
        /// <param name="input"> Input string, to have it's text normalized </param>
        /// <param name="lang"> Language of the string (three letter abbreviation). Used to configure
        /// language-dependent rules.</param>
        /// <param name="output"> The resulting normalized text. </param>
        /// <returns> Returns true if alignment of original text unchanged </returns>
        public bool Apply(string input, string lang, out string output) {
            // Apply does not call Init; before Init the rule list is empty, so output equals input
            // and the result is true.
            LanguageMapper.LanguageMap lm = GetLanguageMap(lang);
            return (Apply(input, lm, out output));
        }


        /// <summary>
        /// Applies all the normalization to the input array. 
        /// This version recreates the input array in-place.
        /// </summary>
        /// <param name="inputArray">Input string array</param>
        /// <param name="lang">Three letter abbreviation for locale</param>
        /// <returns></returns>
        public bool[] Apply(IList<string> inputArray, string lang) {
            LanguageMapper.LanguageMap lm = GetLanguageMap(lang);
            return (Apply(inputArray, lm));
        }


        /// <summary>
        /// Applies all the normalization to the input array. 
        /// This version recreates the input array in-place.
        /// </summary>
        /// <param name="inputArray">Input string array</param>
        /// <param name="lm">LanguageMap to use</param>
        /// <returns></returns>
        public bool[] Apply(IList<string> inputArray, LanguageMapper.LanguageMap lm) {
            // Each element is overwritten in place, so inputArray must be writable. result[i]
            // holds the alignment flag for element i.
            bool[] result = new bool[inputArray.Count];
            for (int i = 0; i < inputArray.Count; i++) {
                string outstr = null;
                result[i] = Apply(inputArray[i], lm, out outstr);
                inputArray[i] = outstr;
            }
            return (result);
        }


        /// <summary>
        /// Applies all the normalization to the input.
        /// </summary>
        /// <param name="input">Input string</param>
        /// <param name="lm">Language Map</param>
        /// <param name="output">Resulting output string</param>
        /// <returns></returns>
        public bool Apply(string input, LanguageMapper.LanguageMap lm, out string output) {
            bool alignmentValid = true;

            // Rule sets run in the order of the Normalizer elements in the config, so a later set
            // sees the output of earlier ones.
            foreach (ReplaceRuleSet textTransform in ReplaceRuleSetList) {
                alignmentValid &= textTransform.Apply(input, lm, out input);
            }

            output = input;
            return (alignmentValid);
        }

        #region private_methods
        /// <summary>
        /// Helper function to get a language map hiding the {GetLanguageMapByX functions
        /// </summary>
        /// <param name="lang">A language abbreviation</param>
        /// <returns>The corresponding LanguageMap</returns>
        private static LanguageMapper.LanguageMap GetLanguageMap(string lang) {
            LanguageMapper.LanguageMap result;
            // External abbreviation is tried first, then internal abbreviation, then full name;
            // the first hit wins. An unmatched name throws InvalidDataException.
            if (!(LanguageMapper.Mapper.Instance.TryFindLanguageByExternalAbbreviation(lang, out result)
                  || LanguageMapper.Mapper.Instance.TryFindLanguageByInternalAbbreviation(lang, out result)
                  || LanguageMapper.Mapper.Instance.TryFindLanguageByFullName(lang, out result))) {
                throw new InvalidDataException(string.Format("Invalid language: {0}", lang));
            }
            return (result);
        }


        /// <summary>
        /// Initialize all the ReplaceRuleSets for this instance.
        /// This function depends upon the array of AliasInfos having been completed.
        /// This is invoked as part of this.Init()/
        /// </summary>
        /// <param name="TextNormalizerConfig">The deserialized XML object tree</param>
        private void InitializeNormalizerRules(TextNormalization TextNormalizerConfig) {
            // Assign all ReplaceSets
            foreach (TextNormalizationNormalizer rule in TextNormalizerConfig.Normalizer) {
                bool isApplicableToAll = false;
                HashSet<LanguageMapper.LanguageMap> applicableLanguages = null;
                // A LocaleGroup takes precedence over Locales. It is lowercased to match the keys
                // that InitializeAlias2LanguageMap stores.
                if (!string.IsNullOrEmpty(rule.LocaleGroup)) {
                    string localeGroupString = rule.LocaleGroup.ToLower();
                    if (!Alias2LanguageMap.TryGetValue(localeGroupString, out applicableLanguages)) {
                        throw new InvalidDataException(string.Format("Undefined LocaleGroup alias: {0} in Normalizer {1}", localeGroupString, rule.Name));
                    }
                } else if (!string.IsNullOrEmpty(rule.Locales)) {
                    // A Locales value of "*" applies the set to every language, as does leaving
                    // out both LocaleGroup and Locales.
                    if (rule.Locales.Trim().Equals("*")) {
                        isApplicableToAll = true;
                    } else {
                        applicableLanguages = new HashSet<LanguageMapper.LanguageMap>();

                        foreach (string str in rule.Locales.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)) {
                            LanguageMapper.LanguageMap lm;
                            string lang = str.Trim();
                            // Only external abbreviations are accepted here. Repeated locales
                            // collapse into the set without error, unlike inside a LocaleGroup.
                            if (!LanguageMapper.Mapper.Instance.TryFindLanguageByExternalAbbreviation(lang, out lm)) {
                                throw new InvalidDataException(string.Format("Invalid locale ({0}) in Normalizer {1}", lang, rule.Name));
                            }
                            applicableLanguages.Add(lm);
                        }
                    }
                } else {
                    isApplicableToAll = true;
                }

                List<ReplaceRule> replaceRules = new List<ReplaceRule>();
                foreach (TextNormalizationNormalizerReplace r in rule.Replace) {
                    replaceRules.Add(new ReplaceRule(r.Find, r.Replace, r.UseRegex));
                }

                // Sets are appended in document order, which fixes the order Apply runs them in.
                ReplaceRuleSetList.Add(new ReplaceRuleSet(replaceRules, applicableLanguages, isApplicableToAll));
            }
        }


        /// <summary>
        /// Initialize all the alias to LocaleGroup collections
        /// This is invoked as part of this.Init()/
        /// NOTE: Aliases are case insensitive; but are always saved in lowercase - so a
        /// lookup of a case-insensitive string should always have ToLower invoked on it early.
        /// </summary>
        /// <param name="TextNormalizerConfig">The XML object tree</param>
        private void InitializeAlias2LanguageMap(TextNormalization TextNormalizerConfig) {
            foreach (TextNormalizationLocaleGroup ai in TextNormalizerConfig.LocaleGroups) {
                HashSet<LanguageMapper.LanguageMap> localeComponents = new HashSet<LanguageMapper.LanguageMap>();
                foreach (string LocaleString in ai.Locale) {
                    LanguageMapper.LanguageMap lm;
                    if (!LanguageMapper.Mapper.Instance.TryFindLanguageByExternalAbbreviation(LocaleString, out lm)) {
                        throw new InvalidDataException(string.Format("Invalid locale {0} in file ({1}) for alias {2}", LocaleString, ConfigFileName, ai.Alias));
                    } else {
                        // A locale listed twice in one group is rejected rather than silently
                        // merged.
                        if (localeComponents.Contains(lm)) {
                            throw new InvalidDataException(string.Format("Duplicate locale {0} in file ({1}) for alias {2}", LocaleString, ConfigFileName, ai.Alias));
                        }
                        localeComponents.Add(lm);
                    }
                }

                // Aliases are compared by lowercasing, so "Asian" and "ASIAN" count as the same
                // alias and the second one throws.
                string aliasLC = ai.Alias.ToLower();
                if (Alias2LanguageMap.ContainsKey(aliasLC)) {
                    throw new InvalidDataException(string.Format("Duplicate LocaleGroup Alias defined in file ({0}) for alias {1}", ConfigFileName, ai.Alias));
                }
                Alias2LanguageMap.Add(aliasLC, localeComponents);
            }
        }
        #endregion private methods


        #region Protected Members
        /// <summary>
        /// The name of the embedded XML resource presumed to conatin the normalizer configuration.
        /// </summary>
        public const string ConfigFileName = "Common.Text.TextNormalization.xml";
        /// <summary>
        /// A simple flag to indicate whether Init() has been called.
        /// </summary>
        protected bool Initialized;
        /// <summary>
        /// A collection of LocaleGroup aliases
        /// </summary>
        protected Dictionary<string, HashSet<LanguageMapper.LanguageMap>> Alias2LanguageMap = new Dictionary<string, HashSet<LanguageMapper.LanguageMap>>();
        /// <summary>
        /// The full collection of all ReplaceRuleSets, including whence they apply, that will be
        /// run on any given operation.
        /// </summary>
        private List<ReplaceRuleSet> ReplaceRuleSetList = new List<ReplaceRuleSet>();

        // thread synchronization object
        protected object _InitLock = new object();
        #endregion Protected Members
    }
}
