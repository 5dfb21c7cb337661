/*
 * Runs the controller side of a tagged request/reply protocol over standard I/O, forwarding each
 * request to an IController. Every request line starts with a numeric tag that is echoed in the
 * reply, so "7 INITIALIZE" gets "7 OK". The order is fixed: one INITIALIZE, then GETNEXTWORKUNIT
 * and PROCESSRESULT requests in any order until FINALIZE.
 */
using System;

using System.Globalization;
using System.Text.RegularExpressions;

namespace Common.MSRDPS
{
	public class ControllerDriver
	{
		protected ConsoleCommHelper m_cch;
		protected string m_sFinalTag;
		[CLSCompliant(false)]
		protected IController m_ctl;

		// regexes
		protected Regex m_regexInitialize = new Regex(@"^(\d+) INITIALIZE\s*$");
		protected Regex m_regexGetNextWorkUnit = new Regex(@"^(\d+) GETNEXTWORKUNIT (\d+)\s*$");
		protected Regex m_regexProcessResult = new Regex(@"^(\d+) PROCESSRESULT (\d+) (\d+)\s*$");
		protected Regex m_regexShutdown = new Regex(@"^(\d+) FINALIZE\s*$");

		/// <summary>
		/// Never returns, because MainLoop always ends the process through Environment.Exit.
		/// </summary>
		public ControllerDriver(IController ctl)
		{
			m_ctl = ctl;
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
                // Any failure, including a malformed line or end of input, is only logged; the
                // finally block still exits with code 0.
                Common.Utils.Logger.WriteLine(e.ToString());
			} finally {
				Environment.Exit(0);
			}
		}

		protected void Initialize()
		{
			string s = m_cch.ReadLine();
			string sLeafTag;
			if (!MatchInitialize(s,out sLeafTag)) {
				throw new Exception("Expected initalize; got "+s);
			}

			m_ctl.Initialize();

			m_cch.WriteLine(sLeafTag + " OK\n");
		}

		protected bool ProcessRequest()
		{
			string s = m_cch.ReadLine();

			// did we get a shutdown request?
			string sLeafTag;
			if (MatchShutdown(s,out sLeafTag)) {
				m_sFinalTag = sLeafTag;
				return false;
			}

			// process other requests
			ulong ulID;
			int iLength;
			if (MatchGetNextWorkUnit(s,out sLeafTag,out ulID)) {
				bool bMore;
				byte[] rgbData;
				// When the controller supplies no unit, only the OK line is sent. Otherwise a
				// header with the more flag and the byte count comes before the raw payload, for
				// example "3 WORKUNIT 1 512" followed by 512 bytes.
				if (m_ctl.GetNextWorkUnit(ulID,out bMore,out rgbData)) {
					m_cch.WriteLine(sLeafTag + " WORKUNIT " + (bMore ? 1 : 0) + " " + rgbData.Length + "\n");
					m_cch.WriteData(rgbData);
				}
				m_cch.WriteLine(sLeafTag + " OK\n");
			} else if (MatchProcessResult(s,out sLeafTag,out ulID,out iLength)) {
				// The payload follows the request line directly on stdin, so it must be read
				// before replying.
				byte[] rgbData = m_cch.ReadData(iLength);
				m_ctl.ProcessResult(ulID,rgbData);
				m_cch.WriteLine(sLeafTag + " OK\n");
			} else {
				throw new Exception("ERROR: don't know how to interpret line: " + s);
			}

			return true;
		}

		protected void Shutdown()
		{
			m_ctl.Shutdown();
			// Uses the tag that ProcessRequest saved from the FINALIZE line.
			m_cch.WriteLine(m_sFinalTag + " OK\n");
		}

		protected bool MatchInitialize(string sLine, out string sTag)
		{
			sTag = "";

			Match m = m_regexInitialize.Match(sLine);
			if (!m.Success) {
				return false;
			}

			sTag = m.Groups[1].Value;
			return true;
		}

		protected bool MatchShutdown(string sLine, out string sTag)
		{
			sTag = "";

			Match m = m_regexShutdown.Match(sLine);
			if (!m.Success) {
				return false;
			}

			sTag = m.Groups[1].Value;
			return true;
		}

		[CLSCompliant(false)]
        protected bool MatchGetNextWorkUnit(string sLine, out string sTag, out ulong ulID)
		{
			sTag = "";
			ulID = 0;

			Match m = m_regexGetNextWorkUnit.Match(sLine);
			if (!m.Success) {
				return false;
			}

			sTag = m.Groups[1].Value;
			// The regex guarantees digits, but a value beyond the UInt64 range makes Parse throw,
			// which ends the session through MainLoop.
			ulID = UInt64.Parse(m.Groups[2].Value);
			return true;
		}

		[CLSCompliant(false)]
        protected bool MatchProcessResult(string sLine, out string sTag, out ulong ulID, out int iLength)
		{
			sTag = "";
			ulID = 0;
			iLength = 0;

			Match m = m_regexProcessResult.Match(sLine);
			if (!m.Success) {
				return false;
			}

			sTag = m.Groups[1].Value;
			ulID = UInt64.Parse(m.Groups[2].Value);
			iLength = Int32.Parse(m.Groups[3].Value,CultureInfo.InvariantCulture);
			return true;
		}
	}
}
