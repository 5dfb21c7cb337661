/*
 * Loads and saves a conditional Markov model's parameters: its order, outcome labels, feature
 * names, weight vector and an optional outcome cache for each input. The constructor picks the
 * source. It reads a gzip-compressed text file, or a binary file named modelFile plus ".dat" if
 * one exists, or else plain text. The text and binary readers read fields in the same order and
 * fill the same properties. WriteModel emits only the text layout with the outcome-cache header,
 * so what it writes is read back by ReadModel, or by ReadCompressedModel when gzipped.
 */
using System;
using System.Linq;

using System.IO;
using System.IO.Compression;
using System.Globalization;
using Common.Text;

namespace Common.MachineLearning.ConditionalMarkovModel
{
    /// <summary>
    /// Holds one loaded model; the properties have internal setters, so outside this assembly they
    /// can only be set by loading a file.
    /// </summary>
    public class SequenceModelData
    {
        #region Constructor to load model
        /// <summary>
        /// When compressed is false, a file named modelFile + ".dat" takes precedence and is read
        /// as binary, and the text file at modelFile is opened only if none exists; when compressed
        /// is true, modelFile is read as gzip text with no ".dat" lookup.
        /// </summary>
        public SequenceModelData(string modelFile, bool compressed)
        {
            if (!compressed)
            {
                // try binary first
                if (File.Exists(modelFile + ".dat"))
                {
                    using (FileStream fs = File.OpenRead(modelFile + ".dat"))
                        using (BinaryReader sr = new BinaryReader(fs))
                        {
                            ReadModelBinary(sr);
                        }
                    // Returning here keeps the text reader from running over the binary load.
                    return;
                }

                // normal read
                using (StreamReader sr = new StreamReader(modelFile))
                {
                    ReadModel(sr);
                }
            }
            else
                ReadCompressedModel(modelFile);
        }
        #endregion

        /// <summary>
        /// Leaves every property unset; WriteModel dereferences TargetVocab, FeatureVocab, Params,
        /// RareInputOutcomes and InputVocab, so these must be filled before writing.
        /// </summary>
        internal SequenceModelData() { }

        #region Load compressed model
        private void ReadCompressedModel(String file)
        {
            // The gzip stream is decoded to text and passed to the same text parser, so compressed
            // files share the text layout.
            using (FileStream inFile = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (GZipStream sr = new GZipStream(inFile, CompressionMode.Decompress))
            using (StreamReader str = new StreamReader(sr))
            {
                ReadModel(str);
            }
        }
        #endregion
        #region Write compressed model
        public void WriteModel(string file, bool compressed)
        {
            // FileMode.Create truncates an existing file; the writers are disposed inside this
            // block, which flushes buffered text and the gzip trailer.
            using (FileStream outFile = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                if (compressed)
                    using (GZipStream sw = new GZipStream(outFile, CompressionMode.Compress))
                    {
                        using (StreamWriter sr = new StreamWriter(sw))
                            WriteModel(sr);
                    }
                else
                {
                    using (StreamWriter sr = new StreamWriter(outFile))
                        WriteModel(sr);
                }
            }
        }
        #endregion
        #region Load Model into memory from a StreamReader
        /// <summary>
        /// Parses one value per line in a fixed order; a missing line gives null to int.Parse,
        /// which throws, and a wrong count shifts every later field.
        /// </summary>
        private void ReadModel(StreamReader sr)
        {
            bool readingOutcomeCache;
            string header = sr.ReadLine();
            // The plain header marks a file with no outcome-cache section; the _WithOutcomes
            // header, which WriteModel always writes, means that section follows the weights.
            switch (header)
            {
                case "ConditionalMarkovModel":
                    readingOutcomeCache = false;
                    break;
                case "ConditionalMarkovModel_WithOutcomes":
                    readingOutcomeCache = true;
                    break;
                default:
                    throw new Exception("Invalid file format -- unexpected first line " + header);
            }

            // read info about cache
            string l = sr.ReadLine();
            // The skip line is optional. When present it reads like "SkipOutcomeCache=True": the
            // text after '=' is parsed, and the order is on the next line. When absent, this line
            // is already the order and SkipOutcomeCache keeps its current value.
            if (l.StartsWith("skip", StringComparison.InvariantCultureIgnoreCase))
            {
                SkipOutcomeCache = bool.Parse(l.Substring(l.IndexOf('=') + 1));
                Order = int.Parse(sr.ReadLine());
            }
            else
                Order = int.Parse(l, CultureInfo.InvariantCulture);

            // Read in outcomes
            Outcomes = int.Parse(sr.ReadLine());
            TargetVocab = new Vocab(false);
            for (int i = 0; i < Outcomes; i++)
                TargetVocab.Encode(sr.ReadLine());

            // "<s>" is appended after the real outcomes, so TargetVocab gets Outcomes + 1 entries;
            // WriteModel writes only indices 0 to Outcomes - 1.
            TargetVocab.Encode("<s>");

            // Read in features
            EmitFeatures = int.Parse(sr.ReadLine());
            FeatureVocab = new Vocab(false);
            for (int i = 0; i < EmitFeatures; i++) FeatureVocab.Encode(sr.ReadLine());
            // TotalFeatures is a separate count stored in the file, not derived from EmitFeatures.
            TotalFeatures = int.Parse(sr.ReadLine());

            // Read in weights
            int paramSize = int.Parse(sr.ReadLine());
            // Weights are parsed with the invariant culture, matching the invariant formatting in
            // WriteModel, so the decimal separator is the same on any locale.
            Params = new double[paramSize];
            for (int i = 0; i < paramSize; i++)
            {
                Params[i] = double.Parse(sr.ReadLine(), CultureInfo.InvariantCulture);
            }

            // Read in outcome cache
            if (readingOutcomeCache)
            {
                int rareOutcomes = int.Parse(sr.ReadLine());
                RareInputOutcomes = new int[rareOutcomes];
                for (int i = 0; i < rareOutcomes; i++)
                {
                    RareInputOutcomes[i] = int.Parse(sr.ReadLine());
                }

                int size = int.Parse(sr.ReadLine());
                InputOutcomes = new int[size][];
                InputOutcomeCache = new double[size][];
                InputVocab = new Vocab(false);
                // Each input entry is its name, a count n, n outcome indices, then n cached scores
                // unless SkipOutcomeCache is set, in which case InputOutcomeCache[i] stays null.
                for (int i = 0; i < size; i++)
                {
                    InputVocab.Encode(sr.ReadLine());
                    rareOutcomes = int.Parse(sr.ReadLine());
                    InputOutcomes[i] = new int[rareOutcomes];
                    for (int j = 0; j < rareOutcomes; j++)
                        InputOutcomes[i][j] = int.Parse(sr.ReadLine());

                    if (!SkipOutcomeCache)
                    {
                        InputOutcomeCache[i] = new double[rareOutcomes];
                        for (int j = 0; j < rareOutcomes; j++)
                            InputOutcomeCache[i][j] = double.Parse(sr.ReadLine(), CultureInfo.InvariantCulture);
                    }
                }
                return;
            }

            InputVocab = new Vocab(false);
            // Files with the plain header have no outcomes listed per input, so InputOutcomes is
            // null and RareInputOutcomes becomes the identity map; with Outcomes = 3 it is {0, 1,
            // 2}.
            InputOutcomes = null;

            RareInputOutcomes = new int[Outcomes];
            for (int i = 0; i < Outcomes; i++) RareInputOutcomes[i] = i; // decoding 'rare' => actual
        }
        #endregion
        #region Write Model out to a StreamWriter
        /// <summary>
        /// Writes the layout ReadModel parses, always with the outcome-cache header and an explicit
        /// SkipOutcomeCache line; the feature count comes from FeatureVocab.Count rather than
        /// EmitFeatures.
        /// </summary>
        public void WriteModel(StreamWriter sw)
        {
            sw.WriteLine("ConditionalMarkovModel_WithOutcomes");
            // The boolean is formatted as True or False, which bool.Parse accepts on reload.
            sw.WriteLine("SkipOutcomeCache=" + SkipOutcomeCache);
            sw.WriteLine(Order);
            sw.WriteLine(Outcomes);
            for (int i = 0; i < Outcomes; i++)
                sw.WriteLine(TargetVocab[i]);

            sw.WriteLine(FeatureVocab.Count);
            for (int i = 0; i < FeatureVocab.Count; i++)
                sw.WriteLine(FeatureVocab[i]);

            sw.WriteLine(TotalFeatures);
            sw.WriteLine(Params.Length);
            for (int i = 0; i < Params.Length; i++)
                sw.WriteLine(Params[i].ToString(CultureInfo.InvariantCulture));

            sw.WriteLine(RareInputOutcomes.Length);
            for (int i = 0; i < RareInputOutcomes.Length; i++)
                sw.WriteLine(RareInputOutcomes[i]);

            sw.WriteLine(InputVocab.Count);
            for (int i = 0; i < InputVocab.Count; i++)
            {
                sw.WriteLine(InputVocab[i]);
                sw.WriteLine(InputOutcomes[i].Length);
                foreach (int j in InputOutcomes[i]) sw.WriteLine(j);
                // Scores are written under the same flag the reader tests, which keeps each
                // entry's layout aligned with ReadModel.
                if (!SkipOutcomeCache)
                    foreach (double w in InputOutcomeCache[i]) sw.WriteLine(w.ToString(CultureInfo.InvariantCulture));
            }
        }
        #endregion
        #region Load Model into memory from a binary BinaryReader
        /// <summary>
        /// Mirrors ReadModel field for field with BinaryReader primitives: length-prefixed strings,
        /// Int32 counts and double scores; unlike text, the SkipOutcomeCache flag always follows
        /// the header.
        /// </summary>
        private void ReadModelBinary(BinaryReader reader)
        {
            bool readingOutcomeCache;
            string header = reader.ReadString();
            switch (header)
            {
                case "ConditionalMarkovModel":
                    readingOutcomeCache = false;
                    break;
                case "ConditionalMarkovModel_WithOutcomes":
                    readingOutcomeCache = true;
                    break;
                default:
                    throw new Exception("Invalid file format -- unexpected first line " + header);
            }

            // read info about cache
            SkipOutcomeCache = reader.ReadBoolean();
            {
                Order = reader.ReadInt32();

                // Read in outcomes
                Outcomes = reader.ReadInt32();
                TargetVocab = new Vocab(false);
                for (int i = 0; i < Outcomes; i++)
                    TargetVocab.Encode(reader.ReadString());
                TargetVocab.Encode("<s>");

                // Read in features
                EmitFeatures = reader.ReadInt32();
                FeatureVocab = new Vocab(false);
                for (int i = 0; i < EmitFeatures; i++) FeatureVocab.Encode(reader.ReadString());
                TotalFeatures = reader.ReadInt32();
            }

            // Read in weights
            int paramSize = reader.ReadInt32();
            Params = new double[paramSize];
            for (int i = 0; i < paramSize; i++)
            {
                Params[i] = reader.ReadDouble();
            }

            // Read in outcome cache
            if (readingOutcomeCache)
            {
                int rareOutcomes = reader.ReadInt32();
                RareInputOutcomes = new int[rareOutcomes];
                for (int i = 0; i < rareOutcomes; i++)
                {
                    RareInputOutcomes[i] = reader.ReadInt32();
                }

                int size = reader.ReadInt32();
                InputOutcomes = new int[size][];
                InputOutcomeCache = new double[size][];
                InputVocab = new Vocab(false);
                for (int i = 0; i < size; i++)
                {
                    InputVocab.Encode(reader.ReadString());
                    rareOutcomes = reader.ReadInt32();
                    InputOutcomes[i] = new int[rareOutcomes];
                    for (int j = 0; j < rareOutcomes; j++)
                        InputOutcomes[i][j] = reader.ReadInt32();

                    if (!SkipOutcomeCache)
                    {
                        InputOutcomeCache[i] = new double[rareOutcomes];
                        for (int j = 0; j < rareOutcomes; j++)
                            InputOutcomeCache[i][j] = reader.ReadDouble();
                    }
                }
                return;
            }

            // Same fallback as the text reader: an identity map of outcome indices and no outcomes
            // per input.
            InputVocab = new Vocab(false);
            InputOutcomes = null;

            RareInputOutcomes = new int[Outcomes];
            for (int i = 0; i < Outcomes; i++) RareInputOutcomes[i] = i; // decoding 'rare' => actual
        }
        #endregion

        #region Properties
        public int Order { get; internal set; }
        /// <summary>
        /// Counts only the real labels; TargetVocab holds one more entry for "&lt;s&gt;".
        /// </summary>
        public int Outcomes { get; internal set; }
        public int EmitFeatures { get; internal set; }
        public int TotalFeatures { get; internal set; }

        public Vocab InputVocab { get; internal set; }
        public Vocab TargetVocab { get; internal set; }
        public Vocab FeatureVocab { get; internal set; }

        /// <summary>
        /// Its length comes from the file and is not checked against TotalFeatures or Outcomes.
        /// </summary>
        public double[] Params { get; internal set; }

        // Outcome Cache Properties
        public int[] RareInputOutcomes { get; internal set; }
        public int[][] InputOutcomes { get; internal set; }

        // Outcome Score Cache
        public double[][] InputOutcomeCache { get; internal set; }
        /// <summary>
        /// Decides whether score arrays are read and written; when true, InputOutcomeCache rows
        /// stay null.
        /// </summary>
        public bool SkipOutcomeCache { get; internal set; }
        #endregion
    }
}
