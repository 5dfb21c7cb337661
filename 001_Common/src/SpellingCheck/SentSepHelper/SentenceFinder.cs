using System;
using System.IO;
using System.Data.SqlTypes;

namespace Common.Text.SentSep
{
	public class SentenceFinder
	{
		// Fields
		private string _language;
        private bool _isFrench;
        private bool _isGerman;
        private bool _isSpanish;

		// Enums

		private enum State : int
		{
			// Enum values are specific, don't change
			PreBullet = -1,				// Before any bullet
			/// <summary>
			/// Each state method loops over its own non-negative sub-states and returns the first
			/// negative value, which FindEndOfSentence casts back to this enum. The methods also
			/// return the literals -2 to -7, so these values must stay negative and keep these
			/// numbers.
			/// </summary>
			Body = -2,					// Normal state
			EndPunct = -3,				// When end punctuation was found
			Post = -4,					// Consuming end of sentence
			PostGroup = -5,				// After ending a group
			FullStop = -6,				// Forcing a full stop
			Done = -7					// We are in one of the terminal states
		}


        // Member Variables

		Lexer lexer;

		Token token;
		Token prevToken;
		Token prevPrevToken;
		/// <summary>
		/// Must be refreshed whenever token changes, as NextToken and GotoBookmark do.
		/// </summary>
		Token.TokenType tokenType;			// Same as token, to be typed for less typing and faster lookup
		Token.TokenType prevTokenType;

		GroupTracker groupTracker;
		QuoteTracker quoteTracker;

		int cWords;
		int cWordChars;
		int cNonSpaceChars;

		int cSemicolonFlesch;
		bool fSemicolon;

		SentenceInputBuffer pSIB;

		bool fFoundClosingGroup;
		bool fHitEndPunctuation;
		bool fHitEndOfParagraph;
		bool fFoundColon;

		/// <summary>
		/// Start of the gap after a leading bullet, relative to cchStart; 0 when there is none.
		/// </summary>
		int ichBulletMac;


		public SentenceFinder(string language)
		{
			_language	= language;
            // language must be non-null. Matching is ordinal on the lower-cased name, so "French"
            // and "FRENCH" both select the French rules.
            _isFrench   = string.CompareOrdinal(_language.ToLowerInvariant(), "french") == 0;
            _isGerman   = string.CompareOrdinal(_language.ToLowerInvariant(), "german") == 0;
            _isSpanish  = string.CompareOrdinal(_language.ToLowerInvariant(), "spanish") == 0;

			// Other initialization
			lexer = new Lexer(language);

			token		= new Token();
			prevToken	= new Token();
			prevPrevToken = new Token();

			tokenType		= Token.TokenType.Null;
			prevTokenType	= Token.TokenType.Null;

			groupTracker = new GroupTracker();
			quoteTracker = new QuoteTracker();
		}


		public bool FindEndOfSentence(SentenceInputBuffer pSIB, SentenceReturnBuffer pSRB)
		{
			State sm = State.PreBullet;

			// FirstToken must run first because it resets every counter, flag and tracker, so one
			// instance can scan range after range. LastToken then reads the token the loop stopped
			// on, which starts the next sentence.
			FirstToken(pSIB);

			while (sm != State.Done)
			{
				switch (sm)
				{
					// PreBullet runs again whenever Body returns it after a list colon or
					// separator. Done has no case; it only ends the loop.
					case State.PreBullet:	sm = (State) PreBullet();  break;
					case State.Body:		sm = (State) Body();	   break;
					case State.EndPunct:	sm = (State) EndPunct();   break;
					case State.Post:		sm = (State) Post();	   break;
					case State.PostGroup:	sm = (State) PostGroup();  break;
					case State.FullStop:	sm = (State) FullStop();   break;
				}
			}
			LastToken(pSRB);

			// The sentence flag goes out through pSRB.fIsSentence; only the paragraph flag is
			// returned.
			return fHitEndOfParagraph;
		}

		private void FirstToken(SentenceInputBuffer pInSIB)
		{
			pSIB = pInSIB;

			// The lexer sees only the text from cchStart, with cchBuff - cchStart characters, so
			// every token.Start is relative to cchStart.
			lexer.SetStream(	pSIB.rgchBuff.Substring(pSIB.cchStart),
								pSIB.cchBuff - pSIB.cchStart);

			groupTracker.Reset();
			quoteTracker.Reset();

			cWords			= 0;
			cWordChars		= 0;
			cNonSpaceChars	= 0;

			cSemicolonFlesch = 0;
			fSemicolon = false;

			fHitEndPunctuation = false;
			fHitEndOfParagraph = false;

			fFoundClosingGroup = false;
			fFoundColon = false;

			ichBulletMac = 0;

			token.Clear();

			NextToken();
		}


		// Advance the lexer by 1 and count the words, chars, and non-space chars

		private void NextToken()
		{
			prevPrevToken = prevToken;
			prevToken = token;
			prevTokenType = prevToken.GetTokenType();

			lexer.Advance();
			lexer.GetToken(ref token);

			tokenType = token.GetTokenType();

			int cchToken = token.Length;

			switch (tokenType)
			{
				case Token.TokenType.Word:
				case Token.TokenType.NumPeriod:
				case Token.TokenType.Abbreviation:
				case Token.TokenType.BibleAbbreviation:
				case Token.TokenType.Title:

					// A semicolon followed by any word-like token adds one to cSemicolonFlesch;
					// end punctuation or a smiley in between cancels it. E.g. "a; b; c" counts 2
					// and "a;." counts 0.
					cWordChars += cchToken;
					cWords++;

					// Get a flesch count

					if (fSemicolon)
					{
						// Time to get that flesch score....


						cSemicolonFlesch++;
						fSemicolon = false;
					}
					break;

				case Token.TokenType.MiscPunctuation:

					if (token.FirstChar == ';')
					{
						// Get a potential semi-colon flesch score


						fSemicolon = true;
					}
					break;

				case Token.TokenType.EndPunctuation:
				case Token.TokenType.Smiley:

					fSemicolon = false;
					break;
			}

			switch (tokenType)
			{
				case Token.TokenType.Ignore:
				case Token.TokenType.EndOfParagraph:
				case Token.TokenType.Gap:
					break;

				default:
					// Gaps, ignorable characters and paragraph marks are the only tokens left out
					// of cNonSpaceChars.
					cNonSpaceChars += cchToken;
					break;
			}
		}


		// Determines what the values should be in the passed in return buffer

		private void LastToken(SentenceReturnBuffer pSRB)
		{
			int ichEnd;
			int ichStart;
			int cchEnd;
			string rgchBuff;

			// A paragraph mark that stopped the scan is taken into this sentence, so the reported
			// range stops at the token after it.
			if (tokenType == Token.TokenType.EndOfParagraph)
				NextToken();

			// The token at the front of the stream buffer is is not part of the current sentence so
			// we want to remove it and set the current position to it's starting position.

			ichEnd		= token.Start;				// ich - in characters
			cchEnd		= ichEnd;					// cch - character count
			// Absolute index of the last character before the next token; e.g. cchStart 10 and
			// token.Start 8 give 17.
			ichStart	= pSIB.cchStart + cchEnd-1;	// back up a character
			rgchBuff	= pSIB.rgchBuff;

			// Back over any whitespace

			while (cchEnd > 0
				&& (rgchBuff[ichStart] == ' ' ||
					StringUtils.IsEop(rgchBuff[ichStart])))
			{
				// cchSent drops trailing spaces and paragraph marks while cchProc still covers
				// them. E.g. "Hi.  " followed by a token at 5 gives cchSent 3 and cchProc 5.
				cchEnd--;
				ichStart--;
			}


			// Nothing was consumed, so the range holds no sentence and every count is zero. The
			// early return leaves the spacing field unset.
			if (ichEnd == 0)
			{
				// If the first token is at 0, then the entire stream is loaded in the range


				pSRB.iStart		= pSIB.cchStart;
				pSRB.cchSent	= 0;
				pSRB.cchProc	= 0;

				pSRB.cNonSpaceChars	= 0;
				pSRB.cWords			= 0;
				pSRB.cWordChars		= 0;

				pSRB.cSemicolonFlesch =0;

				pSRB.fIsSentence = false;
				return;
			}
			else
			{
				int cchToken = token.Length;

				switch (tokenType)
				{
					// Nobody said these needed to make sense.  Just that they were correct.


					case Token.TokenType.Word:
					case Token.TokenType.NumPeriod:
					case Token.TokenType.Abbreviation:
					case Token.TokenType.BibleAbbreviation:
					case Token.TokenType.Title:

						cWordChars	-=	cchToken;
						cWords--;
						cNonSpaceChars -=	cchToken;
						break;

					case Token.TokenType.Gap:
					case Token.TokenType.Ignore:
					case Token.TokenType.EndOfParagraph:
						break;

					default:
						cNonSpaceChars -= cchToken;
						break;
				}

				pSRB.iStart		= pSIB.cchStart;
				pSRB.cchSent	= cchEnd;
				pSRB.cchProc	= ichEnd;

				pSRB.cNonSpaceChars	= cNonSpaceChars;
				pSRB.cWords			= cWords;
				pSRB.cWordChars		= cWordChars;
				pSRB.cSemicolonFlesch = cSemicolonFlesch;

				pSRB.fIsSentence = fHitEndPunctuation;
			}

            rgchBuff = pSIB.rgchBuff;

            int iChar = pSIB.cchStart; 
            int ctcSpaces = 0;
			
			// Determine the number of characters taking up the space between sentences

			iChar += ichEnd;    // we will want to know the number of spaces before the first character in the token
			// Counts the whitespace run just before the next token, walking back over the whole
			// buffer. The post-decrement leaves iChar on the first non-whitespace character, or at
			// -1 when the run reaches index 0.
			while (iChar-- > 0 && char.IsWhiteSpace(rgchBuff[iChar]))
                ctcSpaces++;
           

            if (iChar >= 0 && rgchBuff[iChar] == '\t')
                pSRB.ctcActualLengthSpacesBetweenSentences = -1;
            else
                pSRB.ctcActualLengthSpacesBetweenSentences = ctcSpaces;
		}


		// Parses from stream transition start to the bullet

		private int PreBullet()
		{
			// Looks for a leading bullet such as "1.", "a)" or "(b)". A word candidate is
			// bookmarked so state 80 can rewind when it proves not to be a bullet. A NumPeriod is
			// never bookmarked and stays consumed.
			int state;
			Bookmark bm = new Bookmark();

			for (state = 0; state >= 0; )//advance if there's nothing returned (-1,-2)
			{
				// A FullStop token preempts every sub-state, here and in the other state methods.
				if (tokenType == Token.TokenType.FullStop)
					return (int) State.FullStop;

				switch (state)
				{
					case 0:
						switch (tokenType)
						{
							case Token.TokenType.Gap:
							case Token.TokenType.Ignore:
								NextToken();
								break;

							case Token.TokenType.GroupBegin:
								_FoundGroup(groupTracker, token, prevToken);
								state = 10;
								NextToken();
								break;

							case Token.TokenType.Quote:
								quoteTracker.FoundQuote(token, true, false, false);
								NextToken();
								break;

							default:
								state = 50;
								break;
						}
						break;

					case 10:
						switch (tokenType)
						{

							case Token.TokenType.Gap:
							case Token.TokenType.Ignore:
								NextToken();
								break;

							case Token.TokenType.GroupBegin:
							case Token.TokenType.GroupEnd:
								_FoundGroup(groupTracker, token, prevToken);
								NextToken();
								break;

							default:
								state = 50;
								break;
						}
						break;

					/*** Added to fix the sentence bullet - section bullet problem ***/
					case 50:
						switch (tokenType)
						{
							case Token.TokenType.Gap:
							case Token.TokenType.Ignore:
								NextToken();
								break;

							case Token.TokenType.NumPeriod:
								// After a colon, a NumPeriod longer than two characters, such as
								// "12.", is text rather than a bullet; "1." still qualifies.
								if (fFoundColon && token.Length > 2)
								{
									// This is a sentence already

									state = -2;
								}
								else
								{
									state = 70;
									NextToken();
								}
								break;

							case Token.TokenType.Word:
								// A word is a bullet candidate only if it is not a valid one-word
								// sentence; after a colon only a single letter qualifies.
								if (!_IsValidOneWordSentence(token) && (!fFoundColon || (fFoundColon && token.Length == 1)))
								{
									SetBookmark(bm);
									state = 60;
									NextToken();
								}
								else 
									state = -2;

								break;

							default:
								state = -2;
								break;
						}
						break;


					case 60:
						switch (tokenType)
						{
							case Token.TokenType.Gap:
							case Token.TokenType.Ignore:
								state = 90;
								NextToken();
								break;

							case Token.TokenType.GroupEnd:
								_FoundGroup(groupTracker, token, prevToken);
								state = 70;
								NextToken();
								break;

							case Token.TokenType.EndPunctuation:
								if (token.FirstChar == '.')
								{
									state = 70;
									NextToken();
								}
								else
									state = 80;

								break;

							default:
								state = 80;
								break;
						}
						break;


					case 70:
						switch (tokenType)
						{
							case Token.TokenType.Gap:
							case Token.TokenType.Ignore:
								// Only groups opened at or after this point can end a sentence in
								// Body, so a bullet's own parenthesis does not.
								ichBulletMac = token.Start;
								state = -2;
								NextToken();
								break;

							case Token.TokenType.GroupEnd:
								_FoundGroup(groupTracker, token, prevToken);
								NextToken();
								break;

							case Token.TokenType.EndPunctuation:
								if (token.FirstChar == '.')
									NextToken();
								else
									state = 80;

								break;

							default:
								state = 80;
								break;
						}
						break;

					// Not a bullet - go back to where the possible bullet began
					case 80:
						if (bm.Set)
							GotoBookmark(bm);

						state = -2;
						break;

					case 90:
						if (tokenType == Token.TokenType.GroupEnd)
						{
							_FoundGroup(groupTracker, token, prevToken);
							state = 70;
							NextToken();
						}
						else
							state = 80;
						break;
				}
			}

			return state;
		}


		// Parses until first Full Stop

		private int Body()
		{
			int x, y;
			int state;
			int cchQuoteIch = 0;


			// State 0 reads each token. Most numbered states look at one token and return to 0
			// without advancing, so state 0 reads that token again.
			for (state = 0; state >= 0;)
			{
				if (tokenType == Token.TokenType.FullStop)
					return (int) State.FullStop;

				switch (state)
				{
					case 0:
						switch (tokenType)
						{
							// Yes!  fallthrough!
							case Token.TokenType.EndOfParagraph:
							case Token.TokenType.EndOfStream:
								fHitEndOfParagraph = true;
								state = (int) State.Done;
								break;

							case Token.TokenType.Gap:
							case Token.TokenType.Ignore:
								state = 90;
								NextToken();
								break;

							case Token.TokenType.Word:
							case Token.TokenType.NumPeriod:
							case Token.TokenType.Abbreviation:
							case Token.TokenType.BibleAbbreviation:
							case Token.TokenType.Title:
								// Every word clears fHitEndPunctuation and fFoundClosingGroup, so
								// flags set earlier in Body survive only if no word follows before
								// the exit.
								fHitEndPunctuation = false;
								fFoundClosingGroup = false;

								// This checks for what we think is an unclosed single quote

								if (quoteTracker.CheckForClosingSingleQuote(token))
									_CheckForUnmatchedClosingQuotes(quoteTracker, token, prevToken);

								switch (tokenType)
								{
									case Token.TokenType.Word:
										// First characters are hella-funky

										if (token.Length == 1)
										{
											// Abbreviated first name - we want to check
											// for an initial (84c->84b transition)

											state = 10;
										}
										else if ((token.Length & 1) == 1)
										{
											// Odd length token.  Check for abbreviated
											// middle names and such
											state = 15;
										}

										NextToken();
										break;

									case Token.TokenType.Abbreviation:

										// abbrevP.S.

										if (token.CaseInsensitiveCompare("PS.") || token.CaseInsensitiveCompare("P.S."))
										{
											// If this is at the beginning of the sentence, it's a pocket sentence

											if (prevToken.GetTokenType() == Token.TokenType.Null)
											{
												// A P.S. opening the range is consumed in state 0,
												// skipping the abbreviation checks of state 30.
												NextToken();
												break;
											}
										}


										state = 30;
										NextToken();
										break;

									case Token.TokenType.BibleAbbreviation:
											// the correct spelling is 3 Tim. we mark it as abbrev. this is a workaround to find it and
											// turn into spell able.

										state = 30;
										NextToken();
										break;


									case Token.TokenType.NumPeriod:

										if (_isGerman)
                                        {
	                        				if (prevPrevToken.CaseInsensitiveCompare("in") ||
                            					prevPrevToken.CaseInsensitiveCompare("jahr"))
												state = -3;//1995 at the end of the line.
			                                else 
    	                    					state = 30; //1 . Korinther 1:12
        	                           	}
										else
											state = -3;//at the end of the line.

										NextToken();
										break;


									case Token.TokenType.Title:

										// Check for Dr. at the beginning of a sentence... dr is capital, second not null, second character is capital.
										if (token.CaseInsensitiveCompare("Dr.") || token.CaseInsensitiveCompare("St."))
										{
											// A capitalized word two tokens back, as in "Elm St.",
											// makes the title an ordinary abbreviation. It is
											// retyped before advancing, since state 30 branches on
											// prevTokenType taken from this token.
											if ((prevPrevToken.GetTokenType() != Token.TokenType.Null) && char.IsUpper(prevPrevToken.FirstChar))
												token.Type = Token.TokenType.Abbreviation;
										}

										state = 30;
										NextToken();
										break;


									default:
										NextToken();
										break;
								}
								break;


							case Token.TokenType.EndPunctuation:

								fHitEndPunctuation = true;

								if (_isGerman)
                                {
	                                // A period after a Roman numeral, or after a word longer than
	                                // three characters ending in lowercase "str", goes to state 30
	                                // as an abbreviation, e.g. "XIV." or "Hauptstr.".
	                                if (_IsRomanNumeral(prevToken) || ((prevToken.Length >3) && (0 == string.Compare( "str" , prevToken.Text.Substring(prevToken.Length-3), false) )))
										state = 30;
									else
										state = -3;
                                }
                                else if (_isSpanish)
                                {
	                                // E.g. "6a.", "7o." or "1er." go to state 30.
	                                state = (_IsSpanishOrdinal(prevToken)) ? 30 : -3;
                                }
								else
									state = -3;//at the end of the line.

								NextToken();
								break;

							case Token.TokenType.Ellipsis:
							case Token.TokenType.SpacedEllipsis:
							case Token.TokenType.Smiley:
								state = 80;
								NextToken();
								break;


							case Token.TokenType.GroupEnd:
								// A ")" can end the sentence through PostGroup only if its opening
								// group lies at or after the bullet end and the first TopPosition
								// - ichBulletMac characters of the range are whitespace. E.g.
								// TopPosition 3 and ichBulletMac 0 test three characters. Either
								// way the group is popped below.
								if (groupTracker.HasUnmatchedOpeningGroups && groupTracker.TopPosition >= ichBulletMac)
								{
									state = -5;
									fFoundClosingGroup = true;

									// If the positions that have to be white space and are not, then we are not ending group

									y = pSIB.cchStart;

									for (x = groupTracker.TopPosition - 1; x >= ichBulletMac; x--)
									{
										if (!char.IsWhiteSpace(pSIB.rgchBuff[y++]))
										{
											fFoundClosingGroup = false;
											state = 0;
											break;
										}
									}
								}

								_FoundGroup(groupTracker, token, prevToken);
								fFoundColon = false;
								NextToken();
								break;


							case Token.TokenType.GroupBegin:
								_FoundGroup(groupTracker, token, prevToken);
								fFoundColon = false;
								NextToken();
								break;


							case Token.TokenType.Quote:
								state = 5;
								NextToken();
								break;


							case Token.TokenType.MiscPunctuation:
								if (!fFoundColon)
								{
									if (token.FirstChar == ':')
									{
										if (!prevToken.IsNumeric() && !prevPrevToken.IsNumeric())
										{
											// A colon next to a number, as in "10:30", is not a
											// list colon. After a list colon, other misc
											// punctuation or a colon away from numbers also
											// returns to PreBullet through state 20.
											fFoundColon = true;
											state = 20;
										}
									}
								}
								else if (token.FirstChar != ':' || 
										!prevToken.IsNumeric() && !prevPrevToken.IsNumeric())
								{
									state = 20;
								}
								NextToken();
								break;


							default:
								NextToken();
								break;
						}
						break;


					// After the quote
					case 5:
						// Here prevToken is the quote just passed and token is the one after it.
						Token.TokenType prevPrevTokenType = prevPrevToken.GetTokenType();
						bool fAfterDontCare = token.IsNumeric();

						// The quote was a quote if it started a block or it was inside quotes and is odd

						if (prevPrevTokenType == Token.TokenType.Gap ||
							prevPrevTokenType == Token.TokenType.Null ||
							prevPrevTokenType == Token.TokenType.GroupBegin)
						{
							quoteTracker.FoundQuote(prevToken, true, false, fAfterDontCare);
							// cchQuoteIch marks the token after an opening quote. A later quote
							// starting exactly there counts as a block start, as with two quote
							// marks in a row.
							cchQuoteIch = token.Start;
						}
						else
						{
							bool fBlockStart = (prevToken.Start == cchQuoteIch);
							bool fPossiblySingle = false;

							if (fBlockStart)
								cchQuoteIch = token.Start;
							else
							{
								// Parsing words - single quote may be first character

								fPossiblySingle = 
									prevToken.Length > 0 && StringUtils.IsSingleQuote(prevToken.FirstChar) &&
									token.Length > 0 && char.IsLetterOrDigit(token.FirstChar) &&
									!StringUtils.IsIgnoreOrIgnoreNonBreaking(token.FirstChar);
							}

							quoteTracker.FoundQuote(prevToken, fBlockStart, fPossiblySingle, fAfterDontCare);
						}
						// If we are in odds and found an opening quote, we check for mismatches at the next token

						_CheckForUnmatchedClosingQuotes(quoteTracker, prevToken, prevPrevToken);
						state = 0;
						break;


					case 10:
						if (tokenType == Token.TokenType.EndPunctuation &&
							token.FirstChar == '.')
						{
							// If referring to archeological dig or something

							if (prevPrevToken.GetTokenType() == Token.TokenType.Other &&
								(prevPrevToken.FirstChar == (char) 0x00B0 ||		// Degree
								prevPrevToken.FirstChar == (char) 0x00BA || 		// Masculone
								prevPrevToken.FirstChar == 0x02DA))					// Ring mark
							{
								state = -3;			// End Punctuation - at end of line
							}
							else
								state = 30;
								
							NextToken();		// At end of line
						}
						else
							state = 0;
						break;


					case 15:
						if (tokenType == Token.TokenType.EndPunctuation &&
							token.FirstChar == '.')
						{
							// For an odd-length word of alternating capitals and periods, such as
							// "W.E", the period is consumed. Otherwise state 0 reads it as end
							// punctuation.
							if (_IsAbbreviatedName(prevToken))
								NextToken();
						}

						state = 0;
						break;


					case 20:
						switch (tokenType)
						{
							case Token.TokenType.Gap:
							case Token.TokenType.Ignore:
								NextToken();
								break;

							case Token.TokenType.Word:
								// Check for conjunctions

								if (lexer.IsConjunction(token.Text, token.Length))
									NextToken();

								state = (int) State.PreBullet;
								break;

							default:
								state = (int) State.PreBullet;
								break;
						}
						break;



					// This state determines how an end punctuation (abbreviation) is handled

					case 30:
						if (prevTokenType == Token.TokenType.Title)
						{
							if (tokenType == Token.TokenType.Gap && token.Length > 1)
							{
								// Although it might not seem to follow logic, we have to take
								// extra spaces after the title of abbreviations as end of
								// sentence, since we changed them to titles...
								// We don't do this for single spaces so that we don't break up
								// legitimate sentences, ending in abbreviations, that occur
								// too often.  The title is only for really long spaces: dr. ima man
								
								fHitEndPunctuation = true;
								state = -4;
							}
							else
								state = 0;
						}
						else
						{
							switch (tokenType)
							{
								case Token.TokenType.EndOfParagraph:
								case Token.TokenType.EndOfStream:
									fHitEndOfParagraph = true;

									// Checks to see if something is a single letter abbreviation
									if (prevPrevToken.GetTokenType() != Token.TokenType.Null ||
										 prevToken.CaseInsensitiveCompare("No."))
									{
										fHitEndPunctuation = true;
									}

									state = -7;
									break;

								case Token.TokenType.GroupEnd:
									if (prevPrevToken.GetTokenType() == Token.TokenType.GroupBegin)
										state = 0;		// ( ) for abbreviations - consume and goto state 0
									else
									{
										// Abbreviations do not end at ) - consider (cf.) for contrast.
										fHitEndPunctuation = true;
										state = -4;		// end punctuation at end of line
									}
									break;

								case Token.TokenType.EndPunctuation:
								case Token.TokenType.Smiley:
									// did not consume!
									fHitEndPunctuation = true;
									state = -4;			// End Punctuation - at end of line
									break;

								case Token.TokenType.Quote:
									if (StringUtils.IsDoubleQuote(token.FirstChar) || StringUtils.IsChevronClose(token.FirstChar))
									{
										fHitEndPunctuation = true;
										state = -4;		// End Punctuation - at end of line
									}
									else
										state = 0;

									break;

								case Token.TokenType.Gap:
									if (token.Length > 1)
									{
										fHitEndPunctuation = true;
										state = -4;		// End Punctuation - at end of line
									}
									else
									{
										state = 40;
										NextToken();
									}
									break;

								case Token.TokenType.Ignore:
									if (token.Length > 1)
									{
										fHitEndPunctuation = true;
										state = -4;		 // End Punctuation - at end of line
									}
									else
									{
										state = 40;
										NextToken();
									}
									break;
								
								default:
									state = 0;
									break;
							}
						}
						break;


						// Special state for dealing with Bible references - do end punctuation at end of line
						// unless we hit a number or a word that starts with lower case, in which case we restart
					case 40:

						switch (tokenType)
						{			
							case Token.TokenType.GroupEnd:
							case Token.TokenType.EndPunctuation:
								fHitEndPunctuation = true;
								state = -4;		// End Punctuation - at end of line
								break;

							case Token.TokenType.Title:
							case Token.TokenType.NumPeriod:
							case Token.TokenType.Word:
							case Token.TokenType.Abbreviation:
							case Token.TokenType.BibleAbbreviation:
								if (prevPrevToken.GetTokenType() == Token.TokenType.BibleAbbreviation)
								{
									// If previous-previous token is a Bible abbrev and the following token
									// is a number, restart the sentence

									if (token.IsNumeric())
										state = 0;			// It was a chapter-verse reference
									else
									{
										// It just was the end of a sentence before a new sentence
										// that right away used Bible references

										fHitEndPunctuation = true;
										state = -7;			// End Punctuation - end of sentence
									}
								}
								else if (lexer.IsNumIntro(prevPrevToken.Text, prevPrevToken.Length))
								{
									if (token.IsNumeric() || lexer.IsNumber0To9(token.Text, token.Length)
										|| (token.Length == 1 && char.IsLetter(token.FirstChar))
										|| _IsRomanNumeral(token))
									{
										state = 0;			// begin again			blah, blah e.g. 3
									}
									else
									{
										fHitEndPunctuation = true;
										state = -7;		// This has to be the end of the sentence: blah, blah e.g. Bob said
									}
								}
								else
								{
									if (char.IsUpper(token.FirstChar))
									{
										if (lexer.IsEndAbbreviation(prevPrevToken.Text, prevPrevToken.Length))
										{
											fHitEndPunctuation = true;
											state = -7;
											break;
										}
										else
										{
											// Absolute index just past this word. The bounds check
											// keeps the read inside cchBuff, and a word directly
											// followed by "." does not end the sentence here.
											int ich = pSIB.cchStart + token.Start + token.Length;

											if (lexer.IsLikelyFirstWord(token.Text, token.Length) &&
												ich < pSIB.cchBuff && pSIB.rgchBuff[ich] != '.')
											{
												fHitEndPunctuation = true;
												state = -7;
												break;
											}
										}
									}

									state = 0;
								}
								break;

							default:
								state = 0;
								break;
						}
						break;


					// Added for multiple end punctuation fix
					case 60:
						switch (tokenType)
						{
							case Token.TokenType.Word:
							case Token.TokenType.NumPeriod:
							case Token.TokenType.Abbreviation:
							case Token.TokenType.BibleAbbreviation:
							case Token.TokenType.Title:
								if (char.IsUpper(token.FirstChar))
								{
									fHitEndPunctuation = true;
									state = -7;			// We think this means the sentence is done
								}
								else
									state = 0;			// It's lower case and may be the start of a new sentence: we multiple periods
								break;

							// fHitEndPunctuation was already set in state 80.
							case Token.TokenType.Quote:
								state = -7;
								break;

							case Token.TokenType.GroupBegin:
							case Token.TokenType.GroupEnd:
							case Token.TokenType.EndPunctuation:
								fHitEndPunctuation = true;
								state = -4;
								break;

							default:
								state = 0;
								break;
						}
						break;


						// Second part of multiple end punctuation fix:

					case 80:

						// Set on entry before knowing what follows; state 0 clears it again if a
						// word comes.
						fHitEndPunctuation = true;

						switch (tokenType)
						{
							case Token.TokenType.Gap:
							case Token.TokenType.Ignore:
								state = 60;
								NextToken();
								break;

							case Token.TokenType.Ellipsis:
							case Token.TokenType.SpacedEllipsis:
							case Token.TokenType.Quote:
								NextToken();
								break;

							case Token.TokenType.EndPunctuation:
								// Finish an ellipsis with .
								if (prevToken.GetTokenType() == Token.TokenType.Ellipsis && token.FirstChar == '.')
									NextToken();
								else
									state = 0;

								break;

							default:
								state = 0;
								break;
						}
						break;


					case 90:
						switch (tokenType)
						{
							// After a gap, an ellipsis is consumed without the end checks that
							// case 661 runs, so " ..." mid-sentence does not end it.
							case Token.TokenType.Ellipsis:
							case Token.TokenType.SpacedEllipsis:
								NextToken();
								state = 0;
								break;

							default:
								state = 0;
								break;
						}
						break;
				}
			}

			return state;
		}


		private int EndPunct()
		{
			int x;
			int state;

			// EndPunct is entered only after end punctuation or a NumPeriod was consumed, so the
			// flag is set at once.
			fHitEndPunctuation = true;

			for (state = 0; state >= 0; )
			{
				if (tokenType == Token.TokenType.FullStop)
					return (int) State.FullStop;

				switch (state)
				{
					case 0:
						switch (tokenType)
						{
							case Token.TokenType.Gap:
							case Token.TokenType.Ignore:

								// Two or more spaces after end punctuation always end the
								// sentence.
								if (token.Length > 1)
								{
									state = -7;				// end of line punct
								}
								else
								{
									if (prevToken.FirstChar == '.' || prevTokenType == Token.TokenType.NumPeriod)
									{
										state = (int) State.Post;
										// Leaving before NextToken hands the single gap to Post
										// unconsumed. Post uses that gap, and the token before it,
										// to choose between PostGroup and Done.
										break;
									}
									else
										state = 10;
								}

								NextToken();
								break;
							

							case Token.TokenType.GroupEnd:

								fFoundClosingGroup = true;

								//	'(', ')' for end punctuation

								state = -4;				// Post

								// When a letter or digit appears among the first TopPosition
								// characters of the range, the ")" closes that group here and is
								// consumed. Otherwise Post pops the group when it reads the ")".
								if (groupTracker.HasUnmatchedOpeningGroups)
								{
									// Removes the latest open group if a letter or digit precedes it

									x = groupTracker.TopPosition;

									int charIch = pSIB.cchStart;

									for (x--; x >= 0; x--)
									{
										if (!StringUtils.IsIgnoreOrIgnoreNonBreaking(pSIB.rgchBuff[charIch]) &&
											char.IsLetterOrDigit(pSIB.rgchBuff[charIch++]))
										{
											_FoundGroup(groupTracker, token, prevToken);	// That way this will just remove the latest one
											fFoundClosingGroup = false;
											NextToken();
											break;
										}
									}
								}
								break;


							case Token.TokenType.EndPunctuation:
							case Token.TokenType.Smiley:
								state = -4;			// consumes, exit, then Post
								break;


							case Token.TokenType.Quote:
								state = -4;			// Assume it's the end and pass it to Post
								// A single quote is recorded as closing and consumed here. Any
								// other quote goes to Post unconsumed and is recorded there, so
								// each quote is counted once.
								if (StringUtils.IsSingleQuote(token.FirstChar))
								{
									//'.'... 'We will kill you.' Quote....  That last quote is a close for 

									quoteTracker.FoundQuote(token, false, false, false);// to count it up correctly for Post

									_CheckForUnmatchedClosingQuotes(quoteTracker, token, prevToken);

									NextToken();
								}
								break;

							default:
								state = -2;
								break;
						}
						break;


					// Case for gap and ignore - trying to determine if the sentence is done
					case 10:
						switch (tokenType)
						{
							case Token.TokenType.EndPunctuation:
								state = 0;
								NextToken();
								break;
							
							case Token.TokenType.Word:
							case Token.TokenType.NumPeriod:
							case Token.TokenType.Abbreviation:
							case Token.TokenType.BibleAbbreviation:
							case Token.TokenType.Title:
							case Token.TokenType.GroupBegin:

                                // Non-polyglot code, for Spanish only
                                if (_isSpanish && (char.IsLower(token.FirstChar) || token.FirstChar == '('))
                                {
									state = -2;
									break;
                                }
                                else if (_isFrench)
                                {
                                    // Non-polyglot code, for French
                                    if (lexer.IsNotEndWord(token.Text, token.Length))
                                    {
                                        state = -2;
                                        break;
                                    }
                                }

								if (quoteTracker.UnmatchedOpening())
									state = -4;	// 'What?' he said. -- Quote -- then Post
								else if (fFoundClosingGroup == false && groupTracker.HasUnmatchedOpeningGroups)
									state = -5;	// (By the way,) -- we need to remove it first
								else
									state = -7;	// End Punct - end of the line

								break;

							default:
								if (quoteTracker.UnmatchedOpening())
									state = -4;	// 'What?' he said. -- Quote -- then Post
								else if (fFoundClosingGroup == false && groupTracker.HasUnmatchedOpeningGroups)
									state = -5;	// (By the way,) -- we need to remove it first
								else
									state = -7;	// End Punct - end of the lin
								break;
						}
						break;
				}
			}

			return state;
		}


		private int Post()
		{
			int state;

			// Captured on entry, before Post consumes anything: whether the token just before was
			// an abbreviation.
			bool fIsolateAbbrev = prevTokenType == Token.TokenType.Abbreviation;


			for (state = 0; state >= 0; )
			{
				if (tokenType == Token.TokenType.FullStop)
					return (int) State.FullStop;


				switch (state)
				{
					default:
						continue;

					case 0:
					case 10:
					case 20:
						// State 0: inQuote and maybe inOddQuote, not after an odd quote
						// State 10: in double quote and may be in inOddQuote, not after an odd quote
						// State 20: in double quote and maybe inOddQuote after an odd quote

						// Determine the state - we could not do this last token because we didn't know
						// if the quote was gonna end the quote (.") or start an odd quote (." he said)

						if (state == 0)
							state = quoteTracker.UnmatchedOpening() ? 20 : 10;
						break;
				}

				switch (tokenType)
				{
					case Token.TokenType.MiscPunctuation:
						// If the next character after a period was a colon, we would maybe bail.
						state = -2;
						break;

					case Token.TokenType.GroupEnd:
						bool fToDelete = groupTracker.HasUnmatchedOpeningGroups;

						_FoundGroup(groupTracker, token, prevToken);

						// If the groups were balanced, mark ")" as closing

						if (!fToDelete || groupTracker.TopPosition == 0)
							fFoundClosingGroup = true;

						NextToken();
						break;


					case Token.TokenType.EndPunctuation:
					case Token.TokenType.Smiley:
						NextToken();
						break;


					case Token.TokenType.Quote:
						quoteTracker.FoundQuote(token, false, false, false);

						// If we are in odds and found an opening quote, we check for mismatches at the next token

						_CheckForUnmatchedClosingQuotes(quoteTracker, token, prevToken);

						// A double quote flips state 10 to 20 and 20 to 0; state 0 is resolved
						// again from the tracker on the next pass.
						if (StringUtils.IsDoubleQuote(token.FirstChar))
							state = (state == 10) ? 20 : 0;

						NextToken();
						break;


					case Token.TokenType.Ignore:
						NextToken();
						break;


					case Token.TokenType.Gap:
						if (fFoundClosingGroup == false &&
							token.Length == 1 &&
							prevTokenType == Token.TokenType.Quote)
						{
							// 'What?' he said. -- If the sentence is ending with a space but there's an open quote, we want to handle it in exit b.c. your open quote: 'puts '$%' block together
							state = -5;
						}
						else if (state == 10)
						{
							// Only a single space that follows a quote or ")", or one met while a
							// group is open and no closing group was seen, defers the decision to
							// PostGroup. Any other gap here ends the sentence.
							state = (fFoundClosingGroup == false && token.Length == 1 && (prevTokenType == Token.TokenType.Quote || prevTokenType == Token.TokenType.GroupEnd || groupTracker.HasUnmatchedOpeningGroups)) ? (int) State.PostGroup : (int) State.Done;
						}

						NextToken();
						break;


					case Token.TokenType.Word:
						// A lowercase word after an abbreviation and one space, as in "etc. and",
						// returns to Body; any other word ends the sentence.
						if (fIsolateAbbrev && (prevTokenType == Token.TokenType.Gap && prevToken.Length == 1) && char.IsLower(token.FirstChar))
						{
							state = -2;
						}
						else
						{
							fHitEndOfParagraph = true;
							state = -7;
						}
						break;


					case Token.TokenType.EndOfParagraph:
					case Token.TokenType.EndOfStream:
						fHitEndOfParagraph = true;
						state = -7;
						break;
					
					default:
						state = (int) State.Done;
						break;
				}
			}

			return state;
		}


		private int PostGroup()
		{
			int state;

			// A capital, a two-character NumPeriod such as "6.", a quote after a gap, or a new "("
			// ends the sentence; most other tokens return to Body.
			for (state = 0; state >= 0; )
			{
				if (tokenType == Token.TokenType.FullStop)
					return (int) State.FullStop;

				switch (tokenType)
				{
					// (See 6.)

					case Token.TokenType.NumPeriod:
						if (token.Length == 2)
							state = -7;

						else if (fHitEndPunctuation == true)
							state = -7;

						else if (char.IsUpper(token.FirstChar))
							state = (int) State.Done;

						// If the token is in the form: '1.
						else if (prevTokenType == Token.TokenType.Gap &&
								prevPrevToken.GetTokenType() == Token.TokenType.Quote &&
								token.IsNumeric())
						{
							state = (int) State.Done;
						}
						else
							state = -2;

						break;


					case Token.TokenType.Word:
					case Token.TokenType.Abbreviation:
					case Token.TokenType.BibleAbbreviation:
					case Token.TokenType.Title:
						if (char.IsUpper(token.FirstChar))
							state = (int) State.Done;

						// si in state 0,  a double quote indicating odd quotes and nothing else has been found
						// 'text' "A ... <====
						else if (prevTokenType == Token.TokenType.Gap &&
								prevPrevToken.GetTokenType() == Token.TokenType.Quote &&
								token.IsNumeric())
						{
							state = (int) State.Done;
						}
						else
							state = -2;

						break;


					case Token.TokenType.GroupEnd:
						// The ")" goes back to Post unconsumed; Post pops the group and consumes
						// it.
						state = (int) State.Post;
						break;


					case Token.TokenType.Quote:
						if (prevTokenType == Token.TokenType.Gap)
							state = (int) State.Done;
						else
							state = -2;				// Continue

						break;


					case Token.TokenType.Gap:
					case Token.TokenType.Ignore:
						NextToken();
						break;


					case Token.TokenType.GroupBegin:
						state = (int) State.Done;
						break;

					default:
						state = -2;
						break;
				}
			}

			return state;
		}


		// This entire state exists to for something that ends, but no punctuation, we just set the flag

		private int FullStop()
		{
			int state;

			// Consumes any run of full stops and gaps. End punctuation after them is consumed and
			// handed to EndPunct; any other token ends the sentence with the end-punctuation flag
			// set.
			for (state = 0; state >= 0; )
			{
				switch (tokenType)
				{
					case Token.TokenType.Gap:
					case Token.TokenType.Ignore:
						NextToken();
						break;

					case Token.TokenType.FullStop:
						NextToken();
						break;

					case Token.TokenType.EndPunctuation:
						state = -3;
						NextToken();
						break;

					case Token.TokenType.EndOfParagraph:
					case Token.TokenType.EndOfStream:
						fHitEndOfParagraph = true;
						fHitEndPunctuation = true;
						state = -7;
						break;

					default:
						fHitEndPunctuation = true;
						state = -7;
						break;
				}
			}

			return state;
		}


		private void SetBookmark(Bookmark bm)
		{
			// The lexer position, word and character counts, token window and both trackers are
			// kept in new objects. Semicolon counts and the Body flags are not saved, so a rewind
			// leaves them as they stand.
			lexer.SetBookmark();

			bm.Set = true;

			bm.Words = cWords;
			bm.WordChars = cWordChars;
			bm.NonSpaceChars = cNonSpaceChars;
			bm.Token = new Token(token);
			bm.PrevToken = new Token(prevToken);
			bm.PrevPrevToken = new Token(prevPrevToken);
			bm.GroupTracker = new GroupTracker(groupTracker);
			bm.QuoteTracker = new QuoteTracker(quoteTracker);
		}


		private void GotoBookmark(Bookmark bm)
		{
			if (bm.Set)
			{
				lexer.GotoBookmark();

				// Clearing Set makes each bookmark rewind at most once.
				bm.Set = false;

				cWords = bm.Words;
				cWordChars = bm.WordChars;
				cNonSpaceChars = bm.NonSpaceChars;
				token = new Token(bm.Token);
				prevToken = new Token(bm.PrevToken);
				prevPrevToken = new Token(bm.PrevPrevToken);
				groupTracker = new GroupTracker(bm.GroupTracker);
				quoteTracker = new QuoteTracker(bm.QuoteTracker);
				// The cached types must be refreshed after the tokens are restored.
				tokenType = token.GetTokenType();
				prevTokenType = prevToken.GetTokenType();
			}
		}


		public static bool _IsAbbreviatedName(Token token)
		{
			int i;
			int state;
			char c;

			// Accepts capitals alternating with periods, starting with a capital. "W.E.B" and
			// "W.E.B." pass, "WE" and "w.e" fail, and an empty token passes.
			state = 0;				// Beginning

			// Alternating capitals and periods, i.e: W.E.B.

			for (i = 0; i < token.Length; i++)
			{
				c = token.Stream[token.Start + i];

				switch (state)
				{
					case 0:					// [A-Z]
						if (char.IsUpper(c))
							state = 1;
						else
							return false;
						break;

					case 1:					// '.'
						if (c == '.')
							state = 0;
						else
							return false;
						break;
				}
			}

			return true;
		}


        private static bool _IsSpanishOrdinal(Token token)
        {
            // 6a, 7o

            string sz = token.Text;
            int clen = token.Length;

            int i;
            // Leading digits followed by exactly "a", "o" or "er". "6a", "7o" and "1er" pass; "12"
            // and "a" fail.
            for (i = 0; i < clen && char.IsDigit(sz[i]); i++)
                ;

            if (i == 0)             // Must have some digits
                return false;

            return (i == clen-1 && (sz[i] == 'a' || sz[i] == 'o')) ||
                    (i == clen-2 && sz[i] == 'e' && sz[i+1] == 'r');
        }


        private static bool _IsRomanNumeral(Token token)
		{
			string sz = token.Text;

			// Only the letters are checked, not their order, so "civil" and "mix" pass; an empty
			// Text passes.
			for (int i = 0; i < sz.Length; i++)
			{
				char c = sz[i];
				if ("IiVvXxLlCcDdMm".IndexOf(c) == -1)
					return false;
			}

			return true;
		}


		private static bool _IsValidOneWordSentence(Token token)
		{
			int tlen = token.Length;

			if ((token._tt != Token.TokenType.Word) ||
				tlen < 2)
			{
				return false;
			}

			// Requires a Word of at least two characters that does not start with a digit, has no
			// period after the first character, and is not all Roman-numeral letters. "Yes"
			// passes; "2nd", "U.S" and "iv" fail.
			int state = 1;

			for (int i = 0; i < tlen; i++)
			{
				char c = token.Stream[token.Start + i];

				switch (state)
				{
					case 1:
						if (char.IsDigit(c))
							return false;
						else
							state = 2;
						break;

					case 2:
						if (c == '.')
							return false;
						else
							state = 3;
						break;

					case 3:
						if (c == '.')
							return false;
						break;
				}
			}

			if (state != 3)
				return false;

			if (_IsRomanNumeral(token))
				return false;

			return true;
		}


		private static void _CheckForUnmatchedClosingQuotes(QuoteTracker quoteTracker, Token token, Token tokenPrev)
		{
			if (quoteTracker.UnmatchedClosingDouble())
				quoteTracker.ResetDouble();

			if (quoteTracker.UnmatchedClosingChevron())
				quoteTracker.ResetChevron();

			if (quoteTracker.UnmatchedClosingSinglePossible())
				quoteTracker.ResetSingle();
		}


		private static void _FoundGroup(GroupTracker groupTracker, Token token, Token prevToken)
		{
			char c = (char) 0;

			// Only the change to groupTracker matters to callers; c is discarded.
			groupTracker.IsMismatchedGroup(token, prevToken, ref c);
		}
	}
}
