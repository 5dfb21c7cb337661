/*
 * Splits a corpus of numeric sentence pairs into part files, each written as a forward copy
 * (source then target) and a backward copy (target then source). When scoring is on, each pair is
 * scored with a binary translation table as it is read and the corpus is ordered best first: the
 * top fraction goes to every part, the middle is dealt out in turn and the bottom fraction is
 * dropped. Without scoring the corpus is cut into consecutive blocks. The sentence total is known
 * only after the whole corpus has been read, so the sequence is materialized before any writing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Text;
using Common.Collections;
using System.IO;

namespace Common.MT.WordAlignment
{
    /// <summary>
    /// One sentence pair as parsed id lists, with the log score that ScoreSentence sets when
    /// scoring is on.
    /// </summary>
    class SentPair
    {
        public List<int> Source;  
        public List<int> Target;
        public double score;

        public SentPair()
        {
            Source = new List<int>();
            Target = new List<int>();
            score = 0.0;
        }
    }
     
    public class SplitDataForHMMWD
    {
        BinTTableReader ttable;

        private string m_CorpusFN;
        private int m_NumOfSents;
        private double m_topConfidence;
        private double m_lowConfidence;
        private bool m_Score;

        public SplitDataForHMMWD(){}

        public bool DoSplit(string CorpusFN, string CorpusOutPath, int NumParts, string ModelOneFN, double HighConfidencePercenatge, double LowConfidencePercentage, bool Score)
        {
            m_Score = Score;
            m_CorpusFN = CorpusFN;
            m_NumOfSents = 0;
            m_topConfidence = HighConfidencePercenatge;
            m_lowConfidence = LowConfidencePercentage;

            IEnumerable<SentPair> src = SentPairs();
            var asd = src;
            if (m_Score)
            {
                // The table must be loaded before the pairs are enumerated, since scoring happens
                // as each pair is read; the ordering query is deferred, so nothing has been read
                // yet.
                ttable = new BinTTableReader(ModelOneFN);
                asd = ((from x in src orderby x.score descending select x));
            }
            
            // create part files for forward and backward directions
            List<StreamWriter> foreCorpusFiles = new List<StreamWriter>();
            List<StreamWriter> backCorpusFiles = new List<StreamWriter>();
            for(int i = 0; i < NumParts; i++)
            {
                string ForeCorpusFN = Path.Combine(CorpusOutPath, "fore." + i.ToString() + ".corpus");
                string BackCorpusFN = Path.Combine(CorpusOutPath, "back." + i.ToString() + ".corpus");
                StreamWriter fs = new StreamWriter(ForeCorpusFN, false, System.Text.Encoding.ASCII);
                StreamWriter bs = new StreamWriter(BackCorpusFN, false, System.Text.Encoding.ASCII);
                foreCorpusFiles.Add(fs);
                backCorpusFiles.Add(bs);
            }

            int k = 0;
            // ToList reads the whole corpus once, which fixes the scored order and completes
            // m_NumOfSents; without it PartSentsNum below would be computed from 0.
            foreach (SentPair c in asd = asd.ToList())
            {
                k++;
            }

            int sentCounter=0, whichPart =0;
            int PartSentsNum = m_NumOfSents / NumParts;
            
            foreach (SentPair sp in asd)
            {
                // Example with 1000 pairs, high 0.1 and low 0.2: pairs 0-99 go to every part,
                // 100-799 are dealt to the parts in turn, and 800-999 are not written.
                if (m_Score)
                {
                    //HighConfidence - all Data Set
                    if (sentCounter < m_topConfidence * m_NumOfSents)
                    {
                        foreach (StreamWriter item in foreCorpusFiles)
                        { WriteSentPair(item, sp, true); }
                        foreach (StreamWriter item in backCorpusFiles)
                        { WriteSentPair(item, sp, false); }
                        
                    }
                        
                    else if (sentCounter < (1.0- m_lowConfidence) * m_NumOfSents)
                    {
                        WriteSentPair(foreCorpusFiles[whichPart], sp, true);
                        WriteSentPair(backCorpusFiles[whichPart], sp, false);
                        whichPart = whichPart + 1;
                        if (whichPart == NumParts) whichPart = 0;
                    }
                        
                    sentCounter++;
                }
                //No Confidence Measure - split Data set
                else
                {
                    WriteSentPair(foreCorpusFiles[whichPart], sp, true);
                    WriteSentPair(backCorpusFiles[whichPart], sp, false);
                    sentCounter++;
                    // A part switches after it holds PartSentsNum + 1 pairs and the last part
                    // takes the rest. Example: 10 pairs in 3 parts give PartSentsNum 3 and parts
                    // of 4, 4 and 2.
                    if (sentCounter > PartSentsNum && whichPart < NumParts - 1)
                    {
                        whichPart++;
                        sentCounter = 0;
                    }
                }    
            }

            foreach (StreamWriter item in foreCorpusFiles)
            { item.Close(); }
            foreach (StreamWriter item in backCorpusFiles)
            { item.Close(); }
            
            return true;
        }

        /// <summary>
        /// Token separators; RemoveEmptyEntries also drops the empty token left by the trailing
        /// space WriteSentPair puts after each id.
        /// </summary>
        private static readonly char[] m_spaces = new char[] { ' ', '\t', '\r', '\n' };

        private void ScoreSentence(SentPair sp)
        {
            // The score is the log of the product, over target words, of the table probabilities
            // summed over all source words. Example: sums 0.5 and 0.2 give log(0.1), about -2.30;
            // an empty target gives 0, and a product that underflows to 0 gives negative infinity,
            // which sorts last.
            double NumeratorScore = 1.0;
            double pair;
            foreach (int tar in sp.Target)
            {
                pair = 0.0;
                foreach (int src in sp.Source)
                { pair += ttable.getProb(src, tar); }

                NumeratorScore = NumeratorScore * pair;
            }
            sp.score = Math.Log(NumeratorScore);
        }
        /// <summary>
        /// Each record is a header line, read and discarded by the loop condition, followed by a
        /// source line and a target line; the counter grows as each record is yielded.
        /// </summary>
        private IEnumerable<SentPair> SentPairs()
        {
            using (StreamReader sr = new StreamReader(new FileStream(m_CorpusFN, FileMode.Open, FileAccess.Read)))
            {
                string s;
                while ((s = sr.ReadLine()) != null)
                {
                    SentPair sp = new SentPair();
                    ReadSentPair(sr, sp);
                    m_NumOfSents++;
                    yield return sp;
                }
            }
        }

        private void ReadSentPair(StreamReader sr, SentPair sp)
        {
            // Every token must parse as an int.
            string[] ssent = sr.ReadLine().Split(m_spaces, StringSplitOptions.RemoveEmptyEntries);
            foreach (string s in ssent)
            {
                sp.Source.Add(int.Parse(s));
            }
            string[] tsent = sr.ReadLine().Split(m_spaces, StringSplitOptions.RemoveEmptyEntries);
            foreach (string s in tsent)
            {
                sp.Target.Add(int.Parse(s));
            }
            if (m_Score)
                ScoreSentence(sp);
        }

        /// <summary>
        /// Writes the record layout SentPairs reads: a header line of "1", then the two id lines,
        /// swapped for the backward direction.
        /// </summary>
        private void WriteSentPair(StreamWriter sw, SentPair sp, bool bFore)
        {
            sw.WriteLine("1");
            if (bFore)
            {
                foreach(int s in sp.Source)
                {sw.Write("{0} ", s.ToString());}
                sw.WriteLine();

                foreach(int t in sp.Target)
                {sw.Write("{0} ", t.ToString());}
                sw.WriteLine();
            }
            else
            {
                foreach(int t in sp.Target)
                {sw.Write("{0} ", t.ToString());}
                sw.WriteLine();

                foreach(int s in sp.Source)
                {sw.Write("{0} ", s.ToString());}
                sw.WriteLine();
            }
        }

    }
}
