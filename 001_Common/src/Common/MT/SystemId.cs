/*
 * Identifies a system by lower-cased source, target and domain, plus a branch, a build and a date
 * taken from the archive folder name, and derives folder-style names from these. Instances also
 * serve as comparers that order systems by their date strings, ignoring case.
 */
using System.Collections.Generic;
using System.IO;

namespace Common.MT
{
  public class SystemId : IComparer<SystemId>
  {
    public string Source { get; private set; }
    public string Target { get; private set; }
    public string Domain { get; private set; }
    public string Branch;
    public string Build;
    public string Date { get; private set; }
    protected string archive_date_folder;

    #region - constructors -
    public SystemId(string x, string y, string domain)
    {
      // Null arguments throw here, since ToLower is called on each one.
      Source = x.ToLower();
      Target = y.ToLower();
      Domain = domain.ToLower();
    }
    #endregion
    #region - comparers -
    public int Compare(SystemId id1, SystemId id2)
    {
      return string.Compare(id1.Date, id2.Date, true);
    }
    #endregion

    #region - properties -
    public string ArchiveDateFolder 
    { 
      get { return archive_date_folder; }
      set 
      { 
        archive_date_folder = value;
        // Date is the lower-cased last segment of the folder path, so a folder ending in \AbcD
        // gives the date abcd.
        Date = Path.GetFileName(archive_date_folder).ToLower();
      }
    }

    #endregion
    #region - paths -
    public string x_y_domain { get { return string.Format("{0}_{1}_{2}", Source, Target, Domain); } }
    public string mapping { get { return "mappingtables"; } }
    public string truecase { get { return "truecase"; } }
    public string x_y { get { return string.Format("{0}_{1}", Source, Target); } }
    public string y { get { return Target; } }
    #endregion paths
  } // SystemId
} // Common.MT 
