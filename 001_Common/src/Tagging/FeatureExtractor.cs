using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Text.RegularExpressions;
using Common.Utils;

namespace Common.Tagging
{
    [Serializable]
    public class FeatureExtractor
    {
        public bool AdjacentWords;
        public bool NextAdjacentWords;
        public bool AdjacentPairs;
        public bool PrefixSuffix;
        public int PrefixSuffixLength = 4;
        public bool BagOfWords;
        public bool LowerCaseWord;
        public bool PositionalFeatures;
        public bool CaseSig;
        public bool AdjacentCaseSig;
        public bool NextAdjacentCaseSig;
        public bool TokLength;
        public int LeftTagContext;
        public int RightTagContext;
        public bool BagOfChars;
        public bool Reduplication;
        public bool POSTaxonomy;

        public FeatureExtractor(TextReader tr)
        {
            Regex fieldPattern = new Regex(@"^\t(\w+)\s*=\s*(\w+)\s*$");
            if ("BEGIN_FEATURES" != tr.ReadLine())
                throw new Exception("Expected BEGIN_FEATURES!");
            string sLine;
            while (null != (sLine = tr.ReadLine()) && '\t' == sLine[0])
            {
                Match fieldmatch = fieldPattern.Match(sLine);
                if (!fieldmatch.Success)
                {
                    Logger.WriteLine("WARNING: ignoring unparsable line {0}", sLine);
                    continue;
                }
                string sVarName = fieldmatch.Groups[1].Value;
                string sValue = fieldmatch.Groups[2].Value;
                try
                {
                    bool bMatched = false;
                    foreach (FieldInfo info in typeof(FeatureExtractor).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetField))
                    {
                        if (info.Name == sVarName)
                        {
                            bMatched = true;
                            info.SetValue(this, ParseValue(sValue, info.FieldType));
                        }
                    }
                    if (!bMatched)
                        Logger.WriteLine("WARNING: couldn't find feature switch named {0}", sVarName);
                }
                catch (Exception e)
                {
                    Logger.WriteLine("ERROR: couldn't assign value {0} to variable {1}: {2}", sValue, sVarName, e.Message);
                }
            }
            if ("END_FEATURES" != sLine)
                throw new Exception("Expected END_FEATURES!");
        }
        public void Save(TextWriter tw)
        {
            tw.WriteLine("BEGIN_FEATURES");
            foreach (FieldInfo info in typeof(FeatureExtractor).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetField))
                tw.WriteLine("\t{0} = {1}", info.Name, info.GetValue(this));
            tw.WriteLine("END_FEATURES");
        }

        private Object ParseValue(string strVal, Type t)
        {
            if (t == typeof(bool))
                return bool.Parse(strVal);
            else if (t == typeof(int))
                return int.Parse(strVal);
            else
                throw new Exception("ERROR: don't know how to handle fields of type "+t);
        }

        public bool CharIsInString(string str, char ch)
        {
            for(int i=0;i<str.Length;i++)
                if (str[i] == ch)
                    return true;
            return false;
        }

        public bool IsDigitMultiLang(char ch)
        {
            return CharIsInString("0123456789０１２３４５６７８９٠١٢٣٤٥٦٧٨٩۰۱۲۳۴۵۶۷۸۹零一二两三四五六七八九十百千万亿兆壹贰叁肆伍陆柒捌玖拾佰仟○〇◯", ch);
        }
        public string NormalizeNumber(string str)
        {
            if (LooksLikeNumber(str))
            {
                if (str.EndsWith("年"))
                    return "Y";
                if (str.EndsWith("月"))
                    return "M";
                if (str.EndsWith("日"))
                    return "D";
                if (str.StartsWith("第"))
                    return "O";
                return "N";
            }
            return string.Empty;
        }

        public bool IsNonDigitNumberPiece(char ch)
        {
            return CharIsInString(".,،点余多年月日分之半几．", ch);
        }

        public bool LooksLikeNumber(string strString)
        {
            bool hasDigit = false;
            for (int i = 0; i < strString.Length; i++)
            {
                if (IsDigitMultiLang(strString[i]))
                    hasDigit = true;
                else if (!IsNonDigitNumberPiece(strString[i]))
                    return false;
            }
            return hasDigit;
        }

        public List<string> GetFeatures(TokenSequence ts, int iPos, string[] rgsLocalTags, int iTagMiddle)
        {
            List<string> lsFeatures = new List<string>();
            lsFeatures.Add("w+0|" + ts[iPos]);
            if (LowerCaseWord)
                lsFeatures.Add("w0low|" + ts[iPos].ToLower());
            if (AdjacentWords)
            {
                lsFeatures.Add("w-1|" + ts[iPos-1]);
                lsFeatures.Add("w+1|" + ts[iPos+1]);
            }
            if (NextAdjacentWords)
            {
                lsFeatures.Add("w-2|" + ts[iPos - 2]);
                lsFeatures.Add("w+2|" + ts[iPos + 2]);
            }
            if (AdjacentPairs)
            {
                lsFeatures.Add("w-1,+0|" + ts[iPos-1] + ts[iPos+0]);
                lsFeatures.Add("w+0,+1|" + ts[iPos+0] + ts[iPos+1]);
            }
            if (PrefixSuffix)
            {
                for (int j = -2; j <= 2; j++)
                {
                    string str = ts[iPos + j];
                    int iLength = str.Length;
                    int iMaxPrefixSuffixLength = Math.Min(PrefixSuffixLength, iLength + 1);
                    for (int i = 1; i <= iMaxPrefixSuffixLength; i++)
                    {
                        int iPrefixSuffixLength = Math.Min(i, iLength);
                        string sPrefix = str.Substring(0, iPrefixSuffixLength);
                        string sSuffix = str.Substring(iLength - iPrefixSuffixLength);
                        lsFeatures.Add("pre" + i + "-w" + j + "|" + sPrefix);
                        lsFeatures.Add("suf" + i + "-w" + j + "|" + sSuffix);
                    }
                }
            }
            if (CaseSig)
            {
                lsFeatures.AddRange(Signature(ts[iPos + 0], "sig+0|"));
            }
            if (BagOfChars)
            {
                for (int i = 0; i < ts[iPos].Length; i++)
                    lsFeatures.Add("w0ch|" + ts[iPos].Substring(i, 1));
            }
            if (Reduplication)
            {
                int iLength = ts[iPos].Length;
                if (2 == iLength)
                {
                    if (ts[iPos][0] == ts[iPos][1])
                    {
                        lsFeatures.Add("w0Redup|1");
                        lsFeatures.Add("weRedup|AA");
                    }
                }
                else if(3 == iLength)
                {
                    if (ts[iPos][0] == ts[iPos][1] && ts[iPos][1] != ts[iPos][2])
                    {
                        lsFeatures.Add("w0Redup|1");
                        lsFeatures.Add("weRedup|AAB");
                    }
                    else if (ts[iPos][1] == ts[iPos][2] && ts[iPos][0] != ts[iPos][1])
                    {
                        lsFeatures.Add("w0Redup|1");
                        lsFeatures.Add("weRedup|ABB");
                    }
                }
                else if (4 == iLength)
                {
                    if (ts[iPos][0] == ts[iPos][2])
                    {
                        if (ts[iPos][1] == ts[iPos][3])
                        {
                            lsFeatures.Add("w0Redup|1");
                            lsFeatures.Add("weRedup|ABAB");
                        }
                        else
                        {
                            lsFeatures.Add("w0Redup|1");
                            lsFeatures.Add("weRedup|ABAC");
                        }
                    }
                    else if (ts[iPos][0] == ts[iPos][1] && ts[iPos][2] == ts[iPos][3])
                    {
                        lsFeatures.Add("w0Redup|1");
                        lsFeatures.Add("weRedup|AABB");
                    }
                }
            }
            if (BagOfWords)
            {
                for(int i=0;i<ts.Count;i++)
                    lsFeatures.Add("bag|" + ts[i]);
                for (int i = 3; i < 6; i++)
                {
                    if (i+iPos < ts.Count)
                        lsFeatures.Add("near|" + ts[i+iPos]);
                    if (iPos-i >= 0)
                        lsFeatures.Add("near|" + ts[iPos-i]);
                }
            }
            if (PositionalFeatures)
            {
                if (iPos == 0)
                    lsFeatures.Add("FIRST");
                else if (iPos == 1)
                    lsFeatures.Add("SECOND");
                else if (iPos == ts.Count - 2)
                    lsFeatures.Add("PENULT");
                else if (iPos == ts.Count - 1)
                    lsFeatures.Add("FINAL");
                else if (iPos < ts.Count / 2)
                    lsFeatures.Add("EARLY");
                else if (iPos >= ts.Count / 2)
                    lsFeatures.Add("LATE");
            }
            if (AdjacentCaseSig)
            {
                lsFeatures.AddRange(Signature(ts[iPos - 1], "sig-1|"));
                lsFeatures.AddRange(Signature(ts[iPos + 1], "sig+1|"));
            }
            if (NextAdjacentCaseSig)
            {
                lsFeatures.AddRange(Signature(ts[iPos - 2], "sig-2|"));
                lsFeatures.AddRange(Signature(ts[iPos + 2], "sig+2|"));
            }
            for (int i = 1; i <= LeftTagContext; i++)
            {
                string prefix = "t-" + i + "|";
                lsFeatures.Add(prefix + rgsLocalTags[iTagMiddle - i]);
                if (POSTaxonomy)
                    lsFeatures.AddRange(POSPrefixesAndAffixes(rgsLocalTags[iTagMiddle - i], "POSTax"+prefix));
            }
            for (int i = 1; i <= RightTagContext; i++)
            {
                string prefix = "t+" + i + "|";
                lsFeatures.Add(prefix + rgsLocalTags[iTagMiddle + i]);
                if (POSTaxonomy)
                    lsFeatures.AddRange(POSPrefixesAndAffixes(rgsLocalTags[iTagMiddle + i], "POSTax" + prefix));
            }
            if (TokLength)
            {
                int iLength = ts[iPos].Length;
                lsFeatures.Add("lenEQ|" + iLength);
                for (int i = 1; i <= 6; i++)
                {
                    if(iLength > i)
                        lsFeatures.Add("lenGT|" + i);
                }
            }
            return lsFeatures;
        }
        public List<string> POSPrefixesAndAffixes(string sPOS, string sPrefix)
        {
            List<string> ls = new List<string>();
            for (int i = 1; i <= sPOS.Length; i++)
            {
                ls.Add("L"+i+sPrefix + sPOS.Substring(0, i));
                ls.Add("R"+i+sPrefix + sPOS.Substring(sPOS.Length - i));
            }
            return ls;
        }
#if true
        public List<string> Signature(string sInput, string sPrefix)
        {
            List<string> lsSignatures = new List<string>();
            string strNum = NormalizeNumber(sInput);
            if (string.Empty != strNum)
            {
                lsSignatures.Add(sPrefix + "C");
                lsSignatures.Add(sPrefix + "C" + strNum);
                return lsSignatures;
            }
            bool bLetter = false;
            bool bUpperCase = false;
            bool bLowerCase = false;
            bool bPunctuation = false;
            bool bNumeric = false;
            bool bOtherNumeric = false;
            bool bPeriod = false;
            bool bComma = false;
            bool bOther = false;
            bool bLetterNumber = true;
            string str;

            string sNormalizedInput = sInput;
            for(int i=0;i<sNormalizedInput.Length;i++)
            {
                char curCh = sNormalizedInput[i];
                if (Char.IsUpper(curCh))
                    bLetter = bUpperCase = true;
                else if (Char.IsLower(curCh))
                    bLetter = bLowerCase = true;
                else if (Char.IsLetter(curCh))
                    bLetter = true;
                else
                {
                    bLetterNumber = false;
                    if (curCh == '.')
                        bPeriod = true;
                    else if (curCh == ',')
                        bComma = true;
                    else if (Char.IsNumber(curCh) || IsDigitMultiLang(curCh))
                        bNumeric = true;
                    else
                    {
                        if (!IsNonDigitNumberPiece(curCh))
                            bOtherNumeric = true;
                        if (Char.IsPunctuation(curCh))
                            bPunctuation = true;
                        else
                            bOther = true;
                    }
                }
            }
            if (bLetterNumber && !bUpperCase && !bLowerCase)
            {
                lsSignatures.Add(sPrefix + "L");
                return lsSignatures;
            }
            if (bLetter && !bPunctuation && !bNumeric && !bPeriod && !bComma && !bOther)
            {
                str = "w";
                lsSignatures.Add(sPrefix + "w");
                if (bUpperCase)
                {
                    lsSignatures.Add(sPrefix + "A");
                    str += "A";
                }
                if (bLowerCase)
                {
                    lsSignatures.Add(sPrefix + "a");
                    str += "a";
                }
                if (bLetterNumber)
                {
                    lsSignatures.Add(sPrefix + "L");
                    str += "L";
                }
                lsSignatures.Add(sPrefix + str);
                return lsSignatures;
            }
            if (bNumeric && !bLowerCase && !bPunctuation && !bOther && !bOtherNumeric)
            {
                lsSignatures.Add(sPrefix + "n");
                return lsSignatures;
            }
            str = "o";
            lsSignatures.Add(sPrefix + "o");
            if (bLetter)
            {
                str += "w";
                lsSignatures.Add(sPrefix + "w");
            }
            if (bUpperCase)
            {
                str += "A";
                lsSignatures.Add(sPrefix + "A");
            }
            if (bLowerCase)
            {
                str += "a";
                lsSignatures.Add(sPrefix + "a");
            }
            if (bLetterNumber)
            {
                lsSignatures.Add(sPrefix + "L");
                str += "L";
            }
            if (bNumeric)
            {
                str += "n";
                lsSignatures.Add(sPrefix + "n");
            }
            if (bPunctuation || bComma || bPeriod)
            {
                str += "p";
                lsSignatures.Add(sPrefix + "p");
            }
            if (bOther)
            {
                str += "u";
                lsSignatures.Add(sPrefix + "u");
            }
            lsSignatures.Add(sPrefix + str);
            return lsSignatures;
        }
#endif
    }
}
