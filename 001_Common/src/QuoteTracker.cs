namespace Common.Text.SentSep
{
	// Tracks the unmatched quotes of various kinds.
	public class QuoteTracker
	{
		/// <summary>
		/// Counts rise on an opening and fall on a closing. A negative count means more closings
		/// than openings have been seen.
		/// </summary>
		int _cdouble;
		int _csingle;
		int _csingleOrApostrophe;
		int _csingleBeforeNumber;
		int _cchevron;
		// The following are used to help the caller see if there are unclosed quotes
		// and other such things.
		int _ichSingleOpening;
		/// <summary>
		/// Each position is set only when its count rises from zero, so it marks the first
		/// still-open quote of that kind.
		/// </summary>
		int _ichDoubleOpening;
		int _ichChevronOpening;

		// Tracks quote behavior.
		public QuoteTracker()
		{
			Reset();
		}

		public QuoteTracker(QuoteTracker qt)
		{
			// All fields are ints, so the copy is fully independent of qt.
			_cdouble = qt._cdouble;
			_csingle = qt._csingle;
			_csingleOrApostrophe = qt._csingleOrApostrophe;
			_csingleBeforeNumber = qt._csingleBeforeNumber;
			_cchevron = qt._cchevron;
			_ichSingleOpening = qt._ichSingleOpening;
			_ichDoubleOpening = qt._ichDoubleOpening;
			_ichChevronOpening = qt._ichChevronOpening;
		}

		//look at the new chars possibly added and see if we found a quote
		// and if it's an opening or a closing quote.
		public void FoundQuote(Token token, bool fOpening, bool fApostrophe, bool fNumber)
		{
			// Chevrons are classified by the character itself, and fOpening, fApostrophe and
			// fNumber are ignored for them.
			if (StringUtils.IsChevron(token.FirstChar))
			{
				if (StringUtils.IsChevronOpen(token.FirstChar))
				{
					if (_cchevron == 0)
						_ichChevronOpening = token.Start;
					_cchevron++;
				}
				else
				{
					_cchevron--;
				}
				return;
			}

			char ch;
			// Quote tokens hold the mark as their first char. For other tokens, such as a word
			// ending in a quote, the last char is used.
			if (token._tt == Token.TokenType.Quote)
				ch = token.FirstChar;
			else
				ch = token.LastChar;

			if (StringUtils.IsDoubleQuote(ch))
			{
				if (fOpening)
				{
					if (_cdouble == 0)
						_ichDoubleOpening = token.Start;
					_cdouble++;
				}
				else
				{
					_cdouble--;
				}
				return ;
			}

			if (StringUtils.IsSingleQuote(ch))
			{
				if (fApostrophe)
				{
					// Apostrophes are counted apart and never change _csingle, so "dogs’" does not
					// close an open single quote.
					_csingleOrApostrophe++;
				}
				else if (fOpening)
				{
					if (_csingle == 0)
						_ichSingleOpening = token.Start;
					// fNumber is recorded only for openings.
					if (fNumber)
						_csingleBeforeNumber++;
					_csingle++;
				}
				else
				{
					_csingle--;
				}
				return ;
			}
		}

		// This is called right after we process a word token, to check for
		// a closing single quote at the end of the word.
		// If the quote is preceded by s or S, it is counted as an apostrophe.
		public bool CheckForClosingSingleQuote(Token token)
		{
			if (StringUtils.IsSingleQuote(token.LastChar))
			{
				bool fApostrophe = false;
				// A lone quote (length 1) is never an apostrophe. The method returns true whenever
				// the last char is a single quote, apostrophe or not.
				if (token.Length > 1)
				{
					char ch = token.NextToLastChar;
					if (ch == 's' || ch == 'S')
						fApostrophe = true;
				}
				FoundQuote(token, false, fApostrophe, false);
				return true;
			}
			return false;
		}

		public bool UnmatchedOpening()
		{
			int ich = 0;
			int cb = 0;
			// The position and length outputs are discarded. Only whether any kind is still open
			// matters.
			return UnmatchedOpeningDouble(ref ich, ref cb) || UnmatchedOpeningSingle(ref ich, ref cb) || UnmatchedOpeningChevron(ref ich, ref cb);
		}

		public bool UnmatchedOpeningSingle(ref int ich, ref int cb)
		{
			return false; // Probably never happens as we don't really know which single quote it was we should be matching.
		}

		public bool UnmatchedOpeningDouble(ref int ich, ref int cb)
		{
			if (_cdouble > 0)
			{
				ich = _ichDoubleOpening;
				cb = 1;
				return true;
			}
			return false;
		}

		public bool UnmatchedOpeningChevron(ref int ich, ref int cb)
		{
			if (_cchevron > 0)
			{
				ich = _ichChevronOpening;
				cb = 1;
				return true;
			}
			return false;
		}

		public bool UnmatchedClosingDouble()
		{
			return _cdouble < 0;
		}

		public bool UnmatchedClosingSinglePossible()
		{
			return _csingle < 0;
		}

		public bool UnmatchedClosingChevron()
		{
			return _cchevron < 0;
		}

		public void Reset()
		{
			_csingle = 0;
			_csingleOrApostrophe = 0;
			_csingleBeforeNumber = 0;
			_cdouble = 0;
			_cchevron = 0;
			_ichSingleOpening = 0;
			_ichDoubleOpening = 0;
			_ichChevronOpening = 0;
		}

		public void ResetSingle()
		{
			_csingle = 0;
			_csingleOrApostrophe = 0;
			_csingleBeforeNumber = 0;
			_ichSingleOpening = 0;
		}

		public void ResetDouble()
		{
			_cdouble = 0;
			_ichDoubleOpening = 0;
		}

		public void ResetChevron()
		{
			_cchevron = 0;
			_ichChevronOpening = 0;
		}
	}
}
