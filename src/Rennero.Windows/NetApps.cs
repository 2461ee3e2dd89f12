/*
 * Counts TCP and UDP table entries per owning process id, for both IPv4 and IPv6, and prints one
 * record per executable with its name, path, title and summed count. Collect uses the two-call
 * pattern of the iphlpapi table functions: a null-buffer call to learn the size, then a call that
 * fills the buffer, whose fixed-size rows are walked to read each PID. Run shares one counts
 * dictionary across the four Collect calls, so a PID's total covers all four tables. It then folds
 * PIDs running the same executable into one record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;

namespace Soltanex
{
    public static class NetApps
    {
        const int AF_INET = 2, AF_INET6 = 23;
        const int TCP_TABLE_OWNER_PID_ALL = 5, UDP_TABLE_OWNER_PID = 1;

        [DllImport("iphlpapi.dll", SetLastError = true)]
        static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int af, int tableClass, uint reserved);

        [DllImport("iphlpapi.dll", SetLastError = true)]
        static extern uint GetExtendedUdpTable(IntPtr table, ref int size, bool order, int af, int tableClass, uint reserved);

        /// <summary>
        /// Adds to counts rather than resetting it, so repeated calls accumulate.
        /// </summary>
        static void Collect(bool tcp, int af, Dictionary<int, int> counts)
        {
            int size = 0;
            // Size probe only; its return code is ignored, and only the size written back is used.
            if (tcp) GetExtendedTcpTable(IntPtr.Zero, ref size, false, af, TCP_TABLE_OWNER_PID_ALL, 0);
            else GetExtendedUdpTable(IntPtr.Zero, ref size, false, af, UDP_TABLE_OWNER_PID, 0);
            if (size <= 0) return;
            IntPtr buf = Marshal.AllocHGlobal(size);
            try
            {
                uint rc = tcp ? GetExtendedTcpTable(buf, ref size, false, af, TCP_TABLE_OWNER_PID_ALL, 0)
                              : GetExtendedUdpTable(buf, ref size, false, af, UDP_TABLE_OWNER_PID, 0);
                // Any nonzero code leaves counts untouched for this table, for example if the
                // table grew between the two calls.
                if (rc != 0) return;
                // The buffer starts with a DWORD row count, so rows begin at byte 4.
                int count = Marshal.ReadInt32(buf);
                // Row sizes in bytes: TCP IPv4 24, TCP IPv6 56, UDP IPv4 12, UDP IPv6 28. For the
                // third TCP IPv4 row (i = 2), the PID is read at 4 + 2*24 + 20 = 72.
                int row = tcp ? (af == AF_INET ? 24 : 56) : (af == AF_INET ? 12 : 28);
                int pidOff = row - 4;                           // PID is the last DWORD in every row
                for (int i = 0; i < count; i++)
                {
                    int pid = Marshal.ReadInt32(buf, 4 + i * row + pidOff);
                    if (pid <= 4) continue;                     // skip idle / system / unresolved
                    // TryGetValue leaves c at 0 for an unseen PID, so the first entry stores 1.
                    int c; counts.TryGetValue(pid, out c); counts[pid] = c + 1;
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        public static int Run()
        {
            Console.OutputEncoding = Encoding.UTF8;
            var counts = new Dictionary<int, int>();
            Collect(true, AF_INET, counts);
            Collect(true, AF_INET6, counts);
            Collect(false, AF_INET, counts);
            Collect(false, AF_INET6, counts);

            // Keyed by path without regard to case, so several processes of one executable share a
            // single record.
            var apps = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in counts)
            {
                try
                {
                    using (Process p = Process.GetProcessById(kv.Key))
                    {
                        string path = p.MainModule.FileName;
                        Dictionary<string, object> a;
                        if (apps.TryGetValue(path, out a))
                        {
                            // Merges another PID of the same executable: counts of 3 and 5 give 8.
                            // The cast unboxes the int stored as object.
                            a["connections"] = (int)a["connections"] + kv.Value;
                            continue;
                        }
                        var vi = FileVersionInfo.GetVersionInfo(path);
                        a = new Dictionary<string, object>();
                        a["name"] = Path.GetFileName(path);
                        a["path"] = path;
                        a["title"] = string.IsNullOrEmpty(vi.FileDescription) ? Path.GetFileNameWithoutExtension(path) : vi.FileDescription;
                        a["connections"] = kv.Value;
                        apps[path] = a;
                    }
                }
                catch { /* protected, short-lived or exited */ }
            }
            // Record order follows the dictionary's enumeration, not any sort.
            Console.WriteLine(Json.Serialize(new List<Dictionary<string, object>>(apps.Values)));
            return 0;
        }
    }
}
