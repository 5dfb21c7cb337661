/*
 * Lazily turns each line of a text file into a binary-feature event by splitting it on whitespace.
 * The first token becomes the target, the second is ignored, and every later token becomes a
 * feature.
 */
using System.Collections.Generic;
using Common.Text;
using Common.IO;

namespace Common.MachineLearning
{
	/// <summary>
	///
	/// </summary>
	public class SimpleFileReader
	{
		/// <summary>
		///
		/// </summary>
		/// <param name="sFile"></param>
		/// <returns></returns>
		public static IEnumerable<IBinaryFeatureEvent> Events(string sFile)
		{
			foreach (string sLine in FileEnum.GetLines(sFile))
			{
				SimpleEvent ev = new SimpleEvent();

				IEnumerator<string> theTokenizedLine = WhitespaceTokenize.Tokens(sLine).GetEnumerator();
				int i = 0;
				while (theTokenizedLine.MoveNext())
				{
					string sToken = theTokenizedLine.Current;
                    int currIndex = i++;
					switch (currIndex)
					{
						case 0:
							ev.m_strTarget = sToken;
							break;
						case 1:
							// skip a position
							break;
						default:
							ev.m_lsFeats.Add(sToken);
							break;
					}
				}
				yield return ev;
			}
		}

		/// <summary>
		///
		/// </summary>
        private class SimpleEvent : IBinaryFeatureEvent
		{
			/// <summary>
			/// A blank line still yields an event, with a null Target and no features.
			/// </summary>
			public string m_strTarget = null;
			public List<string> m_lsFeats = new List<string>();

			#region IBinaryFeatureEvent Members

			public IEnumerable<string> Features
			{
				get { return m_lsFeats; }
			}

			public string Target
			{
				get { return m_strTarget; }
			}

			#endregion
		}
	}
}
