/*
 * Tokenizes text by chaining lazy char-stream transducers. The constructor adds a fixed sequence
 * of stages to a TransducerSet, which nests each new stage after the earlier ones, so every char
 * flows through them in the order they were added. The stages pad both edges, space out special
 * symbols, replace dot runs with markers, split commas except between digits, map backticks, split
 * apostrophes by language, detach final periods, collapse space runs, restore the dot markers and
 * can drop punctuation tokens. Tokenize runs the chain and trims the padding. Lookahead pairs each
 * char with its successor for stages that need one char of right context.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Common.Utils;
using Common.Collections;

namespace Common.Text
{
   /// <summary>
   /// A tokenizer transduces an input sequence of chars to a whitespace separated list
   /// of word tokens.  The text of the Europarl corpus has been tokenized for us, but
   /// we don't get to see the original tokenization algorithms.
   /// </summary>
   public class EuroparlToker
   {
      /// <summary>
      /// A char transducer implements a function from char sequences to char sequences.
      /// </summary>
      public interface ICharTransducer
      {
         /// <summary>
         /// Every implementation here is an iterator, so a stage does no work until its output is
         /// enumerated, and one stage's output can be fed straight in as the next stage's input.
         /// </summary>
         IEnumerable<char> Transduce(IEnumerable<char> e);
      }

      /// <summary>
      /// Keeps the stages in two forms: one composed transducer for normal runs, and the flat list
      /// for step-by-step logging.
      /// </summary>
      public class TransducerSet
      {
         /// <summary>
         /// Null until the first AddTransducer; after that it is the left-nested composition of
         /// every stage added so far.
         /// </summary>
         protected ICharTransducer m_ict;
         /// <summary>
         /// Holds each stage on its own so DebugTransduce can log the text after every step.
         /// </summary>
         protected List<ICharTransducer> m_lict = new List<ICharTransducer>();

         public string Transduce(string s)
         {
            // With no stages added, the input string is returned unchanged.
            if (m_ict == null)
            {
               return s;
            }
            // s.Length is only an initial capacity; most stages insert spaces, so the builder
            // grows as needed.
            System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in m_ict.Transduce(s))
            {
               sb.Append(c);
            }
            return sb.ToString();
         }

         /// <summary>
         /// Applies the same stages in the same order as Transduce, but builds a full string after
         /// each one and logs it, so the final result should match Transduce.
         /// </summary>
         public string DebugTransduce(string s)
         {
            Logger.WriteLine(s);
            foreach (ICharTransducer ict in m_lict)
            {
               List<char> lc = new List<char>(ict.Transduce(s));
               s = new string(lc.ToArray());
               Logger.WriteLine(s);
            }
            return s;
         }

         public void AddTransducer(ICharTransducer ict)
         {
            if (m_ict == null)
            {
               m_ict = ict;
            }
            else
            {
               // The existing chain becomes the first half, so a later stage runs on the output of
               // the earlier ones: adding A, B, C gives Composed(Composed(A, B), C).
               m_ict = new ComposedTransudcer(m_ict, ict);
            }
            m_lict.Add(ict);
         }
      }

      /// <summary>
      /// Feeds the input through m_ict1 and then feeds that result through m_ict2.
      /// </summary>
      public class ComposedTransudcer : ICharTransducer
      {
         protected ICharTransducer m_ict1;
         protected ICharTransducer m_ict2;

         public ComposedTransudcer(ICharTransducer ict1, ICharTransducer ict2)
         {
            m_ict1 = ict1;
            m_ict2 = ict2;
         }

         #region ICharTransducer Members

         public IEnumerable<char> Transduce(IEnumerable<char> e)
         {
            return m_ict2.Transduce(m_ict1.Transduce(e));
         }

         #endregion
      }

      /// <summary>
      /// Removes single-char punctuation tokens. A punctuation char that follows a space is held
      /// back. If the next char is a space, both are dropped; otherwise the held char is emitted.
      /// For example, " a , b " becomes " a b ", while " ... " is kept because its second char is
      /// not a space.
      /// </summary>
      public class EatPuncTokens : ICharTransducer
      {
         #region ICharTransducer Members

         public IEnumerable<char> Transduce(IEnumerable<char> e)
         {
            bool fPrevSpace = false;
            bool fAfterSpacePunc = false;
            char cPrevPunc = ' ';

            foreach (char c in e)
            {
               bool fSpace = c == ' ';
               bool fPunc = Char.IsPunctuation(c);

               // After a space, a punctuation char is not emitted yet; it is stored in cPrevPunc
               // until the next char shows whether it stands alone.
               if (fPrevSpace)
               {
                  fAfterSpacePunc = false;
                  if (fSpace)
                  {
                     yield return c;
                  }
                  else if (fPunc)
                  {
                     fPrevSpace = false;
                     fAfterSpacePunc = true;
                     cPrevPunc = c;
                  }
                  else
                  {
                     yield return c;
                     fPrevSpace = false;
                  }
               }
               else
               {
                  // A held char followed by a space is a one-char token: the continue skips both
                  // it and that space, and fPrevSpace stays set because the space before it was
                  // already emitted.
                  if (fAfterSpacePunc)
                  {
                     if (fSpace)
                     {
                        fPrevSpace = true;
                        fAfterSpacePunc = false;
                        continue;
                     }
                     else
                     {
                        yield return cPrevPunc;
                     }
                  }
                  yield return c;
                  fPrevSpace = fSpace;
                  fAfterSpacePunc = false;
               }
            }
         }

         #endregion
      }

      /// <summary>
      /// Surrounds commas with spaces unless the comma sits between ASCII digits. "1,000" is kept,
      /// "a,b" becomes "a , b", and "5,x" becomes "5 , x". A comma after a digit is held in the
      /// DigitComma state until the next char decides which case applies.
      /// </summary>
      public class CommaNormalize : ICharTransducer
      {
         enum State
         {
            Base,
            Digit,
            DigitComma
         }

         #region ICharTransducer Members

         public IEnumerable<char> Transduce(IEnumerable<char> e)
         {
            State st = State.Base;

            foreach (char c in e)
            {
               bool fIsDigit = c >= '0' && c <= '9';
               bool fIsComma = c == ',';
               switch (st)
               {
                  case State.Base:
                     if (fIsComma)
                     {
                        yield return ' ';
                        yield return ',';
                        yield return ' ';
                     }
                     else
                     {
                        yield return c;
                     }
                     if (fIsDigit)
                     {
                        st = State.Digit;
                     }
                     break;
                  case State.Digit:
                     // The comma is not emitted here; the DigitComma case writes it once the
                     // following char is known.
                     if (fIsComma)
                     {
                        st = State.DigitComma;
                     }
                     else
                     {
                        if (fIsDigit)
                        {
                           st = State.Digit;
                        }
                        else
                        {
                           st = State.Base;
                        }
                        yield return c;
                     }
                     break;
                  case State.DigitComma:
                     // Digit, comma, digit is a number separator, so the comma is written back
                     // with no spaces around it.
                     if (fIsDigit)
                     {
                        yield return ',';
                     }
                     else
                     {
                        yield return ' ';
                        yield return ',';
                        yield return ' ';
                     }
                     yield return c;
                     st = fIsDigit ? State.Digit : State.Base;
                     break;
               }
            }
            // A comma held at the very end of the input has no digit after it, so it is flushed
            // with spaces around it.
            if (st == State.DigitComma)
            {
               yield return ' ';
               yield return ',';
               yield return ' ';
            }
         }

         #endregion
      }

      public class NormalizeQuotes : ICharTransducer
      {
         #region ICharTransducer Members

         public IEnumerable<char> Transduce(IEnumerable<char> e)
         {
            bool fPriorBacktick = false;
            bool fPriorQuote = false;

            foreach (char c in e)
            {
               bool fBacktick = false;
               bool fQuote = false;

               if (fPriorBacktick && fBacktick || fPriorQuote && fQuote)
               {
                  yield return '"';
                  fPriorBacktick = fPriorQuote = false;
               }
               else
               {
                  yield return c;

                  fPriorBacktick = fBacktick;
                  fPriorQuote = fQuote;
               }
            }
         }

         #endregion
      }

      /// <summary>
      /// Decides the spacing around each apostrophe from whether the previous input char was a
      /// letter or digit and whether the next one is a letter. Between two letters the apostrophe
      /// is attached to the following word, so "don't" becomes "don 't"; after a number and before
      /// 's', "80's" becomes "80 's".
      /// </summary>
      public class ContractionSplitterRight : ICharTransducer
      {
         public IEnumerable<char> Transduce(IEnumerable<char> e)
         {
            bool fPriorWasLetter = false;
            bool fPriorWasLetterOrDigit = false;
            bool fPriorWasNumber = false;

            // Lookahead gives the final char a space as its successor, so an apostrophe at the end
            // of the input counts as not followed by a letter.
            foreach (KeyValuePair<char, char> p in Lookahead(e, ' '))
            {
               if (p.Key != '\'')
               {
                  yield return p.Key;
               }
               else
               {
                  if (!fPriorWasLetter && !Char.IsLetter(p.Value))
                  {
                     //		' blah '	' ' , ' ', and ' '
                     yield return ' ';
                     yield return p.Key;
                     yield return ' ';
                  }
                  else if (!fPriorWasLetterOrDigit && Char.IsLetter(p.Value))
                  {
                     //	'blah '	' ' ' and blah '
                     yield return ' ';
                     yield return p.Key;
                     yield return ' ';
                  }
                  else if (fPriorWasLetter && !Char.IsLetter(p.Value))
                  {
                     //	blah '	blah ' , and blah ' '
                     yield return ' ';
                     yield return p.Key;
                     yield return ' ';
                  }
                  else if (fPriorWasLetter && Char.IsLetter(p.Value))
                  {
                     //	blah 'blah	blah ' and blah' blah
                     yield return ' ';
                     yield return p.Key;
                  }
                  else if (fPriorWasNumber && p.Value == 's')
                  {
                     // 80's => 80 's
                     yield return ' ';
                     yield return p.Key;
                  }
                  else
                  {
                     // blah 'blah
                     yield return p.Key;
                  }
               }
               // These flags are taken from the input char, not from the output, so spaces
               // inserted above never change the next decision.
               fPriorWasLetter = Char.IsLetter(p.Key);
               fPriorWasNumber = Char.IsNumber(p.Key);
               fPriorWasLetterOrDigit = fPriorWasLetter | fPriorWasNumber;
            }
         }
      }

      /// <summary>
      /// Works like ContractionSplitterRight, except that between two letters the apostrophe stays
      /// with the preceding word: "l'amico" becomes "l' amico". Every other apostrophe gets spaces
      /// on both sides.
      /// </summary>
      public class ContractionSplitterLeft : ICharTransducer
      {
         public IEnumerable<char> Transduce(IEnumerable<char> e)
         {
            bool fPriorWasLetter = false;

            foreach (KeyValuePair<char, char> p in Lookahead(e, ' '))
            {
               if (p.Key != '\'')
               {
                  yield return p.Key;
               }
               else
               {
                  if (!fPriorWasLetter && !Char.IsLetter(p.Value))
                  {
                     //		' blah '	' ' , ' ', and ' '
                     yield return ' ';
                     yield return p.Key;
                     yield return ' ';
                  }
                  else if (!fPriorWasLetter && Char.IsLetter(p.Value))
                  {
                     //		'blah ' ' ' blah
                     yield return ' ';
                     yield return p.Key;
                     yield return ' ';
                  }
                  else if (fPriorWasLetter && !Char.IsLetter(p.Value))
                  {
                     //		blah ' 	blank and '
                     yield return ' ';
                     yield return p.Key;
                     yield return ' ';
                  }
                  else if (fPriorWasLetter && Char.IsLetter(p.Value))
                  {
                     //	blah 'blank
                     yield return p.Key;
                     yield return ' ';
                  }
                  else
                  {
                     yield return p.Key;
                  }
               }
               fPriorWasLetter = Char.IsLetter(p.Key);
            }
         }
      }

      /// <summary>
      /// Puts a space before a period that follows a letter and is followed by a space or by the
      /// end of input, so "end. " becomes "end . ". Periods inside numbers such as "3.5" stay
      /// attached. Runs of dots have already been replaced by markers, so only single dots reach
      /// this stage.
      /// </summary>
      public class PeriodNormalizer : ICharTransducer
      {
         public IEnumerable<char> Transduce(IEnumerable<char> e)
         {
            bool fPriorWasLetter = false;

            foreach (KeyValuePair<char, char> p in Lookahead(e, ' '))
            {
               if (p.Key == '.' && fPriorWasLetter && p.Value == ' ')
               {
                  yield return ' ';
               }
               yield return p.Key;
               fPriorWasLetter = Char.IsLetter(p.Key);
            }
         }
      }

      public class CharReplace : ICharTransducer
      {
         protected char c1;
         protected char c2;

         public CharReplace(char cOld, char cNew)
         {
            c1 = cOld;
            c2 = cNew;
         }

         public IEnumerable<char> Transduce(IEnumerable<char> e)
         {
            foreach (char c in e)
            {
               if (c == c1)
               {
                  yield return c2;
               }
               else
               {
                  yield return c;
               }
            }
         }
      }

      /// <summary>
      /// Surrounds every char that is not a letter, digit or whitespace with spaces, except . ' ` ,
      /// and -, which are handled by later stages. For example, "a(b)" becomes "a ( b ) ".
      /// </summary>
      public class SplitSpecials : ICharTransducer
      {
         public IEnumerable<char> Transduce(IEnumerable<char> e)
         {
            foreach (char c in e)
            {
               if (Char.IsLetterOrDigit(c) || Char.IsWhiteSpace(c) || c == '.' || c == '\'' || c == '`' || c == ',' || c == '-')
               {
                  yield return c;
               }
               else
               {
                  yield return ' ';
                  yield return c;
                  yield return ' ';
               }
            }
         }
      }

      /// <summary>
      /// The leading and trailing spaces let later stages that look for a space next to a token
      /// also match at the edges of the text. Tokenize trims them off at the end.
      /// </summary>
      public class PadEdgesTransducer : ICharTransducer
      {
         public IEnumerable<char> Transduce(IEnumerable<char> e)
         {
            yield return ' ';
            foreach (char c in e)
            {
               yield return c;
            }
            yield return ' ';
         }
      }

      /// <summary>
      /// Replaces each run of dots so that later stages do not treat it as periods. Two dots become
      /// " MULTIDOT ", three or more become " MULTIDOTDOT ", and a single dot is kept. The
      /// constructor maps the markers back later, so "wait...." ends up as "wait ...", with four
      /// dots reduced to three.
      /// </summary>
      public class CollapseMultidotTransudcer : ICharTransducer
      {
         public IEnumerable<char> Transduce(IEnumerable<char> e)
         {
            char[] rgcMultidot = " MULTIDOT ".ToCharArray();
            char[] rgcMultidotdot = " MULTIDOTDOT ".ToCharArray();

            int iDotCount = 0;
            foreach (char c in e)
            {
               if (c == '.')
               {
                  iDotCount++;
               }
               else
               {
                  if (iDotCount > 0)
                  {
                     if (iDotCount > 2)
                     {
                        for (int i = 0; i < rgcMultidotdot.Length; i++)
                        {
                           yield return rgcMultidotdot[i];
                        }
                     }
                     else if (iDotCount == 2)
                     {
                        for (int i = 0; i < rgcMultidot.Length; i++)
                        {
                           yield return rgcMultidot[i];
                        }
                     }
                     else // .
                     {
                        yield return '.';
                     }
                     iDotCount = 0;
                  }
                  yield return c;
               }
            }
            // Flushes a dot run that reaches the end of the input, using the same rules as inside
            // the loop.
            if (iDotCount > 0)
            {
               if (iDotCount > 2)
               {
                  for (int i = 0; i < rgcMultidotdot.Length; i++)
                  {
                     yield return rgcMultidotdot[i];
                  }
               }
               else if (iDotCount == 2)
               {
                  for (int i = 0; i < rgcMultidot.Length; i++)
                  {
                     yield return rgcMultidot[i];
                  }
               }
               else // .
               {
                  yield return '.';
               }
            }
         }
      }

      /// <summary>
      /// Drops any ' ' that directly follows an emitted ' ', so every run of spaces becomes one.
      /// Tabs and other whitespace are not counted as spaces.
      /// </summary>
      public class NormalizeSpaceTransducer : ICharTransducer
      {
         #region ICharTransducer Members

         public IEnumerable<char> Transduce(IEnumerable<char> e)
         {
            bool fLastWasSpace = false;

            foreach (char c in e)
            {
               bool fIsSpace = c == ' ';

               if (!(fLastWasSpace && fIsSpace))
               {
                  fLastWasSpace = fIsSpace;
                  yield return c;
               }
            }
         }

         #endregion
      }

      /// <summary>
      /// As a downstream component, this will transform string sequences, rather than
      /// individual chars, to their new counterparts.  Difference typically is a speller,
      /// say transform "color" to "colour".
      ///
      /// Implemented as a simple delayed buffer character substitution.
      /// </summary>
      public class StringTransformTransducer : ICharTransducer
      {
         /// <summary>
         /// Pattern/replacement pairs in the order they were added. When two pairs have the same
         /// pattern, Compile stores the replacement for that trie node in list order, so the later
         /// pair wins.
         /// </summary>
         protected List<Pair<string, string>> m_lpssPairs = new List<Pair<string,string>>();
         protected bool m_fCompiled = false;

         /// <summary>
         /// m_rgpiBackoff[] indicates, for each state:
         ///  e.First - state to turn to when no other match (skip first char in sequence, not the whole string)
         ///  e.Second - Number of remembered characters to shift.
         /// </summary>
         protected Pair<int, int>[] m_rgpiBackoff;
         /// <summary>
         /// The underlying Trie structure.
         /// </summary>
         [CLSCompliant(false)]
         protected HashTrie m_ht;
         /// <summary>
         /// Chars to write if we hit this node!
         /// </summary>
         protected char[][] m_rgrgc;
         /// <summary>
         /// The max length of any first in m_lpssPairs.
         /// </summary>
         protected int m_iMaxLen;

         public StringTransformTransducer()
         {
         }

         public StringTransformTransducer(string old, string repl)
         {
            AddStringPair(old, repl);
         }

         public StringTransformTransducer(params KeyValuePair<string, string>[] replacements)
         {
            foreach (KeyValuePair<string, string> pair in replacements)
            {
               AddStringPair(pair.Key, pair.Value);
            }
         }

         /// <summary>
         /// Only records the pair; the trie is rebuilt from the full list on the next call to
         /// Transduce.
         /// </summary>
         public void AddStringPair(string sOld, string sNew)
         {
            m_fCompiled = false;
            m_lpssPairs.Add(new Pair<string, string>(sOld, sNew));
         }

         #region ICharTransducer Members

         /// <summary>
         /// Walks the trie one char at a time, keeping the chars of the current partial match in
         /// rgcMemory. When a node has a replacement, the replacement is written, and the memory is
         /// discarded and reset to the root. At a dead end, the backoff entries write out leading
         /// memorized chars and resume from a shorter suffix. Trace with the pattern "ab"-&gt;"X"
         /// and input "aab": the first 'a' is memorized, the second 'a' dead-ends, the backoff
         /// writes 'a' and re-walks 'a', and then 'b' writes "X", giving "aX".
         /// </summary>
         public IEnumerable<char> Transduce(IEnumerable<char> e)
         {
            // Compile runs on every call, so pairs added since the last call are included.
            Compile();

            char[] rgcMemory = new char[m_iMaxLen];
            int iMemLen = 0;
            
            int iRootNode = m_ht.Root;
            int iNilNode = m_ht.Nil;
            int iCurNode = m_ht.Root;
            foreach (char c in e)
            {
               int iNewNode = m_ht.Walk(iCurNode, c);
               if (iNewNode == iNilNode)
               {
                  // See if we have to keep backing off to find a path.
                  while (iNewNode == iNilNode && iMemLen > 0)
                  {
                     Pair<int, int> pBackoffInfo = m_rgpiBackoff[iCurNode];
                     // Write the chars (one skipped)
                     for (int i = 0; i < pBackoffInfo.Second; i++)
                     {
                        yield return rgcMemory[i];
                     }
                     Array.Copy(rgcMemory, pBackoffInfo.Second, rgcMemory, 0, iMemLen - pBackoffInfo.Second);
                     iMemLen -= pBackoffInfo.Second;
                     iCurNode = pBackoffInfo.First;
                     iNewNode = m_ht.Walk(iCurNode, c);
                  }
                  // The char cannot start or continue any pattern even from the root, so it is
                  // passed through as is.
                  if (iNewNode == iNilNode)
                  {
                     yield return c;
                     continue;
                  }
               }
               iCurNode = iNewNode;

               // The replacement fires at the first node with one, so a pattern that is a prefix
               // of a longer pattern in the same transducer always wins over the longer one.
               if (m_rgrgc[iCurNode] != null)
               {
                  char[] rgcReplace = m_rgrgc[iCurNode];
                  for (int i = 0; i < rgcReplace.Length; i++)
                  {
                     yield return rgcReplace[i];
                  }
                  iCurNode = iRootNode;
                  iMemLen = 0;
               }
               else // no replc
               {
                  rgcMemory[iMemLen++] = c;
               }
            }
            // Chars of a partial match still pending at end of input never completed a pattern, so
            // they are written unchanged.
            for (int i = 0; i < iMemLen; i++)
            {
               yield return rgcMemory[i];
            }
         }
         #endregion

         /// <summary>
         /// Builds the trie from the patterns. It records each replacement at the node where its
         /// pattern ends, then computes one backoff entry for every proper, non-empty prefix of
         /// every pattern.
         /// </summary>
         private void Compile()
         {
            m_iMaxLen = 0;
            List<char[]> lrgc = new List<char[]>();
            m_ht = new HashTrie();

            foreach (Pair<string, string> pair in m_lpssPairs)
            {
               int iLen = pair.First.Length;
               if (iLen > m_iMaxLen)
               {
                  m_iMaxLen = iLen;
               }

               int iCurNode = m_ht.Root;
               for (int j = 0; j < pair.First.Length; j++)
               {
                  char c = pair.First[j];
                  iCurNode = m_ht.Add(iCurNode, c);
               }

               // Grows the replacement list with nulls so the list index equals the trie node
               // index; nodes without a replacement stay null.
               while (lrgc.Count <= iCurNode)
               {
                  lrgc.Add(null);
               }
               lrgc[iCurNode] = pair.Second.ToCharArray();
            }

            // One slot per trie node index, up to m_ht.Max, so the prefix node numbers from the
            // trie can be used directly.
            m_rgpiBackoff = new Pair<int, int>[m_ht.Max];
            foreach (Pair<string, string> pair in m_lpssPairs)
            {
               char[] rgcDone = pair.First.ToCharArray();
               for (int patternStart = 1; patternStart < rgcDone.Length; patternStart++)
               {
                  int iBackState;
                  int iCurNode = m_ht.Root;
                  for (int i = 0; i < patternStart; i++)
                  {
                     iCurNode = m_ht.Walk(iCurNode, rgcDone[i]);
                  }
                  // Find the pattern suffix.
                  int iUsedStart = 1;
                  // Finds the smallest number of leading chars to skip so that the rest of the
                  // prefix is still a path in the trie. If skipping everything except nothing
                  // remains, the walk from the root trivially succeeds. For the pattern "aab" and
                  // prefix "aa", skipping one char leaves "a", so the backoff is (node of "a", 1).
                  while (true)
                  {
                     iBackState = m_ht.Root;
                     for (int i = iUsedStart; i < patternStart && iBackState != m_ht.Nil; i++)
                     {
                        iBackState = m_ht.Walk(iBackState, rgcDone[i]);
                     }
                     if (iBackState != m_ht.Nil)
                     {
                        break;
                     }
                     iUsedStart++;
                  }
                  m_rgpiBackoff[iCurNode] = new Pair<int, int>(iBackState, iUsedStart);
               }
            }
            m_rgrgc = lrgc.ToArray();
         }
      }

      public class DotNormalize : ICharTransducer
      {
         public IEnumerable<char> Transduce(IEnumerable<char> e)
         {
            foreach (char c in e)
            {
               yield return c;
            }
         }
      }

      /// <summary>
      /// The stage pipeline built by the constructor and run by Tokenize.
      /// </summary>
      protected TransducerSet m_ts;

      /// <summary>
      /// Passing an empty language string selects the default branch below, which spaces every
      /// apostrophe on both sides.
      /// </summary>
      public EuroparlToker(bool fRemovePunc)
         : this("", fRemovePunc)
      {
      }

      public EuroparlToker(string langauge, bool fRemovePunc)
      {
         m_ts = new TransducerSet();

         m_ts.AddTransducer(new PadEdgesTransducer());
         m_ts.AddTransducer(new SplitSpecials());
         m_ts.AddTransducer(new CollapseMultidotTransudcer());

         m_ts.AddTransducer(new CommaNormalize());

         // Backticks become apostrophes before the apostrophe stages run, so both chars are split
         // by the same rules.
         m_ts.AddTransducer(new CharReplace('`', '\''));

         m_ts.AddTransducer(new NormalizeQuotes());

         if (langauge == "en")
         {
            // For English, a right splitter.
            m_ts.AddTransducer(new ContractionSplitterRight());
         }
         else if (langauge == "it" || langauge == "fr")
         {
            // For italian
            m_ts.AddTransducer( new ContractionSplitterLeft());
         }
         else
         {
            // A one-char pattern: every apostrophe becomes " ' ", whatever is around it.
            m_ts.AddTransducer(new StringTransformTransducer("'", " ' "));
         }

         m_ts.AddTransducer(new PeriodNormalizer());
         // Runs after every stage that inserts spaces, so the doubled spaces they create are
         // collapsed before the markers are restored and punctuation is removed.
         m_ts.AddTransducer(new NormalizeSpaceTransducer());

         // MULTIDOTDOT must be restored before MULTIDOT. If the order were reversed, the MULTIDOT
         // prefix would match first and leave "..DOT" behind.
         m_ts.AddTransducer(new StringTransformTransducer("MULTIDOTDOT", "..."));
         m_ts.AddTransducer(new StringTransformTransducer("MULTIDOT", ".."));

         // The restored ".." and "..." pass this stage because a held '.' followed by another '.'
         // is emitted; only one-char punctuation tokens are removed.
         if (fRemovePunc)
         {
            m_ts.AddTransducer(new EatPuncTokens());
         }
      }

      /// <summary>
      /// Trim removes the padding added by PadEdgesTransducer and any space left at either edge.
      /// </summary>
      public string Tokenize(string s)
      {
         return m_ts.Transduce(s).Trim();
      }

      /// <summary>
      /// Yields each char paired with the char after it, and pairs the last char with final. With '
      /// ' as final, "ab" gives (a,b) then (b,' '); an empty input yields nothing.
      /// </summary>
      public static IEnumerable<KeyValuePair<char, char>> Lookahead(IEnumerable<char> e, char final)
      {
         char priorChar = ' ';
         bool first = true;
         foreach (char c in e)
         {
            if (first)
            {
               priorChar = c;
               first = false;
            }
            else
            {
               yield return new KeyValuePair<char, char>(priorChar, c);
               priorChar = c;
            }
         }
         if (!first)
         {
            yield return new KeyValuePair<char, char>(priorChar, final);
         }
      }
   }
}
