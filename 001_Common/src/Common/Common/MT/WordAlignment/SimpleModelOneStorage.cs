/*
 * Dictionary-backed word translation table keyed by (source, target) word ids: m_dictProb holds
 * probabilities, m_dictC accumulated counts, and m_dictLambda per-target totals.
 */
using System.Collections.Generic;
using Common.Collections;

namespace Common.MT.WordAlignment
{
	class SimpleModelOneStorage : ITTableStorage, IWordTranslationModel
	{
		/// <summary>
		/// This class adapts my model 1 code to the IP Algorithm
		/// </summary>
		public Dictionary<Pair<int, int>, float> m_dictProb = new Dictionary<Pair<int, int>, float>();
		public Dictionary<Pair<int, int>, float> m_dictC = new Dictionary<Pair<int, int>, float>();
		public Dictionary<int, float> m_dictLambda = new Dictionary<int, float>();

		public void ClearLambdaC()
		{
			m_dictLambda.Clear();
			m_dictC.Clear();
		}
		/// <summary>
		/// A missing pair starts from 0, because TryGetValue leaves the out value at default.
		/// </summary>
		public void AddToC(int iSource, int iTarget, float dVal)
		{
			Pair<int, int> p = new Pair<int, int>(iSource, iTarget);
			float fOld = 0;
			m_dictC.TryGetValue(p, out fOld);
			m_dictC[p] = fOld + dVal;
		}
		/// <summary>
		/// Throws KeyNotFoundException for a pair never counted; GetLambda does the same for an
		/// unseen target.
		/// </summary>
		public float GetC(int iSource, int iTarget)
		{
			Pair<int, int> p = new Pair<int, int>(iSource, iTarget);
			return m_dictC[p];
		}
		public void AddToLambda(int iTarget, float dVal)
		{
			float fOld = 0;
			m_dictLambda.TryGetValue(iTarget, out fOld);
			m_dictLambda[iTarget] = fOld + dVal;
		}
		public float GetLambda(int iTarget)
		{
			return m_dictLambda[iTarget];
		}
		/// <summary>
		/// Lists only pairs with counts, not pairs that only have a probability.
		/// </summary>
		public IEnumerable<Pair<int, int>> Keys()
		{
			return m_dictC.Keys;
		}
		public void ClearProbs()
		{
			m_dictProb.Clear();
		}
		public void SetProb(Pair<int, int> p, float dVal)
		{
			m_dictProb[p] = dVal;
		}
		/// <summary>
		/// Pairs without a stored probability score 0.
		/// </summary>
		public float Prob(int iSource, int iTarget)
		{
			Pair<int, int> p = new Pair<int, int>(iSource, iTarget);
			float f;
			if (m_dictProb.TryGetValue(p, out f))
				return f;
			return 0f; //unseen co-occurrence
		}
	}
}
