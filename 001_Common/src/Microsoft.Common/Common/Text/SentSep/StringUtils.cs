namespace Common.Text.SentSep
{
    using Common.Collections;

    /// <summary>
    /// StringUtils is a collection of static functions on Strings.
    /// Many are used for low-level lexical analysis within the library.
    /// For instance, character class and character comparison functions.
    /// A missing coparison function?  Try DictChars!
    /// </summary>
    public class StringUtils
    {
        /// <summary>Tab character.</summary>
        public const char chTab = (char)0x0009;

        /// <summary>LF character.</summary>
        public const char chLinefeed = (char)0x000A;

        /// <summary>VT character.</summary>
        public const char chVTab = (char)0x000B;

        /// <summary>CR character.</summary>
        public const char chReturn = (char)0x000D;

        /// <summary>' ' character.</summary>
        public const char chSpace = (char)0x0020;

        /// <summary>' " ' character.</summary>
        public const char chDQuote = (char)0x0022;

        /// <summary>' \' ' character.</summary>
        public const char chSQuote = (char)0x0027;

        /// <summary>' - ' character.</summary>
        public const char chHyphen = (char)0x002d;

        /// <summary>' . ' character.</summary>
        public const char chPeriod = (char)0x002E;

        /// <summary>' ! ' character.</summary>
        public const char chExclamationPt = (char)0x0021;

        /// <summary>' ? ' character.</summary>
        public const char chQuestionMark = (char)0x003F;

        /// <summary>' : ' character.</summary>
        public const char chColon = (char)0x003A;

        /// <summary>' _ ' character.</summary>
        public const char chUnderbar = (char)0x005F;

        /// <summary>' \ ' character.</summary>
        public const char chBackslash = (char)0x005C;

        /// <summary>' / ' character.</summary>
        public const char chSlash = (char)0x002F;

        /// <summary>CH_NB_SPACE nonbreaking space</summary>
        public const char chNonBreakSpace = (char)0x00A0;

        /// <summary>The characters the Lexer names in the style of the C headers.</summary>
        public const char UC_NULL = (char)0x0000, UC_LF = chLinefeed, UC_VERTICAL_TAB = chVTab, UC_CR = chReturn,
            UC_LPAREN = '(', UC_RPAREN = ')';

        /// <summary>CH_UNI_HYPHEN soft hyphen</summary>
        public const char chHyphenSoft = (char)0x00AD;

        /// <summary>CH_LQUOTE2 '«' character.</summary>
        public const char chChevronOpen = (char)0x00AB;

        /// <summary>CH_RQUOTE2 '»' character.</summary>
        public const char chChevronClose = (char)0x00BB;

        /// <summary>'©' copyright symbol.</summary>
        public const char chCopyright = (char)0x00A9;

        /// <summary>'®' registered symbol.</summary>
        public const char chRegistered = (char)0x00AE;

        /// <summary>'°' degree symbol.</summary>
        public const char chDegree = (char)0x00B0;

        /// <summary>'‑' non-breaking hyphen.</summary>
        public const char chNonBreakHyphen = (char)0x2011;

        /// <summary>'–' symbol.</summary>
        public const char chEnDash = (char)0x2013;

        /// <summary>'—' symbol.</summary>
        public const char chEmDash = (char)0x2014;

        /// <summary>'‘' symbol.</summary>
        public const char chSQuoteOpen = (char)0x2018;

        /// <summary>'’' symbol.</summary>
        public const char chSQuoteClose = (char)0x2019;

        /// <summary>'“' symbol.</summary>
        public const char chDQuoteOpen = (char)0x201C;

        /// <summary>'”' symbol.</summary>
        public const char chDQuoteClose = (char)0x201D;

        /// <summary>'„' symbol.</summary>
        public const char chDQuoteOpenLow = (char)0x201E;

        /// <summary>'…' symbol.</summary>
        public const char chEllipsis = (char)0x2026;

        /// <summary>'^' paragraph separator.</summary>
        public const char chParaSep = (char)0x2029;

        /// <summary>'€' symbol.</summary>
        public const char chEuro = (char)0x20AC;

        /// <summary>'™' symbol.</summary>
        public const char chTradeMark = (char)0x2122;

        /// <summary>'‘' symbol (using ANSI encoding instead of Unicode).</summary>
        public const char chSQuoteOpenAnsi = (char)0x0091;

        /// <summary>'’' symbol (using ANSI encoding instead of Unicode).</summary>
        public const char chSQuoteCloseAnsi = (char)0x0092;

        /// <summary>'“' symbol (using ANSI encoding instead of Unicode).</summary>
        public const char chDQuoteOpenAnsi = (char)0x0093;

        /// <summary>'”' symbol (using ANSI encoding instead of Unicode).</summary>
        public const char chDQuoteCloseAnsi = (char)0x0094;

        /// <summary>'\u3000' DB ideographic space char (input as full width space).</summary>
        public const char chDBIdeographicSpace = (char)0x3000;

        /// <summary>'\u3002' DB ideographic full stop char (input as "。").</summary>
        public const char chDBIdeographicFullStop = (char)0x3002;

        /// <summary>'\u300C' LEFT CORNER BRACKET ("Begin group" marker for Japanese) ("「").</summary>
        public const char chLeftCornerBracket = (char)0x300C;

        /// <summary>'\u300D' RIGHT CORNER BRACKET ("End group" marker for Japanese) ("」").</summary>
        public const char chRightCornerBracket = (char)0x300D;

        /// <summary>'\u300E' LEFT WHITE CORNER BRACKET ("Begin group" marker for Japanese) ("『").</summary>
        public const char chLeftWhiteCornerBracket = (char)0x300E;

        /// <summary>'\u300F' RIGHT WHITE CORNER BRACKET ("End group" marker for Japanese) ("』").</summary>
        public const char chRightWhiteCornerBracket = (char)0x300F;

        /// <summary>'\uFF01' FULLWIDTH EXCLAMATION MARK ("！").</summary>
        public const char chFullWidthExclamationMark = (char)0xFF01;

        /// <summary>'\uFF08' FULLWIDTH LEFT PARENS ('(' in East Asian). </summary>
        public const char chFullWidthLeftParens = (char)0xFF08;

        /// <summary>'\uFF09' FULLWIDTH RIGHT PARENS (')' in East Asian). </summary>
        public const char chFullWidthRightParens = (char)0xFF09;

        /// <summary>'\uFF0D' FULLWIDTH HYPHEN MINUS (used in Japanese)). </summary>
        public const char chFullWidthHyphenMinus = (char)0xFF0D;

        /// <summary>'\uFF0E' FULLWIDTH FULL STOP (used in Chinese and Japanese)). </summary>
        public const char chFullWidthFullStop = (char)0xFF0E;

        /// <summary>'\uFF1A' FULLWIDTH COLON. </summary>
        public const char chFullWidthColon = (char)0xFF1A;

        /// <summary>'\uFF1F' FULLWIDTH QUESTION MARK ("？"). </summary>
        public const char chFullWidthQuestionMark = (char)0xFF1F;

        /// <summary>chIgnoreBreak - TOK token stream (lexer => TOK) directive ignore marker.</summary>
        public const char chIgnoreBreak = (char)0xE800;

        /// <summary>chIgnoreNonBreak - TOK token stream (lexer => TOK) directive ignore marker.</summary>
        public const char chIgnoreNonBreak = (char)0xE801;

        /// <summary>
        /// Determines whether the character is an IgnoreBreak or IgnoreNonBreak character.
        /// </summary>
        /// <param name="ch">Character to compare.</param>
        /// <returns>True if the character is an IgnoreBreak or IgnoreNonBreak character</returns>
        public static bool IsIgnoreOrIgnoreNonBreaking(char ch)
        {
            // Both markers are private-use code points U+E800 and U+E801, so they do not clash
            // with ordinary text characters.
            return ch == chIgnoreBreak || ch == chIgnoreNonBreak;
        }

        /// <summary>
        /// Returns TRUE if wc is a left double quote character.
        /// </summary>
        /// <param name="wc">Character to classify.</param>
        /// <returns>True if a left double quote character.</returns>
        public static bool IsLeftDoubleQuote(char wc)
        {
            // The straight double quote counts as both left and right. The low-9 quote U+201E and
            // the white corner bracket U+300E count only as left. 0x93 is matched as a raw char
            // value, not converted from ANSI.
            return chDQuote == wc || chDQuoteOpenAnsi == wc || chDQuoteOpenLow == wc || chDQuoteOpen == wc || chLeftWhiteCornerBracket == wc;
        }

        /// <summary>
        /// Returns TRUE if wc is a right double quote character.
        /// </summary>
        /// <param name="wc">Character to classify.</param>        
        /// <returns>True if a right double quote character.</returns>
        public static bool IsRightDoubleQuote(char wc)
        {
            // Chevrons are not included here; IsChevron covers them.
            return chDQuote == wc || chDQuoteCloseAnsi == wc || chDQuoteClose == wc || chRightWhiteCornerBracket == wc;
        }

        /// <summary>
        /// Returns TRUE if wc is a double quote character.
        /// </summary>
        /// <param name="wc">Character to classify.</param>        
        /// <returns>True if a double quote character.</returns>
        public static bool IsDoubleQuote(char wc)
        {
            // This is exactly the union of the left and right double quote sets, eight chars in
            // all.
            return chDQuote == wc || chDQuoteCloseAnsi == wc || chDQuoteOpenAnsi == wc ||
                    chDQuoteOpenLow == wc || chDQuoteClose == wc || chDQuoteOpen == wc ||
                    chLeftWhiteCornerBracket == wc || chRightWhiteCornerBracket == wc;
        }

        /// <summary>
        /// Returns TRUE if wc is a left single quote character.
        /// </summary>
        /// <param name="wc">Character to classify.</param>        
        /// <returns>True if a left single quote character.</returns>
        public static bool IsLeftSingleQuote(char wc)
        {
            // The straight apostrophe counts as both left and right. The corner bracket U+300C is
            // treated as a left single quote.
            return chSQuote == wc || chSQuoteOpenAnsi == wc || chSQuoteOpen == wc || chLeftCornerBracket == wc;
        }

        /// <summary>
        /// Returns TRUE if wc is a right single quote character.
        /// </summary>
        /// <param name="wc">Character to classify.</param>        
        /// <returns>True if a right single quote character.</returns>
        public static bool IsRightSingleQuote(char wc)
        {
            // U+2019 and the raw value 0x92 both count as right single quotes. U+300D is treated
            // as a right single quote.
            return chSQuote == wc || chSQuoteCloseAnsi == wc || chSQuoteClose == wc || chRightCornerBracket == wc;
        }

        /// <summary>
        /// Returns TRUE if wc is a single quote character.
        /// </summary>
        /// <param name="wc">Character to classify.</param>        
        /// <returns>True if a single quote character.</returns>
        public static bool IsSingleQuote(char wc)
        {
            // This is exactly the union of the left and right single quote sets, seven chars in
            // all.
            return chSQuote == wc || chSQuoteCloseAnsi == wc || chSQuoteOpenAnsi == wc ||
                    chSQuoteClose == wc || chSQuoteOpen == wc ||
                    chLeftCornerBracket == wc || chRightCornerBracket == wc;
        }

        /// <summary>
        /// Returns TRUE if wc is any type of quote character.
        /// </summary>
        /// <param name="wc">Character to classify.</param>        
        /// <returns>True if a double or single quote character.</returns>
        public static bool IsQuote(char wc)
        {
            // Chevrons are not counted as quotes.
            return IsSingleQuote(wc) || IsDoubleQuote(wc);
        }

        /// <summary>
        /// Returns TRUE if wc is a hyphen other than the soft hyphen.
        /// </summary>
        /// <param name="wc">Character to classify.</param>        
        /// <returns>True if a hyphen that is not soft.</returns>
        public static bool IsHyphenButNotSoft(char wc)
        {
            // Only the ASCII hyphen, U+2011 and U+FF0D count. En dash, em dash and the soft hyphen
            // do not.
            return (wc == chHyphen) || (wc == chNonBreakHyphen) || (wc == chFullWidthHyphenMinus);
        }

        /// <summary>
        /// Returns TRUE if wc is a soft hyphen.
        /// </summary>
        /// <param name="wc">Character to classify.</param>        
        /// <returns>True if a soft hyphen character.</returns>
        public static bool IsSoftHyphen(char wc)
        {
            // Only U+00AD is a soft hyphen.
            return wc == chHyphenSoft;
        }

        /// <summary>
        /// Returns TRUE if wc is an end of paragraph character.
        /// </summary>
        /// <param name="wc">Character to classify.</param>        
        /// <returns>True if a end of paragraph character.</returns>
        public static bool IsEop(char wc)
        {
            // Only CR ends a paragraph. LF and the paragraph separator U+2029 do not.
            return chReturn == wc;
        }

        /// <summary>
        /// Determines whether the character is a chevron close "»" (U+00BB).
        /// </summary>
        /// <param name="wc">Character to compare.</param>
        /// <returns>True if the character is a chevron close.</returns>
        public static bool IsChevronClose(char wc)
        {
            // Only U+00BB counts as a closing chevron.
            return wc == chChevronClose;
        }

        /// <summary>
        /// Determines whether the character is a chevron open "«" (U+00AB).
        /// </summary>
        /// <param name="wc">Character to compare.</param>
        /// <returns>True if the character is a chevron open.</returns>
        public static bool IsChevronOpen(char wc)
        {
            // Only U+00AB counts as an opening chevron.
            return wc == chChevronOpen;
        }

        /// <summary>
        /// Determines whether the character is a chevron "«" (U+00AB) or "»" (U+00BB).
        /// </summary>
        /// <param name="wc">Character to compare.</param>
        /// <returns>True if the character is a chevron.</returns>
        public static bool IsChevron(char wc)
        {
            // True for either chevron. Neither one is counted by the quote tests.
            return (IsChevronClose(wc) || IsChevronOpen(wc));
        }
    }
}
