using System;
using System.IO;
using Common.Collections;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Common.MT.WordAlignment
{
	/// <summary>
	/// Loads a binary t-table fully into memory as (src, tgt) -&gt; exp(score). Pairs not in the
	/// table, including those dropped by the threshold, are answered with unkProb.
	/// </summary>
	internal class BinTTableReader : IDisposable
	{
		//TTable in memory, mapping  <src, trg>
		//           pairs to  p(trg|src).
		BinaryReader binReader;
		int SrcVocSize;
		int SrcWPSize;
		public Dictionary<Pair<int, int>, double> TTable;
		float Threshold;
		bool NoGaps;
		bool TTableLock;

		double unkProb;

		//create only the reader infrastructure which would be used for querying the file
		public BinTTableReader(string FileName, string verifier, float threshold, float unknownProb)
		{
			FileStream fs = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
			binReader = new BinaryReader(fs);

			//read header information
			if (!VerifyStarting(binReader, verifier))
				throw new Exception("Verifier: " + verifier + " not found in file: " + FileName);
			// The header is the verifier string followed by two Int32 values. The source entries
			// start right after them.
			SrcVocSize = binReader.ReadInt32();
			SrcWPSize = binReader.ReadInt32();

			Threshold = threshold;
			//API requires file with no gaps, all source words appear with at least one target word
			NoGaps = true;
			unkProb = unknownProb;

			TTable = new Dictionary<Pair<int, int>, double>();

			//read the translations and load into memory the table from(src,tgt) to p(tgt|src)
			TTableReader();
		}

		/// <summary>
		/// The threshold is compared with the raw stored score, before Math.Exp. The default -7
		/// therefore keeps only entries with a stored probability above e^-7, about 0.00091.
		/// </summary>
		public BinTTableReader(string Filename) : this(Filename, "BEGIN_TTABLE2", -7.0f, 1e-7f) { }
		public BinTTableReader(string Filename, float threshold, float unkownProb) : this(Filename, "BEGIN_TTABLE2", threshold, unkownProb) { }
		
		private bool TTableReader()
		{
			// This loop has an empty body and stops at the -1 sentinel. ReadEntry sets
			// ExpectedSrcId to the id it read, so the increment makes the next expected id one
			// past the last one read.
			for (int ExpectedSrcId = 0; ReadEntry(ref ExpectedSrcId); ExpectedSrcId++) ;

			TTableLock = true;
			return true;
		}

		private bool ReadEntry(ref int ExpectedSrcId)
		{
			//entries (per src word) are in order: targetWords, threshold, Scores
			//Test for End Of Table
			int NextSrcId = binReader.ReadInt32();
			if(NextSrcId==-1)
				return false;
			
			//we can check that the ids we read are expected:  source word #1 or the word following the previous read word.
			if(NextSrcId!=ExpectedSrcId)
			{
				if(NextSrcId<ExpectedSrcId)
					throw new Exception("Out of order IDs in TTable");
				else if(NoGaps /*API restriction!!*/)
					if(ExpectedSrcId!=1 || NextSrcId!=2)                                       // loosen the assumption of "no-gaps" - except from the special [NULL] case
						throw new Exception("Unexpected gaps in TTable");
			}
			ExpectedSrcId = NextSrcId;

			int [] targetWords;
			float [] scores;

			int NumTgt = binReader.ReadInt32();         //numOfTargetWords for given source
			if(NumTgt<0)
				throw new Exception("Illegal value for numTgt in TTable");
			else if(NumTgt == 0)
				return true;

			//for each source we have BYTE encoded list of numOfTargetWords target words ids (numOfTargetWords = number of target words, not including doubles)
			targetWords = new int[NumTgt];
			int NumBytes = binReader.ReadInt32();
			
			//Decode target words ids
			byte [] byteArr = new byte[NumBytes];
			byteArr = binReader.ReadBytes(NumBytes);      //read targetWords bytes
			DecodeBytes(byteArr, targetWords, NumBytes, NumTgt);
			
			// for each source the next bytes are score per each numOfTargetWords target(source,target) pair
			scores = new float[NumTgt];
			for(int i = 0; i < NumTgt; i++)
				scores[i] = binReader.ReadSingle();

			//if the score (independent of the target) is above threshold, stick the translation to the table
			for(int i = 0; i < NumTgt; i++)
				if (scores[i]>Threshold)
				{
					Pair<int, int> SrcTgt = new Pair<int, int>(NextSrcId, targetWords[i]);
					if (TTable.ContainsKey(SrcTgt))
						throw new Exception("Duplicated entries in TTable!!");
					// Each (src, tgt) pair may appear only once. A repeat throws instead of
					// overwriting the earlier value.
					TTable[SrcTgt] = Math.Exp(scores[i]);
				}
			return true;
		}

		public bool TTableTextWriter(string TTableTextFileName)
		{
			// TTableLock is set only after the end sentinel has been read.
			if(!TTableLock)
				return false;
			using (StreamWriter DebugFile = new StreamWriter(TTableTextFileName))
				foreach(KeyValuePair<Pair<int,int>, double> entry in TTable)
					DebugFile.WriteLine("{0} {1} {2}", entry.Key.First, entry.Key.Second, entry.Value);
			return true;
		}

		//decodes numOfTargetWords target words ids (given as BYTE encoded delta from previous id)
		private bool DecodeBytes(byte[] inBytes, int[] ids, int bytesNum, int idsNum)
		{
			int prev = 0;
			IEnumerator currByteEnum = inBytes.GetEnumerator();
			for (int i = 0; i < idsNum; i++)
				prev = ids[i] = Decode(currByteEnum, prev);
			return true;
		}
		//each byte (8bits) codes 7b from the encoded source word id plus 1b indicating whether this is the last byte in the id's encoding (and since int's are 32b, only at most 5 bytes are required)
		private int Decode(IEnumerator currByteEnum, int prev)
		{
			if (prev < 0)
				throw new Exception("Invalid ID Value in TTABLE");

			int Result = 0;
			for (int i = 0; ; i += 7)
			{
				if (!currByteEnum.MoveNext())
					throw new Exception("premature EOF in TTable?");
				uint Item = (byte)currByteEnum.Current;
				// When i is 21 (the fourth byte), all 8 bits are taken without checking the
				// continuation flag. An id therefore never uses more than four bytes. Example:
				// bytes 0x85 0x02 decode to 5 | (2 << 7) = 261.
				if (i == 21 || !((Item & 0x80) != 0))	//0x80U = 10000000; 0x7f=01111111 mask only 7b of the value
				{
					Result |= ((int)Item) << i;
					break;
				}
				else
					Result |= (0x7F & ((int)Item)) << i;
			}
			return Result + prev;
		}

		//make sure that the string starts the reading from the binary file. The string is used to identify the file format.
		private bool VerifyStarting(BinaryReader reader, string verifyString)
		{
			if (string.IsNullOrEmpty(verifyString))
				return true;

			// UnicodeEncoding writes two bytes per char. "BEGIN_TTABLE2" is 13 chars, so 26 bytes
			// are compared and then 2 more are skipped.
			UnicodeEncoding unicode = new UnicodeEncoding();
			byte[] verifyStringBytes = unicode.GetBytes(verifyString);

			byte[] tempByteArr = new byte[verifyStringBytes.Length];
			tempByteArr = reader.ReadBytes(verifyStringBytes.Length);
			reader.ReadBytes(2);			//skip the two trailing 0 bytes of the string representation

			return (unicode.GetString(tempByteArr) == verifyString);
		}

		//return p(target|source)
		public double getProb(int srcId, int tgtId)
		{
			var entry = new Pair<int, int>(srcId, tgtId);
			if (TTable.ContainsKey(entry))
				return TTable[entry];
			else
				return unkProb;
		}

		public void Dispose()
		{
			binReader.Close();
		}
	}
}
