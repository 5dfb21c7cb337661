namespace Common.MT.PhrasalDecoder
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reflection;
	using System.Text;
	using System.Text.RegularExpressions;

	public class PhrasePruningRules
	{
		protected static readonly Regex NumberRegex = new Regex(@"\d+", RegexOptions.Compiled);
		private static List<MethodInfo> OnRules = new List<MethodInfo>();
		protected string m_SrcPhraseCompactForm;
		protected string m_TgtPhraseCompactForm;
		protected string SrcPhrase;
		protected string TgtPhrase;

		static PhrasePruningRules()
		{
			// Rules are found by reflection on this exact type name, so only public parameterless
			// methods returning bool and marked with the attribute qualify. Rule methods declared
			// only in a subclass are never collected.
			MethodInfo[] methodInfos = Assembly.GetExecutingAssembly().GetType("Common.MT.PhrasalDecoder.PhrasePruningRules").GetMethods();
			foreach (MethodInfo methodInfo in methodInfos)
			{
				foreach (Attribute attribute in methodInfo.GetCustomAttributes(true))
				{
					if (attribute is PhrasePruningRuleAttribute && 
						((PhrasePruningRuleAttribute)attribute).Status == RuleStatus.On)
					{
						OnRules.Add(methodInfo);
					}
				}
			}
		}

		// if phrase1 holds only digits, spaces or punctuation, every number in phrase2 must appear in phrase1 (rule 1)
		/// <summary>
		/// <para>Input phrase 1: 33</para>
		/// <para>Input phrase 2: There are 34 dogs.</para>
		/// <para>Rule Status: NOT PASS</para>
		/// </summary>
		/// <returns>Pass or Not</returns>
		[PhrasePruningRule(RuleType.NumberMapping)]
		public bool Rule1()
		{
			// if it holds only digits, spaces or punctuation
			if (IsOnlyDigitSpaceOrPunc(SrcPhrase))
			{
				// Matching is by substring of the compact form. Source 33 passes a target holding
				// 3, and source 1,000 passes a target holding 1000.
				foreach (string digit in Digits(TgtPhraseCompactForm))
				{
					if (!SrcPhraseCompactForm.Contains(digit))
					{
						return false;
					}
				}
			}

			return true;
		}

		// if phrase2 holds only digits, spaces or punctuation, every number in phrase1 must appear in phrase2 (rule 2)
		/// <summary>
		/// <para>Input phrase 1: There are 34 dogs.</para>
		/// <para>Input phrase 2: 33</para>
		/// <para>Rule Status: NOT PASS</para>
		/// </summary>
		/// <returns>Pass or Not</returns>
		[PhrasePruningRule(RuleType.NumberMapping)]
		public bool Rule2()
		{
			// if it holds only digits, spaces or punctuation
			if (IsOnlyDigitSpaceOrPunc(TgtPhrase))
			{
				foreach (var digit in Digits(SrcPhraseCompactForm))
				{
					if (!TgtPhraseCompactForm.Contains(digit))
					{
						return false;
					}
				}
			}

			return true;
		}

		// if tgt contains digits, src contains none and tgt contains src (rule 3)
		/// <summary>
		/// <para> Input phrase 1: dogs</para>
		/// <para> Input phrase 2: 235 dogs</para>
		/// <para> Rule Status: NOT PASS</para>
		/// </summary>
		[PhrasePruningRule(RuleType.NumberMapping)]
		public bool Rule3()
		{
			// If tgt contains digits
			if (ContainsDigit(TgtPhraseCompactForm))
			{
				// If src contains no digits, tgt must not contain src
				if (!ContainsDigit(SrcPhraseCompactForm))
				{
					// An empty compact source, such as one made only of punctuation, is contained
					// in every string, so any target with digits fails here.
					if (TgtPhraseCompactForm.Contains(SrcPhraseCompactForm))
						return false;
				}
			}
			return true;
		}

		// if src and tgt contain same non-digit string but different digit string (rule 4)
		[PhrasePruningRule(RuleType.NumberMapping)]
		public bool Rule4()
		{
			// two phrase has the same non-digit string,and they are different - with digits
			if (NonDigitString(SrcPhraseCompactForm) == NonDigitString(TgtPhraseCompactForm) &&
				DigitString(SrcPhraseCompactForm) != DigitString(TgtPhraseCompactForm))
			{
				// 5 dogs against 6 dogs fails: both reduce to dogs, but 5 differs from 6. Two
				// phrases without digits both give an empty digit string and pass.
				return false;
			}

			return true;
		}

		public bool AllRulesPass()
		{
			// Evaluation stops at the first failing rule, so the result does not depend on the
			// order GetMethods returns.
			foreach (MethodInfo method in OnRules)
			{
				if (!(bool) method.Invoke(this, null))
				{
					return false;
				}
			}

			return true;
		}
		public PhrasePruningRules(string srcPhrase, string tgtPhrase)
		{
			// Every Unicode decimal digit is rewritten as its ASCII value before any rule runs, so
			// a full-width 3 and an ASCII 3 compare equal.
			SrcPhrase = NormalizeNumbers(srcPhrase);
			TgtPhrase = NormalizeNumbers(tgtPhrase);
		}

		/// <summary>
		/// This leaves both phrases null, so a subclass must assign them before any rule runs.
		/// </summary>
		protected PhrasePruningRules()
		{
		}
		protected bool ContainsDigit(string phrase)
		{
			return NumberRegex.IsMatch(phrase);
		}
		protected IEnumerable<string> Digits(string phrase)
		{
			foreach (Match match in NumberRegex.Matches(phrase))
			{
				yield return match.Value;
			}
		}
		protected string NormalizeNumbers(string number)
		{
			var newNum = new StringBuilder(number.Length);
			foreach (char character in number)
			{
				if (Char.IsDigit(character))
				{
					newNum.Append((int)Char.GetNumericValue(character));
				}
				else
				{
					newNum.Append(character);
				}
			}
			return newNum.ToString();
		}
		protected bool IsOnlyDigitSpaceOrPunc(string phrase)
		{
			foreach (char c in phrase)
			{
				// Symbols such as + or $ are neither punctuation nor digits, so they make a phrase
				// not number-only. An empty phrase counts as number-only.
				if (!char.IsPunctuation(c) && !char.IsDigit(c) && !char.IsWhiteSpace(c))
				{
					return false;
				}
			}

			return true;
		}
		protected string NonDigitString(string phrase)
		{
			var nonDigitString = new StringBuilder(phrase.Length);
			foreach (char character in phrase)
			{
				if (!Char.IsDigit(character))
				{
					nonDigitString.Append(character);
				}
			}
			return nonDigitString.ToString();
		}
		protected string DigitString(string phrase)
		{
			var digitString = new StringBuilder(phrase.Length);
			foreach (char character in phrase)
			{
				if (Char.IsDigit(character))
				{
					digitString.Append(character);
				}
			}
			return digitString.ToString();
		}
		protected string CompactForm(string phrase)
		{
			var compactForm = new StringBuilder(phrase.Length);
			foreach (char character in phrase)
			{
				if (!Char.IsWhiteSpace(character) && !Char.IsPunctuation(character))
				{
					compactForm.Append(character);
				}
			}
			return compactForm.ToString();
		}

		/// <summary>
		/// This is computed once and cached, so SrcPhrase must be set before first access and never
		/// changed afterwards.
		/// </summary>
		protected string SrcPhraseCompactForm
		{
			get
			{
				if (m_SrcPhraseCompactForm == null)
				{
					m_SrcPhraseCompactForm = CompactForm(SrcPhrase);
				}
				return m_SrcPhraseCompactForm;
			}
		}

		protected string TgtPhraseCompactForm
		{
			get
			{
				if (m_TgtPhraseCompactForm == null)
				{
					m_TgtPhraseCompactForm = CompactForm(TgtPhrase);
				}
				return m_TgtPhraseCompactForm;
			}
		}
	}

	public class PhrasePruningRuleAttribute : Attribute
	{
		public PhrasePruningRuleAttribute(RuleType ruleType, RuleStatus ruleStatus = RuleStatus.On)
		{
			Status = ruleStatus;
			Type = ruleType;
		}

		public RuleStatus Status { get; protected set; }
		public RuleType Type { get; protected set; }
	}


}
