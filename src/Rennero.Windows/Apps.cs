/*
 * Lists the executables of running processes that have a main window, one entry per executable
 * path, and passes them to Json.Serialize for standard output. Each entry carries the file name,
 * the full path and a title taken from the file description. The loop skips its own process and
 * any process whose module can't be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace Soltanex
{
    public static class Apps
    {
        public static int Run()
        {
            Console.OutputEncoding = Encoding.UTF8;
            // Case-insensitive, so paths that differ only in letter case count as one executable.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var rows = new List<Dictionary<string, object>>();
            int selfPid = Process.GetCurrentProcess().Id;
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    // A zero handle means the process has no main window, so it is not listed.
                    if (p.Id == selfPid || p.MainWindowHandle == IntPtr.Zero) continue;
                    string path = p.MainModule.FileName;
                    if (!seen.Add(path)) continue;
                    var vi = FileVersionInfo.GetVersionInfo(path);
                    var row = new Dictionary<string, object>();
                    row["name"] = Path.GetFileName(path);
                    row["path"] = path;
                    // Falls back to the bare name: an empty description on "notepad.exe" gives
                    // "notepad".
                    row["title"] = string.IsNullOrEmpty(vi.FileDescription) ? Path.GetFileNameWithoutExtension(path) : vi.FileDescription;
                    rows.Add(row);
                }
                catch { /* protected process, no access */ }
                finally { p.Dispose(); }
            }
            Console.WriteLine(Json.Serialize(rows));
            return 0;
        }
    }
}
