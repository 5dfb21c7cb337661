using System;

using Common.Numeric;
using Common.Utils;

namespace Common.Optimization {
	/// <summary>
	/// Wraps a differentiable function and does numerical gradient checks on it.
	/// </summary>
	public class GradientCheck : IDifferentiableFunction {
		public bool Verbose;

		private IDifferentiableFunction m_fnInner;

	    /// <summary>
	    /// Below this gradient norm, no checks run and the inner value is returned at once.
	    /// </summary>
	    public double MinimumGradientNorm = 0.1;
		/// <summary>
		/// Initial step size along the gradient.
		/// We first try initial alpha, then change it by some factor.
		/// </summary>
		public double InitialAlpha = -1;

		/// <summary>
		/// How much to change the step size by, when checking.
		/// </summary>
		/// <seealso cref="InitialAlpha"/>
		public double StepIncrement = .1;
		
		/// <summary>
		/// With the defaults, alpha runs -1, -0.1, -0.01, ... until it rises above FinalAlpha.
		/// StepIncrement must lie between 0 and 1, and InitialAlpha must not exceed FinalAlpha &lt;
		/// 0, for both loops to end.
		/// </summary>
		public double FinalAlpha = -1e-10;

		/// <summary>
		/// Whether to suppress logging of the checks.
		/// </summary>
		public bool Quiet = true;

		public GradientCheck(IDifferentiableFunction fn) {
			m_fnInner = fn;
		}

		/// <summary>
		/// For implementing IDifferentiableFunction
		/// </summary>
		public double ValueAt(double[] input, double[] gradient) {
			// The inner function fills gradient. The returned value is always the inner value at
			// input, whatever the checks find.
			double fVal = m_fnInner.ValueAt(input, gradient);

			if (!Quiet) {
				Logger.WriteLine();
			}

			double gradNorm = Math.Sqrt(MyMath.DotProduct(gradient, gradient));
			if (gradNorm < MinimumGradientNorm) {
				if (!Quiet) {
					Logger.WriteLine( "[gradcheck] norm of gradient ({0}) is below threshold ({1}); not running checks.", gradNorm, MinimumGradientNorm);
				}
				return fVal; 
			}
		
			if (!Quiet) {
			    Logger.WriteLine("[gradcheck] f(x) = {0}; |grad f(x)| = {1}", fVal, gradNorm);
			}

			double[] testInput = (double[])input.Clone();
			double[] testGradient = (double[])gradient.Clone(); // initialized by ValueAt below

			// A decrease in f along the negative gradient is taken as a pass.
			double alpha = InitialAlpha;
			// scale by the gradient.
			while( alpha <= FinalAlpha) {
				MyMath.Fill(testGradient, 0);
				MyMath.AffineTransform(input, gradient, alpha, testInput);
				double testOutput = m_fnInner.ValueAt(testInput, testGradient);

				if( !Quiet ) {
				    Logger.WriteLine("[gradcheck] f(x + {0} * grad) = {1}", alpha, testOutput);

				}

				if( testOutput < fVal ) {
					if( !Quiet )
						                    Logger.WriteLine("[gradcheck] Decreased; looks okay.");
					return fVal;
				}

				alpha *= StepIncrement;
			}

			if( !Quiet )
				Logger.WriteLine("[gradcheck] Can't find increase; checking opposite direction.");

			// if we get here, we couldn't verify that the gradient is correct;
			// we should see if the opposite gradient direction is better.
			alpha = -FinalAlpha;
			// Steps along the positive gradient, growing from -FinalAlpha to -InitialAlpha. A
			// decrease here is reported even when Quiet is set.
			while( alpha <= -InitialAlpha ) {
				MyMath.Fill(testGradient, 0);
				MyMath.AffineTransform(input, gradient, alpha, testInput);
				double testOutput = m_fnInner.ValueAt(testInput, testGradient);

				if( !Quiet )
					Logger.WriteLine("[gradcheck] f(x + {0} * grad) = {1}", alpha, testOutput);

				if( testOutput < fVal ) {
					Logger.WriteLine("[gradcheck] ERROR: found increase along opposite of gradient!");
					return fVal;
				}

				// note - reverse StepIncrement from above.
				alpha /= StepIncrement;
			}

			Logger.WriteLine("[gradcheck] WARNING: No decrease found along gradient direction");
			
			return fVal;
		}
	}
}
