/*
 * Runs the controller and leaf work drivers as child processes of this test assembly and talks
 * their protocol over stdin and stdout. Each message is a header line, followed by raw bytes when
 * the header names a byte count. The test plays the go-between: it relays each work unit from the
 * controller to the leaf and each result back. It then shuts both down and looks on standard error
 * for the text their Shutdown methods write. A second fact checks that the controller exits on a
 * command it does not know.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Common.MSRDPS;
using Xunit;

/// <summary>
/// Runs a DORROVIK work driver as a program of its own, as a worker would: DriverTests starts this test assembly
/// with DOTNET_STARTUP_HOOKS naming it, and FOUNDATION_DRIVER says which driver to run with the test's controller or leaf.
/// The driver ends the process when its protocol ends.
/// </summary>
internal class StartupHook
{
    /// <summary>
    /// The runtime calls Initialize for a startup hook. Any other value of FOUNDATION_DRIVER, or
    /// none, does nothing, so the assembly otherwise runs as usual.
    /// </summary>
    public static void Initialize()
    {
        switch (Environment.GetEnvironmentVariable("FOUNDATION_DRIVER"))
        {
            case "controller": new ControllerDriver(new Tests.Foundation.DriverTests.ListController()); break;
            case "leaf": new LeafDriver(new Tests.Foundation.DriverTests.UpperLeaf()); break;
        }
    }
}

namespace Tests.Foundation
{
    public class DriverTests
    {
        /// <summary>Hands out the words "alpha" and "beta" and prints the results it got back when it shuts down.</summary>
        public class ListController : IController
        {
            /// <summary>
            /// Queue order decides which word each id gets: unit 1 is "alpha" and unit 2 is "beta".
            /// </summary>
            readonly Queue<string> m_work = new Queue<string>(new[] { "alpha", "beta" });
            readonly List<string> m_results = new List<string>();

            public void Initialize() { }

            public void Shutdown() { Console.WriteLine("results: " + string.Join(" ", m_results)); }

            public bool GetNextWorkUnit(ulong id, out bool fMilestone, out byte[] rgbData)
            {
                // The milestone is set only while both words remain. That is why the first header
                // at 334 carries 1 and the second carries 0.
                fMilestone = m_work.Count == 2;
                // Once the queue is empty, the data is null and false is returned. The controller
                // then answers GETNEXTWORKUNIT with a bare "7 OK".
                rgbData = m_work.Count > 0 ? Encoding.ASCII.GetBytes(m_work.Dequeue()) : null;
                return rgbData != null;
            }

            /// <summary>
            /// Results are stored as id=text, which gives "1=ALPHA 2=BETA" at shutdown.
            /// </summary>
            public void ProcessResult(ulong id, byte[] rgbData) { m_results.Add(id + "=" + Encoding.ASCII.GetString(rgbData)); }
        }

        /// <summary>Upper-cases its work.</summary>
        public class UpperLeaf : ILeaf
        {
            public void Initialize() { }
            public void Shutdown() { Console.WriteLine("leaf done"); }
            public byte[] ProcessWorkUnit(ulong id, byte[] rgbData) { return Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(rgbData).ToUpperInvariant()); }
        }

        static Process Start(string driver)
        {
            // All three streams are redirected, so the test can feed commands, read protocol
            // output and read the shutdown text separately.
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(typeof(DriverTests).Assembly.Location);
            // The assembly is both the program run and the startup hook. FOUNDATION_DRIVER picks
            // which driver the hook starts.
            psi.Environment["DOTNET_STARTUP_HOOKS"] = typeof(DriverTests).Assembly.Location;
            psi.Environment["FOUNDATION_DRIVER"] = driver;
            return Process.Start(psi);
        }

        static void Send(Process p, string line, string data = "")
        {
            // The header, its newline and the payload go out in one write. Flush pushes them to
            // the child, which is blocked waiting for input.
            byte[] b = Encoding.ASCII.GetBytes(line + "\n" + data);
            p.StandardInput.BaseStream.Write(b, 0, b.Length);
            p.StandardInput.BaseStream.Flush();
        }

        /// <summary>
        /// Bytes are read one at a time from the base stream so that no bytes after the newline get
        /// buffered by a StreamReader and lost to Read. At end of stream it returns what it has, ""
        /// if nothing, which 354 relies on.
        /// </summary>
        static string ReadLine(Process p)
        {
            var sb = new StringBuilder();
            int c;
            while ((c = p.StandardOutput.BaseStream.ReadByte()) != '\n' && c != -1)
                sb.Append((char)c);
            return sb.ToString();
        }

        static string Read(Process p, int n)
        {
            var b = new byte[n];
            // ReadExactly throws if the stream ends before n bytes arrive.
            p.StandardOutput.BaseStream.ReadExactly(b, 0, n);
            return Encoding.ASCII.GetString(b);
        }

        [Fact]
        public void ControllerAndLeafDriversSpeakTheirProtocol()
        {
            using (Process ctl = Start("controller"))
            using (Process leaf = Start("leaf"))
            {
                // The leaf sends "OK" on its own at startup, before any command.
                Assert.Equal("OK", ReadLine(leaf));
                Send(ctl, "7 INITIALIZE");
                Assert.Equal("7 OK", ReadLine(ctl));
                var units = new List<string>();
                // Ids count up from 1 until the controller answers a request with a bare "7 OK".
                for (ulong id = 1; ; id++)
                {
                    Send(ctl, "7 GETNEXTWORKUNIT " + id);
                    string line = ReadLine(ctl);
                    if (line == "7 OK")
                        break;
                    units.Add(line);
                    // The header reads "7 WORKUNIT <milestone> <length>", so f[3] is the payload
                    // length, for example 5 for "alpha".
                    string[] f = line.Split(' ');
                    Send(leaf, "WORKUNIT " + f[3], Read(ctl, int.Parse(f[3])));
                    // After sending the payload, the controller sends a further "7 OK".
                    Assert.Equal("7 OK", ReadLine(ctl));
                    string result = ReadLine(leaf);
                    // The second field of the leaf's result header is the length of the payload
                    // that follows. The length and payload are passed on to PROCESSRESULT under
                    // the same id.
                    Send(ctl, "7 PROCESSRESULT " + id + " " + result.Split(' ')[1], Read(leaf, int.Parse(result.Split(' ')[1])));
                    Assert.Equal("7 OK", ReadLine(ctl));
                }
                Assert.Equal(new[] { "7 WORKUNIT 1 5", "7 WORKUNIT 0 4" }, units);
                Send(ctl, "7 FINALIZE");
                Assert.Equal("7 OK", ReadLine(ctl));
                Send(leaf, "SHUTDOWN");
                // The 20-second limit makes a hung child fail the test instead of blocking it.
                Assert.True(ctl.WaitForExit(20000) && leaf.WaitForExit(20000));
                Assert.Equal(0, ctl.ExitCode);
                Assert.Contains("results: 1=ALPHA 2=BETA", ctl.StandardError.ReadToEnd());
                Assert.Contains("leaf done", leaf.StandardError.ReadToEnd());
            }
        }

        [Fact]
        public void ControllerDriverStopsOnALineItDoesNotKnow()
        {
            using (Process ctl = Start("controller"))
            {
                Send(ctl, "7 INITIALIZE");
                Assert.Equal("7 OK", ReadLine(ctl));
                Send(ctl, "7 HELLO");
                Assert.True(ctl.WaitForExit(20000));
                // The controller exits without answering "HELLO", so its stdout holds nothing
                // more.
                Assert.Equal("", ReadLine(ctl));
                Assert.Contains("don't know how to interpret line: 7 HELLO", ctl.StandardError.ReadToEnd());
            }
        }
    }
}
