/*
 * Loads a coarse-to-fine grammar cascade from a tab-separated config file whose lines give type,
 * file name and threshold. File names are resolved against the config file's directory, and
 * thresholds are stored negated. Each FINE grammar is built on the grammar loaded just before it,
 * so lines must appear in order of application.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common.Utils;
using Common.Collections;

namespace Common.Parsing.SplitMerge
{
	public class SplitGrammarConfig
	{
		private MLEGrammar m_coarseGrammar = null;
		private double m_dCoarseThreshold = 0;
		private List<SparseSplitGrammar> m_lFineGrammars = new List<SparseSplitGrammar>();
		private List<double> m_ldThresholds = new List<double>();

		public SplitGrammarConfig(string Config)
		{
			IBinaryGrammar lastGrammar = null;
			foreach (string line in Common.IO.FileEnum.GetLines(Config))
			{
				string[] spl = line.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
				// A failing line is logged and skipped; this includes a FINE line before any
				// grammar, an empty line, or one with fewer than three fields. Lines starting with
				// neither COARSE nor FINE are ignored.
				try
				{
					if (spl[0].StartsWith("COARSE"))
					{
						Logger.WriteLine("Coarse:\t {0} ({1})", spl[1], spl[2]);
						m_coarseGrammar = new MLEGrammar(Path.Combine(Path.GetDirectoryName(Config), spl[1]), true);
						// A threshold of 10 in the file is stored as -10; without a COARSE line,
						// the threshold stays 0 and Coarse stays null.
						m_dCoarseThreshold = -1 * Double.Parse(spl[2], System.Globalization.CultureInfo.InvariantCulture);
						lastGrammar = m_coarseGrammar;
					}
					else if (spl[0].StartsWith("FINE"))
					{
						Logger.WriteLine("Fine:\t {0} ({1})", spl[1], spl[2]);
						if (lastGrammar == null)
							throw new Exception("Coarse grammar needs to come first. Please list fine grammars in order of application");
						SparseSplitGrammar ssg = new SparseSplitGrammar(Path.Combine(Path.GetDirectoryName(Config), spl[1]), lastGrammar);
						m_lFineGrammars.Add(ssg);
						m_ldThresholds.Add(-1 * Double.Parse(spl[2], System.Globalization.CultureInfo.InvariantCulture));
						lastGrammar = ssg;
					}
				}
				catch (Exception e)
				{
					Logger.WriteLine("Error in config file {0}", e.Message);
					Logger.WriteLine("Expecting: GRAMMAR_TYPE \t FILE_NAME \t THRESHOLD");
				}
			}
		}

		public MLEGrammar Coarse { get { return m_coarseGrammar; } }
		public double CoarseThreshold { get { return m_dCoarseThreshold; } }
		/// <summary>
		/// FineArray and FineThresholds build new arrays on each call, index-aligned in file order.
		/// </summary>
		public SparseSplitGrammar[] FineArray { get { return m_lFineGrammars.ToArray(); } }
		public double[] FineThresholds { get { return m_ldThresholds.ToArray(); } }
	}
}
