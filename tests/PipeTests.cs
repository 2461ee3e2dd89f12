/*
 * Tests the SoltanexCore pipe from the client side, first against a server started with --console
 * and then against the installed service. Each console test starts its own server, sends requests
 * with Run.Ask and kills the server in a finally block. The install test puts a stubs directory
 * first on PATH and points SC_STATE at a temporary directory, so install and uninstall write their
 * registration there. It then checks that the pipe answers after install and stops answering after
 * uninstall.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Soltanex.Tests
{
    // The pipe SoltanexCore served by --console and by the installed service; one server at a time.
    [Collection("pipe")]
    public class PipeTests
    {
        /// <summary>
        /// Binding port 0 lets the OS choose a free port. The listener is stopped straight away so
        /// the core's api can bind that port later.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Reading the first stdout line blocks until the console has printed it, so requests are
        /// not sent before the pipe is served.
        /// </summary>
        static Process Console()
        {
            var psi = Run.Info("--console");
            psi.RedirectStandardInput = true;
            Process p = Process.Start(psi);
            p.StandardOutput.ReadLine(); // "listening on ..."
            return p;
        }

        [Fact]
        public void ConsoleStartsAndStopsTheCore()
        {
            using (Process console = Console())
            {
                try
                {
                    var res = Run.Ask("{\"cmd\":\"hello\"}");
                    Assert.Equal(true, res["ok"]);
                    Assert.Equal("2.0.0", res["version"]);
                    Assert.Equal(false, res["running"]);
                    // The api listens on a fresh free port so it does not clash with anything
                    // already bound. The config follows the guard rules: a loopback inbound with
                    // an allowed protocol and a freedom outbound.
                    res = Run.Ask("{\"cmd\":\"start\",\"config\":{\"log\":{\"loglevel\":\"info\"},\"api\":{\"listen\":\"127.0.0.1:" + FreePort() + "\"},"
                        + "\"inbounds\":[{\"tag\":\"socks-in\",\"protocol\":\"socks\",\"listen\":\"127.0.0.1\"}],\"outbounds\":[{\"protocol\":\"freedom\"}]}}");
                    Assert.Equal(true, res["ok"]);
                    int pid = (int)res["pid"];
                    res = Run.Ask("{\"cmd\":\"status\"}");
                    Assert.Equal(true, res["running"]);
                    Assert.Equal(pid, res["pid"]);
                    Assert.Contains("inbound socks-in: socks", (string)Run.Ask("{\"cmd\":\"log\"}")["log"]);
                    Assert.Equal(true, Run.Ask("{\"cmd\":\"stop\"}")["ok"]);
                    Assert.Equal(false, Run.Ask("{\"cmd\":\"status\"}")["running"]);
                    // After stop, the log must not contain the timeout message, so a clean stop is
                    // required and not only a forced one.
                    Assert.DoesNotContain("did not stop in time", (string)Run.Ask("{\"cmd\":\"log\"}")["log"]);
                    // GetProcessById throws ArgumentException when no process has that id, which
                    // shows that the core process has ended.
                    Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
                }
                finally
                {
                    // The console is killed, not stopped through the pipe, so it is torn down even
                    // when an assertion fails partway.
                    console.Kill();
                    console.WaitForExit();
                }
            }
        }

        [Fact]
        public void ConsoleAnswersBadRequestsWithAnError()
        {
            using (Process console = Console())
            {
                try
                {
                    // A line that is not JSON still gets a JSON reply with ok false, not a dropped
                    // connection.
                    Assert.Equal(false, Run.Ask("not json")["ok"]);
                    Assert.Equal("unknown command", Run.Ask("{\"cmd\":\"reboot\"}")["error"]);
                    Assert.Equal("no config", Run.Ask("{\"cmd\":\"start\"}")["error"]);
                    Assert.Equal("config rejected: unexpected section transport", Run.Ask("{\"cmd\":\"start\",\"config\":{\"transport\":{}}}")["error"]);
                }
                finally
                {
                    console.Kill();
                    console.WaitForExit();
                }
            }
        }

        static int Sc(string state, string command)
        {
            string output, error;
            var psi = Run.Info(command);
            psi.EnvironmentVariables["SC_STATE"] = state;
            // The ':' separator is the Unix PATH form. With stubs first, programs the command runs
            // are looked up there before the system's.
            psi.EnvironmentVariables["PATH"] = Path.Combine(Run.Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            return Run.Wait(psi, out output, out error);
        }

        [Fact]
        public void InstallRunsTheServiceAndUninstallRemovesIt()
        {
            string state = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // Install is expected to write a file named after Program.ServiceName in the state
            // directory, holding the executable path and a display name.
            string registration = Path.Combine(state, Program.ServiceName);
            try
            {
                Assert.Equal(0, Sc(state, "install"));
                string text = File.ReadAllText(registration);
                Assert.Contains(Run.Exe, text);
                Assert.Contains("Soltanex VPN", text);
                Assert.Equal("2.0.0", Run.Ask("{\"cmd\":\"hello\"}")["version"]);
                // A second install must also exit 0 and leave the pipe answering, so installing
                // over an existing registration is accepted.
                Assert.Equal(0, Sc(state, "install"));
                Assert.Equal(true, Run.Ask("{\"cmd\":\"hello\"}")["ok"]);
            }
            finally
            {
                Assert.Equal(0, Sc(state, "uninstall"));
            }
            // The 1000 ms timeout keeps this short. With no server left, Connect or the read
            // throws and that counts as success.
            Assert.ThrowsAny<Exception>(() => Run.Ask("{\"cmd\":\"hello\"}", 1000));
            Assert.False(File.Exists(registration));
            Directory.Delete(state, true);
        }
    }
}
