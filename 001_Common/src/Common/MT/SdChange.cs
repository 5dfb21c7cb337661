/*
 * Plans how model files are mirrored into a versioned tree and writes the resulting script and
 * history. Each SdChange starts from a default action; if the tree copy already exists, that
 * action becomes none when the files are identical and edit otherwise. WriteSDFile turns the
 * changes into copy and sd commands, and WriteModelHistory merges them into the history file.
 */
using System;
using System.IO;

namespace Common.MT
{
  public class SdChange
  {
    public enum sd_action { none, add, edit, delete }
    public sd_action action;
    public string from_file;
    public string to_file;
    public ModelFile modelFile;

    public SdChange(string sgVersionPath, ModelFile m, sd_action default_act)
    {
      modelFile = m;
      action = default_act;
      from_file = Path.Combine(m.InFolder, m.Basename);
      // A delete has no destination copy, so to_file is the source path and the existence check is
      // skipped.
      if (default_act == sd_action.delete) { to_file = from_file; return; }

      to_file = Path.Combine(sgVersionPath, m.SGUniqName);
      if (File.Exists(to_file))
      {
        var sg_modelFile = new ModelFile(m.SysId, to_file);
        action = m.FileIdentical(sg_modelFile) ? sd_action.none : sd_action.edit;
      }
    }
    public string command_path
    {
      get
      {
        int start = 0;
        // Strips the drive: for C:\a\b, IndexOf finds the backslash at 2, giving \a\b; if none is
        // found, Max keeps the whole path.
        if (Path.IsPathRooted(to_file)) start = Math.Max(0, to_file.IndexOf('\\', 2)); // if it has a root, skip the drive
        return to_file.Substring(start);
      }
    }
    public static int WriteSDFile(System.Collections.Generic.IEnumerable<SdChange> E, string outfile)
    {
      int num_update = 0;
      using (var f = new StreamWriter(outfile))
      {
        foreach (SdChange sd in E)
        {
          if (sd.action == sd_action.none) continue;
          ++num_update;
          // An add writes the copy before sd add, while an edit writes sd edit before the copy.
          if (sd.action == sd_action.add)
          {
            f.WriteLine("copy {0} {1}", sd.from_file, sd.to_file);
            f.WriteLine("sd add {0}", sd.command_path);
          }
          else if (sd.action == sd_action.edit)
          {
            f.WriteLine("sd edit {0}", sd.command_path);
            f.WriteLine("copy {0} {1}", sd.from_file, sd.to_file);
          }
          else /* delete */
          {
            f.WriteLine("sd delete {0}", sd.command_path);
          }
        }
      }
      return num_update;
    }
    public static int WriteModelHistory(System.Collections.Generic.IEnumerable<SdChange> E, bool fWriteAll, string sgModelHistoryFile, string localModelHistoryFile)
    {
      // read file and record positions
      var history_lines = new System.Collections.Generic.List<string>();
      // Maps each line's first space- or tab-separated token to its index and text; a duplicate
      // name makes Add throw.
      var h_name_line_no = new System.Collections.Generic.Dictionary<string, Tuple<int, string>>();
      if (File.Exists(sgModelHistoryFile))
      {
        int i = 0;
        foreach (var line in File.ReadAllLines(sgModelHistoryFile))
        {
          history_lines.Add(line);
          var index = line.Split(new[] { ' ', '\t' });
          h_name_line_no.Add(index[0], new Tuple<int, string>(i, line));
          ++i;
        }
      }
      // Read through files and make updates to history lines
      foreach (SdChange sd in E)
      {
        // Unchanged files are skipped unless fWriteAll is set, in which case their history lines
        // are refreshed like edits.
        if (sd.action == sd_action.none && !fWriteAll) continue;
        var m = sd.modelFile;
        var sys = m.SysId;
        string line = string.Format("{0,-40}\t{1}\t{2}\t{3}", m.SGUniqName, sys.Branch, sys.Build, sys.Date);
        Tuple<int, string> tuple;
        if (sd.action == sd_action.add)
        {
          if (h_name_line_no.TryGetValue(m.SGUniqName, out tuple)) throw new Exception("program bug 1");
          history_lines.Add(line);
        }
        else if (sd.action == sd_action.edit || sd.action == sd_action.none)
        {
          // With no existing history, edits and unchanged files are appended instead of looked up.
          if (h_name_line_no.Count > 0)
          {
            if (!h_name_line_no.TryGetValue(m.SGUniqName, out tuple)) throw new Exception("program bug 2");
            history_lines[tuple.Item1] = line;
          }
          else history_lines.Add(line);
        }
        else if (sd.action == sd_action.delete)
        {
          // Blanking in place keeps the stored indexes of other entries valid; blank lines are
          // dropped on write.
          if (h_name_line_no.Count > 0)
          {
            if (!h_name_line_no.TryGetValue(m.SGUniqName, out tuple)) throw new Exception("program bug 3");
            history_lines[tuple.Item1] = string.Empty; // need to remove the item in sg tree and history.  Avoid using List.RemoveAt here.
          }
        }
      }
      // Write latest file
      int num_lines = 0;
      using (var f = new StreamWriter(localModelHistoryFile))
      {
        foreach (string line in history_lines)
        {
          if (string.IsNullOrEmpty(line)) continue;
          f.WriteLine(line);
          ++num_lines;
        }
      }
      // Returns the count of non-empty lines written, not the number of changes.
      return num_lines;
    } // WriteModelHistory

  } // SdChange
} // Common.MT
