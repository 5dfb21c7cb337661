/*
 * Scores every source-target pair as 1.0 and provides no key set, returning null from Keys.
 */
using System.Collections.Generic;
using Common.Collections;

namespace Common.MT.WordAlignment
{
	public class UniformWordTranslationModel : IWordTranslationModel
	{
		#region IWordTranslationModel Members

		public float Prob(int iSource, int iTarget)
		{
			return 1.0f;
		}

		public IEnumerable<Pair<int, int>> Keys()
		{
			return null;
		}

		#endregion
	}
}
