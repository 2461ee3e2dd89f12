/*
 * Runs a Windows service that owns one child core process and controls it through a named pipe,
 * with command-line entry points for console mode, installation through sc.exe and other tools.
 * Each pipe client sends one JSON line and gets one JSON line back. Dispatch routes each request
 * under a shared lock. A start request first passes the config through ConfigGuard, which both
 * rejects and rewrites it, and then pipes the config to the core's standard input. The core shares
 * a hidden console with the service, so it can be stopped with Ctrl+Break, which the service
 * itself ignores. Core output is kept in a bounded in-memory log that clients can fetch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace Soltanex {

    public static class Program {
        public const string ServiceName = "BelriRel";
        public const string Version = "2.0.0";
        /// <summary>
        /// With no arguments the process assumes the service control manager started it. Otherwise
        /// the first argument, compared case-insensitively, picks a command, and its return value
        /// becomes the exit code. Unknown commands exit with 2, and any exception that escapes a
        /// command prints its message and exits with 1.
        /// </summary>
        public static int Main(string[] args) {
            try {
                if (args.Length == 0) {
                    ServiceBase.Run(new SoltanexWinService());
                    return 0;
                }
                string cmd = args[0].ToLowerInvariant();
                if (cmd == "--console") {
                    return Core.RunConsole();
                }
                if (cmd == "install") {
                    return Installer.Install();
                }
                if (cmd == "uninstall") {
                    return Installer.Uninstall();
                }
                if (cmd == "sysproxy") {
                    return SysProxy.Run(args);
                }
                if (cmd == "apps") {
                    return Apps.Run();
                }
                if (cmd == "netapps") {
                    return NetApps.Run();
                }
                Console.Error.WriteLine("unknown command: " + args[0]);
                return 2;
            } catch (Exception e) {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }

    /// <summary>
    /// Service wrapper whose start, stop and system-shutdown callbacks all defer to Core, so the
    /// pipe server and the core process follow the service's lifetime.
    /// </summary>
    public class SoltanexWinService : ServiceBase {
        public SoltanexWinService() {
            ServiceName = Program.ServiceName;
            CanStop = true;
            CanShutdown = true;
        }
        protected override void OnStart(string[] args) {
            Core.Start();
        }
        protected override void OnStop() {
            Core.Shutdown();
        }
        protected override void OnShutdown() {
            Core.Shutdown();
        }
    }

    public static class Installer {
        /// <summary>
        /// Runs sc.exe without a window, waits for it and returns its exit code; its output is not
        /// captured.
        /// </summary>
        static int Sc(string arguments) {
            var psi = new ProcessStartInfo("sc.exe", arguments);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            using (var p = Process.Start(psi)) {
                p.WaitForExit();
                return p.ExitCode;
            }
        }
        /// <summary>
        /// Reinstalls from scratch: any existing service with the same name is stopped and deleted
        /// first, and those results are ignored so a first install does not fail.
        /// </summary>
        public static int Install() {
            string exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
            Sc("stop " + Program.ServiceName);
            Sc("delete " + Program.ServiceName);
            // Short pause before create, giving the delete time to take effect before the name is
            // reused.
            Thread.Sleep(500);
            // The executable path is wrapped in escaped quotes inside binPath, so a path
            // containing spaces is still read as one program. The service starts automatically and
            // runs as LocalSystem.
            int code = Sc("create " + Program.ServiceName + " binPath= \"\\\"" + exe + "\\\"\" start= auto obj= LocalSystem DisplayName= \"Soltanex VPN\"");
            if (code != 0) {
                return code;
            }
            // The description and failure settings are best-effort; their exit codes are not
            // checked.
            Sc("description " + Program.ServiceName + " \"Soltanex VPN: runs the Xray core for the TUN mode\"");
            // On failure the service is restarted after 2000 ms, then after 5000 ms, and after
            // that it is left stopped. The failure count resets after 60 seconds.
            Sc("failure " + Program.ServiceName + " reset= 60 actions= restart/2000/restart/5000/none/0");
            int start = Sc("start " + Program.ServiceName);
            // A start result of 0 or 1056 is reported as success; any other code is returned as
            // is.
            return (start == 0 || start == 1056) ? 0 : start;
        }
        public static int Uninstall() {
            Sc("stop " + Program.ServiceName);
            // Gives the stop time to finish; the result is the delete's exit code, whatever the
            // stop returned.
            Thread.Sleep(1500);
            return Sc("delete " + Program.ServiceName);
        }
    }

    public static class Core {
        /// <summary>
        /// Name the listener creates and Shutdown connects to; the two must agree.
        /// </summary>
        const string PipeName = "SoltanexCore";
        /// <summary>
        /// Cap on one request line, 4 MiB, checked byte by byte in ReadLine.
        /// </summary>
        const int MaxRequest = 4 * 1024 * 1024;
        /// <summary>
        /// Guards xray, startedAt and tunName. Every pipe command runs under this lock, so a slow
        /// start holds back status and stop requests until it returns.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Rolling log of core output and service messages, at most 2000 lines. It is locked on
        /// itself rather than on Gate, so core output can be logged while a command holds Gate.
        /// </summary>
        static readonly LinkedList<string> logLines = new LinkedList<string>();
        /// <summary>
        /// Current core process, or null when none was started or it was stopped. A non-null
        /// process may already have exited, which IsRunning checks.
        /// </summary>
        static Process xray;
        /// <summary>
        /// UTC time, set right after the config is written to the core; reported by status.
        /// </summary>
        static DateTime startedAt;
        /// <summary>
        /// Tun adapter name from the last started config, kept so StopXray can wait for that
        /// adapter to disappear.
        /// </summary>
        static string tunName;
        /// <summary>
        /// Volatile because Shutdown sets it on one thread while ServeLoop polls it on another.
        /// </summary>
        static volatile bool stopping;
        static Thread server;

        [DllImport("kernel32.dll")]
        static extern bool AllocConsole();
        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("kernel32.dll")]
        static extern bool SetConsoleCtrlHandler(ConsoleCtrlHandler handler, bool add);
        [DllImport("kernel32.dll")]
        static extern bool GenerateConsoleCtrlEvent(uint ctrlEvent, uint processGroupId);
        delegate bool ConsoleCtrlHandler(uint ctrlType);
        /// <summary>
        /// Returning true for control types 0 and 1 marks them handled, so those console events do
        /// not end the service process. Other types go to the default handler. The delegate is kept
        /// in a static field so it stays alive while native code holds it.
        /// </summary>
        static readonly ConsoleCtrlHandler ignoreBreak = delegate(uint t) {
            return t == 0 || t == 1;
        };

        /// <summary>
        /// Console mode: starts the same core as the service and blocks until Ctrl+C.
        /// </summary>
        public static int RunConsole() {
            Console.OutputEncoding = Encoding.UTF8;
            Start();
            Console.WriteLine(Program.ServiceName + " " + Program.Version + " listening on \\\\.\\pipe\\" + PipeName + " (Ctrl+C to quit)");
            ManualResetEvent quit = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate(object s, ConsoleCancelEventArgs e) {
                // Every console break is cancelled, not only Ctrl+C, because StopXray raises
                // Ctrl+Break on the shared console and it would otherwise reach this process too.
                // Only Ctrl+C sets quit.
                e.Cancel = true;
                if (e.SpecialKey == ConsoleSpecialKey.ControlC) {
                    quit.Set();
                }
            };
            quit.WaitOne();
            Shutdown();
            return 0;
        }

        /// <summary>
        /// Must run before any pipe request: it prepares the console the core will inherit,
        /// installs the break handler and starts the listener thread. Resetting stopping lets a
        /// start after Shutdown serve again.
        /// </summary>
        public static void Start() {
            if (GetConsoleWindow() == IntPtr.Zero) {
                // The service has no console, give Xray a hidden one to live in.
                // Ctrl+Break must not stop the service itself: that is how Xray is asked to stop.
                AllocConsole();
                ShowWindow(GetConsoleWindow(), 0);
            }
            SetConsoleCtrlHandler(ignoreBreak, true);
            stopping = false;
            server = new Thread(ServeLoop);
            server.IsBackground = true;
            server.Start();
        }

        /// <summary>
        /// Order matters: stopping is set before the core is stopped and before the dummy connect,
        /// so the listener woken by that connect sees the flag and exits instead of serving.
        /// </summary>
        public static void Shutdown() {
            stopping = true;
            lock (Gate) {
                StopXray();
            }
            // Unblock the listener so it can see the stop flag.
            try {
                using (NamedPipeClientStream c = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut)) {
                    // A failed connect, such as when no listener instance is waiting, is ignored.
                    c.Connect(300);
                }
            } catch {
            }
        }

        /// <summary>
        /// Grants full control to LocalSystem and Administrators and read/write to interactive
        /// users, so a desktop client can send commands. On non-NT platforms null is returned and
        /// the pipe gets default security.
        /// </summary>
        static PipeSecurity MakeSecurity() {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) {
                return null; // Mono's pipes take no PipeSecurity
            }
            PipeSecurity sec = new PipeSecurity();
            sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            return sec;
        }

        /// <summary>
        /// Creates one server instance per connection. After a client connects, ownership passes to
        /// a handler thread and a fresh instance is made for the next client, with at most 4
        /// instances at once.
        /// </summary>
        static void ServeLoop() {
            while (!stopping) {
                NamedPipeServerStream pipe = null;
                try {
                    pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 4, PipeTransmissionMode.Byte, PipeOptions.None, 65536, 65536, MakeSecurity());
                    pipe.WaitForConnection();
                    // A connection made after stopping is set is taken to be Shutdown's wake-up
                    // and is dropped. pipe is still non-null here, so finally disposes it.
                    if (stopping) {
                        break;
                    }
                    NamedPipeServerStream conn = pipe;
                    // Clearing pipe hands the connection to the handler, so finally does not
                    // dispose a live connection.
                    pipe = null;
                    new Thread(delegate() { Handle(conn); }) { IsBackground = true }.Start();
                } catch (Exception e) {
                    Log("pipe: " + e.Message);
                    // Pausing keeps repeated creation failures from spinning the loop.
                    Thread.Sleep(500);
                } finally {
                    if (pipe != null) {
                        pipe.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Handles one request per connection: read one line, answer one line, close. A failure in
        /// reading or dispatching becomes an ok=false reply rather than a dropped connection.
        /// </summary>
        static void Handle(NamedPipeServerStream pipe) {
            string reply;
            using (pipe) {
                try {
                    string line = ReadLine(pipe);
                    reply = Dispatch(line);
                } catch (Exception e) {
                    reply = Json.Serialize(Error(e.Message));
                }
                byte[] data = Encoding.UTF8.GetBytes(reply + "\n");
                try {
                    pipe.Write(data, 0, data.Length);
                    pipe.Flush();
                    // Waits until the client has read the reply before the using block closes the
                    // pipe. Write errors, such as from a client that has already gone, are
                    // ignored.
                    pipe.WaitForPipeDrain();
                } catch {
                }
            }
        }

        /// <summary>
        /// Collects raw bytes up to a line feed and decodes them as UTF-8 only at the end, so
        /// multi-byte characters are never split. End of stream also ends the line. A line of
        /// exactly 4194304 bytes is accepted; byte 4194305 throws.
        /// </summary>
        static string ReadLine(Stream s) {
            MemoryStream ms = new MemoryStream();
            int b;
            while ((b = s.ReadByte()) >= 0) {
                if (b == 10) {
                    break;
                }
                ms.WriteByte((byte)b);
                if (ms.Length > MaxRequest) {
                    throw new Exception("request too large");
                }
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        static Dictionary<string, object> Error(string message) {
            var r = new Dictionary<string, object>();
            r["ok"] = false;
            r["error"] = message;
            return r;
        }
        static Dictionary<string, object> Ok() {
            var r = new Dictionary<string, object>();
            r["ok"] = true;
            return r;
        }

        /// <summary>
        /// Parses the request and runs the command named by cmd. Anything that is not a JSON object
        /// becomes "bad request", and a missing cmd falls through to "unknown command".
        /// </summary>
        static string Dispatch(string line) {
            var req = Json.Deserialize(line) as Dictionary<string, object>;
            if (req == null) {
                return Json.Serialize(Error("bad request"));
            }
            string cmd = req.ContainsKey("cmd") ? Convert.ToString(req["cmd"]) : "";
            Dictionary<string, object> res;
            lock (Gate) {
                if (cmd == "hello") {
                    res = Ok();
                    res["version"] = Program.Version;
                    res["running"] = IsRunning();
                } else if (cmd == "status") {
                    res = Ok();
                    res["running"] = IsRunning();
                    if (IsRunning()) {
                        // Reached only when IsRunning is true, so xray is non-null here.
                        res["pid"] = xray.Id;
                        // Milliseconds since the Unix epoch; a start one second after the epoch
                        // would report 1000.
                        res["startedAt"] = (long)(startedAt - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                    }
                } else if (cmd == "start") {
                    object cfg;
                    // The config must be a JSON object. The early return still releases Gate
                    // through the lock statement.
                    if (!req.TryGetValue("config", out cfg) || !(cfg is Dictionary<string, object>)) {
                        return Json.Serialize(Error("no config"));
                    }
                    res = StartXray((Dictionary<string, object>)cfg);
                } else if (cmd == "stop") {
                    StopXray();
                    res = Ok();
                } else if (cmd == "log") {
                    res = Ok();
                    lock (logLines) {
                        res["log"] = string.Join("\n", logLines);
                    }
                } else {
                    res = Error("unknown command");
                }
            }
            return Json.Serialize(res);
        }

        /// <summary>
        /// A process reference alone is not enough: a core that crashed is reported as not running.
        /// </summary>
        static bool IsRunning() {
            return xray != null && !xray.HasExited;
        }

        /// <summary>
        /// Prefixes local wall-clock time and drops the oldest lines beyond 2000. It is called from
        /// output-reader threads, from the listener and from command handlers.
        /// </summary>
        static void Log(string line) {
            lock (logLines) {
                logLines.AddLast(DateTime.Now.ToString("HH:mm:ss") + " " + line);
                while (logLines.Count > 2000) {
                    logLines.RemoveFirst();
                }
            }
        }

        /// <summary>
        /// Looks for the core executable relative to the service's base directory, trying ..\core
        /// first and then ..\..\core\bin. If neither exists it throws, and Handle turns the
        /// exception into an error reply.
        /// </summary>
        static string FindXray() {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates = { Path.Combine(baseDir, "..\\core\\xray.exe"), Path.Combine(baseDir, "..\\..\\core\\bin\\xray.exe") };
            foreach (string c in candidates) {
                string full = Path.GetFullPath(c);
                if (File.Exists(full)) {
                    return full;
                }
            }
            throw new Exception("xray.exe not found next to the service");
        }

        /// <summary>
        /// Validates and rewrites the config, stops any current core and waits for its adapter,
        /// then launches the new core and waits up to 15 seconds for it to become ready. A rejected
        /// config or an early exit returns an error reply instead of throwing.
        /// </summary>
        static Dictionary<string, object> StartXray(Dictionary<string, object> cfg) {
            string rejected = ConfigGuard.Check(cfg);
            if (rejected != null) {
                return Error("config rejected: " + rejected);
            }
            // The core is stopped only after the check passes, so a rejected config leaves the
            // current core running.
            StopXray();
            tunName = ConfigGuard.TunName(cfg);
            if (tunName != null) {
                // Wait for the adapter left behind by a previous run to go away.
                WaitAdapterGone(tunName, 8000);
            }
            string xrayPath = FindXray();
            var psi = new ProcessStartInfo(xrayPath, "run -c stdin:");
            psi.UseShellExecute = false;
            // A window is allowed so the child attaches to the service's hidden console, which the
            // console event in StopXray relies on.
            psi.CreateNoWindow = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
            psi.WorkingDirectory = Path.GetDirectoryName(xrayPath);
            psi.EnvironmentVariables["XRAY_LOCATION_ASSET"] = Path.GetDirectoryName(xrayPath);
            lock (logLines) {
                // Cleared before launch, so the log and any failure report hold only this run's
                // output.
                logLines.Clear();
            }
            Process p = new Process();
            p.StartInfo = psi;
            p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) {
                if (e.Data != null) {
                    Log(e.Data);
                }
            };
            p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) {
                if (e.Data != null) {
                    Log(e.Data);
                }
            };
            p.Start();
            // Asynchronous reads start right after Start so neither output pipe fills up and
            // blocks the core.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // Config goes in by stdin so no file with the subscription is ever written.
            byte[] data = new UTF8Encoding(false).GetBytes(Json.Serialize(cfg));
            p.StandardInput.BaseStream.Write(data, 0, data.Length);
            p.StandardInput.Close();
            xray = p;
            startedAt = DateTime.UtcNow;
            // Readiness is judged by the API port. ApiPort returns 0 when the config has no api
            // listen address; then the loop never breaks early, and a start without an API waits
            // the full 15 seconds unless the core exits.
            int port = ConfigGuard.ApiPort(cfg);
            DateTime deadline = DateTime.UtcNow.AddSeconds(15);
            while (DateTime.UtcNow < deadline) {
                // An exit during the wait returns the exit code together with the log collected so
                // far. xray is cleared so status reports not running.
                if (p.HasExited) {
                    var bad = Error("core exited with code " + p.ExitCode);
                    lock (logLines) {
                        bad["log"] = string.Join("\n", logLines);
                    }
                    xray = null;
                    return bad;
                }
                if (port > 0 && PortOpen(port)) {
                    break;
                }
                Thread.Sleep(150);
            }
            // Reaching the deadline without the port opening is still reported as success.
            var res = Ok();
            res["pid"] = p.Id;
            return res;
        }

        /// <summary>
        /// Tries a loopback TCP connect and waits 200 ms; any failure or timeout counts as closed.
        /// </summary>
        static bool PortOpen(int port) {
            try {
                using (TcpClient t = new TcpClient()) {
                    var r = t.BeginConnect(IPAddress.Loopback, port, null, null);
                    bool ok = r.AsyncWaitHandle.WaitOne(200);
                    if (ok && t.Connected) {
                        t.EndConnect(r);
                        return true;
                    }
                }
            } catch {
            }
            return false;
        }

        /// <summary>
        /// Detaches the process from xray first, so later calls treat the core as gone even if
        /// stopping fails. It escalates from a console break with a 5 s wait to Kill with a further
        /// 3 s wait. Errors are logged, and the process handle is always disposed.
        /// </summary>
        static void StopXray() {
            if (xray == null) {
                return;
            }
            Process p = xray;
            xray = null;
            try {
                if (!p.HasExited) {
                    // Xray stops on Ctrl+Break.
                    GenerateConsoleCtrlEvent(1, 0);
                    if (!p.WaitForExit(5000)) {
                        Log("core did not stop in time, killing");
                        p.Kill();
                        p.WaitForExit(3000);
                    }
                }
            } catch (Exception e) {
                Log("stop: " + e.Message);
            } finally {
                p.Dispose();
            }
            if (tunName != null) {
                // Uses the tun name from the last start, so the next start does not race the old
                // adapter.
                WaitAdapterGone(tunName, 8000);
            }
        }

        /// <summary>
        /// Polls all network interfaces every 200 ms for a case-insensitive name match, until no
        /// match is found or ms passes. A timeout is logged, not thrown.
        /// </summary>
        static void WaitAdapterGone(string name, int ms) {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < deadline) {
                bool found = false;
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
                    if (string.Equals(ni.Name, name, StringComparison.OrdinalIgnoreCase)) {
                        found = true;
                        break;
                    }
                }
                if (!found) {
                    return;
                }
                Thread.Sleep(200);
            }
            Log("adapter " + name + " is still present");
        }
    }

    /// <summary>
    /// Checks a client config before it reaches the core: top-level sections, log settings, the api
    /// block, inbound and outbound protocols, then a recursive walk over every value.
    /// </summary>
    public static class ConfigGuard {
        static readonly HashSet<string> TopKeys = new HashSet<string>(new string[] {
            "log", "api", "dns", "routing", "policy", "inbounds", "outbounds",
            "stats", "observatory", "burstObservatory", "fakedns", "remarks" });
        static readonly HashSet<string> InboundProtocols = new HashSet<string>(new string[] {
            "tun", "socks", "http", "mixed" });
        static readonly HashSet<string> OutboundProtocols = new HashSet<string>(new string[] {
            "vless", "vmess", "trojan", "shadowsocks", "hysteria", "freedom",
            "blackhole", "dns", "socks", "http", "loopback" });
        // Values of these keys point into the filesystem.
        static readonly HashSet<string> FileKeys = new HashSet<string>(new string[] {
            "certificateFile", "keyFile", "masterKeyLog", "access", "error", "file",
            "configFile", "sessionTicketKey" });
        static readonly HashSet<string> LogLevels = new HashSet<string>(new string[] {
            "debug", "info", "warning", "error", "none" });
        // Services the subscription's API inbound may expose.
        static readonly HashSet<string> ApiServices = new HashSet<string>(new string[] {
            "RoutingService", "StatsService", "ObservatoryService", "LoggerService" });

        // Returns null when the config is acceptable, otherwise the reason.
        // `cfg` is normalized in place: the log section is replaced by one
        // holding only the level, without the `access`/`error` file paths.
        public static string Check(Dictionary<string, object> cfg) {
            // Any top-level key outside TopKeys rejects the config before anything is changed.
            foreach (string key in cfg.Keys) {
                if (!TopKeys.Contains(key)) {
                    return "unexpected section " + key;
                }
            }
            // Level only, never a log file: the service must not write anywhere.
            string level = "warning";
            // A log section that is not an object is treated as absent, and the default level
            // applies.
            var log = cfg.ContainsKey("log") ? cfg["log"] as Dictionary<string, object> : null;
            if (log != null && log.ContainsKey("loglevel")) {
                level = Convert.ToString(log["loglevel"]);
            }
            if (!LogLevels.Contains(level)) {
                return "bad log level";
            }
            var sanitizedLog = new Dictionary<string, object>();
            sanitizedLog["loglevel"] = level;
            // The only other value kept is access set to none. For example,
            // {"loglevel":"info","error":"x.log"} becomes {"loglevel":"info"}.
            if (log != null && log.ContainsKey("access") && Convert.ToString(log["access"]) == "none") {
                sanitizedLog["access"] = "none";
            }
            // This rewrite stays in cfg even if a later check rejects the config.
            cfg["log"] = sanitizedLog;
            var api = cfg.ContainsKey("api") ? cfg["api"] as Dictionary<string, object> : null;
            if (api != null) {
                foreach (string k in api.Keys) {
                    if (k != "tag" && k != "listen" && k != "services") {
                        return "api." + k + " is not allowed";
                    }
                }
                if (!api.ContainsKey("listen") || !IsLoopbackEndpoint(Convert.ToString(api["listen"]))) {
                    return "api must listen on 127.0.0.1";
                }
                var svc = api.ContainsKey("services") ? api["services"] as IList : null;
                if (svc != null) {
                    foreach (var s in svc) {
                        // Each listed service name must be one of ApiServices.
                        if (!ApiServices.Contains(Convert.ToString(s))) {
                            return "api service " + s + " is not allowed";
                        }
                    }
                }
            }
            // Inbounds and outbounds are checked when they are lists. Each entry must be an object
            // whose protocol is allowed; a missing protocol reads as "" and is rejected.
            var inbounds = cfg.ContainsKey("inbounds") ? cfg["inbounds"] as IList : null;
            if (inbounds != null) {
                int tuns = 0;
                foreach (var o in inbounds) {
                    var inb = o as Dictionary<string, object>;
                    if (inb == null) {
                        return "bad inbound";
                    }
                    string protocol = inb.ContainsKey("protocol") ? Convert.ToString(inb["protocol"]) : "";
                    if (!InboundProtocols.Contains(protocol)) {
                        return "inbound protocol " + protocol + " is not allowed";
                    }
                    if (protocol == "tun") {
                        tuns++;
                        var settings = inb.ContainsKey("settings") ? inb["settings"] as Dictionary<string, object> : null;
                        string name = settings != null && settings.ContainsKey("name") ? Convert.ToString(settings["name"]) : "";
                        if (!SafeName(name)) {
                            return "bad tun name";
                        }
                    } else {
                        string listen = inb.ContainsKey("listen") ? Convert.ToString(inb["listen"]) : "";
                        if (listen != "127.0.0.1") {
                            return "inbound must listen on 127.0.0.1";
                        }
                    }
                }
                // At most one tun inbound, so TunName's single answer matches the config.
                if (tuns > 1) {
                    return "only one tun inbound";
                }
            }
            var outbounds = cfg.ContainsKey("outbounds") ? cfg["outbounds"] as IList : null;
            if (outbounds != null) {
                foreach (var o in outbounds) {
                    var outb = o as Dictionary<string, object>;
                    if (outb == null) {
                        return "bad outbound";
                    }
                    string protocol = outb.ContainsKey("protocol") ? Convert.ToString(outb["protocol"]) : "";
                    if (!OutboundProtocols.Contains(protocol)) {
                        return "outbound protocol " + protocol + " is not allowed";
                    }
                }
            }
            // With the structure checked, Walk inspects every nested value, including the
            // rewritten log section.
            return Walk(cfg, "");
        }

        /// <summary>
        /// Goes depth-first over objects and lists, carrying the key that led to each value, so
        /// list elements are judged by their list's key. Returns the first problem found, or null.
        /// </summary>
        static string Walk(object node, string key) {
            var dict = node as Dictionary<string, object>;
            if (dict != null) {
                foreach (var kv in dict) {
                    bool accessNone = kv.Key == "access" && Convert.ToString(kv.Value) == "none";
                    // File keys are rejected at any depth below the root, for example a file key
                    // inside an outbound's settings. log.access passes only when its value is
                    // none.
                    if (FileKeys.Contains(kv.Key) && key != "" && !accessNone) {
                        return kv.Key + " is not allowed";
                    }
                    string bad = Walk(kv.Value, kv.Key);
                    if (bad != null) {
                        return bad;
                    }
                }
                return null;
            }
            var list = node as IList;
            if (list != null && !(node is string)) {
                foreach (var v in list) {
                    string bad = Walk(v, key);
                    if (bad != null) {
                        return bad;
                    }
                }
                return null;
            }
            string str = node as string;
            if (str != null) {
                if (key == "address" || key == "listen" || key == "dest" || key == "target") {
                    if (str.StartsWith("/") || str.StartsWith("@") || str.StartsWith("\\") || str.Contains(":\\")) {
                        return key + " must be a network address";
                    }
                }
                // External geo files may only be named, never given as a path.
                if (str.StartsWith("ext:", StringComparison.OrdinalIgnoreCase) || str.StartsWith("ext-", StringComparison.OrdinalIgnoreCase)) {
                    // Both prefixes are four characters long, so name is the remainder;
                    // "ext:../a.dat" is rejected.
                    string name = str.Substring(4);
                    if (name.Contains("/") || name.Contains("\\") || name.Contains("..")) {
                        return "external geo files must be plain names";
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts 1 to 32 characters of letters, digits, hyphen, underscore or space. An empty
        /// name fails, so a tun without settings.name is rejected.
        /// </summary>
        static bool SafeName(string name) {
            if (name.Length == 0 || name.Length > 32) {
                return false;
            }
            foreach (char c in name) {
                if (!(char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == ' ')) {
                    return false;
                }
            }
            return true;
        }

        static bool IsLoopbackEndpoint(string ep) {
            if (!ep.StartsWith("127.0.0.1:")) {
                return false;
            }
            int port;
            return int.TryParse(ep.Substring(10), out port) && port > 1024 && port < 65536;
        }

        /// <summary>
        /// Returns the name of the first tun inbound, or null when there is none or it has no name.
        /// StartXray calls it only after Check, which makes sure each inbound has a protocol key.
        /// </summary>
        public static string TunName(Dictionary<string, object> cfg) {
            var inbounds = cfg.ContainsKey("inbounds") ? cfg["inbounds"] as IList : null;
            if (inbounds == null) {
                return null;
            }
            foreach (var o in inbounds) {
                var inb = o as Dictionary<string, object>;
                if (inb != null && Convert.ToString(inb["protocol"]) == "tun") {
                    var settings = inb.ContainsKey("settings") ? inb["settings"] as Dictionary<string, object> : null;
                    return settings != null && settings.ContainsKey("name") ? Convert.ToString(settings["name"]) : null;
                }
            }
            return null;
        }

        public static int ApiPort(Dictionary<string, object> cfg) {
            var api = cfg.ContainsKey("api") ? cfg["api"] as Dictionary<string, object> : null;
            if (api == null || !api.ContainsKey("listen")) {
                return 0;
            }
            string ep = Convert.ToString(api["listen"]);
            int port;
            return int.TryParse(ep.Substring(ep.LastIndexOf(':') + 1), out port) ? port : 0;
        }
    }

    /// <summary>
    /// Wraps JavaScriptSerializer, which maps JSON objects to Dictionary&lt;string, object&gt; and
    /// arrays to object[], the shapes ConfigGuard and Dispatch test for. Each call makes a new
    /// serializer with a 16 MiB length limit and a nesting depth of 64.
    /// </summary>
    public static class Json {
        static JavaScriptSerializer Make() {
            var s = new JavaScriptSerializer();
            s.MaxJsonLength = 16 * 1024 * 1024;
            s.RecursionLimit = 64;
            return s;
        }
        public static object Deserialize(string text) {
            return Make().DeserializeObject(text);
        }
        public static string Serialize(object o) {
            return Make().Serialize(o);
        }
    }
}
