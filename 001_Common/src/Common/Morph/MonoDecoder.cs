using System.Collections.Generic;
using System.Linq;
using Common.Text;

namespace Common.Morph
{
    /// <summary>
    /// A monotone phrase decoder: it covers the source from left to right with the translation table's phrases
    /// (at most MaxLen symbols each), scores every operation with the feature handler, ends each hypothesis with the
    /// end-of-sentence operation, and keeps the Beam best hypotheses per number of source symbols covered.
    /// Hypotheses with the same output so far are recombined. A forced decode only outputs the given target.
    /// </summary>
    public class MonoDecoder
    {
        class Hyp
        {
            public Hyp Prev;
            public TransOp Op;
            public Context Ctx;
            public Phrase Out;
            public double Score;
        }

        int m_iMaxLen;
        int m_iBeam;
        TranslationTable m_ttable;
        IFeatureHandler m_fh;

        public MonoDecoder(int iMaxLen, TranslationTable ttable, IFeatureHandler fh, int iBeam, IVocab v)
        {
            m_iMaxLen = iMaxLen;
            m_ttable = ttable;
            m_fh = fh;
            m_iBeam = iBeam;
        }

        public MonoDecoder(int iMaxLen, TranslationTable ttable, IFeatureHandler fh, IVocab v)
            : this(iMaxLen, ttable, fh, 10, v)
        {
        }

        public IFeatureHandler FeatHandler
        {
            get { return m_fh; }
        }

        /// <summary>
        /// The best derivation, or an empty one when the table cannot cover the source.
        /// </summary>
        public Derivation Decode(SourceSequence ss)
        {
            return Best(Search(ss, null, 1));
        }

        /// <summary>
        /// The best derivation whose output is liForced, or an empty one.
        /// </summary>
        public Derivation Decode(SourceSequence ss, IList<int> liForced)
        {
            return Best(Search(ss, liForced, 1));
        }

        /// <summary>
        /// Up to iNBest derivations with different outputs, the best first.
        /// </summary>
        public List<Derivation> NBestDecode(SourceSequence ss, int iNBest)
        {
            return Search(ss, null, iNBest);
        }

        static Derivation Best(List<Derivation> l)
        {
            return l.Count > 0 ? l[0] : new Derivation();
        }

        List<Derivation> Search(SourceSequence ss, IList<int> liForced, int iNBest)
        {
            m_fh.PrepForSentence(ss);
            int n = ss.Count;
            Dictionary<Phrase, Hyp>[] stacks = new Dictionary<Phrase, Hyp>[n + 1];
            for (int i = 0; i <= n; i++)
                stacks[i] = new Dictionary<Phrase, Hyp>();
            Hyp start = new Hyp { Ctx = new Context(m_fh.TgtGramSize, m_fh.BeginOfSentence), Out = new Phrase() };
            stacks[0].Add(start.Out, start);

            for (int i = 0; i < n; i++)
            {
                foreach (Hyp h in Prune(stacks[i]))
                {
                    for (int j = i; j < n && j - i < m_iMaxLen; j++)
                    {
                        Phrase pSrc = new Phrase(i, j, ss);
                        foreach (Phrase pTgt in m_ttable.GetTranslations(pSrc))
                        {
                            if (liForced != null && !Continues(liForced, h.Out, pTgt))
                                continue;
                            Hyp next = Extend(h, new TransOp(i, j, ss, pTgt, h.Ctx));
                            Hyp old;
                            if (!stacks[j + 1].TryGetValue(next.Out, out old) || old.Score < next.Score)
                                stacks[j + 1][next.Out] = next;
                        }
                    }
                }
            }

            List<Hyp> finals = new List<Hyp>();
            foreach (Hyp h in Prune(stacks[n]))
            {
                if (liForced != null && h.Out.Count != liForced.Count)
                    continue;
                finals.Add(Extend(h, new TransOp(ss, Phrase.SingleToken(m_fh.EndOfSentence), h.Ctx)));
            }
            m_fh.Clear();

            List<Derivation> ldRet = new List<Derivation>();
            foreach (Hyp h in finals.OrderByDescending(x => x.Score).Take(iNBest))
            {
                Derivation d = new Derivation();
                for (Hyp cur = h; cur.Op != null; cur = cur.Prev)
                    d.Add(cur.Op);
                d.Reverse();
                ldRet.Add(d);
            }
            return ldRet;
        }

        Hyp Extend(Hyp h, TransOp op)
        {
            op.Score = m_fh.Score(op);
            Hyp next = new Hyp { Prev = h, Op = op, Ctx = h.Ctx.Shift(op.TargetPhrase, m_fh), Score = h.Score + op.Score };
            next.Out = new Phrase();
            next.Out.AddRange(h.Out);
            if (!op.IsEOS())
                next.Out.AddRange(op.TargetPhrase);
            return next;
        }

        IEnumerable<Hyp> Prune(Dictionary<Phrase, Hyp> stack)
        {
            return stack.Values.OrderByDescending(x => x.Score).Take(m_iBeam).ToList();
        }

        static bool Continues(IList<int> liForced, Phrase pOut, Phrase pTgt)
        {
            if (pOut.Count + pTgt.Count > liForced.Count)
                return false;
            for (int k = 0; k < pTgt.Count; k++)
            {
                if (liForced[pOut.Count + k] != pTgt[k])
                    return false;
            }
            return true;
        }
    }
}
