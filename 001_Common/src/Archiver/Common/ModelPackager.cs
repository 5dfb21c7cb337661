/*
 * Gathers the model files of trained translation systems and plans their check-in to a shared
 * deployment tree. FindAllSystems scans for source_target_domain folders, picks one dated archive
 * folder for each and reads branch and build from its train.log. FindModelFiles wraps the project
 * config and each file in the final folder, keeping those that the name rules or the decoder ini
 * mark as included. CheckInAllSystems merges files across systems by SGUniqName, stops if a shared
 * name holds files judged different, and returns add changes for unique files plus delete changes
 * for deployed files no system supplies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Common.MT;
using Common.Utils;

namespace Common.MT
{
    /// <summary>
    /// Also serves as its own comparer: the parameterless constructor lets an instance be passed to
    /// Sort, ordering files by SGUniqName without regard to case.
    /// </summary>
    public class ModelFile : IComparer<ModelFile>
    {
        public static readonly string pkgSGpath = @"\\pkg-share.example\deploy\builds\data\machinetranslation";
        public static readonly string ModelHistory = "ModelHistory.txt";
        /// <summary>
        /// A file is included when its lowercased name ends with one of these; "gold.txt" has no
        /// leading dot, so any name ending in it matches.
        /// </summary>
        private static string[] suffix = { ".manifest", ".lambdas.cmn", ".filters", "gold.txt", ".snt", ".lrm", ".mmdic" };
        /// <summary>
        /// Checked only after the suffixes, anywhere in the lowercased name.
        /// </summary>
        private static string[] substring = { ".unbreak.", "engkoo", "rules." };
        /// <summary>
        /// Group 1 becomes the branch and group 2 the build number in FindBuildNumber.
        /// </summary>
        private static Regex re = new Regex(@"\\\\build-data\.example\\Builds\\Builds\\torvetor\\(\S+)\\official\\(\S+)\\retail\\amd64",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        public SystemId SysId;
        public string InFolder;
        public string Basename;
        public bool IsIni;
        protected Int64 Filesize;
        protected string sgLocation;
        /// <summary>
        /// Set by the constructor's name rules, or later by FindModelFiles when the decoder ini
        /// names the file.
        /// </summary>
        protected bool bIncluded;

        private Regex re_space = new Regex(@"\s+", RegexOptions.Compiled);
        public ModelFile()
        {
        }

        /// <summary>
        /// Key identifying a file across systems: the location folder combined with the lowercased
        /// basename, so "A.Phrases" in location m becomes m\a.phrases and matches that name from
        /// any other system sharing the folder.
        /// </summary>
        public string SGUniqName
        {
            get
            {
                return Path.Combine(sgLocation, Basename.ToLower());
            }
        }
        /// <summary>
        /// Classifies the file by its lowercased basename. The ini is
        /// {source}.{target}.{domain}.decoder.config or .noninteractive.cmn and is always included.
        /// Reading the length requires the path to exist.
        /// </summary>
        public ModelFile(SystemId id, string fullname)
        {
            SysId = id;
            Basename = Path.GetFileName(fullname);
            string name = Basename.ToLower();
            InFolder = Path.GetDirectoryName(fullname);
            Filesize = new FileInfo(fullname).Length;
            string inif = string.Format("{0}.{1}.{2}.decoder.config", id.Source, id.Target, id.Domain);
            string nif = string.Format("{0}.{1}.{2}.noninteractive.cmn", id.Source, id.Target, id.Domain);
            IsIni = (name == inif || name == nif);
            if (IsIni)
            {
                bIncluded = true;
            }

            sgLocation = id.x_y;
            // Checked in this order, so a name containing both "phrases" and ".target" goes to the
            // mapping folder; these three kinds are always included.
            if (name.Contains("mapping") || name.Contains("phrases"))
            {
                sgLocation = id.mapping;
                bIncluded = true;
            }
            else if (Path.GetExtension(name) == ".mmtcm64")
            {
                sgLocation = id.truecase;
                bIncluded = true;
            }
            else if (name.Contains(".target"))
            {
                sgLocation = id.y;
                bIncluded = true;
            }

            // Files not matched above fall back to the suffix list, then the substring list;
            // anything still excluded can only be added by FindModelFiles.
            if (!bIncluded)
            {
                for (int i = 0; i < suffix.Length; i++)
                {
                    if (name.EndsWith(suffix[i]))
                    {
                        bIncluded = true;
                        break;
                    }
                }
            }
            if (!bIncluded)
            {
                for (int i = 0; i < substring.Length; i++)
                {
                    if (name.Contains(substring[i]))
                    {
                        bIncluded = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether two files with the same SGUniqName may share one deployed copy. The
        /// first rule that applies decides: two .filters files always match; two .lambdas.cmn files
        /// match only on content; otherwise equal sizes match without reading content, and
        /// differing sizes match only for two ini files with equivalent lines.
        /// </summary>
        public bool FileIdentical(ModelFile other)
        {
            if (Basename.ToLower().EndsWith(".filters") && other.Basename.ToLower().EndsWith(".filters"))
                return true;

            // Lambda files return before the size check, so equal sizes alone never make them
            // identical.
            if (Basename.ToLower().EndsWith(".lambdas.cmn") && other.Basename.ToLower().EndsWith(".lambdas.cmn"))
            {
                List<string> first = new List<string>();
                foreach (string line in File.ReadAllLines(Path.Combine(InFolder, Basename)))
                {
                    string trimline = line.Trim();
                    if (trimline.StartsWith("//") || trimline.Length == 0)
                        continue;
                    first.Add(trimline);
                }
                int iFirst = 0;
                foreach (string line in File.ReadAllLines(Path.Combine(other.InFolder, other.Basename)))
                {
                    string trimline = line.Trim();
                    if (trimline.StartsWith("//") || trimline.Length == 0)
                        continue;
                    if (iFirst >= first.Count || trimline != first[iFirst])
                        return false;
                    iFirst++;
                }
                // The other file running out early also fails. Example: this file [a, b], other
                // [a] leaves iFirst at 1 against a count of 2.
                if (iFirst != first.Count)
                    return false;
                return true;
            }

            if (Filesize == other.Filesize)
                return true;

            if (IsIni && other.IsIni)
            {
                string[] saThis = File.ReadAllLines(Path.Combine(InFolder, Basename));
                string[] saOther = File.ReadAllLines(Path.Combine(other.InFolder, other.Basename));
                // Blank lines count here, so line counts must be exactly equal.
                if (saThis.Length != saOther.Length)
                    return false;
                for (int i = 0; i < saThis.Length; i++)
                {
                    string thisline = re_space.Replace(saThis[i], " ").Trim();
                    string otherline = re_space.Replace(saOther[i], " ").Trim();
                    // Whitespace runs become single spaces, so "x\t  y" equals "x y"; a pair where
                    // either line mentions locate_load is skipped even if it differs.
                    if (thisline != otherline && !(thisline.Contains("locate_load") || otherline.Contains("locate_load")))
                        return false;
                }
                return true;
            }
            return false;

        }
        public int Compare(ModelFile F1, ModelFile F2)
        {
            return String.Compare(F1.SGUniqName, F2.SGUniqName, true);
        }
        /// <summary>
        /// Returns one pair per system, in input order: engine kind and ini file. The engine starts
        /// as phrasal; each file naming mapping sets treelet and each naming rules sets hiero, so
        /// the last such file in the list wins. FindModelFiles throws when no ini exists, so the
        /// ini is set whenever this returns.
        /// </summary>
        public static List<Tuple<AModel.EngineType, ModelFile>> FindAllIni(IEnumerable<SystemId> E)
        {
            var L = new List<Tuple<AModel.EngineType, ModelFile>>();
            foreach (SystemId s in E)
            {
                AModel.EngineType engine = AModel.EngineType.phrasal;
                ModelFile iniFile = null;
                foreach (ModelFile mfile in FindModelFiles(s))
                {
                    if (mfile.IsIni)
                        iniFile = mfile;
                    if (mfile.Basename.ToLower().Contains("mapping"))
                        engine = AModel.EngineType.treelet;
                    else if (mfile.Basename.ToLower().Contains("rules"))
                        engine = AModel.EngineType.hiero;
                }
                L.Add(new Tuple<AModel.EngineType, ModelFile>(engine, iniFile));
            }
            return L;
        }
        private static List<ModelFile> FindModelFiles(SystemId sysId)
        {
            // Keys compare basenames without case; a final-folder file sharing the project
            // config's name makes Add throw.
            var allModelFiles = new Dictionary<string, ModelFile>(StringComparer.OrdinalIgnoreCase);
            string projectconfig = Path.Combine(Path.Combine(sysId.ArchiveDateFolder, "configs"),
                String.Format("{0}-{1}-{2}.projectconfig", sysId.Source, sysId.Target, sysId.Domain));
            if (!(File.Exists(projectconfig)))
                throw new Exception(String.Format("{0} not exist", projectconfig));

            // The project config is always included, whatever the name rules decided.
            ModelFile F = new ModelFile(sysId, projectconfig) { bIncluded = true };
            allModelFiles.Add(F.Basename, F);
            string iniFile = null;
            string finalFolder = Path.Combine(sysId.ArchiveDateFolder, "final");
            foreach (string file in Directory.GetFiles(finalFolder, "*"))
            {
                F = new ModelFile(sysId, file);
                allModelFiles.Add(F.Basename, F);
                // If both ini names exist, the last one enumerated is the one scanned below.
                if (F.IsIni)
                    iniFile = Path.Combine(F.InFolder, F.Basename);
            }
            if (String.IsNullOrEmpty(iniFile))
                throw new Exception(String.Format("{0} does not have a noninteractive.cmn nor decoder.config", finalFolder));
            
            // Each whitespace-separated ini token equal to a basename in the set marks that file
            // included; a token carrying a folder path does not match, since keys are bare
            // basenames.
            foreach (string line in File.ReadAllLines(iniFile))
            {
                foreach (string w in line.Split(AModel.space, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (allModelFiles.TryGetValue(w, out F))
                        F.bIncluded = true;
                }
            }
            List<ModelFile> usedFiles = new List<ModelFile>();
            foreach (ModelFile mf in allModelFiles.Values)
            {
                if (mf.bIncluded)
                    usedFiles.Add(mf);
            }
            return usedFiles;
        }

        /// <summary>
        /// Returns (branch, build) from the last train.log line matching re; both stay "N/A" when
        /// the log is missing or no line matches.
        /// </summary>
        public static Tuple<string, string> FindBuildNumber(string ArchiveDateFolder)
        {
            var trainLog = Path.Combine(ArchiveDateFolder, "train.log");
            string Branch = "N/A";
            string BuildNumber = "N/A";
            if (File.Exists(trainLog))
            {
                foreach(string l in File.ReadAllLines(trainLog))
                {
                    Match m = re.Match(l);
                    if (m.Success)
                    {
                        Branch = m.Groups[1].Value;
                        BuildNumber = m.Groups[2].Value;
                    }
                    
                }
            }
            return new Tuple<string, string>(Branch, BuildNumber);
        }
        /// <summary>
        /// In release mode systems live under release\version and each holds its dated folders
        /// directly; otherwise the dated folders sit under the system's vCurrent folder.
        /// </summary>
        public static List<SystemId> FindAllSystems(bool bRelease, string version, string release)
        {
            bool fatalError = false;
            List<SystemId> listAllSystems = new List<SystemId>();

            string dir = bRelease ? Path.Combine(release, version) : release;

            foreach (string d in Directory.GetDirectories(dir, "???_???_*"))
            {
                // Names must split into exactly three parts with three-letter codes:
                // "eng_deu_general" qualifies, "eng_deu_general_x" is skipped for having four
                // parts.
                string[] langs = Path.GetFileName(d).Split('_');
                if (langs.Length != 3)
                    continue;
                if (langs[0].Length != 3 || langs[1].Length != 3)
                    continue;

                SystemId s = new SystemId(langs[0], langs[1], langs[2]);
                // Only the general, travel and tech domains are kept, and any pair with mww on
                // either side is skipped.
                if (s.Domain == "general" || s.Domain == "travel" || s.Domain == "tech")                
                {
                    if (s.Source == "mww" || s.Target == "mww")
                        continue;

                    string rootToModels = bRelease ? d : Path.Combine(d, "vCurrent");
                    string[] directories = Directory.GetDirectories(rootToModels);
                    // With several folders the names are sorted and the greatest is used, which is
                    // the newest for date-formatted names; with none the system is dropped after
                    // logging.
                    if (directories.Length != 1)
                    {
                        Logger.WriteLine(String.Format("There should be only one folder under {0}", rootToModels));
                        if (directories.Length == 0)
                            continue;
                        List<string> folderdates_desc = new List<string>(directories);
                        folderdates_desc.Sort();
                        directories[0] = folderdates_desc[folderdates_desc.Count - 1];
                    }
                    s.ArchiveDateFolder = directories[0];
                    Tuple<string, string> twu = FindBuildNumber(s.ArchiveDateFolder);
                    s.Branch = twu.Item1;
                    s.Build = twu.Item2;
                    listAllSystems.Add(s);
                }
            }
            if (fatalError)
                throw new Exception("");

            Logger.WriteLine("{0} systems in {1}", listAllSystems.Count, dir);
            return listAllSystems;
        }
        /// <summary>
        /// Runs in three passes. First each file of each system is keyed by SGUniqName and repeats
        /// are checked with FileIdentical; all mismatches are logged before a single exception.
        /// Then each unique file gets an add change, in SGUniqName order. Last, each file directly
        /// inside a deployed folder of vpath other than config, whose folder\name is not among the
        /// unique files, gets a delete change.
        /// </summary>
        public static Dictionary<string, SdChange> CheckInAllSystems(List<SystemId> AllSystems, string vpath)
        {
            List<string> mismatch = new List<string>();
            Dictionary<string, ModelFile> existsUniq = new Dictionary<string, ModelFile>();

            foreach (SystemId sys in AllSystems)
            {
                foreach (ModelFile file in FindModelFiles(sys))
                {
                    string uniqname = file.SGUniqName;
                    ModelFile exists;
                    if (existsUniq.TryGetValue(uniqname, out exists))
                    {
                        if (!file.FileIdentical(exists))
                        {
                            string err = String.Format("{0} different sizes in{1}\t{2}{1}\t{3}", file.Basename, Environment.NewLine, file.InFolder, exists.InFolder);
                            mismatch.Add(err);
                        }
                    }
                    else
                        existsUniq.Add(uniqname, file);
                }
            }


            if (mismatch.Count > 0)
            {
                foreach (string m in mismatch)
                    Logger.WriteLine(m);
                throw new Exception("Fatal: Please fix the errors.");
            }
            Logger.WriteLine("{0} systems ({1} uniq files)", AllSystems.Count, existsUniq.Count);
            Dictionary<string, SdChange> changes = new Dictionary<string, SdChange>();

            List<ModelFile> sortList = new List<ModelFile>();
            foreach (ModelFile file in existsUniq.Values)
                sortList.Add(file);
            sortList.Sort(new ModelFile());


            int sd_open = 0;
            foreach (ModelFile file in sortList)
            {
                SdChange SdChg = new SdChange(vpath, file, SdChange.sd_action.add);
                changes.Add(file.SGUniqName, SdChg);
                // Only changes left with an action other than none are counted and logged.
                if (SdChg.action != SdChange.sd_action.none)
                {
                    sd_open++;
                    Logger.WriteLine("{0,-10} {1}...", SdChg.action.ToString() + "ing", file.SGUniqName);
                }
            }

            foreach (string deployedfolder in Directory.GetDirectories(vpath))
            {
                if (String.Compare(Path.GetFileName(deployedfolder), "config", true) == 0)
                    continue;
                foreach (string file in Directory.GetFiles(deployedfolder, "*.*"))
                {
                    string modelfolder = Path.GetFileName(Path.GetDirectoryName(file));
                    string basename = Path.GetFileName(file);
                    string uniqname = Path.Combine(modelfolder, basename).ToLower();
                    ModelFile exists;
                    if (!existsUniq.TryGetValue(uniqname, out exists))
                    {

                        // The SystemId repeats the folder name in all three parts; the ModelFile
                        // only wraps the deployed file for its delete change.
                        exists = new ModelFile(new SystemId(modelfolder, modelfolder, modelfolder), file);
                        SdChange SdChg = new SdChange(vpath, exists, SdChange.sd_action.delete);
                        changes.Add(uniqname, SdChg);
                        Logger.WriteLine("{0,-10} {1}...", "Deleting", uniqname);
                        sd_open++;
                    }
                }
            }
            Logger.WriteLine("{0} sd-changes to be made.", sd_open);
            return changes;
        }
    }
}
