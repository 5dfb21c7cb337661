/*
 * Runs the worker side of an untagged protocol over standard I/O. It initializes the ILeaf and
 * announces OK, then answers each "WORKUNIT n" line by reading n bytes, processing them and
 * replying "RESULT m" followed by m result bytes. This repeats until SHUTDOWN arrives.
 */
using System;

using System.Globalization;
using System.Text.RegularExpressions;

namespace Common.MSRDPS
{
	public class LeafDriver
	{
		protected ConsoleCommHelper m_cch;
		[CLSCompliant(false)]
		protected ILeaf m_leaf;

		// regexes
		protected Regex m_regexWorkUnit = new Regex(@"^WORKUNIT (\d+)\s*$");
		protected Regex m_regexShutdown = new Regex(@"^SHUTDOWN\s*$");

		public LeafDriver(ILeaf leaf)
		{
			m_leaf = leaf;
			m_cch = new ConsoleCommHelper();
			MainLoop();
		}

		protected void MainLoop()
		{
			try {
				Initialize();
				while (ProcessRequest());
				Shutdown();
			} catch (Exception e) {
                Common.Utils.Logger.WriteLine(e.ToString());
			} finally {
				// Exits with code 0 whether the loop ended by SHUTDOWN or by an exception.
				Environment.Exit(0);
			}
		}

		protected void Initialize()
		{
			m_leaf.Initialize();
			// The OK is sent unprompted, before any request is read.
			m_cch.WriteLine("OK\n");
		}

		protected bool ProcessRequest()
		{
            Common.Utils.Logger.WriteLine("Waiting for request...");
			string s = m_cch.ReadLine();

			// did we get a shutdown request?
			if (MatchShutdown(s)) {
                Common.Utils.Logger.WriteLine("Got shutdown.");
				return false;
			}

			// process other requests
			int iLength;
			if (MatchWorkUnit(s,out iLength)) {
                Common.Utils.Logger.WriteLine("Got request.");
				byte[] rgbData = m_cch.ReadData(iLength);
				// The work-unit identifier is always passed as 0, since the request line carries
				// none.
				byte[] rgbResult = m_leaf.ProcessWorkUnit(0,rgbData);
                Common.Utils.Logger.WriteLine("Finished processing.");
				m_cch.WriteLine("RESULT " + rgbResult.Length + "\n");
				m_cch.WriteData(rgbResult);
                Common.Utils.Logger.WriteLine("Finished writing.");
			} else {
				throw new Exception("ERROR: don't know how to interpret line: " + s);
			}

			return true;
		}

		protected void Shutdown()
		{
			// No reply is written for SHUTDOWN.
			m_leaf.Shutdown();
		}

		protected bool MatchShutdown(string sLine)
		{
			Match m = m_regexShutdown.Match(sLine);
			return m.Success;
		}

		protected bool MatchWorkUnit(string sLine, out int iLength)
		{
			iLength = 0;

			Match m = m_regexWorkUnit.Match(sLine);
			if (!m.Success) {
				return false;
			}

			iLength = Int32.Parse(m.Groups[1].Value,CultureInfo.InvariantCulture);
			return true;
		}
	}
}
