/*
 * Wraps another differentiable function and adds a Gaussian penalty on the parameters. The value
 * gains the sum of x²/(2v²) and each gradient entry gains x/v², where v is the dVariance given to
 * the constructor.
 */
using Common.Numeric;

namespace Common.MachineLearning
{
	public class LogGaussianPriorWrapper : IDifferentiableFunction
	{
		IDifferentiableFunction m_f;
		double m_dVariance;
		double m_dVarianceSquaredInverse;
		public LogGaussianPriorWrapper(IDifferentiableFunction f, double dVariance)
		{
			m_f = f;
			m_dVariance = dVariance;
			m_dVarianceSquaredInverse = 1.0 / (dVariance * dVariance);
		}
		#region IDifferentiableFunction Members

		public double ValueAt(double[] input, double[] gradient)
		{
			// The inner function fills the gradient first, and the penalty terms are then added on
			// top. Example: with dVariance 1, a parameter of 2 adds 2 to the value and 2 to its
			// gradient entry.
			double dVal = m_f.ValueAt(input, gradient);
			for (int i = 0; i < input.Length; i++)
			{
				double d = input[i];
				dVal += d * d * m_dVarianceSquaredInverse / 2.0;
				gradient[i] += d * m_dVarianceSquaredInverse;
			}
			return dVal;
		}

		#endregion
	}
}
