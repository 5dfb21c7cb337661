using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Text;

namespace Common.Text
{
    public class TreebankToker
    {
		private static RegexReplace[] s_rgrr = new RegexReplace[] {
			new RegexReplace(@"\u00A0", " "),
			new RegexReplace(@"<([a-zA-Z][0-9]+)>(""?)", " __opentag__$1__$2 "),
			new RegexReplace(@"<([a-zA-Z][0-9]+)/>(""?)", " __selfclosetag__$1__$2 "),
			new RegexReplace(@"</([a-zA-Z][0-9]+)>(""?)", " __closetag__$1__$2 "),
			new RegexReplace(@"^""", "`` "),
			new RegexReplace(@"^'", "` "),
			new RegexReplace(@"([ (\[{<])""", "$1 `` "),
			new RegexReplace(@"([ (\[{<])'", "$1 ` "),
			new RegexReplace(@"\.\.\.", " ... "),
			new RegexReplace(@"([;:\@\#\$\%\&])", " $1 "),
			new RegexReplace(@"(^|[^0-9]),($|[^0-9])", "$1 , $2"),
			new RegexReplace(@"([0-9]), ", "$1 , "),
			new RegexReplace(@"([^.])(\.)([\])}>""']*)\s*$", "$1 $2$3"),
			new RegexReplace(@"([?!])", " $1 "),
			new RegexReplace(@"([[\][(){}<>])", " $1 "),
			new RegexReplace(@"\(", "-LRB-"),
			new RegexReplace(@"\)", "-RRB-"),
			new RegexReplace(@"\[", "-LSB-"),
			new RegexReplace(@"\]", "-RSB-"),
			new RegexReplace(@"\{", "-LCB-"),
			new RegexReplace(@"\}", "-RCB-"),
			new RegexReplace(@"--", " -- "),
			new RegexReplace(@"$", " "),
			new RegexReplace(@"^", " "),
			new RegexReplace(@"""", " '' "),
			new RegexReplace(@"([^'])' ", "$1 ' "),
			new RegexReplace(@"'([sSmMdD]) ", " '$1 "),
			new RegexReplace(@"'ll ", " 'll "),
			new RegexReplace(@"'re ", " 're "),
			new RegexReplace(@"'ve ", " 've "),
			new RegexReplace(@"n't ", " n't "),
			new RegexReplace(@"'LL ", " 'LL "),
			new RegexReplace(@"'RE ", " 'RE "),
			new RegexReplace(@"'VE ", " 'VE "),
			new RegexReplace(@"N'T ", " N'T "),
			new RegexReplace(@" ([Cc])annot ", " $1an not "),
			new RegexReplace(@" ([Dd])'ye ", " $1' ye "),
			new RegexReplace(@" ([Gg])imme ", " $1im me "),
			new RegexReplace(@" ([Gg])onna ", " $1on to "),
			new RegexReplace(@" ([Gg])otta ", " $1ot to "),
			new RegexReplace(@" ([Ll])emme ", " $1em me "),
			new RegexReplace(@" ([Mm])ore'n ", " $1ore 'n "),
			new RegexReplace(@" ([Tt])is ", " $1 is "),
			new RegexReplace(@" ([Tt])was ", " $1 was "),
			new RegexReplace(@" ([Ww])anna ", " $1an to "),
			new RegexReplace(@" __opentag__([a-zA-Z][0-9]+)__ ", " <$1> "),
			new RegexReplace(@" __selfclosetag__([a-zA-Z][0-9]+)__ ", " <$1/> "),
			new RegexReplace(@" __closetag__([a-zA-Z][0-9]+)__ ", " </$1> "),
			new RegexReplace(@" +", " "),
			new RegexReplace(@"^ +", ""),
			new RegexReplace(@" +$", "")};

        public static string TokenizeSentence(string sLine)
        {
            foreach (RegexReplace rr in s_rgrr)
                sLine = rr.Replace(sLine);

            return sLine;
        }

        private static readonly Regex rQuot1 = new Regex("^\"", RegexOptions.Compiled);
        private static readonly Regex rQuot2 = new Regex("^'", RegexOptions.Compiled);
        private static readonly Regex rQuot3 = new Regex("([ (\\[{<])\"", RegexOptions.Compiled);
        private static readonly Regex rQuot4 = new Regex(@"([ (\[{<])'", RegexOptions.Compiled);
        private static readonly Regex rPunct = new Regex(@"([;:\@\#\$\%\&])", RegexOptions.Compiled);
        private static readonly Regex rComma1 = new Regex(@"(^|[^0-9]),([^0-9]|$)", RegexOptions.Compiled);
        private static readonly Regex rComma2 = new Regex(@"([0-9]),( |$)", RegexOptions.Compiled);

        private static readonly Regex rEndP = new Regex("([^.])(\\.)([\\])}>\"']*)\\s*$", RegexOptions.Compiled);
        private static readonly Regex rQuestEx = new Regex("([?!])", RegexOptions.Compiled);
        private static readonly Regex rBrac = new Regex(@"([[\][(){}<>])", RegexOptions.Compiled);
        private static readonly Regex rApos1 = new Regex("([^'])' ", RegexOptions.Compiled);
        private static readonly Regex rApos2 = new Regex("'([smd]) ", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex[] rContr1 = new Regex[]{
            new Regex("('ll )", RegexOptions.IgnoreCase | RegexOptions.Compiled),
	        new Regex("('re )", RegexOptions.IgnoreCase | RegexOptions.Compiled),
	        new Regex("('ve )", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex("(n't )", RegexOptions.IgnoreCase | RegexOptions.Compiled)};
        private static readonly Regex[] rContr2 = new Regex[]{
            new Regex(" (can)(not) ", RegexOptions.IgnoreCase | RegexOptions.Compiled),
	        new Regex(" (d')(ye) ", RegexOptions.IgnoreCase | RegexOptions.Compiled),
	        new Regex(" (gim)(me) ", RegexOptions.IgnoreCase | RegexOptions.Compiled),
	        new Regex(" (lem)(me) ", RegexOptions.IgnoreCase | RegexOptions.Compiled),
	        new Regex(" (more)('n) ", RegexOptions.IgnoreCase | RegexOptions.Compiled),
	        new Regex(" (t)(is) ", RegexOptions.IgnoreCase | RegexOptions.Compiled),
	        new Regex(" (t)(was) ", RegexOptions.IgnoreCase | RegexOptions.Compiled)};
        private static readonly Regex[] rContr3 = new Regex[]{
            new Regex(" (wan)na ", RegexOptions.Compiled),
	        new Regex(" (gon)na ", RegexOptions.Compiled),
	        new Regex(" (got)ta ", RegexOptions.Compiled)};
        private static readonly Regex rSpace = new Regex(" +", RegexOptions.Compiled);
        private static readonly Regex rSpaceBegin = new Regex("^ +", RegexOptions.Compiled);
        private static readonly Regex rSpaceEnd = new Regex(" +$", RegexOptions.Compiled);

        /// <summary>
        /// Same rule order for one space-free word, without tag protection or the
        /// non-breaking-space step. The final period is split only when final is set, and a comma
        /// after a digit also splits at the end of the word, so "5," gives "5 ,".
        /// </summary>
        public static string TokenizeWord(string word, bool final)
        {
            string sLine = rQuot1.Replace(word, "`` ");
            sLine = rQuot2.Replace(sLine, "` ");
            sLine = rQuot3.Replace(sLine, "$1 `` ");
            sLine = rQuot4.Replace(sLine, "$1 ` ");
            sLine = sLine.Replace("...", " ... ");
            sLine = rPunct.Replace(sLine, " $1 ");
            sLine = rComma1.Replace(sLine, "$1 , $2");
            sLine = rComma2.Replace(sLine, "$1 , ");
            if (final)
                sLine = rEndP.Replace(sLine, "$1 $2$3");
            sLine = rQuestEx.Replace(sLine, " $1 ");
            sLine = rBrac.Replace(sLine, " $1 ");
            sLine = sLine.Replace("(", "-LRB-");
            sLine = sLine.Replace(")", "-RRB-");
            sLine = sLine.Replace("[", "-LSB-");
            sLine = sLine.Replace("]", "-RSB-");
            sLine = sLine.Replace("{", "-LCB-");
            sLine = sLine.Replace("}", "-RCB-");
            sLine = sLine.Replace("--", " -- ");
            sLine = " " + sLine + " ";
            sLine = sLine.Replace("\"", " '' ");
            sLine = rApos1.Replace(sLine, "$1 ' ");
            sLine = rApos2.Replace(sLine, " '$1 ");
            foreach (Regex re in rContr1)
                sLine = re.Replace(sLine, " $1 ");
            foreach(Regex re in rContr2)
                sLine = re.Replace(sLine, " $1 $2 ");
            // Case sensitive, unlike rContr2, so "Wanna" stays whole.
            foreach (Regex re in rContr3)
                sLine = re.Replace(sLine, " $1 to ");
            sLine = rSpace.Replace(sLine, " ");
            sLine = rSpaceBegin.Replace(sLine, "");
            sLine = rSpaceEnd.Replace(sLine, "");

            return sLine;
        }
        /// <summary>
        /// Bucket queue keyed by TotalCost, each bucket a singly linked list. Costs index the
        /// array, so they must not be negative.
        /// </summary>
        internal class IntPrioQueue
        {
            int minVal = int.MaxValue;
            LinkedListNode<Candidate>[] d = new LinkedListNode<Candidate>[100];
            internal void Enqueue(Candidate c)
            {
                int value = c.TotalCost;
                if (d.Length <= value)
                {
                    // Grows to at least value+20 so the new cost is a valid index; existing
                    // buckets keep their places.
                    LinkedListNode<Candidate>[] tmp = new LinkedListNode<Candidate>[Math.Max(value + 20, d.Length + 20)];
                    Array.Copy(d, tmp, d.Length);
                    d = tmp;
                }
                LinkedListNode<Candidate> prev = null;
                LinkedListNode<Candidate> p = d[value];
                // Within a bucket, larger Pos1+Pos2 stays in front and a newcomer goes after equal
                // sums, so the furthest-advanced of the cheapest candidates leaves first.
                while (p != null && (c.Pos1 + c.Pos2 <= p.Data.Pos1 + p.Data.Pos2))
                {
                    prev = p;
                    p = p.Next;
                }
                LinkedListNode<Candidate> node = new LinkedListNode<Candidate>() { Data = c, Next = p };
                if (prev == null)
                {
                    d[value] = node;
                }
                else
                {
                    prev.Next = node;
                }

                // minVal only drops here and only rises in Dequeue, so it is a lower bound on the
                // smallest queued cost, not always an occupied bucket.
                if (value < minVal)
                {
                    minVal = value;
                }
            }

            internal Candidate Dequeue()
            {
                while (minVal < d.Length)
                {
                    LinkedListNode<Candidate> node = d[minVal];
                    if (node != null)
                    {
                        d[minVal] = node.Next;
                        return node.Data;
                    }
                    minVal++;
                }
                // Reached only when every bucket from minVal up is empty.
                throw new Exception("empty queue");
            }

            /// <summary>
            /// May still name an emptied bucket until the next Dequeue moves past it.
            /// </summary>
            internal int BestCost
            {
                get
                {
                    return minVal;
                }
            }

        }
        public class LinkedListNode<T>
        {
            public T Data;
            public LinkedListNode<T> Next;
        }
        internal class Candidate
        {
            internal int Pos1;
            internal int Pos2;
            internal int Cost;
            internal int CompletionCost;
            internal Candidate Backpointer;
            internal int TotalCost
            {
                get
                {
                    return Cost + CompletionCost;
                }
            }
            public override string ToString()
            {
                return String.Format("{0,3}/{1,3} : {2,4}={3,4}+{4,4}  {5}", Pos1, Pos2, TotalCost, Cost, CompletionCost, Sig());
            }

            /// <summary>
            /// One symbol per step from the start: v when only Pos2 advanced, ^ when only Pos1
            /// advanced, = for a pair that added no cost, X for a costly pair. Recursion depth
            /// equals path length.
            /// </summary>
            public string Sig()
            {
                if (Pos1 == 0 && Pos2 == 0)
                {
                    return "";
                }
                string oldsig = Backpointer.Sig();
                if (Pos1 == Backpointer.Pos1)
                {
                    //del
                    return oldsig + "v";
                }
                if (Pos2 == Backpointer.Pos2)
                {
                    //ins
                    return oldsig + "^";
                }
                if (Cost == Backpointer.Cost)
                {
                    return oldsig + "=";
                }
                else
                {
                    return oldsig + "X";
                }
            }
        }
        /// <summary>
        /// A* search for the cheapest alignment of the original chars (Pos1) against the tokenized
        /// chars (Pos2). Advancing Pos1 alone drops an original char for 5. Advancing Pos2 alone
        /// adds a tokenized char for 4 if it is a space, else 5. Advancing both costs 0 on equal
        /// chars and 5 otherwise.
        /// </summary>
        private static Candidate FindBestCandidate(char[] origChars, char[] tokChars, int M, int N)
        {
            const int DELETE_COST = 5;
            const int INSERT_COST = 4;

            Candidate cBest = null;
            // Expanded states, bucketed by Pos1+Pos2 (0 to M+N) and holding Pos2. Together the two
            // fix Pos1, so a state reached a second time is skipped.
            LinkedListNode<int>[] cbyoffset = new LinkedListNode<int>[M + N + 2];

            IntPrioQueue agenda = new IntPrioQueue();
            Candidate cc = new Candidate() { Pos1 = 0, Pos2 = 0, Cost = 0, CompletionCost = ComputeCompletionCost(M, N, DELETE_COST, INSERT_COST), Backpointer = null };
            while (true)
            {
                bool skip = false;
                int pos = cc.Pos1 + cc.Pos2;
                {
                    for (LinkedListNode<int> node = cbyoffset[pos]; node != null; node = node.Next)
                    {
                        if (node.Data == cc.Pos2)
                        {
                            skip = true;
                            break;
                        }
                    }
                }
                if (skip)
                {
                    cc = agenda.Dequeue();
                    continue;
                }
                cbyoffset[pos] = new LinkedListNode<int>() { Data = cc.Pos2, Next = cbyoffset[pos] };

                bool okDel = cc.Pos1 < M;
                bool okIns = cc.Pos2 < N;

                if (okDel)
                {
                    agenda.Enqueue(new Candidate()
                    {
                        Pos1 = cc.Pos1 + 1,
                        Pos2 = cc.Pos2,
                        Cost = cc.Cost + DELETE_COST,
                        CompletionCost = ComputeCompletionCost(M - cc.Pos1 - 1, N - cc.Pos2, DELETE_COST, INSERT_COST),
                        Backpointer = cc
                    }
                    );
                }
                else if (!okIns)
                {
                    // Both strings are used up. Candidates leave the queue in total-cost order and
                    // the estimate never exceeds the real remaining cost, so the first finished
                    // candidate is a cheapest one.
                    cBest = cc;
                    break;
                }
                if (okIns)
                {
                    int instCost = tokChars[cc.Pos2] == ' ' ? INSERT_COST : DELETE_COST;
                    agenda.Enqueue(new Candidate()
                    {
                        Pos1 = cc.Pos1,
                        Pos2 = cc.Pos2 + 1,
                        Cost = cc.Cost + instCost,
                        CompletionCost = ComputeCompletionCost(M - cc.Pos1, N - cc.Pos2 - 1, DELETE_COST, INSERT_COST),
                        Backpointer = cc
                    }
                    );
                    if (okDel)
                    {
                        // A tokenized space may pair only with an original space; otherwise it
                        // must be taken as an insertion, so spaces the tokenizer added never map
                        // onto original chars.
                        if (tokChars[cc.Pos2] != ' ' || origChars[cc.Pos1] == ' ')
                        {
                            int addCost2 = origChars[cc.Pos1] == tokChars[cc.Pos2] ? 0 : DELETE_COST;
                            Candidate c = new Candidate()
                            {
                                Pos1 = cc.Pos1 + 1,
                                Pos2 = cc.Pos2 + 1,
                                Cost = cc.Cost + addCost2,
                                CompletionCost = cc.CompletionCost,
                                Backpointer = cc
                            };
                            // Pairing keeps the parent's CompletionCost, since both remaining
                            // counts drop by one. A free match, or one whose total already equals
                            // the queue's lower bound, cannot be beaten by anything queued, so it
                            // is followed at once.
                            if (addCost2 == 0 || c.TotalCost == agenda.BestCost)
                            {
                                cc = c;
                                continue;
                            }
                            else
                            {
                                agenda.Enqueue(c);
                            }
                        }
                    }
                }
                {
                    cc = agenda.Dequeue();
                }
            }
            return cBest;
        }

        /// <summary>
        /// Lower bound on the cost to finish with M original and N tokenized chars left: each
        /// surplus char needs an unpaired step at its side's cheapest price. M=7,N=3 gives 5*4=20;
        /// M=3,N=7 gives 4*4=16; equal counts give 0.
        /// </summary>
        private static int ComputeCompletionCost(int M, int N, int DELETE_COST, int INSERT_COST)
        {
            if (M > N)
            {
                //too many orig chars.
                return DELETE_COST * (M - N);
            }
            else {
                //too few original chars
                return INSERT_COST * (N - M);
            }
        }
        private static void PrintCandidate(Candidate cBest, char[] s1, char[] s2)
        {
            if (cBest.Backpointer == null)
            {
                return;
            }
            PrintCandidate(cBest.Backpointer, s1, s2);
            Console.Write("|");
            if (cBest.Backpointer.Pos1 < cBest.Pos1)
            {
                Console.Write(s1[cBest.Backpointer.Pos1]);
            }
            else
            {
                Console.Write("_");
            }
            if (cBest.Backpointer.Pos2 < cBest.Pos2)
            {
                Console.Write(s2[cBest.Backpointer.Pos2]);
            }
            else
            {
                Console.Write("_");
            }
        }

        /// <summary>
        /// For each tokenized char index, the original index it was paired with, or -1 when it was
        /// inserted. Only steps advancing both positions are recorded; dropped original chars get
        /// no entry.
        /// </summary>
        private static int[] ConstructBackMapping(string originalString, string tokenizedString)
        {
            char[] chars = originalString.ToCharArray();
            char[] tokChars = tokenizedString.ToCharArray();
            int m = chars.Length;
            int n = tokChars.Length;

            Candidate cBest = FindBestCandidate(chars, tokChars, m, n);

            int[] mapping = new int[n];
            for (int i = 0; i < n; i++)
            {
                mapping[i] = -1;
            }
            for (Candidate c = cBest; c.Backpointer != null; c = c.Backpointer)
            {
                if (c.Pos1 > c.Backpointer.Pos1 && c.Pos2 > c.Backpointer.Pos2)
                { // Annotate aligned pair with intervening deletions
                    mapping[c.Backpointer.Pos2] = c.Backpointer.Pos1;
                }
            }

            return mapping;
        }

		public class ShortTokenInfo
		{
			public string LexicalItem;
			public int OriginalToken;
		}
		public class TokenInfo
		{
			public string LexicalItem;
			public Range<int> OriginalSpan;
		}
		static readonly Regex rTokenizable = new Regex(@"([[\](){}<>\.?!,'"";:\@\#\$\%\&]|--|cannot|gimme|lemme|tis|twas|wanna|gonna|gotta)", RegexOptions.Compiled);
		/// <summary>
		/// Splits on single spaces, so two spaces in a row give an empty item. Words with nothing
		/// the tokenizer would change are kept whole; OriginalToken is the index in that split.
		/// </summary>
		public static List<ShortTokenInfo> TokenizeWithTokenPointers(string sLine)
		{
			List<ShortTokenInfo> rtn = new List<ShortTokenInfo>();
			string[] tokenStrings = sLine.Split(' ');
			for (int origPos = 0; origPos < tokenStrings.Length; origPos++)
			{
				if (!rTokenizable.IsMatch(tokenStrings[origPos]))
				{
					rtn.Add(new ShortTokenInfo() { LexicalItem = tokenStrings[origPos], OriginalToken = origPos });
					continue;
				}
				// Only the last word may lose a sentence-final period.
				string[] parts = WhitespaceTokenize.TokenizeToArray(TokenizeWord(tokenStrings[origPos], origPos == tokenStrings.Length - 1));
				foreach (string part in parts)
				{
					rtn.Add(new ShortTokenInfo() { LexicalItem = part, OriginalToken = origPos });
				}
			}
			return rtn;
		}
		public static List<TokenInfo> TokenizeWithBackpointers(string sLine)
		{
			string s = TokenizeSentence(sLine);
			string[] tokenStrings = WhitespaceTokenize.TokenizeToArray(s);
            return AdjustTokenRangeWithBackMapping(sLine, tokenStrings);
		}
        /// <summary>
        /// Rebuilds the text from the tokens joined by single spaces, with bracket escapes turned
        /// back into brackets so they can pair with the original. OriginalSpan first holds
        /// inclusive positions in that text, then the original positions its chars paired with.
        /// </summary>
        public static List<TokenInfo> AdjustTokenRangeWithBackMapping(string inputSent, string[] tokenStrings)
        {
            List<TokenInfo> rtn = new List<TokenInfo>();
            StringBuilder sb = new StringBuilder();
            int charpos = 0;
            for (int i = 0; i < tokenStrings.Length; i++)
            {
                string s = tokenStrings[i];
                if (charpos > 0)
                {
                    sb.Append(' ');
                    charpos++;
                }
                // `` and '' are not turned back, so they meet the original quote only through
                // costed steps.
                string unescaped;
                switch (s)
                {
                    case "-LRB-":
                        unescaped = "(";
                        break;
                    case "-RRB-":
                        unescaped = ")";
                        break;

                    case "-LSB-":
                        unescaped = "[";
                        break;
                    case "-RSB-":
                        unescaped = "]";
                        break;

                    case "-LCB-":
                        unescaped = "{";
                        break;

                    case "-RCB-":
                        unescaped = "}";
                        break;

                    default:
                        unescaped = s;
                        break;
                }
                int escapedLength = unescaped.Length;

                rtn.Add(new TokenInfo() { LexicalItem = s, OriginalSpan = new Range<int>(charpos, charpos + escapedLength - 1) });
                sb.Append(unescaped);
                charpos += escapedLength;
            }

            string src = sb.ToString();
            int[] mapping = ConstructBackMapping(inputSent, src);

            foreach (var token in rtn)
            {
                Range<int> r = new Range<int>();
                for (int i = token.OriginalSpan.Min; i <= token.OriginalSpan.Max; i++)
                {
                    // Chars with no original counterpart are left out of the span.
                    if (mapping[i] != -1)
                    {
                        r.Add(mapping[i]);
                    }
                }
                token.OriginalSpan = r;
            }
            return rtn;
        }

        /// <summary>
        /// Same for sentences: each non-empty line is a sentence followed by one space in the
        /// rebuilt text; its start and length then come from the lowest and highest paired original
        /// positions.
        /// </summary>
        public static List<SentenceSeparator.SentenceBounds> AdjustSentencesWithBackMapping(string inputParagraph,string tokenizedParagraph)
		{
            List<SentenceSeparator.SentenceBounds> rtn = new List<SentenceSeparator.SentenceBounds>();
			StringBuilder sb = new StringBuilder();
			string[] sentences = tokenizedParagraph.Split(new char[]{'\n'},StringSplitOptions.RemoveEmptyEntries);
			int charpos = 0;
			foreach (string s in sentences)
			{
				string unescaped = s.Replace("-LRB-", "(");
				unescaped = unescaped.Replace("-RRB-", ")");
				unescaped = unescaped.Replace("-LSB-", "[");
				unescaped = unescaped.Replace("-RSB-", "]");
				unescaped = unescaped.Replace("-LCB-", "{");
				unescaped = unescaped.Replace("-RCB-", "}");

				rtn.Add(new SentenceSeparator.SentenceBounds() { IsSentence = true, SentenceLength = unescaped.Length, StartingPosition = charpos });
				sb.Append(unescaped);
				sb.Append(" ");
				charpos += unescaped.Length+1;
			}
            int[] mapping = ConstructBackMapping(inputParagraph, sb.ToString());

            foreach (var token in rtn)
            {
                Range<int> r = new Range<int>();
                for (int i = token.StartingPosition; i < token.StartingPosition+token.SentenceLength; i++)
                {
                    if (mapping[i] != -1)
                    {
                        r.Add(mapping[i]);
                    }
                }
                token.StartingPosition = r.Min;
                token.SentenceLength = r.Max - r.Min + 1;
            }
			return rtn;
		}

    }
}
