/*
 * Reads and writes the WinINet per-connection proxy options for the default connection, with
 * pszConnection left null. Run picks a mode from args[1]. "get" prints the flags, server, bypass
 * and PAC URL, and "set" turns on a fixed proxy. "clear" writes direct-only flags, and "restore"
 * writes a given flag value with optional strings, so values printed by get can be fed back. Get
 * and Apply both build an unmanaged array of PerConnOption, wrap it in a PerConnOptionList, and
 * pass a pointer to that list. All unmanaged memory is released in finally blocks. After a write,
 * Apply sends settings-changed and refresh notifications.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Soltanex
{
    public static class SysProxy
    {
        const int INTERNET_OPTION_REFRESH = 37;
        const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        const int INTERNET_OPTION_PER_CONNECTION_OPTION = 75;
        const int INTERNET_PER_CONN_FLAGS = 1;
        const int INTERNET_PER_CONN_PROXY_SERVER = 2;
        const int INTERNET_PER_CONN_PROXY_BYPASS = 3;
        const int INTERNET_PER_CONN_AUTOCONFIG_URL = 4;
        const int PROXY_TYPE_DIRECT = 0x0001;
        const int PROXY_TYPE_PROXY = 0x0002;
        const int PROXY_TYPE_AUTO_PROXY_URL = 0x0004;

        /// <summary>
        /// A 16-byte record whose value sits at offset 8. dwValue and pszValue overlap there, so
        /// each option uses only one of them.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        struct PerConnOption
        {
            [FieldOffset(0)] public int dwOption;
            [FieldOffset(8)] public int dwValue;
            [FieldOffset(8)] public IntPtr pszValue;
        }

        /// <summary>
        /// dwSize must hold this struct's own size before the list goes to WinINet.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct PerConnOptionList
        {
            public int dwSize;
            public IntPtr pszConnection;
            public int dwOptionCount;
            public int dwOptionError;
            public IntPtr pOptions;
        }

        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool InternetQueryOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, ref int lpdwBufferLength);

        [DllImport("kernel32.dll")]
        static extern IntPtr GlobalFree(IntPtr hMem);

        // args: get | set <server> [bypass] | clear | restore <flags> [server] [bypass] [pac]
        public static int Run(string[] args)
        {
            // A missing mode becomes the empty string and falls through to the usage message.
            string mode = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            Console.OutputEncoding = Encoding.UTF8;
            if (mode == "get")
            {
                Console.WriteLine(Json.Serialize(Get()));
                return 0;
            }
            if (mode == "set" && args.Length >= 3)
            {
                // Flags 1 | 2 = 3 enable direct and proxy together. Without a bypass argument,
                // "<local>" is written.
                Apply(PROXY_TYPE_DIRECT | PROXY_TYPE_PROXY, args[2], args.Length > 3 ? args[3] : "<local>", null);
                return 0;
            }
            if (mode == "clear")
            {
                // Only the flags option is sent; the stored server, bypass and PAC strings are not
                // rewritten.
                Apply(PROXY_TYPE_DIRECT, null, null, null);
                return 0;
            }
            if (mode == "restore" && args.Length >= 3)
            {
                // A non-numeric value makes int.Parse throw, and the exception leaves Run
                // uncaught.
                int flags = int.Parse(args[2]);
                Apply(flags, Arg(args, 3), Arg(args, 4), Arg(args, 5));
                return 0;
            }
            Console.Error.WriteLine("usage: sysproxy get | set <server> [bypass] | clear | restore <flags> [server] [bypass] [pac]");
            return 2;
        }

        /// <summary>
        /// Empty arguments become null, so Apply leaves those options out of the write.
        /// </summary>
        static string Arg(string[] a, int i) { return a.Length > i && a[i].Length > 0 ? a[i] : null; }

        static Dictionary<string, object> Get()
        {
            // Order matters: the read-back loop maps index 0 to flags, 1 to server, 2 to bypass
            // and 3 to pac.
            int[] opts = { INTERNET_PER_CONN_FLAGS, INTERNET_PER_CONN_PROXY_SERVER, INTERNET_PER_CONN_PROXY_BYPASS, INTERNET_PER_CONN_AUTOCONFIG_URL };
            int sz = Marshal.SizeOf(typeof(PerConnOption));
            IntPtr arr = Marshal.AllocHGlobal(sz * opts.Length);
            try
            {
                for (int i = 0; i < opts.Length; i++)
                    Marshal.StructureToPtr(new PerConnOption { dwOption = opts[i] }, new IntPtr(arr.ToInt64() + i * sz), false);
                var list = new PerConnOptionList { dwSize = Marshal.SizeOf(typeof(PerConnOptionList)), pszConnection = IntPtr.Zero, dwOptionCount = opts.Length, pOptions = arr };
                int len = list.dwSize;
                IntPtr buf = Marshal.AllocHGlobal(len);
                try
                {
                    Marshal.StructureToPtr(list, buf, false);
                    // The null handle targets the global settings rather than a session.
                    if (!InternetQueryOption(IntPtr.Zero, INTERNET_OPTION_PER_CONNECTION_OPTION, buf, ref len))
                        throw new Exception("InternetQueryOption failed: " + Marshal.GetLastWin32Error());
                    var res = new Dictionary<string, object>();
                    for (int i = 0; i < opts.Length; i++)
                    {
                        var o = (PerConnOption)Marshal.PtrToStructure(new IntPtr(arr.ToInt64() + i * sz), typeof(PerConnOption));
                        // Flags come back as a number in dwValue, not as a string.
                        if (i == 0) { res["flags"] = o.dwValue; continue; }
                        string s = o.pszValue == IntPtr.Zero ? "" : Marshal.PtrToStringUni(o.pszValue);
                        // WinINet allocates each returned string itself, and each one is released
                        // here with GlobalFree.
                        if (o.pszValue != IntPtr.Zero) GlobalFree(o.pszValue);
                        // A null pointer yields "", so every key is present even when the option
                        // is unset.
                        res[i == 1 ? "server" : (i == 2 ? "bypass" : "pac")] = s;
                    }
                    return res;
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            finally { Marshal.FreeHGlobal(arr); }
        }

        static void Apply(int flags, string server, string bypass, string pac)
        {
            var list = new List<KeyValuePair<int, string>>();
            // Flags always goes first. Its value is filled in from the flags argument, after the
            // PAC bit may be added below.
            list.Add(new KeyValuePair<int, string>(INTERNET_PER_CONN_FLAGS, null));
            if (server != null) list.Add(new KeyValuePair<int, string>(INTERNET_PER_CONN_PROXY_SERVER, server));
            if (bypass != null) list.Add(new KeyValuePair<int, string>(INTERNET_PER_CONN_PROXY_BYPASS, bypass));
            if (pac != null) list.Add(new KeyValuePair<int, string>(INTERNET_PER_CONN_AUTOCONFIG_URL, pac));
            // For example, restore with flags 1 and a PAC URL writes 1 | 4 = 5.
            if (pac != null) flags |= PROXY_TYPE_AUTO_PROXY_URL;              // a PAC URL is only honored with the URL type bit
            int sz = Marshal.SizeOf(typeof(PerConnOption));
            IntPtr arr = Marshal.AllocHGlobal(sz * list.Count);
            var strs = new List<IntPtr>();
            try
            {
                for (int i = 0; i < list.Count; i++)
                {
                    var o = new PerConnOption { dwOption = list[i].Key };
                    if (list[i].Key == INTERNET_PER_CONN_FLAGS)
                        o.dwValue = flags;
                    else
                    {
                        // Each string gets its own allocation and is recorded in strs, so the
                        // outer finally frees it even if a later step throws.
                        o.pszValue = Marshal.StringToHGlobalUni(list[i].Value);
                        strs.Add(o.pszValue);
                    }
                    Marshal.StructureToPtr(o, new IntPtr(arr.ToInt64() + i * sz), false);
                }
                var l = new PerConnOptionList { dwSize = Marshal.SizeOf(typeof(PerConnOptionList)), pszConnection = IntPtr.Zero, dwOptionCount = list.Count, pOptions = arr };
                IntPtr buf = Marshal.AllocHGlobal(l.dwSize);
                try
                {
                    Marshal.StructureToPtr(l, buf, false);
                    // Any failure here throws with the Win32 error code, after the finally blocks
                    // free the list buffer, strings and array.
                    if (!InternetSetOption(IntPtr.Zero, INTERNET_OPTION_PER_CONNECTION_OPTION, buf, l.dwSize))
                        throw new Exception("InternetSetOption failed: " + Marshal.GetLastWin32Error());
                }
                finally { Marshal.FreeHGlobal(buf); }
                // These notifications run only after a successful write. Their return values are
                // ignored, so they cannot fail Apply.
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
            }
            finally
            {
                // The strings are freed before the array that points to them.
                foreach (var s in strs) Marshal.FreeHGlobal(s);
                Marshal.FreeHGlobal(arr);
            }
        }
    }
}
