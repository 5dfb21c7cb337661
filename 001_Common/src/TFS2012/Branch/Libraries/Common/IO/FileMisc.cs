  /*
   * General file utilities: versioned-file lookup, encoding sniffing, line and reference-file
   * counting, and delete or clean operations that swallow errors. They also cover tab-separated
   * dictionary loading and searching a list of directories for a file. The search list ends with a
   * lazily built, process-wide set of default directories kept in the static fields below.
   */
  namespace Common.IO {
  #region Using Directives

 using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.IO;
  using System.IO.Compression;
  using System.Reflection;
  using System.Text;
  using Common.Text;
  using Common.Utils;
  #endregion Using Directives
  /// <summary>
  /// Helpers
  /// </summary>
  public class FileMisc
    {
 #region Public Header Methods

 /// <summary>
 /// Cached once per process by DefaultFileSearchPaths; only touched under sSearchPathLock.
 /// </summary>
 private static List<string> sDefaultFileSearchPaths = null;
        private static object sSearchPathLock = new object();
 #region Find the latest version of the files

 // Find the file with the latest version. 
        // For example, there are model.0.ini and model.1.ini under the folder
        // It will find model.1.ini
    public static string FindLatestVersion(string path, string filename, string tgt)
    {
      return FindLatestVersion(path, filename, tgt, true);
    }  
     // Find the file with the latest version. 
        // For example, there are model.0.ini and model.1.ini under the folder
        // It will find model.1.ini
    public static string FindLatestVersion(string path, string filename, string tgt, bool bFatal)
    {
      // Example with tgt "fr": "fr.model.3.ini" cuts at 1, giving prefix "fr.model";
      // "en.fr.model.3.ini" keeps 2, giving prefix "en.fr.model". The numeric item after the
      // prefix is then skipped, so the postfix is "ini" in both.
      string[] items = filename.Split('.');

      int nCutIndex = 2;

      if (items.Length >= 1 && string.Compare(items[0], tgt, true) == 0)
      {
        nCutIndex = 1;
      }

      string strPrefix = string.Join(".", items, 0, nCutIndex + 1);

      string strResult = null;
      int nLatestVersion = Int32.MinValue;

      int n = 0;

      string strPostfix;

      // A numeric item right after the prefix is the version of the given name and belongs to
      // neither prefix nor postfix.
      if ((nCutIndex + 1 < items.Length) && Int32.TryParse(items[nCutIndex + 1], out n))
      {
        nCutIndex += 1;
      }
      if (nCutIndex + 1 < items.Length)
      {
        strPostfix = string.Join(".", items, nCutIndex + 1, items.Length - nCutIndex - 1);
      }
      else
      {
        strPostfix = string.Empty;
      }


      strPrefix = strPrefix.ToLowerInvariant() + ".";
      strPostfix = strPostfix.ToLowerInvariant();
      // The match is case-insensitive, and the lowercased prefix and postfix let the Replace calls
      // below strip them from lowercased names.
      string[] files = Directory.GetFiles(path, string.Format("{0}*{1}", strPrefix, strPostfix), new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive });

      foreach (var onefile in files)
      {
        // For "en.fr.model.5.ini" this leaves "5.ini", then "5."; with no postfix the "." is
        // appended so the last character can be dropped the same way.
        string ver = Path.GetFileName(onefile).ToLowerInvariant().Replace(strPrefix, "");
        ver = strPostfix.Length > 0 ? ver.Replace(strPostfix, "") : ver + ".";
        // Names whose middle part does not parse get -1, which still beats Int32.MinValue, so some
        // matching file is returned whenever any exist.
        int nVersion = -1;
        if (ver.Length > 1)
        {
          ver = ver.Substring(0, ver.Length - 1);
          if (!Int32.TryParse(ver, out nVersion))
          {
            nVersion = -1;
          }
        }
        if (nVersion > nLatestVersion)
        {
          nLatestVersion = nVersion;
          strResult = onefile;
        }
      }

      // With bFatal false a missing match returns null instead of throwing.
      if (strResult == null & bFatal)
      {
        throw new Exception(string.Format("Can't find the latest model for {0} under {1}", filename, path));
      }

      return strResult;
    }


 #endregion Find the latest version of the files
    /// <summary>
    /// Uncompressed files get a BOM check first. Otherwise the first line is read with the
    /// preferred encoding, and if it lacks keyword the guess flips between UTF8 and Unicode; any
    /// other preferred encoding flips to UTF8. An empty file or empty keyword keeps the preferred
    /// encoding.
    /// </summary>
    public static Encoding FindEncoding(string sFilename, Encoding preferred, string keyword, bool forceGz)
    {
      bool isCompressed = forceGz || Path.GetExtension(sFilename) == ".gz";

      if (!isCompressed)
      {
        // Do quick check for BOM
        if (FileTest.IsUnicode(sFilename))
        {
          return Encoding.Unicode;
        }

        if (FileTest.IsUTF8(sFilename))
        {
          return Encoding.UTF8;
        }
      }

      Encoding result = preferred;

      // Opening is outside the try, so a missing file throws to the caller instead of flipping the
      // encoding.
      StreamReader sr = isCompressed ? GZHelper.OpenReader(sFilename, result) : RetryFile.Default.OpenText(sFilename, result, false);

      try
      {
        string header = sr.ReadLine();
        string contents = header;

        if (header != null && !string.IsNullOrEmpty(keyword) && !contents.Contains(keyword))
        {
          result = (result == Encoding.UTF8) ? Encoding.Unicode : Encoding.UTF8;
        }
      }
      catch (Exception)
      {
        // Unicode....
        result = (result == Encoding.UTF8) ? Encoding.Unicode : Encoding.UTF8;
      }

      sr.Dispose();
      return result;

    }

    /// <summary>
    /// Decompresses when the name ends in .gz; a final line without a newline still counts.
    /// </summary>
    public static long LineCount(string sFile, Encoding e)
    {
      long nCount = 0;

      using (StreamReader sr = GZHelper.OpenReaderMaybeGZ(sFile, e))
      {
        while (sr.ReadLine() != null)
        {
          nCount++;
        }
      }

      return nCount;
    }



    /// <summary>
    /// Number of reference lines per source line, e.g. 100 source and 400 reference lines give 4,
    /// while 401 throws.
    /// </summary>
    public static int GetRefCount(string srcFilePath, string refFilePath, Encoding e)
    {
      long n1 = LineCount(srcFilePath, e);
      long n2 = LineCount(refFilePath, e);


      // Checked before the modulo so an empty source cannot cause division by zero.
      if (n1 == 0)
      {
        throw new InvalidDataException(String.Format("The source file '{0}' is empty.", srcFilePath));
      }

      if (n2 % n1 != 0)
      {
        throw new InvalidDataException(String.Format("The number of lines in the reference file '{0}' ({1}) is not a multiple of the number of lines in the source file '{2}' ({3}).",
           refFilePath, n2, srcFilePath, n1));
      }

      return (int)(n2 / n1);
    }


    /// <summary>
    /// Delete the file, but doesn't generate the exceptions at delete error
    /// </summary>
    public static bool DeleteIgnoreError(string file)
    {
      bool bSucceed = true;

      try
      {
        File.Delete(file);
        Logger.WriteLine("{0} deleted", file);
      }
      catch (Exception)
      {
        bSucceed = false;
        // if there is error, we will ignore it.
      }

      return bSucceed;

    }

    /// <summary>
    /// Recursive delete; returns false on any exception, and a partial delete may have happened by
    /// then.
    /// </summary>
    public static bool RemoveDirectoryIgnoreError(string d)
    {
      try
      {
        Directory.Delete(d, true);
        Logger.WriteLine("removed recursively: {0}", d);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Each line must split into exactly two tab-separated fields, and a repeated key keeps its
    /// last value; .gz files are decompressed.
    /// </summary>
    public static Dictionary<string, string> LoadDict(string sFilename)
    {
      Dictionary<string, string> dict = new Dictionary<string, string>();

      foreach (string sLine in FileEnum.GetLinesMaybeGZ(sFilename, Encoding.UTF8))
      {
        string[] toks = sLine.Split('\t');

        if (toks.Length != 2)
        {
          throw new Exception(string.Format("Wrong number of toks. Expected 2 tab-seperated values: {0}", sLine));
        }

        dict[toks[0]] = toks[1];
      }

      return dict;
    }

    /// <summary>
    /// Case-insensitive; only "utf8" and "unicode" are accepted.
    /// </summary>
    public static Encoding ParseEncoding(string str)
    {
      if (str.ToLower() == "utf8")
      {
        return Encoding.UTF8;
      }
      else if (str.ToLower() == "unicode")
      {
        return Encoding.Unicode;
      }
      else
      {
        throw new Exception(String.Format("Unknown encoding {0}", str));
      }
    }

    /// <summary>
    /// Inserts ".tmp" before the extension, e.g. "out.txt" becomes "out.tmp.txt" and "out" becomes
    /// "out.tmp".
    /// </summary>
    public static string File2TmpFilename(string sOutFile)
    {
      string sExt = Path.GetExtension(sOutFile);
      return (sOutFile.Substring(0, sOutFile.Length - sExt.Length) + ".tmp" + sExt);
    }

    public static string FindPathToFile(ICollection<string> paths, string file)
    {
      return FindPathToFile(paths, file, false);
    }

    /// <summary>
    /// Built once under the lock in this order: current directory, process executable directory,
    /// this assembly's directory, then the app domain's relative search path if set and not already
    /// listed. The cached list itself is returned, and callers copy it.
    /// </summary>
    private static List<string> DefaultFileSearchPaths
    {
      get
      {
        lock (sSearchPathLock)
        {
          if (sDefaultFileSearchPaths == null)
          {
            List<string> paths = new List<string>();
            
            string curDir = Directory.GetCurrentDirectory();
            paths.Add(curDir);

            string exePath = Process.GetCurrentProcess().MainModule.FileName;
            paths.Add(Path.GetDirectoryName(exePath));

            string appPath = Assembly.GetAssembly(typeof(FileMisc)).Location;
            paths.Add(Path.GetDirectoryName(appPath));

            string relPath = AppDomain.CurrentDomain.RelativeSearchPath;
            if (!string.IsNullOrEmpty(relPath) && !paths.Contains(relPath))
            {
              paths.Add(relPath);
            }

            sDefaultFileSearchPaths = paths;
          }

          return sDefaultFileSearchPaths;
        }
      }
    }

    // Minor change to enable partial filename matching. This is to accomodate dynamically set version and pkg names (eg. in the case of Word loc models)
    public static string FindPathToFile(ICollection<string> pathsArg, string file, bool isPartialFilenameMatchOK)
    {
      string path = null;

      // True when the file has been found
      bool isOK = false;

      List<string> searchPath = new List<string>();
      if (pathsArg != null)
      {
        searchPath.AddRange(pathsArg);
      }
      searchPath.AddRange(DefaultFileSearchPaths);

      if (Path.IsPathRooted(file))
      {
        if (File.Exists(file))
        {
          path = new FileInfo(file).FullName;
          isOK = true;
        }
        else
        {
          // Strip away the directory name of any rooted path and insert
          // it as the first path to search.
          searchPath.Insert(0, Path.GetDirectoryName(file));
          file = Path.GetFileName(file);
        }
      }

      if (!isOK)
      {
        // Check the various paths in order
        foreach (string p in searchPath)
        {
          path = Path.Combine(p, file);
          if (File.Exists(path))
          {
            isOK = true;
            break;
          }
        }
      }

      // Support partial filename match - eg. for case where version and pkg name are dynamically set
      if (!isOK && isPartialFilenameMatchOK)
      {
        foreach (string p in searchPath)
        {
          if (!Directory.Exists(p))
          {
            continue;
          }
          // Appending "*" makes the name a prefix pattern, e.g. "model" matches "model.v2.pkg";
          // the returned path is still the prefix, not the file that matched.
          string checkpath = Path.Combine(p, file) + "*";
          try
          {
            if (Directory.GetFiles(Path.GetDirectoryName(checkpath), Path.GetFileName(checkpath)).Length > 0)
            {
              path = Path.Combine(p, file);
              isOK = true;
              break;
            }
          }
          catch (ArgumentException e)
          {
            throw new ArgumentException("Invalid path while searching for partial filename match for '" + file + "' in: " + string.Join(", ", pathsArg), e);
          }
        }
      }
      
      if (isOK)
      {
        Logger.WriteLine("File({0}, found at {1}", file, path);
        return path;
      }
      else
      {
        string searches = string.Join(" ", searchPath.ToArray());
        // Lists every searched directory, caller paths and defaults included.
        throw new FileNotFoundException(string.Format("File({0}) not found in any of the following paths {1}", file, searches));
      }
    }

    private static char[] _wildcardChars = new char[] { '*', '?' };
    /// <summary>
    /// Only the last path segment is tested, so "a*\b.txt" returns false.
    /// </summary>
    public static bool IsWildCardPath(string path)
    {
      if (Path.GetFileName(path).IndexOfAny(_wildcardChars) >= 0)
      {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Read-only flags are cleared on every file in the tree first, because recursive directory
    /// deletes fail on read-only files. Subdirectories and then top-level files are removed, all
    /// errors ignored, and dir itself remains.
    /// </summary>
    public static void CleanDirectory(string dir)
    {
      foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
      {
        // remove readonly mode of the file
        try
        {
          File.SetAttributes(f, File.GetAttributes(f) & ~FileAttributes.ReadOnly);
        }
        catch { }
      }

      foreach (string subdir in Directory.GetDirectories(dir))
      {
        RemoveDirectoryIgnoreError(subdir);
      }

      foreach (string f in Directory.GetFiles(dir))
      {
        DeleteIgnoreError(f);
      }
    }

    /// <summary>
    /// Returns the trimmed first line of the first status file that exists, checked in array order,
    /// or an empty string if none does. Live training on this branch checks only the shipped
    /// marker.
    /// </summary>
    public static string GetBuildDropVersion(string buildDropPath, string branchName, bool fLiveTraining)
    {
        string[] strStatusFile = new string[] { "LatestSuccess.Done", "LatestBuild.Done" };

        if (fLiveTraining && branchName.Equals("mtmain_ppe", StringComparison.InvariantCultureIgnoreCase))
        {
            strStatusFile = new string[] { "LatestShipped.Done" };
        }

        string strSuccessFile;

        foreach (string statusFile in strStatusFile)
        {

            // Builds the path with a backslash separator under the branch's "official" folder.
            strSuccessFile = string.Format(@"{0}\{1}\official\{2}", buildDropPath, branchName, statusFile);
            if (File.Exists(strSuccessFile))
            {
                return File.ReadAllLines(strSuccessFile)[0].Trim();
            }
        }
        
        return string.Empty;
    }


    #endregion Public Header Methods
  } // class
}// namespace Common.IO
