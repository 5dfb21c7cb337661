using System;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace BelviNex
{
    /// <summary>
    /// The toolkit's parameters, shared by every step; SetParameters reads them from "-name value" switches.
    /// </summary>
    class GV
    {
        // input corpus: tokenized source and target sentences and their "s-t" word alignments, line by line
        public string SrcText = "";
        public string TarText = "";
        public string AlignTableFile = "";
        // a Redmond .wa file (or a .list of them) that is converted into the three files above first
        public string RedmondWAFile = "";

        // work files (the steps read and write them as SysPath + name) and results
        public string SysPath = "";
        public string TempSortFolder = "";
        public string wordTransTableC2E = "TempS2T.ws.txt";
        public string wordTransTableE2C = "TempT2S.ws.txt";
        public string PhraseC2EFile = "TempS2T.Phr.txt";
        public string PhraseE2CFile = "TempT2S.Phr.txt";
        public string finalPhraseTable = "PhraseTable.txt";
        public string finalHieroRuleFile = "HieroRules.txt";
        public string ExtractorDataPath = "";
        public string manullyBuiltRuleFile = "";
        public bool isKeepTmpFiles = false;

        // what to build, and the screening against a dev file
        public TaskID TaskType = TaskID.C2E;
        public bool ToBuildPhrTable = true;
        public bool IsScreenByDevdata = false;
        public string devFileForScreen = "";
        public string screenedOutputFile = "";

        // separators and symbols; the work separators sort below every word character, so that the ordinal order
        // of the lines is the order of their phrases (PhrRuleProbEstimate merges its two sorted tables on it)
        public string PhraseSeperator = "\t";
        public string newSeparateString = "\t";
        public string outputFormatSeparater = " ||| ";
        public string wordAlignInfoSeparater = " ||| ";
        public char[] spaceSeparator = new char[] { ' ' };
        public string FirstPlaceHolder = "[X1]";
        public string SecondPlaceHolder = "[X2]";
        public string SYMBOL_NULL = "NULL";
        public string SYMBOL_SRCTOKEN = "SRCTOKEN";
        public string SYMBOL_TARTOKEN = "TARTOKEN";
        public string POSSep = "/";
        public Encoding defaultEncoding = new UTF8Encoding(false);
        public string outputEncoding = "utf-8";

        // extraction
        public int NumThread = 1;
        public int ShowUnit = 100;
        public ulong WinSortMemoryBufferSize = 512UL * 1024 * 1024;
        public int MaxLenSrcPhr = 7;
        public int MaxLenTarPhr = 7;
        public int MaxSrcLeftExt = 3;
        public int MaxSrcRightExt = 3;
        public int MaxTarLeftExt = 3;
        public int MaxTarRightExt = 3;
        public int MaximumPhraseLen = 10;
        public int MaximumTokenNum = 5;
        public float HieroExtractionRatio = 1.0f;
        public bool WithPOS = false;
        public int To_Consider_Phr_NULL_Translation = 0;

        // scoring and filtering
        public int Cutoff_Phrase = 0;
        public float AbsoluteProbDiscount = 0f;
        public int To_Consider_LEX_NULL_Translation = 0;
        public float Prob_Align_Null_Default = 0.0001f;
        public int UniformToNULLTransProb = 0;
        public int To_Filter_By_Punc = 0;
        public int To_Append_InsertDel = 0;
        public bool To_Append_AlignInfo = false;
        public bool WithFreq = false;
        public int Logarithm_Format = 0;
        public int out_format_of_phrasetrans = 0;
        public int NumKeepTop = 0;
        public int MophoMerge = 0;
        public bool FilterByStopwords = false;
        public bool UseBeltatecAlignMerge = false;

        static GV()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Sets the fields named by "-name value" pairs; on an unknown name or a bad value it lists the switches and
        /// returns false.
        /// </summary>
        public bool SetParameters(string[] args)
        {
            for (int i = 0; i < args.Length; i += 2)
            {
                FieldInfo f = args[i].StartsWith("-") ? GetType().GetField(args[i].Substring(1), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) : null;
                if (f == null || i + 1 == args.Length)
                {
                    Console.Error.WriteLine("Error: unknown switch or missing value: {0}", args[i]);
                    return Usage();
                }
                try
                {
                    string v = args[i + 1];
                    if (f.FieldType == typeof(Encoding))
                        f.SetValue(this, Encoding.GetEncoding(v));
                    else if (f.FieldType == typeof(char[]))
                        f.SetValue(this, v.ToCharArray());
                    else if (f.FieldType.IsEnum)
                        f.SetValue(this, Enum.Parse(f.FieldType, v, true));
                    else
                        f.SetValue(this, Convert.ChangeType(v, f.FieldType, CultureInfo.InvariantCulture));
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Error: bad value for {0}: {1}", args[i], e.Message);
                    return Usage();
                }
            }
            return true;
        }

        private bool Usage()
        {
            Console.Error.WriteLine("Switches (-name value) and their defaults:");
            foreach (FieldInfo f in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object v = f.GetValue(this);
                Console.Error.WriteLine("  -{0} {1}", f.Name, v is Encoding ? ((Encoding)v).WebName : v is char[] ? new string((char[])v) : v);
            }
            return false;
        }
    }
}
