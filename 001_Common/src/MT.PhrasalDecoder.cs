/*
 * Filters extracted phrase pairs for one source and target language pair, and provides small
 * helpers for the target text. The constructor derives per-language settings from the normalized
 * three-letter codes: Asian flags, allowed scripts, swear-word patterns, the length-ratio limit
 * and factoid class names. Init then loads part-of-speech word lists from an XML config and a
 * target tag file into the maps that InsertTags and the POS rules of NonKoreanGoodEntry consult.
 * Pruning works by setting fPruned on OnePhrasePair items: IsGoodPair runs IsGoodPhrasePair on
 * unpruned entries, and GoodEntryList invokes each method stored in s_Rules with the list.
 * ThaSentEndPunctuation and UpperCaseI adjust Thai-to-English and English output text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Xml.Serialization;
using System.IO;
using System.Text.RegularExpressions; 

using Common.Text;
using Common.Utils;
using Microsoft.MT.Common.Tokenization; 

using Common.MT.PhraseExtraction; 

namespace Common.MT.PhrasalDecoder {
    /// <summary>
    /// Rule callbacks used to prune bad phrase pairs.
    /// </summary>
    [Serializable]
    public class PhrasalDecoderHooks {
        /// <summary>
        /// Keyed by normalized three-letter code; the constructor copies the entries for its source
        /// and target into m_srcSwear and m_tgtSwear.
        /// </summary>
        static readonly Dictionary<string, Regex> SwearWords = new Dictionary<string, Regex>(); 
        /// <summary>
        /// GoodEntryList invokes each method here on this instance with the phrase list as its only
        /// argument, so each one must accept a List&lt;OnePhrasePair&gt;.
        /// </summary>
        static List<MethodInfo> s_Rules = new List<MethodInfo>();
        /// <summary>
        /// Separates a word from its tag, both in the entries InsertTags writes (word||TAG) and in
        /// the second column of the target tag file.
        /// </summary>
        const string Delimiter = "||"; 
        

        static PhrasalDecoderHooks()  // for static init of SwearWords
            {
            // Both patterns match only at the start of the text or after a space. The Chinese one
            // also needs a space or the end of the text after the listed word and an optional
            // particle, while the English one checks only the start of a word.
            Regex chsWords = new Regex(@"(^| )(操|干|他\s?妈|他\s?娘|狗\s?娘?\s?养|狗\s?杂\s?种|狗\s?屁|猪\s?头)(\s?的)?( |$)", RegexOptions.Compiled); 
            Regex engWords = new Regex(@"(^| )fuck", RegexOptions.Compiled | RegexOptions.IgnoreCase); 
            SwearWords["ENU"] = engWords; 
            SwearWords["CHS"] = chsWords; 
            }

        /// <summary>
        /// Set by Init, so that any later call is ignored.
        /// </summary>
        bool m_fInitialized = false;
        /// <summary>
        /// Word-to-POS maps filled by Init; they stay null when Init is not called or the config
        /// has no item for the language, and the POS checks then skip or fall back.
        /// </summary>
        Dictionary<string, POSTYPE> m_src_xml = null, m_tgt_xml = null;

        string m_srcTLA; 
        string m_tgtTLA; 
        Regex m_srcSwear;
        Regex m_tgtSwear;
        /// <summary>
        /// Allowed scripts from SpecialScripts for each side; a null set changes how
        /// IsGoodPhrasePair and DontTranslate decide what counts as foreign.
        /// </summary>
        HashSet<Unicode.Script> m_targetScript;
        HashSet<Unicode.Script> m_sourceScript;
        Dictionary<string, FactoidType> FactoidNames;
        /// <summary>
        /// Largest allowed ratio of the longer token count to the shorter one in a pair; the
        /// constructor raises it to 10 for agglutinating languages.
        /// </summary>
        double m_iLenMaxRatio = 5;
        /// <summary>
        /// Consulted by UpperCaseI; the constructor recomputes it from the normalized target code.
        /// </summary>
        public bool IsTargetEnglish = true; 

        public string SourceInternalName
           {
           get
              {
              return m_srcTLA; 
              }
           }
        public string TargetInternalName
           {
           get
              {
              return m_tgtTLA; 
              }  
           }

        /// <summary>
        /// Expects a normalized three-letter code; only the seven listed codes count as
        /// agglutinating.
        /// </summary>
        bool IsAgglutinating(string TLA)
           {
           return (TLA == "FIN" || TLA == "HUN" || TLA == "TRK" || TLA == "ETI" || TLA == "HEB" || TLA == "FOS" || TLA == "LVI"); 
           } 

        /// <summary>
        /// The internal names are kept as given for the exact comparisons in Init and the
        /// language-specific rules, while the normalized forms drive every lookup in this
        /// constructor.
        /// </summary>
        public PhrasalDecoderHooks(string srcInternalName, string tgtInternalName)
           {
           m_srcTLA = srcInternalName; 
           m_tgtTLA = tgtInternalName; 

           string srcTLA3 = StringExtras.NormalizeTLA(srcInternalName); 
           string tgtTLA3 = StringExtras.NormalizeTLA(tgtInternalName); 

           // Despite the flag name, the set also holds right-to-left and Indic-script languages;
           // it only feeds IsSourceAsian and IsTargetAsian.
           HashSet<string> asian = new HashSet<string>(new string[] {"CHS", "CHT", "ZHI", "JPN", "KOR", "ARA", "HEB", "FAR", "THA", "LAO", "KHM", "MYA", "HIN", 
                                                                     "URD", "BNB", "BNG", "PAN", "GUJ", "KAS", "MAR", "ORI", "ASM", "SAN", "TAM",
                                                                     "TEL", "MAL", "MYM", "KDI", "KNK"}); 

           IsSourceAsian = asian.Contains(srcTLA3); 
           IsTargetAsian = asian.Contains(tgtTLA3); 
           IsTargetEnglish = (tgtTLA3 == "ENU");
           IsThaEnu = (srcTLA3 == "THA" && tgtTLA3 == "ENU");
           m_targetScript = SpecialScripts.GetAllowedScripts(tgtTLA3);
           m_sourceScript = SpecialScripts.GetAllowedScripts(srcTLA3);
           // A language without a pattern leaves the field null, and the swear-word rule in
           // IsGoodPhrasePair only runs when both sides have a pattern.
           if (SwearWords.TryGetValue(srcTLA3, out m_srcSwear) == false)
              {
              m_srcSwear = null; 
              }
           if (SwearWords.TryGetValue(tgtTLA3, out m_tgtSwear) == false)
              {
              m_tgtSwear = null; 
              }
           if (IsAgglutinating(srcTLA3) || IsAgglutinating(tgtTLA3))
              {
              // long words are normal in agglutinating languages, so allow a larger length ratio
              m_iLenMaxRatio = 10; 
              }

           // Maps each factoid class name to its type; a source or target token equal to one of
           // these names makes IsGoodPhrasePair accept a pair early.
           FactoidNames = new Dictionary<string, FactoidType>();
           foreach (FactoidType fType in Enum.GetValues(typeof(FactoidType)))
              {
              if (Factoid.IsAFactoid(fType))
                 {
                 string fName = Factoid.FClassName(fType);
                 FactoidNames[fName] = fType;
                 }
              }
           }

        public string UpperCaseI(string s)
        {
            if (!IsTargetEnglish) return s;

            bool flag = false;
            // Every character is copied, so the array holds the whole string even where no
            // replacement happens.
            char[] ary = new char[s.Length];
            for (int count = 0; count < s.Length; count++)
            {
                ary[count] = s[count];
                if (s[count] == 'i')
                {
                    if (count == 0 || s[count - 1] == ' ')
                    {
                        if (count == s.Length - 1 || s[count + 1] == ' ')
                        {
                            flag = true;
                            ary[count] = 'I';
                        }
                    }
                }
            }
            if (flag)
                return new string(ary);
            return s;

        }

        // source/target sentence need not be aligned
        public string ThaSentEndPunctuation(string sourceSent, string targetSent)
        {
            // Returns the punctuation to append to an English translation of a Thai sentence, or
            // an empty string when none applies; that includes other language pairs, empty input
            // and a target already ending in punctuation.
            if (!IsThaEnu || string.IsNullOrEmpty(targetSent) || string.IsNullOrEmpty(sourceSent))
                return "";

            // already has end of sentence punctuation
            if (char.IsPunctuation(targetSent[targetSent.Length - 1]))
                return "";

            // A source ending in any of the listed Thai question particles makes the sentence a
            // question, whatever the English words are.
            foreach (string s in ThaQuestionMarks)
            {
                if (sourceSent.EndsWith(s))
                    return "?";
            }

            // thai conditional "sa" used for emphasis
            if (sourceSent.EndsWith("ซิ"))
                return "!";

            // the WhWord rule only applies to the beginning of sentences
            var tw = WhitespaceTokenize.TokenizeToArray(targetSent);

            // Scans target tokens left to right and returns at the first decisive one. 'where is
            // it' gives '?' through the wh-word test at index 0, 'is it ok' gives '?', and 'he is
            // here' gives '.' at 'is'. A sentence of ten or more tokens gives '.' at its first
            // token when none of the earlier tests apply.
            for (int i = 0; i < tw.Length; i++)
            {
                var cur = tw[i];
                if (i == 0 && tw.Length >= 3 && WhWords.Contains(cur))
                {
                    if (EnuQuestions.Contains(tw[1]) || tw[1] == "do" || tw[1] == "don't")
                        return "?";
                }

                if (EnuQuestions.Contains(cur))
                    return i == 0 ? "?" : ".";

                if (i > 0 && (cur == "do" || cur == "don't"))
                    return ".";

                if (EnuSimpleVerbs.Contains(cur))
                    return ".";

                // This length test sits inside the loop, so it fires on the first token that
                // passes the other tests.
                if (tw.Length >= 10)
                    return ".";
            }

            // Short sentences with no recognized auxiliary or listed verb get no punctuation.
            return "";
        }

        public bool IsSourceAsian; 
        public bool IsTargetAsian; 
        public bool IsThaEnu;

        static readonly HashSet<string> ThaQuestionMarks = new HashSet<string>(new string[] 
              {
                  "ไหม",
                  "ใช่ไหม",
                  "หรือ",
                  "หรื่อยัง",
                  "หรื่อเปล่า",
                  "หรื่อไม่"
              });

        static readonly HashSet<string> WhWords = new HashSet<string>(new string[]{
                    "how",
                    "what",
                    "when",
                    "which",
                    "where",
                    "why",
                    "who",
                    "whose",
                    "whom"});

        /// <summary>
        /// Auxiliaries and modals: as the first token they mark a question, and anywhere later they
        /// mark a statement.
        /// </summary>
        static readonly HashSet<string> EnuQuestions = new HashSet<string>(new string[]{
                    "was",
                    "were",
                    "am",                       
                    "are",
                    "is",
                    "wasn't",
                    "weren't",
                    "aren't",
                    "isn't",
                    "been",
                    
                    "did",
                    "didn't",
                    "does",
                    "doesn't",
                    
                    "will", 
                    "shall", 
                    "would", 
                    "won't", 
                    "wouldn't", 
                    "shouldn't",
                    "could",
                    "couldn't",
                    "can",
                    "can't",
                    
                    "has", 
                    "had", 
                    "have",
                    "hasn't", 
                    "hadn't",
                    "haven't",

                    "may",
                    "might",
                    "must",
                }); 

        /// <summary>
        /// Any of these verbs ends the sentence with a period; 'have' is also in EnuQuestions, and
        /// that earlier test decides it first.
        /// </summary>
        static readonly HashSet<string> EnuSimpleVerbs = new HashSet<string>(new string[] {
            "makes",
            "make",
            "made",
            "gets",
            "get",
            "got",
            "want",
            "wants",
            "wanted",
            "have",
            });

        /// <summary>
        /// Does nothing for an empty path or after the first successful call. A language item whose
        /// name equals the internal target or source name exactly supplies that side's POS map;
        /// LoadConfig upper-cases item names, so only upper-case internal names can match.
        /// </summary>
        public void Init(string configFile)
           {
           if (String.IsNullOrEmpty(configFile) == true || m_fInitialized == true)
              return;

           PosConfig config = PosConfig.LoadConfig(configFile);
           string posFile = null;
           foreach (var langInfo in config.LangItems)
              {
              if (langInfo.Language == m_tgtTLA)
                 {
                 posFile = langInfo.TagFile;
                 m_tgt_xml = ProcessXML1(langInfo);
                 }
              if (langInfo.Language == m_srcTLA)
                 {
                 m_src_xml = ProcessXML1(langInfo);
                 }
              }
           // Runs after the loop because it merges into m_tgt_xml; with no matching target item,
           // posFile stays null and nothing is read.
           LoadTargetTags(posFile);
           m_fInitialized = true;
           }

        /// <summary>
        /// Joins the words with spaces, each suffixed with the delimiter and its POS name, so 'the
        /// cat' becomes 'the||DT cat||OOV' when only 'the' is listed as DT. Without a target map,
        /// the words are joined plain.
        /// </summary>
        public string InsertTags(string[] targetWords)
           {
           StringBuilder outputBuf = new StringBuilder();
           if (m_tgt_xml == null || m_tgt_xml.Count == 0)
              {
              // ENU
              return String.Join(" ", targetWords);
              }
           String[] taggedEntries = new String[targetWords.Length]; 
           for (int j = 0; j < targetWords.Length; j++)
              {
              string tag = WordToPosType(m_tgt_xml, targetWords[j]).ToString(); 
              taggedEntries[j] = targetWords[j] + Delimiter + tag;
              }
           return String.Join(" ",taggedEntries); 
           }

        /// <summary>
        /// Uses reflection over the public fields of OneLangInfo: a field whose name maps to a
        /// POSTYPE other than OOV holds a whitespace-separated word list, and each of its words
        /// maps to that POS. A word listed under two fields keeps the tag of the later field.
        /// </summary>
        Dictionary<string, POSTYPE> ProcessXML1(OneLangInfo lang)
           {
           Dictionary<string, POSTYPE> hash = new Dictionary<string, POSTYPE>();
           foreach (var field in typeof(OneLangInfo).GetFields())
              {
              POSTYPE pos = TagToPosType(field.Name);
              if (pos == POSTYPE.OOV) continue;
              string words = (string)field.GetValue(lang);
              if (string.IsNullOrWhiteSpace(words)) continue;
              foreach (string word in WhitespaceTokenize.TokenizeToArray(words))
                 {
                 hash[word] = pos;
                 }
              }
           return hash;
           }

        /// <summary>
        /// Reads a tag file, with the encoding taken from a byte order mark, whose lines hold a
        /// word and then a token with the tag before '||'; for example, a second token 'DT||x'
        /// yields DT. A line with fewer than two tokens or no delimiter throws. Tags from the
        /// config lists win, and a conflicting tag is reported on the console and dropped. Returns
        /// the size of the map, or 0 when there is no file.
        /// </summary>
        int LoadTargetTags(string tagdict)
           {
           if (String.IsNullOrEmpty(tagdict)) return 0;
           using (StreamReader reader = new StreamReader(tagdict, true)) // this detects the encoding from the bom
              {
              string line;
              while ((line = reader.ReadLine()) != null)
                 {
                 string[] parsedLine = WhitespaceTokenize.TokenizeToArray(line);
                 if (parsedLine.Length < 2)
                    {
                    throw new System.Exception("Buggy Tag table");
                    }
                 string word = parsedLine[0];
                 int pos = parsedLine[1].IndexOf(Delimiter);
                 if (pos < 0)
                    {
                    throw new System.Exception(String.Format("Expecting {0}", Delimiter));
                    }
                 POSTYPE newPOSType = TagToPosType(parsedLine[1].Substring(0, pos));
                 if (m_tgt_xml.ContainsKey(word) && newPOSType != m_tgt_xml[word])
                    {
                    // Demand UNK tag to be specified by the main dictionary. 
                    Console.WriteLine("Tag({0})={1}. ({2} discarded)", word, m_tgt_xml[word].ToString(), parsedLine[1].Substring(0, pos));
                    }
                 else
                    {
                    m_tgt_xml[word] = newPOSType;
                    }
                 }
              }
           Console.WriteLine("{0} read.\n", tagdict);
           return m_tgt_xml.Count;
           }

        /// <summary>
        /// True only for a single punctuation character; truechar always echoes the input so that
        /// callers can compare the symbol itself.
        /// </summary>
        bool IsPunct(string punct, out string truechar)
           {
           truechar = punct;
           return (punct != null && punct.Length == 1 && Char.IsPunctuation(punct[0])) ? true : false;
           }

        /// <summary>
        /// A word missing from the map falls back to PUNCT when it is one punctuation character,
        /// and to OOV otherwise.
        /// </summary>
        POSTYPE WordToPosType(Dictionary<String, POSTYPE> hash, string w)
           {
           POSTYPE tag;
           if (hash.TryGetValue(w, out tag) == false)
              {
              string scepunc;
              if (IsPunct(w, out scepunc))
                 {
                 tag = POSTYPE.PUNCT;
                 }
              else
                 {
                 tag = POSTYPE.OOV;
                 }
              }

           return tag;
           }

        /// <summary>
        /// Tag symbols that cannot be enum member names are mapped by hand; any other string is
        /// parsed as a member name, and one that is not a member yields OOV.
        /// </summary>
        POSTYPE TagToPosType(string pos)
           {
           if (pos == "$")
              {
              return POSTYPE.DOLLAR;
              }
           else if (pos == "''")
              {
              return POSTYPE.OQUOTE;
              }
           else if (pos == "\"")
              {
              return POSTYPE.CQUOTE;
              }
           else if (pos == "(")
              {
              return POSTYPE.OPAREN;
              }
           else if (pos == ")")
              {
              return POSTYPE.CPAREN;
              }
           else if (pos == ",")
              {
              return POSTYPE.COMMA;
              }
           else if (pos == "--")
              {
              return POSTYPE.DASH;
              }
           else if (pos == ".")
              {
              return POSTYPE.PERIOD;
              }
           else if (pos == ":")
              {
              return POSTYPE.COLON;
              }
           else if (pos == "#")
              {
              return POSTYPE.POUND;
              }
           else if (pos == "PRP$")
              {
              return POSTYPE.PRP1;
              }
           else if (pos == "WP$")
              {
              return POSTYPE.WP1;
              }

           try
              {
              // Enum.Parse is case-sensitive here and also accepts numeric strings.
              POSTYPE outpos = (POSTYPE)Enum.Parse(typeof(POSTYPE), pos);
              return outpos;
              }
           catch (System.ArgumentException)
              {
              return POSTYPE.OOV;
              }
           }

        /// <summary>
        /// Does nothing for a null or empty list; otherwise the rules run in list order on the same
        /// list, so each rule sees the fPruned flags set by earlier ones.
        /// </summary>
        public void GoodEntryList(List<OnePhrasePair> plist)
           {
           if (plist == null || plist.Count <= 0)
              {
              return;
              }
           // Call the registered rules
           foreach (var rule in s_Rules)
              {
              rule.Invoke(this, new object[] { plist });
              }
           }

        // Hebrew and Russian sources are exempt from the script check.
        public bool DontTranslate(string sSent)
        {
            // Returns true when the text is not in the allowed source script, meaning it should be
            // left untranslated. With no script set, or for the two exempt internal names, the
            // result is always false.
            if ((m_sourceScript != null) && m_srcTLA != "HEB" && m_srcTLA != "RUS")
            {
                if (sSent.IsThisScript(m_sourceScript, true) == false)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only unpruned entries are tested, so an entry pruned earlier stays pruned.
        /// </summary>
        public void IsGoodPair(List<OnePhrasePair> pList)
           {
           foreach (var entry in pList)
              {
              if (entry.fPruned == false)
                 {
                 entry.fPruned = !IsGoodPhrasePair(entry.sSrc, entry.sTgt);
                 }
              }
           }

        /// <summary>
        /// Runs its checks in order and returns at the first decision. A swear match on the target
        /// side only rejects, and so does a token-count ratio above the limit. A factoid name among
        /// the target tokens accepts, and one among the source tokens accepts after the target
        /// loop. A foreign-script target token that is not also a whole source token rejects, and
        /// so does a source outside its script. Two pair-specific checks follow, and any pair left
        /// is accepted.
        /// </summary>
        public bool IsGoodPhrasePair(string srcPhrase, string tgtPhrase)
        {
            if (m_srcSwear != null && m_tgtSwear != null)
            {
                if (m_srcSwear.IsMatch(srcPhrase) == false && m_tgtSwear.IsMatch(tgtPhrase) == true)
                    return false;
            }

            string[] vSrcSeg = WhitespaceTokenize.TokenizeToArray(srcPhrase);
            string[] vTgtSeg = WhitespaceTokenize.TokenizeToArray(tgtPhrase);
            // With the default ratio 5, one source token against six target tokens gives 6/1 = 6 >
            // 5 and is rejected, while five target tokens pass. An empty side facing a non-empty
            // one gives an infinite ratio, which is rejected.
            var lenMax = System.Math.Max(vSrcSeg.Length, vTgtSeg.Length);
            var lenMin = System.Math.Min(vSrcSeg.Length, vTgtSeg.Length);
            // common sense heuristics on the length ratio
            if((1.0 * lenMax/lenMin) > m_iLenMaxRatio)
               return false; 

            // Padding with spaces lets the containment test below match whole tokens, including
            // the first and the last.
            srcPhrase = " " + srcPhrase + " ";
            foreach (string word in vTgtSeg)
            {
                if (FactoidNames.ContainsKey(word))
                    return true;

                // With a target script set, a token outside it counts as foreign; without one, a
                // token counts as foreign when SpecialScripts assigns it any special script.
                bool foreignScript = (m_targetScript != null) ? (word.IsThisScript(m_targetScript, true) == false) : (SpecialScripts.IsAnyScript(word) != null);
                if (foreignScript && (srcPhrase.Contains(" " + word + " ") == false))
                {
                    return false;
                }
            }

             foreach (string word in vSrcSeg)
             {
                 if (FactoidNames.ContainsKey(word))
                     return true;
             }

             if (DontTranslate(srcPhrase))
                 return false;

            // Rejects Korean-English pairs where the target mentions 'north' in any case while the
            // source holds the first listed word but not the second.
            if (m_srcTLA == "KOR" && m_tgtTLA == "ENU")
            {
                if (srcPhrase.Contains("한국") == true && tgtPhrase.ToLowerInvariant().Contains("north") == true && srcPhrase.Contains("북한") == false)
                {
                    return false;
                }
            }

            if (m_srcTLA == "ARA" && m_tgtTLA == "ENU")
            {
                // Rejects Arabic-English pairs where the target mentions 'george' in any case but
                // the source lacks the listed Arabic word.
                if ((tgtPhrase.ToLowerInvariant().Contains("george") == true && srcPhrase.Contains("جورج") == false))
                {
                    return false;
                }
            }
            return true;
        }

        // Prunes inconsistent phrase pairs; not applied to Korean sources.
        public bool NonKoreanGoodEntry(List<OnePhrasePair> plist)
        {
            // For a KOR internal source name nothing is marked and false is returned; otherwise
            // unpruned pairs are checked in place and true is returned. Most rules, once they
            // fire, set fPruned and skip to the next pair.
            if (m_srcTLA == "KOR")
                return false;

            foreach (OnePhrasePair pair in plist)
            {
                if (pair.fPruned)
                    continue;
                var vSrcSeg = WhitespaceTokenize.TokenizeToArray(pair.sSrc);
                var vTgtSeg = WhitespaceTokenize.TokenizeToArray(pair.sTgt);

                // Each side must have at least one token, since its first and last tokens are read
                // without a guard.
                string srcToken = vSrcSeg[vSrcSeg.Length - 1];
                string tgtToken = vTgtSeg[vTgtSeg.Length - 1];
                string srcFirstToken = vSrcSeg[0];
                string srcPunct = "";
                // An identical one-token pair is kept untouched.
                if (vSrcSeg.Length == 1 && vTgtSeg.Length == 1 && vSrcSeg[0] == vTgtSeg[0])
                    continue;
                // A source starting with 'que' is pruned when the first target word has the tag MD
                // or VBD in the target map.
                if ((srcFirstToken == "que") && (m_tgt_xml != null) && ((WordToPosType(m_tgt_xml, vTgtSeg[0]) == POSTYPE.MD) || (WordToPosType(m_tgt_xml, vTgtSeg[0]) == POSTYPE.VBD)))
                {
                    pair.fPruned = true;
                    continue;
                }
                // but not when no/not/cannot/non/never/fail/lack were target words
                string taboos;
                string targetWord;
                string targetNextToLast;
                // A source ending in 'no' needs a negation in the last or next-to-last target
                // token. The test is a substring search on the list string, so 'not any' passes
                // through 'not', 'don't' passes through its suffix, and tokens such as 'can' or
                // 'ever' also pass because they occur inside 'cannot' and 'never'. A one-token
                // target like 'without' is pruned.
                if (srcToken == "no" && srcToken != tgtToken)
                {
                    taboos = " no not cannot non never fail lack";
                    targetWord = tgtToken;
                    targetNextToLast = "";
                    if (vTgtSeg.Length > 1) targetNextToLast = vTgtSeg[vTgtSeg.Length - 2];
                    if (!taboos.Contains(targetWord) && !targetWord.EndsWith("n't") && !targetWord.EndsWith("nt") && (vTgtSeg.Length < 2 ||
                        (!taboos.Contains(targetNextToLast) && !targetNextToLast.EndsWith("n't") && !targetNextToLast.EndsWith("nt")
                        )))
                    {
                        pair.fPruned = true;
                        continue;
                    }
                }
                string targetPunct;
                // For a source starting with one punctuation mark other than %, $, & or +, the
                // pair is pruned when the source is only that mark but the target has several
                // tokens. It is also pruned when the mark is neither a Latin nor an Arabic comma
                // and the target does not start with punctuation.
                if (IsPunct(vSrcSeg[0], out srcPunct) && "%$&+".Contains(srcPunct) == false)
                {
                    if ((vSrcSeg.Length == 1 && vTgtSeg.Length > 1) ||
                        (
                            (srcPunct != "," && srcPunct != "،") &&
                            IsPunct(vTgtSeg[0], out targetPunct) == false
                        )
                       )
                    {
                        pair.fPruned = true;
                        continue;
                    }
                    // Only a Latin comma reaches this test, since other marks with a
                    // non-punctuation target were pruned above. The mark must occur an even number
                    // of times in the source. ', a , b' takes commaCount 1 -> 2 -> 0 and is kept,
                    // while ', a b' leaves 1 and is pruned.
                    if (srcPunct != "،" && vSrcSeg.Length > 1 && !IsPunct(vTgtSeg[0], out targetPunct))
                    {
                        int commaCount = 1;
                        string comma;
                        for (int i = 1; i < vSrcSeg.Length; i++)
                        {
                            if (IsPunct(vSrcSeg[i], out comma) && (comma == srcPunct))
                                commaCount++;
                            if (commaCount == 2)
                                commaCount = 0;
                        }
                        if (commaCount > 0)
                        {
                            pair.fPruned = true;
                            continue;
                        }
                    }
                }
                else if (vSrcSeg.Length > 1 && IsPunct(vSrcSeg[vSrcSeg.Length - 1], out srcPunct) && !"%$&+".Contains(srcPunct) && srcPunct != "\"" && !IsPunct(vTgtSeg[vTgtSeg.Length - 1], out targetPunct) &&
                   (tgtToken.EndsWith(srcPunct) == false))
                {
                    // A multi-token source ending in a mark other than %, $, &, + or a double
                    // quote is pruned when the target's last token is neither punctuation nor ends
                    // with that mark.
                    pair.fPruned = true;
                    continue;
                }
                // hangul counts the source tokens not tagged PUNCT, DT or IN; it stays 0 without a
                // source map, so this rule then never fires. The inner loop raises x at most once
                // per target token, so x counts the target tokens found anywhere in the source.
                // With no tags, 'the big red car' -> 'red car' gives hangul 4 and x 2, and is
                // pruned.
                if (vSrcSeg.Length > vTgtSeg.Length)
                {
                    int x = 0;
                    int y = 0;
                    int hangul = 0; // num of source words that are not punctuation, determiners or prepositions
                    if (m_src_xml != null)
                    {
                        POSTYPE val_x = POSTYPE.UNSET;
                        hangul = vSrcSeg.Length;
                        foreach (string x1 in vSrcSeg)
                        {
                            if (m_src_xml.TryGetValue(x1, out val_x))
                            {
                                if (val_x == POSTYPE.PUNCT || val_x == POSTYPE.DT || val_x == POSTYPE.IN)
                                    hangul--;
                            }
                        }
                    }
                    if (hangul > vTgtSeg.Length)
                    {
                        foreach (var tword in vTgtSeg)
                        {
                            foreach (var sword in vSrcSeg)
                            {
                                if (y == x && sword == tword)
                                    x++;
                            }
                            y = x;
                        }
                        if ((x == vTgtSeg.Length) && (hangul > vTgtSeg.Length))
                        {
                            pair.fPruned = true;
                            continue;
                        }
                    }
                }
                // The mirror case without tags: when every source token also appears in a longer
                // target, as in 'car' -> 'the car', the pair is pruned.
                if (vTgtSeg.Length > vSrcSeg.Length)
                {
                    int x = 0;
                    int y = 0;
                    foreach (var sword in vSrcSeg)
                    {
                        foreach (var tword in vTgtSeg)
                        {
                            if (y == x && sword == tword)
                                x++;
                        }
                        y = x;
                    }
                    if (x == vSrcSeg.Length)
                    {
                        pair.fPruned = true;
                        continue;
                    }
                }
                // The remaining checks need both POS maps.
                if (m_src_xml == null || m_tgt_xml == null)
                    continue;
                POSTYPE targetVal = POSTYPE.UNSET;
                POSTYPE sourceVal = POSTYPE.UNSET;
                int commonFlag = 0;
                string punct = "";
                int hasPerpron = 0;
                int hasNotPerpron = 0;
                // hasPerpron marks a target token tagged PERSPRON; hasNotPerpron marks any other
                // tagged token or any untagged token that is not punctuation.
                foreach (string srcWord in vTgtSeg)
                {
                    targetVal = POSTYPE.UNSET;
                    if (m_tgt_xml.TryGetValue(srcWord, out targetVal) == true)
                    {
                        if (targetVal == POSTYPE.PERSPRON)
                        {
                            hasPerpron = 1;
                        } else
                        {
                            hasNotPerpron = 1;
                        }
                    } else
                    {
                        if (IsPunct(srcWord, out punct))
                        {
                        } else
                        {
                            hasNotPerpron = 1;
                        }
                    }
                }
                // For a target made only of personal pronouns and punctuation, the pair is pruned
                // when any source token is neither punctuation nor present in the source map.
                if (hasNotPerpron == 0 && hasPerpron == 1)
                {
                    // target is only perpron; source needs to know perspron.
                    int hasMyPerpron = 0;
                    foreach (string srcWord in vSrcSeg)
                    {
                        sourceVal = POSTYPE.UNSET;
                        if (hasMyPerpron == 0)
                        {
                            if ((IsPunct(srcWord, out punct) == false) && (m_src_xml.ContainsKey(srcWord) == false))
                            {
                                hasMyPerpron = 1;
                            }
                        }
                    }
                    if (hasMyPerpron == 1)
                    {
                        pair.fPruned = true;
                        continue;
                    }
                }
                // A source that starts with a PUNCT token followed by a CC token skips the
                // conjunction check.
                if (vSrcSeg.Length > 1 && m_src_xml.TryGetValue(vSrcSeg[0], out sourceVal) && sourceVal == POSTYPE.PUNCT && m_src_xml.TryGetValue(vSrcSeg[1], out sourceVal) && sourceVal == POSTYPE.CC)
                {
                    // punctuation followed by a conjunction is accepted
                }
                else
                {
                    // At the first source token tagged CC, the target must hold the same token or
                    // a CC-tagged token, or the pair is pruned. The break only leaves this loop,
                    // so the single-token checks below still run.
                    foreach (string srcWord in vSrcSeg)
                    {
                        if (commonFlag == 0 && m_src_xml.TryGetValue(srcWord, out sourceVal) && sourceVal == POSTYPE.CC)
                        {
                            foreach (string tgtWord in vTgtSeg)
                            {
                                if (commonFlag == 0)
                                {
                                    if ((srcWord == tgtWord) || ((m_tgt_xml.TryGetValue(tgtWord, out targetVal) && targetVal == POSTYPE.CC)))
                                    {
                                        commonFlag = 1;
                                    }
                                }
                            }
                            if (commonFlag == 0)
                            {
                                pair.fPruned = true;
                                break;
                            }
                        }
                    }
                }
                // The last checks apply only to a single-token target that is found in the target
                // map.
                if (vTgtSeg.Length > 1)
                    continue;
                if (!m_tgt_xml.TryGetValue(vTgtSeg[0], out targetVal))
                    continue;
                // A DT target is pruned when any source token is tagged WP.
                if (targetVal == POSTYPE.DT)
                {
                    foreach (string srcWord in vSrcSeg)
                    {
                        if (m_src_xml.TryGetValue(srcWord, out sourceVal) && sourceVal == POSTYPE.WP)
                        {
                            pair.fPruned = true;
                            break;
                        }
                    }
                }
                // A DT or PRONDET target is pruned when any source token is missing from the
                // source map.
                if (targetVal == POSTYPE.DT || targetVal == POSTYPE.PRONDET)
                {
                    bool addMiss = false;
                    foreach (string srcWord in vSrcSeg)
                    {
                        if (!m_src_xml.ContainsKey(srcWord))
                        {
                            addMiss = true;
                            break;
                        }
                    }
                    if (addMiss)
                        pair.fPruned = true;
                }
            }
            return true;
        }
    }

    // General language information from the local xml dictionary hook files

    public class OneLangInfo
        {
        /// <summary>
        /// Compared with the internal language names after LoadConfig upper-cases it.
        /// </summary>
        public string Language;
        /// <summary>
        /// Path of the target tag file that LoadTargetTags reads.
        /// </summary>
        public string TagFile;
        /// <summary>
        /// Each POS field holds a whitespace-separated word list; ProcessXML1 matches the field
        /// name to a POSTYPE member.
        /// </summary>
        public string DT;
        public string PRONDET;
        public string PERSPRON;
        public string CC;
        public string IN;
        public string WP;
        public string PUNCT;
        }

    public class PosConfig
        {
        public List<OneLangInfo> LangItems = new List<OneLangInfo>();

        /// <summary>
        /// An empty path yields an empty config. Otherwise the file is deserialized, with the
        /// encoding taken from a byte order mark, and every Language is upper-cased so that it can
        /// match upper-case internal names.
        /// </summary>
        public static PosConfig LoadConfig(string configFile)
           {
           if (String.IsNullOrEmpty(configFile))
              {
              return new PosConfig();
              }
           PosConfig config = null;
           XmlSerializer serializer = new XmlSerializer(typeof(PosConfig));
           using (StreamReader sr = new StreamReader(configFile, true))
              {
              config = (PosConfig)serializer.Deserialize(sr);
              }
           foreach (var langItem in config.LangItems)
              {
              langItem.Language = langItem.Language.ToUpperInvariant();
              }
           return config;
           }

        public void SaveConfig(string configFile)
           {
           XmlSerializer serializer = new XmlSerializer(typeof(PosConfig));
           // Writes UTF-16 XML and overwrites any existing file.
           using (StreamWriter sw = new StreamWriter(configFile, false, System.Text.Encoding.Unicode))
              {
              serializer.Serialize(sw, this);
              }
           }
        }


   }
