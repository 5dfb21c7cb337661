/*
 * Holds the same table as the dictionary version, but packs each pair's count (First) and
 * probability (Second) into one entry of a preallocated AddOnlyHash.
 */
using System.Collections.Generic;
using Common.Collections;

namespace Common.MT.WordAlignment
{
	class SmallerModelOneStorage : ITTableStorage, IWordTranslationModel
	{
		/// <summary>
		/// This class adapts my model 1 code to the IP Algorithm
		/// </summary>
		public AddOnlyHash<Pair<int, int>, Pair<float, float>> m_dictCProb = new AddOnlyHash<Pair<int, int>, Pair<float, float>>(60678109);
		public AddOnlyHash<int, float> m_dictLambda = new AddOnlyHash<int, float>(1048583);

		/// <summary>
		/// No entry is removed. Counts are zeroed while keys and probabilities stay, using a copied
		/// key list while each entry is rewritten.
		/// </summary>
		public void ClearLambdaC()
		{
			m_dictLambda.Clear();
			List<Pair<int, int>> l = new List<Pair<int, int>>(m_dictCProb.Keys);
			foreach (Pair<int, int> p in l)
				m_dictCProb[p] = new Pair<float, float>(0,m_dictCProb[p].Second);
		}
		public void AddToC(int iSource, int iTarget, float dVal)
		{
			Pair<int, int> p = new Pair<int, int>(iSource, iTarget);
			Pair<float, float> fOld = new Pair<float,float>(0,0);
			m_dictCProb.TryGetValue(p, out fOld);
			m_dictCProb[p] = new Pair<float,float>(fOld.First + dVal, fOld.Second);
		}
		public float GetC(int iSource, int iTarget)
		{
			Pair<int, int> p = new Pair<int, int>(iSource, iTarget);
			return m_dictCProb[p].First;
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
		/// Lists every stored pair, including pairs whose count or probability has been zeroed.
		/// </summary>
		public IEnumerable<Pair<int, int>> Keys()
		{
			return m_dictCProb.Keys;
		}
		/// <summary>
		/// Mirrors ClearLambdaC: zeroes the probabilities and keeps the counts.
		/// </summary>
		public void ClearProbs()
		{
			List<Pair<int, int>> l = new List<Pair<int, int>>(m_dictCProb.Keys);
			foreach (Pair<int, int> p in l)
				m_dictCProb[p] = new Pair<float, float>(m_dictCProb[p].First, 0);
		}
		/// <summary>
		/// Keeps any existing count; a new pair enters with count 0.
		/// </summary>
		public void SetProb(Pair<int, int> p, float dVal)
		{
			Pair<float, float> oldVal = new Pair<float,float>(0,0);
			m_dictCProb.TryGetValue(p, out oldVal);
			m_dictCProb[p] = new Pair<float, float>(oldVal.First, dVal);
		}
		/// <summary>
		/// Returns the probability half of the entry; unseen pairs score 0.
		/// </summary>
		public float Prob(int iSource, int iTarget)
		{
			Pair<int, int> p = new Pair<int, int>(iSource, iTarget);
			Pair<float, float> f;
			if (m_dictCProb.TryGetValue(p, out f))
				return f.Second;
			return 0f; //unseen co-occurrence
		}
	}
}
