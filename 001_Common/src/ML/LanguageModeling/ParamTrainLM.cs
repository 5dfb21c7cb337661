/*
 * Holds language-model training settings as public fields with defaults, and prints them by
 * reflection in ToString. CheckLegalParam validates the settings and also rewrites several of
 * them, so it should run before any of them are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Common.LanguageModeling
{
    [Serializable()]
    public class ParamTrainLM 
    {
        public int MaxOrder = 4;
        public int[] NGramMinFreq = new int[4];
        public bool CountBasedPruning = true;
        public bool SkipTags = true;

        public bool PruneEndTransition = true;
    
        public bool EntropyPruning;
        public double Discount = 0.7;

        public bool RenormBackoff = true;
        public bool FastVQ = false;
        public bool UniformlyFilledVQ = false;
        public bool NewVQCollection = true;
        public bool UnifyBE = true;

        public int VocabSize;
        public bool LargeVocabBug = false;
        public int MinVocabFreq;

        public int MaxWordLength;
        public bool VocabUseCultureHeuristic;
        public System.Text.Encoding WbrEncoding = System.Text.Encoding.Unicode;
        public bool DedupPosTags;
        public bool AddSentEnd;
        /// <summary>
        /// Number of desired VQ bins
        /// </summary>
        public int VQSize = 256;
        public double OOVPenalty;
        
        public ParamTrainLM()
        {
        }

		/// <summary>
		/// Lists every public instance field as "name = value", one per line. Int arrays print as
		/// space-separated values, and the encoding prints by its WebName. Properties such as
		/// UseVocabSize are not fields, so they do not appear.
		/// </summary>
		public override string ToString()
		{

			List<string> flist = new List<string>();

			// enumerate fields using reflection
			foreach (System.Reflection.FieldInfo fi in typeof(ParamTrainLM).GetFields())
			{
				if (!fi.IsStatic)
				{
					string s = "";
					if (fi.FieldType == typeof(int[]))
					{
						int[] arr = (int[])fi.GetValue(this);
						s = fi.Name + " = ";
						for(int i = 0; i < arr.Length; ++i)
						{
							s += arr[i].ToString() + " ";
						}
					}
					else if (fi.FieldType == typeof(System.Text.Encoding))
					{
						s = string.Format("{0} = {1}", fi.Name, (fi.GetValue(this) as System.Text.Encoding).WebName);
					}
					else
					{
						s = string.Format("{0} = {1}", fi.Name, fi.GetValue(this));
					}

					flist.Add(s);
				}
			}

            return string.Join(Environment.NewLine,flist.ToArray()); 
		}

		/// <summary>
		/// Indicates that the vocab must be only of this size. Discard the rest.
		/// If we are not using a size threshold, then indicate this with <code>Int32.MaxValue</code>.
		/// </summary>
		public bool UseVocabSize { get { return (VocabSize > 0 && VocabSize < Int32.MaxValue); } }

	

		/// <summary>
		/// With the defaults, NGramMinFreq is four zeros, so no threshold exceeds 1 and
		/// CountBasedPruning is switched off. That in turn forces RenormBackoff to false, while
		/// Discount 0.7 and VQSize 256 pass unchanged.
		/// </summary>
		public void CheckLegalParam()
        {

            // When set, this overrides the vocabulary filters: no minimum frequency, no
            // word-length limit and no culture heuristic.
            if (LargeVocabBug)
            {
                MinVocabFreq = 0;
                MaxWordLength = Int32.MaxValue;
                VocabUseCultureHeuristic = false;
            }

			if (MaxOrder <= 0)
				throw new Exception(string.Format("Illegal Max NGram Order {0}", MaxOrder));
				

			// If the thresholds are missing or count pruning is off, the threshold for every order
			// is reset to 1.
			if (NGramMinFreq == null || NGramMinFreq.Length == 0 || !CountBasedPruning)
			{
				CountBasedPruning = false;
				NGramMinFreq = new int[MaxOrder];
				for (int i = 0; i < MaxOrder; i++)
				{
					NGramMinFreq[i] = 1;
				}
			}

			if (NGramMinFreq.Length != MaxOrder)
				throw new Exception(string.Format("NGramMinFreq.Length != {0}",MaxOrder));

			bool _NoPruning = true;
			for (int i = 0; i < MaxOrder; i++)
			{
				// Thresholds must not fall as the order rises: [1,2,1] throws because the third
				// entry is below the second.
				if (((i+1) < MaxOrder) && (NGramMinFreq[i + 1] < NGramMinFreq[i]))
					throw new Exception("NGram pruning don't allow holes");
				if (NGramMinFreq[i] > 1)
					_NoPruning = false;
			}

			if (_NoPruning)
				CountBasedPruning = false;

			if (NGramMinFreq[0] > 1)
				throw new Exception("We should never prune unigrams!");

			if ((Discount <= 0) || (Discount >= 1.0))
				throw new Exception("Unreasonable Discount parameter");

			RenormBackoff = (RenormBackoff
				&& CountBasedPruning);

			// This runs before the UniformlyFilledVQ check, so a non-positive VQSize clears
			// UniformlyFilledVQ first and FastVQ stays false.
			if (VQSize <= 0)
                FastVQ = UniformlyFilledVQ = NewVQCollection = false;

			if (UniformlyFilledVQ)
				FastVQ = true;

            

		}
    }
}
