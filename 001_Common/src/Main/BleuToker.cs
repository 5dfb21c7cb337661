using System;

namespace Common.Text
{
	//
	// bleu scorer normalizing and tokenizing using the same logic of HTER validator
	public class BleuToker
	{
		static RegexReplace s_rrPunc = new RegexReplace(@"([\{-\~\[-\` -\&\(-\+\:-\@\/])", " $1 ");
		static RegexReplace s_rrPeriodComma1 = new RegexReplace(@"([^0-9])([\.,])", @"$1 $2 ");
		static RegexReplace s_rrPeriodComma2 = new RegexReplace(@"([\.,])([^0-9])", " $1 $2");
		static RegexReplace s_rrDash = new RegexReplace(@"([0-9])(-)", @"$1 $2 ");
		static RegexReplace s_rrOneSpace = new RegexReplace(@"\s+", " ");
		//
		public static string Tokenize(string s)
		{
			// Padding gives the period and comma rules a non-digit neighbour at both ends, so a
			// leading or trailing mark is split too; Trim removes the padding afterwards.
			s = " " + s + " ";
			// ecma script are using utf-16 string!
			// http://www.ecma-international.org/ecma-262/5.1/#sec-6 encoding definition
			s = s_rrPunc.Replace(s); // punctuation
			s = s_rrPeriodComma1.Replace(s); // "...x." -> "...x . "
			s = s_rrPeriodComma2.Replace(s); // ".x..." -> ". x ..."
			s = s_rrDash.Replace(s); // Dash "9-1" -> "9 - 1"
			s = s_rrOneSpace.Replace(s);
			//
			return s.Trim();
		}
	}
}
