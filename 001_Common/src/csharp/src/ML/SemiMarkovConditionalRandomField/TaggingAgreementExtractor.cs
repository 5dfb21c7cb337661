/*
 * Produces a feature that rewards a candidate segment whose span and label match the sentence's
 * gold segmentation. It yields no boolean features and a single real feature, "C-Match". The gold
 * segmentation is rebuilt only when a different sentence object arrives, so consecutive calls for
 * one sentence reuse it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
    class TaggingAgreementExtractor : IFeatureGenerator<SemiCRFExample<string, string, Sentence>>
    {
        Dictionary<Pair<int,int>, string> m_givenLabels;
        string m_otherLabel = "O";
         
        string fName = "C-Match";
        double matchValue;

        Sentence m_lastSentence;

        public void SetGiven(List<Segment<string>> segments)
        {
            m_givenLabels = new Dictionary<Pair<int, int>, string>();
            // Each match is worth -1 divided by the number of gold segments, so 4 segments give
            // -0.25; an empty list gives negative infinity.
            matchValue = -1.0/(segments.Count);

            foreach (Segment<string> seg in segments)
            {
                // Dictionary.Add throws if two segments share the same start and end.
                m_givenLabels.Add(
                    new Pair<int, int>(seg.startPos, seg.endPos),
                    seg.label);
            }
        }

        #region IFeatureGenerator<SemiCRFExample<string,string,Sentence>> Members

        public IEnumerable<string> GetBoolFeatures(SemiCRFExample<string, string, Sentence> instance)
        {
            yield break;
        }

        public IEnumerable<RealFeature> GetRealFeatures(SemiCRFExample<string, string, Sentence> instance)
        {
            // Compares references, so a new Sentence object triggers a rebuild even when its
            // content equals the last one.
            if (!Object.ReferenceEquals(instance.context.otherContext, m_lastSentence))
            {
                m_lastSentence = instance.context.otherContext;

                List<Entity> entities = m_lastSentence.GoldEntities;
                HashSet<int> positions = new HashSet<int>();
                foreach (Entity g in entities)
                {
                    foreach (int i in g.GetPositions())
                    {
                        positions.Add(i);
                    }
                }
                // Builds gold entity spans plus an "O" segment for each token that no entity
                // covers.
                List<Segment<string>> ourLabels = new List<Segment<string>>();
                foreach (Entity g in entities)
                {
                    int[] thepos = g.GetPositions();
                    int pBegin = thepos[0];
                    int pEnd = thepos[thepos.Length - 1];
                    ourLabels.Add(new Segment<string>(pBegin, pEnd, g.tag));
                }

                for (int i = 0; i < m_lastSentence.Words.Length; i++)
                {
                    if (!positions.Contains(i))
                    {
                        ourLabels.Add(new Segment<string>(i, i, m_otherLabel));
                    }
                }

                SetGiven(ourLabels);
            }
            string goldLabel = m_otherLabel;
            bool found = true;
            // The end is start + length - 1 so the key matches the inclusive (start, end) pairs; a
            // failed lookup leaves goldLabel null, hence the reset to "O".
            if (!m_givenLabels.TryGetValue(new Pair<int, int>(instance.startPosition, instance.length+instance.startPosition-1),
                out goldLabel))
            {
                goldLabel = "O";
                found = false;
            }
            double val = 0.0;
            // The value is matchValue only when both the span and the label match exactly,
            // otherwise 0.
            if (found && goldLabel.Equals(instance.currentLabel))
            {
                val = matchValue;
            }
            yield return new RealFeature(fName, val);
        }
        #endregion
    }
}
