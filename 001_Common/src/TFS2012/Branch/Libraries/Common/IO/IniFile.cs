 namespace Common.IO {
 #region Using Directives

 using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Text.RegularExpressions;
  #endregion Using Directives

 /// <summary>
    /// Parse an ini file into a dictionary
    /// Comments with ';'
    /// Sections with '[]'
    /// Setting key value pairs with '='
    /// </summary>
    public class IniFile
    {
        /// <summary>
        /// Section and key lookups are case-sensitive. Calling Parse again adds to these settings.
        /// </summary>
        public SortedDictionary<string, SortedDictionary<string, string>> m_Settings = new SortedDictionary<string, SortedDictionary<string, string>>();
        /// <param name="strFileName">ini file to parse</param>
        public bool Parse(string strFileName)
        {
            // Always returns true; bad input throws instead. A ';' marks a comment only in the
            // first column, and an indented one must still match key=value or it throws. Section
            // headers must also start in the first column.
            using (StreamReader sr = new StreamReader(strFileName))
            {

            String strLine = null;
            String strSection = null;
            SortedDictionary<string, string> dictSetting = null;

            while ((strLine = sr.ReadLine()) != null)
            {
                if (strLine.StartsWith(";"))
                {
                    // Nothing to do here, this is a comment 
                }
                else if (strLine.Trim().Length == 0)
                {
                    // Nothing here, just white space, move on
                    continue;
                }
                else
                {
                    // Sort out new sections
                    Match m = Regex.Match(strLine, @"^\[\s*(.*?)\s*\]$");
                    if (m.Success)
                    {
                        // Handle the last section
                        if (dictSetting != null) { m_Settings[strSection] = dictSetting; }

                        strSection = m.Groups[1].Value;
                        // A repeated section name replaces the earlier section entirely rather
                        // than merging into it.
                        dictSetting = new SortedDictionary<string, string>();
                    }
                    else
                    {
                        // The key stops at the first '=', so "a = b=c" gives key "a" and value
                        // "b=c". Surrounding spaces are trimmed, and quotes are kept.
                        m = Regex.Match(strLine, @"^\s*(.*?)\s*=\s*(.*?)\s*$");
                        {
                            if (m.Success)
                            {
                                // Added a key value pair
                                GroupCollection g = m.Groups;
                                String strKey = g[1].Value;
                                String strValue = g[2].Value;

                                if (dictSetting != null)
                                {
                                    // Either the key is missing entirely or duplicated, either way, add it
                                    dictSetting[strKey] = strValue;
                                }
                                else
                                {
                                    throw new Exception("Key-value pair encountered outside of any section: " + strLine);
                                }
                            }
                            else
                            {
                                throw new Exception("Invalid line encountered in ini file: " + strLine); 
                            }

                        }
                    }
                }
            }

            // Last section as well
            if (dictSetting != null) { m_Settings[strSection] = dictSetting; }
            }

            return true;
        }


        public void Dump()
        {
            foreach (KeyValuePair<string, SortedDictionary<string, string>> one in m_Settings)
            {
                Console.WriteLine("[" + one.Key + "]");

                foreach (KeyValuePair<string, string> pair in one.Value)
                {
                    Console.WriteLine(pair.Key + "=" + pair.Value);
                }
            }
        }

        /// <summary>
        /// Returns the live dictionary, so changes to it change the settings; returns null when the
        /// section is missing.
        /// </summary>
        public SortedDictionary<string, string> GetSection(string strArea)
        {
            if (!m_Settings.ContainsKey(strArea))
            {
                return null;
            }
            
            return m_Settings[strArea];
        }


        public string GetSetting(string strArea, string strSetting)
        {
            if (!m_Settings.ContainsKey(strArea))
            {
                return null;
            }
            
            if (m_Settings[strArea].ContainsKey(strSetting))
            {
                return m_Settings[strArea][strSetting];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// A missing area throws KeyNotFoundException; a missing setting in an existing area is
        /// added.
        /// </summary>
        public void SetSetting(string strArea, string strSetting, string strValue)
        {
            // Area and setting must both already exist!
            m_Settings[strArea][strSetting] = strValue;
        }

        /// <summary>
        /// Permit seperate loop-nesting of sections and settings using foreach in client code
        /// </summary>
        public IEnumerable<string> GetSectionNames()
        {
            // Changing m_Settings while this is being enumerated makes the enumeration throw.
            foreach (string strArea in m_Settings.Keys)
            {
                yield return strArea;
            }
        }

    } // class

} // Common.IO
