/*
 * Answers tag-count queries for a phrase from two tables loaded from tab-separated files, one
 * keyed by title and one by phrase. Each line holds a key followed by tag and count pairs.
 * TagCounts tries the title table first with no filtering. It then applies capitalization and
 * stop-word checks before trying the phrase table, and returns null when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common.Collections;

namespace Common.MachineLearning.SemiMarkovConditionalRandomField
{
	public class GlobalTagger : IPhraseCountDictionary
	{
		// all of these contain re-tagged items: the only tags here are things without any known tag
		private Dictionary<string, Counter<string>> titleToTagCount = new Dictionary<string, Counter<string>>();
		private Dictionary<string, Counter<string>> phraseToTagViaTitleCount = new Dictionary<string, Counter<string>>();

		string languageCode = "en";
        
		public GlobalTagger(string language, string titletagsfile, string phrasestagsfile)
		{
			languageCode = language;
			using (StreamReader sr = new StreamReader(File.OpenRead(titletagsfile)))
			{
				String input = "";
				while ((input = sr.ReadLine()) != null)
				{
					// Empty fields are dropped, so repeated tabs don't shift the tag/count pairing
					// that starts at field 1.
					string[] parts = input.Split("\t".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
					string title = parts[0];
					Counter<string> tagCounts = new Counter<string>();
                    
					for (int i = 1; i < parts.Length; i+=2)
					{
						// A tag with no count after it is reported on standard error and skipped.
						if (i+1 >= parts.Length)
						{
							Console.Error.WriteLine("Weird line length " + parts.Length + " line: " + input);
							continue;
						}

						// int.Parse throws on a non-integer count, which aborts loading.
						int count = int.Parse(parts[i+1]);
						tagCounts.Increment(parts[i], count);
					}
					// Dictionary.Add throws if the same key appears on two lines.
					titleToTagCount.Add(title, tagCounts);
				}
			}
			
			ReadPhrasesToTag(phrasestagsfile);
		}
        
		/// <summary>
		/// Uses the same line format as the title file and fills the phrase table.
		/// </summary>
		public void ReadPhrasesToTag(string phraseToTagCount)
		{
			using (StreamReader sr = new StreamReader(File.OpenRead(phraseToTagCount)))
			{
				String input = "";
				while ((input = sr.ReadLine()) != null)
				{
					string[] parts = input.Split("\t".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
					string title = parts[0];
					Counter<string> tagCounts = new Counter<string>();

					for (int i = 1; i < parts.Length; i += 2)
					{
						if (i+1 >= parts.Length)
						{
							Console.Error.WriteLine("Weird line length " + parts.Length + " line: " + input);
							continue;
						}

						int count = int.Parse(parts[i+1]);
						tagCounts.Increment(parts[i], count);
					}
					phraseToTagViaTitleCount.Add(title, tagCounts);
				}
			}
		}

		public Counter<string> TagCounts(string phrase)
		{
			Counter<string> cs = null;
            
			// full title, begin title, exact title, or is title?
			if (titleToTagCount.TryGetValue(phrase, out cs))
			{
				return cs;
			}

			// Splits on any whitespace; consecutive spaces leave empty words, which fail the
			// capitalization test.
			string[] words = phrase.Split(new char[0]);
			// check for capitalization
			if (languageCode.Equals("en") || languageCode.Equals("bg") || languageCode.Equals("es") || languageCode.Equals("fr"))
			{
				// For these language codes, the first and last words must both start with an
				// uppercase letter or digit, so "new York" returns null even if the phrase table
				// has it.
				if (!FirstCapOrnum(words[0]))
				{
					return null;
				}
				if (!FirstCapOrnum(words[words.Length-1]))
				{
					return null;
				}
			}
            
			// A lone "The" or "A" never reaches the phrase table.
			if (words.Length == 1 && words[0].Equals("The"))
			{
				return null;
			}

			if (words.Length == 1 && words[0].Equals("A"))
			{
				return null;
			}

			// contains title?
			if (phraseToTagViaTitleCount.TryGetValue(phrase, out cs))
			{
				return cs;
			}

			return null;
		}

		/// <summary>
		/// True when w starts with an uppercase letter or a Unicode numeric character; false for an
		/// empty string.
		/// </summary>
		private bool FirstCapOrnum(string w)
		{
			if (w.Length == 0)
			{
				return false;
			}
			if (Char.IsUpper(w[0]))
			{
				return true;
			}
			if (Char.IsNumber(w[0]))
			{
				return true;
			}
			return false;
		}
	}
}
