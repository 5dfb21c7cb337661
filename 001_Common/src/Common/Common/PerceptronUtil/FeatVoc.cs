/*
 * Feature is a growable sequence of int tokens with content-based equality and hashing, so equal
 * sequences can serve as the same dictionary key. FeatVoc maps each distinct Feature to a dense
 * int code and back through a dictionary and a list kept in step. While unlocked, its indexer
 * assigns a code to any unseen feature, reusing released codes first in the order they were
 * released. While locked, it returns -1 for unknown features. A Feature must not be changed after
 * it is used as a key, since its hash is computed from its current tokens.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Common.Text;

namespace Common.PerceptronUtil {
    public class Feature {
        // Instance Members
        int iCount = 0;
        /// <summary>
        /// Returns the next free slot index and advances the count; when the count reaches
        /// capacity, capacity grows tenfold and the slots before the returned index are copied
        /// over.
        /// </summary>
        int IncCount {
            get {
                int iRet = iCount;
                iCount += 1;
                if (iCount >= iMax) {
                    iMax *= 10;
                    int[] iNew = new int[iMax];
                    for (int i = 0; i < iRet; ++i) iNew[i] = iToks[i];
                    iToks = iNew;
                }
                return iRet;
            }
        }
        int iMax = 20;
        const int iInit = 20;
        public int Count {
            get {
                return iCount;
            }
        }
        int[] iToks = new int[20];
        public Feature() {
        }
        public Feature(int iTok) {
            iToks[IncCount] = iTok;
        }
        public Feature(string s, IVocab v) {
            int[] a = VocabUtils.TokenizeToArray(s,v);
            for (int i = 0; i < a.Length; ++i) iToks[IncCount] = a[i];
        }
        public Feature(Feature f) {
            for (int i = 0; i < f.iCount; ++i) iToks[IncCount] = f.iToks[i];
        }
        public void Append(Feature f) {
            for (int i = 0; i < f.Count; ++i) iToks[IncCount] = f.iToks[i];
        }
        public void Append(IList<int> p) {
            for (int i = 0; i < p.Count; ++i) iToks[IncCount] = p[i];
        }
        public void Append(int iTok) {
            iToks[IncCount] = iTok;
        }
        /// <summary>
        /// Only the count is reset; capacity and the old array contents are kept and overwritten by
        /// later appends.
        /// </summary>
        public void Reset() {
            iCount = 0;
        }
        /// <summary>
        /// Two features are equal when they hold the same number of tokens with the same values in
        /// order; capacity is ignored.
        /// </summary>
        public override bool Equals(object obj) {
            if (!(obj is Feature)) return false;
            return EqualCheck((Feature)obj);
        }
        bool EqualCheck(Feature f) {
            if (Count != f.Count) return false;
            for (int i = 0; i < Count; ++i) {
                if (iToks[i] != f.iToks[i]) return false;
            }
            return true;
        }
        /// <summary>
        /// Folds the tokens as a base-37 polynomial; e.g. [2,3] gives (0*37+2)*37+3 = 77.
        /// </summary>
        public override int GetHashCode() {
            int iRet = 0;
            for (int i = 0; i < Count; ++i) {
                iRet *= 37;
                iRet += iToks[i];
            }
            return iRet;
        }
        public string PrettyPrint(IVocab v) {
            StringBuilder sb = new StringBuilder();
            bool bFirst = true;
            for (int i = 0; i < Count; ++i) {
                if (bFirst) bFirst = false; else sb.Append(" ");
                sb.Append(v[iToks[i]]);
            }
            return sb.ToString();
        }
    }

    public class FeatVoc {
        protected bool bLocked = false;
        /// <summary>
        /// Code-to-feature list and feature-to-code dictionary; a code is the feature's index in
        /// lCodeFeats.
        /// </summary>
        Dictionary<Feature, int> dFeatCodes = new Dictionary<Feature, int>();
        List<Feature> lCodeFeats = new List<Feature>();

        /// <summary>
        /// Queue of freed codes, with a dictionary for quick membership checks, so one code is
        /// never queued twice.
        /// </summary>
        Queue<int> qReleasedCodes = new Queue<int>();
        Dictionary<int, bool> dReleashedHash = new Dictionary<int, bool>();

        /// <summary>
        /// -1 is the unknown code, and this[-1] returns fUnk instead of indexing the list.
        /// </summary>
        protected int iUnk = -1;
        protected Feature fUnk = new Feature(-1);

        public FeatVoc() {
        }

        /// <summary>
        /// The maps are new, but the Feature objects in them are shared with the source vocabulary.
        /// </summary>
        public FeatVoc(FeatVoc fvCopy) {
            dFeatCodes = new Dictionary<Feature,int>(fvCopy.dFeatCodes);
            lCodeFeats = new List<Feature>(fvCopy.lCodeFeats);
            bLocked = fvCopy.bLocked;
        }
        public void Lock() {
            bLocked = true;
        }
        public void Unlock() {
            bLocked = false;
        }
        public bool IsLocked {
            get { return bLocked; }
        }
        public int VocabSize {
            get { return lCodeFeats.Count; }
        }
        public Feature this[int i] {
            get {
                if (i == iUnk) return fUnk;
                return lCodeFeats[i];
            }
        }
        /// <summary>
        /// Same as the indexer getter, except that it throws when locked instead of returning the
        /// unknown code.
        /// </summary>
        public int Encode(Feature f) {
            if (bLocked) throw new Exception("Don't encode on a locked vocab, oh no.");
            return this[f];
        }
        
        /// <summary>
        /// Codes that are out of range or already released are ignored. The slot holds an empty
        /// Feature until a new feature reuses the code.
        /// </summary>
        public void Release(int iCode) {
            if (iCode >= 0 && iCode < lCodeFeats.Count && !dReleashedHash.ContainsKey(iCode)) {
                dFeatCodes.Remove(this[iCode]);
                lCodeFeats[iCode] = new Feature();
                qReleasedCodes.Enqueue(iCode);
                dReleashedHash.Add(iCode, true);
            }
        }
        public int this[Feature f] {
            get {
                if (bLocked) {
                    int k;
                    if (dFeatCodes.TryGetValue(f, out k)) {
                        return k;
                    } else {
                        return iUnk;
                    }
                } else {
                    
                    int iKey = 0;
                    if (dFeatCodes.TryGetValue(f, out iKey)) {
                        // Already have the key; just return it.
                        return iKey;
                    } else {
                        // Need to add the feat to the vocab.
                        if (object.ReferenceEquals(f,fUnk)) {
                            // Don't add the unk feature!
                            return iUnk;
                        }
                        // Released codes are reused first, oldest first, before the list is grown;
                        // e.g. after releasing 4 and then 2, the next two new features get 4 and
                        // then 2.
                        if (qReleasedCodes.Count > 0) {
                            // Reuse the code for a previously released index.
                            iKey = qReleasedCodes.Dequeue();
                            dReleashedHash.Remove(iKey);
                            lCodeFeats[iKey] = f;
                        } else {
                            // We need one more code.
                            iKey = lCodeFeats.Count;
                            lCodeFeats.Add(f);
                        }
                        dFeatCodes[f] = iKey;
                        return iKey;
                    }
                }
            }
            // Binds a feature to a chosen code, padding the list with nulls up to that index.
            // Re-binding to the same code does nothing, and binding to a different code throws.
            set {
                int i;
                if (dFeatCodes.TryGetValue(f, out i)) {
                    if (i != value) {
                        throw new Exception("Can't remap existing vocab item!");
                    }
                } else {
                    if (bLocked) throw new Exception("Vocabulary is locked; cannot add entries.");
                    while (lCodeFeats.Count <= value) {
                        lCodeFeats.Add(null);
                    }
                    lCodeFeats[value] = f;
                    dFeatCodes[f] = value;
                }
            }
        }
    }
}
