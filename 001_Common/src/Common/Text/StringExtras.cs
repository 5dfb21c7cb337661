/*
 * Helpers for cleaning and inspecting text. A character map is built once: it folds full-width
 * Latin and Devanagari digits to ASCII and turns controls, separators and whitespace into spaces,
 * and IsAnySpace, SplitIntoWords and RemoveWeirdChars read it. Other methods check and rewrite
 * numbered inline tags, escape characters as \0xHHHH and back, strip accents, validate surrogate
 * pairs, capitalize and search substrings.
 */
namespace Common.Text
{
	using System;
	using System.Globalization;
	using System.Text;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text.RegularExpressions;

	public class StringExtras
	{
		/// <summary>
		/// Matches tags such as &lt;a1&gt;, &lt;/a1&gt; and &lt;a1/&gt;: group 1 is a leading
		/// slash, group 2 the letter, group 3 the number and group 4 a trailing slash.
		/// </summary>
		public static Regex s_A0Tag = new Regex(@"<\s*(/?)\s*([a-zA-Z])\s*([0-9]+)\s*(/?)>", RegexOptions.Compiled);
		public static Regex s_space = new Regex(@"\s+", RegexOptions.Compiled);

		/// <summary>
		/// On success, n counts opening plus self-closing tags, and every tag's letter becomes 'c'
		/// with spaces around it: "x&lt;b2&gt;y&lt;/b2&gt;" gives n = 1 and "x &lt;c2&gt; y
		/// &lt;/c2&gt; ". On failure the input comes back unchanged with n = -2 or -1. Depth is
		/// counted without pairing letters or numbers.
		/// </summary>
		public static string SentMatchTags(string sInput, out int n)
		{
			n = 0;
			int nOpen = 0;
			foreach (Match m in s_A0Tag.Matches(sInput))
			{
				if (!String.IsNullOrEmpty(m.Groups[1].Value))
				{
					if (nOpen == 0)
					{
						n = -2; //close with no open
						return sInput;
					}
					nOpen--;
				}
				else
				{
					if (String.IsNullOrEmpty(m.Groups[4].Value))
						nOpen++;
					n++;
				}
			}

			if (nOpen != 0)
			{
				n = -1; //unbalanced tags
				return sInput;
			}

			return s_A0Tag.Replace(sInput, " <$1c$3$4> ");
		}

		public static string NormalizeTLA(string TLA)
		{
			TLA = TLA.ToUpperInvariant();
			if (TLA == "ZHI") return "CHS";
			if (TLA == "ENG" || TLA == "ENZ" || TLA == "ENC" || TLA == "ENW") return "ENU";
			return TLA;
		}

		/// <summary>
		/// Returns s unchanged when it is null or empty or idx is outside it; otherwise it
		/// upper-cases only the character at idx, and only if that character is lower case.
		/// </summary>
		public static string MakeCap(string s, int idx, bool checkRus, CultureInfo TgtCulture)
		{
			if (String.IsNullOrEmpty(s) || (idx < 0) || (idx >= s.Length)) return s;

			if (checkRus)
			{
				// Whole-string match, so "You" or "YOUR" comes back fully lower-cased.
				if (String.Compare(s, "you", true, TgtCulture) == 0 ||
					 String.Compare(s, "your", true, TgtCulture) == 0)
				{
					return s.ToLower(TgtCulture);
				}
			}

			if (Char.IsLower(s[idx]))
			{
				var upper = Char.ToUpper(s[idx], TgtCulture);
				s = s.Remove(idx, 1);
				s = s.Insert(idx, upper.ToString());
			}
			return s;
		}

		#region character map
		//general chars to replace characters with:
		protected static readonly Dictionary<char, char> m_map = new Dictionary<char, char>();

		/// <summary>
		/// Every entry maps to an ASCII letter, an ASCII digit or a space.
		/// </summary>
		static StringExtras()
		{
			//full width Latin -> Half width Latin
			for (var c = '\uff41'; c <= '\uff5a'; c++)
				m_map[c] = (char)((c - '\uff41') + 97);
			//full width Latin upper -> Half width Latin upper
			for (var c = '\uff21'; c <= '\uff3a'; c++)
				m_map[c] = (char)((c - '\uff21') + 65);
			//full width digits to Half width digits
			for (var c = '\uff10'; c <= '\uff19'; c++)
				m_map[c] = (char)((c - '\uff10') + 48);

			//whitespace
			foreach (var c in new[] { '\u0020', '\u00a0', '\u202f', '\u205f', '\u3000', '\ufeff', '\u1680', '\u180E', '\u2060' })
				m_map[c] = ' ';

			//whitespaces
			for (var c = '\u2000'; c <= '\u200b'; c++)
				m_map[c] = ' ';

			//controls
			for (var c = '\u0000'; c <= '\u001f'; c++)
				m_map[c] = ' ';

			//specials
			for (var i = 0xfff0; i <= 0xffff; i++)
				m_map[(char)i] = ' ';

			//controls, separators and whitespace
			for (var i = 33; i < 0xfff0; i++)
			{
				var c = (char)i;
				if (char.IsSurrogate(c))
					continue; //ignore

				if (char.IsControl(c) || char.IsSeparator(c) || char.IsWhiteSpace(c))
					m_map[c] = ' ';
			}

			//Normalize Devanagari digits to ASCII digits
			const char devanagari0 = '०';
			const char zero = '0';
			for (byte i = 0; i < 10; i++)//remap : 0, 1, 2, 3, 4, 5, 6, 7, 8, 9
				m_map[(char)(devanagari0 + i)] = (char)(zero + i);
		}
		#endregion

		#region escaping/unescaping strings
		public readonly static Regex escHex = new Regex(@"\\0[xX]([0-9a-fA-F]{4,4})", RegexOptions.Compiled);
		public readonly static string szEscapeChars = "\\|/ \"";
		public static string EscapeString(string s)
		{
			var sb = new StringBuilder();
			foreach (var c in s)
			{
				// Characters in szEscapeChars and in the range 128–159 become \0x plus four
				// lower-case hex digits, so a space becomes \0x0020.
				if (szEscapeChars.IndexOf(c) >= 0 ||
					 (c >= 128 && c < 160/*extended ascii*/))
				{
					var i = (int)c;
					sb.Append(String.Format(@"\0x{0:x4}", i));
				}
				else
					sb.Append(c);
			}
			return sb.ToString();
		}
		public static string UnEscapeString(string s)
		{
			var sb = new StringBuilder();
			var to = 0;
			// Only \0x or \0X followed by exactly four hex digits is decoded; any other text is
			// copied through unchanged.
			foreach (Match m in StringExtras.escHex.Matches(s))
			{
				//get text between matches
				var sPart = s.Substring(to, m.Groups[0].Index - to);
				sb.Append(sPart);

				//get value
				var c = (char)Int32.Parse(m.Groups[1].Value, NumberStyles.HexNumber);
				sb.Append(c);

				// Move arround
				to = m.Groups[0].Index + m.Groups[0].Length;
			}
			//get tail
			if (to < s.Length)
				sb.Append(s.Substring(to, s.Length - to));

			s = sb.ToString();
			return s;
		}
		#endregion

		public static string RemoveAccents(string input)
		{
			// Compatibility decomposition splits "é" into "e" plus a combining mark, which the
			// loop drops; the output never exceeds stFormD's length.
			string stFormD = input.Normalize(NormalizationForm.FormKD);
			int len = stFormD.Length;
			char[] chars = new char[len];
			int cc = 0;
			foreach (char ch in stFormD)
			{
				var uc = CharUnicodeInfo.GetUnicodeCategory(ch);
				if (uc != UnicodeCategory.NonSpacingMark)
					chars[cc++] = ch;
			}
			return (new string(chars, 0, cc));
		}

		/// <summary>
		/// An empty string passes. A high surrogate must be followed by a low one, and a low
		/// surrogate with no high one before it fails.
		/// </summary>
		public static bool CheckSurrogate(string s)
		{
			for (var i = 0; i < s.Length; i++)
				if (char.IsSurrogate(s[i]))
				{
					if (i + 1 >= s.Length || !char.IsSurrogatePair(s[i], s[i + 1]))
						return false;
					i++;
				}
			return true;
		}

		public static string[] SplitIntoWords(string word)
		{
			//pre-space
			word = new string(word.Select(e => IsAnySpace(e) ? ' ' : e).ToArray());

			//multi spaces - use high-speed simple parser
			return word.Split((char[])null/*always one space*/, StringSplitOptions.RemoveEmptyEntries);
		}

		public static bool NobreakSpace(char c)
		{
			switch (c)
			{
				case (char)0x00a0://Nobreak space
				case (char)0x202F://Nobreak narrow block space
				case (char)0x2060://non-breaking space
				case (char)0xFEFF://non-breaking space
					return true;
			}
			return false;
		}

		public static bool IsAnySpace(char c)
		{
			if (m_map.ContainsKey(c)) c = m_map[c];
			return c == ' ';
		}

		/// <summary>
		/// Null or empty input gives "". Characters whose script is UnknownChars become spaces and
		/// mapped characters are folded. Runs of spaces collapse to one and leading and trailing
		/// spaces are dropped, so "  Ａ\t\tb " gives "A b".
		/// </summary>
		public static string RemoveWeirdChars(string sInput)
		{
			if (String.IsNullOrEmpty(sInput)) return "";

			//getScripts
			var scripts = Unicode.GetScripts(sInput);

			//process all chars
			var Chars = new char[sInput.Length];
			var c = 0;
			for (var i = 0; i < sInput.Length; i++)
			{
				var ch = (scripts[i] == Unicode.Script.UnknownChars) ? ' ' : sInput[i];
				if (ch != ' ' && m_map.ContainsKey(ch)) ch = m_map[ch];

				if (ch == ' ')
				{
					//remove space dups
					if (c > 0 && Chars[c - 1] != ' ') Chars[c++] = ' ';
				}
				else Chars[c++] = ch;
			}

			//trim-end space
			if (c > 0 && Chars[c - 1] == ' ') c--;

			return new string(Chars, 0, c);
		}

		public static int IndexOf(string src, string pattern)
		{
			return IndexOf(src, pattern, 0);
		}
		/// <summary>
		/// Scans from startIndex with String.Compare and no StringComparison, so matching is
		/// culture-sensitive. Returns the first match position or -1, and an empty pattern matches
		/// at startIndex.
		/// </summary>
		public static int IndexOf(string src, string pattern, int startIndex)
		{
			var l = pattern.Length;
			for (var i = startIndex; i <= src.Length - l; i++)
				if (String.Compare(src, i, pattern, 0, l) == 0)
					return i;
			return -1;
		}
		public static bool StartsWith(string src, string pattern)
		{
			return (String.Compare(src, 0, pattern, 0, pattern.Length) == 0);
		}
	}
}
