namespace Microsoft.MT.Common.Tokenization
{
    public enum FactoidType
    {
        /// <summary>
        /// Members up to url take implicit values, none = 0 through url = 11, so d1 = 12 follows
        /// directly; inserting a member anywhere before url would make url 12 and silently alias
        /// d1.
        /// </summary>
        none // 0
        , Default
        , AllUnsure
        , decoder
        , month
        , began
        , endan
        , beganend
        , htmltag
        , xmltag
        , email //10
        , url
        , d1 = 12
        , d2 = 13
        , d3 = 14
        , d4 = 15
        , d5 = 16
        , d6 = 17
        , d7 = 18
        , d8 = 19
        , d9 = 20
        , d10 = 21
        , d11 = 22
        , dmax = 23
        , roman = 24
        , hotfix = 25
        , nint = 26
        , nfloat = 27
        , buddhistandchristianyear = 28
        , calendardate = 29
        , instantmessage = 30
        , fname = 31
        , lname = 32
        , honorific = 33
        , nlgemail = 34
        , nlgurl = 35
        , nlgnumber = 36
        , nlgdate = 37
        , nlgtime = 38
        , number = 39
        , date = 40
        , time = 41
        , day = 42
        , ord = 43
        , xmlesc = 44
        , ipver = 45
        , unit = 46
        , modeltype = 47
        , nlgpath = 48
        , literal = 49
        , htmldec = 50
        , htmlcode = 51
        , bugtag = 52
        , ip = 53
        , garbage = 54
        , english = 55
        , fpath = 56
        , placeholder = 57
        , smalln = 58
        , unsure = 59
        , loc = 60
        , org = 61
        , person = 62
        , headline = 63
        , ne = 64

        , webdata = 65
        , termdata = 66
        , dicterm = 67
        , extradata = 68
        , wiki = 69
        , commondata = 70

        , syline = 71
    }

    /// <summary>
    /// NLG is 0, so an unset TokenizerType holds NLG.
    /// </summary>
    public enum TokenizerType
    {
        /// <summary>
        /// Basic MT/NLG tokenizer.
        /// </summary>
        NLG = 0,

        /// <summary>
        /// For Classification: LDC Chinese tokenizer.
        /// </summary>
        LDCChinese = 1,

        /// <summary>
        /// For Classification: CMIC Arabic tokenizer.
        /// </summary>
        CMICArabic = 2,

        /// <summary>
        /// For Classification: Win32 Thai tokenizer.
        /// </summary>
        Win32Thai = 3,

        /// <summary>
        /// For Classification: Win32 generic tokenizer.
        /// </summary>
        Win32Generic = 4,

        /// <summary>
        /// For Classification: Korean-specific tokenizer.
        /// </summary>
        KorSpecific = 5,

        /// <summary>
        /// For Classification: Chinese tokenizer.
        /// </summary>
        BELTATECChinese = 6,

        /// <summary>
        /// For Classification: English tokenizer.
        /// </summary>
        BELTATECEnglish = 7,

        /// <summary>
        /// For Classification: Japanese tokenizer.
        /// </summary>
        BELTATECJapanese = 8,

        /// <summary>
        /// EnglishSpell is fixed at 9, and the members after it count on implicitly,
        /// EnglishSpellWord = 10 through KlingonStemmer = 22, so inserting or reordering any of
        /// them shifts every value after it.
        /// </summary>
        EnglishSpell = 9,
        EnglishSpellWord,
        Noop,
        EnglishSpellWordB,
        NoCode,

        /// <summary>
        /// For Classification: EuroParl tokenizer.
        /// </summary>
        EuroParl,

        /// <summary>
        /// For Classification: The NLPWin tokenizer.
        /// </summary>
        Nlpwin,

        /// <summary>
        /// Use default tokenization for language, if available.
        /// </summary>
        Default,

        CharMT,

        CharMTDigits,

        SimpleHebTokenizer,
   
        Klingon,
        KlingonSegmenter,
        KlingonStemmer
    }

    /// <summary>
    /// Unicode normalization
    /// </summary>
    public enum unicode_norm
   {
       /// <summary>
       /// none is 0, so an unset unicode_norm holds none.
       /// </summary>
       none,
       unicode,
       unicode_and_digits
   }
}
