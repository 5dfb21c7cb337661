/*
 * Runs a native NLPWIN library over each sentence of the input to produce tokens and one AMR
 * string per sentence. The exported Factory offers the AMR analysis for five languages and maps
 * each to a three-letter DLL suffix and a sentence-separator language name. The constructor loads
 * the DLL through NlpwinWrapper and then replays the commands in amr.cmn, so the native engine is
 * configured before any Analyze call. Analyze splits the input into sentences and sends each
 * non-blank one as an "analyze" command. It parses the "@@T " and "@@A " lines of the reply and
 * provides a Tokenization and a parallel list of AMR strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.ComponentModel.Composition;
using System.Runtime.InteropServices;

using Common;
using Common.IO;
using Common.Text;
using Common.Text.SentSep;
using Common.Utils;

namespace Microsoft.Research.Nlp.Analyzers
{
    public class NlpwinAmrAnalyzer : IAnalyzer
    {
        /// <summary>
        /// Both names are filled by the same Analyze call; the token list and the AMR list have one
        /// entry per non-blank sentence, in the same order.
        /// </summary>
        public static readonly AnalysisName AmrTokensName = new AnalysisName("Tokens", "NLPWIN", "NlpwinLfConversion");
        public static readonly AnalysisName AmrName = new AnalysisName("AMR", "LDC2014T12", "NlpwinLfConversion");

        [Export(typeof(IAnalyzerFactory))]
        private class Factory : IAnalyzerFactory
        {
            public System.Collections.Generic.IEnumerable<Tuple<string, AnalysisName>> Analyses
            {
                get 
                {
                    var languages = new[] 
                    { 
                        "en", "de", "es", "fr", "ja",
                    };
                    foreach (var lang in languages)
                        yield return Tuple.Create<string, AnalysisName>(lang, NlpwinAmrAnalyzer.AmrName);
                }
            }

            public IAnalyzer CreateAnalyzer(string language, string modelDir)
            {
                // "jp" is accepted as well as "ja", though only "ja" is advertised; any other code
                // throws.
                switch (language)
                {
                    case "en":
                        return new NlpwinAmrAnalyzer(Path.Combine(modelDir, "NlpwinAmr"), "enu", "english");

                    case "de":
                        return new NlpwinAmrAnalyzer(Path.Combine(modelDir, "NlpwinAmr"), "deu", "german");

                    case "es":
                        return new NlpwinAmrAnalyzer(Path.Combine(modelDir, "NlpwinAmr"), "esn", "spanish");

                    case "fr":
                        return new NlpwinAmrAnalyzer(Path.Combine(modelDir, "NlpwinAmr"), "fra", "french");

                    case "ja":
                    case "jp":
                        return new NlpwinAmrAnalyzer(Path.Combine(modelDir, "NlpwinAmr"), "jpn", "japanese");

                    default:
                        throw new Exception("unknown language for nlpwin " + language);
                }
            }
        }

        /// <summary>
        /// Native command interface used both by the constructor's setup commands and by every
        /// Analyze call.
        /// </summary>
        private NlpwinWrapper _wrapper;
        private SentenceSeparator _ss;

        /// <summary>
        /// Yields only "en", whatever language the instance was created for.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> Languages
        {
            get { yield return "en"; }
        }

        public System.Collections.Generic.IEnumerable<AnalysisName> Name
        {
            get 
            {
                yield return AmrTokensName;
                yield return AmrName;
            }
        }

        public void Analyze(IAnalysisBag b)
        {
            Tokenization tokenization = new Tokenization();
            List<string> lfs = new List<string>();
            using (var sbEnum = _ss.FindSentencesDetailed(b.Input).GetEnumerator())
                while (sbEnum.MoveNext())
                {
                    var sb = sbEnum.Current;
                    // cchSent is a character count starting at iStart in the original input, so
                    // the substring is the sentence's text.
                    int cch = sb.cchSent;
                    var sb_text = b.Input.Substring(sb.iStart, cch);
                    // Whitespace-only sentences are skipped and add nothing to either output list.
                    if (sb_text.Trim().Length == 0)
                        continue;
                    string results="";
                    string errors="";
                    // A failed command aborts the whole analysis with the native error text.
                    if (!_wrapper.Eval("analyze " + sb_text, out results, out errors))
                        throw new Exception("Failed to analyze input: " + errors);

                    List<string> tokList = new List<string>();
                    StringBuilder amrSb = new StringBuilder();
                    foreach (var line in results.Split('\n'))
                    {
                        var l = line.Trim();
                        // Token lines carry the token text after the first tab.
                        if (l.StartsWith("@@T "))
                        {
                            var t = l.IndexOf('\t');
                            var tok = l.Substring(t + 1);
                            tokList.Add(tok);
                        }
                        // AMR lines are joined with single spaces into one string; a sentence with
                        // no such lines gets an empty string.
                        if (l.StartsWith("@@A "))
                        {
                            if (amrSb.Length > 0)
                                amrSb.Append(' ');
                            // Substring(4) removes the "@@A " marker.
                            amrSb.Append(l.Substring(4).Trim());
                        }
                    }

                    // Maps the token strings back onto character ranges within sb_text, then
                    // Maptok shifts them by the sentence start into offsets in the whole input.
                    var tokenInfos = TreebankToker.AdjustTokenRangeWithBackMapping(sb_text, tokList.ToArray());
                    var sent = new Tokenization.Sentence() { Len = sb.cchSent, Offset = sb.iStart};
                    sent.Tokens.AddRange(tokenInfos.Select(tok => TreebankTokenizeAnalyzer.Maptok(b.Input, tok, sb.iStart)));
                    tokenization.Add(sent);
                    lfs.Add(amrSb.ToString());
                }
            b.Provide(AmrTokensName, StringSerialization.Serialize(tokenization));
            b.Provide(AmrName, StringSerialization.Serialize(lfs));
        }

        public NlpwinAmrAnalyzer(string dir, string tla, string language)
        {
            _ss = new SentenceSeparator(language);
            _wrapper = new NlpwinWrapper(dir, tla);
            string results = "";
            string errors = "";
            // Empty lines and lines starting with "//" after leading whitespace are skipped; the
            // rest run as commands in file order.
            string output = File.ReadAllLines(Path.Combine(dir, "amr.cmn"))
                .Where(l => !string.IsNullOrEmpty(l) && !l.TrimStart().StartsWith("//"))
                .Aggregate("", 
                            (s, cmd) => 
                            {
                                // Any failing command stops construction; otherwise the command,
                                // its results and its errors are appended to the transcript.
                                if (!_wrapper.Eval(cmd, out results, out errors))
                                    throw new Exception("Failed to initialize nlpwin: " + errors);
                                return s + cmd + "\n" + results + "\n" + errors + "\n";
                            });
            // The full transcript of setup commands goes to the trace output.
            System.Diagnostics.Trace.TraceInformation(output);
        }

        // defines wrapper class for LoadLibrary  and related method invocation 
        // using technique headed towards simplicity
        class NlpwinWrapper : IDisposable
        {
            /// <summary>
            /// Module handle from LoadLibrary; IntPtr.Zero means not loaded or already released.
            /// </summary>
            private IntPtr _hDllModule;
            private NlpwinWrapper.Init _init;
            private NlpwinWrapper.Terminate _terminate;
            private NlpwinWrapper.Command _command;
 
            public NlpwinWrapper(string dir, string threeLetterLanguageName)
            {
                _init = null;
                _terminate = null;
                _command = null;

                using (new DirectoryHold(dir))
                {
                    // Example: tla "enu" gives "nlpenu.dll". The name carries no path, so the
                    // Windows DLL search rules decide which file loads; the call runs inside the
                    // DirectoryHold scope for dir.
                    string strModFileName = "nlp" + threeLetterLanguageName + ".dll";
                    _hDllModule = NativeMethods.LoadLibrary(strModFileName);
                    if (_hDllModule == IntPtr.Zero)
                        throw new Exception("Failed to load " + strModFileName + " from directory " + dir);
                    // All three entry points are resolved before the library is initialized.
                    _init = GetProcDelegate<NlpwinWrapper.Init>("NLPInit");
                    IntPtr ptr = NativeMethods.GetProcAddress(_hDllModule, "NLPCommand3");
                    _command = (NlpwinWrapper.Command)Marshal.GetDelegateForFunctionPointer(ptr, typeof(NlpwinWrapper.Command));
                    _terminate = GetProcDelegate<NlpwinWrapper.Terminate>("NLPTerminate");
                    // Initializes with null UI and dictionary pointers and ini processing on; a
                    // false return aborts construction.
                    if (!_init(IntPtr.Zero, true, IntPtr.Zero))
                        throw new Exception("Failed to initialize nlpwin");
                }
            }

            /// <summary>
            /// Calls NLPTerminate at most once, then frees the library and zeroes the handle, so a
            /// second Dispose does nothing.
            /// </summary>
            public void Dispose()
            {
                if (_hDllModule != IntPtr.Zero)
                {
                    if (_terminate != null)
                    {
                        _terminate();
                        _terminate = null;
                    }
                    // A failed release only logs a warning; the handle is still cleared below.
                    if (!NativeMethods.FreeLibrary(_hDllModule))
                    {
                        System.Diagnostics.Trace.TraceWarning("NlpwinWrapper Failed to release dll module handle");
                    }
                    _hDllModule = IntPtr.Zero;
                }
            }

            /// <summary>
            /// Turns an export into a typed delegate; T must derive from Delegate, and a missing
            /// export throws.
            /// </summary>
            private T GetProcDelegate<T>(string name)
            {
                Type type = typeof(T);
                if (type.IsSubclassOf(typeof(Delegate)))
                {
                    IntPtr ptr = NativeMethods.GetProcAddress(_hDllModule, name);
                    if (ptr == IntPtr.Zero)
                        throw new Exception("Failed to get function with name " + name + " from dll");
                    // The cast goes through object because a generic T cannot be cast from
                    // Delegate directly.
                    return (T)(object)Marshal.GetDelegateForFunctionPointer(ptr, type);
                }
                throw new ArgumentException("Type must be a delegate");
            }

            /// <summary>
            /// Runs one command with verbose, interactive and graphical all off; results and errors
            /// start empty and are filled by the native side.
            /// </summary>
            public bool Eval(string input, out string results, out string errors)
            {
                errors = "";
                results = "";
                return _command(input, false, false, false, ref results, ref errors);
            }

            /// <summary>
            /// Strings cross as BSTRs, and the two ref strings carry the native output back to the
            /// caller.
            /// </summary>
            private delegate bool Command([MarshalAs(UnmanagedType.BStr)] string command, bool verbose, bool interactive, bool graphical, [MarshalAs(UnmanagedType.BStr)] ref string results, [MarshalAs(UnmanagedType.BStr)] ref string errors);
            private delegate bool Init(IntPtr pvUi, bool processIniFiles, IntPtr dictPath);
            private delegate void Terminate();
        }
        /// <summary>
        /// Kernel32 imports used to load the DLL, look up its exports and release it;
        /// GetProcAddress takes an ANSI name, which matches the default string marshaling.
        /// </summary>
        static class NativeMethods
        {
            /// Return Type: HMODULE->HINSTANCE->HINSTANCE__*
            ///lpLibFileName: LPCTSTR->LPCWSTR
            [DllImportAttribute("kernel32.dll", EntryPoint = "LoadLibrary")]
            public static extern System.IntPtr LoadLibrary(string dllToLoad);

            /// Return Type: BOOL->int
            ///hModule: HMODULE->HINSTANCE->HINSTANCE__*
            [DllImportAttribute("kernel32.dll", EntryPoint = "FreeLibrary")]
            public static extern bool FreeLibrary(System.IntPtr hModule);

            ///lpProcName: LPCSTR->CHAR*
            [DllImport("kernel32.dll", EntryPoint = "GetProcAddress")]
            public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);
        }
    }
}
