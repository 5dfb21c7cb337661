/*
 * Holds one derivation as an ordered list of TransOp steps. Each step covers a source span
 * Left..Right, emits a target phrase and carries the target Context that comes before it. A
 * derivation is built by appending ops, by parsing the line format that WriteToFile writes
 * (ReadFromString) or alignment text (ReadFromAlign), or by rebuilding the list (Invert,
 * SimpleAlignMe). Each builder starts a Context at the begin-of-sentence symbol and shifts it by
 * every emitted target phrase, so later ops see the earlier output. The first op supplies the
 * source sentence, so any method that reads it needs a non-empty list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Common.Text;
using Common.Collections;

namespace Common.Morph
{

    public class Derivation : IComparable<Derivation>, IEquatable<Derivation> {
        /// <summary>
        /// Order is significant: spans and contexts are assigned left to right, and index 0
        /// supplies the source sentence for SourceSent, WriteToFile and PrettyPrint.
        /// </summary>
        List<TransOp> m_ops;
        public Derivation() {
            m_ops = new List<TransOp>();
        }

        /// <summary>
        /// Only the list is new; the TransOp objects are shared with d, so changing an op in place
        /// (as MakeInfiniteHistory does) affects both derivations.
        /// </summary>
        public Derivation(Derivation d) {
            m_ops = new List<TransOp>(d.m_ops);
        }

        /// <summary>
        /// Reverses the op order in place; the spans and contexts stored inside each op are not
        /// recomputed.
        /// </summary>
        public void Reverse() {
            m_ops.Reverse();
        }

        public void Add(TransOp transOp) {
            m_ops.Add(transOp);
        }

        /// <summary>
        /// Returns the internal list itself rather than a copy, so enumeration reflects later Add
        /// or rebuild calls.
        /// </summary>
        public IEnumerable<TransOp> Ops() {
            return m_ops;
        }

        public string Output(IVocab voc) {
            return VocabUtils.Untokenize(Output(), voc);
        }

        /// <summary>
        /// Concatenates the target tokens of every op that is not a no-op, in op order; e.g.
        /// targets [5], [7,8] and a no-op give [5,7,8].
        /// </summary>
        public IList<int> Output() {
            List<int> l = new List<int>();
            foreach (TransOp transOp in m_ops) {
                if (!transOp.IsNoOp()) {
                    foreach (int tok in transOp.TargetPhrase) {
                        l.Add(tok);
                    }
                }
            }
            return l;
        }

        /// <summary>
        /// Joins each non-noop op's GraphPhone text with single spaces, with no leading or trailing
        /// space.
        /// </summary>
        public string GraphPhoneString(IVocab v) {
            StringBuilder sb = new StringBuilder();
            bool bFirst = true;
            foreach (TransOp op in m_ops) {
                if (!op.IsNoOp()) {
                    if (bFirst) {
                        bFirst = false;
                    } else {
                        sb.Append(" ");
                    }
                    sb.Append(op.GraphPhone(v));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sums the scores of all ops, no-ops included; an empty derivation scores 0.
        /// </summary>
        public double Score() {
            double dTot = 0;
            foreach (TransOp t in m_ops)
                dTot += t.Score;
            return dTot;
        }

        /// <summary>
        /// Reads the source from the first op, so this throws ArgumentOutOfRangeException on an
        /// empty derivation.
        /// </summary>
        public SourceSequence SourceSent() {
            return m_ops[0].SourceSent;
        }

        public bool IsEmpty() {
            return m_ops.Count == 0;
        }

        /// <summary>
        /// Any op with an empty target phrase counts as a deletion, whether or not it is a no-op.
        /// </summary>
        public bool ContainsDeletion() {
            foreach (TransOp op in m_ops)
            {
                if (op.TargetPhrase.Count == 0)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Writes "src,src\tL,R|t,t L,R|t " and a newline; e.g. source 3,4 with one op over 0..1
        /// emitting 9 gives "3,4\t0,1|9 ". An op with no target writes "L,R|".
        /// </summary>
        public void WriteToFile(TextWriter tw) {
            Phrase phrase = new Phrase();

            // Write source sequence
            var srcSent = m_ops[0].SourceSent;
            bool bFirst = true;
            foreach (var i in srcSent) {
                if (bFirst) {
                    bFirst = false;
                } else {
                    tw.Write(',');
                }
                tw.Write(i);
            }
            tw.Write('\t');
            // Write phrase stuff
            foreach (TransOp triple in m_ops) {
                tw.Write(triple.Left);
                tw.Write(',');
                tw.Write(triple.Right);
                tw.Write('|');
                bFirst = true;
                foreach (int i in triple.TargetPhrase) {
                    if (bFirst) {
                        bFirst = false;
                    } else {
                        tw.Write(',');
                    }
                    tw.Write(i);
                }
                tw.Write(' ');
            }
            tw.WriteLine();
        }

        public string PrettyPrint(IVocab v) {
            StringBuilder sb = new StringBuilder();
            string separator = "\t";
            sb.Append(VocabUtils.Untokenize(SourceSent(), v).Replace(" ", ""));
            sb.Append("->");
            sb.Append(VocabUtils.Untokenize(Output(),v).Replace(" ",""));
            sb.Append(separator);
            foreach (TransOp op in Ops())
            {
                if (!op.IsNoOp())
                {
                    sb.Append(op.SourcePhrase.PrettyPrint(v).Replace(" "," "));
                    sb.Append("==>");
                    sb.Append(op.TargetPhrase.PrettyPrint(v).Replace(" "," "));
                    sb.Append(" ; ");
                }
            }
            return sb.ToString();

        }

        /// <summary>
        /// Appends to the existing ops rather than replacing them. The '|' split keeps empty
        /// fields, so an op written with no target tokens reads back as an empty phrase.
        /// </summary>
        public void ReadFromString(string sLine, IFeatureHandler fh) {
            
            int iTgtOrder = fh.TgtGramSize;
            int iEOS = fh.BeginOfSentence;
            SourceSequence srcSent = new SourceSequence();

            string[] fields = sLine.Split(new char[] { '\t' },StringSplitOptions.RemoveEmptyEntries);
            foreach (string num in fields[0].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
                srcSent.Add(int.Parse(num));
            }
            string[] bunches = fields[1].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Each op is given the context before its own phrase; h is then shifted, so the first
            // op sees only the begin-of-sentence history.
            Context h = new Context(iTgtOrder, iEOS);
            foreach (string bunch in bunches) {
                string[] fields2 = bunch.Split(new char[] { '|' }, StringSplitOptions.None);
                string[] range = fields2[0].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                int i = int.Parse(range[0]);
                int j = int.Parse(range[1]);
                Phrase p = new Phrase();
                foreach (string sw in fields2[1].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
                    p.Add(int.Parse(sw));
                }
                m_ops.Add(new TransOp(i, j, srcSent, p, h));
                h = h.Shift(p, fh);
            }
        }

        /// <summary>
        /// Strips leading spaces and '[' and trailing spaces and ']'; e.g. " [a b ==&gt; c]"
        /// becomes "a b ==&gt; c".
        /// </summary>
        private static string TrimBracketsAndSpaces(string s) {
            char[] len = s.ToCharArray();
            int i = 0;
            while (len[i] == ' ' || len[i] == '[')
                ++i;
            int j = len.Length - 1;
            while (len[j] == ' ' || len[j] == ']')
                --j;
            return s.Substring(i, j - i + 1);
        }

        public void ReadFromAlign(string sLine, IFeatureHandler fh) {
            // Each comma-separated piece must hold one "source ==> target" pair, and the parsed
            // pairs are then handed to the list overload.
            string[] rgPhrasePairs = sLine.Split(new char[] { ',' });
            List<Pair<string, string>> seenPhrases = new List<Pair<string, string>>();
            foreach (string sPhrasePair in rgPhrasePairs) {
                string[] rgArrow = TrimBracketsAndSpaces(sPhrasePair).Split(new string[] { "==>" }, StringSplitOptions.None);
                seenPhrases.Add(new Pair<string, string>(rgArrow[0].Trim(), rgArrow[1].Trim()));
                
            }
            ReadFromAlign(seenPhrases, fh);
        }


        /// <summary>
        /// Give the pairs of seen phrases for this derivation, creates the TransOp objects
        /// </summary>
        /// <param name="seenPhrases"></param>
        /// <param name="fh"></param>
        public void ReadFromAlign(List<Pair<string, string>> seenPhrases, IFeatureHandler fh) {
            //create a full source string
            StringBuilder src = new StringBuilder();
            bool bFirst = true;
            foreach (Pair<string, string> p in seenPhrases) {
                if (bFirst) {
                    bFirst = false;
                }else{
                    src.Append(" ");}
                src.Append(p.First);
            }
            // The full source is the source sides joined by spaces and tokenized once, and every
            // op shares this one sequence.
            SourceSequence srcSeq = new SourceSequence(VocabUtils.TokenizeToArray(src.ToString(), fh.SymbolVoc));
            int iLeftIndex = 0;
            Context c = new Context(fh.TgtGramSize, fh.BeginOfSentence);
            foreach (Pair<string, string> p in seenPhrases) {
                Phrase pSrc = new Phrase(p.First, fh.SymbolVoc);
                Phrase pTgt = new Phrase(p.Second, fh.SymbolVoc);

                // Spans come from each source phrase's token count, so they line up with srcSeq
                // only if Phrase tokenizes the text as TokenizeToArray does. E.g. ("a b","x"),
                // ("c","y z") gives spans 0..1 and 2..2.
                int iRightIndex = iLeftIndex + pSrc.Count - 1;

                TransOp tOp = new TransOp(iLeftIndex, iRightIndex, srcSeq, pTgt, c);

                m_ops.Add(tOp);

                iLeftIndex = iRightIndex + 1;

                // After the loop an extra end-of-sentence op is appended, carrying the context
                // that follows the whole output.
                c = c.Shift(pTgt, fh);
            }
            //[EOS to train dist]
            m_ops.Add(new TransOp(srcSeq, Phrase.SingleToken(fh.EndOfSentence), c));

        }

        /// <summary>
        /// Takes the longest phrase on either side over all ops, no-ops included; 0 when empty.
        /// </summary>
        public int LongestPhrase() {
            int i = 0;
            foreach (TransOp transOp in m_ops)
            {
                if (transOp.SourcePhrase.Count > i) {
                    i = transOp.SourcePhrase.Count;
                }
                if (transOp.TargetPhrase.Count > i) {
                    i = transOp.TargetPhrase.Count;
                }
            }
            return i;
        }

        public int LongestSrcPhrase() {
            int i = 0;
            foreach (TransOp transOp in m_ops) {
                if (transOp.SourcePhrase.Count > i)
                {
                    i = transOp.SourcePhrase.Count;
                }
            }
            return i;
        }

        /// <summary>
        /// Swaps the two sides: the new input is the old output, and each non-noop op becomes a
        /// span over its old target tokens that emits its old source phrase. E.g. ops 0..1→"x" and
        /// 2..2→"y z" become input "x y z" with 0..0→"a b" and 1..2→"c". No-ops are dropped and an
        /// end-of-sentence op is added.
        /// </summary>
        public void Invert( IFeatureHandler fh) {


            int iLeftIndex = 0;

            List<TransOp> lNewOps = new List<TransOp>();
            Context newContext = new Context(fh.TgtGramSize, fh.BeginOfSentence);
            List<int> tmp = new List<int>();

            // make full output string
            foreach (TransOp transOp in m_ops) {
                if (!transOp.IsNoOp()) {
                    foreach (int tok in transOp.TargetPhrase) {
                        tmp.Add(tok);
                    }
                }
            }
            SourceSequence fullInput = new SourceSequence(tmp.ToArray());

            foreach (TransOp transOp in m_ops) {
                if (!transOp.IsNoOp()) {

                    Phrase newSrcP = transOp.TargetPhrase;
                    Phrase newTgtP = transOp.SourcePhrase;

                    // An op with an empty target gets Right = Left - 1, covering no input, and
                    // iLeftIndex does not advance.
                    int newRight = iLeftIndex + newSrcP.Count - 1;

                    TransOp newOp = new TransOp(iLeftIndex, newRight, fullInput, newTgtP, newContext);
                    lNewOps.Add(newOp);

                    iLeftIndex = newRight + 1;
                    newContext = newContext.Shift(newTgtP, fh);
                }
            }
            lNewOps.Add(new TransOp(fullInput, Phrase.SingleToken(fh.EndOfSentence), newContext));
            m_ops = lNewOps;

        }

        /// <summary>
        /// In order to align sets w/o train info available, use this hack.
        /// </summary>
        /// <param name="fh"></param>
        public void SimpleAlignMe(IFeatureHandler fh) {
            // Both sequences are taken from the current ops before m_ops is replaced, and
            // SourceSent needs at least one op.
            SourceSequence lhsSeq = SourceSent();
            IList<int> rhsSeq = Output();


            Context lastC = new Context(fh.TgtGramSize, fh.BeginOfSentence);
            List<TransOp> newOps = new List<TransOp>();

            int iNext = 0;
            // Pairs source and output one token at a time while SymEq holds, stopping at the first
            // mismatch or when either side runs out. The emitted token is the output's form, e.g.
            // "a" where the source had "ä".
            for (; iNext < lhsSeq.Count && iNext < rhsSeq.Count && SymEq(lhsSeq[iNext], rhsSeq[iNext], fh); ++iNext) {
                Phrase p = Phrase.SingleToken(rhsSeq[iNext]);
                TransOp tOp = new TransOp(iNext, iNext, lhsSeq, p, lastC);
                newOps.Add(tOp);
                lastC = lastC.Shift(p, fh);
            }
            
            //everything else on the rhs is inserted.
            if (iNext < lhsSeq.Count || iNext < rhsSeq.Count) {
                Phrase p = new Phrase(iNext, rhsSeq.Count - 1, rhsSeq);
                newOps.Add(new TransOp(iNext, lhsSeq.Count - 1, lhsSeq, p, lastC));
                lastC = lastC.Shift(p, fh);
            }
            newOps.Add(new TransOp(lhsSeq, Phrase.SingleToken(fh.EndOfSentence), lastC));
            m_ops = newOps;
        }

        /// <summary>
        /// Replaces only the last op's context with one holding every earlier target token,
        /// appended with AddRange rather than Shift; needs a non-empty list.
        /// </summary>
        public void MakeInfiniteHistory(IFeatureHandler fh) {
            Context c = new Context(fh.TgtGramSize, fh.BeginOfSentence);
            for (int i = 0; i < m_ops.Count - 1; ++i) {
                c.AddRange(m_ops[i].TargetPhrase);
            }
            m_ops[m_ops.Count - 1].Context = c;

        }

        /// <summary>
        /// Tokens match when their ids are equal or their symbol strings are equal after Normalize.
        /// </summary>
        private bool SymEq(int i1, int i2, IFeatureHandler fh) {
            if (i1 == i2)
                return true;
            string s1 = fh.SymbolVoc[i1];
            string s2 = fh.SymbolVoc[i2];
            return Normalize(s1) == Normalize(s2);
        }

        /// <summary>
        /// Only these six single-character umlaut strings are mapped to their base letters; every
        /// other string is returned unchanged.
        /// </summary>
        private string Normalize(string s) {
            if (s == "ä")
                return "a";
            else if (s == "Ä")
                return "A";
            else if (s == "ü")
                return "u";
            else if (s == "ö")
                return "o";
            else if (s == "Ü")
                return "U";
            else if (s == "Ö")
                return "O";
            else
                return s;
        }

        /// <summary>
        /// This is an iterator, so the argument check runs on the first MoveNext rather than at the
        /// call. Only trailing no-ops are excluded, and at least one op must not be a no-op, or the
        /// index drops below zero. E.g. ops A, B, C with a limit of 2 yield A, AB, B, BC, C.
        /// </summary>
        public IEnumerable<TransOp> ExpandedOps(int iMaxOpsInComp) {
            if (iMaxOpsInComp < 1) {
                throw new Exception("Cannot request fewer than 1 operation in a composition.");
            }

            // Number of real (non-noop) operations in this derivation.
            int iNumRealOp = m_ops.Count;
            while (m_ops[iNumRealOp - 1].IsNoOp()) { --iNumRealOp; }

            for (int l = 0; l < iNumRealOp; ++l) {
                // Offset from which to start the composition.
                for (int k = l; k < Math.Min(l + iMaxOpsInComp, iNumRealOp); ++k) {
                    // The size of the composition.
                    if (l == k) {
                        // No composition; just yield next op.
                        yield return m_ops[l];
                    }
                    else {
                        // Create a compound src/tgt from the ops in this subderivation
                        Phrase compoundTgt = new Phrase();
                        // A composition spans ops l..k, so it includes any no-op lying between
                        // them, and it keeps the first op's context.
                        for (int ll = l; ll <= k; ++ll) {
                            compoundTgt.AddRange(m_ops[ll].TargetPhrase);
                        }

                        // Use the left context of the first op and source of the first op
                        // and the right context and source of the last op to define the op around the
                        // composition.
                        yield return new TransOp(m_ops[l].Left,
                            m_ops[k].Right,
                            m_ops[l].SourceSent,
                            compoundTgt,
                            m_ops[l].Context);
                    }
                }
            }
        }

        #region IComparable<Derivation> Members

        /// <summary>
        /// Negated so that sorting puts higher-scoring derivations first.
        /// </summary>
        public int CompareTo(Derivation other) {
            return -1 * Score().CompareTo(other.Score());
        }

        #endregion

        #region IEquatable<Derivation> Members

        /// <summary>
        /// Equal only when both have the same op count and each op is Equals to the op at the same
        /// position.
        /// </summary>
        public bool Equals(Derivation other) {
            if (m_ops.Count != other.m_ops.Count)
                return false;
            for (int i = 0; i < m_ops.Count; ++i) {
                if (!m_ops[i].Equals(other.m_ops[i]))
                    return false;
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Flattens the ops of every derivation, in list order and then op order.
        /// </summary>
        public static IEnumerable<TransOp> MTU_Stream(IList<Derivation> lDerivs) {
            foreach (Derivation d in lDerivs) {
                foreach (TransOp o in d.Ops()) {
                    yield return o;
                }
            }
        }
        /// <summary>
        /// Same as MTU_Stream, but yields each derivation's ExpandedOps under the given composition
        /// limit.
        /// </summary>
        public static IEnumerable<TransOp> ExpandedTU_Stream(IList<Derivation> lDerivs, int iMaxNumOpsInComp) {
            foreach (Derivation d in lDerivs) {
                foreach (TransOp o in d.ExpandedOps(iMaxNumOpsInComp)) {
                    yield return o;
                }
            }
        }
    }
}
