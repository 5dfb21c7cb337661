/*
 * Precomputes three things for one word-aligned sentence pair: which target/source cells are
 * corners of extractable phrase pairs, which phrase bound starts or ends on each target row, and
 * which cells close a phrase anchored at the origin. PhraseCornersForSize does the work by
 * enumerating phrases once through IPhraseExtractor.Phrases with a 50-word source limit.
 * PhraseCorners forwards queries to that table. Queries accept -1 and the sentence lengths as
 * filler positions just outside the grid.
 */
using Common.MT.WordAlignment;
using System;

namespace Common.MT.PhraseExtraction {

    public class PhraseCorners {
        protected readonly PhraseCornersForSize m_corners_local;
        protected readonly PhraseCornersForSize m_corners_hier;

        public PhraseCorners(IPhraseExtractor ipe, WordAlignedPair a) { // in hierarchical models, we don't need m_corners_local
            m_corners_local = null;
            // m_hierWSC is static, so its initializer has already run before this constructor,
            // even though it is declared later in the class.
            m_corners_hier = new PhraseCornersForSize(ipe, a, m_hierWSC, true);
        }

        public bool HasPhraseAt(int iTgt, int iSrc, PhraseEdge pe, bool local) {
            if (!local) {
                return m_corners_hier.HasPhraseAt(iTgt, iSrc, pe);
            } else {
                return m_corners_local.HasPhraseAt(iTgt, iSrc, pe);
            }
        }

        public PhraseBound? PhraseBoundAt(int iTgt, PhraseEdge pe, bool local) {
            if (!local) {
                return m_corners_hier.PhraseBoundAt(iTgt, pe);
            } else {
                return m_corners_local.PhraseBoundAt(iTgt, pe);
            }
        }

        public bool IsGloballyMonotone(int iTgt, int iSrc) {
            return m_corners_hier.IsGloballyMonotone(iTgt, iSrc);
        }

        protected static readonly WordSizeChecker m_hierWSC
            = new WordSizeChecker(50); // the limit on the length of continuous source substring appearing in a rule.

        public class PhraseCornersForSize {
            protected static readonly PhraseBound m_startBound = new PhraseBound(-1, -1, -1, -1);
            protected readonly PhraseBound m_endBound;
            protected readonly bool[,,] m_corners; // 1st dim: target position, 2nd dim: source position, 3rd indicates phrase edge.
            protected readonly bool[,] m_globallyMonotone; // 1st dim: target position, 2nd dim: source position.
            protected readonly PhraseBound?[,] m_phraseBounds; // 1st dim: target position, 2nd dim: 0 or ending corner, 1 or starting corner.

            public PhraseCornersForSize(IPhraseExtractor ipe, WordAlignedPair a, WordSizeChecker wsc, bool checkGlobalMonotone) {
                int tgtLength = a.Targets.Count;
                int srcLength = a.Sources.Count;
                m_phraseBounds = new PhraseBound?[tgtLength, 2];
                m_endBound = new PhraseBound(srcLength, srcLength, tgtLength, tgtLength);
                m_corners = new bool[tgtLength, srcLength, 2];
                m_globallyMonotone = new bool[tgtLength, srcLength];
                // Ranges are half-open, so Second - 1 is the last covered position.
                foreach (var cur in ipe.Phrases(a, wsc, true)) {
                    var p1 = cur; // copy the value
                    // For target [2, 4) and source [5, 7), Starting is marked at (2, 5) and (2,
                    // 6), and Ending at (3, 5) and (3, 6).
                    m_corners[p1.Target.First, p1.Source.First, (int)PhraseEdge.Starting] = true;
                    m_corners[p1.Target.First, p1.Source.Second - 1, (int)PhraseEdge.Starting] = true;
                    m_corners[p1.Target.Second - 1, p1.Source.First, (int)PhraseEdge.Ending] = true;
                    m_corners[p1.Target.Second - 1, p1.Source.Second - 1, (int)PhraseEdge.Ending] = true;

                    // A later phrase with the same starting or ending target row overwrites the
                    // stored bound, so each slot holds the last phrase enumerated there.
                    m_phraseBounds[p1.Target.First, (int)PhraseEdge.Starting] = p1;
                    m_phraseBounds[p1.Target.Second - 1, (int)PhraseEdge.Ending] = p1; // overrides the starting one to an ending one.

                    if (checkGlobalMonotone) {
                        // Only phrases anchored at target 0 and source 0 count; their end cell
                        // then marks that the prefix up to it forms one phrase.
                        if (p1.Target.First == 0 && p1.Source.First == 0) {
                            m_globallyMonotone[p1.Target.Second - 1, p1.Source.Second - 1] = true;
                        }
                    }
                }
            }

            public bool HasPhraseAt(int iTgt, int iSrc, PhraseEdge pe) {
                // Row and column -1 together, and row and column equal to the lengths together,
                // act as virtual start and end corners; any other filler cell, such as (-1, 3),
                // has no phrase.
                if (iTgt == -1 || iSrc == -1 || iTgt == TargetLength() || iSrc == SourceLength()) {
                    // in the filler area
                    return (iTgt == -1 && iSrc == -1) || (iTgt == TargetLength() && iSrc == SourceLength());
                }

                return m_corners[iTgt, iSrc, (int)pe];
            }

            public PhraseBound? PhraseBoundAt(int iTgt, PhraseEdge pe) {
                // Filler rows return fixed sentinel bounds; inside the sentence the result is null
                // when no phrase starts or ends on that row with the given edge.
                if (iTgt == -1) {
                    return m_startBound;
                }
                if (iTgt == TargetLength()) {
                    return m_endBound;
                }

                return m_phraseBounds[iTgt, (int)pe];
            }

            public bool IsGloballyMonotone(int iTgt, int iSrc) {
                // Only the start filler is handled here: (-1, -1) is true and any other cell with
                // -1 is false.
                if (iTgt == -1 || iSrc == -1) {
                    // in the filler area
                    return iTgt == -1 && iSrc == -1;
                }

                return m_globallyMonotone[iTgt, iSrc];
            }

            private int TargetLength() {
                return m_corners.GetLength(0);
            }

            private int SourceLength() {
                return m_corners.GetLength(1);
            }

            /// <summary>
            /// Throws IndexOutOfRangeException naming both positions and the grid size when a cell
            /// lies outside the corner grid; otherwise returns true.
            /// </summary>
            private bool hasGoodBounds(int iTgt, int iSrc) {
                if (iTgt < 0 ||
                    iSrc < 0 ||
                    iTgt >= m_corners.GetLength(0) ||
                    iSrc >= m_corners.GetLength(1)) {
                    throw new IndexOutOfRangeException(
                        string.Format("{0}:{1} not in {2}:{3}\n",
                        iTgt, iSrc, m_corners.GetLength(0), m_corners.GetLength(1)));
                }

                if (iTgt > m_phraseBounds.GetLength(0)) {
                    throw new IndexOutOfRangeException(
                        string.Format("{0} not in {1}\n",
                        iTgt, m_phraseBounds.GetLength(0)));
                }

                return true;
            }
        }
    }
}
