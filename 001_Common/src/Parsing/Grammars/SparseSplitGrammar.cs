using System;
using System.Collections.Generic;

using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Globalization;
using Common.IO;

using Common.Text;
using Common.Collections;

using Production = Common.Parsing.Production;

namespace Common.Parsing.SplitMerge
{
    /// <summary>
    /// A split grammar in which each coarse production holds a list of subproductions keyed by
    /// split indices. Counts load from a text or binary file and are normalized into log
    /// probabilities.
    /// </summary>
    public class SparseSplitGrammar : IBinaryGrammar, ISplitGrammar
    {
        public SparseSplitGrammar(string sGrammarFile, IBinaryGrammar CoarseGrammar)
        {
            // M_productions[i] is broken down into a weight and an array of values
            //  (1 per split) of category productions for a specific parent,lchild, and rchild.
            // When doing lookups on A -> B C, there may be more than 1 production
            // associated with A -> B C.  For this reason we store a dictionary of productions
            // for each parent.

            m_voc = CoarseGrammar.Vocab;
            m_coarse = CoarseGrammar;

            if (File.Exists(sGrammarFile + ".dat"))
                LoadBinary(sGrammarFile + ".dat");
            else
            {
                foreach (string s in FileEnum.GetLines(sGrammarFile))
                {
                    // Four tab-separated fields: the parent token, the left token, the right token
                    // (a single space when absent), and a count parsed with the invariant culture.
                    string[] split = s.Split('\t');
                    Production p;
                    SubProd sp;

                    ParseCountLine(split[0], split[1], split[2], Double.Parse(split[3], CultureInfo.InvariantCulture), m_voc, out p, out sp);

                    // Lines that map to the same coarse production add their subproductions to the
                    // same entry.
                    int iProdId = Add(p);
                    m_productions[iProdId].Add(sp);
                }
            }
            // sort all of the sub productions
            foreach (SparseSplitProd SS in m_productions)
                SS.Sort();

            // calculate the highest label in each split for normalization purposes
            SparseVector<int> dimensions = new SparseVector<int>(1);

            // A label's dimension is one more than the highest parent split index seen for it, so
            // parent indices 0..3 give 4. Labels never seen as a parent default to 1.
            foreach (SparseSplitProd sp in m_productions)
            {
                foreach (SubProd sub in sp.SubProds)
                {
                    dimensions[sp.Prod.ParentLabel] = Math.Max(dimensions[sp.Prod.ParentLabel], sub.iParent + 1);
                }
            }

            // fill in missing parent-child combinations, normalize, etc. in productions
            Normalize();
            // Child dimensions come only from the indices a label has as a parent. A production
            // with no right child uses 1 for the right dimension.
            foreach (SparseSplitProd sp in m_productions)
            {
                int iChildDimension = 1;
                if (sp.Prod.RightChildLabel != -1) iChildDimension = dimensions[sp.Prod.RightChildLabel];
                sp.SetDimensions(dimensions[sp.Prod.ParentLabel], dimensions[sp.Prod.LeftChildLabel], iChildDimension);
            }
        }
        /// <summary>
        /// Tolerance for comparing rounded terminal counts against the smoothing threshold.
        /// </summary>
        const double dTOL = 1e-8;

        // weights used for unclaimed split mass
        const double dAlpha = .85;
        /// <summary>
        /// dAlpha is the share kept by the observed subproductions of rare-word preterminals, and 1
        /// - dAlpha goes to their word-class backoff. dBeta is the share each subproduction keeps,
        /// and 1 - dBeta is spread as the default.
        /// </summary>
        const double dBeta = .99;

        /// <summary>
        /// Normalize makes rows sum to 1.  It also adds missing subproductions
        /// </summary>
        private void Normalize()
        {
            // collect mass for normalization and fitting
            Dictionary<int, SparseVector<double>> dDenoms = new Dictionary<int, SparseVector<double>>();
            // Total count for each word label, summed over every preterminal production that emits
            // that word.
            Dictionary<int, double> dDenomTerminal = new Dictionary<int, double>();
            foreach (SparseSplitProd sp in m_productions)
            {
                // collect mass and store it in a dictionary based on parent label
                SparseVector<double> v = new SparseVector<double>(0);
                double dTotal = 0;
                foreach (SubProd sub in sp.SubProds)
                {
                    // v sums counts per parent split. Summed over all productions with the same
                    // parent label, it becomes the denominator for each parent split.
                    v[sub.iParent] += sub.dVal;
                    dTotal += sub.dVal;
                }

                // store the counts
                SparseVector<double> mass;
                // The first production's vector becomes the shared record for its parent label,
                // and later productions add into it.
                if (dDenoms.TryGetValue(sp.Prod.ParentLabel, out mass))
                {
                    // add to existing mass
                    foreach (Pair<int, double> p in v.KeyValuePairs)
                        mass[p.First] += p.Second;
                }
                else
                {
                    // new mass record
                    dDenoms.Add(sp.Prod.ParentLabel, v);
                }

                // collect mass of preterminal to backoff with
                if (sp.Prod.IsTerminal)
                {
                    double dMass;
                    if (dDenomTerminal.TryGetValue(sp.Prod.LeftChildLabel, out dMass))
                    {
                        dDenomTerminal[sp.Prod.LeftChildLabel] = dMass + dTotal;
                    }
                    else
                    {
                        dDenomTerminal.Add(sp.Prod.LeftChildLabel, dTotal);
                    }
                }
            }

            // count data needs to be integral for smoothing and fitting to work
            // need to collapse counts
            int[] keys = new int[dDenomTerminal.Keys.Count];
            // The keys are copied first because assigning through the indexer while enumerating
            // Keys would invalidate the enumerator.
            dDenomTerminal.Keys.CopyTo(keys, 0);
            foreach (int key in keys)
            {
                // Math.Round rounds half to even, so 2.4 and 2.5 both become 2, and 3.5 becomes 4.
                dDenomTerminal[key] = Math.Round(dDenomTerminal[key]);
            }
            keys = null;

            // fill in missing pre-terminals from backoff to class terminal
            // use terminal class in: G_ <class> _index
            // count(W_i, A :: T) =  Mr(A :: T) * count(W_i, A : W) / (count(A : W) + .8)
            //          Mr(A :: T) = SUM_a(count( W_, A : a)) / (MR(A) + .8*UNK)
            // Only do this for things that do not yet have fitting productions
            // Since we need these extra productions to figure out what the normalization
            //  is, loop through them separately
            int cUnclaimedInitial = m_productions.Count;

            // ToArray takes a snapshot because Add appends to m_productions inside this loop.
            // Productions with IDs at or above cUnclaimedInitial are the backoff productions
            // created here.
            foreach (SparseSplitProd sp in m_productions.ToArray())
            {
                // Only preterminals whose word total is at or below MLEGrammar.SMOOTHLEQ() feed a
                // word-class backoff production.
                if ((!sp.Prod.IsTerminal) || dDenomTerminal[sp.Prod.LeftChildLabel] > MLEGrammar.SMOOTHLEQ() + dTOL) continue;

                int iLeftChildLabelClass = m_voc.Encode(MLEGrammar.WordClass(m_voc[sp.Prod.LeftChildLabel]));
                Production pBackoffProduction = new Production(-1, sp.Prod.ParentLabel, iLeftChildLabelClass,
                    sp.Prod.RightChildLabel, 0, sp.Prod.IsTerminal);
                // When another rare word of the same class has already created this production,
                // Add returns its ID, so the counts of all such words merge there.
                int iProdId = Add(pBackoffProduction);
                double dTotalMass = 0;

                foreach (SubProd s in sp.SubProds)
                {
                    // Copies are added so that normalizing the backoff production leaves the
                    // source subproductions untouched.
                    m_productions[iProdId].SortedAdd(new SubProd(s));
                    dTotalMass += s.dVal;
                }

                // add dims
                double dVal;
                // The class label accumulates the combined count of its rare words. The backoff
                // branch below uses this as its denominator.
                if (dDenomTerminal.TryGetValue(iLeftChildLabelClass, out dVal))
                {
                    dDenomTerminal[iLeftChildLabelClass] = dVal + dTotalMass;
                }
                else
                {
                    dDenomTerminal.Add(iLeftChildLabelClass, dTotalMass);
                }
            }

            // Parent-split mass comes from the original productions only, so backoff productions
            // are divided by the same denominators.
            foreach (SparseSplitProd sp in m_productions)
            {
                SparseVector<double> mass = dDenoms[sp.Prod.ParentLabel];
                double dNewDims = 0;
                // Original productions get their relative frequency, scaled by dAlpha for rare
                // words. For example, count 3 under a parent split with mass 10 gives 0.3, or
                // 0.255 for a rare word.
                if (sp.Prod.ProductionID < cUnclaimedInitial)
                {
                    double dAlphaTemp = 1;
                    if (sp.Prod.IsTerminal && dDenomTerminal[sp.Prod.LeftChildLabel] <= MLEGrammar.SMOOTHLEQ() + 1e-8)
                        dAlphaTemp = dAlpha;

                    foreach (SubProd sub in sp.SubProds)
                    {
                        sub.dVal = dAlphaTemp * sub.dVal / mass[sub.iParent];
                        dNewDims += sub.dVal;
                    }
                }
                else
                {
                    // fill in new productions
                    // should also fit the binaries, but didn't

                    // dAlpha is the weight for the non-backoff binaries
                    double dAlphaTemp = (1 - dAlpha);
                    // Backoff value is (1 - dAlpha) times count over class total over parent mass.
                    // For example, count 2, class total 8 and mass 10 give 0.15 * 0.25 / 10 =
                    // 0.00375.
                    foreach (SubProd sub in sp.SubProds)
                    {
                        double dOldSubDivided = ((sub.dVal) / (dDenomTerminal[sp.Prod.LeftChildLabel]));
                        sub.dVal = dAlphaTemp * dOldSubDivided / mass[sub.iParent];
                        dNewDims += sub.dVal;
                    }
                }

                // The mean over sp.Count, which is the value expected for split combinations that
                // were never observed.
                dNewDims /= sp.Count;   // new stuff will all be this value so add it in expectation

                // renormalize
                foreach (SubProd sub in sp.SubProds)
                {
                    // Interpolates toward that mean. With dBeta 0.99, value 0.3 and mean 0.1 give
                    // 0.297 + 0.001 = 0.298.
                    sub.dVal = dBeta * sub.dVal + (1 - dBeta) * dNewDims;
                }
                // Stored in log space to match the subproduction values after the log pass below.
                // A mean of 0.1 gives log(0.001).
                sp.Default = Math.Log((1 - dBeta) * dNewDims);
            }

            // fitting productions
            foreach (SparseSplitProd sp in m_productions)
            {
                // fill in missing data for backoff PTs
                if ((!sp.Prod.IsTerminal) || dDenomTerminal[sp.Prod.LeftChildLabel] > MLEGrammar.SMOOTHLEQ() + 1e-8) continue;

                // Rare-word preterminals receive copies of their class backoff subproductions,
                // which are already normalized. This must run before the log pass so the copies
                // are logged exactly once.
                int iLeftChildLabelClass = m_voc.Encode(MLEGrammar.WordClass(m_voc[sp.Prod.LeftChildLabel]));
                Production pBackoffProduction = new Production(-1, sp.Prod.ParentLabel, iLeftChildLabelClass,
                    sp.Prod.RightChildLabel, 0, sp.Prod.IsTerminal);
                int iBackoffID = Lookup(pBackoffProduction);
                if (iBackoffID != -1)
                {
                    foreach (SubProd s in m_productions[iBackoffID].SubProds)
                        sp.SortedAdd(new SubProd(s));
                }
            }

            // take logs here
            foreach (SparseSplitProd sp in m_productions)
                foreach (SubProd sub in sp.SubProds)
                {
                    // A value of zero becomes negative infinity here.
                    sub.dVal = Math.Log(sub.dVal);
                }

            // done
            foreach (SparseSplitProd sp in m_productions)
                sp.DoneAdding();
        }

        /// <summary>
        /// Uses a reverse lookup dictionary to hash uninstantiated productions to their lookup.
        /// </summary>
        /// <param name="p">Production to add.</param>
        /// <returns>The lookup of the preexisting or newly added production.</returns>
        public int Add(Production p)
        {
            int iLookup;
            // The caller's ID is ignored. The stored copy is given its position in m_productions,
            // so IDs equal list indices, which the cUnclaimedInitial test in Normalize relies on.
            if (!m_reverseLookup.TryGetValue(p, out iLookup))
            {
                iLookup = m_productions.Count;
                Production a = new Production(iLookup, p.ParentLabel, p.LeftChildLabel, p.RightChildLabel,
                    p.Weight, p.IsTerminal);

                // add a new child production
                m_productions.Add(new SparseSplitProd(a));

                m_reverseLookup.Add(a, iLookup);
            }
            return iLookup;
        }

        /// <summary>
        /// Returns a precomputed lookup or -1 if the production is not in the grammar.
        /// </summary>
        /// <param name="p">Production to lookup.</param>
        /// <returns>Lookup[p] or -1</returns>
        public int Lookup(Production p)
        {
            int iLookup;
            if (m_reverseLookup.TryGetValue(p, out iLookup))
                return iLookup;
            return -1;
        }

        /// <summary>
        /// Lookup a production in the coarse grammar corresponding to a production
        /// prod in the split grammar.  This is needed by the parser to perform backoff for unknown words.
        /// </summary>
        /// <param name="e">Edge whose production is looked up in this grammar</param>
        /// <param name="v">Vocabulary used to print unmatched productions</param>
        /// <returns></returns>
        public int CoarseLookup(HyperGraph.Edge e, IVocab v)
        {
            // -1 and -2 pass through unchanged because the charts treat them as special edge
            // kinds, not as grammar indices.
            if (e.ProdId == -1) return -1;
            if (e.ProdId == -2) return -2;
            if (m_coarse == null)
                throw new Exception("Called CoarseLookup on most coarse grammar.");

            Production p = e.Prod;
            if (p == null)
            {
                try
                {
                    p = m_coarse.GetProduction(e.ProdId);
                }
                catch (Exception wtf)
                {
                    throw new Exception("Bad prodID in CoarseLookup: " + e.ProdId, wtf);
                }
                e.Prod = null;
            }

            int iProdId = Lookup(p);
            if (iProdId == -1)
            {
                // An unmatched production that involves the coarse fitted symbol maps to -2.
                if (p.ParentLabel == m_coarse.FittedSymbol || p.LeftChildLabel == m_coarse.FittedSymbol || p.RightChildLabel == m_coarse.FittedSymbol)
                {
                    return -2;
                }
                else
                {
                    // An unmatched non-terminal production is logged and mapped to -2 instead of
                    // throwing.
                    if (!p.IsTerminal)
                    {
                        Trace.TraceError("Couldn't match non-terminal productions across grammar: " +
                            p.Print(v) + " and " + e.ProdId);
                        return -2;
                    }
                    // back off preterminal
                    Production backoff = new Production(-1, p.ParentLabel,
                        m_voc[MLEGrammar.WordClass(m_voc[p.LeftChildLabel])], -1, 0, true);
                    // Preterminals fall back to the word-class production built in Normalize. If
                    // that lookup also fails, an exception is thrown.
                    iProdId = Lookup(backoff);
                    if (iProdId == -1)
                    {
                        throw new Exception("Couldn't back-off across grammars");
                    }
                }
            }
            return iProdId;
        }

        /// <summary>
        /// Returns the split production stored at the given lookup.
        /// </summary>
        /// <param name="p">Lookup of the production.</param>
        /// <returns>The split production</returns>
        public SparseSplitProd GetSplitProd(int p)
        {
            return m_productions[p];
        }

        public ISplitProd GetISplitProd(int p)
        {
            return m_productions[p];
        }

        public IEnumerable<Common.Parsing.SplitMerge.SparseSplitProd> SplitProds
        {
            get
            {
                foreach (SparseSplitProd p in m_productions)
                    yield return p;
            }
        }

        public IBinaryGrammar CoarseGrammar { get { return m_coarse; } }

        #region ISplitGrammar Members

        /// <summary>
        /// Loads the split productions and their counts from a binary grammar file.
        /// </summary>
        /// <param name="file">The binary grammar file</param>
        public void LoadBinary(string file)
        {
            using (FileStream fs = File.OpenRead(file))
            using (BinaryReader reader = new BinaryReader(fs))
            {
                // Layout: an Int32 record count, then for each record three production tokens
                // followed by a double count.
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    Production p;
                    SubProd sub;
                    ParseCountLineBinary(reader, m_voc, out p, out sub);
                    int iProdId = Add(p);
                    m_productions[iProdId].Add(sub);
                }
            }
        }

        const byte SPLIT_PRODUCTION = 1;
        const byte COARSE_PRODUCTION = 0;
        /// <summary>
        /// Token layout: a type byte. 0 means no symbol (null, index 0), 1 means a string followed
        /// by an Int32 split index, and any other byte means a string with index 0.
        /// </summary>
        private static void ReadProductionBinary(BinaryReader reader, out int index, out string symbol)
        {
            byte type = reader.ReadByte();
            if (type == COARSE_PRODUCTION)
            {
                index = 0;
                symbol = null;
                return;
            }
            else if(type == SPLIT_PRODUCTION)
            {
                symbol = reader.ReadString();
                index = reader.ReadInt32();
                return;
            }
            // symbol without index
            index = 0;
            symbol = reader.ReadString();
        }

        private static void ParseCountLineBinary(BinaryReader reader, IVocab v, out Production p, out SubProd sub)
        {
            p = new Production(-1, -1, -1, -1, 0, false);
            sub = new SubProd();
            string s;
            int i;
            
            ReadProductionBinary(reader, out i, out s);
            p.ParentLabel = v[s];
            sub.iParent = i;
            ReadProductionBinary(reader, out i, out s);
            p.LeftChildLabel = v[s];
            sub.iLeft = i;
            // A left child without the "G_" prefix is a word, so the production is a preterminal
            // unless a right child follows.
            p.IsTerminal = !s.StartsWith("G_");
            ReadProductionBinary(reader, out i, out s);
            // A null symbol means there is no right child. The right label is then -1 and the
            // right split index is 0.
            if (s != null)
            {
                p.RightChildLabel = v[s];
                sub.iRight = i;
                p.IsTerminal = false;
            }
            else
            {
                p.RightChildLabel = -1;
                sub.iRight = 0;
            }
            sub.dVal = reader.ReadDouble();
        }

        /// <summary>
        /// Parses a raw count and parent count token to yield a an index and symbol representation of the token.
        /// </summary>
        /// <param name="token1">The parent token string</param>
        /// <param name="token3">The terminal symbol string</param>
        /// <param name="v">The vocabulary mapping symbol strings to ints.  Lookups on words should not add the word to the vocabulary.</param>
        /// <returns>p, the From production where index and symbol tokens are seperated.  And sub, the count for the production and its endpoint</returns>
        public static void ParseCountLine(string token1, string token2, string token3, double token4, IVocab v, out Production p, out SubProd sub)
        {
            p = new Production(-1, -1, -1, -1, 0.0, false);
            sub = new SubProd();

            string s;
            int i;

            ParseCountToken(token1, out i, out s);
            p.ParentLabel = v[s];
            sub.iParent = i;

            ParseCountToken(token2, out i, out s);
            p.LeftChildLabel = v[s];
            sub.iLeft = i;
            p.IsTerminal = !s.StartsWith("G_");

            ParseCountToken(token3, out i, out s);
            // A null symbol means there is no right child. The right label is then -1 and the
            // right split index is 0.
            if (s != null)
            {
                p.RightChildLabel = v[s];
                sub.iRight = i;
                p.IsTerminal = false;
            }
            else
            {
                p.RightChildLabel = -1;
                sub.iRight = 0;
            }

            sub.dVal = token4;
        }

        private static void ParseCountToken(string s, out int iIndex, out string sSymbol)
        {
            // A single space marks an absent child.
            if (s == " ")
            {
                sSymbol = null;
                iIndex = 0;
                return;
            }

            sSymbol = s;
            iIndex = 0;

            // Only "G_" symbols carry a split suffix, and only when an underscore remains after
            // the prefix once "_SPACE_" is collapsed. So "G_NP_3" gives "G_NP" and index 3,
            // "G_A_SPACE_B" is left whole, and a non-numeric suffix makes Int32.Parse throw.
            if (s.StartsWith("G_") && s.Replace("_SPACE_", " ").Substring(2).Contains("_"))
            {
                int i = s.LastIndexOf('_');
                sSymbol = s.Substring(0, i);
                iIndex = Int32.Parse(s.Substring(i + 1));
            }
        }


        #endregion

        #region IBinaryGrammar Members

        public IList<Common.Parsing.Production> PreterminalProductions(int iChildTerminal, int iLeft, int iRight, IList<int> iToks)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public IList<Common.Parsing.Production> PreterminalProductions(int iChildTerminal)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public Production[] UnaryProductions(int iChildLabel, int iLeft, int iRight, IList<int> iToks)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public Production[] UnaryProductions(int iChildLabel)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public Production[] UnaryProductionsFromParent(int iParentLabel)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public Production[] BinaryProductionsFromLeft(int iLeftChildLabel, int iLeft, int iRight, IList<int> iToks)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public Production[] BinaryProductionsFromLeft(int iLeftChildLabel)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public Production[] BinaryProductionsFromRight(int iRightChildLabel, int iLeft, int iRight, IList<int> iToks)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public Production[] BinaryProductionsFromRight(int iRightChildLabel)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public Production GetProduction(int iProductionID)
        {
            return m_productions[iProductionID].Prod;
        }

        public Production ConstructFittedProduction(int iLeftChildLabel, int iRightChildLabel)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void CleanUp()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public int TopSymbol
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        public int FittedSymbol
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        public double FittedWeight
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        public int MaxNonterm
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        /// <summary>
        /// One past the highest valid production ID.
        /// </summary>
        public int MaxProdID
        {
            get { return m_productions.Count; }
        }

        public IVocab Vocab
        {
            get { return m_voc; }
        }

        public bool ForceSingleUnary { get { return false; } }
        #endregion

        IVocab m_voc;
        IBinaryGrammar m_coarse;
        List<SparseSplitProd> m_productions = new List<SparseSplitProd>();
        Dictionary<Production, int> m_reverseLookup = new Dictionary<Production, int>();
    }
}
