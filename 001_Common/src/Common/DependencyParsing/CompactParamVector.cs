/*
 * Compresses a dense parameter vector: every value is quantized to one of 256 codebook levels, and
 * only entries with magnitude above 1e-10 are kept, grouped by the 65536 buckets of a
 * CompactRangeMap. The constructor builds the codebook first. It then walks the buckets in order,
 * consuming vector positions one after another, so the bucket order must match the vector layout.
 * Save and Load write and read the per-bucket lists, and TryGetValue splits a feature id into
 * bucket and tail.
 */
using Common;
using Common.IO;
using Common.Collections;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace Common.DependencyParsing
{
	/// <summary>
	/// This is a highly compressed representation of the parameter vector
	/// </summary>
	public class CompactParamVector
	{
		enum QuantizationMethod { Medians, DedupedMedians, Uniform };
		QuantizationMethod m_quant = QuantizationMethod.Uniform;

		public int m_featureCount;
		/// <summary>
		/// Indexed by bucket. Each entry is null when the bucket keeps no features; otherwise it
		/// holds the kept tail values, parallel to m_params.
		/// </summary>
		public List<ushort>[] m_tailValues;
		public byte[][] m_params;
		/// <summary>
		/// FindRep binary-searches these 256 levels, which relies on them being ascending, as the
		/// Uniform levels are.
		/// </summary>
		public double[] m_codebook;

		public CompactParamVector(CompactRangeMap featureIdMap, double[] paramVector)
		{
			// The codebook must exist before BuildRepresentation, because FindRep reads it for
			// each kept value.
			m_codebook = Quantize(paramVector);
			BuildRepresentation(featureIdMap, paramVector);
		}

		private void BuildRepresentation(CompactRangeMap featureIdMap, double[] paramVector)
		{
			// Array Clone is shallow, so unchanged buckets share their list with featureIdMap. A
			// bucket that loses entries gets a fresh list rather than an edit to the shared one.
			m_tailValues = (List<ushort>[])featureIdMap.m_elements.Clone();
			m_params = new byte[65536][];

			int idx = 0;
			m_featureCount = 0;
			for (int i = 0; i < 65536; i++)
			{
				List<ushort> l = m_tailValues[i];
				if (l == null)
				{
					m_tailValues[i] = null;
					m_params[i] = null;
					continue;
				}

				// count up the number of nonzero features in here
				int nzeroCount = 0;
				// This pass only counts, so the byte array and the replacement list can be sized
				// exactly; idx advances in the next loop.
				for (int j = idx; j < idx + l.Count; j++)
				{
					if (Math.Abs(paramVector[j]) > 1e-10)
					{
						nzeroCount++;
					}
				}
				m_featureCount += nzeroCount;

				bool changed = (nzeroCount != l.Count);
				List<ushort> lOld = l;
				if (changed)
				{
					l = m_tailValues[i] = new List<ushort>(nzeroCount);
				}
				byte[] param = m_params[i] = new byte[nzeroCount];
				int k = 0;
				// actually compact.
				for (int j = 0; j < lOld.Count; j++, idx++)
				{
					double d = paramVector[idx];
					if (Math.Abs(d) > 1e-10)
					{
						if (changed)
						{
							l.Add(lOld[j]);
						}
						param[k++] = FindRep(d);
					}
				}
				if (k != nzeroCount) throw new Exception("internal inconsistency -- count should have been " + nzeroCount + " but was " + k);
			}
			if (idx != paramVector.Length) throw new Exception("CompactRangeMap size did not match parameter vector dimension!");
		}

		/// <summary>
		/// Runs a binary search over the levels and scores each probe in Argmax by its negative
		/// distance, so the closest probe wins. For levels over [-1, 1], levels 127 and 128 lie
		/// near -0.0039 and 0.0039; d = 0.001 probes 128 first, later 127, and returns 128.
		/// </summary>
		private byte FindRep(double d)
		{
			int start = 0;
			int end = 256;
			Argmax<double, byte> am = new Argmax<double, byte>();
			while (start < end)
			{
				int mid = start + (end - start) / 2;
				double comparison = d - m_codebook[mid];
				if (comparison == 0)
				{
					return (byte)mid;
				}
				else
				{
					am.Update(-Math.Abs(comparison), (byte)mid);
				}
				if (comparison < 0)
				{
					end = mid;
				}
				else
				{
					start = mid + 1;
				}
			}
			return am.Backtrace;
		}

		private double[] Quantize(double[] paramVector)
		{
			// Level i is min + (max - min) * i / 255, so level 0 is the minimum and level 255 the
			// maximum.
			if (m_quant == QuantizationMethod.Uniform)
			{
				double min = Double.PositiveInfinity, max = Double.NegativeInfinity;
				foreach (double d in paramVector)
				{
					min = Math.Min(d, min);
					max = Math.Max(d, max);
				}
				double width = max - min;
				double[] quants = new double[256];
				for (int i = 0; i < 256; i++)
				{
					quants[i] = min + width * i / 255.0;
				}
				return quants;
			}

			double[] sorted = (double[])paramVector.Clone();
			Array.Sort(sorted);


			// width2 is how many sorted (or, after RemoveDups, distinct) values each level covers,
			// and each level takes the middle one of its slice. For example, 1024 values give
			// width2 = 4 and level i = sorted[4i + 2].
			double width2 = ((m_quant == QuantizationMethod.DedupedMedians ? RemoveDups(sorted) : sorted.Length) / 256.0);
			double[] quants2 = new double[256];
			for (int i = 0; i < 256; i++)
			{
				double bottom = width2 * i + width2 / 2;
				System.Console.WriteLine("{0} - {1} ::= {2}", sorted[(int)width2 * i], sorted[(int)width2 * (i + 1)], sorted[(int)bottom]);
				quants2[i] = sorted[(int)bottom];
			}

			return quants2;
		}

		/// <summary>
		/// Compacts the sorted array in place so that its leading entries are the distinct values,
		/// and returns their count.
		/// </summary>
		private int RemoveDups(double[] sorted)
		{
			int eliminatedIdx = 1;
			for (int i = 1; i < sorted.Length; i++)
			{
				if (sorted[i] != sorted[i - 1])
				{
					sorted[eliminatedIdx++] = sorted[i];
				}
			}
			return eliminatedIdx;
		}

		public CompactParamVector(string filename)
		{
			Load(filename);
		}

		public CompactParamVector(SerializationBuffer sb)
		{
			Load(sb);
		}

		public void Save(string filename)
		{
			using (SerializationBuffer sb = new SerializationBuffer(filename, FileAccess.Write))
			{
				Save(sb);
			}
		}

		protected void Load(string filename)
		{
			using (SerializationBuffer sb = new SerializationBuffer(filename, FileAccess.Read))
			{
				Load(sb);
			}
		}

		/// <summary>
		/// Writes, per bucket, an int count (0 for null) and then count pairs of tail short and
		/// codebook byte. The 256 levels and the feature count follow.
		/// </summary>
		public void Save(SerializationBuffer sb)
		{
			for (int i = 0; i < 65536; i++)
			{
				List<ushort> l = m_tailValues[i];
				byte[] b = m_params[i];
				if (l == null)
				{
					sb.WriteInt(0);
					continue;
				}
				sb.WriteInt(l.Count);

				for (int j = 0; j < l.Count; j++)
				{
					sb.WriteShort((short)l[j]);
					sb.WriteByte(b[j]);
				}
			}
			for (int i = 0; i < 256; i++)
			{
				sb.WriteDouble(m_codebook[i]);
			}
			sb.WriteInt(m_featureCount);
		}

		protected void Load(SerializationBuffer sb)
		{
			m_tailValues = new List<ushort>[65536];
			m_params = new byte[65536][];
			for (int i = 0; i < 65536; i++)
			{
				int count = sb.ReadInt();
				// A zero count leaves the bucket null, which TryGetValue treats as empty.
				if (count != 0)
				{
					List<ushort> l = m_tailValues[i] = new List<ushort>(count);
					byte[] b = m_params[i] = new byte[count];

					for (int j = 0; j < count; j++)
					{
						l.Add(sb.ReadShort());
						b[j] = sb.ReadByte();
					}
				}
			}

			m_codebook = new double[256];
			for (int i = 0; i < 256; i++)
			{
				m_codebook[i] = sb.ReadDouble();
			}
			m_featureCount = sb.ReadInt();
		}

		public bool TryGetValue(int featureId, out double param)
		{
			param = 0;
			Pair<ushort, ushort> p = CompactRangeMap.Split(featureId);
			List<ushort> tail = m_tailValues[p.First];
			if (tail == null) return false;

			// BinarySearch needs the tail list in ascending order, and its hit index also
			// addresses the parallel byte array. A feature dropped as zero returns false with
			// param 0.
			int hit = tail.BinarySearch(p.Second);
			if (hit < 0) return false;

			param = m_codebook[m_params[p.First][hit]];
			return true;
		}

		public int Features { get { return m_featureCount; } }
	}
}
