/*
 * Records which word breaker applies to each language and tokenizer type, and reads and writes
 * that setup as a plain text file. WBInfo holds one entry (culture, internal name, tokenizer type,
 * fallback name, dependencies, backoff depth and a default flag), and ReadFromString and ToString
 * convert an entry to and from one text line. TokenizationInfo keeps entries in two maps: one
 * keyed by language and type, and one holding the default entry of each language. Its lookups fall
 * back from a missing type to the language default, and from a missing language to the IVL
 * default. PropagateUp copies an entry to the parent cultures of its culture as backoff entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.MT.Common.TextProcessing;
using Common.Utils;

namespace Microsoft.MT.Common.Tokenization
{
    /// <summary>
    /// Key for the language-and-type map; the language is uppercased, so lookups ignore its case.
    /// </summary>
    [Serializable]
    public class TokenizerKey: IEquatable<TokenizerKey>
    {
        public TokenizerKey(string lang, TokenizerType tp)
        {
            this.internalName = lang.ToUpper();
            this.tokType = tp;
        }
        
        public String internalName { get; private set; }
        public TokenizerType tokType { get; private set; }

        /// <summary>
        /// Dictionary reaches this IEquatable method through its default comparer, and GetHashCode
        /// combines the same two fields, so equal keys hash alike.
        /// </summary>
        public bool Equals(TokenizerKey rhs)
        {
            return internalName == rhs.internalName && tokType == rhs.tokType;
        }

        public override int GetHashCode()
        {
            return internalName.GetHashCode() ^ tokType.GetHashCode();
        }
    }

    [Serializable]
    public class TokenizationInfo
    {
        public TokenizationInfo()
        {
            // default constructor 
        }

        [Serializable]
        public class WbInfoLists
        {
            public List<string> m_defaultKeys = new List<string>();
            public List<WBInfo> m_DefaultWbInfos = new List<WBInfo>();
            public List<KeyValuePair<TokenizerKey, WBInfo>> m_all;
        }

        /// <summary>
        /// Default entry per uppercased language; each entry stored here is also stored in m_WbInfo
        /// under its own type.
        /// </summary>
        Dictionary<string, WBInfo> m_defaultWbInfo = new Dictionary<string, WBInfo>();
        Dictionary<TokenizerKey, WBInfo> m_WbInfo = new Dictionary<TokenizerKey, WBInfo>();

        public WBInfo GetWbInfo(string lang, TokenizerType tokType)
        {
            // Fallback order is the exact (language, type) entry, then the language's default
            // entry, then the IVL default; the recursion ends because the call with Default
            // returns from this first branch.
            if (tokType == TokenizerType.Default)
            {
                return GetDefaultWbInfo(lang);
            }
            TokenizerKey key = new TokenizerKey(lang, tokType);
            if (m_WbInfo.ContainsKey(key))
            {
                return m_WbInfo[key];
            }
            Logger.WriteLine("WB({0},{1}) not found, ({0},Default) will be used", lang, tokType.ToString());
            return GetWbInfo(lang, TokenizerType.Default);
        }

        public WBInfo GetWbInfo(TokenizerKey key)
        {
            return GetWbInfo(key.internalName, key.tokType);
        }

        public WBInfo GetDefaultWbInfo(string lang)
        {
            // When neither the language nor IVL has a default entry, the indexer throws
            // KeyNotFoundException.
            lang = lang.ToUpper();
            if (m_defaultWbInfo.ContainsKey(lang))
            {
                return m_defaultWbInfo[lang];
            }
            Logger.WriteLine("WB({0},Default) not found, (IVL,Default) will be used", lang);
            return m_defaultWbInfo["IVL"];
        }

        public void AddWbInfo(WBInfo info, string lang)
        {
            lang = lang.ToUpper();

            // A new default replaces the old one, which is first marked non-default so its written
            // line loses the asterisk; the old object stays in m_WbInfo under its own type unless
            // the new entry has the same type.
            if (info.IsDefault)
            {
                if (!m_defaultWbInfo.ContainsKey(lang))
                {
                    m_defaultWbInfo.Add(lang, info);
                }
                else
                {
                    m_defaultWbInfo[lang].MakeNonDefault();
                    m_defaultWbInfo[lang] = info;
                }
            }
            TokenizerKey key = new TokenizerKey(lang, info.TokenizerType);
            // The entry always takes the (language, type) slot as well, replacing any earlier
            // entry with that key.
            if (!m_WbInfo.ContainsKey(key))
            {
                m_WbInfo.Add(new TokenizerKey(lang, info.TokenizerType), info);
            }
            else
            {
                m_WbInfo[key] = info;
            }
        }

        public bool TryGetDefault(string lang, out WBInfo ret)
        {
            lang = lang.ToUpper();
            return m_defaultWbInfo.TryGetValue(lang, out ret);
        }

        public bool TryGetInfo(string lang, TokenizerType tokType, out WBInfo ret)
        {
            // Unlike GetWbInfo, these Try methods do no fallback: a missing exact key returns
            // false.
            return m_WbInfo.TryGetValue(new TokenizerKey(lang, tokType), out ret);
        }

        public bool TryGetInfo(TokenizerKey key, out WBInfo ret)
        {
            return m_WbInfo.TryGetValue(key, out ret);
        }

        public void WriteOut(StreamWriter sw)
        {
            // comparer will sort by LanguageInternalName and then by TokenizerType
            List<WBInfo> TS = new List<WBInfo>();
            foreach (WBInfo wb in m_WbInfo.Values)
            {
                TS.Add(wb);
            }
            // A blank WBInfo serves only as the comparer, since Compare reads nothing from its own
            // instance; the file then lists entries by name and then by type.
            TS.Sort(new WBInfo());
            foreach (WBInfo wb in TS)
            {
                sw.WriteLine(wb.ToString());
            }
        }

        public int DefaultCount()
        {
            return m_defaultWbInfo.Count;
        }

        public int Count()
        {
            return m_WbInfo.Count;
        }

        public static TokenizationInfo ReadFromStream(StreamReader sr)
        {
            TokenizationInfo wbInfos = new TokenizationInfo();
            string line = null;
            while ((line = sr.ReadLine()) != null)
            {
                // Blank lines are skipped, while a line that cannot be parsed stops the whole read
                // with an exception.
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                bool defaultWordBreaker;
                WBInfo wbInfo = WBInfo.ReadFromString(line, out defaultWordBreaker);
                if (wbInfo == null)
                {
                    throw new Exception("Could not parse wordbreaker configuration line (WBInfo.ReadFromString returned null): " + line);
                }
                if (defaultWordBreaker)
                {
                    // Dictionary.Add, unlike AddWbInfo, throws on a second default for the same
                    // language or on a repeated (language, type) pair.
                    wbInfos.m_defaultWbInfo.Add(wbInfo.InternalName, wbInfo);
                }

                wbInfos.m_WbInfo.Add(new TokenizerKey(wbInfo.InternalName, wbInfo.TokenizerType), wbInfo);
            }
            return wbInfos;
        }
    }

    [Serializable]
    [System.CLSCompliant(true)]
    public class WBInfo : IComparer<WBInfo>
    {   
        protected System.Globalization.CultureInfo m_CultureInfo;
        public System.Globalization.CultureInfo CultureInfo
        {
            get
            {
                return m_CultureInfo;
            }
        }

        protected string m_iName;
        protected string m_iFallbackName;

        protected TokenizerType m_type;
        public TokenizerType TokenizerType
        {
            get
            {
                return m_type;
            }
        }
        protected Guid m_GUID = Guid.Empty;
        protected string m_DllFilename;
        protected List<string> m_dependencies;
        public List<string> Dependencies
        {
            get
            {
                return m_dependencies;
            }
        }

        /// <summary>
        /// Backoff depth: 0 for an entry read or built directly, and for an entry made by
        /// PropagateUp, the number of culture steps plus the source entry's depth.
        /// </summary>
        protected int m_step;

        protected bool m_isDefault;
        public bool IsDefault
        {
            get
            {
                return m_isDefault;
            }
        }

        public void MakeNonDefault()
        {
            m_isDefault = false;
        }

        /// <summary>
        /// Line layout, split on spaces: first the internal language name, where a trailing
        /// asterisk marks the language default; then Type.Fallback, where Type is parsed
        /// case-insensitively into TokenizerType and Fallback is uppercased; any further columns
        /// become dependencies. For example, "AAA* NLG.BBB d1 d2" gives a default NLG entry for AAA
        /// with fallback BBB and dependencies d1 and d2.
        /// </summary>
        public static WBInfo ReadFromString(string line, out bool isDefault)
        {
            isDefault = false;
            string[] columns = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Fewer than two columns logs the line and returns null; any other parse failure, such
            // as a second column without a dot or an unknown type name, is wrapped in an exception
            // naming the line.
            if (columns.Length < 2)
            {
                Logger.WriteLine("Not enough columns in word breaker configuration line: " + line);
                return null;
            }
            WBInfo retWBInfo = null;
            try
            {
                string internalLangName = columns[0];
                if (internalLangName.EndsWith("*"))
                {
                    isDefault = true;
                    internalLangName = internalLangName.Substring(0, internalLangName.Length - 1);
                }
                CultureInfo cInfo = LanguageMapper.Mapper.Instance.FindLanguageByInternalAbbreviation(internalLangName).Culture;
                string tokName = columns[1].Split('.')[0];
                string fallbackName = columns[1].Split('.')[1];
                TokenizerType tokType = (TokenizerType)Enum.Parse(typeof(TokenizerType), tokName, true);
                List<String> deps = new List<string>();
                for (int i = 2; i < columns.Length; i++)
                {
                    deps.Add(columns[i]);
                }
                retWBInfo = new WBInfo(cInfo, internalLangName, tokType, deps, isDefault);
                retWBInfo.m_iFallbackName = fallbackName.ToUpper();
            }
            catch (Exception E)
            {
                throw new Exception("Error parsing word breaker configuration line: " + line, E);
            }
            return retWBInfo;
        }

        public WBInfo()
        {
        
        }

        public string ToString(bool isDefault)
        {
            // The asterisk or a space keeps names the same width, and the Type.Fallback column is
            // padded to 15 characters; since ReadFromString drops empty columns, the line reads
            // back with the same name, type, fallback, dependencies and default flag.
            string langId = m_iName + (isDefault ? "*" : " ");
            return string.Format("{0} {1,-15} {2}", langId, string.Format("{0}.{1}", m_type.ToString(), m_iFallbackName), string.Join(" ", m_dependencies.ToArray()));
        }

        public override string ToString()
        {
            return this.ToString(m_isDefault);
        }

        public WBInfo(System.Globalization.CultureInfo c, Guid G, string dllFilename, List<string> dependencies, bool isDefault): this(c, G, dllFilename, dependencies) 
        {
            m_isDefault = isDefault;
        }

        public WBInfo(System.Globalization.CultureInfo c, Guid G, string dllFilename, List<string> dependencies)
        {
            m_CultureInfo = c;
            // Built from a GUID and DLL: the name and the fallback are both the culture's
            // three-letter Windows name, and the type is NLG.
            m_iName = m_iFallbackName = c.ThreeLetterWindowsLanguageName.ToUpper();

            m_type = TokenizerType.NLG;
            m_GUID = G;
            m_DllFilename = dllFilename;
            m_dependencies = dependencies;
        }

        public WBInfo(System.Globalization.CultureInfo c, string iName, WBInfo fallBack, int d, bool isDefault): this(c, iName, fallBack, d) 
        {
            m_isDefault = isDefault;
        }

        public WBInfo(System.Globalization.CultureInfo c, string iName, WBInfo fallBack, int d)
        {
            m_CultureInfo = c;
            m_iName = iName.ToUpper();
            // A backoff copy: it takes the type, GUID, DLL and the same dependency list object
            // from fallBack, and keeps fallBack's fallback name so chains lead back to the source
            // entry. Its depth is d added to fallBack's depth.
            m_step = d + fallBack.Depth;
            m_iFallbackName = fallBack.FallbackInternalName;

            m_type = fallBack.m_type;
            m_GUID = fallBack.m_GUID;
            m_DllFilename = fallBack.m_DllFilename;
            m_dependencies = fallBack.m_dependencies;
        }

        public WBInfo(System.Globalization.CultureInfo c, string iName, TokenizerType t, List<String> dependencies, bool isDefault) : this(c, iName, t, dependencies) 
        {
            m_isDefault = isDefault;
        }

        public WBInfo(System.Globalization.CultureInfo c, string iName, TokenizerType t, List<String> dependencies)
        {
            m_CultureInfo = c;
            m_iName = m_iFallbackName = iName.ToUpper();
            m_type = t;
            m_dependencies = dependencies;
        }

        /// <summary>
        /// Sorts by InternalName and then TokenizerType
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public int Compare(WBInfo a, WBInfo b)
        {
            // Names compare case-insensitively, and ties are ordered by the text of the tokenizer
            // type's name.
            int cmp = String.Compare(a.m_iName, b.m_iName, true);
            if (cmp != 0)
            {
                return cmp;
            }
            return String.Compare(a.TokenizerType.ToString(), b.TokenizerType.ToString());
        }

        [CLSCompliant(false)]
        public static void DumpAll(TokenizationInfo tokInfo, string outfile)
        {
            using (StreamWriter sw = new StreamWriter(outfile))
            {
                tokInfo.WriteOut(sw);
            }
        }

        [CLSCompliant(false)]
        public static TokenizationInfo ReadAll(string infile)
        {
            if (infile == null)
            {
                throw new ArgumentException("infile cannot be null");
            }
            using (StreamReader sr = new StreamReader(infile))
            {
                return TokenizationInfo.ReadFromStream(sr);
            }
        }

        public static bool IsIVL(System.Globalization.CultureInfo c)
        {
            // The invariant culture is recognised by its empty Name.
            return string.IsNullOrEmpty(c.Name);
        }

        public string InternalName
        {
            get
            {
                return m_iName;
            }
        }

        public string FallbackInternalName
        {
            get
            {
                return m_iFallbackName;
            }
        }

        public string Dll
        {
            get
            {
                return m_DllFilename;
            }
        }

        public Guid GUID
        {
            get
            {
                return m_GUID;
            }
        }

        public bool IsBackoff
        {
            get
            {
                return m_step > 0;
            }
        }

        public int Depth
        {
            get
            {
                return m_step;
            }
        }

        /// <summary>
        /// Walks from me's culture through each parent up to and including the invariant culture,
        /// adding at each level a backoff copy of me whose step is the number of levels climbed. It
        /// stops at the first ancestor that already has an entry of the same type with depth no
        /// greater than that step, leaving it and all cultures above it unchanged, and returns how
        /// many copies it added. For a culture two levels below invariant with no existing entries,
        /// it adds the parent at step 1 and IVL at step 2, and returns 2.
        /// </summary>
        [CLSCompliant(false)]
        public static int PropagateUp(WBInfo me, TokenizationInfo tokInfo, bool isDefault)
        {
            CultureInfo c = me.CultureInfo;
            int step = 0;
            int nextsteps = 0;
            TokenizerType tokType = me.TokenizerType;
                
            while(!IsIVL(c))
            {
                step++;
                c = c.Parent;
                string internalName = c.ThreeLetterWindowsLanguageName;
                WBInfo duplicate;
                if (tokInfo.TryGetInfo(internalName, tokType, out duplicate))
                {
                    if (duplicate.Depth <= step)
                    {
                        break;
                    }
                }
                // Passing isDefault makes each copy the default for its ancestor language,
                // displacing any earlier default there.
                tokInfo.AddWbInfo(new WBInfo(c, internalName, me, step, isDefault), internalName);
                nextsteps++;
            }
            return nextsteps;
        }
    }
}
