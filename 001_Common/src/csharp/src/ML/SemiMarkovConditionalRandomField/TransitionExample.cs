/*
 * Plain holder for a label change from previousLabel to currentLabel at startPosition within a
 * context.
 */
namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
	public class SemiCRFTransitionExample<L, O, C>
	{
		public int startPosition;
		public SemiCRFGlobalContext<O, C> context;

		public L currentLabel;
		public L previousLabel;
	}
}
