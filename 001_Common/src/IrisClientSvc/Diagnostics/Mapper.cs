using System.Collections;
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

using Common.Utils;

namespace LanguageMapper
{
    /// <summary>
    /// P/Invoke wrappers over kernel32 locale functions, so this class works only on Windows.
    /// </summary>
    internal static class LocaleInterop
    {

        /// <summary>
        /// The three high-bit values are flags, combined with one of the other values by bitwise
        /// OR.
        /// </summary>
        enum LCTYPE : uint
        {
            LOCALE_NOUSEROVERRIDE = 0x80000000,
            LOCALE_RETURN_NUMBER = 0x20000000,
            LOCALE_RETURN_GENITIVE_NAMES = 0x10000000,
            LOCALE_SLOCALIZEDDISPLAYNAME = 0x00000002,
            LOCALE_SENGLISHDISPLAYNAME = 0x00000072,
            LOCALE_SNATIVEDISPLAYNAME = 0x00000073,
            LOCALE_SLOCALIZEDLANGUAGENAME = 0x0000006f,
            LOCALE_SENGLISHLANGUAGENAME = 0x00001001,
            LOCALE_SNATIVELANGUAGENAME = 0x00000004,
            LOCALE_SLOCALIZEDCOUNTRYNAME = 0x00000006,
            LOCALE_SENGLISHCOUNTRYNAME = 0x00001002,
            LOCALE_SNATIVECOUNTRYNAME = 0x00000008,
            LOCALE_SABBREVLANGNAME = 0x00000003,
            LOCALE_ICOUNTRY = 0x00000005,
            LOCALE_SABBREVCTRYNAME = 0x00000007,
            LOCALE_IGEOID = 0x0000005b,
            LOCALE_IDEFAULTLANGUAGE = 0x00000009,
            LOCALE_IDEFAULTCOUNTRY = 0x0000000a,
            LOCALE_IDEFAULTCODEPAGE = 0x0000000b,
            LOCALE_IDEFAULTANSICODEPAGE = 0x00001004,
            LOCALE_IDEFAULTMACCODEPAGE = 0x00001011,
            LOCALE_SLIST = 0x0000000c,
            LOCALE_IMEASURE = 0x0000000d,
            LOCALE_SDECIMAL = 0x0000000e,
            LOCALE_STHOUSAND = 0x0000000f,
            LOCALE_SGROUPING = 0x00000010,
            LOCALE_IDIGITS = 0x00000011,
            LOCALE_ILZERO = 0x00000012,
            LOCALE_INEGNUMBER = 0x00001010,
            LOCALE_SNATIVEDIGITS = 0x00000013,
            LOCALE_SCURRENCY = 0x00000014,
            LOCALE_SINTLSYMBOL = 0x00000015,
            LOCALE_SMONDECIMALSEP = 0x00000016,
            LOCALE_SMONTHOUSANDSEP = 0x00000017,
            LOCALE_SMONGROUPING = 0x00000018,
            LOCALE_ICURRDIGITS = 0x00000019,
            LOCALE_IINTLCURRDIGITS = 0x0000001a,
            LOCALE_ICURRENCY = 0x0000001b,
            LOCALE_INEGCURR = 0x0000001c,
            LOCALE_SDATE = 0x0000001d,
            LOCALE_STIME = 0x0000001e,
            LOCALE_SSHORTDATE = 0x0000001f,
            LOCALE_SLONGDATE = 0x00000020,
            LOCALE_STIMEFORMAT = 0x00001003,
            LOCALE_IDATE = 0x00000021,
            LOCALE_ILDATE = 0x00000022,
            LOCALE_ITIME = 0x00000023,
            LOCALE_ITIMEMARKPOSN = 0x00001005,
            LOCALE_ICENTURY = 0x00000024,
            LOCALE_ITLZERO = 0x00000025,
            LOCALE_IDAYLZERO = 0x00000026,
            LOCALE_IMONLZERO = 0x00000027,
            LOCALE_S1159 = 0x00000028,
            LOCALE_S2359 = 0x00000029,
            LOCALE_ICALENDARTYPE = 0x00001009,
            LOCALE_IOPTIONALCALENDAR = 0x0000100b,
            LOCALE_IFIRSTDAYOFWEEK = 0x0000100c,
            LOCALE_IFIRSTWEEKOFYEAR = 0x0000100d,
            LOCALE_SDAYNAME1 = 0x0000002a,
            LOCALE_SDAYNAME2 = 0x0000002b,
            LOCALE_SDAYNAME3 = 0x0000002c,
            LOCALE_SDAYNAME4 = 0x0000002d,
            LOCALE_SDAYNAME5 = 0x0000002e,
            LOCALE_SDAYNAME6 = 0x0000002f,
            LOCALE_SDAYNAME7 = 0x00000030,
            LOCALE_SABBREVDAYNAME1 = 0x00000031,
            LOCALE_SABBREVDAYNAME2 = 0x00000032,
            LOCALE_SABBREVDAYNAME3 = 0x00000033,
            LOCALE_SABBREVDAYNAME4 = 0x00000034,
            LOCALE_SABBREVDAYNAME5 = 0x00000035,
            LOCALE_SABBREVDAYNAME6 = 0x00000036,
            LOCALE_SABBREVDAYNAME7 = 0x00000037,
            LOCALE_SMONTHNAME1 = 0x00000038,
            LOCALE_SMONTHNAME2 = 0x00000039,
            LOCALE_SMONTHNAME3 = 0x0000003a,
            LOCALE_SMONTHNAME4 = 0x0000003b,
            LOCALE_SMONTHNAME5 = 0x0000003c,
            LOCALE_SMONTHNAME6 = 0x0000003d,
            LOCALE_SMONTHNAME7 = 0x0000003e,
            LOCALE_SMONTHNAME8 = 0x0000003f,
            LOCALE_SMONTHNAME9 = 0x00000040,
            LOCALE_SMONTHNAME10 = 0x00000041,
            LOCALE_SMONTHNAME11 = 0x00000042,
            LOCALE_SMONTHNAME12 = 0x00000043,
            LOCALE_SMONTHNAME13 = 0x0000100e,
            LOCALE_SABBREVMONTHNAME1 = 0x00000044,
            LOCALE_SABBREVMONTHNAME2 = 0x00000045,
            LOCALE_SABBREVMONTHNAME3 = 0x00000046,
            LOCALE_SABBREVMONTHNAME4 = 0x00000047,
            LOCALE_SABBREVMONTHNAME5 = 0x00000048,
            LOCALE_SABBREVMONTHNAME6 = 0x00000049,
            LOCALE_SABBREVMONTHNAME7 = 0x0000004a,
            LOCALE_SABBREVMONTHNAME8 = 0x0000004b,
            LOCALE_SABBREVMONTHNAME9 = 0x0000004c,
            LOCALE_SABBREVMONTHNAME10 = 0x0000004d,
            LOCALE_SABBREVMONTHNAME11 = 0x0000004e,
            LOCALE_SABBREVMONTHNAME12 = 0x0000004f,
            LOCALE_SABBREVMONTHNAME13 = 0x0000100f,
            LOCALE_SPOSITIVESIGN = 0x00000050,
            LOCALE_SNEGATIVESIGN = 0x00000051,
            LOCALE_IPOSSIGNPOSN = 0x00000052,
            LOCALE_INEGSIGNPOSN = 0x00000053,
            LOCALE_IPOSSYMPRECEDES = 0x00000054,
            LOCALE_IPOSSEPBYSPACE = 0x00000055,
            LOCALE_INEGSYMPRECEDES = 0x00000056,
            LOCALE_INEGSEPBYSPACE = 0x00000057,
            LOCALE_FONTSIGNATURE = 0x00000058,
            LOCALE_SISO639LANGNAME = 0x00000059,
            LOCALE_SISO3166CTRYNAME = 0x0000005a,
            LOCALE_IDEFAULTEBCDICCODEPAGE = 0x00001012,
            LOCALE_IPAPERSIZE = 0x0000100a,
            LOCALE_SENGCURRNAME = 0x00001007,
            LOCALE_SNATIVECURRNAME = 0x00001008,
            LOCALE_SYEARMONTH = 0x00001006,
            LOCALE_SSORTNAME = 0x00001013,
            LOCALE_IDIGITSUBSTITUTION = 0x00001014,
            LOCALE_SNAME = 0x0000005c,
            LOCALE_SDURATION = 0x0000005d,
            LOCALE_SKEYBOARDSTOINSTALL = 0x0000005e,
            LOCALE_SSHORTESTDAYNAME1 = 0x00000060,
            LOCALE_SSHORTESTDAYNAME2 = 0x00000061,
            LOCALE_SSHORTESTDAYNAME3 = 0x00000062,
            LOCALE_SSHORTESTDAYNAME4 = 0x00000063,
            LOCALE_SSHORTESTDAYNAME5 = 0x00000064,
            LOCALE_SSHORTESTDAYNAME6 = 0x00000065,
            LOCALE_SSHORTESTDAYNAME7 = 0x00000066,
            LOCALE_SISO639LANGNAME2 = 0x00000067,
            LOCALE_SISO3166CTRYNAME2 = 0x00000068,
            LOCALE_SNAN = 0x00000069,
            LOCALE_SPOSINFINITY = 0x0000006a,
            LOCALE_SNEGINFINITY = 0x0000006b,
            LOCALE_SSCRIPTS = 0x0000006c,
            LOCALE_SPARENT = 0x0000006d,
            LOCALE_SCONSOLEFALLBACKNAME = 0x0000006e,
        }

        enum ErrorCode : int
        {
            /// <summary>
            /// Win32 error code that GetLocaleInfoEx leaves when the locale name is not valid.
            /// </summary>
            ERROR_INVALID_PARAMETER = 87,
        }

        /// <summary>
        /// Retrieves information about a locale specified by identifier.
        /// </summary>
        /// <param name="lpLocaleName">
        /// Pointer to the locale name or the predefined identifier of the locale to retrieve the information for. This pointer
        /// cannot be NULL.
        /// </param>
        /// <param name="LCType">
        /// Type of locale information to retrieve. This parameter can also specify whether to retrieve locale information that overrides
        /// the existing user default, as described in the Remarks section.
        /// </param>
        /// <param name="lpLCData">
        /// Pointer to the buffer to hold the returned locale information. This cannot be NULL.
        /// </param>
        /// <param name="cchData">
        /// Size, in <c>WCHAR</c>s, of the buffer that the <paramref name="lpLCData"/> parameter does. Alternatively, can be 0, in
        /// which case the function returns the size, including the terminating null character, required for the buffer specified by
        /// <paramref name="lpLCData"/>, and the <paramref name="lpLCData"/> parameter is ignored.
        /// </param>
        /// <returns>
        /// If it succeeds, and <paramref name="cchData"/> is non-zero, the return value is the number of <c>WCHAR</c>s copied in to
        /// the buffer pointed to by <paramref name="lpLCData"/>. If the function fails, the return value is zero and the thread's
        /// last-error code can be one of the following values:
        /// </returns>
        /// <remarks>
        /// <para>
        /// If <paramref name="LCType"/> specifies LOCALE_RETURN_GENITIVE_NAMES, then only month names are returned. Use this option
        /// when the locale specifies both genitive month names and nongenitive month names. Genitive names are special month names
        /// used by some languages when the month is part of a complete date showing day, month, and year. The corresponding
        /// nongenitive month names, which are the default, are used for stand-alone month names, as when displaying a calendar for a
        /// month.
        /// </para>
        /// <para>
        /// Starting with Windows 7, Windows provides supplemental locale data in order to provide a more efficient means of supporting
        /// users whose locale preferences cause them to use cultures that are distinct from those defined as standard by CLDR. All of
        /// the first LCTYPE values (from LOCALE_SLOCALIZEDDISPLAYNAME to LOCALE_SSORTNAME) have values that can be overridden by
        /// users.
        /// </para>
        /// <para>
        /// When setting a locale override value, those LCTYPE data values return the new overridden information, and any other
        /// settings return the data from the underlying culture.
        /// </para>
        /// <para>
        /// To retrieve the data for a type that has been overridden by the user, retrieve the data specifying the LOCALE_NOUSEROVERRIDE
        /// identifier. Use GetUserDefaultLocaleName to obtain the actual locale name. Every user default locale data value has a
        /// LOCALE_NOUSEROVERRIDE equivalent that uses the same value.
        /// </para>
        /// <para>
        /// Because these LCTYPE values use the CLDR canonical types they differ from earlier Windows versions. For example:
        /// </para>
        /// <para>
        /// LOCALE_ITLZERO returns a 0 or 1, rather than 0-3. This indicates whether you should add a leading zero before the hour for
        /// time output.
        /// </para>
        /// <para>LOCALE_SLONGDATE no longer contains day of week</para>
        /// <para>
        /// LOCALE_SSHORTDATE, LOCALE_SYEARMONTH, and LOCALE_ILDATE return data that allows the user to override the complete format of
        /// the data. As a result, their formats differ from Windows XP and earlier formats.
        /// </para>
        /// <para>
        /// LOCALE_STIMEFORMAT returns unicode characters, instead of an ANSI string. LOCALE_SABBREVCTRYNAME with LCID 3079 (de-AT)
        /// returns österr., previously returned oesterr.. LOCALE_SENGCOUNTRY now can return Former Yugoslav Macedonia instead of only
        /// returning Macedonia. LOCALE_SINTLSYMBOL currency strings can now contain up to 9 characters, rather than 3 when separated
        /// by the intlsoft separator.
        /// </para>
        /// <para>
        /// LOCALE_SISO646LANGNAME returns the Jude language (jdt), which is also known as Western Judeo-Aramaic. The same code also
        /// returns jdt-005, or Latin American Jude.
        /// </para>
        /// </remarks>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern int GetLocaleInfoEx(
          string lpLocaleName,
          LCTYPE LCType,
          StringBuilder lpLCData,
          int cchData);

        // pEnumProcEx definition
        delegate bool EnumLocalesProcExDelegate(
        [MarshalAs(UnmanagedType.LPWStr)] string lpLocaleString,
        LOCALETYPE dwFlags,
        int lParam);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool EnumSystemLocalesEx(
        EnumLocalesProcExDelegate pEnumProcEx, LOCALETYPE dwFlags,
        int lParam, IntPtr lpReserved);

        // Store all our results in this private class
        class EnumLocalesResult
        {
            public IList<string> Locales { get; private set; }

            private List<string> _locales = new List<string>();

            public EnumLocalesResult()
            {
                // Locales is a read-only wrapper over _locales, so it shows names added by later
                // callbacks.
                Locales = _locales.AsReadOnly();
            }

            /// <summary>
            /// Returning true tells EnumSystemLocalesEx to keep enumerating; false would stop it
            /// after this locale.
            /// </summary>
            public bool Callback(string locale, LOCALETYPE flags, int lparam)
            {
                _locales.Add(locale);
                return true;
            }
        }

        enum LOCALETYPE : uint
        {
            LOCALE_ALL = 0,
            LOCALE_WINDOWS = 0x1,
            LOCALE_SUPPLEMENTAL = 0x2,
            LOCALE_ALTERNATE_SORTS = 0x4,
            LOCALE_NEUTRALDATA = 0x10,
            LOCALE_SPECIFICDATA = 0x20,
        }

        /// <summary>
        /// Gets the names of the locales available on the current system.
        /// </summary>
        /// <returns>An array of locale names</returns>
        public static string[] GetLocales()
        {
            var myResults = new EnumLocalesResult();
            // LOCALE_ALL (0) asks for every locale type. The callback runs during this call, so
            // the list is complete when it returns. lParam is not used.
            EnumSystemLocalesEx(myResults.Callback, LOCALETYPE.LOCALE_ALL, 0, IntPtr.Zero);
            return myResults.Locales.ToArray();
        }

        /// <summary>
        /// Maps a culture code into the list of Script ISO 15924 codes used by that language.
        /// </summary>
        /// <param name="localeName">The name of the culture code (such as en-us)</param>
        /// <returns>A list of script codes as a delimited string</returns>
        /// <remarks>Throws an ArgumentException if the input is not a valid culture name, and
        /// an Exception if the system is unable to return a set of scripts due to an external
        /// error such as an operating system error.</remarks>
        public static string GetLocaleScripts(string localeName)
        {
            // A null name throws ArgumentNullException, an unknown name throws ArgumentException,
            // and other OS failures propagate from _CheckResult.
            string ret;
            if (!TryGetLocaleScripts(localeName, out ret))
                throw new ArgumentException("Invalid locale name");
            return ret;
        }


        /// <summary>
        /// Attempts to get the Script ISO 15924 Codes for a given culture code.
        /// </summary>
        /// <param name="localeName">The culture code (such as en-us)</param>
        /// <param name="scriptNames">
        /// [out] The returned list of scripts as a delimited string,
        /// or null if not successful.</param>
        /// <returns>True if the call is successful and returns a non-null value,
        /// false if otherwise.</returns>
        public static bool TryGetLocaleScripts(string localeName, out string scriptNames)
        {
            if (localeName == null)
                throw new ArgumentNullException("localeName");

            // Find out the buffer size the API will allocate (in Unicode characters).
            var neededBufferSize = GetLocaleInfoEx(localeName, LCTYPE.LOCALE_SSCRIPTS, null, 0);
            // Zero means failure. ERROR_INVALID_PARAMETER is taken as an unknown locale name and
            // reported as false. Any other error makes _CheckResult throw, so false is returned
            // for that one error only.
            if (neededBufferSize == 0)
            {
                // Is this a valid locale? If not, don't allocate a huge buffer to find out why.
                int lastError = Marshal.GetLastWin32Error();
                if (lastError == (int)ErrorCode.ERROR_INVALID_PARAMETER)
                {
                    scriptNames = null;
                    return false;
                }

                _CheckResult(neededBufferSize);
            }

            // Allocate a buffer of appropriate capacity
            var value = new StringBuilder(neededBufferSize);
            _CheckResult(GetLocaleInfoEx(localeName, LCTYPE.LOCALE_SSCRIPTS,
                                         value, value.Capacity));

            scriptNames = value.ToString();
            return true;
        }

        /// <summary>
        /// Check a GetLocaleInfoEx (or similar) result and throw an exception if it failed
        /// </summary>
        private static int _CheckResult(int result)
        {
            // GetLocaleInfoEx reports failure as zero. Any non-zero count is passed back
            // unchanged.
            if (result == 0)
            {
                int lastError = Marshal.GetLastWin32Error();
                // When GetExceptionForHR yields null for the error number, a generic Exception
                // carrying that number is thrown instead.
                throw Marshal.GetExceptionForHR(lastError)
                    ?? new Exception("Unknown error returned from unmanaged API: " + lastError);
            }
            return result;
        }

    }

    /// <summary>
    /// Mapper maps all of the different types of language codes that we get from various data sources
    /// into three primary ones: ISO 639-2 (internal name), HTML Language Tag
    /// (external name), and Ethnologue (full name).
    /// </summary>
    public class Mapper
    {
        /// <summary>
        /// Located by file name through the FindPathToFile search paths.
        /// </summary>
        private readonly string overrideFileName = @"langs_override.csv";
        private List<LanguageMap> LanguageSet = new List<LanguageMap>();
        private Dictionary<string, LanguageMap> langIdIndex = new Dictionary<string, LanguageMap>();
        private static Mapper s_Instance = null;
        private static object s_Lock = new object();  // Synchronize object for multiple threads

        public static Mapper Instance
        {
            get
            {
                // The instance is created lazily under s_Lock, so concurrent first calls build
                // only one. Construction reads files and the embedded resource, and the first
                // caller waits for that. The constructor is public, so other instances can exist,
                // and each one rebuilds the static s_CultureMap.
                lock (s_Lock)
                {
                    if (null == s_Instance)
                        s_Instance = new Mapper();
                }
                return s_Instance;
            }
        }

        /// <summary>
        /// Paths are appended in search order: DATADIR\languageinfo when the variable is set, the
        /// current directory, the directory of the process executable, the directory of this
        /// assembly, then RelativeSearchPath. Paths a caller passed in stay ahead of all of these.
        /// Only the last one is checked for duplicates.
        /// </summary>
        private static void AppendDefaultSearchPaths(List<String> searchPaths)
        {
            string datadir_env = Environment.GetEnvironmentVariable("DATADIR");
            if (! string.IsNullOrEmpty(datadir_env))
                searchPaths.Add(Path.Combine(datadir_env, "languageinfo"));

            string p = Directory.GetCurrentDirectory();
            searchPaths.Add(p);

            p = Process.GetCurrentProcess().MainModule.FileName;
            searchPaths.Add(Path.GetDirectoryName(p));

            p = System.Reflection.Assembly.GetAssembly(typeof(Mapper)).Location;
            searchPaths.Add(Path.GetDirectoryName(p));

            p = AppDomain.CurrentDomain.RelativeSearchPath;
            if (!String.IsNullOrEmpty(p) && !searchPaths.Contains(p))
                searchPaths.Add(p);
        }

        public static string FindPathToFile(string file)
        {
            return FindPathToFile(null, file, false);
        }

        /// <summary>
        /// This modifies the list the caller passes in: the default paths are appended, and for a
        /// missing rooted path its directory is inserted at index 0. Returns null when nothing is
        /// found.
        /// </summary>
        public static string FindPathToFile(List<String> paths, string file, bool isPartialFilenameMatchOK)
        {
            string pathToTarget = null;
            bool targetFileFound = false;

            if (paths == null)
            {
                paths = new List<string>();
            }

            AppendDefaultSearchPaths(paths);

            // A rooted path that exists is returned in full form. A rooted path that does not
            // exist is cut down to its file name, and its directory goes to the front of the
            // search list.
            if (Path.IsPathRooted(file))
            {
                if (File.Exists(file))
                {
                    pathToTarget = new FileInfo(file).FullName;
                    targetFileFound = true;
                }
                else
                {
                    paths.Insert(0, Path.GetDirectoryName(file));
                    file = Path.GetFileName(file);
                }
            }

            if (!targetFileFound)
            {
                // The first directory holding the file wins, so list order is priority order.
                foreach (string v in paths)
                {
                    pathToTarget = Path.Combine(v, file);
                    if (File.Exists(pathToTarget))
                    {
                        targetFileFound = true;
                        break;
                    }
                }
            }

            // If we didn't find the actual File in any of the paths...
            if (!targetFileFound && isPartialFilenameMatchOK)
            {
                foreach (string s in paths)
                {
                    if (Directory.Exists(s))
                    {
                        // The file name is used as a prefix, so "langs" would match
                        // "langs_override.csv". The returned path joins the directory and the
                        // prefix, not the matched file, so it may not exist itself.
                        var fileSpec = Path.Combine(s, file) + "*";

                        if (Directory.GetFiles(Path.GetDirectoryName(fileSpec), Path.GetFileName(fileSpec)).Length > 0)
                        {
                            pathToTarget = Path.Combine(s, file);
                            targetFileFound = true;
                            break;
                        }
                    }
                }
            }

            if (targetFileFound)
                return pathToTarget;
            else
                return null;
        }


        public Mapper()
        {
            Init();
        }

        /// <summary>
        /// Used for testing.  Does validation against data loaded in the Mapper class.
        /// </summary>
        public bool AreThereErrors()
        {
            // Returns true when at least one check fails. Every problem is written to the console
            // rather than stopping at the first one.
            var Ext2LMList = new Dictionary<string, List<LanguageMap>>();
            var Full2LMList = new Dictionary<string, List<LanguageMap>>();
            var Int2LMList = new Dictionary<string, List<LanguageMap>>();
            List<LanguageMap> LMList;
            int numberOfChineseEntries = 0;
            bool error = false;
            foreach (LanguageMap LM in LanguageSet)
            {
                // The prefix test is case-sensitive, and the check further down requires exactly
                // nine such external names.
                if (LM.ExternalName.StartsWith("zh-"))
                    numberOfChineseEntries++;

                if (String.IsNullOrEmpty(LM.FullName) || String.IsNullOrEmpty(LM.InternalName))
                {
                    Console.WriteLine(@"Empty full-name/internal name? ({0})", LM.ToString());
                    error = true;
                }

                //
                // Validate the LanguageMaps with different characteristics
                // IsWindowsDefined (or not)
                // IsCultureNeutral (or not)
                // IsCultureSpecific (or not)
                // IsCultureInvariant (or not)
                //
                if (!LM.IsCultureInvariant && LM.IsWindowsDefined)
                {
                    if (LM.IsCultureNeutral && !LM.Culture.IsNeutralCulture)
                    {
                        Console.WriteLine(@"CultureInfo should be neutral: ({0})", LM.ToString());
                        error = true;
                    }
                    if (LM.IsCultureSpecific && LM.Culture.IsNeutralCulture)
                    {
                        Console.WriteLine(@"CultureInfo should NOT be neutral: ({0})", LM.ToString());
                        error = true;
                    }
                }
                // The comparison is ordinal and case-sensitive.
                if (LM.IsWindowsDefined && LM.Culture.ThreeLetterWindowsLanguageName != LM.InternalName)
                {
                    Console.WriteLine(@"TLA({0})={1} != InternalName ({2})", LM.ExternalName, LM.Culture.ThreeLetterWindowsLanguageName, LM.ToString());
                    error = true;
                }

                //
                // Validate the uniqueness combos
                //
                if (!Ext2LMList.TryGetValue(LM.ExternalName, out LMList))
                    Ext2LMList[LM.ExternalName] = LMList = new List<LanguageMap>();
                LMList.Add(LM);


                if (!Full2LMList.TryGetValue(LM.FullName, out LMList))
                    Full2LMList[LM.FullName] = LMList = new List<LanguageMap>();
                LMList.Add(LM);

                if (!Int2LMList.TryGetValue(LM.InternalName, out LMList))
                    Int2LMList[LM.InternalName] = LMList = new List<LanguageMap>();
                LMList.Add(LM);
            }

            Console.WriteLine();
            Console.WriteLine(@"Duplicated full names (4th column):");
            foreach (var s in Full2LMList.Keys)
            {
                LMList = Full2LMList[s];
                if (LMList.Count > 1)
                {
                    foreach (var LM in LMList)
                        Console.WriteLine(LM.ToString());
                    error = true;
                }
            }

            //
            // We want to make sure there is only one external name mapping for each of our 1st column,
            // if not, it's an error.
            //
            Console.WriteLine();
            Console.WriteLine(@"Duplicated external names (1st column):");
            foreach (var s in Ext2LMList.Keys)
            {
                LMList = Ext2LMList[s];
                if (LMList.Count > 1)
                {
                    foreach (var LM in LMList)
                        Console.WriteLine(LM.ToString());
                    error = true;
                }
            }

            //
            // But, we don't want to flag for duplicates that differ ONLY by the relative
            // speciality.  e.g. 'En' and 'En-Us' are both valid, but it's because one is
            // culture-neutral and the other is not.
            //
            Console.WriteLine();
            Console.WriteLine(@"Duplicated internal names (3rd column):");
            foreach (var s in Int2LMList.Keys)
            {
                LMList = Int2LMList[s];
                if (LMList.Count > 1)
                {
                    // Duplicate internal names are tolerated when every entry's full name has the
                    // same first word. Otherwise all of them are printed and flagged.
                    var FullName = LMList[0].FullNameFirstWord;
                    bool allAreEqual = true;
                    for (int i = 1; i < LMList.Count; i++)
                        if (LMList[i].FullNameFirstWord != FullName)
                            allAreEqual = false;

                    if (!allAreEqual)
                    {
                        error = true;
                        foreach (var LM in LMList)
                            Console.WriteLine(LM.ToString());
                    }
                }
            }

            if (numberOfChineseEntries != 9)
            {
                Console.WriteLine(@"There should be 9 versions of Chinese");
                error = true;
            }

            return error;
        }

        /// <summary>
        /// This map is shared by all instances and replaced each time one is constructed.
        /// ProcessLanguageEntry reads it, so it must be set before any line is parsed.
        /// </summary>
        private static Dictionary<string, CultureInfo> s_CultureMap = null;

        /// <summary>
        /// Get all the Cultures that are supported on the local machine, and add it to a hashtable at the very start.
        /// This lets us re-use the CultureInfo classes as we encounter them.
        /// </summary>
        private static Dictionary<string, CultureInfo> InitCultureInfoMap()
        {
            // Keys are lowercased with the current culture. A later culture with the same
            // lowercased name overwrites an earlier one.
            var rv = new Dictionary<string, CultureInfo>();
            foreach (var cultureInfo in CultureInfo.GetCultures(CultureTypes.AllCultures))
                rv[cultureInfo.Name.ToLower()] = cultureInfo;

            // zh-hans and zh-hant are added explicitly.
            rv["zh-hans"] = CultureInfo.GetCultureInfo("zh-hans");
            rv["zh-hant"] = CultureInfo.GetCultureInfo("zh-hant");

            return rv;
        }

        void Init()
        {
            var DefaultMappings = new List<LanguageMap>();

            // Must come before either source is parsed.
            s_CultureMap = InitCultureInfoMap();
            var OverrideLanguageSet = new List<LanguageMap>();

            // Here we read the file from the local data folder optionally so that a site can have their
            // own special mappings (overrides of what we ship by default)
            string scanningBehaviorFile = FindPathToFile(overrideFileName);
            if (!string.IsNullOrEmpty(scanningBehaviorFile))
            {
                Logger.WriteLine(@"Override file({0}) found at {1}", Path.GetFileName(scanningBehaviorFile), scanningBehaviorFile);
                using (var file = new StreamReader(scanningBehaviorFile))
                {
                    while (!file.EndOfStream)
                    {
                        string line = file.ReadLine();
                        // Override lines are trimmed before parsing. Blank lines are skipped
                        // silently; malformed ones are logged and skipped.
                        line = line.Trim();
                        if (!string.IsNullOrEmpty(line))
                        {
                            LanguageMap LM = ProcessLanguageEntry(line);
                            if (LM == null)
                            {
                                Logger.WriteLine(@"Invalid entry in override file at ""{0}"".  Entry value = ""{1}""",
                                    scanningBehaviorFile, line);
                            }
                            else
                            {
                                LanguageSet.Add(LM);
                                // langIdIndex.Add throws ArgumentException when two override lines
                                // share an external name, ignoring case, and that aborts
                                // construction of the Mapper.
                                langIdIndex.Add(LM.ExternalName.ToLowerInvariant(), LM);
                                OverrideLanguageSet.Add(LM);
                                if (LM.IsDefault)
                                    DefaultMappings.Add(LM);
                            }
                        }
                    }
                }
            }

            var assembly = Assembly.GetExecutingAssembly();
            // If no resource has exactly this name, GetManifestResourceStream returns null and the
            // StreamReader constructor throws ArgumentNullException.
            using (var stream = assembly.GetManifestResourceStream("Common.LanguageMapper.langs.csv"))
            {
                var file = new StreamReader(stream);
                while (!file.EndOfStream)
                {
                    string line = file.ReadLine();
                    if (!string.IsNullOrEmpty(line))
                    {
                        // Resource lines are not trimmed and must split into exactly five
                        // tab-separated fields to produce an entry.
                        var LM = ProcessLanguageEntry(line);

                        // An entry from the override file takes precedence over the built-in one.
                        var LM2 = OverrideLanguageSet.Find(delegate(LanguageMap lm) { return lm.ExternalName.ToLowerInvariant() == LM.ExternalName.ToLowerInvariant(); });
                        
                        if (LM2 != null)
                        {
                            Logger.WriteLine(@"Language map entry");
                            Logger.WriteLine(@"ExtName: ""{0,8}"" NeutName: ""{1,4}"" IntName: ""{2,3}"" Def: {3} FullName: ""{4}""",
                                             LM.ExternalName,
                                             LM.NeutralName,
                                             LM.InternalName,
                                             LM.IsDefault,
                                             LM.FullName);
                            Logger.WriteLine(@"Overriden by");
                            Logger.WriteLine(@"ExtName: ""{0,8}"" NeutName: ""{1,4}"" IntName: ""{2,3}"" Def: {3} FullName: ""{4}""",
                                             LM2.ExternalName,
                                             LM2.NeutralName,
                                             LM2.InternalName,
                                             LM2.IsDefault,
                                             LM2.FullName);
                            // A change in IsDefault alters which entry becomes DefaultLang in the
                            // pass below, hence the warning. The override is applied either way.
                            if (LM.IsDefault != LM2.IsDefault)
                                Logger.WriteLine(@"WARNING: Override has caused a change in the default settings which could break the default mapping");

                        }
                        else
                        {
                            LanguageSet.Add(LM);
                            // Duplicate external names within the built-in resource throw here in
                            // the same way.
                            langIdIndex.Add(LM.ExternalName.ToLowerInvariant(), LM);
                            if (LM.IsDefault)
                                DefaultMappings.Add(LM);
                        }
                    }
                }
            }

            // Linking runs only after both sources are loaded, so a neutral entry may come from
            // either one. The match on NeutralName is case-sensitive, unlike langIdIndex. An entry
            // whose NeutralName equals its own ExternalName is left without a NeutralLang.
            foreach (var LM in LanguageSet)
            {
                if (!string.IsNullOrEmpty(LM.NeutralName) && LM.ExternalName != LM.NeutralName)
                {
                    LanguageMap LM2 = LanguageSet.Find(delegate(LanguageMap x) { return x.ExternalName == LM.NeutralName; });
                    if (LM2 != null)
                        LM.NeutralLang = LM2;
                }
            }

            // Confirm our Defaults are kept from our language set
            foreach (LanguageMap defaultLang1 in DefaultMappings)
            {
                // Use the entry itself when its NeutralLang hasn't been set.
                LanguageMap defaultLang2 = (defaultLang1.NeutralLang != null) ? defaultLang1.NeutralLang : defaultLang1;

                defaultLang2.DefaultLang = defaultLang1;

                foreach (LanguageMap LM in LanguageSet)
                    if (LM.NeutralLang == defaultLang2)
                        LM.DefaultLang = defaultLang1;
            }

        }


        static private LanguageMap ProcessLanguageEntry(string LangLine)
        {
            // Exactly five tab-separated fields are required; any other count yields null. Only
            // the last field is trimmed, and the entry is default only when that field is exactly
            // "1".
            var strArray = LangLine.Split("\t".ToCharArray());
	
            if (strArray.Length != 5) return null;

            bool IsDefault = strArray[4].Trim() == @"1";

            // The culture is looked up by the lowercased first field. An unknown name gives a null
            // culture rather than rejecting the line.
            var cultureInfo = s_CultureMap.ContainsKey(strArray[0].ToLower())
                ? s_CultureMap[strArray[0].ToLower()]
                : null;

            return new LanguageMap(strArray[0], strArray[1], strArray[2], strArray[3], IsDefault, cultureInfo);
        }

        /// <summary>
        /// Finds a language map by its internal name, preferring a default, culture-specific entry.
        /// Throws an ArgumentException if none is found.
        /// </summary>
        public LanguageMap FindLanguageByInternalAbbreviation(string LanguageID)
        {
            LanguageMap ret;
            if (!TryFindLanguageByInternalAbbreviation(LanguageID, out ret))
                throw new ArgumentException(@"Invalid LanguageID : " + LanguageID);
            return ret;
        }

        /// <summary>
        /// Finds a language map by its internal name, preferring a default, culture-specific entry.
        /// An empty name is treated as 'IVL'.
        /// </summary>
        public bool TryFindLanguageByInternalAbbreviation(string LanguageID, out LanguageMap m1)
        {
            if (String.IsNullOrEmpty(LanguageID))
                LanguageID = "IVL";

            // The argument is trimmed and compared ignoring case. The loop returns at once on the
            // first entry that is both default and tied to a specific (non-neutral) culture.
            // Failing that, the last default entry seen wins, and with no default at all, the
            // first match. An entry with no Culture counts as non-specific. Example: matches [A
            // neutral default, B specific, C specific default] return C; matches [A neutral
            // default, B specific] return A.
            var query = this.LanguageSet.Where((x) => String.Compare(x.InternalName, LanguageID.Trim(), true) == 0);
            m1 = null;
            foreach (var m in query)
            {
                if (m.Culture != null && !m.Culture.IsNeutralCulture)
                {
                    if (m.IsDefault)
                    {
                        m1 = m;
                        return true;
                    }
                    if (m1 == null)
                        m1 = m;
                }

                if (m.IsDefault)
                    m1 = m;
                if (m1 == null)
                    m1 = m;
            }

            return m1 != null;
        }

        /// <summary>Find a Language map based on the 4/5 letter culture name (external name)</summary>
        public LanguageMap FindLanguageByExternalAbbreviation(string LanguageID)
        {
            LanguageMap ret;
            if (!TryFindLanguageByExternalAbbreviation(LanguageID, out ret))
                throw new ArgumentException(@"Invalid LanguageID : " + LanguageID);
            return ret;
        }

        /// <summary>Find a Language map based on the 4/5 letter culture name (external name)</summary>
        public bool TryFindLanguageByExternalAbbreviation(string LanguageID, out LanguageMap ReturnVal)
        {
            if (LanguageID == null)
                ReturnVal = null;
            else
            {
                // The key is trimmed and lowercased invariantly, the same form used to build
                // langIdIndex, so the lookup is a single dictionary hit. A null argument yields
                // false.
                var key = LanguageID.Trim().ToLowerInvariant();

                langIdIndex.TryGetValue(key, out ReturnVal);
            }

            return ReturnVal != null;
        }

        /// <summary>Find a Language map based on the full name of the language, such as 'Persian' for 'fa'</summary>
        public LanguageMap FindLanguageByFullName(string LanguageID)
        {
            LanguageMap ret;
            if (!TryFindLanguageByFullName(LanguageID, out ret))
                throw new ArgumentException(@"Invalid LanguageID : " + LanguageID);
            return ret;
        }


        /// <summary>Find a Language map (or null if none found) based on it's full-name-string (such as 'Afrikaans')</summary>
        public bool TryFindLanguageByFullName(string LanguageID, out LanguageMap ReturnVal)
        {
            if (LanguageID == null)
                ReturnVal = null;
            else
            {
                var key = LanguageID.Trim();
                // Linear scan, ignoring case under the current culture. The first match in
                // LanguageSet order wins, so an override entry beats a built-in one with the same
                // full name.
                ReturnVal = LanguageSet.Find(delegate(LanguageMap LM) { return string.Compare(LM.FullName, key, true) == 0; });
            }

            return ReturnVal != null;
        }


        /// <summary>
        /// Finds the language map for the given LCID.  Internally this will still call out
        /// to the external name lookup, using the LCID lookup responses from the .Net framework.
        /// </summary>
        public LanguageMap FindLanguageByLCID(int lcid)
        {
            LanguageMap ret;
            if (!TryFindLanguageByLCID(lcid, out ret))
                throw new ArgumentException(@"Invalid Language LCID : " + lcid);
            return ret;
        }


        /// <summary>
        /// Finds a language map entry for the given LCID.
        /// </summary>
        /// <param name="lcid">The LCID to lookup.</param>
        /// <param name="returnVal">The resultant LanguageMap object, or null if none found.</param>
        /// <returns>True if the LCID is found and returned, false otherwise.</returns>
        public bool TryFindLanguageByLCID(int lcid, out LanguageMap returnVal)
        {
            CultureInfo IntLang = null;
            try
            {
                // GetCultureInfo throws for an LCID the system does not know. That exception is
                // swallowed and reported as false; otherwise the culture's name goes through the
                // external-name lookup.
                IntLang = System.Globalization.CultureInfo.GetCultureInfo(lcid);
            }
            catch (Exception)
            {
            }

            if (IntLang != null && this.TryFindLanguageByExternalAbbreviation(IntLang.Name, out returnVal))
                return true;
            returnVal = null;
            return false;
        }

        /// <summary>
        /// Returns a list of all external names
        /// </summary>
        /// <returns></returns>
        public List<string> GetAllExternalNames()
        {
            // Names come in LanguageSet order: override entries first, then built-in ones.
            return LanguageSet.Select(LM => LM.ExternalName).ToList();
        }

        /// <summary>
        /// Returns a list of all internal names
        /// </summary>
        /// <returns></returns>
        public List<string> GetAllInternalNames()
        {
            var rslt = new List<string>();
            foreach (var LM in LanguageSet)
            {
                // Names are uppercased with the current culture and de-duplicated, keeping
                // first-seen order. Contains makes this quadratic in the number of entries.
                var s = LM.InternalName.ToUpper();
                if (!rslt.Contains(s))
                    rslt.Add(s);
            }
            return rslt;
        }

        /// <summary>
        /// Returns a list of all full-names
        /// </summary>
        public List<string> GetAllFullNames()
        {
            var rslt = new List<string>();
            // Names are not de-duplicated.
            foreach (var LM in LanguageSet)
                rslt.Add(LM.FullName);

            return rslt;
        }

        /// <summary>
        /// Returns a list of all LanguageMaps as they've been configured in the current session.
        /// </summary>
        public List<LanguageMap> AllLanguages
        {
            // Returns the live internal list, not a copy. Changes made through it affect the
            // linear lookups but not langIdIndex or the NeutralLang and DefaultLang links.
            get { return LanguageSet; }
        }
    }
}
