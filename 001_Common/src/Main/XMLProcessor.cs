/*
 * Takes a source sentence containing tags like <x12>, </x12> or <x12/>, pairs begin and end tags,
 * and replaces each tag with a numbered placeholder such as <c0> to form a normalized sentence.
 * RecoverXMLTags later swaps placeholders found in a translation back to the original tags, and
 * reports inserted, duplicated or missing placeholders as ErrorCode flags. All parsing happens in
 * the constructor, before NormalizeXMLTags or RecoverXMLTags can be called. Spacing around each
 * restored tag depends on whether the source had whitespace beside it, and on whether neighbouring
 * characters are Han, Hiragana, Katakana or Thai.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Common.Text
{
	public class XMLProcessor
	{
		// handling A037 tags
		public static Regex s_A0Tag = new Regex(@"<(/?)([a-zA-Z])([0-9]+)(/?)>", RegexOptions.Compiled);
		/// <summary>
		/// Values combine with |, and GetErrorDescription lists each set bit.
		/// </summary>
		[Flags]
		public enum ErrorCode
		{
			identical = 0,
			deleted = 0x1,
			inserted = 0x2,
			duplicated = 0x4,
			unbalanced = 0x8
		}
		public enum TagType
		{
			no = 0,
			begin,
			end,
			self
		}

		//
		// tag class for storing tag id, type, and surrounding space informaion
		public class Tag
		{
			public string sInput;
			/// <summary>
			/// Tag text with every slash removed, so &lt;b1&gt;, &lt;/b1&gt; and &lt;b1/&gt; share
			/// one key; FindMatchedTag pairs begin and end tags by it.
			/// </summary>
			public string key;
			public int startIndex;
			public TagType ttype;
			/// <summary>
			/// Index of the char just before, and just after, this tag together with any tags
			/// directly touching it. The values -1 and the string length mean sentence start and
			/// sentence end.
			/// </summary>
			public int prevPosition;
			public int nextPosition;
			public int uniqID; // used to assign unique ID to all begin/end/self tags to ensure no ambiguity
			public bool beforeSpace;
			public bool afterSpace;
			/// <summary>
			/// Any regex match is at least four chars long, as in &lt;b1&gt;, so shorter input is
			/// treated as no tag. A slash at index 1 marks an end tag, and a slash just before
			/// '&gt;' marks a self-closing tag.
			/// </summary>
			public Tag(string s, int idx)
			{
				startIndex = idx;
				if (s == null || s.Length < 4)
				{
					sInput = key = s;
					ttype = TagType.no;
					return;
				}
				//
				sInput = s.ToLowerInvariant();
				// there will never be case for <A 123/>
				key = sInput.Replace("/", "");
				if (sInput[1] == '/')
					ttype = TagType.end;
				else if (sInput[sInput.Length - 2] == '/')
					ttype = TagType.self;
				else
					ttype = TagType.begin;
			}

		}
		//
		private int m_NumUnMatchedBTags = 0;
		private int m_NumUnMatchedETags = 0;

		//
		private string m_InputSent;
		private string m_NormSent;

		private bool[] m_IsHan;

		private Dictionary<string, Tag> m_TagDict = null;
		private bool m_fHasTags = false;

		public string InputSent { get { return m_InputSent; } }
		//
		private bool m_AsianSource = false;
		private bool m_AsianTarget = false;
		/// <summary>
		/// Language codes are compared after lowercasing. IsCE is true only when the source is in
		/// this set and the target is not.
		/// </summary>
		private static HashSet<string> Asian = new HashSet<string>(new[] { "chs", "cht", "jpn", "tha", "zh-cn", "zh-tw", "ja-jp", "th-th" });
		public bool IsCE
		{
			get
			{
				return m_AsianSource && !m_AsianTarget;
			}
		}
		/// <summary>
		/// Both language arguments must be non-null, since ToLower is called on them. Null or
		/// whitespace-only input leaves both sentences empty and skips parsing.
		/// </summary>
		public XMLProcessor(string sInput, string source_lang, string target_lang)
		{
			source_lang = source_lang.ToLower();
			target_lang = target_lang.ToLower();
			m_AsianSource = Asian.Contains(source_lang);
			m_AsianTarget = Asian.Contains(target_lang);
			//
			m_InputSent = m_NormSent = "";
			if (sInput != null)
				m_InputSent = sInput.Trim();
			if (m_InputSent.Length > 0)
				ParseInput();
		}
		//
		public static string GetErrorDescription(ErrorCode e)
		{
			if (e == ErrorCode.identical)
				return "Successful";
			string s = "";
			if ((e & ErrorCode.deleted) != 0)
				s += " deleted";
			if ((e & ErrorCode.inserted) != 0)
				s += " inserted";
			if ((e & ErrorCode.duplicated) != 0)
				s += " duplicated";
			if ((e & ErrorCode.unbalanced) != 0)
				s += " (begin/end tags unmatched)";
			return s;
		}
		//
		public static string RemoveUnpairedSurrogate(string input)
		{
			if (string.IsNullOrEmpty(input)) return input;

			char[] src = new char[input.Length];
			int srcLen = 0;
			for (int i = 0; i < input.Length; i++)
			{
				char item = input[i];
				if (char.IsSurrogate(item))
				{
					if (i + 1 == input.Length || !char.IsSurrogatePair(item, input[i + 1]))
					{
						item = ' ';
					}
					else
					{
						src[srcLen++] = item;
						src[srcLen++] = input[++i];
						continue;
					}
				}

				// Skips a space at the start of the output or right after another space.
				if (item == ' ' && (srcLen == 0 || src[srcLen - 1] == ' ')) continue;

				src[srcLen++] = item;
			}

			// trim right
			if (srcLen - 1 >= 0 && src[srcLen - 1] == ' ') srcLen--;

			// protect against 0 length string
			if (srcLen <= 0) return string.Empty;

			return new string(src, 0, srcLen);
		}

		// Record if any errors happened after calling recover.
		//
		// translation: translation filled with XML tags
		public string RecoverXMLTags(string translation, out ErrorCode e)
		{
			//
			e = ErrorCode.identical;

			// Cleaning first keeps the Han array and match indices aligned with the exact string
			// being rebuilt.
			translation = RemoveUnpairedSurrogate(translation);

			// An empty result for a non-empty source is flagged deleted, whether or not the source
			// had tags.
			if (string.IsNullOrEmpty(translation))
			{
				if (m_InputSent.Length > 0)
					e = ErrorCode.deleted;
				return string.Empty;
			}
			//
			if (!m_fHasTags)
			{
				// no tags
				return translation;
			}
			//
			bool[] bIsHan = IsHanArray(translation);
			//
			List<Match> mList;
			// listWSIdx lines up with mList by index and holds the neighbour positions for the
			// i-th tag match in the translation.
			List<Tag> listWSIdx = AnalyzeWhiteSpaceIndex(translation, out mList);
			// checking
			HashSet<string> tagProcessedSet = new HashSet<string>();
			//
			char[] outChars = new char[translation.Length * 2 + m_InputSent.Length];
			int outLen = 0;
			//
			int idx = 0;
			for (int i = 0; i < mList.Count; i++)
			{
				Match cMatch = mList[i];
				// Text between matches is trimmed, so spacing around each tag comes only from the
				// rules below, not from the translation's own spaces.
				string sodd = translation.Substring(idx, cMatch.Index - idx).Trim();
				for (int p = 0; p < sodd.Length; p++)
				{
					outChars[outLen++] = sodd[p];
				}
				//
				Tag cTag = null;
				string tag = cMatch.Value.ToLowerInvariant();
				// Lookup uses the lowercased placeholder text, which is how ParseInput keyed
				// m_TagDict.
				if (!m_TagDict.TryGetValue(tag, out cTag))
				{
					// tag not found in the source sentence,
					// either inserted or invalid
					e |= ErrorCode.inserted;
					// An unknown or repeated tag is dropped. For non-Asian targets a single space
					// is kept so that the text on either side does not run together.
					if (!m_AsianTarget && outLen > 0 && outChars[outLen - 1] != ' ')
						outChars[outLen++] = ' ';
				}
				else if (tagProcessedSet.Contains(tag))
				{
					// tag already appear in translation, inserted
					e |= ErrorCode.duplicated;
					if (!m_AsianTarget && outLen > 0 && outChars[outLen - 1] != ' ')
						outChars[outLen++] = ' ';
				}
				else
				{
					tagProcessedSet.Add(tag);
					//
					bool prevBeforeSpace = (cTag.beforeSpace) && (outLen >= 1);
					bool nextAfterSpace = cTag.afterSpace;

					// handling of spaces before and after
					// Rules:
					// (1) space is only added when no adjacent Han characters
					// (2) check both characters before and after tag in translation
					// (3) for "<b>ABC</b>" case, add space to avoid affecting formatting (e.g. AS "Tviews<b>dir</b>")
					int prevPosition = listWSIdx[i].prevPosition;
					while (prevPosition >= 0 && char.IsWhiteSpace(translation[prevPosition])) prevPosition--;
					int nextPosition = listWSIdx[i].nextPosition;
					while (nextPosition < translation.Length && char.IsWhiteSpace(translation[nextPosition])) nextPosition++;

					if (outLen == 0 || (prevPosition >= 0 && bIsHan[prevPosition]) || (nextPosition < translation.Length && bIsHan[nextPosition]))
						prevBeforeSpace = nextAfterSpace = false;
					//
					if (prevBeforeSpace && nextAfterSpace && (listWSIdx[i].ttype == TagType.begin || listWSIdx[i].ttype == TagType.end))
					{
						if (listWSIdx[i].ttype == TagType.begin)
							nextAfterSpace = false;
						else if (listWSIdx[i].ttype == TagType.end)
							prevBeforeSpace = false;
					}

					//
					if (prevBeforeSpace && outChars[outLen - 1] != ' ')
						outChars[outLen++] = ' ';

					// append original tag
					string sTag = cTag.sInput;
					int sTagLen = sTag.Length;
					for (int p = 0; p < sTagLen; p++)
					{
						outChars[outLen++] = sTag[p];
					}

					//
					if (nextAfterSpace)
						outChars[outLen++] = ' ';
				}
				idx = cMatch.Index + cMatch.Length;
			}
			// append remaining if any
			if (idx < translation.Length)
			{
				string sodd = translation.Substring(idx, translation.Length - idx).Trim();
				for (int p = 0; p < sodd.Length; p++)
				{
					outChars[outLen++] = sodd[p];
				}
			}
			//
			if (outLen > 0 && outChars[outLen - 1] == ' ')
				outLen--;
			string outString = new string(outChars, 0, outLen);
			//
			// lost error
			foreach (string tag in m_TagDict.Keys)
				if (!tagProcessedSet.Contains(tag))
				{
					e |= ErrorCode.deleted;
					break;
				}

			return outString;
		}
		//
		private int FindMatchedTag(Tag[] stack, int top, Tag endTag)
		{
			int idx = top;
			while (idx > 0)
			{
				idx--;
				if (stack[idx].key == endTag.key)
					return idx;
			}
			return -1;
		}

		//
		private bool[] IsHanArray(string input)
		{
			bool[] pattern = new bool[input.Length];
			for (int pos = 0; pos < input.Length; pos++)
			{
				if (char.IsSurrogate(input[pos]) && ((pos + 1) < input.Length))
				{
					pattern[pos] = pattern[pos + 1] = IsSurrogatedHan(input[pos], input[pos + 1]);
					pos++;
				}
				else
				{
					pattern[pos] = IsHan(input[pos]);
				}
			}
			return pattern;
		}

		private bool IsHan(char c)
		{
			switch (Unicode.GetScript(c))
			{
				case Unicode.Script.Han:
				case Unicode.Script.Hiragana:
				case Unicode.Script.Katakana:
				case Unicode.Script.Thai:
					return true;
				default:
					return false;
			}
		}

		private bool IsSurrogatedHan(char c, char c2)
		{
			return Unicode.GetScript(c, c2) == Unicode.Script.Han;
		}

		/// <summary>
		/// Analyze white space index surrounding xml tags
		/// </summary>
		/// <param name="sInput"></param>
		/// <returns></returns>
		private static List<Tag> AnalyzeWhiteSpaceIndex(string sInput, out List<Match> mList)
		{
			mList = new List<Match>();
			foreach (Match cMatch in s_A0Tag.Matches(sInput))
			{
				mList.Add(cMatch);
			}
			//
			List<Tag> tagInfoList = new List<Tag>();
			for (int i = 0; i < mList.Count; i++)
			{
				Match cMatch = mList[i];
				Tag tagInfo = new Tag(cMatch.Value, cMatch.Index);
				tagInfoList.Add(tagInfo);
				//
				tagInfo.prevPosition = -1;
				tagInfo.nextPosition = sInput.Length;

				if (tagInfo.ttype == TagType.begin || tagInfo.ttype == TagType.end)
				{
					// found a begin or end tag, check position information
					// assuming no spaces around
					tagInfo.prevPosition = cMatch.Index;
					for (int k = i - 1; k >= 0; k--)
					{
						if (mList[k].Index + mList[k].Length != tagInfo.prevPosition)
							break;
						tagInfo.prevPosition = mList[k].Index; // go back if another tag is ahead
					}
					tagInfo.prevPosition--; // go back to find space
					//
					tagInfo.nextPosition = cMatch.Index + cMatch.Length;
					for (int k = i + 1; k < mList.Count; k++)
					{
						if (mList[k].Index != tagInfo.nextPosition)
							break;
						tagInfo.nextPosition = mList[k].Index + mList[k].Length; // forward to last match
					}
				}
			}
			//
			return tagInfoList;
		}
		//
		private bool BeforeSpace(int prevPosition, int nextPosition)
		{
			//
			if (prevPosition < 0)
				return true; // start of sentence
			if (char.IsWhiteSpace(m_InputSent[prevPosition]))
				return true; // has whitespace
			// here, space is specified, handling CE situations
			if (!IsCE)
				return false;
			if (nextPosition < m_InputSent.Length && !m_IsHan[prevPosition] && !m_IsHan[nextPosition])
				return false;
			//
			return true;
		}
		//
		private bool AfterSpace(int prevPosition, int nextPosition)
		{
			if (nextPosition == m_InputSent.Length)
				return true; // end of sentence
			if (char.IsWhiteSpace(m_InputSent[nextPosition]))
				return true; // has whitespace
			//
			if (!IsCE)
				return false;
			if (prevPosition >= 0 && !m_IsHan[prevPosition] && !m_IsHan[nextPosition])
				return false;
			return true;
		}
		//
		private void ParseInput()
		{
			int a, b;
			a = b = 0;
			m_NumUnMatchedETags = b;
			m_NumUnMatchedBTags = b;
			List<Match> mList;
			//
			if (!s_A0Tag.IsMatch(m_InputSent))
			{
				// no tags
				m_NormSent = m_InputSent;
				return;
			}
			//
			m_fHasTags = true;

			m_IsHan = IsHanArray(m_InputSent);
			m_TagDict = new Dictionary<string, Tag>();
			//
			List<Tag> listWSInfo = AnalyzeWhiteSpaceIndex(m_InputSent, out mList);

			//
			Tag[] stackBTag = new Tag[m_InputSent.Length];
			int top = 0;
			int lastUniqID = 0;
			foreach (Tag tagInfo in listWSInfo)
			{
				tagInfo.beforeSpace = BeforeSpace(tagInfo.prevPosition, tagInfo.nextPosition);
				tagInfo.afterSpace = AfterSpace(tagInfo.prevPosition, tagInfo.nextPosition);

				//
				if (tagInfo.ttype == TagType.self)
					tagInfo.uniqID = (lastUniqID++);
				else if (tagInfo.ttype == TagType.begin)
					stackBTag[top++] = tagInfo;
				else
				{
					// end tag, search stack
					int p = FindMatchedTag(stackBTag, top, tagInfo);
					if (p < 0)
					{
						m_NumUnMatchedETags++;
						// set uniq id for non-existing tags
						tagInfo.uniqID = (lastUniqID++);
					}
					else
					{
						// p is ret, match all previous unmatched begin tags
						for (int q = p + 1; q < top; q++)
						{
							m_NumUnMatchedBTags++;
							stackBTag[q].uniqID = (lastUniqID++);
						}
						// setting uniq ids for begin/end pairs
						stackBTag[p].uniqID = tagInfo.uniqID = ((lastUniqID++));
						top = p;
					}
				}
			}
			while (top > 0)
			{
				m_NumUnMatchedBTags++;
				stackBTag[--top].uniqID = (lastUniqID++);
			}
			//
			List<string> retList = new List<string>();
			//
			a = 0;
			// build tag dictionary: key: normalized (lower case) tag, value: Tag
			foreach (Tag tagInfo in listWSInfo)
			{
				string normInterval = m_InputSent.Substring(a, tagInfo.startIndex - a).Trim();
				if (normInterval.Length > 0) retList.Add(normInterval);
				// normalized pattern: "<(/)c{id}(/)>" id as text for easier processing
				string normTag = string.Format("<{0}c{1}{2}>",
					tagInfo.ttype == TagType.end ? "/" : "", tagInfo.uniqID,
					tagInfo.ttype == TagType.self ? "/" : "");

				//
				m_TagDict[normTag] = tagInfo;
				retList.Add(normTag);
				//
				a = tagInfo.startIndex + tagInfo.sInput.Length;
			}
			if (a < m_InputSent.Length)
			{
				string normInterval = m_InputSent.Substring(a).Trim();
				if (normInterval.Length > 0) retList.Add(normInterval);
			}
			m_NormSent = String.Join(" ", retList.ToArray());
		}

		//
		public string NormSent
		{
			get { return m_NormSent; }
		}
		//
		public string NormalizeXMLTags(out ErrorCode e)
		{
			e = ErrorCode.identical;

			if (m_NumUnMatchedBTags > 0 || m_NumUnMatchedETags > 0)
				// begin and end tags are unbalanced
				e = ErrorCode.unbalanced;


			return m_NormSent;
		}
	}
}
