/*
 * Holds a candidate segment of length tokens starting at startPosition with a label, and renders
 * its tokens as text.
 */
namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
	public class SemiCRFExample<L, O, C>
	{
		public int startPosition;
		public int length;

		public SemiCRFGlobalContext<O, C> context;

		public L currentLabel;

		public SemiCRFExample(int start, int length, SemiCRFGlobalContext<O, C> context, L current)
		{
			startPosition = start;
			this.length    = length;
			this.context = context;

			currentLabel = current;
		}

		/// <summary>
		/// Joins items startPosition..startPosition+length-1 with spaces; start 2 and length 3
		/// joins items 2, 3 and 4. The first item is read even when length is 0.
		/// </summary>
		public string GetName()
		{
			string name = context.inputSequence[startPosition].ToString();
			for (int i = startPosition + 1; i < this.startPosition + this.length; ++i)
			{
				name += " " + context.inputSequence[i].ToString();
			}

			return name;
		}
	}
}
