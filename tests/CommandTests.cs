/*
 * Runs the built executable's typed commands as child processes and checks their exit codes, their
 * error text and the JSON they print. Each test goes through Run.Command or Run.Wait, which return
 * the exit code and the captured output and error. The sysproxy tests point WININET_SETTINGS at a
 * temporary file, so one set, get, clear and restore sequence reads and writes only that file. The
 * netapps test keeps a Python process alive with two open sockets while the command runs, then
 * picks that process out of the list by its executable path.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Soltanex.Tests
{
    // The typed commands, run as a user runs them.
    public class CommandTests
    {
        [Fact]
        public void AnUnknownCommandIsNamedAndExits2()
        {
            string output, error;
            // Exit code 2 is what the tests here expect for any command or mode that is not
            // recognised.
            Assert.Equal(2, Run.Command("nope", out output, out error));
            Assert.Equal("unknown command: nope", error.Trim());
        }

        /// <summary>
        /// Each call starts a fresh process, so state carries from one step to the next only
        /// through the settings file. Exit code 0 is asserted for every mode, but output is parsed
        /// only for "get" and null is returned otherwise.
        /// </summary>
        static Dictionary<string, object> Proxy(string settings, string args)
        {
            string output, error;
            var psi = Run.Info("sysproxy " + args);
            psi.EnvironmentVariables["WININET_SETTINGS"] = settings;
            Assert.Equal(0, Run.Wait(psi, out output, out error));
            return args == "get" ? (Dictionary<string, object>)Json.Deserialize(output) : null;
        }

        [Fact]
        public void SysproxySetsClearsAndRestores()
        {
            string settings = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                // After set, get reports flags 3, the given server and the bypass "<local>". After
                // clear, flags drop to 1 while the server is kept.
                Proxy(settings, "set 127.0.0.1:10808");
                var got = Proxy(settings, "get");
                Assert.Equal(3, got["flags"]);
                Assert.Equal("127.0.0.1:10808", got["server"]);
                Assert.Equal("<local>", got["bypass"]);
                Proxy(settings, "clear");
                got = Proxy(settings, "get");
                Assert.Equal(1, got["flags"]);
                Assert.Equal("127.0.0.1:10808", got["server"]);
                // The quoted "" passes an empty third argument, so the PAC URL stays fourth. The
                // test expects flags 7 and that URL back.
                Proxy(settings, "restore 3 10.0.0.1:1 \"\" http://127.0.0.1:9/p.pac");
                got = Proxy(settings, "get");
                Assert.Equal(7, got["flags"]);
                Assert.Equal("http://127.0.0.1:9/p.pac", got["pac"]);
            }
            finally
            {
                // File.Delete does not throw when the file is absent, so this cleanup is harmless
                // if set never created it.
                File.Delete(settings);
            }
        }

        [Fact]
        public void SysproxyWithoutAModePrintsTheUsage()
        {
            // Both a missing mode and an unknown mode must fail the same way, with exit code 2 and
            // the usage text on standard error.
            foreach (string args in new[] { "sysproxy", "sysproxy bogus" })
            {
                string output, error;
                Assert.Equal(2, Run.Command(args, out output, out error));
                Assert.StartsWith("usage: sysproxy get", error);
            }
        }

        [Fact]
        public void NetappsCountsTheSocketsOfAProcess()
        {
            // The script opens a listening TCP socket and a bound UDP socket on loopback, prints
            // its resolved interpreter path, then blocks reading stdin. That keeps both sockets
            // open until stdin closes.
            var psi = new ProcessStartInfo("python3", "-c \"import os, socket, sys; t = socket.socket(); t.bind(('127.0.0.1', 0)); t.listen(); "
                + "u = socket.socket(socket.AF_INET, socket.SOCK_DGRAM); u.bind(('127.0.0.1', 0)); print(os.path.realpath(sys.executable), flush=True); sys.stdin.read()\"");
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            using (Process holder = Process.Start(psi))
            {
                // This read blocks until the script has printed, which happens only after both
                // sockets are bound, so netapps cannot run too early.
                string path = holder.StandardOutput.ReadLine();
                string output, error;
                try
                {
                    Assert.Equal(0, Run.Command("netapps", out output, out error));
                }
                finally
                {
                    // Closing stdin ends the script's read so it exits, even when the netapps
                    // assertion fails.
                    holder.StandardInput.Close();
                }
                Dictionary<string, object> app = null;
                // If several entries share the path, the last one wins. The test needs at least 2
                // connections rather than exactly 2, since another process with the same
                // interpreter may also be counted.
                foreach (Dictionary<string, object> a in (IList)Json.Deserialize(output))
                    if ((string)a["path"] == path) app = a;
                Assert.NotNull(app);
                Assert.True((int)app["connections"] >= 2);
            }
        }

        [Fact]
        public void AppsPrintsAJsonList()
        {
            string output, error;
            Assert.Equal(0, Run.Command("apps", out output, out error));
            Assert.IsAssignableFrom<IList>(Json.Deserialize(output));
        }
    }
}
