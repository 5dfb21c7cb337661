namespace Common.Text.SentSep
{
    using System;
    using System.Text;

    using Common.Collections;

    /// <summary>
    /// Denormalized representation of token for performance reasons.
    /// We expect to create, use, and discard a lot of these.  Storing
    /// token type and string reference here avoids some array copies.
    /// </summary>
    public class Token
    {
        /* Private fields -- don't manipulate these without updating the array members if needed.  */
        /// <summary>Reference to handoff stream (if our source was a token stream).</summary>
        internal string _stream;

        /// <summary>Type of token we are.</summary>
        internal TokenType _tt;

        /// <summary>Start of our substring(0-based).</summary>
        internal int _start;

        /// <summary>Length of our substring.</summary>
        internal int _len;

        /// <summary>
        /// Initializes a new instance of the Token class.
        /// </summary>
        public Token()
        {
            // Clear starts the token with no stream, a Null type and an empty span.
            Clear();
        }

        /// <summary>
        /// Initializes a new instance of the Token class.
        /// Initialize our members.
        /// </summary>
        /// <param name="stream">Reference to handoff stream (if our source was a token stream).</param>
        /// <param name="tt">Type of token we are.</param>   
        /// <param name="start">Start of our substring(0-based).</param>
        /// <param name="len">Length of our substring.</param> 
        public Token(string stream, TokenType tt, int start, int len)
        {
            // start and len are not checked against the stream here. A span past the end fails
            // later in Text or the char accessors.
            _stream = stream;
            _tt = tt;
            _start = start;
            _len = len;
        }

        /// <summary>
        /// Initializes a new instance of the Token class.
        /// Fast copy constructor.  Call only when object is inited.
        /// </summary>
        /// <param name="t">Token to copy.</param>
        public Token(Token t)
        {
            // The stream reference is shared with t; the string itself is not copied.
            _stream = t._stream;
            _tt = t._tt;
            _start = t._start;
            _len = t._len;
        }

        /// <summary>
        /// Gets or sets the stream.
        /// </summary>
        public string Stream
        {
            get
            {
                return _stream;
            }

            set
            {
                _stream = value;
            }
        }

        /// <summary>
        /// Gets or sets the Type.
        /// </summary>
        public TokenType Type
        {
            get
            {
                return _tt;
            }

            set
            {
                _tt = value;
                // Setting Type to Null also empties the span but keeps the stream. Other types
                // leave the span untouched.
                if (_tt == TokenType.Null)
                {
                    _start = 0;
                    _len = 0;
                }
            }
        }

        /// <summary>
        /// Gets or sets the Start.
        /// </summary>
        public int Start
        {
            get
            {
                return _start;
            }

            set
            {
                _start = value;
            }
        }

        /// <summary>
        /// Gets or sets the Length.
        /// </summary>
        public int Length
        {
            get
            {
                return _len;
            }

            set
            {
                _len = value;
            }
        }

        /// <summary>
        /// Get token type.  You can also use the exposed TokenTT field.
        /// </summary>
        /// <returns>Returns a TokenTT value as int.</returns>
        public TokenType GetTokenType()
        {
            return _tt;
        }

        /// <summary>
        /// Initialize our members.
        /// </summary>
        public void Clear()
        {
            _stream = null;
            _tt = TokenType.Null;
            _start = 0;
            _len = 0;
        }

        /// <summary>
        /// Determine if token is a numeric word or numperiod
        /// </summary>
        /// <returns>True if is a numerical token type.</returns>
        public bool IsNumeric()
        {
            // && short-circuits, so FirstChar, which throws on a zero-length token, is read only
            // for Word tokens. NumPeriod returns true without reading any chars.
            return (_tt == TokenType.Word && Char.IsDigit(FirstChar)) || _tt == TokenType.NumPeriod;
        }

        /// <summary>
        /// Return the token text of the given token.
        /// Use StringBuilder and ToString() to convert if there are multiple tokens.
        /// </summary>
        /// <returns>Returns a reference to the corresponding portion of token stream equaling the given token.</returns>
        public string Text
        {
            get
            {
                /* No stream or is empty. */
                if (_stream == null || _len == 0)
                {
                    // A null stream or zero length gives an empty string. Any other span goes
                    // straight to Substring.
                    return "";
                }

                return _stream.Substring(_start, _len);
            }
        }

        /// <summary>
        /// Retrives first char in text.
        /// </summary>
        /// <returns>First char in text.</returns>
        public char FirstChar
        {
            get
            {
                // Only the length is checked. A null stream with a nonzero length still fails on
                // the index below.
                if (_len == 0)
                {
                    throw new System.ArgumentException();
                }

                return _stream[_start];
            }
        }

        /// <summary>
        /// Retrives last char in text.
        /// </summary>
        /// <returns>Last char in text.</returns>
        public char LastChar
        {
            get
            {
                if (_len == 0)
                {
                    throw new System.ArgumentException();
                }

                // For example, start 3 and length 4 read index 6.
                return _stream[_start + _len - 1];
            }
        }

        /// <summary>
        /// Retrives char before the last char in text.
        /// </summary>
        /// <returns>Char just before the last char in text.</returns>
        public char NextToLastChar
        {
            get
            {
                /* Invalid index */
                if (_len <= 1)
                {
                    throw new System.ArgumentException();
                }

                return _stream[_start + _len - 2];
            }
        }

        /// <summary>
        /// Case Insensitive comparison for tokens
        /// return true if string matches token
        /// same behavior as ICmpToken but uses ToLowerInvariant()
        /// This method is not culture-correct!
        /// </summary>
        /// <param name="s">String to compare.</param>
        /// <returns>True if the given string matches this token.</returns>
        public bool CaseInsensitiveCompare(string s)
        {
            // The length test runs before any lowering. Both sides are then lowered invariantly
            // and compared ordinally, so "MR" matches a token reading "Mr".
            return s.Length == _len && 0 == string.CompareOrdinal(s.ToLowerInvariant(), Text.ToLowerInvariant());
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="obj">Tok to compare.</param>
        /// <returns>True if the specified object is equal to the current object.</returns>
        public override bool Equals(object obj)
        {
            // A null obj is not a Token, so it returns false here.
            if (!(obj is Token))
            {
                return false;
            }

            Token tOther = obj as Token;
            // == on strings compares contents, so two tokens over equal but separate strings with
            // the same span and type are equal.
            return (_stream == tOther._stream) &&
                (_start == tOther._start) &&
                (_len == tOther._len) &&
                (_tt == tOther._tt);
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>T´his returns an int hash code.</returns>
        public override int GetHashCode()
        {
            // Uses the same four fields as Equals, and string hashing is content-based, so equal
            // tokens hash alike. Overflow wraps under C#'s default unchecked arithmetic.
            return ((((_stream == null ? 0 : _stream.GetHashCode()) * 37 + _start) * 37 + _len) * 37 + _tt.GetHashCode());
        }

        /// <summary>
        /// String representation of token.
        /// </summary>
        /// <returns>String representation of object.</returns>
        public override string ToString()
        {
            // Produces "text/Type", for example "Mr./Title". A token with no stream gives "/Null".
            return String.Format("{0}/{1}", Text, _tt.ToString());
        }

        /// <summary>
        /// The PPT style lexer tokenization enum.
        /// </summary>
        public enum TokenType
        {
            /// <summary>Null = 0.</summary>
            Null = 0,

            /// <summary>Gap = 1 - handed off between run tokens - should be denormalized.</summary>
            Gap,
            
            /// <summary>Ignore = 2 - should be denormalized.</summary>
            Ignore,

            /// <summary>Word = 3.</summary>
            Word,

            /// <summary>NumPeriod = 4.</summary>
            NumPeriod,

            /// <summary>Abbreviation = 5 - words built into lexer for recognizing as abbrv (final period(s) are part of the token).</summary>
            Abbreviation,

            /// <summary>BibleAbbreviation = 6 - deprecated - now StateAbbreviation in Rev2Lex.</summary>
            BibleAbbreviation,

            /// <summary>Title = 7 - words built into lexer for recognizing as initial portions of proper name (trailing period is part of token).</summary>
            Title,

            /// <summary>Ellipsis = 8 - Period(s) separated by non-whitespace.</summary>
            Ellipsis,

            /// <summary>SpacedEllipsis = 9 - Period(s) separated by whitespace.</summary>
            SpacedEllipsis,

            /// <summary>GroupBegin = 10 - e.g. (, {, [, or equivalents.</summary>
            GroupBegin,

            /// <summary>GroupEnd = 11 - e.g. ), }, ], or equivalent.</summary>
            GroupEnd,

            /// <summary>EndPunctuation = 12 - a non-ellipsis potential sentence-ending punctuation like ! ? ! !.</summary>
            EndPunctuation,

            /// <summary>Quote = 13 - includes only the atomic quote characters ' ` ' " </summary>
            Quote,

            /// <summary>
            /// MiscPunctuation = 14.
            /// this includes most punctuation like `,   <strong>&amp;</strong> :
            /// includes &lt;CD common in PreProcess
            /// also constains embedded ;s
            /// </summary>
            MiscPunctuation,

            /// <summary>Other = 15 - known category (optimization eh?).</summary>
            Other,

            /// <summary>EndOfParagraph = 16 - atomic CR token.</summary>
            EndOfParagraph,

            /// <summary>EndOfStream = 17 - 0-length atomic token telling you the stream has ended.</summary>
            EndOfStream,

            /// <summary>Smiley = 18.</summary>
            Smiley,

            /// <summary>FullStop = 19 - a period "." at the end of an actual or possible abbreviation.</summary>
            FullStop
        }
    }
}
