/*
 * Maps characters and code points to Unicode script values, then uses those values to test text by
 * script and to split it by script. The script tables come from gzip-compressed data embedded in
 * the assembly and are built once into a shared Scripts instance, the first time any lookup needs
 * them. Alias lines become a name-to-Script map. Script lines become ranges, which RangeCollection
 * stores as a 65536-entry table for the BMP plus a sorted list for higher code points. Every
 * public lookup goes through that instance, and a surrogate pair is combined into one code point
 * first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

using Common.IO;
using Common.Utils;

namespace Common.Text
{
	public static class Unicode
	{
		public static Script ParseScriptName(string scriptName)
		{
			return Scripts.Instance.Parse(scriptName);
		}

		public static bool TryParseScriptName(string scriptName, out Script script)
		{
			return Scripts.Instance.TryParse(scriptName, out script);
		}

		/// <summary>
		/// Returns one Script per UTF-16 unit, so the result has text.Length entries. Both halves
		/// of a valid surrogate pair get the pair's script, and a surrogate in the last position
		/// gets None. If a surrogate is followed by a char that does not complete a pair, both
		/// positions get None and that next char is skipped.
		/// </summary>
		public static Script[] GetScripts(string text)
		{
			Script[] scripts = new Script[text.Length];
			for (int i = 0; i < text.Length; i++)
			{
				char ch = text[i];
				if (char.IsSurrogate(ch))
				{
					if (i + 1 < text.Length)
					{
						Script pairScript = GetScript(ch, text[i + 1]);
						scripts[i++] = pairScript;
						scripts[i] = pairScript;
					}
					else
					{
						scripts[i] = Script.None;
					}
				}
				else
				{
					scripts[i] = GetScript(ch);
				}
			}
			return scripts;
		}

		/// <summary>
		/// Skips whitespace, control, digit, symbol, punctuation and separator chars, and returns
		/// true as soon as any remaining char has a script in slist. If every remaining char is
		/// outside slist, the result is false. If there is no such char at all,
		/// fAllowIfAllUniversal is returned. Example: "12 abc" with {Latin} gives true, while "12
		/// !" returns the flag.
		/// </summary>
		public static bool IsThisScript(this string phrase, HashSet<Script> slist, bool fAllowIfAllUniversal = true)
		{
			for (int i = 0; i < phrase.Length; i++)
			{
				char ch = phrase[i];
				if (char.IsWhiteSpace(ch) || char.IsControl(ch) || char.IsDigit(ch) || char.IsSymbol(ch) || char.IsPunctuation(ch) || char.IsSeparator(ch))
					continue;
				//
				fAllowIfAllUniversal = false;
				Script script;
				if (char.IsSurrogate(ch))
				{
					script = GetScript(ch, phrase[i + 1]);
					i++;
				}
				else
				{
					script = GetScript(ch);
				}
				// None only comes from a surrogate that does not form a valid pair. Code points
				// missing from the data map to Unknown instead, so they do not stop the scan.
				if (script == Script.None)
				{
					Logger.WriteLine("Unknown script for invalid character code {0}", new object[] { (int)ch });
					return false;
				}
				if (slist.Contains(script))
					return true;
			}
			return fAllowIfAllUniversal;
		}

		/// <summary>
		/// A lone surrogate unit has no script of its own, so it maps to None instead of reaching
		/// the table lookup, which throws for surrogate values.
		/// </summary>
		public static Script GetScript(char value)
		{
			if (char.IsSurrogate(value))
				return Script.None;
			return Scripts.Instance.GetValue(value);
		}

		public static Script GetScript(char surrogate, char lowSurrogate)
		{
			if (!char.IsSurrogatePair(surrogate, lowSurrogate))
				return Script.None;
			return Scripts.Instance.GetValue(surrogate, lowSurrogate);
		}

		/// <summary>
		/// Treats the string as one code point: a single char is looked up directly, otherwise only
		/// the first two chars are used, as a surrogate pair. So "ab" yields None rather than
		/// Latin.
		/// </summary>
		public static Script GetScript(string codePoint)
		{
			if (string.IsNullOrEmpty(codePoint))
				throw new ArgumentNullException("codePoint", "codePoint must be non-null and at least one character long");
			if (codePoint.Length <= 1)
				return GetScript(codePoint[0]);
			return GetScript(codePoint[0], codePoint[1]);
		}

		/// <summary>
		/// Splits a sentence into runs of one script. Separators and punctuation end the current
		/// word and are dropped. Null and strings shorter than three chars are yielded unchanged as
		/// one item. Example: "abc日本" gives "abc" then "日本", and "a-b" gives "a" and "b".
		/// </summary>
		public static IEnumerable<string> WordbreakByScript(string sentence)
		{
			if (sentence == null || sentence.Length < 3)
			{
				yield return sentence;
				yield break;
			}
			//
			StringBuilder wordBuffer = new StringBuilder(sentence.Length);
			// Starting from None means the first letter never causes a break, because IsWordBreak
			// returns false whenever either side is None.
			Script previousScript = Script.None;
			// Holds a high surrogate until its partner arrives; '\0' means none is pending.
			char surrogate = '\0';
			foreach (char ch in sentence)
			{
				Script currentScript;
				// Second half of a pair: both units are appended together, so a pair is never
				// split across two words.
				if (surrogate > '\0')
				{
					currentScript = GetScript(surrogate, ch);
					if (IsWordBreak(currentScript, previousScript) && wordBuffer.Length > 0)
					{
						yield return wordBuffer.ToString();
						wordBuffer.Length = 0;
					}
					wordBuffer.Append(surrogate);
					wordBuffer.Append(ch);
					surrogate = '\0';
					previousScript = currentScript;
				}
				else if (char.IsSurrogate(ch))
				{
					surrogate = ch;
				}
				else if (char.IsSeparator(ch) || char.IsPunctuation(ch))
				{
					if (wordBuffer.Length > 0)
					{
						yield return wordBuffer.ToString();
						wordBuffer.Length = 0;
					}
				}
				else
				{
					currentScript = GetScript(ch);
					if (IsWordBreak(currentScript, previousScript) && wordBuffer.Length > 0)
					{
						yield return wordBuffer.ToString();
						wordBuffer.Length = 0;
					}
					wordBuffer.Append(ch);
					previousScript = currentScript;
				}
			}
			if (wordBuffer.Length > 0)
			{
				yield return wordBuffer.ToString();
				wordBuffer.Length = 0;
			}
		}

		/// <summary>
		/// Breaks only between two known, different scripts. Common next to Latin, in either order,
		/// is not a break, so "abc123" stays one word. Common next to any other script is a break,
		/// as in Han text followed by digits.
		/// </summary>
		private static bool IsWordBreak(Script current, Script previous)
		{
			if (current == Script.None || previous == Script.None)
				return false;
			// Latin words may contain common characters
			if (current == Script.Common && previous == Script.Latin)
				return false;
			if (current == Script.Latin && previous == Script.Common)
				return false;
			return current != previous;
		}

		//
		// script table loaded from the embedded Unicode data files
		private class Scripts
		{
			/// <summary>
			/// Holds every alias and full script name from the data, plus underscore-free forms of
			/// full names, each mapped to a Script value.
			/// </summary>
			private Dictionary<string, Script> _parseMap;
			private RangeCollection<Script> _scriptRanges;

			private const string _kaliasResource = "Common.Text.Unicode-PropertyValueAliases.6.2.0.txt.gz";
			private const string _kscriptResource = "Common.Text.Unicode-Scripts.6.2.0.txt.gz";
			private const string _kextensionsResource = "Common.Text.Unicode-ScriptExtensions.6.2.0.txt.gz";
			/// <summary>
			/// Matches "sc" lines of the alias data. The first field is an alias, the second the
			/// full script name, and any further fields are more aliases; all aliases are collected
			/// in the repeated alias group.
			/// </summary>
			private const string _kaliasRegex = "^sc *; *(?<alias>[^ ;]+) *; *(?<script>[^ ;]+)(?: *; *(?<alias>[^ ;]+))*";
			/// <summary>
			/// Matches a single hex code point or a start..end range, followed by a script name
			/// that ends at a space or '#'.
			/// </summary>
			private const string _kscriptRegex = "^(?<start>[0-9A-F]{4,})(?:\\.\\.(?<end>[0-9A-F]{4,}))? *; *(?<script>[^ #]+)";

			/// <summary>
			/// Lazy&lt;T&gt; with its default mode builds the tables once, on first access, and is
			/// thread-safe.
			/// </summary>
			private static Lazy<Scripts> _instance = new Lazy<Scripts>(Create);

			public static Scripts Instance
			{
				get { return _instance.Value; }
			}

			public Script Parse(string scriptName)
			{
				if (scriptName == null)
					throw new ArgumentNullException("scriptName");
				Script script;
				if (_parseMap.TryGetValue(scriptName, out script))
					return script;
				throw new ArgumentException("Invalid script name: \"" + scriptName + "\"");
			}

			public bool TryParse(string scriptName, out Script script)
			{
				if (scriptName == null)
					throw new ArgumentNullException("scriptName");
				return _parseMap.TryGetValue(scriptName, out script);
			}

			public Script GetValue(char value)
			{
				return _scriptRanges.GetValue(value);
			}

			public Script GetValue(char surrogate, char lowSurrogate)
			{
				return _scriptRanges.GetValue(char.ConvertToUtf32(surrogate, lowSurrogate));
			}

			private Scripts(RangeCollection<Script> scriptRanges, Dictionary<string, Script> parseMap)
			{
				_scriptRanges = scriptRanges;
				_parseMap = parseMap;
			}

			private static Scripts Create()
			{
				Dictionary<string, Script> parseMap = GetParseMap();
				// Code points absent from the script data get Unknown. GetValue returns
				// default(Script), which is None, for values outside 0..0x10FFFF.
				return new Scripts(new RangeCollection<Script>(GetScriptRanges(parseMap), 0, 0x10FFFF, Script.Unknown), parseMap);
			}

			/// <summary>
			/// Gives each full script name the enum member of the same name when one exists,
			/// otherwise a dynamic value. Each alias then gets the value of its full name, and the
			/// full name is keyed too.
			/// </summary>
			private static Dictionary<string, Script> GetParseMap()
			{
				Dictionary<string, string> aliases = GetScriptAliases();
				Dictionary<string, Script> parseMap = new Dictionary<string, Script>();
				int nextDynamic = (int)Script.DynamicValueStart;
				foreach (KeyValuePair<string, string> alias in aliases)
				{
					Script script;
					if (!parseMap.TryGetValue(alias.Value, out script))
					{
						// scripts without an enum member get a dynamic value
						if (!Enum.TryParse<Script>(alias.Value, out script))
						{
							// DynamicValueStart is 15, so the first full name without a matching
							// member becomes 15 and the next becomes 16. Going past 255 makes the
							// checked byte cast throw OverflowException.
							script = (Script)checked((byte)nextDynamic);
							nextDynamic = checked(nextDynamic + 1);
						}
						parseMap[alias.Value] = script;
					}
					parseMap[alias.Key] = script;
				}
				return parseMap;
			}

			/// <summary>
			/// Builds alias-to-full-name pairs. A full name containing underscores is also keyed by
			/// that name with the underscores removed, so "A_B" is reachable as "AB".
			/// Dictionary.Add throws ArgumentException if the same key appears twice.
			/// </summary>
			private static Dictionary<string, string> GetScriptAliases()
			{
				Dictionary<string, string> aliases = new Dictionary<string, string>();
				using (TextReader reader = ReadCompressedResource(_kaliasResource))
				{
					Regex aliasRegex = new Regex(_kaliasRegex, RegexOptions.Compiled);
					foreach (string line in FileEnum.EnumerateLines(reader))
					{
						Match match = aliasRegex.Match(line);
						if (!match.Success)
							continue;
						string script = match.Groups["script"].Value;
						if (script.Contains("_"))
							aliases.Add(script.Replace("_", string.Empty), script);
						foreach (Capture alias in match.Groups["alias"].Captures)
							aliases.Add(alias.Value, script);
					}
				}
				return aliases;
			}

			/// <summary>
			/// Yields ranges lazily, so the resource stays open until RangeCollection finishes
			/// enumerating. A line with a single code point gives a range whose min equals its max,
			/// and an unknown script name throws InvalidDataException.
			/// </summary>
			private static IEnumerable<Range<Script>> GetScriptRanges(Dictionary<string, Script> parseMap)
			{
				Regex scriptRegex = new Regex(_kscriptRegex, RegexOptions.Compiled);
				using (TextReader reader = ReadCompressedResource(_kscriptResource))
				{
					foreach (string line in FileEnum.EnumerateLines(reader))
					{
						Match match = scriptRegex.Match(line);
						if (!match.Success)
							continue;
						string start = match.Groups["start"].Value;
						string end = match.Groups["end"].Value;
						string name = match.Groups["script"].Value;
						int min = int.Parse(start, NumberStyles.AllowHexSpecifier);
						int max = !string.IsNullOrEmpty(end) ? int.Parse(end, NumberStyles.AllowHexSpecifier) : min;
						Script script;
						if (!parseMap.TryGetValue(name, out script))
							throw new InvalidDataException("Unicode Scripts.txt data contains invalid script name: \"" + line + "\"");
						yield return new Range<Script>(min, max, script);
					}
				}
			}

			private static TextReader ReadCompressedResource(string resourceName)
			{
				// Disposing the returned reader also disposes the GZipStream and the resource
				// stream under it.
				return new StreamReader(new GZipStream(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName), CompressionMode.Decompress));
			}
		}

		//
		// lookup table for the BMP, sorted ranges for the rest
		private class RangeCollection<T>
		{
			/// <summary>
			/// Direct lookup for code points 0..0xFFFF.
			/// </summary>
			private readonly T[] _charTable;
			/// <summary>
			/// Holds the ranges that reach above 0xFFFF, sorted for binary search.
			/// </summary>
			private readonly List<Range<T>> _charRanges;
			private readonly int _min;
			private readonly int _max;
			private readonly T _defaultValue;

			/// <summary>
			/// A range that straddles 0xFFFF is written into the table for its BMP part and also
			/// kept whole in the list. In the table, later ranges overwrite earlier ones. Sort
			/// relies on Range's CompareTo, which rejects partially overlapping ranges.
			/// </summary>
			public RangeCollection(IEnumerable<Range<T>> ranges, int min, int max, T defaultValue)
			{
				if (min < 0 || max < 0)
					throw new ArgumentOutOfRangeException("min and max must both be non-negative");
				if (max < min)
					throw new ArgumentOutOfRangeException("max must not be less than min");
				_min = min;
				_max = max;
				_defaultValue = defaultValue;
				_charTable = new T[65536];
				for (int i = 0; i < _charTable.Length; i++)
					_charTable[i] = _defaultValue;
				_charRanges = new List<Range<T>>();
				foreach (Range<T> range in ranges)
				{
					if (range.Max >= _charTable.Length)
						_charRanges.Add(range);
					if (range.Min < _charTable.Length)
					{
						for (int i = range.Min; i <= Math.Min(_charTable.Length - 1, range.Max); i++)
							_charTable[i] = range.Name;
					}
				}
				_charRanges.Sort();
			}

			/// <summary>
			/// BMP values are read from the table, and surrogate units are rejected. Higher values
			/// are found by a binary search with a one-point probe range. Example: a probe for
			/// 0x20000 compares equal to any stored range containing it, and that range's Name is
			/// returned; if no range contains it, the default value is returned.
			/// </summary>
			public T GetValue(int value)
			{
				if (value < 0)
					throw new ArgumentOutOfRangeException("value must be non-negative");
				if (value < _min || value > _max)
					return default(T);
				if (value < _charTable.Length)
				{
					if (char.IsSurrogate((char)value))
						throw new ArgumentOutOfRangeException("value", "If a char is surrogate then the whole pair must be passed");
					return _charTable[value];
				}
				int idx = _charRanges.BinarySearch(new Range<T>(value, value, default(T)));
				if (idx < 0)
					return _defaultValue;
				return _charRanges[idx].Name;
			}
		}

		/// <summary>
		/// Inclusive Min..Max interval of code points together with the value stored for it.
		/// </summary>
		private struct Range<T> : IComparable<int>, IComparable<Range<T>>
		{
			public int Min;
			public int Max;
			public T Name;

			public Range(int min, int max, T name)
			{
				if (max < min)
					throw new ArgumentOutOfRangeException("min must be less than or equal to max");
				Min = min;
				Max = max;
				Name = name;
			}

			public int CompareTo(int other)
			{
				if (Max < other)
					return -1;
				if (other < Min)
					return 1;
				return 0;
			}

			/// <summary>
			/// Orders disjoint ranges by position and treats nested ranges as equal. That equality
			/// is what lets a one-point probe find its containing range in BinarySearch.
			/// </summary>
			public int CompareTo(Range<T> other)
			{
				if (Max < other.Min)
					return -1;
				if (other.Max < Min)
					return 1;
				// containment counts as equal
				if ((Min <= other.Min && Max >= other.Max) || (Min >= other.Min && Max <= other.Max))
					return 0;
				throw new InvalidDataException("overlapping range detected: " + ToString() + " and " + other.ToString());
			}

			public override string ToString()
			{
				return string.Format("{{ Min={0}, Max={1}, Name={2} }}", Min, Max, Name);
			}
		}

		/// <summary>
		/// Byte-sized, so dynamic values must stay at or below 255. Data names are matched to
		/// members by Enum.TryParse, and UnknownChars shares Unknown's value.
		/// </summary>
		public enum Script : byte
		{
			None = 0,
			Arabic,
			Common,
			Cyrillic,
			Devanagari,
			Greek,
			Han,
			Hangul,
			Hebrew,
			Hiragana,
			Inherited,
			Katakana,
			Latin,
			Thai,
			Unknown,
			UnknownChars = Unknown,
			DynamicValueStart
		}
	}
}
