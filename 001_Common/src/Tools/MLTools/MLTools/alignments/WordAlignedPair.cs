using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.MT.WordAlignment
{
    /// <summary>
    /// This class represents a sentence pair with word-level alignments.
    /// </summary>
    [Serializable]
    public class WordAlignedPair
    {

        private int m_iFilePos;
        private string m_strId;
        private string m_strSource;
        private string m_strTarget;
        private string[] m_rgstrSource;
        private System.Collections.Generic.List<string> m_rgstrTarget;
        private System.Collections.Generic.List<WordAlignedPair.Association> m_rgassoc;

        /// <summary>
        /// The part of speech tags for each of the target words
        /// </summary>
        public string[] Pos;

        private System.Collections.Generic.List<Microsoft.MT.Common.Tokenization.FactoidType> m_sourceFactoidtype;

        private System.Collections.Generic.List<Microsoft.MT.Common.Tokenization.FactoidType> m_targetFactoidtype;

        private int m_nSentNum;
        private double m_dScore;
        private double m_dScoreForward;
        private double m_dScoreBackward;

        private bool m_fComputedIdentical;

        private double m_dPercentIdentical;

        /// <summary>
        /// Alignment evaluation
        /// </summary>
        /// <param name="waGold">Gold alignment</param>
        /// <param name="e">Evaluation object to accumulate</param>
        /// <remarks>
        /// Accumulates the counts for the alignment error rate between waGold and this
        /// alignment, using sure (S) and probable (P) alignments as defined in
        /// F. J. Och and H. Ney, "Improved Statistical Alignment Models", ACL 2000.
        ///
        /// When multiple sentence pairs are evaluated, the counts of the individual
        /// pairs are summed up in the same evaluation object.
        /// </remarks>
        public void EvaluateAlignment(WordAlignedPair waGold, Eval e)
        {
            System.Collections.Generic.List<Association> gold = new System.Collections.Generic.List<Association>();
            foreach (Association asn in waGold.BidiNonNullAssociations)
            {
                gold.Add(asn);
                if (asn.Probable)
                {
                    e.GoldPossible++;
                }
                else
                {
                    e.GoldSure++;
                }
            }
            gold.Sort();

            System.Collections.Generic.List<Association> cand = new System.Collections.Generic.List<Association>();
            foreach (Association asn in this.BidiNonNullAssociations)
            {
                cand.Add(asn);
                e.CandidateTotal++;
            }
            cand.Sort();

            int candidatePtr = 0;
            int goldPtr = 0;
            while (goldPtr < gold.Count && candidatePtr < cand.Count)
            {
                int iCmp = gold[goldPtr].CompareTo(cand[candidatePtr]);
                if (iCmp < 0)
                {
                    goldPtr++;
                }
                else if (iCmp > 0)
                {
                    candidatePtr++;
                }
                else
                {
                    if (gold[goldPtr].Probable)
                    {
                        e.CorrectPossible++;
                    }
                    else
                    {
                        e.CorrectSure++;
                    }
                    goldPtr++;
                    candidatePtr++;
                }
            }
        }


        /// <summary>
        /// Reads one alignment from a stream.
        /// </summary>
        /// <param name="sr">Stream from which to read the alignment</param>
        /// <returns>The read alignment</returns>
        public static WordAlignedPair ReadAlignment(System.IO.TextReader sr)
        {
            return ReadAlignment(sr, null);
        }

        public static WordAlignedPair ReadAlignment(System.IO.TextReader sr, System.Collections.Generic.Dictionary<string, Microsoft.MT.Common.Tokenization.FactoidType> factDict)
        {
            string srcLine = sr.ReadLine();
            if (srcLine == null)
            {
                return null;
            }

            string tgtLine = sr.ReadLine();
            if (tgtLine == null)
            {
                return null;
            }

            string alignLine = sr.ReadLine();
            if (alignLine == null)
            {
                return null;
            }

            return new WordAlignedPair(srcLine, tgtLine, alignLine, factDict);
        }

        public static System.Text.RegularExpressions.Regex s_A0Tag = new System.Text.RegularExpressions.Regex("</?[a-zA-Z][0-9]+/?>", System.Text.RegularExpressions.RegexOptions.Compiled);

        #region Evaluation
        /// <summary>
        /// Evaluation class used to accumulate the sufficient statistics for alignment evaluation
        /// </summary>
        public class Eval
        {
            /// <summary>
            /// Computes the recall of a model relative to a gold-standard.
            /// </summary>
            /// <returns>The computed recall</returns>
            public double Recall()
            {
                return (double)CorrectSure / (double)GoldSure;
            }

            /// <summary>
            /// Computes the precision of a model relative to a gold-standard.
            /// </summary>
            /// <returns>The computed precision</returns>
            public double Precision()
            {
                return (double)(CorrectSure + CorrectPossible) / (double)CandidateTotal;
            }

            /// <summary>
            /// Computes the Alignment Error Rate (AER) between the candidate 
            /// set and a gold set.
            /// </summary>
            /// <returns>The computed Alignment Error Rate (AER)</returns>
            public double AER()
            {
                return 1 - (2 * CorrectSure + CorrectPossible + 0d) / (GoldSure + CandidateTotal);
            }


            public override string ToString()
            {
                return string.Format("AER={0:0.00} P={1:0.00} R={2:0.00}", AER() * 100, Precision() * 100, Recall() * 100);
            }

            public int CandidateTotal;
            public int GoldSure;
            public int GoldPossible;
            public int CorrectPossible;
            public int CorrectSure;

            /// <summary>
            /// Add up each instance of the counts
            /// </summary>
            /// <param name="e1">First set of counts</param>
            /// <param name="e2">Second set of counts</param>
            /// <returns>The summed counts</returns>
            public static Eval operator +(Eval e1, Eval e2)
            {
                return new Eval
                {
                    CandidateTotal = e1.CandidateTotal + e2.CandidateTotal,
                    GoldSure = e1.GoldSure + e2.GoldSure,
                    GoldPossible = e1.GoldPossible + e2.GoldPossible,
                    CorrectPossible = e1.CorrectPossible + e2.CorrectPossible,
                    CorrectSure = e1.CorrectSure + e2.CorrectSure
                };
            }
        }
        #endregion


        #region Association

        /// <summary>
        /// Types of associations recognized
        /// </summary>
        public enum AssociationType
        {
            /// <summary>
            /// Association between a source token and a target token from a bidirectional alignment
            /// </summary>
            Bidi = 0,
            /// <summary>
            /// Association between a source token and a target token in the forward direction only
            /// </summary>
            Forward = 1,
            /// <summary>
            /// Association between a source token and a target token in the backwards direction only
            /// </summary>
            Backward = 2
        }

        /// <summary>
        /// Point (link) types under the name DiscPhraseExtractor and DryadWordPair use: a point is a Bidi link
        /// </summary>
        public static class PointType
        {
            public const AssociationType point = AssociationType.Bidi;
        }


        /// <summary>
        /// This inner class represents a single word association
        /// </summary>
        [Serializable]
        public class Association : System.IComparable<Association>, System.IComparable
        {
            /// <summary>
            /// Association types under the names the phrase extractors use: Align is a Bidi link
            /// </summary>
            public static class AscType
            {
                public const AssociationType Align = AssociationType.Bidi;
            }

            private int m_iStorage;
            /// <summary>
            /// Position in the source sentence
            /// </summary>
            private short m_iSource;
            /// <summary>
            ///Position in the target sentence
            /// </summary>
            private short m_iTarget;

            /// <summary>
            /// Constructor
            /// </summary>
            public Association()
            {
            }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="t">Association Type</param>
            /// <param name="src">Source token index</param>
            /// <param name="tgt">Target token index</param>
            public Association(AssociationType t, int src, int tgt)
            {
                Source = src;
                Target = tgt;
                Type = t;
            }


            /// <summary>
            /// Flips the direction of the alignment, i.e. the Source becomes the Target, and vice versa. 
            /// The association type is kept, the probable flag is not copied.
            /// </summary>
            /// <returns>The flipped alignment</returns>
            public WordAlignedPair.Association Flip()
            {
                return new Association(Type, Target, Source);
            }

            /// <summary>
            /// Makes a copy of this association, maintaining its type, source and target.
            /// </summary>
            /// <returns>The copy of this alignment</returns>
            public WordAlignedPair.Association Copy()
            {
                return new Association(Type, Source, Target);
            }

            /// <summary>
            /// Index of the source token within the alignment. Source tokens  
            /// correspond to the rows of the alignment matrix for a particular sentence
            /// </summary>
            public int Source
            {
                get { return m_iSource; }
                set { m_iSource = (short)value; }
            }

            /// <summary>
            /// Index of the target token within the alignment. Target tokens  
            /// correspond to the columns of the alignment matrix for a particular sentence
            /// </summary>
            public int Target
            {
                get { return m_iTarget; }
                set { m_iTarget = (short)value; }
            }

            /// <summary>
            /// The type of an association. 
            /// Refer to the WordAlignedPair.AssociationType enumeration for detailed description
            /// </summary>
            public WordAlignedPair.AssociationType Type
            {
                get { return (AssociationType)(m_iStorage >> 2); }
                set { m_iStorage = (m_iStorage & 0x3) | (((int)value) << 2); }
            }

            /// <summary>
            /// A flag used to indicate whether the source and target token are idenitcal
            /// </summary>
            public bool Identical
            {
                get { return (m_iStorage & 0x2) != 0; }
                set { if (value) m_iStorage |= 0x2; else m_iStorage &= ~0x2; }
            }

            /// <summary>
            /// A flag used to indicate whether the alignment is probable rather than sure.
            /// </summary>
            public bool Probable
            {
                get { return (m_iStorage & 0x1) != 0; }
                set { if (value) m_iStorage |= 0x1; else m_iStorage &= ~0x1; }
            }

            public override bool Equals(object obj)
            {
                Association o = obj as Association;
                if (o == null) return false;
                return Source == o.Source && Target == o.Target && Type == o.Type;
            }

            public override int GetHashCode()
            {
                return ((Type.GetHashCode() * 37) + Source) * 37 + Target;
            }

            #region IComparable<Association> Members

            public int CompareTo(WordAlignedPair.Association other)
            {
                int s = Math.Sign(Source - other.Source);
                if (s != 0)
                    return s;
                return Math.Sign(Target - other.Target);
            }

            #endregion

            #region IComparable Members

            public int CompareTo(object obj)
            {
                if (!(obj is Association)) return 1;
                return CompareTo((Association)obj);

            }

            #endregion
        }

        #endregion


        #region Matrix
        /// <summary>
        /// This inner class represents the alignment matrix over the entire sentence
        /// </summary>
        public class Matrix
        {
            /// <summary>
            /// An array indicating the token-token alignments
            /// </summary>
            protected bool[,] rgbAligned;
            /// <summary>
            /// An array indicating whether the token from the source sentence is aligned to some token in the target sentence.
            /// </summary>
            protected bool[] rgbSourceAligned;
            /// <summary>
            /// An array indicating whether the token from the target sentence is aligned to some token in the source sentence.
            /// </summary>
            protected bool[] rgbTargetAligned;


            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="iSrc">Number of source tokens (aka sentence length) in the alignment</param>
            /// <param name="iTgt">Number of target tokens (aka sentence length) in the alignment</param>
            public Matrix(int iSrc, int iTgt)
            {
                rgbAligned = new bool[iSrc, iTgt];
                rgbSourceAligned = new bool[iSrc];
                rgbTargetAligned = new bool[iTgt];
            }


            /// <summary>
            /// Sets the alignment between a source token and a target token
            /// </summary>
            /// <param name="iSrc">Index of a source token</param>
            /// <param name="iTgt">Index of a target token</param>
            /// <remarks>
            /// This method marks both <paramref name="iSrc"/> and <paramref name="iTgt"/> as aligned. 
            /// Alignments are never removed once set.
            /// </remarks>
            public void Align(int iSrc, int iTgt)
            {
                rgbSourceAligned[iSrc] = true;
                rgbTargetAligned[iTgt] = true;
                rgbAligned[iSrc, iTgt] = true;
            }

            /// <summary>
            /// Determines whether a particular source token is aligned to
            /// a given target token.
            /// </summary>
            /// <param name="iSrc">Index of the source token</param>
            /// <param name="iTgt">Index of the target token</param>
            /// <returns>Whether the source token is aligned to the target token</returns>
            public bool this[int iSrc, int iTgt]
            {
                get { return rgbAligned[iSrc, iTgt]; }
            }

            public bool SourceAligned(int iSrc)
            { return rgbSourceAligned[iSrc]; }

            public bool TargetAligned(int iTgt)
            { return rgbTargetAligned[iTgt]; }

            public bool HasSourceNeighbor(int iSrc, int iTgt)
            {
                if (iTgt < 0 || iTgt >= rgbTargetAligned.Length) return false;
                if (iSrc > 0 && iSrc < rgbSourceAligned.Length && this[iSrc - 1, iTgt]) return true;
                return (iSrc >= 0 && iSrc < rgbSourceAligned.Length - 1 && this[iSrc + 1, iTgt]);
            }

            public bool HasTargetNeighbor(int iSrc, int iTgt)
            {
                if (iSrc < 0 || iSrc >= rgbSourceAligned.Length) return false;
                if (iTgt > 0 && iTgt < rgbTargetAligned.Length && this[iSrc, iTgt - 1]) return true;
                return (iTgt >= 0 && iTgt < rgbTargetAligned.Length - 1 && this[iSrc, iTgt + 1]);
            }

            public bool CreatesLShapedOrJumps(int iSrc, int iTgt)
            {
                bool bSource = HasSourceNeighbor(iSrc, iTgt);
                bool bTarget = HasTargetNeighbor(iSrc, iTgt);
                if (!bSource && !bTarget) return true;
                if (bSource && bTarget) return true;

                if (bTarget)
                {
                    if (iTgt > 0 && this[iSrc, iTgt - 1] && HasSourceNeighbor(iSrc, iTgt - 1))
                        return true;
                    if (iTgt < rgbTargetAligned.Length - 1 && this[iSrc, iTgt + 1] && HasSourceNeighbor(iSrc, iTgt + 1))
                        return true;
                }

                if (!bSource) return false;

                if (iSrc > 0 && this[iSrc - 1, iTgt] && HasTargetNeighbor(iSrc - 1, iTgt))
                    return true;

                if (iSrc < rgbSourceAligned.Length - 1 && this[iSrc + 1, iTgt] && HasTargetNeighbor(iSrc + 1, iTgt))
                    return true;

                return false;
            }

            public int SourceBound
            {
                get { return rgbSourceAligned.Length; }
            }

            public int TargetBound
            {
                get { return rgbTargetAligned.Length; }
            }
        }

        #endregion


        #region Reading/Writing from TSV

        /// <summary>
        /// Factory method which reads a list of alignments from a specified file
        /// </summary>
        /// <param name="sFilename">Path to a .tsa file</param>
        /// <returns>An enumeration of word alignments</returns>
        public static System.Collections.Generic.IEnumerable<Common.MT.WordAlignment.WordAlignedPair> Alignments(string sFilename)
        {
            return Alignments(sFilename, null, null);
        }

        public static System.Collections.Generic.IEnumerable<Common.MT.WordAlignment.WordAlignedPair> Alignments(string sFilename, string synFile, System.Collections.Generic.Dictionary<string, Microsoft.MT.Common.Tokenization.FactoidType> factDict)
        {
            return Alignments(sFilename, synFile, factDict, System.Text.Encoding.UTF8);
        }

        public static System.Collections.Generic.IEnumerable<Common.MT.WordAlignment.WordAlignedPair> Alignments(string sFilename, string synFile, System.Collections.Generic.Dictionary<string, Microsoft.MT.Common.Tokenization.FactoidType> factDict, System.Text.Encoding e)
        {
            System.Console.WriteLine("Reading bidi {0}", sFilename);
            using (System.IO.StreamReader sr = Common.IO.GZHelper.OpenReaderMaybeGZ(sFilename, e))
            {
                using (System.IO.StreamReader syn = (string.IsNullOrEmpty(synFile)) ? null : Common.IO.GZHelper.OpenReaderMaybeGZ(synFile, System.Text.Encoding.Unicode))
                {
                    for (WordAlignedPair wa; (wa = ReadAlignment(sr, factDict)) != null; )
                    {
                        if (syn != null)
                        {
                            string line = syn.ReadLine();
                            if (line == null)
                            {
                                throw new System.Exception(string.Format("{0} pre-EOF", synFile));
                            }

                            if (!wa.IsNoisySentencePair)
                            {
                                wa.Pos = Common.Text.WhitespaceTokenize.TokenizeToArray(line);
                                if (wa.Pos.Length != wa.Targets.Count)
                                {
                                    System.Console.WriteLine("inconsistent #target words and pos tags");
                                    wa.Pos = new string[wa.Targets.Count];
                                    for (int i = 0; i < wa.Pos.Length; i++)
                                    {
                                        wa.Pos[i] = "POS";
                                    }
                                }
                                yield return wa;
                            }
                        }
                        else
                        {
                            yield return wa;
                        }
                    }
                }
            }
        }

        public static System.Collections.Generic.IEnumerable<WordAlignedPair> ForceUnion(System.Collections.Generic.IEnumerable<WordAlignedPair> wpa)
        {
            foreach (WordAlignedPair wa in wpa)
            {
                wa.ForceUnion();
                yield return wa;
            }
        }

        public static WordAlignedPair FromEuroparlFormat(string sSourceLine, string sTargetLine, string sAlignLine)
        {
            WordAlignedPair wa = new WordAlignedPair(Common.Text.WhitespaceTokenize.TokenizeToArray(sSourceLine), Common.Text.WhitespaceTokenize.TokenizeToArray(sTargetLine));
            foreach (string s in Common.Text.WhitespaceTokenize.Tokens(sAlignLine))
            {
                string[] rgsAlign = s.Split(new char[] { '-' });
                wa.AddAssoc(new Association(AssociationType.Bidi, int.Parse(rgsAlign[0]), int.Parse(rgsAlign[1])));
            }
            return wa;
        }

        public static System.Collections.Generic.IEnumerable<Common.MT.WordAlignment.WordAlignedPair> AlignmentsFromEuroparlFormat(string sSourceFile, string sTargetFile, string sAlignFile)
        {
            using (System.IO.StreamReader srSrc = new System.IO.StreamReader(sSourceFile))
            {
                using (System.IO.StreamReader srTgt = new System.IO.StreamReader(sTargetFile))
                {
                    using (System.IO.StreamReader srAln = new System.IO.StreamReader(sAlignFile))
                    {
                        for (string sSrc, sTgt; (sSrc = srSrc.ReadLine()) != null && (sTgt = srTgt.ReadLine()) != null; )
                        {
                            string sAln = srAln.ReadLine();
                            if (sAln == null)
                            {
                                break;
                            }
                            yield return FromEuroparlFormat(sSrc, sTgt, sAln);
                        }
                    }
                }
            }
        }

        public static System.Collections.Generic.List<WordAlignedPair> LoadEvalAlignments(string sSourceFile, string sTargetFile, string sAlignFile, System.Text.Encoding e)
        {
            System.Collections.Generic.List<Association> asnCache = new System.Collections.Generic.List<Association>();
            System.Collections.Generic.List<WordAlignedPair> rgwa = new System.Collections.Generic.List<WordAlignedPair>();
            using (System.IO.StreamReader srSrc = new System.IO.StreamReader(sSourceFile, e))
            {
                using (System.IO.StreamReader srTgt = new System.IO.StreamReader(sTargetFile, e))
                {
                    foreach (string s in Common.IO.FileEnum.GetLines(sAlignFile))
                    {
                        if (s.Trim().Length == 0)
                        {
                            WordAlignedPair wa = new WordAlignedPair(srSrc.ReadLine(), srTgt.ReadLine());
                            foreach (Association asn in asnCache)
                            {
                                wa.AddAssoc(asn);
                            }
                            rgwa.Add(wa);
                            asnCache.Clear();
                        }
                        else
                        {
                            string[] rgsAsn = s.Split(' ');
                            Association asn = new Association(AssociationType.Bidi, int.Parse(rgsAsn[0]) - 1, int.Parse(rgsAsn[1]) - 1);
                            asn.Probable = (rgsAsn[2] == "P");
                            asnCache.Add(asn);
                        }
                    }
                    if (asnCache.Count > 0)
                    {
                        WordAlignedPair waLast = new WordAlignedPair(srSrc.ReadLine(), srTgt.ReadLine());
                        asnCache.ForEach(waLast.AddAssoc);
                        rgwa.Add(waLast);
                    }
                }
            }
            return rgwa;
        }
        #endregion


        #region Constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="rgsSrc">Array of tokens of the source sentences</param>
        /// <param name="rgsTgt">Array of tokens of the target sentences</param>
        /// <remarks>
        /// This constructor creates a list of tokens in the source and target 
        /// sentences, as well as the source and target sentences of the alignment. 
        /// </remarks>
        public WordAlignedPair(string[] rgsSrc, string[] rgsTgt)
        {
            m_strId = "# no comment";
            m_strSource = Common.Text.WhitespaceTokenize.Join(rgsSrc, " ");
            m_strTarget = Common.Text.WhitespaceTokenize.Join(rgsTgt, " ");
            m_rgstrSource = (string[])rgsSrc.Clone();
            m_rgstrTarget = new System.Collections.Generic.List<string>(rgsTgt);
            m_rgassoc = new System.Collections.Generic.List<WordAlignedPair.Association>();
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="source">The source sentence</param>
        /// <param name="target">The target sentence</param>
        /// <remarks>
        /// This constructor creates a list of tokens in the source and target 
        /// sentences. It makes an assumption that the sentence is whitespace-tokenized.
        /// </remarks>
        public WordAlignedPair(string source, string target)
        {
            m_strId = "# no comment";
            m_strSource = source;
            m_strTarget = target;
            m_rgstrSource = source.Trim().Split(' ');
            m_rgstrTarget = new System.Collections.Generic.List<string>();
            m_rgstrTarget.AddRange(target.Trim().Split(' '));
            m_rgassoc = new System.Collections.Generic.List<WordAlignedPair.Association>();
        }

        
        private void UpdateComment()
        {
            m_strId = string.Format("# Sentence pair ({0}) source length {1} target length {2}  alignment score : {3},{4},{5} AlignmentQuality={6}",
                m_nSentNum, SourceTokens, TargetTokens, m_dScore, m_dScoreForward, m_dScoreBackward, (int)m_alignmentQuality);
        }

        
        public WordAlignedPair(WordAlignedPair fore, WordAlignedPair back)
        {
            if (fore.m_nSentNum != back.m_nSentNum)
            {
                throw new System.Exception(string.Format("Mismatched sentence numbers: {0} != {1}", fore.m_nSentNum, back.m_nSentNum));
            }
            m_nSentNum = fore.m_nSentNum;
            m_strSource = fore.SourceSentence;
            m_strTarget = back.SourceSentence;
            m_rgstrSource = m_strSource.Trim().Split(' ');
            m_rgstrTarget = new System.Collections.Generic.List<string>();
            m_rgstrTarget.AddRange(m_strTarget.Trim().Split(' '));
            m_rgassoc = new System.Collections.Generic.List<WordAlignedPair.Association>();
            m_dScoreForward = fore.m_dScore;
            m_dScoreBackward = back.m_dScore;
            foreach (Association asn in fore.BidiNonNullAssociations)
            {
                this.AddAssoc(new Association(AssociationType.Forward, asn.Source, asn.Target));
            }
            foreach (Association asn in back.BidiNonNullAssociations)
            {
                this.AddAssoc(new Association(AssociationType.Backward, asn.Target, asn.Source));
            }
            UpdateComment();
        }

        
        public WordAlignedPair(string id, string source, string target)
            : this(id, source, target, null)
        {
        }

        public WordAlignedPair(string id, string source, string target, System.Collections.Generic.Dictionary<string, Microsoft.MT.Common.Tokenization.FactoidType> FactoidDict)
        {
            m_strId = id;

            #region Get the sentence number and alignment score from the ID line.
            string strSentStart = "Sentence pair (";
            int iSentNumLoc = m_strId.IndexOf(strSentStart);
            if (iSentNumLoc != (-1))
            {
                iSentNumLoc += strSentStart.Length;
                int iSentNumEnd = m_strId.IndexOf(')', iSentNumLoc);
                string sNum;
                if (iSentNumEnd == (-1))
                {
                    sNum = m_strId.Substring(iSentNumLoc);
                }
                else
                {
                    sNum = m_strId.Substring(iSentNumLoc, iSentNumEnd - iSentNumLoc);
                }
                m_nSentNum = int.Parse(sNum, System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                m_nSentNum = 0;
            }

            string strScoreStart = "alignment score : ";
            int iScoreLoc = m_strId.IndexOf(strScoreStart);
            if (iScoreLoc != -1)
            {
                iScoreLoc += strScoreStart.Length;
                int iScoreEnd = m_strId.IndexOf(' ', iScoreLoc);
                string sScore;
                if (iScoreEnd == -1)
                {
                    sScore = m_strId.Substring(iScoreLoc);
                }
                else
                {
                    sScore = m_strId.Substring(iScoreLoc, iScoreEnd - iScoreLoc);
                }
                string[] rgsScores = sScore.Split(',');
                m_dScore = double.Parse(rgsScores[0], System.Globalization.CultureInfo.InvariantCulture);
                if (rgsScores.Length > 1)
                {
                    m_dScoreForward = double.Parse(rgsScores[1], System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    m_dScoreForward = 0;
                }
                if (rgsScores.Length > 2)
                {
                    m_dScoreBackward = double.Parse(rgsScores[2], System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    m_dScoreBackward = 0;
                }
            }
            else
            {
                m_dScore = 0;
            }

            string strQualityStart = "AlignmentQuality=";
            int iQualityLoc = m_strId.IndexOf(strQualityStart);
            if (iQualityLoc == -1)
            {
                m_alignmentQuality = AlignmentQuality.NoSharedContent;
            }
            else
            {
                m_alignmentQuality = (AlignmentQuality)int.Parse(m_strId.Substring(iQualityLoc + strQualityStart.Length, 1));
            }
            #endregion

            m_strSource = source;
            m_rgstrSource = Common.Text.WhitespaceTokenize.TokenizeToArray(source);
            string[] rgsTgt = Common.Text.WhitespaceTokenize.TokenizeToArray(target);

            m_sourceFactoidtype = new System.Collections.Generic.List<Microsoft.MT.Common.Tokenization.FactoidType>();
            m_targetFactoidtype = new System.Collections.Generic.List<Microsoft.MT.Common.Tokenization.FactoidType>();
            for (int i = 0; i < m_rgstrSource.Length; i++)
            {
                Microsoft.MT.Common.Tokenization.FactoidType fact = LookupFactoidType(m_rgstrSource[i], FactoidDict);
                m_sourceFactoidtype.Add(fact);
            }

            m_rgstrTarget = new System.Collections.Generic.List<string>();
            m_rgassoc = new System.Collections.Generic.List<WordAlignedPair.Association>();

            for (int j = 0; j < rgsTgt.Length; j++)
            {
                //Start reading the alignment. First one is always the NULL initial alignment. The rest are the actual ones.
                //Add the target word first
                int iTargetPos = -1;
                if (j != 0)
                {
                    iTargetPos = m_rgstrTarget.Count;
                    string t = rgsTgt[j];
                    m_rgstrTarget.Add(t);
                    Microsoft.MT.Common.Tokenization.FactoidType fact = LookupFactoidType(t, FactoidDict);
                    m_targetFactoidtype.Add(fact);
                }
                j++;
                j++;
                AssociationType currentAssocType = AssociationType.Bidi;
                //Now read the aligned source positions
                while (rgsTgt[j] != "})")
                {
                    if (rgsTgt[j] == "/")
                    {
                        if (currentAssocType == AssociationType.Bidi)
                        {
                            currentAssocType = AssociationType.Forward;
                        }
                        else
                        {
                            if (currentAssocType == AssociationType.Forward)
                            {
                                currentAssocType = AssociationType.Backward;
                            }
                        }
                        j++;
                        continue;
                    }
                    Association asn = new Association();
                    if (rgsTgt[j][0] == 'p')
                    {
                        asn.Probable = true;
                        rgsTgt[j] = rgsTgt[j].Substring(1);
                    }
                    else
                    {
                        asn.Probable = false;
                    }
                    asn.Source = int.Parse(rgsTgt[j]) - 1;
                    asn.Target = iTargetPos;
                    asn.Type = currentAssocType;
                    m_rgassoc.Add(asn);
                    j++;
                }
                //Done reading an aligned pair. Now go on to the next target word.
            }
            m_strTarget = null;
        }

        public void SetAlignmentScores(string id)
        {
            string strScoreStart = "alignment score : ";
            int iScoreLoc = id.IndexOf(strScoreStart);
            if (iScoreLoc != -1)
            {
                iScoreLoc += strScoreStart.Length;
                int iScoreEnd = id.IndexOf(' ', iScoreLoc);
                string sScore;
                if (iScoreEnd == -1)
                {
                    sScore = id.Substring(iScoreLoc);
                }
                else
                {
                    sScore = id.Substring(iScoreLoc, iScoreEnd - iScoreLoc);
                }
                string[] rgsScores = sScore.Split(',');
                m_dScore = double.Parse(rgsScores[0], System.Globalization.CultureInfo.InvariantCulture);
                if (rgsScores.Length > 1)
                {
                    m_dScoreForward = double.Parse(rgsScores[1], System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    m_dScoreForward = 0;
                }
                if (rgsScores.Length > 2)
                {
                    m_dScoreBackward = double.Parse(rgsScores[2], System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    m_dScoreBackward = 0;
                }
            }
            else
            {
                m_dScore = 0;
            }

            string strQualityStart = "AlignmentQuality=";
            int iQualityLoc = id.IndexOf(strQualityStart);
            if (iQualityLoc == -1)
            {
                m_alignmentQuality = AlignmentQuality.NoSharedContent;
            }
            else
            {
                m_alignmentQuality = (AlignmentQuality)int.Parse(id.Substring(iQualityLoc + strQualityStart.Length, 1));
            }
        }

        public static Microsoft.MT.Common.Tokenization.FactoidType LookupFactoidType(string w, System.Collections.Generic.Dictionary<string, Microsoft.MT.Common.Tokenization.FactoidType> FactoidNames)
        {
            if (FactoidNames != null)
            {
                Microsoft.MT.Common.Tokenization.FactoidType fact;
                if (FactoidNames.TryGetValue(w, out fact))
                    return fact;
                return Microsoft.MT.Common.Tokenization.FactoidType.none;
            }
            if (s_A0Tag.IsMatch(w))
                return Microsoft.MT.Common.Tokenization.FactoidType.xmltag;
            return Microsoft.MT.Common.Tokenization.FactoidType.none;
        }

        #endregion

        #region Write Section

        /// <summary>
        /// Writes the alignment to a stream.
        /// </summary>
        /// <param name="sw">Stream to write the alignment to</param>
        /// <param name="fOnlyBidi">Flag indicating whether only bi-directional cells should be written</param>
        public void WriteAlignment(System.IO.TextWriter sw, bool fOnlyBidi)
        {
            string strScoreStart = "alignment score : ";
            int iScoreLoc = m_strId.IndexOf(strScoreStart);
            if (iScoreLoc != (-1))
            {
                sw.Write(m_strId.Substring(0, iScoreLoc));
                sw.Write(" alignment score : {0},{1},{2}", m_dScore, m_dScoreForward, m_dScoreBackward);
                sw.WriteLine(" AlignmentQuality={0}", ((int)m_alignmentQuality));
            }
            else
            {
                sw.WriteLine(m_strId);
            }
            for (int i = 0; i < SourceTokens; i++)
            {
                sw.Write(this.Source(i));
                sw.Write(" ");
            }
            sw.WriteLine("");
            for (int j = -1; j < TargetTokens; j++)
            {
                if (j >= 0)
                {
                    sw.Write(this.Target(j));
                }
                else
                {
                    sw.Write("NULL");
                }
                sw.Write(" ({ ");
                foreach (Association asn in m_rgassoc)
                {
                    if (asn.Type == AssociationType.Bidi && asn.Target == j)
                    {
                        if (asn.Probable)
                        {
                            sw.Write('p');
                        }
                        sw.Write(asn.Source + 1);
                        sw.Write(" ");
                    }
                }
                if (!fOnlyBidi)
                {
                    sw.Write("/ ");
                    foreach (Association asn in m_rgassoc)
                    {
                        if (asn.Type == AssociationType.Forward && asn.Target == j)
                        {
                            if (asn.Probable)
                            {
                                sw.Write('p');
                            }
                            sw.Write(asn.Source + 1);
                            sw.Write(" ");
                        }
                    }
                    sw.Write("/ ");
                    foreach (Association asn in m_rgassoc)
                    {
                        if (asn.Type == AssociationType.Backward && asn.Target == j)
                        {
                            if (asn.Probable)
                            {
                                sw.Write('p');
                            }
                            sw.Write(asn.Source + 1);
                            sw.Write(" ");
                        }
                    }
                }
                sw.Write("}) ");
            }
            sw.WriteLine("");
        }

        /// <summary>
        /// Writes the alignment to a stream.
        /// </summary>
        /// <param name="sw">Stream to write the alignment to</param>
        /// <remarks>
        /// This method is equivalent to calling <code>WriteAlignment(sw, false)</code>
        /// </remarks>
        public void WriteAlignment(System.IO.TextWriter sw)
        {
            WriteAlignment(sw, false);
        }
        #endregion

        #region Alignment Import Tools
        private int FindMatchingToken(int iPos, string str, bool fSrc)
        {
            const int iDiff = 3;
            int iSearchMax = (fSrc ? this.SourceTokens : this.TargetTokens);
            //Do nearest-neighbor search
            for (int i = 0; ; i++)
            {
                if (iPos + i < iSearchMax && (fSrc ? this.Source(iPos + i) : this.Target(iPos + i)) == str)
                    return iPos + i;
                if (i > iDiff && iPos - (i - iDiff) >= 0 && iPos - (i - iDiff) < iSearchMax && (fSrc ? this.Source(iPos - (i - iDiff)) : this.Target(iPos - (i - iDiff))) == str)
                    return iPos - (i - iDiff);

                if (iPos + i >= iSearchMax && iPos - (i - iDiff) < 0)
                    break;
            }
            return -1;
        }

        private int FindFuzzyMatchingToken(int iPos, string str1, string str2, bool fSrc)
        {
            int match;
            if ((match = FindMatchingToken(iPos, str1, fSrc)) >= 0)
                return match;
            str1 = System.Text.RegularExpressions.Regex.Replace(str1, @"(\w+)[.,;:?!']*", "$1");
            if ((match = FindMatchingToken(iPos, str1, fSrc)) >= 0)
                return match;
            if (str1 == "del")
            {
                if (str2 == "the")
                    return FindMatchingToken(iPos, "el", fSrc);
                return FindMatchingToken(iPos, "de", fSrc);
            }
            if (str1 == "al")
            {
                if (str2 == "the")
                    return FindMatchingToken(iPos, "el", fSrc);
                return FindMatchingToken(iPos, "a", fSrc);
            }
            return match;
        }

        public bool ImportAlignment(WordAlignedPair aFrom, System.IO.TextWriter sw)
        {
            if (m_rgassoc.Count > 0)
            {
                sw.WriteLine("Cannot import {0}, since associations already exist", this.ID);
                return false;
            }
            if (aFrom.Associations.Count > 0)
            {
                sw.WriteLine("Importing {0}...", this.ID);
            }

            int iSrcPos = 0;
            int iTgtPos = 0;
            foreach (Association asn in aFrom.Associations)
            {
                iSrcPos = asn.Source;
                iTgtPos = asn.Target;
                if (asn.Source == -1 || asn.Target == -1)
                    continue;
                string strSrc = aFrom.Source(asn.Source);
                string strTgt = aFrom.Target(asn.Target);
                int iNewSrcNdx = this.FindFuzzyMatchingToken(iSrcPos, strSrc, strTgt, true);
                int iNewTgtNdx = this.FindFuzzyMatchingToken(iTgtPos, strTgt, strSrc, false);
                if (iNewSrcNdx < 0)
                {
                    sw.WriteLine("    Failed importing {0} to {1}. Src Token not found", strSrc, strTgt);
                    continue;
                }
                if (iNewTgtNdx < 0)
                {
                    sw.WriteLine("    Failed importing {0} to {1}. Tgt Token not found", strSrc, strTgt);
                    continue;
                }
                Association asnNew = new Association();
                asnNew.Source = iNewSrcNdx;
                asnNew.Target = iNewTgtNdx;
                asnNew.Probable = asn.Probable;
                asnNew.Type = AssociationType.Bidi;
                m_rgassoc.Add(asnNew);
                sw.WriteLine("    Imported {0} ({1}, {2}) to {3} ({4},{5}) {6}", strSrc, iSrcPos, iNewSrcNdx, strTgt, iTgtPos, iNewTgtNdx, asnNew.Probable ? "probable" : "");
            }
            return true;
        }
        #endregion
        #region Utility Methods

        /// <summary>
        /// Switches the direction of the alignments in this alignment
        /// </summary>
        /// <returns>A new alignment with direction reversed.
        /// The source of the new alignment is equal to the target of the current alignment.
        /// The target of the new alignment is equal to the source of the current alignment.
        /// The association type of each association is preserved, the probable attribute is not.</returns>
        public WordAlignment.WordAlignedPair Flip()
        {
            WordAlignment.WordAlignedPair waReversed = new WordAlignedPair(this.TargetSentence, this.SourceSentence);
            foreach (Association asn in this.Associations)
            {
                waReversed.AddAssoc(asn.Flip());
            }
            return waReversed;
        }

        /// <summary>
        /// Adds the reverse alignments in the specified alignment to this alignment. 
        /// All association types of this one are set to Forward, and all associations of the other one are added as Backward.
        /// The other alignment is not modified
        /// </summary>
        /// <param name="a">The alignment in the reverse direction</param>
        public void AddBackwards(WordAlignedPair a)
        {
            if (a.SourceTokens != this.TargetTokens || a.TargetTokens != this.SourceTokens)
            {
                throw new Exception("Can't combine alignments; source token count or target token count doesn't match!");
            }
            for (int i = 0; i < m_rgassoc.Count; i++)
            {
                this.m_rgassoc[i].Type = AssociationType.Forward;
            }
            foreach (Association asn in a.Associations)
            {
                Association assoc = asn.Flip();
                assoc.Type = AssociationType.Backward;
                m_rgassoc.Add(assoc);
            }
            m_dScoreForward = m_dScore;
            m_dScoreBackward = a.m_dScore;
            m_dScore = Math.Sqrt(m_dScoreForward * m_dScoreBackward);

            this.FireChanged();
        }

        public int CountUnaligned(bool fSrc)
        {
            int iUnaligned = 0;
            bool[] rgbAligned = new bool[(fSrc ? this.SourceTokens : this.TargetTokens)];
            foreach (Association asn in this.Associations)
            {
                if ((fSrc ? asn.Source : asn.Target) != -1)
                    rgbAligned[(fSrc ? asn.Source : asn.Target)] = true;
            }
            foreach (bool tok in rgbAligned)
            {
                if (!tok)
                {
                    iUnaligned++;
                }
            }
            return iUnaligned;
        }

        public void ComputeIdenticalAssocs()
        {
            if (m_fComputedIdentical)
            {
                return;
            }
            m_fComputedIdentical = true;
            double IdenticalCount = 0;

            foreach (Association asn in this.Associations)
            {
                asn.Identical = asn.Source != -1 && asn.Target != -1 && this.Source(asn.Source).Trim().ToLower() == this.Target(asn.Target).Trim().ToLower();
                if (asn.Identical)
                {
                    IdenticalCount++;
                }
            }
            m_dPercentIdentical = IdenticalCount / m_rgassoc.Count;
        }

        #endregion

        #region Pretty print

        /// <summary>
        /// Pretty-prints the current alignment using ASCII.
        /// </summary>
        /// <returns>A text representation of the alignment</returns>
        public string PrettyPrint()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            Matrix m = GetMatrix(AssociationType.Bidi);
            Matrix mSure = GetMatrixSure(AssociationType.Bidi);
            int iSrcLen = 0;

            foreach (string s in m_rgstrSource)
            {
                iSrcLen = Math.Max(iSrcLen, s.Length);
            }
            for (int i = 0; i < iSrcLen; i++)
            {
                sb.Append(' ');
            }

            List<int> lstLengths = new List<int>();
            foreach (string s in m_rgstrTarget)
            {
                sb.AppendFormat(" {0}", s);
                lstLengths.Add(s.Length);
            }
            sb.AppendLine();
            for (int i = 0; i < m.SourceBound; i++)
            {
                string sSrc = m_rgstrSource[i];
                int iPad = iSrcLen - sSrc.Length;
                while ((iPad = iPad - 1) >= 0)
                {
                    sb.Append(' ');
                }
                sb.Append(sSrc);
                for (int j = 0; j < m.TargetBound; j++)
                {
                    sb.Append(' ');
                    char ch = m[i, j] ? (mSure[i, j] ? '*' : '?') : ' ';
                    for (int k = 0; k < lstLengths[j]; k++)
                    {
                        sb.Append(ch);
                    }
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }
        #endregion

        #region Matrix Methods

        /// <summary>
        /// Creates an instance of the matrix class initialized with the alignment from this 
        /// sentence pair.
        /// </summary>
        /// <param name="at">Association type to retrieve the matrix for</param>
        /// <returns>An instance of a matrix, initialized with the aligned 
        /// tokens from the alignment.</returns>
        public Matrix GetMatrix(AssociationType at)
        {
            Matrix m = new Matrix(this.SourceTokens, this.TargetTokens);
            foreach (Association asn in m_rgassoc)
            {
                if (asn.Type != at || asn.Source == -1 || asn.Target == -1) continue;
                m.Align(asn.Source, asn.Target);
            }
            return m;
        }

        public Matrix GetMatrixSure(AssociationType at)
        {
            Matrix m = new Matrix(this.SourceTokens, this.TargetTokens);
            foreach (Association asn in m_rgassoc)
            {
                if (asn.Type != at || asn.Source == -1 || asn.Target == -1 || asn.Probable) continue;
                m.Align(asn.Source, asn.Target);
            }
            return m;
        }
        #endregion

        #region Symmetrization Algorithms

        public static WordAlignedPair Symmetrize(WordAlignedPair p1, WordAlignedPair p2, SymmetrizationAlgorithm a)
        {
            switch (a)
            {
                case SymmetrizationAlgorithm.Forward:
                    return p1;
                case SymmetrizationAlgorithm.Backward:
                    return p2.Flip();
                case SymmetrizationAlgorithm.Intersection:
                    return Intersection(p1, p2);
                case SymmetrizationAlgorithm.Union:
                    return Union(p1, p2);
                case SymmetrizationAlgorithm.Refined:
                    return Refined(p1, p2, true);
                case SymmetrizationAlgorithm.Grow:
                    return GrowSymmtrize(p1, p2, false, false, false);
                case SymmetrizationAlgorithm.GrowDiag:
                    return GrowSymmtrize(p1, p2, true, false, false);
                case SymmetrizationAlgorithm.GrowFinal:
                    return GrowSymmtrize(p1, p2, false, true, false);
                case SymmetrizationAlgorithm.GrowDiagFinal:
                    return GrowSymmtrize(p1, p2, true, true, false);
                case SymmetrizationAlgorithm.GrowFinalAnd:
                    return GrowSymmtrize(p1, p2, false, true, true);
                case SymmetrizationAlgorithm.GrowDiagFinalAnd:
                    return GrowSymmtrize(p1, p2, true, true, true);
                default:
                    throw new NotImplementedException("The symmetrization algorithm " + a.ToString() + " is not implemented.");
            }
        }
        /// <summary>
        /// The different types of symmetrization algorithms
        /// </summary>
        public enum SymmetrizationAlgorithm
        {
            /// <summary>
            /// Simply uses the alignments from p1, unmodified
            /// </summary>
            Forward = 0,
            /// <summary>
            /// Simple uses the alignments from p2, reversed
            /// </summary>
            Backward = 1,
            /// <summary>
            /// Intersects the alignments from p1 and p2
            /// </summary>
            Intersection = 2,
            /// <summary>
            /// Unionizes the alignments from p1 and p2
            /// </summary>
            Union = 3,
            /// <summary>
            /// Refines union of p1 and p2 using looser refinement rules
            /// </summary>
            Refined = 4,
            /// <summary>
            /// Refines union of p1 and p2 without diagonals
            /// </summary>
            Grow = 5,
            /// <summary>
            /// Refines union of p1 and p2 with diagonals
            /// </summary>
            GrowDiag = 6,
            /// <summary>
            /// Refines union of p1 and p2 without diagonals, and then appends
            /// final parts that link at least one unaligned token
            /// </summary>
            GrowFinal = 7,
            /// <summary>
            /// Refines union of p1 and p2 with diagonals, and then appends
            /// final parts that link at least one unaligned token
            /// </summary>
            GrowDiagFinal = 8,
            /// <summary>
            /// Refines union of p1 and p2 without diagonals, and then appends
            /// final parts only where both tokens are unaligned
            /// </summary>
            GrowFinalAnd = 9,
            /// <summary>
            /// Refines union of p1 and p2 with diagonals, and then appends
            /// final parts only where both tokens are unaligned
            /// </summary>
            GrowDiagFinalAnd = 10,
            /// <summary>
            /// Same as grow-diag, but no p(e) and p(f) assumptions are made
            /// </summary>
            OldCombDiag = 11
        }

        /// <summary>
        /// Intersects two alignments
        /// </summary>
        /// <param name="p1">Intersection is: A\capA'</param>
        /// <param name="p2">This is flipped down to A'</param>
        /// <returns>An intersected alignment</returns>
        public static WordAlignedPair Intersection(WordAlignedPair p1, WordAlignedPair p2)
        {
            //Verify that the alignments are for the same sentence pair
            if (!p1.SourceSentence.Trim().Equals(p2.TargetSentence.Trim()) ||
                !p1.TargetSentence.Trim().Equals(p2.SourceSentence.Trim()))
            {
                throw new Exception("Cannot compute intersection: sentences do not match!");
            }

            var first = from asn in p1.BidiNonNullAssociations
                        group asn by asn.Source into g
                        orderby g.Key
                        select g;

            var second = from asn in p2.BidiNonNullAssociations.Select(assoc => assoc.Flip())
                         group asn by asn.Source into g
                         orderby g.Key
                         select g;

            WordAlignedPair inter = new WordAlignedPair(p1, p2);

            var aEnum = first.GetEnumerator();
            var bEnum = second.GetEnumerator();

            bool moreAs = aEnum.MoveNext();
            bool moreBs = bEnum.MoveNext();

            while (moreAs && moreBs)
            {
                int diff = aEnum.Current.Key - bEnum.Current.Key;

                if (diff == 0)
                {
                    foreach (Association asn in aEnum.Current.Intersect(bEnum.Current))
                    {
                        inter.AddAssoc(asn);
                    }
                    moreAs = aEnum.MoveNext();
                    moreBs = bEnum.MoveNext();
                }
                else if (diff < 0)
                {
                    moreAs = aEnum.MoveNext();
                }
                else
                {
                    moreBs = bEnum.MoveNext();
                }
            }
            return inter;
        }

        /// <summary>
        /// Unions the associations from the two specified alignments.
        /// </summary>
        /// <param name="p1">Union is: A'\cupA</param>
        /// <param name="p2">This is flipped down to A'</param>
        /// <returns>A union of two alignments</returns>
        public static WordAlignedPair Union(WordAlignedPair p1, WordAlignedPair p2)
        {
            //Verify that the alignments are for the same sentence pair
            if (!p1.SourceSentence.Trim().Equals(p2.TargetSentence.Trim()) ||
                !p1.TargetSentence.Trim().Equals(p2.SourceSentence.Trim()))
            {
                throw new Exception("Cannot compute Union: sentences do not match!");
            }

            WordAlignedPair union = new WordAlignedPair(p1, p2);
            HashSet<Association> unionHashed = new HashSet<Association>(); // stores hashes of associations in which we can check if we've seen an association before

            foreach (Association asn in p1.BidiNonNullAssociations)
            {
                unionHashed.Add(asn);
                union.AddAssoc(asn.Copy());
            }

            foreach (Association asn in p2.BidiNonNullAssociations)
            {
                Association assn = asn.Flip();
                if (!unionHashed.Contains(assn))
                {
                    union.AddAssoc(assn);
                }
            }
            return union;
        }

        /// <summary>
        /// Refined union of alignments, unassociated tokens are checked for existing in other alignments
        /// </summary>
        /// <param name="p1">Alignment in the forward direction</param>
        /// <param name="p2">Alignment in the backward direction</param>
        /// <returns>The refined alignment</returns>
        /// <remarks>
        /// Refined = (A\capA') extended iteratively with elements of (A\cupA') that either
        /// link two unaligned words or are valid neighbors of the existing alignment.
        /// </remarks>
        public static WordAlignedPair Refined(WordAlignedPair p1, WordAlignedPair p2)
        {
            return Refined(p1, p2, false);
        }

        /// <summary>
        /// Refined union of alignments, unassociated tokens are checked for existing in other alignments.
        /// Unless the original algorithm is requested, the neighbor pass runs before the pass
        /// that links unaligned words.
        /// </summary>
        /// <param name="p1">Alignment in the forward direction</param>
        /// <param name="p2">Alignment in the backward direction</param>
        /// <param name="useOriginalOchNeyAlgo">Whether both rules are applied in each pass</param>
        /// <returns>The refined alignment</returns>
        public static WordAlignedPair Refined(WordAlignedPair p1, WordAlignedPair p2, bool useOriginalOchNeyAlgo)
        {
            //Verify that the alignments are for the same sentence pair
            if (!p1.SourceSentence.Trim().Equals(p2.TargetSentence.Trim()) ||
                !p1.TargetSentence.Trim().Equals(p2.SourceSentence.Trim()))
            {
                throw new Exception("Cannot compute Refined: sentences do not match!");
            }

            WordAlignedPair resultant = new WordAlignedPair(p1, p2);

            // stores hashes of associations in which we can check if we've seen an association before
            HashSet<Association> unionHashed = new HashSet<Association>();

            // "Clean" boolean matrix about which shows which source and target tokens exist in the intersection
            // Initialize matrix with intersection. Note that intersection is the same when flipping. 
            Matrix intersectionM = new Matrix(resultant.SourceTokens, resultant.TargetTokens);
            foreach (Association asn in p1.BidiNonNullAssociations)
            {
                unionHashed.Add(asn.Copy());
            }
            foreach (Association asnFlipped in p2.BidiNonNullAssociations)
            {
                Association asn = asnFlipped.Flip();
                if (unionHashed.Contains(asn))
                {
                    resultant.AddAssoc(asn);
                    intersectionM.Align(asn.Source, asn.Target);
                    unionHashed.Remove(asn);
                }
                else
                {
                    unionHashed.Add(asn);
                }
            }

            // Keep track of all alignments in set. Each time one is added to resultant delete it from the remaining alignments list. Maintain ordering within the list 
            // as it will ensure proper processing
            List<Association> remainingAlignments = unionHashed.ToList<Association>();
            remainingAlignments.Sort();

            // for each alignment line, find which ones are valid to complete refinement process
            for (int i = 0; i < 2; i++) // do the following steps twice, once with the neighbor rule and once with the unaligned-words rule
            {
                Association assocToAdd;
                do
                {
                    assocToAdd = null;
                    foreach (Association asn in remainingAlignments)
                    {
                        // if original algorithm, or second pass, add alignment connecting unaligned words
                        if ((useOriginalOchNeyAlgo || i == 1) && !intersectionM.SourceAligned(asn.Source) && !intersectionM.TargetAligned(asn.Target))
                        {
                            assocToAdd = asn;
                            break;
                        }

                        // if original algorithm, or first pass, add valid neighbor association
                        if ((useOriginalOchNeyAlgo || i == 0) && Refined_ValidAddition(asn, intersectionM))
                        {
                            assocToAdd = asn;
                            break;
                        }
                    }

                    // done with looping over all the associations and found one that is applicable. Fix associations
                    if (assocToAdd != null)
                    {
                        remainingAlignments.Remove(assocToAdd);
                        resultant.AddAssoc(assocToAdd);
                        intersectionM.Align(assocToAdd.Source, assocToAdd.Target);
                    }
                } while (assocToAdd != null);
            }

            return resultant;
        }

        private static bool Refined_ValidAddition(Association asn, Matrix m)
        {
            int s = asn.Source;
            int t = asn.Target;
            if (m.HasSourceNeighbor(s, t))
            {
                if (m.HasTargetNeighbor(s, t))
                {
                    return false;
                }
                // check the aligned source neighbors in direction <= for target neighbors
                for (int i = s - 1; i >= 0 && m[i, t]; i--)
                {
                    if (m.HasTargetNeighbor(i, t))
                    {
                        return false;
                    }
                }

                // check the aligned source neighbors in direction >= for target neighbors
                for (int i = s + 1; i < m.SourceBound && m[i, t]; i++)
                {
                    if (m.HasTargetNeighbor(i, t))
                    {
                        return false;
                    }
                }

                return true;
            }
            else // this side doesn't have a source. Make sure other side does
            {
                if (!m.HasTargetNeighbor(s, t))
                {
                    return false;
                }

                // check all source neighbors in direction <=. 
                for (int i = t - 1; i >= 0 && m[s, i]; i--)
                {
                    if (m.HasSourceNeighbor(s, i))
                    {
                        return false;
                    }
                }
                // check all source neighbors in direction >=
                for (int i = t + 1; i < m.TargetBound && m[s, i]; i++)
                {
                    if (m.HasSourceNeighbor(s, i))
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Grow-diag-final symmetrization: starts from the intersection, grows it along
        /// neighbors including diagonals, then adds the remaining alignments of unaligned words.
        /// </summary>
        /// <param name="p1">Alignment in the forward direction</param>
        /// <param name="p2">Alignment in the backward direction</param>
        /// <returns>The symmetrized alignment</returns>
        public static WordAlignedPair GrowDiagFinal(WordAlignedPair p1, WordAlignedPair p2)
        {
            return GrowSymmtrize(p1, p2, true, true, false);
        }

        public static WordAlignedPair GrowSymmtrize(WordAlignedPair p1, WordAlignedPair p2, bool includeDiag, bool final, bool finalAnd)
        {
            if (!p1.SourceSentence.Trim().Equals(p2.TargetSentence.Trim()) ||
                !p1.TargetSentence.Trim().Equals(p2.SourceSentence.Trim()))
            {
                throw new Exception("Cannot compute GrowDiagFinal: sentences do not match!");
            }

            Matrix mFore = new Matrix(p1.SourceTokens, p1.TargetTokens);
            Matrix mBack = new Matrix(p1.SourceTokens, p1.TargetTokens);
            Matrix mRefined = new Matrix(p1.SourceTokens, p1.TargetTokens);

            // "Align" the original matricies
            foreach (Association asn in p1.BidiNonNullAssociations)
            {
                mFore.Align(asn.Source, asn.Target);
            }
            foreach (Association asn in p2.BidiNonNullAssociations)
            {
                mBack.Align(asn.Target, asn.Source);
                if (mFore[asn.Target, asn.Source])
                {
                    mRefined.Align(asn.Target, asn.Source);
                }
            }

            Grow(mRefined, mFore, mBack, includeDiag);

            if (final)
            {
                Final(mRefined, mBack, finalAnd);
                Final(mRefined, mFore, finalAnd);
            }

            WordAlignedPair result = new WordAlignedPair(p1, p2);

            // create alignment based on results
            for (int s = 0; s < mRefined.SourceBound; s++)
            {
                if (mRefined.SourceAligned(s))
                {
                    for (int t = 0; t < mRefined.TargetBound; t++)
                    {
                        if (mRefined[s, t])
                        {
                            result.AddAssoc(new Association(AssociationType.Bidi, s, t));
                        }
                    }
                }
            }

            return result;
        }

        private static void Grow(Matrix mRefined, Matrix mFore, Matrix mBack, bool includeDiag)
        {
            bool added;
            do
            {
                added = false;
                for (int t = 0; t < mRefined.TargetBound; t++)
                {
                    for (int s = 0; s < mRefined.SourceBound; s++)
                    {
                        if (!mRefined[s, t])
                        {
                            continue;
                        }
                        foreach (Common.Collections.Pair<int, int> p in Neighbors(s, t, mRefined.SourceBound, mRefined.TargetBound, includeDiag))
                        {
                            if (mRefined.SourceAligned(p.First) && mRefined.TargetAligned(p.Second))
                            {
                                continue;
                            }
                            if (!mFore[p.First, p.Second] && !mBack[p.First, p.Second])
                            {
                                continue;
                            }
                            mRefined.Align(p.First, p.Second);
                            added = true;
                        }
                    }
                }
            } while (added);
        }

        private static IEnumerable<Common.Collections.Pair<int, int>> Neighbors(int i1, int i2, int i1Max, int i2Max, bool includeDiag)
        {
            if (i1 > 0)
            {
                yield return new Common.Collections.Pair<int, int>(i1 - 1, i2);
            }

            if (i2 > 0)
            {
                yield return new Common.Collections.Pair<int, int>(i1, i2 - 1);
            }

            if (i1 + 1 < i1Max)
            {
                yield return new Common.Collections.Pair<int, int>(i1 + 1, i2);
            }

            if (i2 + 1 < i2Max)
            {
                yield return new Common.Collections.Pair<int, int>(i1, i2 + 1);
            }

            if (includeDiag)
            {
                if (i1 > 0 && i2 > 0)
                {
                    yield return new Common.Collections.Pair<int, int>(i1 - 1, i2 - 1);
                }

                if (i1 > 0 && i2 + 1 < i2Max)
                {
                    yield return new Common.Collections.Pair<int, int>(i1 - 1, i2 + 1);
                }

                if (i1 + 1 < i1Max && i2 > 0)
                {
                    yield return new Common.Collections.Pair<int, int>(i1 + 1, i2 - 1);
                }

                if (i1 + 1 < i1Max && i2 + 1 < i2Max)
                {
                    yield return new Common.Collections.Pair<int, int>(i1 + 1, i2 + 1);
                }
            }
        }

        private static void Final(Matrix mRefined, Matrix mFore, bool and)
        {
            bool added;
            do
            {
                added = false;
                for (int t = 0; t < mRefined.TargetBound; t++)
                {
                    for (int s = 0; s < mRefined.SourceBound; s++)
                    {
                        if (mFore[s, t])
                        {
                            if (and)
                            {
                                if (mRefined.TargetAligned(t))
                                {
                                    continue;
                                }

                                if (mRefined.SourceAligned(s))
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                if (mRefined.TargetAligned(t) && mRefined.SourceAligned(s))
                                {
                                    continue;
                                }
                            }

                            mRefined.Align(s, t);
                            added = true;
                        }
                    }
                }
            } while (added);
        }
        #endregion

        #region OchNey Refinement

        /// <summary>
        /// Perfom refinement algorithm from Och/Ney 2003 to computes (Fwd\capBack)+((Fwd\cup Back)-Intersection nonjumping,nonL-shaped)
        /// </summary>
        public void ComputeBidiAssocs()
        {
            Matrix mFore = new Matrix(this.SourceTokens, this.TargetTokens);
            Matrix mBack = new Matrix(this.SourceTokens, this.TargetTokens);
            Matrix mOut = new Matrix(this.SourceTokens, this.TargetTokens);
            List<Association> rgOut = new List<Association>();
            foreach (Association asn in m_rgassoc)
            {
                if (asn.Type == AssociationType.Bidi)
                    continue;
                rgOut.Add(asn);
                if (asn.Source == -1 || asn.Target == -1)
                {
                    continue;
                }
                if (asn.Type == AssociationType.Forward)
                {
                    mFore.Align(asn.Source, asn.Target);
                    if (mBack[asn.Source, asn.Target])
                    {
                        mOut.Align(asn.Source, asn.Target);
                        rgOut.Add(new Association(AssociationType.Bidi, asn.Source, asn.Target));
                    }
                }
                else if (asn.Type == AssociationType.Backward)
                {
                    mBack.Align(asn.Source, asn.Target);
                    if (mFore[asn.Source, asn.Target])
                    {
                        mOut.Align(asn.Source, asn.Target);
                        rgOut.Add(new Association(AssociationType.Bidi, asn.Source, asn.Target));
                    }
                }
            }

            //Now go through the forward and backward association list a second time, trying to
            //add forwards and backwards which are connected to bidirectional associations
            bool fAdded;
            do
            {
                fAdded = false;
                foreach (Association asn in m_rgassoc)
                {
                    if (asn.Source == -1 || asn.Target == -1 || asn.Type == AssociationType.Bidi)
                    {
                        continue;
                    }

                    //If the source and target are already aligned to each other, skip
                    if (mOut[asn.Source, asn.Target])
                    {
                        continue;
                    }

                    //Only consider associations whose source or target token is still unaligned
                    if (mOut.SourceAligned(asn.Source) && mOut.TargetAligned(asn.Target))
                    {
                        continue;
                    }
                    //If neither one of the tokens in this alignment association
                    //would place it jumping over existing ones on the other
                    //alignment direction, create a bidi link between them and
                    //mark it to update counts
                    if (!mOut.CreatesLShapedOrJumps(asn.Source, asn.Target))
                    {
                        mOut.Align(asn.Source, asn.Target);
                        rgOut.Add(new Association(AssociationType.Bidi, asn.Source, asn.Target));
                        fAdded = true;
                    }
                }
            } while (fAdded);

            m_rgassoc = rgOut;
            //Sort the list so that the bidirs are on top, followed by type,
            //then probable before sure, then by position
            m_rgassoc.Sort(new AssocComparer2());
            FireChanged();
        }
        /// <summary>
        /// Computes the union of the forward and backward association sets.
        /// </summary>
        /// <remarks>
        /// Adds a bidirectional association for every forward or backward association
        /// whose cell doesn't have a bidirectional association yet.
        /// </remarks>
        public void ForceUnion()
        {
            Dictionary<Common.Collections.Pair<int, int>, bool> rgHash = new Dictionary<Common.Collections.Pair<int, int>, bool>();
            foreach (Association asn in this.Associations)
            {
                if (asn.Type == AssociationType.Bidi)
                {
                    rgHash.Add(new Common.Collections.Pair<int, int>(asn.Source, asn.Target), true);
                }
            }

            List<Association> rgNewAssoc = new List<Association>();
            foreach (Association asn in this.Associations)
            {
                if (asn.Type == AssociationType.Bidi)
                    continue;
                if (!rgHash.ContainsKey(new Common.Collections.Pair<int, int>(asn.Source, asn.Target)))
                {
                    rgHash.Add(new Common.Collections.Pair<int, int>(asn.Source, asn.Target), true);
                    rgNewAssoc.Add(new Association(AssociationType.Bidi, asn.Source, asn.Target));
                }
            }
            foreach (Association asn in rgNewAssoc)
            {
                this.AddAssoc(asn);
            }
        }
        #endregion

        #region Update Methods
        public event EventHandler Changed;

        private void FireChanged()
        {
            m_fComputedIdentical = false;
            this.ComputeIdenticalAssocs();
            if (this.Changed != null)
            {
                this.Changed(this, new EventArgs());
            }
        }
        public void UpdateAssoc(Association a)
        {
            this.FireChanged();
        }

        public void AddAssoc(Association a)
        {
            AddAssoc(a, true);
        }

        public void AddAssoc(Association a, bool throwOnDuplicates)
        {
            foreach (Association aCheck in this.Associations)
            {
                if (aCheck.Source == a.Source && aCheck.Target == a.Target && aCheck.Type == a.Type)
                {
                    if (!throwOnDuplicates)
                    {
                        return;
                    }
                    throw new Exception("An identical association already exists!");
                }
            }

            m_rgassoc.Add(a);
            this.FireChanged();
        }

        public void RemoveAssoc(Association a)
        {
            m_rgassoc.Remove(a);
            this.FireChanged();
        }
        #endregion

        #region Other Utility Methods
        #region Comparers
        public class AssocComparer2 : IComparer<Association>
        {

            #region IComparer<Association> Members

            public int Compare(Association aX, Association aY)
            {
                if (aX.Type != aY.Type)
                {
                    return Math.Sign((int)(aX.Type) - (int)(aY.Type));
                }
                if (aX.Probable != aY.Probable)
                {
                    if (!aX.Probable)
                        return 1;
                    return -1;
                }
                if (aX.Source != aY.Source)
                {
                    return Math.Sign(aX.Source - aY.Source);
                }
                if (aX.Target != aY.Target)
                {
                    return Math.Sign(aX.Target - aY.Target);
                }
                return 0;
            }

            #endregion
        }
        #endregion

        #region Properties

        public int FilePosition
        {
            get { return m_iFilePos; }
            set { m_iFilePos = value; }
        }

        /// <summary>
        /// Alignment identifier. This is a description line above the alignment in the .tsa file.
        /// </summary>
        public string ID
        {
            get { return m_strId; }
            set { m_strId = value; }
        }

        /// <summary>
        /// The number of tokens in the source sentence
        /// </summary>
        public int SourceTokens
        {
            get { return m_rgstrSource.Length; }
        }

        /// <summary>
        /// The number of tokens in the target sentence.
        /// </summary>
        public int TargetTokens
        {
            get { return m_rgstrTarget.Count; }
        }

        /// <summary>
        /// Gets the specified source token from the sentence
        /// </summary>
        /// <param name="i">Index of the token</param>
        /// <returns>The token at the specified index</returns>
        public string Source(int i)
        {
            return m_rgstrSource[i];
        }

        public System.Collections.Generic.List<string> Sources
        {
            get { return new System.Collections.Generic.List<string>(m_rgstrSource); }
        }

        public System.Collections.Generic.List<string> Targets
        {
            get { return m_rgstrTarget; }
        }

        /// <summary>
        /// Gets the specified target token from the sentence
        /// </summary>
        /// <param name="i">Index of the token</param>
        /// <returns>The token at the specified index</returns>
        public string Target(int i)
        {
            return m_rgstrTarget[i];
        }

        public void SetSource(int i, string s)
        {
            m_rgstrSource[i] = s;
        }

        public void SetTarget(int i, string s)
        {
            m_rgstrTarget[i] = s;
        }

        /// <summary>
        /// Collection of all the Associations
        /// </summary>
        public System.Collections.Generic.ICollection<Association> Associations
        {
            get { return m_rgassoc; }
        }

        /// <summary>
        /// An enumeration of all valid Bidi associations. 
        /// A valid Bidi association is one that has type Bidi, where the Source and Target
        /// are neither -1.
        /// </summary>
        public System.Collections.Generic.IEnumerable<Association> BidiNonNullAssociations
        {
            get
            {
                foreach (Association asn in this.Associations)
                {
                    if (asn.Type == AssociationType.Bidi &&
                        asn.Source != -1 &&
                        asn.Target != -1)
                    {
                        yield return asn;
                    }
                }
            }
        }

        /// <summary>
        /// Determines whether the sentence pair is a noisy sentence pair. 
        /// </summary>
        /// <remarks>
        /// Currently this method returns <code>true</code> if both the source
        /// and the target sentences have only one token, and that token starts 
        /// with "ERROR_"
        /// </remarks>
        public bool IsNoisySentencePair
        {
            get
            {
                bool fReturn = false;
                if (m_rgstrSource.Length == 1 && m_rgstrSource[0].StartsWith("ERROR_"))
                {
                    fReturn = (m_rgstrTarget.Count == 1 && m_rgstrTarget[0].StartsWith("ERROR_"));
                }
                return fReturn;
            }
        }

        /// <summary>
        /// The source sentence
        /// </summary>
        public string SourceSentence
        {
            get { return m_strSource; }
        }

        /// <summary>
        /// The target sentence
        /// </summary>
        public string TargetSentence
        {
            get
            {
                if (m_strTarget == null)
                {
                    m_strTarget = string.Join(" ", m_rgstrTarget.ToArray());
                }
                return m_strTarget;
            }
        }

        private WordAlignedPair.AlignmentQuality m_alignmentQuality;

        public AlignmentQuality Quality
        {
            get
            {
                return m_alignmentQuality;
            }
            set
            {
                if (m_alignmentQuality == value)
                {
                    return;
                }
                m_alignmentQuality = value;
                string strQualityStart = "AlignmentQuality=";
                int iQualityLoc = m_strId.IndexOf(strQualityStart);
                if (iQualityLoc == -1)
                {
                    this.m_strId = string.Format("{0} {1}{2}", m_strId, strQualityStart, (int)(value));
                }
                else
                {
                    int iValuePos = iQualityLoc + strQualityStart.Length;
                    string strNewScore = ((int)(m_alignmentQuality)).ToString();
                    this.m_strId = m_strId.Remove(iValuePos, 1).Insert(iValuePos, strNewScore);
                }
                FireChanged();
            }
        }

        public System.Collections.Generic.List<Microsoft.MT.Common.Tokenization.FactoidType> SourceFactoids
        {
            get { return m_sourceFactoidtype; }
        }

        public System.Collections.Generic.List<Microsoft.MT.Common.Tokenization.FactoidType> TargetFactoids
        {
            get { return m_targetFactoidtype; }
        }

        public double AlignmentScore
        {
            get { return m_dScore; }
            set { m_dScore = value; }
        }

        public double ForwardAlignScore
        {
            get { return m_dScoreForward; }
        }

        public double BackwardAlignScore
        {
            get { return m_dScoreBackward; }
        }

        public double PercentIdentical
        {
            get
            {
                this.ComputeIdenticalAssocs();
                return m_dPercentIdentical;
            }
        }
        #endregion
        #endregion



        [Serializable]
        public enum AlignmentQuality
        {
            NoSharedContent = 0,
            SomeSharedContent = 1,
            EquivalentContent = 2
        }
    }
}
