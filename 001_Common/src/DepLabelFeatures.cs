/*
 * Turns one dependency arc into hashed binary feature ids for a linear labeling model, where the
 * arc is the modifier at a position plus the head that the input array gives it. Every id is
 * conjoined with the arc label being scored. GenerateFeatures reads that label from the output
 * view and builds word, affix and POS features for the head, the modifier, its siblings and the
 * tokens between them. It passes each id to an IFeatureConsumer, which either scores or updates
 * weights. Position 0 and the position just past the last token get only one indicator each.
 */
using System;
using System.Linq;

namespace Common.DependencyParsing.DependencyLabeling
{
    //
    // Featurizer for the arc labeling problem
    //
    public class DepLabelFeatures : ISequenceFeaturizer<PreppedSentence, int, int>
    {
        /// <summary>
        /// Each member's integer value is multiplied into the hash, so inserting or reordering
        /// members changes the ids of every later template and stops them matching weights trained
        /// before.
        /// </summary>
        public enum T
        {
	        ROOT,		// Include the token itself, assume it is root
	        LAST,		// Indicator for the position past the last token

	        HeadWord,
	        HeadPre2,
            HeadPre3,
	        HeadSuf2,
            HeadSuf3,
	        HeadPOS,

	        ModWord,
	        ModPre2,
            ModPre3,
	        ModSuf2,
            ModSuf3,
	        ModPOS,

	        HeadModSharePre2,
			HeadModSharePre3,
	        HeadModShareSuf2,
            HeadModShareSuf3,
	        AttLeft,		// Indicate whether it is a left or right attachment, must
	        AttRight,		// be included (do not remove if attachment is 90%/10%)
	        FirstWord,		// Indicator for the first word
	        LastWord, 		// Indicator for the last word

	        LeftWord,
	        LeftPre2,
			LeftPre3,
	        LeftSuf2,
            LeftSuf3,
	        LeftPOS,
	        RightWord,
	        RightPre2,
			RightPre3,
	        RightSuf2,
			RightSuf3,
	        RightPOS,
	        SibSharePos,		// Do the words on either side share a tag
	        BetweenPOS,	// POS of the words between these two tokens
	        BetweenDifferentHead,	// Indicator for tokens between mod and head with
					    // a different head
	        BetweenNonProj,		// Indicator for if the word between two does not point to either
	        ModModCount,
	        FirstMod,
	        LastMod,
	        LeftClosestMod,
	        RightClosestMod,

            HeadModWord,
            HeadModPre2,
            HeadModPre3,
            HeadModSuf2,
            HeadModSuf3,
            HeadModPOS,
        };

        private int _bits;
        private int _contextWidth;
        /// <summary>
        /// Keeps the low bits of a hash; for example bits = 16 gives 65535, so every id, even from
        /// a negative sum, falls in 0..65535.
        /// </summary>
        private int _mask;

        // Multipliers for feature hashing
        private const int P1 = 6079;
        private const int P2 = 36954241;
        private const int P3 = 1306531647;
        private const int P4 = 1011351809;
        private const int P5 = 1909446335;
        private const int P6 = -1772330623;

        public DepLabelFeatures(int bits, int contextWidth)
        {
            _bits = bits;
            _mask = (1 << bits) - 1;
            _contextWidth = contextWidth;
        }

        public int Bits
        {
            get { return _bits; }
        }

        public int ContextWidth
        {
            get { return _contextWidth; }
        }

        /// <summary>
        /// Products can exceed the int range; in the default unchecked context they wrap, and the
        /// mask keeps only the low bits. Example with bits = 16: Fid(2, T.ROOT) is 6079*2 +
        /// 36954241*0 = 12158, which is kept unchanged.
        /// </summary>
        public int Fid(int label, T template)
        {
            return _mask & (P1 * label + P2 * ((int)template));
        }

        public int Fid(int label, T template, int a)
        {
            return _mask & (P1 * label + P2 * ((int)template) + P3 * a);
        }

        public int Fid(int label, T template, int a, int b)
        {
            return _mask & (P1 * label + P2 * ((int)template) + P3 * a + P4 * b);
        }

        public int Fid(int label, T template, int a, int b, int c)
        {
            return _mask & (P1 * label + P2 * ((int)template) + P3 * a + P4 * b + P5 * c);
        }

        /// <summary>
        /// Position 0 is the root, input[pos] is the head index of the token at pos, and y is the
        /// candidate label, so every feature below is learned separately per label.
        /// </summary>
        public void GenerateFeatures(PreppedSentence sent, int[] input, IOutputView<int> output, int pos, IFeatureConsumer ifc)
        {
            // arc label for modifier
            int y = output[pos];

	        // BeamSearch steps from 0 up to input.Length inclusive, so both ends reach this
	        // method; neither end reads the head array.
	        if (pos <= 0) {
		        // We do not score the root, but we do add this indicator
                ifc.AddBinaryFeature(Fid(y, T.ROOT));
                return;
	        }

	        if(pos >= input.Length) {
                // We do not score the last element
                ifc.AddBinaryFeature(Fid(y, T.LAST));
                return;
	        }

	        // The head index is used directly on the sentence arrays, so it must lie inside them.
	        int head = input[pos];

            ifc.AddBinaryFeature(Fid(y, T.HeadWord, sent.Word[head]));
            ifc.AddBinaryFeature(Fid(y, T.HeadPre2, sent.Pre2[head]));
            ifc.AddBinaryFeature(Fid(y, T.HeadPre3, sent.Pre3[head]));
            ifc.AddBinaryFeature(Fid(y, T.HeadSuf2, sent.Suf2[head]));
            ifc.AddBinaryFeature(Fid(y, T.HeadSuf3, sent.Suf3[head]));
            ifc.AddBinaryFeature(Fid(y, T.HeadPOS, sent.POS[head]));
            
            ifc.AddBinaryFeature(Fid(y, T.ModWord, sent.Word[pos]));
            ifc.AddBinaryFeature(Fid(y, T.ModPre2, sent.Pre2[pos]));
            ifc.AddBinaryFeature(Fid(y, T.ModPre3, sent.Pre3[pos]));
            ifc.AddBinaryFeature(Fid(y, T.ModSuf2, sent.Suf2[pos]));
            ifc.AddBinaryFeature(Fid(y, T.ModSuf3, sent.Suf3[pos]));
            ifc.AddBinaryFeature(Fid(y, T.ModPOS, sent.POS[pos]));

            // Head comes before modifier in each call, and the two values get different
            // multipliers, so swapping the roles generally yields a different id.
            ifc.AddBinaryFeature(Fid(y, T.HeadModPre2, sent.Pre2[head], sent.Pre2[pos]));
            ifc.AddBinaryFeature(Fid(y, T.HeadModPre3, sent.Pre3[head], sent.Pre3[pos]));
            ifc.AddBinaryFeature(Fid(y, T.HeadModSuf2, sent.Suf2[head], sent.Suf2[pos]));
            ifc.AddBinaryFeature(Fid(y, T.HeadModSuf3, sent.Suf3[head], sent.Suf3[pos]));
            ifc.AddBinaryFeature(Fid(y, T.HeadModPOS, sent.POS[head], sent.POS[pos]));
            
	        // These indicators fire only when the affix ids are equal; unequal affixes add
	        // nothing.
	        if(sent.Pre2[head] == sent.Pre2[pos])
		        ifc.AddBinaryFeature(Fid(y, T.HeadModSharePre2));

            if (sent.Pre3[head] == sent.Pre3[pos])
                ifc.AddBinaryFeature(Fid(y, T.HeadModSharePre3));

            if (sent.Suf2[head] == sent.Suf2[pos])
                ifc.AddBinaryFeature(Fid(y, T.HeadModShareSuf2));

            if (sent.Suf3[head] == sent.Suf3[pos])
                ifc.AddBinaryFeature(Fid(y, T.HeadModShareSuf3));


            // A head left of the modifier gives AttRight; a token whose head is itself also lands
            // in AttLeft.
            if (head < pos)
                ifc.AddBinaryFeature(Fid(y, T.AttRight));
	        else
                ifc.AddBinaryFeature(Fid(y, T.AttLeft));

            // Position 1 is the first real token because position 0 is the root.
            if (pos == 1)
                ifc.AddBinaryFeature(Fid(y, T.FirstWord));

            if (pos == input.Length - 1)
                ifc.AddBinaryFeature(Fid(y, T.LastWord));

	        // -1 marks a missing sibling and is checked before any indexing.
	        int leftSibling = sent.LeftSibling[pos];

	        // Despite its name, this flag is set by comparing POS tags, when either sibling's tag
	        // equals the modifier's.
	        bool shareSuf = false;
	        if(leftSibling != -1) {
                ifc.AddBinaryFeature(Fid(y, T.LeftWord, sent.Word[leftSibling]));
                ifc.AddBinaryFeature(Fid(y, T.LeftPre2, sent.Pre2[leftSibling]));
                ifc.AddBinaryFeature(Fid(y, T.LeftPre3, sent.Pre3[leftSibling]));
                ifc.AddBinaryFeature(Fid(y, T.LeftSuf2, sent.Suf2[leftSibling]));
                ifc.AddBinaryFeature(Fid(y, T.LeftSuf3, sent.Suf3[leftSibling]));
                ifc.AddBinaryFeature(Fid(y, T.LeftPOS, sent.POS[leftSibling]));

		        if(sent.POS[leftSibling] == sent.POS[pos])
			        shareSuf = true;
	        }

            int rightSibling = sent.RightSibling[pos];
	        if(rightSibling != -1) {
                ifc.AddBinaryFeature(Fid(y, T.RightWord, sent.Word[rightSibling]));
                ifc.AddBinaryFeature(Fid(y, T.RightPre2, sent.Pre2[rightSibling]));
                ifc.AddBinaryFeature(Fid(y, T.RightPre3, sent.Pre3[rightSibling]));
                ifc.AddBinaryFeature(Fid(y, T.RightSuf2, sent.Suf2[rightSibling]));
                ifc.AddBinaryFeature(Fid(y, T.RightSuf3, sent.Suf3[rightSibling]));
                ifc.AddBinaryFeature(Fid(y, T.RightPOS, sent.POS[rightSibling]));
		        if(sent.POS[rightSibling] == sent.POS[pos])
			        shareSuf = true;
	        }

	        if(shareSuf) {
                ifc.AddBinaryFeature(Fid(y, T.SibSharePos));
	        }


	        // Features for the words between the head and the modifier
	        int min = Math.Min(head,pos), max=Math.Max(head,pos);

            // Visits only the tokens strictly between the two; head 2 and modifier 5 visit tokens
            // 3 and 4, and adjacent tokens visit none.
            for (int i = min + 1; i < max; i++)
            {
                ifc.AddBinaryFeature(Fid(y, T.BetweenPOS, sent.POS[i]));
                if (input[i] != head)
                    ifc.AddBinaryFeature(Fid(y, T.BetweenDifferentHead));

                // Check projectivity
                bool proj = false;
                // Walks up the head chain from token i. Reaching head means i lies in head's
                // subtree; reaching -1 means the chain ended without it. The walk needs an acyclic
                // head array whose chains end at -1, or it never stops.
                for (int ii = i; !proj && ii != -1; ii = input[ii])
                {
                    if (ii == head)
                        proj = true;
                }
                if (!proj)
		        ifc.AddBinaryFeature(Fid(y, T.BetweenNonProj));
	        }

	        // Modifier information
            ifc.AddBinaryFeature(Fid(y, T.ModModCount, sent.ModCount[pos]));

	        // No left sibling and no right sibling respectively mark the modifier as first or last
	        // in its sibling chain.
	        if(leftSibling == -1) {
                ifc.AddBinaryFeature(Fid(y, T.FirstMod));
	        }

            if (rightSibling == -1)
            {
                ifc.AddBinaryFeature(Fid(y, T.LastMod));
            }
	        

	        // Fires when the modifier is left of its head and its RightSibling entry is -1 or lies
	        // past the head.
	        if(pos < head) {
		        if(rightSibling == -1 || (rightSibling > head)) {
                    ifc.AddBinaryFeature(Fid(y, T.LeftClosestMod));
		        }
	        }

	        // The mirror case: the modifier is right of its head and its LeftSibling entry is -1
	        // or lies before the head.
	        if(pos > head) {
		        if(leftSibling == -1 || (leftSibling < head)) {
                    ifc.AddBinaryFeature(Fid(y, T.RightClosestMod));
		        }
	        }
        }
    }
}
