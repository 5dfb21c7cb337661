using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Common.IO;

namespace Common.MT {
    /// <summary>
    /// This class contains all the model1 files for an LM-TLW
    /// </summary>
    public class Model1Files
    {
        #region Private Members
        //-----------------------------------------------------------------------------

        #region Constants
        //-----------------------------------------------------------------------------

        /// <summary>
        /// The old per-LM-TLW folder naming format.
        /// </summary>
        private const string _kstrModelPathFormat = "{0}_{1}_{2}";

        /// <summary>
        /// The old model1 file format. No longer used.
        /// </summary>
        private const string _kstrOldModel1FileFormat = "{0}_{1}_fore.ttable";

        /// <summary>
        /// The model1 file format.
        /// </summary>
        private const string _kstrModel1FileFormat = "{0}.{1}.{2}.fore.ttable";

        /// <summary>
        /// The old vocab file format. No longer used.
        /// </summary>
        private const string _kstrOldVocabFileFormat = "{3}.vocab.gz";

        /// <summary>
        /// The vocab file format.
        /// </summary>
        private const string _kstrVocabFileFormat = "{0}.{1}.{2}.{3}.vocab.gz";

        //-----------------------------------------------------------------------------
        #endregion // Constants

        #region Auto Properties
        //-----------------------------------------------------------------------------

        /// <summary>
        /// Gets the model1 file for the LM-TLW.
        /// </summary>
        public string Model1File { get; private set; }

        /// <summary>
        /// Gets the source vocab file for the LM-TLW.
        /// </summary>
        public string SourceVocabFile { get; private set; }

        /// <summary>
        /// Gets the target vocab file for the LM-TLW.
        /// </summary>
        public string TargetVocabFile { get; private set; }

        /// <summary>
        /// Gets or sets the source TLW.
        /// </summary>
        public string Source { get; private set; }

        /// <summary>
        /// Gets or sets the target TLW.
        /// </summary>
        public string Target { get; private set; }

        /// <summary>
        /// Gets or sets the domain.
        /// </summary>
        public string Domain { get; private set; }

        //-----------------------------------------------------------------------------
        #endregion // Auto Properties

        //-----------------------------------------------------------------------------
        #endregion // Private Members

        #region Constructors
        //-----------------------------------------------------------------------------

        /// <summary>
        /// Intializes a new instance of the Model1Files class.
        /// </summary>
        /// <param name="directory">The parent directory of the LM-TLW.</param>
        /// <param name="source">The source TLW.</param>
        /// <param name="target">The target TLW.</param>
        public Model1Files(string directory, string source, string target) : this(directory, source, target, "general") { }

        /// <summary>
        /// Intializes a new instance of the Model1Files class.
        /// </summary>
        /// <param name="directory">The parent directory of the LM-TLW.</param>
        /// <param name="source">The source TLW.</param>
        /// <param name="target">The target TLW.</param>
        /// <param name="domain">The domain of the MT Engine for the LM-TLW.</param>
        public Model1Files(string directory, string source, string target, string domain)
        {
            // Each lookup throws FileNotFoundException when none of its candidate names exist.
            // Construction therefore fails unless the model1 file and both vocab files are in
            // directory.
            this.Model1File = GetModel1FileName(directory, source, target, domain);
            this.SourceVocabFile = GetVocabFileName(directory, source, target, domain, "src");
            this.TargetVocabFile = GetVocabFileName(directory, source, target, domain, "tgt");
            this.Source = source;
            this.Target = target;
            this.Domain = domain;
        }

        //-----------------------------------------------------------------------------
        #endregion // Constructors

        #region Factory method
        //-----------------------------------------------------------------------------

        /// <summary>
        /// Constructs a Model1Files, if files can be found for the LM-TLW.
        /// </summary>
        /// <param name="directory">The parent directory of the LM-TLW.</param>
        /// <param name="source">The source TLW.</param>
        /// <param name="target">The target TLW.</param>
        /// <returns>A new Model1Files, or null if the files aren't found.</returns>
        /// <remarks>
        /// If this method constructs a Model1Files instance, it will normalize the given source and target TLWs. That is, 
        /// it will look for "zh-CHS" and "zh-CHT" when given "zho", and it will look for "zh-TW" when given "zht". That is, when 
        /// trying to locate the LM-TLW specified by the input arguments, if there is no exact match in the given directory, it
        /// will look for more specific cultures that are compatible with the given culture. It will try to match the most specific
        /// culture possible. If it locates files using a more specific culture, it will corrected set <paramref name="source"/>
        /// and/or <paramref name="target"/> before constructing the new Model1Files instance.
        /// </remarks>
        public static Model1Files FindModel1Files(string directory, string source, string target)
        {
            // Passes exact as true, so only the exact source_target_general folder is tried and
            // source and target are never changed.
            return FindModel1Files(directory, source, target, "general", true);
        }

        /// <summary>
        /// Constructs a Model1Files, if files can be found for the LM-TLW. Specify whether to allow normalizing cultures.
        /// </summary>
        /// <param name="directory">The parent directory of the LM-TLW.</param>
        /// <param name="source">The source TLW.</param>
        /// <param name="target">The target TLW.</param>
        /// <param name="exact">Whether or not to allow this method to normalize <paramref name="source"/> or <paramref name="target"/>.</param>
        /// <returns>A new Model1Files, or null if the files aren't found.</returns>
        /// <remarks>
        /// If <paramref name="exact"/> is false, this method constructs a Model1Files instance, it will normalize the given source and target TLWs. 
        /// That is, it will look for "zh-CHS" and "zh-CHT" when given "zho", and it will look for "zh-TW" when given "zht". That is, when 
        /// trying to locate the LM-TLW specified by the input arguments, if there is no exact match in the given directory, it
        /// will look for more specific cultures that are compatible with the given culture. It will try to match the most specific
        /// culture possible. If it locates files using a more specific culture, it will corrected set <paramref name="source"/>
        /// and/or <paramref name="target"/> before constructing the new Model1Files instance.
        /// </remarks>
        public static Model1Files FindModel1Files(string directory, string source, string target, bool exact)
        {
            // The domain is always "general" here.
            return FindModel1Files(directory, source, target, "general", exact);
        }

        /// <summary>
        /// Constructs a Model1Files, if files can be found for the LM-TLW domain. Specify whether to allow normalizing cultures.
        /// </summary>
        /// <param name="directory">The parent directory of the LM-TLW and domain.</param>
        /// <param name="source">The source TLW.</param>
        /// <param name="target">The target TLW.</param>
        /// <param name="domain">The domain name to look for</param>
        /// <param name="exact">Whether or not to allow this method to normalize <paramref name="source"/> or <paramref name="target"/>.</param>
        /// <returns>A new Model1Files, or null if the files aren't found.</returns>
        /// <remarks>
        /// If <paramref name="exact"/> is false, this method constructs a Model1Files instance, it will normalize the given source and target TLWs. 
        /// That is, it will look for "zh-CHS" and "zh-CHT" when given "zho", and it will look for "zh-TW" when given "zht". That is, when 
        /// trying to locate the LM-TLW specified by the input arguments, if there is no exact match in the given directory, it
        /// will look for more specific cultures that are compatible with the given culture. It will try to match the most specific
        /// culture possible. If it locates files using a more specific culture, it will corrected set <paramref name="source"/>
        /// and/or <paramref name="target"/> before constructing the new Model1Files instance.
        /// </remarks>
        public static Model1Files FindModel1Files(string directory, string source, string target, string domain, bool exact)
        {
            // source and target are passed by ref, so they may come back replaced by the codes of
            // a matching folder when exact is false.
            directory = GetModelPathForTlwNames(directory, ref source, ref target, domain, exact);
            if (directory == null) return null;
            // Files are read from the "final" subfolder of the newest timestamped folder under
            // vCurrent.
            return new Model1Files(Path.Combine(directory, "final"),
                                   source, target, domain);
        }

        //-----------------------------------------------------------------------------
        #endregion // Factory method

        #region Private Helper Methods
        //-----------------------------------------------------------------------------

        /// <summary>
        /// Gets LM-TLW path, or null if it is not found.
        /// </summary>        
        /// <param name="directory">The parent directory of the LM-TLW.</param>
        /// <param name="strLhs">The source TLW.</param>
        /// <param name="strRhs">The target TLW.</param>
        /// <param name="domain">The domain.</param>
        /// <param name="exact">Whether or not to allow this method to normalize <paramref name="strLhs"/> or <paramref name="strRhs"/>.</param>
        /// <returns>The path to the LM-TLW, or null if not found.</returns>
        /// <remarks>
        /// If <paramref name="exact"/> is false, this method may change <paramref name="strLhs"/> or <paramref name="strRhs"/> to represent a
        /// more specific culture than the one initially provided if a more specific LM path is found.
        /// </remarks>
        private static string GetModelPathForTlwNames(string directory, ref string strLhs, ref string strRhs, string domain, bool exact)
        {
            // For example, ("eng", "deu", "general") gives directory\eng_deu_general.
            string path = Path.Combine(directory,
                string.Format(_kstrModelPathFormat, strLhs, strRhs, domain));
            if(RetryDirectory.Default.Exists(path))
            {
                // An existing folder with no usable vCurrent entry does not end the search.
                // Control falls through to the culture-normalizing search below.
                if((path = FindLatestVCurrent(path)) != null)
                {
                    return path;
                }
            }

            if (!exact)
            {
                // Candidates come only from folder names ending in _general. The path checked
                // below still uses the requested domain.
                foreach(string lpDir in RetryDirectory.Default.GetDirectories(directory, "???_???_general"))
                {
                    string fname = Path.GetFileName(lpDir);
                    // The first three characters are taken as the source code, and the three after
                    // the underscore as the target code.
                    string candidateLhs = fname.Substring(0, 3);

                    if (IsCultureMatch(strLhs, candidateLhs))
                    {
                        string candidateRhs = fname.Substring(4, 3);
                        // Both sides must match. The first listed folder that also has a valid
                        // vCurrent entry wins.
                        if (IsCultureMatch(strRhs, candidateRhs))
                        {
                            path = Path.Combine(directory, string.Format(_kstrModelPathFormat, candidateLhs, candidateRhs, domain));
                            if ((path = FindLatestVCurrent(path)) != null)
                            {
                                // The ref arguments change only on success. When null is returned,
                                // the caller keeps its original codes.
                                strLhs = candidateLhs;
                                strRhs = candidateRhs;
                                return path;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the model1 file for the LM-TLW.
        /// </summary>
        /// <param name="directory">The parent directory of the LM-TLW.</param>
        /// <param name="lhs">The source TLW.</param>
        /// <param name="rhs">The target TLW.</param>
        /// <param name="domain">The domain.</param>
        /// <returns>The path to the requested file.</returns>
        private static string GetModel1FileName(string directory, string lhs, string rhs, string domain)
        {
            // The dotted name is tried first, then the old one. For ("eng", "deu", "general")
            // these are eng.deu.general.fore.ttable and then eng_deu_fore.ttable, because the old
            // format ignores the domain.
            return GetFormattedExistingFile(directory, new string[] { _kstrModel1FileFormat, _kstrOldModel1FileFormat }, lhs, rhs, domain);
        }

        /// <summary>
        /// Gets the vocab file for the LM-TLW.
        /// </summary>
        /// <param name="directory">The parent directory of the LM-TLW.</param>
        /// <param name="lhs">The source TLW.</param>
        /// <param name="rhs">The target TLW.</param>
        /// <param name="domain">The domain.</param>
        /// <param name="srcOrTgt">The string "src" or "tgt".</param>
        /// <returns>The path to the requested file.</returns>
        private static string GetVocabFileName(string directory, string lhs, string rhs, string domain, string srcOrTgt)
        {
            // srcOrTgt fills {3}. The new name is eng.deu.general.src.vocab.gz. The old format
            // uses only {3}, so it gives src.vocab.gz whatever the languages are.
            return GetFormattedExistingFile(directory, new string[] { _kstrVocabFileFormat, _kstrOldVocabFileFormat }, lhs, rhs, domain, srcOrTgt);
        }

        /// <summary>
        /// Gets the path to an existing file by formatting a list of filenames with the specific arguments, and returning the
        /// first filename that exists.
        /// </summary>
        /// <param name="directory">The parent directory of the file.</param>
        /// <param name="formats">The different format strings for the file.</param>
        /// <param name="args">The arguments to format the format string with.</param>
        /// <returns>The path to the first file in <paramref name="formats"/> that exists.</returns>
        /// <exception cref="FileNotFoundException">Thrown when no file has the expected naming format.</exception>
        private static string GetFormattedExistingFile(string directory, string[] formats, params string[] args)
        {
            var formattedNames = new List<string>(formats.Select(format => Path.Combine(directory, string.Format(format, args))));
            // Count is read again on every pass, so names appended below are tried too.
            for(int i = 0; i < formattedNames.Count; ++i)
            {
                string formattedName = formattedNames[i];
                if(RetryFile.Default.Exists(formattedName))
                {
                    return formattedName;
                }

                // If the file is gzipped, also look for an unzipped filename. Old models use unzipped filenames. Newer models may use
                // zipped filenames. Because the two format lists are interleaved, the unzipped version won't be checked until after
                // all the zipped versions are checked.
                if(Path.GetExtension(formattedName).ToLowerInvariant() == ".gz")
                {
                    // A stripped name no longer ends in .gz, so each original name adds at most
                    // one entry and the loop ends. The order tried is
                    // eng.deu.general.src.vocab.gz, src.vocab.gz, eng.deu.general.src.vocab, then
                    // src.vocab.
                    formattedNames.Add(Path.ChangeExtension(formattedName, null));
                }
            }

            // The release folder exists, but the files in the config folder don't follow any naming convention we expect
            throw new FileNotFoundException("Release path exists, but no expected files found there. Tried these names: "
                                            + string.Join(", ", formattedNames));
        }

        /// <summary>
        /// Determines whether <paramref name="strSpecificTlw"/> is the same culture as <paramref name="strRequestedTlw"/>, or 
        /// a more specific culture that is compatible with <paramref name="strRequestedTlw"/>.
        /// </summary>
        /// <param name="strRequestedTlw">The requested TLW.</param>
        /// <param name="strSpecificTlw">Another TLW.</param>
        /// <returns>True if <paramref name="strRequestedTlw"/> is identical or less specific than <paramref name="strSpecificTlw"/>.</returns>
        private static bool IsCultureMatch(string strRequestedTlw, string strSpecificTlw)
        {
            // An exact match, ignoring case, is accepted without consulting the culture table.
            if (strRequestedTlw.Equals(strSpecificTlw, StringComparison.InvariantCultureIgnoreCase))
                return true;

            var strNeutralTlw = GetNeutralCultureForSpecificTlw(strSpecificTlw);
            
            // Otherwise the requested code must equal the neutral code that the candidate maps to.
            // A neutral candidate has no entry and never matches here.
            return strNeutralTlw != null && strRequestedTlw.Equals(strNeutralTlw, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Locates the path to the latest vCurrent dir for the given language pair
        /// </summary>
        /// <param name="langPairPath">The path of the language pair folder $root\src-tgt</param>
        /// <returns>The path to the latest vCurrent dir for given language pair. If vPrevious only, it returns null</returns>
        private static string FindLatestVCurrent(string langPairPath)
        {
            var vCurrentDir = Path.Combine(langPairPath, "vCurrent");
            if(!RetryDirectory.Default.Exists(vCurrentDir))
            {
                return null;
            }

            // Subfolders whose names do not parse with the exact timestamp pattern are ignored.
            var latest = RetryDirectory.Default.GetDirectories(vCurrentDir)
                .Select(dir =>
                {
                    var dirname = Path.GetFileName(dir);
                    DateTime date;
                    if (!DateTime.TryParseExact(dirname, "yyyy_MM_dd_HH'h_'mm'm_'ss's'", null, DateTimeStyles.None, out date)) return null;
                    return new { FullPath = dir, Name = dirname };
                })
                .Where(item => item != null)
                .OrderByDescending(item => item.Name)
                .FirstOrDefault();
            // Null when vCurrent is empty or no name parses. The caller then treats the pair as
            // not found.
            return latest == null ? null : latest.FullPath;
        }

        /// <summary>
        /// Gets the neutral culture associated with the specific culture, or null if <paramref name="strTlwName"/> isn't
        /// a valid TLW.
        /// </summary>
        /// <param name="strTlwName">The specific culture to lookup.</param>
        /// <returns>The neutral culture associated with <paramref name="strTlwName"/>, or null if it is not found.</returns>
        private static string GetNeutralCultureForSpecificTlw(string strTlwName)
        {
            CultureRecord record;
            // Keys are stored lowercased, so the lookup lowercases too.
            _specificToNeutral.Value.TryGetValue(strTlwName.ToLowerInvariant(), out record);
            // On a miss, TryGetValue leaves record at its default, so Tlw is null. That null is
            // what the summary's "not found" means.
            return record.Tlw;
        }

        /// <summary>
        /// Initializes the dictionary that maps specific culture names to their associated neutral culture.
        /// </summary>
        /// <returns>The dictionary mapping specific culture names to their neutral culture names. The keys to dictionary 
        /// are three-letter windows names.</returns>
        private static Dictionary<string, CultureRecord> InitializeCultureMap()
        {
            // Neutral cultures are enumerated as well, but their own code equals the neutral code,
            // so the check below always drops them.
            var options = CultureTypes.NeutralCultures | CultureTypes.SpecificCultures;
            var map = new Dictionary<string, CultureRecord>();
            CultureRecord duplicate;
            foreach(var culture in CultureInfo.GetCultures(options))
            {
                var specificTlw = culture.ThreeLetterWindowsLanguageName.ToLowerInvariant();
                // A specific culture maps to the code of its Parent culture.
                var neutralTlw = culture.IsNeutralCulture ? culture.ThreeLetterWindowsLanguageName.ToLowerInvariant() : culture.Parent.ThreeLetterWindowsLanguageName.ToLowerInvariant();

                // Codes that equal their neutral code get no entry, so a lookup for them returns
                // null.
                if (specificTlw == neutralTlw) continue;

                // Several cultures can share one three-letter code. Duplicates are accepted when
                // they agree on the neutral code, and the first CultureInfo seen is kept.
                if (!map.TryGetValue(specificTlw, out duplicate))
                {
                    map.Add(specificTlw, new CultureRecord(neutralTlw, culture));
                }
                else
                {
                    if (duplicate.Tlw != neutralTlw)
                    {
                        // This runs inside the Lazy factory. With the default Lazy mode, the
                        // exception is cached and thrown again on every later access.
                        throw new Exception(string.Format("Program error. Two cultures ({0} and {1}) have the same three-letter Windows name {2}," +
                                                          " but map to different neutral TLW names ({3} and {4}, respectively).",
                                                          duplicate.CultureInfo.Name, culture.Name, specificTlw, duplicate.Tlw, neutralTlw));
                    }
                }

            }
            return map;
        }

        //-----------------------------------------------------------------------------
        #endregion // Private Helper Methods

        #region Private Members
        //-----------------------------------------------------------------------------

        /// <summary>
        /// The dictionary mapping specific culture names to their neutral culture names. Its keys are three-letter windows names.
        /// </summary>
        private static Lazy<Dictionary<string, CultureRecord>> _specificToNeutral =
            new Lazy<Dictionary<string, CultureRecord>>(()=>InitializeCultureMap());

        /// <summary>
        /// A record containing infomation about a spzecific culture.
        /// </summary>
        private struct CultureRecord
        {
            /// <summary>
            /// Gets the neutral three-letter windows language name that the specific culture corresponds to.
            /// </summary>
            public string Tlw { get; private set; }

            /// <summary>
            /// Gets the CultureInfo instance for the specfic culture.
            /// </summary>
            public CultureInfo CultureInfo { get; private set; }

            /// <summary>
            /// Creates an instance of CultureRecord.
            /// </summary>
            /// <param name="tlw">The neutral three-letter windows language name that the specific culture corresponds to.</param>
            /// <param name="cultureInfo">The CultureInfo instance for the specific culture.</param>
            public CultureRecord(string tlw, CultureInfo cultureInfo) : this()
            {
                // The this() chain zero-initializes the struct so that the auto-property setters
                // may be called.
                this.Tlw = tlw;
                this.CultureInfo = cultureInfo;
            }
        }

        //-----------------------------------------------------------------------------
        #endregion // Private Members
    }
}
