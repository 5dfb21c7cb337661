/*
 * Pairs a sentence's input tokens with an extra context object that every segment over that
 * sentence shares.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
	public class SemiCRFGlobalContext<O, C>
	{
        public List<O> inputSequence;
        
        /// <summary>
        /// Taken once at construction; later changes to inputSequence don't update it.
        /// </summary>
        public int inputLength;

        public C otherContext;

        public SemiCRFGlobalContext(List<O> input, C otherContext)
		{
            inputSequence = input;
            this.otherContext = otherContext;

            inputLength = input.Count;
        }

        /// <summary>
        /// Tokens joined by tabs with the trailing tab dropped; empty input gives an empty string.
        /// </summary>
        public override string ToString()
        {
            StringBuilder b = new StringBuilder();
            foreach (O a in inputSequence)
            {
                b.Append(a);
                b.Append("\t");
            }
            if (b.Length == 0)
            {
                return "";
            }

            return b.ToString(0, b.Length - 1);
        }
	}
}
