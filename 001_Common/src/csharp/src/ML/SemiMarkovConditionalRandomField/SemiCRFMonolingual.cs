/*
 * Turns Sentences into a gold segmentation plus a global context. Each gold entity becomes one
 * segment carrying its tag, and every token outside the entities becomes a one-token "O" segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
	// this builds a semiCRF extractor that simply uses a one-hot encoding of the 
	// given vocabulary.
	class SemiCRFMonolingual
	{
		public SemiCRFMonolingual()
		{
		}

		/// <summary>
		/// Lazily yields one parsed example per sentence as the sequence is enumerated.
		/// </summary>
		public IEnumerable<Pair<List<Segment<string>>, SemiCRFGlobalContext<string, Sentence>>> Data(IEnumerable<Sentence> data)
		{
			foreach (Sentence sent in data)
			{
				yield return ParseExample(sent);
			}
		}

		public Pair<List<Segment<string>>, SemiCRFGlobalContext<string, Sentence>> ParseExample(Sentence sPair)
		{
			string[] stringInput = sPair.Words;
			List<string> sinput = new List<string>(stringInput);

			SemiCRFGlobalContext<string, Sentence> context = new SemiCRFGlobalContext<string, Sentence>(
				sinput, sPair);

			// Entity segments come first in gold order, followed by "O" singletons by position, so
			// the list is not sorted by start.
			List<Segment<string>> hidden = new List<Segment<string>>();
            List<Entity> golds = sPair.GoldEntities;

			HashSet<int> positions = new HashSet<int>();

			foreach (Entity g in golds)
			{
				string tag = g.tag;
				int[] thepos = g.GetPositions();
				int pBegin = thepos[0];
				int pEnd = thepos[thepos.Length-1];

				// Marks every index from the first to the last position as covered, so no "O"
				// segment is made inside an entity's range.
				for (int j = pBegin; j <= pEnd; j++)
				{
					positions.Add(j);
				}

				hidden.Add(new Segment<string>(pBegin, pEnd, tag));
			}
			for (int i = 0; i < stringInput.Length; i++)
			{
				if (!positions.Contains(i))
				{
					hidden.Add(new Segment<string>(i, i, "O"));
				}
			}

			return new Pair<List<Segment<string>>, SemiCRFGlobalContext<string, Sentence>>(hidden, context);
		}

		/// <summary>
		/// Finds the first entity marked gold that starts at iBegin and returns its last position
		/// and tag; otherwise returns the one-token span at iBegin with "O".
		/// </summary>
		public void GetExample(List<Entity> entities, int iBegin, out int iEnd, out string tag)
		{
			iEnd = iBegin;
			tag = "O";
			foreach (Entity e in entities)
			{
				int[] thepos = e.GetPositions();
				if (e.Isgold)
				{
					if (thepos[0] == iBegin)
					{
						iEnd = thepos[thepos.Length-1];
						tag = e.GetTag();
						return;
					}
				}
			}
		}
	}
}
