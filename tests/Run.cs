/*
 * Finds the repository root from the test assembly's location, starts the built BelriRel.exe under
 * mono with both output streams redirected, and talks to the SoltanexCore pipe one JSON line at a
 * time. Info, Wait and Command are layered: Info builds the start info, callers may change it, and
 * Wait runs it to exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace Soltanex.Tests
{
    // Runs the built src/service/bin/BelriRel.exe with mono, and talks to its pipe, the way a user does.
    public static class Run
    {
        /// <summary>
        /// CodeBase is a URI, so it is converted to a local path before the directory and the two
        /// parent steps are applied.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new Uri(typeof(Run).Assembly.CodeBase).LocalPath), "..", ".."));
        public static readonly string Exe = Path.Combine(Root, "src", "service", "bin", "BelriRel.exe");

        public static ProcessStartInfo Info(string args)
        {
            // The executable path is quoted so spaces in Root do not split the argument list.
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            return psi;
        }

        // Exit code; output and error without the BOM that Mono writes first.
        public static int Wait(ProcessStartInfo psi, out string output, out string error)
        {
            using (Process p = Process.Start(psi))
            {
                // Standard error is drained in the background while standard output is read.
                // Reading them one after the other could stall if the child filled the unread
                // pipe.
                Task<string> err = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd().TrimStart('\uFEFF');
                error = err.Result.TrimStart('\uFEFF');
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public static int Command(string args, out string output, out string error)
        {
            return Wait(Info(args), out output, out error);
        }

        // One JSON line to the pipe SoltanexCore, one back.
        public static Dictionary<string, object> Ask(string line, int timeout = 15000)
        {
            using (var pipe = new NamedPipeClientStream(".", "SoltanexCore", PipeDirection.InOut))
            {
                // Connect throws TimeoutException when no server takes the connection within the
                // timeout, as it does for the reply below.
                pipe.Connect(timeout);
                byte[] data = Encoding.UTF8.GetBytes(line + "\n");
                pipe.Write(data, 0, data.Length);
                // The StreamReader wraps the pipe that the using block disposes, so only the first
                // line of the reply is read.
                Task<string> reply = new StreamReader(pipe).ReadLineAsync();
                if (!reply.Wait(timeout)) throw new TimeoutException("no reply from the pipe");
                return (Dictionary<string, object>)Json.Deserialize(reply.Result);
            }
        }
    }
}
