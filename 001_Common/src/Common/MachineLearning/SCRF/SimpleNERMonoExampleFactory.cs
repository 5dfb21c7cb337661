/*
 * Enumerates labelled segments of one sentence for a semi-Markov CRF. Observed examples are built
 * directly from the given segments. Candidate examples starting at a position are limited to spans
 * that match a target entity of the sentence, plus single-token segments for each non-entity
 * label.
 */
using System;
using System.Collections.Generic;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
    class SimpleNERMonoExampleFactory : IExampleFactory<string, string, Sentence>
    {
        private int m_maxEntityLength;
        private List<String> m_possibleEntityLabels;
        private List<String> m_possibleNonEntityLabels;
        public SimpleNERMonoExampleFactory(int maxLen, List<String> possibleE, List<String> possibleNonE)
        {
            m_maxEntityLength = maxLen;
            m_possibleEntityLabels = possibleE; ;
            m_possibleNonEntityLabels = possibleNonE;
        }

        /// <summary>
        /// Converts inclusive start and end positions to a length, e.g. 4 to 6 gives length 3.
        /// </summary>
        public IEnumerable<SemiCRFExample<string, string, Sentence>> GetObservedExamples(List<Segment<string>> segments, SemiCRFGlobalContext<string, Sentence> context)
        {
            foreach (Segment<string> segment in segments)
            {
                yield return new SemiCRFExample<string, string, Sentence>(segment.startPos, segment.endPos - segment.startPos + 1, context, segment.label);
            }
        }

        /// <summary>
        /// Caps the span so it stays inside the sentence: with inputLength 10, start 7 and maximum
        /// length 5, maxLength becomes 3, covering positions 7 to 9. Entity labels are offered only
        /// for lengths where GetTargetEntityByIndex finds an entity. Non-entity labels always get
        /// one-token segments, so every position has a candidate whenever that list is non-empty.
        /// </summary>
        public IEnumerable<SemiCRFExample<string, string, Sentence>> GetPossibleExamples(int startPosition, SemiCRFGlobalContext<string, Sentence> context)
        {
            int maxLength = m_maxEntityLength;
            if (startPosition + maxLength >= context.inputLength)
            {
                maxLength = context.inputLength - startPosition;
            }
            for (int length = 1; length <= maxLength; length++)
            {
                if (context.otherContext.GetTargetEntityByIndex(startPosition, length) != null)
                {
                    foreach (string label in m_possibleEntityLabels)
                    {
                        yield return new SemiCRFExample<string, string, Sentence>(startPosition, length, context, label);
                    }
                }
            }
            foreach (string label in m_possibleNonEntityLabels)
            {
                yield return new SemiCRFExample<string, string, Sentence>(startPosition, 1, context, label);
            }
        }

        public int MaxSegmentLength
        {
            get { return m_maxEntityLength; }
        }
    }
}
