/*
 * Wraps one compiled, culture-invariant regex together with its replacement pattern, applying it
 * to strings and reporting whether anything matched.
 */
using System;

using System.Text.RegularExpressions;

namespace Common.Text
{
   public class RegexReplace
   {
      protected Regex m_regex;
      protected string m_sReplace;

      public RegexReplace(string sRegex, string sReplaced)
      {
         m_regex = new Regex(sRegex, RegexOptions.CultureInvariant | RegexOptions.Compiled);
         m_sReplace = sReplaced;
      }

      public string Replace(string s)
      {
         bool fChanged = false;
         return Replace(s, ref fChanged);
      }

      public string Replace(string s, ref bool fChanged)
      {
         // A string with no match is returned as the same instance, without calling Replace.
         fChanged = m_regex.IsMatch(s);
         if (!fChanged)
         {
            return s;
         }
         return m_regex.Replace(s, m_sReplace);
      }
   }
}
