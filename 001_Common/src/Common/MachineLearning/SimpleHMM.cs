/*
 * Holds a discrete hidden Markov model with a stop probability per hidden state, and runs
 * inference over sequences of visible symbol indices. Viterbi decoding, the forward likelihood and
 * the joint path score work in log space, while posterior decoding and sampling use plain
 * probabilities. The methods index the probability tables directly without checking them, so they
 * rely on the sizes that CheckConsistency verifies. Both samplers draw from an IRandom through one
 * shared roulette-wheel helper.
 */
using System;
using System.Text;
using System.Collections.Generic;
using Common.Numeric;
using Common.LinearAlgebra;

namespace Common.MachineLearning
{
	/// <summary>
	/// Simple class representing information
	/// needed for an HMM in RAM.
	/// </summary>
	public class SimpleHMM
	{
		/// <summary>
		/// Tables are read as TransitionProbs[from, to] and EmissionProbs[hidden, visible];
		/// InitialProbs and FinalProbs have one entry per hidden state.
		/// </summary>
		public int HiddenStates;
		public int VisibleStates;
		public List<Double> InitialProbs;
		public Matrix<Double> TransitionProbs;
		public List<Double> FinalProbs;
		public Matrix<Double> EmissionProbs;

		private string PrintVector(List<double> ld)
		{
			StringBuilder b = new StringBuilder();
			b.Append("[");
			foreach (double d in ld)
			{
				b.AppendFormat(" {0}", d);
			}
			b.Append(" ]");
			return b.ToString();
		}


		public override string ToString()
		{
			StringBuilder b = new StringBuilder();
			b.AppendFormat("hidden states = {0}, visible states = {1}", HiddenStates, VisibleStates);
			b.AppendLine();
			b.Append("initial state probability vector:");
			b.AppendLine();
			b.Append(PrintVector(InitialProbs));
			b.AppendLine();
			b.Append("transition probability matrix:");
			b.AppendLine();
			b.Append(TransitionProbs.PrettyPrint());
			b.AppendLine();
			b.Append("final state probability vector:");
			b.AppendLine();
			b.Append(PrintVector(FinalProbs));
			b.AppendLine();
			b.Append("emission probabiliy matrix:");
			b.AppendLine();
			b.Append(EmissionProbs.PrettyPrint());
			b.AppendLine();

			return b.ToString();
		}

		/// <summary>
		/// Throws at the first size mismatch, or at the first vector or matrix row whose sum
		/// differs from 1 by more than 1e-9. FinalProbs must sum to 1 across states.
		/// </summary>
		public void CheckConsistency()
		{
			if (this.InitialProbs.Count != HiddenStates)
				throw new Exception("Size of initial prob vector does not match count of hidden states.");

			double d = 0;
			foreach (double d2 in InitialProbs)
			{
				d += d2;
			}
			if (Math.Abs(d - 1) > 1e-9)
				throw new Exception("Initial prob occupation vector is not normalized.");

			if (TransitionProbs.Rows != HiddenStates
				|| TransitionProbs.Cols != HiddenStates)
				throw new Exception("Transition probability matrix size does not match count of hidden states.");

			for (int i = 0; i < this.HiddenStates; i++)
			{
				d = 0;
				for (int j = 0; j < this.HiddenStates; j++)
				{
					d += this.TransitionProbs[i, j];
				}
				if (Math.Abs(d - 1) > 1e-9)
					throw new Exception("Transition probability matrix is not normalized.");
			}

			if (FinalProbs.Count != HiddenStates)
				throw new Exception("Size of final prob vector does not match count of hidden states.");

			d = 0;
			foreach (double d2 in FinalProbs)
			{
				d += d2;
			}
			if (Math.Abs(d - 1) > 1e-9)
				throw new Exception("Final prob occupation vector is not normalized.");

			if (EmissionProbs.Rows != HiddenStates || EmissionProbs.Cols != VisibleStates)
				throw new Exception("Emission probability matrix is not correctly sized.");

			for (int h = 0; h < HiddenStates; h++)
			{
				d = 0;
				for (int v = 0; v < VisibleStates; v++)
				{
					d += EmissionProbs[h, v];
				}
				if (Math.Abs(d - 1) > 1e-9)
					throw new Exception("Emission probability matrix is not normalized.");
			}
		}

		/// <summary>
		///
		/// </summary>
		/// <param name="liVisible"></param>
		/// <param name="dLogprob"></param>
		/// <returns></returns>
		public List<int> ViterbiHidden(List<int> liVisible, out double dLogprob)
		{
			// An empty sequence returns an empty path with log probability 0.
			if (liVisible.Count == 0)
			{
				dLogprob = 0;
				return new List<int>();
			}

			dLogprob = Double.NegativeInfinity;

			// viterbi matrix
			Matrix<Double> dVit = new Matrix<Double>(liVisible.Count, HiddenStates);

			// backpointer matrix
			Matrix<int> iBack = new Matrix<int>(liVisible.Count, HiddenStates);

			// initialize
			for (int h = 0; h < HiddenStates; h++)
			{
				// A zero probability becomes negative infinity, which rules the state out without
				// a special case.
				dVit[0, h] = Math.Log(InitialProbs[h])
					+ Math.Log(EmissionProbs[h, liVisible[0]]);
			}

			// do forward algorithm
			for (int v = 1; v < liVisible.Count; v++)
			{
				// do for each hidden state
				for (int h = 0; h < HiddenStates; h++)
				{
					// find max of previous stage
					Double dMax = Double.NegativeInfinity;
					// Stays -1 if every predecessor scores negative infinity.
					int iMaxJ = -1;
					for (int j = 0; j < HiddenStates; j++)
					{
						Double d = dVit[v - 1, j] + Math.Log(TransitionProbs[j, h]);
						if (d > dMax)
						{
							dMax = d;
							iMaxJ = j;
						}
					}

					// set value for this stage
					dVit[v, h] = dMax + Math.Log(EmissionProbs[h, liVisible[v]]);
					iBack[v, h] = iMaxJ;
				}
			}

			// go to last stage
			int iTransition = -1;
			// The best end state also includes its stop probability.
			Double dLastMax = Double.NegativeInfinity;
			for (int h = 0; h < HiddenStates; h++)
			{
				Double d = dVit[liVisible.Count - 1, h]
					+ Math.Log(FinalProbs[h]);
				if (d > dLastMax)
				{
					dLastMax = d;
					iTransition = h;
				}
			}
			dLogprob = dLastMax;

			// backtrace to first stage
			List<int> liHidden = new List<int>(liVisible.Count);

			// updating followed by adding makes sure the
			// last value has no update (because it is
			// only needed for an add)
			for (int i = liVisible.Count - 1; i >= 0; i--)
			{
				// For 3 observations ending in state 2, this adds 2, then iBack[2, 2], then
				// iBack[1] of that; the reversal puts them in time order.
				liHidden.Add(iTransition);

				if (i > 0)
					iTransition = iBack[i, iTransition];
			}
			liHidden.Reverse();

			return liHidden;
		}

		/// <summary>
		/// Same recursion as ViterbiHidden, but it log-adds over predecessors where Viterbi takes
		/// the maximum. An empty sequence gives 0.
		/// </summary>
		public double DataLogprob(List<int> liVisible)
		{
			if (liVisible.Count == 0)
				return 0;

			// forward matrix
			Matrix<Double> dAlpha = new Matrix<Double>(liVisible.Count, HiddenStates);

			// initialize
			for (int h = 0; h < HiddenStates; h++)
			{
				dAlpha[0, h] = Math.Log(InitialProbs[h])
					+ Math.Log(EmissionProbs[h, liVisible[0]]);
			}

			// do forward algorithm
			for (int v = 1; v < liVisible.Count; v++)
			{
				// do for each hidden state
				for (int h = 0; h < HiddenStates; h++)
				{
					// sum over previous stage
					Double temp = Double.NegativeInfinity;
					for (int j = 0; j < HiddenStates; j++)
					{
						// The running total starts at negative infinity, which is log 0, so the
						// first LogAdd yields the first term.
						temp = s_logAdd.LogAdd(temp, dAlpha[v - 1, j] + Math.Log(TransitionProbs[j, h]));
					}

					// set value for this stage
					dAlpha[v, h] = temp + Math.Log(EmissionProbs[h, liVisible[v]]);
				}
			}

			// go to last stage
			Double dLastMax = Double.NegativeInfinity;
			for (int h = 0; h < HiddenStates; h++)
			{
				dLastMax = s_logAdd.LogAdd(dLastMax, dAlpha[liVisible.Count - 1, h] + Math.Log(FinalProbs[h]));
			}

			return dLastMax;
		}

		private static readonly Common.FiniteStateAutomata.ILogAdd s_logAdd = new Common.FiniteStateAutomata.ExactLogAdd();

		/// <summary>
		/// Log probability of one given hidden path together with the visible symbols. liHidden is
		/// read at the same positions as liVisible, and its last entry supplies the stop term.
		/// </summary>
		public double JointDataSeqLogprob(List<int> liVisible, List<int> liHidden)
		{
			if (liVisible.Count == 0)
				return 0;

			double prob = Math.Log(this.InitialProbs[liHidden[0]])
							+ Math.Log(this.EmissionProbs[liHidden[0], liVisible[0]]);

			for (int i = 1; i < liVisible.Count; i++)
			{
				prob += Math.Log(this.TransitionProbs[liHidden[i - 1], liHidden[i]])
							+ Math.Log(this.EmissionProbs[liHidden[i], liVisible[i]]);
			}
			prob += Math.Log(this.FinalProbs[liHidden[liHidden.Count - 1]]);

			return prob;
		}

		/// <summary>
		/// Picks each position's most probable hidden state independently, so the result need not
		/// match the Viterbi path.
		/// </summary>
		public List<int> MaxPosteriorModeDecoder(List<int> liVisible, out Matrix<Double> mPosterior)
		{
			mPosterior = null;

			Matrix<Double> mAlpha = new Matrix<double>(liVisible.Count, HiddenStates);
			Matrix<double> mBeta = new Matrix<double>(liVisible.Count, HiddenStates);

			// initialize matrices
			for (int hs = 0; hs < HiddenStates; hs++)
			{
				mAlpha[0, hs] =
					this.InitialProbs[hs] * this.EmissionProbs[hs, liVisible[0]];
				mBeta[liVisible.Count - 1, hs] = this.FinalProbs[hs];
			}

			// fill alpha and beta matrices
			for (int v = 1; v < liVisible.Count; v++)
			{
				for (int hs = 0; hs < this.HiddenStates; hs++)
				{
					double dAlphaTemp = 0;
					double dBetaTemp = 0;
					// One loop fills alpha row v forward and beta row Count − v − 1 backward. Beta
					// folds in the emission of the following symbol, while alpha includes the
					// emission at its own position.
					for (int next = 0; next < this.HiddenStates; next++)
					{
						dAlphaTemp += mAlpha[v - 1, next]
							* this.TransitionProbs[next, hs];
						dBetaTemp += mBeta[liVisible.Count - v, next]
							* this.TransitionProbs[hs, next]
							* EmissionProbs[next, liVisible[liVisible.Count - v]];
					}

					mAlpha[v, hs] = dAlphaTemp * this.EmissionProbs[hs, liVisible[v]];
					mBeta[liVisible.Count - v - 1, hs] = dBetaTemp;
				}
			}

			// compute posterior and decode
			List<int> liDecode = new List<int>();
			for (int v = 0; v < liVisible.Count; v++)
			{
				int iBestChoice = -1;
				double dBestChoice = Double.NegativeInfinity;
				double dTotalMass = 0;
				for (int hs = 0; hs < HiddenStates; hs++)
				{
					// Alpha times beta is the joint mass of state hs at v. The row is overwritten
					// with it and then normalized; for example, 0.02 and 0.06 become 0.25 and
					// 0.75, and state 1 is chosen.
					double d = mAlpha[v, hs] * mBeta[v, hs];
					dTotalMass += d;
					mAlpha[v, hs] = d;
					if (d > dBestChoice)
					{
						dBestChoice = d;
						iBestChoice = hs;
					}
				}
				liDecode.Add(iBestChoice);
				for (int hs = 0; hs < HiddenStates; hs++)
				{
					mAlpha[v, hs] /= dTotalMass;
				}
			}

			// The reused alpha matrix now holds the per-position posteriors.
			mPosterior = mAlpha;

			return liDecode;
		}

		[CLSCompliant(false)]
		public void GibbsSampleHiddenValues(List<int> liVisible, List<int> liHidden, IRandom r)
		{
			// Resamples every position in place from left to right, each conditioned on its
			// neighbours' current values, so a position already sees the new value on its left.
			// liHidden must hold a full starting path.
			if (liVisible.Count == 0)
				return;

			if (liVisible.Count != liHidden.Count)
				throw new Exception();

			double[] rgdDistribution = new double[this.HiddenStates];

			for (int i = 0; i < liVisible.Count; i++)
			{
				// A single position uses start, emission and stop; the first uses start and the
				// right transition; the last uses the left transition and stop; inner positions
				// use both transitions.
				if (liVisible.Count == 1)
				{
					for (int j = 0; j < this.HiddenStates; j++)
					{
						rgdDistribution[j] =
							this.InitialProbs[j]
							* this.EmissionProbs[j, liVisible[i]]
							* this.FinalProbs[j];
					}
				}
				else if (i == 0)
				{
					for (int j = 0; j < this.HiddenStates; j++)
					{
						rgdDistribution[j] =
							this.InitialProbs[j]
							* this.EmissionProbs[j, liVisible[i]]
							* this.TransitionProbs[j, liHidden[i + 1]];
					}
				}
				else if (i == liVisible.Count - 1)
				{
					for (int j = 0; j < this.HiddenStates; j++)
					{
						rgdDistribution[j] =
							this.TransitionProbs[liHidden[i - 1], j]
							* this.EmissionProbs[j, liVisible[i]]
							* this.FinalProbs[j];
					}
				}
				else
				{
					for (int j = 0; j < this.HiddenStates; j++)
					{
						rgdDistribution[j] =
							this.TransitionProbs[liHidden[i - 1], j] // left
							* this.EmissionProbs[j, liVisible[i]]        // emit
							* this.TransitionProbs[j, liHidden[i + 1]];  // right
					}
				}
				liHidden[i] = this.SampleFromDistribution(rgdDistribution, r);
			}
		}

		[CLSCompliant(false)]
		public List<int> SampleHiddenValues(List<int> liVisible, IRandom r)
		{
			if (liVisible.Count == 0)
			{
				return new List<int>();
			}

			// check input for correctness
			foreach (int i in liVisible)
			{
				if (i < 0 || i >= this.VisibleStates)
					throw new Exception("Invalid input.");
			}

			// beta pass
			Matrix<double> mBetaDP = new Matrix<double>(liVisible.Count, this.HiddenStates);
			// mBetaDP[t, s] is proportional to the chance of the remaining symbols and the stop,
			// given state s at t.
			for (int i = 0; i < this.HiddenStates; i++)
			{
				mBetaDP[liVisible.Count - 1, i] = this.FinalProbs[i];
			}

			for (int timeStep = liVisible.Count - 2; timeStep >= 0; timeStep--)
			{
				double dSum = 0;
				for (int prevState = 0; prevState < this.HiddenStates; prevState++)
				{
					double sum = 0;
					for (int nextState = 0; nextState < this.HiddenStates; nextState++)
					{
						double b = this.EmissionProbs[nextState, liVisible[timeStep + 1]];
						double c = this.TransitionProbs[prevState, nextState];
						double d = mBetaDP[timeStep + 1, nextState];
						sum += b * c * d;
					}
					mBetaDP[timeStep, prevState] = sum;
					dSum += sum;
				}

				// Each row is rescaled to sum to 1 so values do not shrink toward zero. The scale
				// cancels because SampleFromDistribution normalizes by the sum.
				for (int j = 0; j < this.HiddenStates; j++)
				{
					mBetaDP[timeStep, j] /= dSum;
				}
			}

			// sample a path
			List<int> liSamplePath = new List<int>();
			double[] rgdStateVector = new double[this.HiddenStates];
			// The first state is drawn from start times emission times the backward row; each
			// later state conditions on the one just drawn.
			for (int j = 0; j < this.HiddenStates; j++)
			{
				rgdStateVector[j] = this.InitialProbs[j]
									* this.EmissionProbs[j, liVisible[0]]
									* mBetaDP[0, j];
			}

			int previousState = this.SampleFromDistribution(rgdStateVector, r);
			liSamplePath.Add(previousState);

			for (int timeStep = 1; timeStep < liVisible.Count; timeStep++)
			{
				for (int j = 0; j < this.HiddenStates; j++)
				{
					rgdStateVector[j] = this.TransitionProbs[previousState, j]
									* this.EmissionProbs[j, liVisible[timeStep]]
									* mBetaDP[timeStep, j];
				}

				int currentState = this.SampleFromDistribution(rgdStateVector, r);
				liSamplePath.Add(currentState);

				previousState = currentState;
			}

			return liSamplePath;
		}

		/// <summary>
		/// Roulette-wheel draw proportional to the entries, which need not sum to 1.
		/// </summary>
		private int SampleFromDistribution(double[] rgdDist, IRandom r)
		{
			double denom = 0;
			foreach (double d in rgdDist)
			{
				if (d < 0)
					throw new Exception("Bad distribution: some values are less than 0!");
				denom += d;
			}

			// Scales the draw by denom / UInt32.MaxValue, so a draw of UInt32.MaxValue maps to the
			// full mass.
			double d2 = r.NextRandom() * denom / UInt32.MaxValue;

			// Example: [0.2, 0.5, 0.3] with d2 = 0.6 passes index 0, leaving 0.4, and returns 1.
			// An all-zero vector gives d2 = 0 and returns 0.
			for (int i = 0; i < rgdDist.Length; i++)
			{
				if (d2 <= rgdDist[i])
					return i;

				d2 -= rgdDist[i];
			}
			// Reached only when rounding leaves d2 above the remaining mass.
			return rgdDist.Length - 1;
		}
	}
}
