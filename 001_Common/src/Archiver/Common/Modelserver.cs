/*
 * Starts external model-server processes, each serving one model file. ServeModel launches m_sExe
 * with a fresh sync file, waits in SyncThruFile until the port appears there, records the process
 * and returns name@machine:port. Dispose kills recorded processes and removes log and sync files,
 * but only when created with fKillAtDispose.
 */
using System;
using Common.IO;
using Common.Utils;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;

namespace Common.MT
{
    /// <summary>
    /// Bind a port to a model
    /// </summary>
    public class Modelserver : IDisposable
    {
        /// <summary>
        /// Guards m_procs, which ServeModel appends to and Dispose kills and clears.
        /// </summary>
        private object m_lock = new object();
        List<Process> m_procs = new List<Process>();
        string m_exedir;
        string m_uniqname;

        public enum model_type { none, map, lm, tcm, pdic };
        /// <summary>
        /// Indexed by (int)model_type, so entries must stay in enum order: map serves as
        /// mappingtable, lm as mmkn, tcm as mmtcm.
        /// </summary>
        string[] serve_keyword = new string[] { "none", "mappingtable", "mmkn", "mmtcm", "pdic" };

        bool m_kill;

        string m_sExe = "modelserver.exe";

        public Modelserver(string exedir, bool fKillAtDispose) : this(exedir, fKillAtDispose, null) { }
        public Modelserver(string exedir, bool fKillAtDispose, string uniqname)
        {
            m_exedir = exedir;
            m_kill = fKillAtDispose;
            m_uniqname = uniqname;
        }
        public void Dispose(){
            if (!m_kill)
                return;
            lock (m_lock)
            {
                foreach (Process p in m_procs)
                    p.Kill();
                m_procs.Clear();
            }
            // Deletes every matching file in m_exedir, including files not created by this
            // instance.
            foreach (string f in new string[] { "modelserver_*.log", "*sync*txt" })
            {
                foreach (string syn in Directory.GetFiles(m_exedir, f))
                    FileMisc.DeleteIgnoreError(syn);
            }
        }
        /// <summary>
        /// Shared by all instances; Interlocked gives each call a distinct number. Example:
        /// uniqname a, process 1234, counter 5 gives a_sync_1234_5.txt.
        /// </summary>
        static int iUniqId;
        private string GetSynFile()
        {
            int my_uniqId = Interlocked.Increment(ref iUniqId);
            string synfile = (String.IsNullOrEmpty(m_uniqname) ? "" : (m_uniqname + "_"))
                + String.Format("sync_{0}_{1}.txt", Process.GetCurrentProcess().Id, my_uniqId);
            return Path.Combine(m_exedir, synfile);
        }


        /// <summary>
        /// FileShare.None fails while the server still holds the file; a missing file or unparsable
        /// first line also throws, and each failure waits a second, so 600 tries give about ten
        /// minutes.
        /// </summary>
        private int SyncThruFile(string sSyncFile, string model)
        {
            const int SECTIMEOUT = 600;
            for (int loop = 0; loop < SECTIMEOUT; loop++)
            {
                try
                {
                    using (var sr = new StreamReader(new FileStream(sSyncFile, FileMode.Open, FileAccess.Read, FileShare.None)))
                    {
                        return Int32.Parse(sr.ReadLine());
                    }
                }
                catch
                {
                    Thread.Sleep(1000);
                }
            }
            throw new Exception(String.Format("Timedout trying to sync {0} with model {1}", sSyncFile, model));
        }

        public string ServeModel(model_type t, string full_model_name)
        {
            string modelserver = Path.Combine(m_exedir, m_sExe);
            if (!File.Exists(modelserver))
                throw new Exception(String.Format("{0} does not exist", modelserver));

            string syncFile = GetSynFile();
            // Removes any earlier file at this path so a stale port is never read.
            File.Delete(syncFile);

            using (new DirectoryHold(m_exedir))
            {
                string type = serve_keyword[(int)t];
                string args = String.Format("-z \"{0}\" serve {1} \"{2}\"", syncFile, type, full_model_name);
                Logger.WriteLine("{0} {1}", Path.GetFileName(m_sExe), args);
                Process p = Process.Start(new ProcessStartInfo(m_sExe, args) { WorkingDirectory = m_exedir, UseShellExecute = false });

                // The process joins m_procs only after its port is read; on a timeout it stays
                // outside the list Dispose kills.
                int port = SyncThruFile(syncFile, full_model_name);
                // Example: model d\x.lm on machine M at port 5000 gives x.lm@M:5000.
                string portatHost = String.Format("{0}@{1}:{2}", Path.GetFileName(full_model_name),
                    Environment.MachineName, port);

                lock (m_lock)
                {
                    m_procs.Add(p);
                }

                Console.WriteLine("({0}) served by port {1}.", full_model_name, port);
                return portatHost;
            }
        }
    }
}
