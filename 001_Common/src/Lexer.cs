using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

using Common.Text;

namespace Common.Text.SentSep
{
	/// <summary>
	/// A class describing the Lexer.
	/// </summary>
	public class Lexer
	{
		#region Members
		/// <summary>
		/// Shared by every Lexer in the process. Each set is loaded once per language and list name
		/// and then handed out by reference, so callers must treat the sets as read-only.
		/// </summary>
		private static Dictionary<string, HashSet<string>> _wordsetCache = new Dictionary<string, HashSet<string>>();
		private static object _wordsetCacheLock = new object();
		public HashSet<string> s_numbers; // words considered numbers between 0 and 9
		public HashSet<string> s_wordEnds; // words that can appear within a paren structure that doesn't appear in the middle of a sentence.
		public HashSet<string> s_endAbbrs; // words to consider sentence ending abbrevations (as opposed to sentence medial abbreviations)
		public HashSet<string> s_firstWords; // words considered to be likely to appear at the start of a sentence.
		public HashSet<string> s_conjuncts; // words considered conjunctions
		public HashSet<string> s_numIntros; // words that can precede a numeric character string, eg: paragraph 9, verse 4, chapter twelve.
		public HashSet<string> s_abbrevs; // abbreviations that are not at the end of a sentence.
		public HashSet<string> s_bibleAbbrevs;
		public HashSet<string> s_titles;
		public HashSet<string> s_notEndWords;
		/// <summary>
		/// _curState holds the scan position in the current stream. _bookmarkState is a saved copy
		/// that GotoBookmark restores, and it is null when none is set.
		/// </summary>
		internal LexerState _curState;
		internal LexerState _bookmarkState;
		internal string _language;
		internal bool _isChinese;
		internal bool _isJapanese;
		private static Regex s_smiley = new Regex("^[>}]?[:;8%][\\^-]?[)(>IoOD]");
		private static Regex s_openTag = new Regex("^<[^>/=]+>");

        #endregion

        #region Helper functions

        /// <summary>
        /// Retrieve the given wordset as a HashSet. They are cached so that repeated class instantiations wont
        /// trigger disk reads. Note that they are cached without access protection... do not ever change the
        /// contents of the HashSet!
        /// </summary>
        /// <param name="language"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        private static HashSet<string> WordSet(string language, string name)
        {
            // Both parts are lowered before the key and the resource name are built, so "English"
            // and "english" share one entry and the resource lookup uses the lowered names.
            language = language.ToLowerInvariant();
            name = name.ToLowerInvariant();
            string key = language + "\t" + name;
            lock (_wordsetCacheLock)
            {
                HashSet<string> found;
                // The lookup and the load both run under the lock, so a list is read from the
                // assembly at most once even when several threads ask at the same time. A slow
                // load also holds up requests for other lists.
                if (_wordsetCache.TryGetValue(key, out found))
                    return found;
                // WordList is a lazy iterator. The HashSet constructor enumerates it here, so the
                // resource is opened, read and closed inside the lock, and repeated words collapse
                // to one entry.
                found = new HashSet<string>(WordList(language, name));
                _wordsetCache[key] = found;
                return found;
            }
        }

        private static IEnumerable<string> WordList(string language, string name)
        {
            Assembly a = Assembly.GetExecutingAssembly();
            // Example: language "english" and name "abbrev" give
            // "Common.Text.SentSep.WordLists.english.abbrev.txt". If no such resource exists the
            // stream is null, and the StreamReader constructor throws ArgumentNullException on
            // first enumeration.
            string resourcename = "Common.Text.SentSep.WordLists." + language + "." + name + ".txt";
            using (Stream s = a.GetManifestResourceStream(resourcename))
            using (StreamReader sr = new StreamReader(s))
            {
                for (string line ; (line = sr.ReadLine()) != null ; )
                {
                    string t = line.Trim();
                    // Only lines starting with L" can yield a word. Blank lines, // lines and
                    // lines with no ", pair are skipped.
                    if (string.IsNullOrEmpty(t) || t.StartsWith("//") || !t.StartsWith("L\""))
                        continue;
                    int q = t.IndexOf("\",");
                    if (q == -1)
                        continue;
                    // The word is the text between L" and the first ", pair. Example: L"etc", //
                    // note yields etc.
                    string word = t.Substring(2, q - 2);
                    string comment = t.Substring(q + 2);
                    yield return word;
                }
            }
        }

        /// <summary>
        /// Determines whether the word is a "not end word", eg: mr, mrs, ms, dr, etc.
        /// </summary>
        public bool IsNotEndWord(string str, int len)
        {
            // Only the first len characters count, and the text is cut at the first hard hyphen
            // after the first character, so "mr-smith" is looked up as "mr". The lookup is
            // case-sensitive.
            str = str.Substring(0, len);
            for (int i = 1; i < len; i++)
            {
                if (StringUtils.IsHyphenButNotSoft(str[i]))
                {
                    str = str.Substring(0, i);
                    break;
                }
            }
            return s_notEndWords.Contains(str);
        }

        /// <summary>
        /// Determines if the substring is a upper case word likely to begin a sentence.
        /// </summary>
        public bool IsLikelyFirstWord(string str, int len)
        {
            // Chinese and Japanese skip the upper-case test because those scripts have no case.
            // For other languages a word starting in lower case is never a likely first word.
            if (!_isChinese && !_isJapanese && !Char.IsUpper(str[0]))
                return false;
            int i;
            for (i = 0; i < len; i++)
            {
                if (StringUtils.IsSingleQuote(str[i]))
                    break;
            }
            // The lookup stops at the first single quote, so "It’s" is checked as "It".
            len = i;

            return s_firstWords.Contains(str.Substring(0, len));
        }

        /// <summary>
        /// Determines if the substring is a conjunction.
        /// </summary>
        public bool IsConjunction(string str, int len)
        {
            return s_conjuncts.Contains(str.Substring(0, len));
        }

        /// <summary>
        /// Determines if the substring is a "word" (whitespace delimited string) that typically precedes
        /// a number. Includes "verse", "chapter", "paragraph", "number".
        /// </summary>
        public bool IsNumIntro(string str, int len)
        {
            // Lowered before lookup, as in IsNumber0To9. The other list checks compare
            // case-sensitively.
            return s_numIntros.Contains(str.Substring(0, len).ToLowerInvariant());
        }

        public bool IsBibleAbbreviation(string str, int len)
        {
            return s_bibleAbbrevs.Contains(str.Substring(0, len));
        }

        public bool IsTitle(string str, int len, bool lowerCase)
        {
            // Without lowerCase the text must match a list entry exactly. With it the text is
            // title-cased first, so "MR." and "mr." both look up "Mr.".
            if (!lowerCase)
                return s_titles.Contains(str.Substring(0, len));
            return s_titles.Contains(TitleCase(str.Substring(0, len)));
        }

        /// <summary>
        /// Determines if the substring is an abbreviation that can appear in the middle of
        /// a sentence, eg: "co" is a valid abbr in "co." or "co.," but not in
        /// "Hello, soand co. will have lunch at....".
        /// </summary>
        public bool IsEndAbbreviation(string str, int len)
        {
            return s_endAbbrs.Contains(str.Substring(0, len));
        }

        public bool IsParenWordEnd(string str, int len)
        {
            return s_wordEnds.Contains(str.Substring(0, len));
        }

        /// <summary>
        /// Determines if the substring is a "word" (whitespace delimited string) that generally
        /// refers to the numbers 0 to 9.
        /// </summary>
        public bool IsNumber0To9(string str, int len)
        {
            string s = str.Substring(0, len).ToLowerInvariant();
            return s_numbers.Contains(s);
        }

        /// <summary>
        /// Determines if the substring is an abbreviation (that could appear in the middle
        /// of a sentence).
        /// </summary>
        public bool IsAbbreviation(string str, int len)
        {
            // Find the part after the last hard hyphen (i stays 0 if there is none after the first
            // character), then skip leading digits. Examples: "pre-Jan" checks "Jan" and "12kg"
            // checks "kg".
            int i = len - 1;
            for (; i > 0; i--)
            {
                if (StringUtils.IsHyphenButNotSoft(str[i]))
                {
                    i++;
                    break;
                }
            }
            while (i < len && Char.IsNumber(str[i]))
                i++;
            if (s_abbrevs.Contains(str.Substring(i, len - i)))
                return true;
            // A capitalised form also matches its lower-case list entry, so "Etc" finds "etc".
            if (Char.IsUpper(str[i]) && s_abbrevs.Contains(str.Substring(i, len - i).ToLowerInvariant()))
                return true;
            int cch = len - i;
            // Dotted pattern: an even length of at least 4, with periods at even offsets and
            // letters at odd offsets (for example ".a.b"), counts as an abbreviation without a
            // list entry.
            if (cch >= 4 && cch % 2 == 0)
            {
                int j = 0;
                for (j = 0; j < cch; j++)
                {
                    if (j % 2 == 0)
                    {
                        if (str[j + i] == '.')
                            continue;
                        break;
                    }
                    if (!Char.IsLetter(str[j + i]))
                        break;
                }
                if (j >= cch)
                    return true;
            }

            // When a hyphen part or digits were skipped, the full text is tried too, so a listed
            // entry that itself contains them still matches.
            if (i > 0 && s_abbrevs.Contains(str.Substring(0, len)))
                return true;
            return false;
        }

        public string TitleCase(string s)
        {
            if (s.Length == 0)
                return s;
            // Example: "hELLO" gives "Hello". Only the first character is raised.
            return Char.ToUpperInvariant(s[0]) + s.Substring(1).ToLowerInvariant();
        }
		#endregion Helper functions

		#region State functions
		/// <summary>
		/// Leaves no stream set, so IsInitialized is false until SetStream is called.
		/// </summary>
		public Lexer(string language)
		{
			_language = language;
			// Word lists load before _Clear, which only resets the stream state and bookmark.
			_LoadWordLists();
			_Clear();
		}

		public Lexer(string language, string stream, int len)
		{
			_language = language;
			_LoadWordLists();
			_Clear();
			SetStream(stream, len);
		}

		private void _LoadWordLists()
		{
			// This is an ordinal compare of the lowered name, so "chinese" or "japanese" in any
			// case switches on the caseless rule in IsLikelyFirstWord.
			_isChinese = string.CompareOrdinal(_language.ToLowerInvariant(), "chinese") == 0;
			_isJapanese = string.CompareOrdinal(_language.ToLowerInvariant(), "japanese") == 0;
			// These are the shared cached sets, not copies. Adding or removing words changes them
			// for every Lexer of this language.
			s_numbers = WordSet(_language, "numbers");
            s_wordEnds = WordSet(_language, "wordend");
            s_endAbbrs = WordSet(_language, "endabbr");
            s_firstWords = WordSet(_language, "frstwrds");
            s_conjuncts = WordSet(_language, "conjunct");
            s_numIntros = WordSet(_language, "numintro");
            s_abbrevs = WordSet(_language, "abbrev");
            s_bibleAbbrevs = WordSet(_language, "bible");
            s_titles = WordSet(_language, "titles");
            s_notEndWords = WordSet(_language, "notend");
        }

        /// <summary>
        /// Is the lexer object ready to be used?
        /// </summary>
        public bool IsInitialized
		{
			get
			{
				return _curState != null && _curState.pStream != null;
			}
		}

        /// <summary>
        /// Change the stream being operated upon, replacing the entire current state.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="len"></param>
        public void SetStream(string stream, int len)
		{
			// Replaces the state outright. len bounds every scan, so it must not exceed
			// stream.Length. The bookmark is left as it is and still refers to the previous
			// stream.
			_curState = new LexerState {
                pStream = stream,
                streamLen = len,
                curPos = 0,
                newPos = 0,
                curToken = new Token()
            };
		}

		public string Stream
		{
			get
			{
				return _curState.pStream;
			}
		}

		/// <summary>
		/// Retrieves the next token in the stream.  Parameters describing the token are returned.
		/// </summary>
		public void GetToken(ref Token token)
		{
			char ch;
			Token.TokenType tt = Token.TokenType.Other;

			// Scanning always restarts at curPos, and GetToken never moves curPos, so calling it
			// again without Advance returns the same token.
			_curState.newPos = _curState.curPos;

			// The do/while(false) lets each branch break to the single bookkeeping step after the
			// loop.
			do
			{
				// If at end of stream, return end of stream token.
				if (_curState.newPos == _curState.streamLen)
				{
					token = new Token(_curState.pStream, Token.TokenType.EndOfStream, _curState.newPos, 0);
					break;
				}

				ch = _curState.pStream[_curState.newPos];
				// if it is an end-of-paragraph char (including UC_VERTICAL_TAB, which we treat as a para end
				// because the LFCR handling relies on it), then return the end of paragraph token and advance
				// the curline to the next char after the end-of-paragraph marker we found.
				if (StringUtils.IsEop(ch) || ch == StringUtils.UC_VERTICAL_TAB)
				{
					// CR followed by LF is merged into one paragraph-end token of length 2. A lone
					// CR, LF or vertical tab has length 1.
					token = new Token(_curState.pStream, Token.TokenType.EndOfParagraph, _curState.newPos, 1);
					_curState.newPos++;
					if (ch == StringUtils.UC_CR &&
						_curState.newPos < _curState.streamLen && _curState.pStream[_curState.newPos] == StringUtils.UC_LF)
					{
						token.Length = 2;
						_curState.newPos++;
					}
					break;
				}

				// Smileys are tried before punctuation, brackets and the colon rule, so ":-)" or
				// ";)" stay one token instead of splitting into a colon and a paren.
				int cch = _curState.streamLen - _curState.newPos;
				// Check for smileys
				if (IsSmiley(_curState.pStream, _curState.newPos, ref cch))
				{
					token = new Token(_curState.pStream, Token.TokenType.Smiley, _curState.newPos, cch);
					_curState.newPos += cch;
					break;
				}

				// if a single character Ellipsis, return as end punctuation. and update the curline position
				if (0x2026 == ch)
				{
					token = new Token(_curState.pStream, Token.TokenType.Ellipsis, _curState.newPos, 1);
					_curState.newPos += 1;
					break;
				}

				// if ang exclamation or question mark chars, return as end punctuation and update the curline position.
				if (IsRegularExclamationOrQuestionMark(ch))
				{
					// These single marks become EndPunctuation, while the fullwidth and small
					// forms in IsFullStop become FullStop tokens.
					token = new Token(_curState.pStream, Token.TokenType.EndPunctuation, _curState.newPos, 1);
					_curState.newPos += 1;
					break;
				}

				if (IsFullStop(ch))
				{
					token = new Token(_curState.pStream, Token.TokenType.FullStop, _curState.newPos, 1);
					_curState.newPos += 1;
					break;
				}

				// read in space type characters as whole gap
				if (Char.IsWhiteSpace(ch))
				{
					// Whitespace is tested before the ignore class, so a character in both becomes
					// part of a Gap.
					int start = _curState.newPos;
					_curState.newPos++;
					while (_curState.newPos < _curState.streamLen)
					{
						if (!Char.IsWhiteSpace(_curState.pStream[_curState.newPos]))
							break;
						_curState.newPos++;
					}
					token = new Token(_curState.pStream, Token.TokenType.Gap, start, _curState.newPos - start);
					break;
				}

				// read in runs of ignore chars such as control chars and return an ignore token.
				if (StringUtils.IsIgnoreOrIgnoreNonBreaking(ch))
				{
					int start = _curState.newPos;
					_curState.newPos++;
					while (_curState.newPos < _curState.streamLen)
					{
						if (!StringUtils.IsIgnoreOrIgnoreNonBreaking(_curState.pStream[_curState.newPos]))
							break;
						_curState.newPos++;
					}
					token = new Token(_curState.pStream, Token.TokenType.Ignore, start, _curState.newPos - start);
					break;
				}

				// Check for opening of group
				cch = _curState.streamLen - _curState.newPos;
				// Brackets and open tags are taken before quotes and chevrons, so "<b>" becomes
				// one GroupBegin token.
				if (IsGroupBegin(_curState.pStream, _curState.newPos, ref cch))
				{
					token = new Token(_curState.pStream, Token.TokenType.GroupBegin, _curState.newPos, cch);
					_curState.newPos += cch;
					break;
				}

				// Check for ending of group
				cch = _curState.streamLen - _curState.newPos;
				if (IsGroupEnd(_curState.pStream, _curState.newPos, ref cch))
				{
					token = new Token(_curState.pStream, Token.TokenType.GroupEnd, _curState.newPos, cch);
					_curState.newPos += cch;
					break;
				}

				// if quotation mark or simple single quote or left and right chevrons, return as quote
				if (StringUtils.IsQuote(ch) || StringUtils.IsChevron(ch))
				{
					token = new Token(_curState.pStream, Token.TokenType.Quote, _curState.newPos, 1);
					_curState.newPos += 1;
					break;
				}

				// if period mark, we have to determine if we have an ellipsis, and if so whether the ellipsis type
				// is a real ellipsis or counts as an end-punctuation.
				if (IsPeriod(ch))
				{
					// "..." gives a 3-char Ellipsis, and a fourth period starts a new token.
					// Three, five or seven single-spaced periods (". . ." is 5 chars) give a
					// SpacedEllipsis. Anything else, including "..", keeps only the first period
					// as EndPunctuation.
					int start = _curState.newPos;
					int end = _curState.newPos + 1;

					const int STATE_ONEPERIOD = 1;
					const int STATE_POSSIBLEELLIPSIS = 2;
					const int STATE_SPACEDPERIODSSTART = 3;
					const int STATE_SPACEDPERIODS = 4;
					int state = STATE_ONEPERIOD;

					// take care of simplest case separately since we know it will end with one single period.
					_curState.newPos++;
					// end holds the last accepted length. newPos may run ahead while probing and
					// is rewound to end afterwards.
					while (state > 0)
					{
	                    char nextChar;
						if (_curState.newPos >= _curState.streamLen)
							nextChar = '\0';
						else
							nextChar = _curState.pStream[_curState.newPos];

						switch (state)
						{
						case STATE_ONEPERIOD:
							if (Char.IsWhiteSpace(nextChar))
							{
								_curState.newPos++;
								state = STATE_SPACEDPERIODSSTART;
								break;
							}
							if (IsPeriod(nextChar))
							{
								_curState.newPos++;
								state = STATE_POSSIBLEELLIPSIS;
								break;
							}
							state = -1;
							break;

						case STATE_POSSIBLEELLIPSIS:
							// newPos-start reaches 3 only after a third period has been consumed.
							if (_curState.newPos - start >= 3) // if we just scanned the third period, then we can finish the three real periods count
							{
								end = _curState.newPos;
								state = -1;
								break;
							}
							if (IsPeriod(nextChar)) // if we see another period, keep track of it
							{
								_curState.newPos++;
								break;
							}
							state = -1;
							break;

						case STATE_SPACEDPERIODSSTART:
							if (IsPeriod(nextChar))
							{
								_curState.newPos++;
								state = STATE_SPACEDPERIODS;
								break;
							}
							state = -1;
							break;

						case STATE_SPACEDPERIODS:
							// newPos-start is odd here (period, space, period...), so count is the
							// number of periods seen. After ". . ." newPos-start is 5 and count is
							// 3.
							int count = (_curState.newPos - start) / 2 + 1;
							// Seven periods is the most accepted. Three and five are accepted, but
							// scanning goes on in case more follow.
							if (count == 7)
							{
								state = -1;
								end = _curState.newPos;
							}
							else if (count == 5 || count == 3)
							{
								end = _curState.newPos;
							}
							if (state > 0)
							{
								if (Char.IsWhiteSpace(nextChar))
								{
									_curState.newPos++;
									state = STATE_SPACEDPERIODSSTART;
								}
								else
								{
									state = -1;
								}
							}
							break;
						}
					}

					// Rewind to the last accepted length, dropping any probed trailing space or
					// period.
					_curState.newPos = end;
					// end - start is 1 for a single period, 3 for an Ellipsis, or 5, 9 or 13 for
					// spaced forms.
					if (end - start == 1)
					{
						tt = Token.TokenType.EndPunctuation;
					}
					else if (_curState.newPos - start == 3)
					{
						tt = Token.TokenType.Ellipsis;
					}
					else
					{
						tt = Token.TokenType.SpacedEllipsis;
					}

					token = new Token(_curState.pStream, tt, start, _curState.newPos - start);
					break;
				}

				// if comma or semicolon, treat as mid-sentence punctuation.
				if (ch == ',' || ch == ';')
				{
					token = new Token(_curState.pStream, Token.TokenType.MiscPunctuation, _curState.newPos, 1);
					_curState.newPos += 1;
					break;
				}

				// if colon, treat different depending on whether a number follows.
				if (ch == ':')
				{
					// ":30" is handed to the word/number scanner with ch set to the digit. The
					// token still starts at the colon, and STATE_START accepts the colon as a
					// number start.
					if (_curState.newPos + 1 < _curState.streamLen && Char.IsNumber(_curState.pStream[_curState.newPos + 1]))
					{
						ch = _curState.pStream[_curState.newPos + 1];
					}
					else
					{
						token = new Token(_curState.pStream, Token.TokenType.MiscPunctuation, _curState.newPos, 1);
						_curState.newPos++;
						break;
					}
				}

				// if digit or alpha,  scan ahead till we have a full string.
				if (Char.IsLetterOrDigit(ch))
				{
					int start = _curState.newPos;

					const int STATE_START = 0;
					const int STATE_WORD = 10;
					const int STATE_WORDPERIOD = 20;
					const int STATE_WORDDASH = 30;
					const int STATE_CONTRACTION = 40;
					const int STATE_WORDOK = 50;
					const int STATE_SIMPLENUMBER = 60;
					const int STATE_NUMBERPERIOD = 61;
					const int STATE_NUMBERSTART = 66;
					const int STATE_PARENWORD = 70;
					const int STATE_PARENWORDCHAR = 71;
					const int ABBR = -2;
					const int OKWORD = -1;
					const int OKWORDBIBLE = -5;
					const int OKWORDNUM = -6;
					const int OKWORDTITLE = -3;
					// States > 0 mean keep scanning; states less than zero mean selected state is ok.
					int state = STATE_START;
					int parenStart = -1;

					while (state >= 0)
					{
	                    char nextChar;
						if (_curState.newPos >= _curState.streamLen)
							nextChar = StringUtils.UC_NULL;
						else
							nextChar = _curState.pStream[_curState.newPos];

						// This is checked before the switch, so a full-stop char ends the token as
						// a plain Word in every state, even before the list checks of
						// STATE_WORDOK.
						if (IsFullStop(nextChar))
						{
							state = OKWORD;
							break;
						}

						switch (state)
						{
						case STATE_START:
							if (Char.IsNumber(nextChar) || nextChar == ':')
							{
								_curState.newPos++;
								state = STATE_SIMPLENUMBER;
							}
							else
							{
								_curState.newPos++;
								state = STATE_WORD;
							}
							break;

						case STATE_WORD:
							if (IsPeriod(nextChar))
							{
								_curState.newPos++;
								state = STATE_WORDPERIOD;
							}
							else if (StringUtils.IsSingleQuote(nextChar))
							{
								// A right single quote inside a word starts a contraction
								// ("don’t"). Any other single quote ends the word and is left for
								// the Quote branch.
								if (StringUtils.IsRightSingleQuote(nextChar))
								{
									_curState.newPos++;
									state = STATE_CONTRACTION;
								}
								else
								{
									state = OKWORD;
								}
							}
							else if (StringUtils.IsSoftHyphen(nextChar) ||
								(Char.IsLetterOrDigit(nextChar) && !StringUtils.IsIgnoreOrIgnoreNonBreaking(nextChar)) ||
								StringUtils.IsHyphenButNotSoft(nextChar) ||
								nextChar == '@')
							{
								_curState.newPos++;
								state = STATE_WORD;
							}
							else if (nextChar == StringUtils.UC_LPAREN)
							{
								// The '(' is not consumed here. STATE_PARENWORD consumes it and
								// records where the inner text begins.
								state = STATE_PARENWORD;
							}
							else if (nextChar == '!' && IsAbbreviation(_curState.pStream.Substring(start),
								_curState.newPos + 1 - start))
							{
								// The '!' is kept in the token only when the word with it is a
								// listed abbreviation. The length passed includes the '!'.
								_curState.newPos++;
								state = ABBR;
							}
							else
							{
								state = OKWORD;
							}
							break;

						case STATE_WORDPERIOD:
							// After "word." a letter, digit or '-' keeps scanning a dotted form
							// such as "e.g". Otherwise the text with its trailing period goes to
							// the list checks.
							if (Char.IsLetterOrDigit(nextChar) && !StringUtils.IsIgnoreOrIgnoreNonBreaking(nextChar) ||
								nextChar == '-')
							{
								_curState.newPos++;
								state = STATE_WORDDASH;
							}
							else if (StringUtils.IsSingleQuote(nextChar))
							{
								if (StringUtils.IsRightSingleQuote(nextChar))
								{
									_curState.newPos++;
									state = STATE_CONTRACTION;
								}
								else
								{
									state = STATE_WORDOK;
								}
							}
							else
							{
								state = STATE_WORDOK;
							}
							break;

						case STATE_WORDDASH:
							if (IsPeriod(nextChar))
							{
								_curState.newPos++;
								state = STATE_WORDPERIOD;
							}
							else if (StringUtils.IsSoftHyphen(nextChar) ||
								Char.IsLetterOrDigit(nextChar) && !StringUtils.IsIgnoreOrIgnoreNonBreaking(nextChar) ||
								nextChar == '-')
							{
								_curState.newPos++;
								state = STATE_WORDDASH;
							}
							else if (nextChar == StringUtils.UC_LPAREN)
							{
								state = STATE_PARENWORD;
							}
							else
							{
								state = OKWORD;
							}
							break;

						case STATE_CONTRACTION:
							if (Char.IsLetterOrDigit(nextChar) && !StringUtils.IsIgnoreOrIgnoreNonBreaking(nextChar) ||
								StringUtils.IsSoftHyphen(nextChar) ||
								nextChar == '-')
							{
								_curState.newPos++;
								state = STATE_CONTRACTION;
							}
							else if (StringUtils.IsRightSingleQuote(_curState.pStream[_curState.newPos - 1]) &&
								IsPeriod(_curState.pStream[_curState.newPos - 2]))
							{
								// Truncate string at the contraction for correct processing of the single quote
								_curState.newPos--;
								// For text like "etc.’" the quote is dropped from the token, the
								// text ending in the period goes through the list checks, and the
								// quote is scanned next as its own token.
								state = STATE_WORDOK;
							}
							else if (nextChar == StringUtils.UC_LPAREN)
							{
								state = STATE_PARENWORD;
							}
							else
							{
								state = OKWORD;
							}
							break;

						case STATE_WORDOK:
							// The text checked here includes the trailing period, for example
							// "Mr." in "Mr. Smith". Order matters: exact title, abbreviation,
							// title-cased title, then Bible abbreviation.
							if (IsTitle(_curState.pStream.Substring(start), _curState.newPos - start, false))
								state = OKWORDTITLE;
							else if (IsAbbreviation(_curState.pStream.Substring(start), _curState.newPos - start))
								state = ABBR;
							else if (IsTitle(_curState.pStream.Substring(start), _curState.newPos - start, true))
								state = OKWORDTITLE;
							else if (IsBibleAbbreviation(_curState.pStream.Substring(start), _curState.newPos - start))
								state = OKWORDBIBLE;
							else
							{
								// Nothing matched, so the period is dropped. The token becomes the
								// bare word and the period is scanned next as punctuation.
								_curState.newPos--;
								state = OKWORD;
							}
							break;

						case STATE_SIMPLENUMBER:
							// Digits continue. '.', '-', ':' and ',' are kept as separators only
							// if a digit follows them, as in "3.14", "1,000", "10:30" and "1-2".
							if (Char.IsNumber(nextChar))
							{
								_curState.newPos++;
							}
							else if (IsPeriod(nextChar))
							{
								_curState.newPos++;
								state = STATE_NUMBERPERIOD;
							}
							else
							{
								switch (nextChar)
								{
								case '-':
								case ':':
								case ',':
									_curState.newPos++;
									state = STATE_NUMBERPERIOD;
									break;
								default:
									state = STATE_NUMBERSTART;
									break;
								}
							}
							break;

						case STATE_NUMBERPERIOD:
							if (Char.IsNumber(nextChar))
							{
								_curState.newPos++;
								state = STATE_SIMPLENUMBER;
							}
							else if (IsPeriod(nextChar) && IsPeriod((_curState.pStream[_curState.newPos - 1])))
							{
								// A run of periods after a number is taken whole, and only the
								// last one is given back below.
								_curState.newPos++;
							}
							else
							{
								// Get rid of the trailing period.
								_curState.newPos--;
								// Example: "3. " reaches here with newPos after "3", then
								// STATE_NUMBERSTART takes the period back and returns "3." as
								// NumPeriod. "3, " becomes the Word "3".
								state = STATE_NUMBERSTART;
							}
							break;

						case STATE_NUMBERSTART:
							// A letter after digits continues as a word, so "1st" is one Word.
							if (Char.IsLetter(nextChar))
							{
								_curState.newPos++;
								state = STATE_WORD;
							}
							else if (StringUtils.IsSingleQuote(nextChar))
							{
								if (StringUtils.IsRightSingleQuote(nextChar))
								{
									_curState.newPos++;
									state = STATE_CONTRACTION;
								}
								else
								{
									state = OKWORD;
								}
							}
							else if (IsPeriod(nextChar))
							{
								_curState.newPos++;
								state = OKWORDNUM;
							}
							else if (nextChar == StringUtils.UC_LPAREN)
								state = STATE_PARENWORD;
							else
								state = OKWORD;
							break;

						case STATE_PARENWORD:
							// newPos moves past '(' and parenStart marks the first inner
							// character.
							parenStart = ++_curState.newPos;
							state = STATE_PARENWORDCHAR;
							break;

						case STATE_PARENWORDCHAR:
							if (Char.IsLetter(nextChar))
							{
								_curState.newPos++;
							}
							else if (nextChar == StringUtils.UC_RPAREN && _curState.newPos > parenStart && IsParenWordEnd(
								_curState.pStream.Substring(parenStart), _curState.newPos - parenStart))
							{
								// Only a non-empty letter run found in the wordend list joins the
								// word with its parens, for example "friend(s)" when "s" is
								// listed.
								_curState.newPos++;
								state = OKWORD;
							}
							else
							{
								// Otherwise rewind to the '(' so the word ends before it and the
								// paren is scanned as GroupBegin.
								_curState.newPos = parenStart - 1;
								state = OKWORD;
							}
							break;
						}
					}

					switch (state)
					{
					case OKWORD:
						tt = Token.TokenType.Word;
						break;
					case ABBR:
						tt = Token.TokenType.Abbreviation;
						break;
					case OKWORDTITLE:
						tt = Token.TokenType.Title;
						break;
					case OKWORDBIBLE:
						tt = Token.TokenType.BibleAbbreviation;
						break;
					case OKWORDNUM:
						tt = Token.TokenType.NumPeriod;
						break;
					}

					token = new Token(_curState.pStream, tt, start, _curState.newPos - start);
					break;
				}

				// if anything else, return as "catch all" but advance curline.
				token = new Token(_curState.pStream, Token.TokenType.Other, _curState.newPos, 1);
				_curState.newPos += 1;
			} while (false);

			// curToken gets a new Token built from the result rather than the caller's reference.
			_curState.curToken = new Token(token);
		}

		/// <summary>
		/// Advances the current stream to start where the last GetToken left off.  Easy enough.
		/// </summary>
		public void Advance()
		{
			// Commits the token returned by the last GetToken. With no GetToken since SetStream,
			// this stays at 0.
			_curState.curPos = _curState.newPos;
			_curState.curToken.Clear();
		}

		/// <summary>
		/// Stores off the current state of the stream and curent token.  This is useful for
		///	doing multi or undo on processing the stream.
		/// </summary>
		public void SetBookmark()
		{
			// Positions are copied by value, but curToken is shared by reference (see the
			// LexerState copy constructor).
			_bookmarkState = new LexerState(_curState);
		}

		/// <summary>
		/// Goes to the stored off current state of the stream and curent token.
		/// </summary>
		public void GotoBookmark()
		{
			// Copies again, so the same bookmark can be restored repeatedly. A bookmark is
			// required: after ClearBookmark or _Clear the field is null and the copy constructor
			// throws NullReferenceException.
			_curState = new LexerState(_bookmarkState);
		}

		public void ClearBookmark()
		{
			_bookmarkState = null;
		}

		public bool IsBookmarkSet
		{
			get
			{
				return _bookmarkState != null;
			}
		}

		/// <summary>
		/// Set member variables back to default state.
		/// </summary>
		internal void _Clear()
		{
			// Ends with an empty current state (null stream, so IsInitialized is false) and no
			// bookmark.
			_curState = new LexerState();
			_bookmarkState = new LexerState();
			_curState.pStream = _bookmarkState.pStream = null;
			_curState.streamLen = _bookmarkState.streamLen = 0;
			_curState.curPos = _bookmarkState.curPos = 0;
			_curState.newPos = _bookmarkState.newPos = 0;
			_curState.curToken.Clear();
			_bookmarkState = null;
		}
		#endregion

		#region Static Token-type helpers

		/// <summary>
		/// Matches an optional '&gt;' or '}', eyes ':', ';', '8' or '%', an optional nose '-' or
		/// '^', and a mouth ')', '(', '&gt;', 'I', 'o', 'O' or 'D'. remaining passes in the
		/// characters left (at least 1) and returns the smiley length on success. It is unchanged
		/// on failure.
		/// </summary>
		public static bool IsSmiley(string str, int pos, ref int remaining)
		{
			int iCurrent = pos;
			char ch = str[iCurrent];

			int cchRemaining = remaining;

			if (ch == '>' || ch == '}')
			{
				// Each pre-decrement stops before reading past the available characters, so a text
				// ending mid-smiley is not a smiley.
				if (--cchRemaining == 0)
					return false;

				ch = str[++iCurrent];
			}

			if (ch != ':' && ch != ';' && ch != '8' && ch != '%')
				return false;

			if (--cchRemaining == 0)
				return false;

			ch = str[++iCurrent];

			if (ch == '-' || ch == '^')
			{
				if (--cchRemaining == 0)
					return false;
				ch = str[++iCurrent];
			}

			if (ch != ')' && ch != '(' && ch != '>' && ch != 'I' && ch != 'o' && ch != 'O' && ch != 'D')
				return false;

			cchRemaining--;
			iCurrent++;
			// A two-char "8)" is rejected, so an 8 followed by a closing paren, as in "(item 8)",
			// is not read as a smiley.
			if (iCurrent - pos == 2)
			{
				if (str[pos] == '8')
				{
					if (str[pos + 1] == '0' || str[pos + 1] == ')')
						return false;
				}
			}

			// Example: ":-)" with 10 left drops cchRemaining to 7, so remaining becomes 10 - 7 =
			// 3.
			remaining -= cchRemaining;
			return true;
		}


		/// <summary>
		/// Simplified way to check for single-char exclamation and question marks.
		/// Includes Kharoshti marks.
		/// </summary>
		/// <param name="ch"></param>
		/// <returns></returns>
		public static bool IsRegularExclamationOrQuestionMark(char ch)
		{
			switch (ch)
			{
				case '!' : // U+0021 ( ! ) EXCLAMATION MARK
				case '?' : // U+003F ( ? ) QUESTION MARK
				case 'ǃ' : // U+01C3 ( ǃ ) LATIN LETTER RETROFLEX CLICK
				case ';' : // U+037E ( ; ) GREEK QUESTION MARK
				case '՜' : // U+055C ( ՜ ) ARMENIAN EXCLAMATION MARK
				case '՞' : // U+055E ( ՞ ) ARMENIAN QUESTION MARK
				case '؟' : // U+061F ( ؟ ) ARABIC QUESTION MARK
				case '‼' : // U+203C ( ‼ ) DOUBLE EXCLAMATION MARK
				case '❢' : // U+2762 ( ❢ ) HEAVY EXCLAMATION MARK ORNAMENT
					return true;
			}
			return false;
		}

		/// <summary>
		/// Simplified way to check for single char period types.
		/// </summary>
		/// <param name="ch"></param>
		/// <returns></returns>
		public static bool IsFullStop(char ch)
		{
			// Ideographic, fullwidth and small marks, including question and exclamation forms,
			// all become FullStop tokens and also end any word being scanned.
			switch(ch)
			{
				case '։' : // U+0589 ARMENIAN FULL STOP 
				case '。' : // U+3002 IDEOGRAPHIC FULL STOP 
				case '﹖': // U+FE56 SMALL QUESTION MARK
				case '﹗': // U+FE57 SMALL EXCLAMATION MARK
				case '！': // FF01 FULLWIDTH EXCLAMATION MARK
				case '．': // FF0E FULLWIDTH FULL STOP
				case '？': // FF1F FULLWIDTH QUESTION MARK
				case '｡': // FF61 ( ｡ ) HALFWIDTH IDEOGRAPHIC FULL STOP
					return true;
			}
			return false;
		}

		public static bool IsPeriod(char ch)
		{
			// Only ASCII '.'. Other stops are handled by IsFullStop.
			return ch == '.';
		}


		/// <summary>
		/// Checks if the paren is an open paren, including typographic variants.
		/// </summary>
		/// <param name="pchOrig"></param>
		/// <param name="ich"></param>
		/// <param name="pcch"></param>
		/// <returns></returns>
		public static bool IsGroupBegin(string pchOrig, int ich, ref int pcch)
		{
			// pcch comes in as the remaining length and is overwritten only on success.
			char ch = pchOrig[ich++];
			if ('(' == ch || '[' == ch || '{' == ch)
			{
				pcch = 1;
				return true;
			}
			// Match up open XML tags
			Match xml = s_openTag.Match(pchOrig.Substring(ich - 1));
			if (xml.Success)
			{
				pcch = xml.Length;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Checks if the current character is a closing paren, including typographic variants.
		/// </summary>
		/// <param name="pchOrig"></param>
		/// <param name="ich"></param>
		/// <param name="pcch"></param>
		/// <returns></returns>
		public static bool IsGroupEnd(string pchOrig, int ich, ref int pcch)
		{
			int origIch = ich;
			char ch = pchOrig[ich++];
			if (')' == ch || ']' == ch || '}' == ch)
			{
				pcch = 1;
				return true;
			}

			// Match up close XML tags
			if ('<' == ch)
			{
				// Only a self-closing tag without whitespace matches, for example "<br/>" gives
				// pcch 5. A '>' without '/' or any whitespace ends the scan with false. The loop
				// bound keeps i + 1 inside the string.
				for (int i = origIch + 1; i < pchOrig.Length - 1; i++)
				{
					ch = pchOrig[i];
					if (Char.IsWhiteSpace(ch))
						return false;
					if (ch == '/' && pchOrig[i + 1] == '>')
					{
						pcch = i + 2 - origIch;
						return true;
					}
					else if (ch == '>')
					{
						return false;
					}
				}
			}
			return false;
		}
		#endregion

		internal class LexerState
		{
			/// <summary>
			/// curPos is the start of the next uncommitted token. newPos is the end of the last
			/// token from GetToken and becomes curPos on Advance.
			/// </summary>
			internal string pStream;
			internal int streamLen;
			internal int curPos;
			internal int newPos;
			internal Token curToken;

			internal LexerState()
			{
				pStream = null;
				curToken = new Token();
			}

			internal LexerState(LexerState ls)
			{
				pStream = ls.pStream;
				streamLen = ls.streamLen;
				curPos = ls.curPos;
				newPos = ls.newPos;
				// The Token is shared, not copied. Advance clears curToken, which also clears the
				// bookmark's token until GetToken replaces it with a new one.
				curToken = ls.curToken;
			}
		}
	}
}
