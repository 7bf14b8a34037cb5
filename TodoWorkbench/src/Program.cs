/*
 * Launches a local web workbench. Main first picks a data directory (the config.json value, or a
 * portable fallback) and opens a log. It then runs one of three paths: the uninstall UI or silent
 * purge, a headless self-test that starts and stops the server, or the tray host. The app folder
 * comes from an installer-written app\<version> folder, else from the embedded payload.zip
 * extracted into the first writable per-version folder, else the exe folder itself. EnsureServer
 * reuses any instance on AppInfo.Ports that passes the health check, or launches node.exe with
 * server.mjs and polls until one does. The static fields logFile, dataDir, appDir and runningPort
 * are shared by everything below, so dataDir must be set before EnsureServer, ReadPid or LogTail
 * run.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TodoWorkbench
{
    static class Program
    {
        /// <summary>
        /// Stays null when no candidate log folder is writable; Log then does nothing, and the
        /// fatal dialog shows a placeholder instead of a path.
        /// </summary>
        static string logFile;
        static string dataDir;
        static string appDir;
        static int runningPort = 0;
        /// <summary>
        /// Set before the try so the catch can suppress the error dialog and a scripted self-test
        /// only ends with exit code 1.
        /// </summary>
        static bool selftest = false;

        public static string LogFile { get { return logFile; } }
        public static string DataDir { get { return dataDir; } }
        public static string AppDir { get { return appDir; } }
        public static string ServerUrl { get { return runningPort > 0 ? "http://127.0.0.1:" + runningPort + "/" : ""; } }

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Flags match case-insensitively at any position, so "--UNINSTALL" is accepted too.
            bool uninstall = HasArg(args, "--uninstall");
            selftest = HasArg(args, "--selftest");
            try
            {
                string cfgData = ReadConfigDataDir(exeDir);
                // Log is not initialised yet, so if ResolvePortableDataDir throws here the catch
                // has no log file and the dialog shows the placeholder path.
                dataDir = cfgData ?? ResolvePortableDataDir(exeDir);
                InitLog(exeDir);
                Log("main args=[" + string.Join(" ", args) + "] exeDir=" + exeDir + " selftest=" + selftest);

                if (uninstall) { Application.Run(new UninstallForm(exeDir, dataDir)); return; }
                // Environment.Exit ends the process here, with 0 or 1 taken from
                // Uninstaller.Purge; --drop-data is only read on this path.
                if (HasArg(args, "--uninstall-silent")) { bool dropData = HasArg(args, "--drop-data"); Environment.Exit(Uninstaller.Purge(exeDir, dataDir, dropData) ? 0 : 1); }

                if (selftest)
                {
                    // Resolving the app folder may extract the payload; any failure here or in
                    // EnsureServer falls into the catch and exits with 1 and no dialog.
                    appDir = ResolveAppDir(exeDir);
                    string s = EnsureServer();
                    Log("selftest ok " + s);
                    StopServer();
                    Environment.Exit(0);
                }

                // The using disposes the tray host once its message loop returns.
                using (TrayHost host = new TrayHost(exeDir)) { Application.Run(host); }
            }
            catch (Exception ex)
            {
                Log("FATAL " + ex);
                if (!selftest) MessageBox.Show("启动出错：" + ex.Message + "\n\n日志：" + (logFile ?? "(写不进去)"), AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(1);
            }
        }


        static bool HasArg(string[] args, string name) { foreach (string a in args) if (string.Equals(a, name, StringComparison.OrdinalIgnoreCase)) return true; return false; }

        // 读取与安装端同目录的 config.json 中的 dataDir。
        // 存在且取得到非空串才返回；缺失 / 值为空 / 任何异常一律返回 null，由调用方回退 ResolvePortableDataDir(exeDir)。
        public static string ReadConfigDataDir(string exeDir)
        {
            try
            {
                string cfg = Path.Combine(exeDir, "config.json");
                if (!File.Exists(cfg)) return null;
                string text = File.ReadAllText(cfg, Encoding.UTF8);
                // Captures the string value of the first "dataDir" key, allowing backslash escapes
                // inside it; Regex.Unescape then turns a JSON value like D:\\Work into D:\Work.
                Match m = Regex.Match(text, "\"dataDir\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                if (!m.Success) return null;
                string val = Regex.Unescape(m.Groups[1].Value);
                // An empty value is treated like a missing one, so the caller falls back to the
                // portable folder.
                return val.Length > 0 ? val : null;
            }
            catch { return null; }
        }

        // ---------- 日志 ----------
        static void InitLog(string exeDir)
        {
            // Tried in order: per-user local app data, next to the exe, machine-wide program data,
            // then temp. The first folder where the directory can be created and launcher.log
            // appended to is kept.
            string[] cands = new string[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TodoWorkbench", "logs"),
                Path.Combine(exeDir, "logs"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TodoWorkbench", "logs"),
                Path.Combine(Path.GetTempPath(), "TodoWorkbench", "logs")
            };
            foreach (string d in cands)
            {
                try
                {
                    Directory.CreateDirectory(d);
                    string f = Path.Combine(d, "launcher.log");
                    File.AppendAllText(f, ""); // 触发可写性检测
                    logFile = f; return;
                }
                catch { }
            }
        }

        // 供安装前自检：先算出 app 目录，返回给调用方做校验
        public static string PrepareAppDir(string exeDir)
        {
            // The result is cached in appDir, so a later StartServer reuses the same folder
            // without resolving or extracting again.
            if (appDir == null) appDir = ResolveAppDir(exeDir);
            return appDir;
        }

        public static string StartServer(string exeDir)
        {
            if (appDir == null) appDir = ResolveAppDir(exeDir);
            return EnsureServer();
        }

        public static void Log(string msg)
        {
            // Any write failure is swallowed so logging can never break startup; messages logged
            // before InitLog are lost.
            try { if (logFile != null) File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + "\r\n", Encoding.UTF8); } catch { }
        }

        // ---------- app 目录解析：原地版可用 → 用它；否则（安装版）首次解压 payload.zip ----------
        // 目标目录不完整时整个删掉重建，再把 payload 解压进去。
        static string ResolveAppDir(string exeDir)
        {
            // An installer-provided, self-checked folder takes priority over extracting the
            // embedded payload.
            string installed = FindInstalledAppDir(exeDir);
            if (installed != null) return installed;

            Assembly asm = Assembly.GetExecutingAssembly();
            string payload;
            // With no payload resource the exe folder itself is the app folder, and IsComplete is
            // not checked here; EnsureServer later throws if node.exe or server.mjs is missing.
            if (!HasResource(asm, "payload.zip", out payload)) return exeDir; // 原地版：直接用安装目录

            // Targets are named app-<version>, so a new version extracts next to an older one
            // instead of over it.
            string ver = AppInfo.Version;
            string[] roots = new string[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TodoWorkbench"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TodoWorkbench"),
                Path.Combine(Path.GetTempPath(), "TodoWorkbench"),
                Path.Combine(exeDir, ".app")
            };
            Exception last = null;
            foreach (string root in roots)
            {
                string target = Path.Combine(root, "app-" + ver);
                try
                {
                    // A complete target is returned untouched. An incomplete one is wiped and
                    // rebuilt only if its root passes Writable; an unwritable root is skipped
                    // without recording an error.
                    if (!IsComplete(target))
                    {
                        if (!Writable(root)) continue;
                        if (Directory.Exists(target)) Directory.Delete(target, true);
                        Directory.CreateDirectory(target);
                        // The resource stream is copied to a zip file on disk first because
                        // ZipFile.ExtractToDirectory takes a file path; deleting that copy
                        // afterwards may fail silently.
                        string zip = Path.Combine(root, "payload-" + ver + ".zip");
                        using (Stream s = asm.GetManifestResourceStream(payload))
                        using (FileStream fs = File.Create(zip)) s.CopyTo(fs);
                        ZipFile.ExtractToDirectory(zip, target);
                        TodoWorkbenchSetup.UnixMode.MarkExecutable(Path.Combine(target, "node.exe"));
                        try { File.Delete(zip); } catch { }
                        // Written last, so an interrupted extraction leaves no marker and
                        // IsComplete rejects the folder next time. It stores the version and
                        // node.exe's byte count, separated by "|".
                        File.WriteAllText(Path.Combine(target, ".ready"), AppInfo.Version + "|" + NodeSize(target), Encoding.UTF8);
                        Log("extract -> " + target);
                    }
                    return target;
                }
                catch (Exception ex) { last = ex; Log("extract fail " + root + " : " + ex.Message); }
            }
            // last stays null only when every root failed Writable, which is the "no writable
            // directory" case.
            throw new InvalidOperationException("首次启动解压失败：" + (last == null ? "没有可写的目录" : last.Message));
        }

        // 安装器写了 app\<版本>\（并已通过产物自检），优先用它，不再解压 payload
        static string FindInstalledAppDir(string exeDir)
        {
            try
            {
                string parent = Path.Combine(exeDir, "app");
                if (!Directory.Exists(parent)) return null;
                // The comparer's arguments are swapped, so the newest version comes first and the
                // highest complete folder wins; Version.Parse puts 1.10.0 ahead of 1.9.2. Any
                // exception returns null and falls back to the payload.
                var dirs = new System.Collections.Generic.List<string>(Directory.GetDirectories(parent));
                dirs.Sort(delegate (string a, string b) { return CompareVer(Path.GetFileName(b), Path.GetFileName(a)); });
                foreach (string d in dirs) if (IsComplete(d)) return d;
            }
            catch { }
            return null;
        }

        static int CompareVer(string x, string y)
        {
            // If either name fails Version.Parse, an ordinal case-insensitive compare is used
            // instead, where "1.10" sorts before "1.9".
            try { Version vx = Version.Parse(x), vy = Version.Parse(y); return vx.CompareTo(vy); } catch { return string.Compare(x, y, StringComparison.OrdinalIgnoreCase); }
        }

        static bool IsComplete(string dir)
        {
            try
            {
                // All three files must exist before the .ready marker is even read.
                string node = Path.Combine(dir, "node.exe"), srv = Path.Combine(dir, "src", "server.mjs"), idx = Path.Combine(dir, "public", "index.html");
                if (!File.Exists(node) || !File.Exists(srv) || !File.Exists(idx)) return false;
                // 安装版：.ready 记录了打包时校验过的 node.exe 字节数；不一致就是没装完整或被覆盖过，重解压
                string ready = Path.Combine(dir, ".ready");
                if (!File.Exists(ready)) return false; // 没有 .ready：解压或安装中途断了
                string[] parts = File.ReadAllText(ready, Encoding.UTF8).Split('|');
                long expect;
                // Only a .ready with exactly two fields and a numeric size is size-checked; a
                // single-field marker is accepted on presence alone.
                if (parts.Length == 2 && long.TryParse(parts[1], out expect) && expect != new FileInfo(node).Length) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns -1 when node.exe cannot be read, and that value is then written into .ready.
        /// </summary>
        static long NodeSize(string dir) { try { return new FileInfo(Path.Combine(dir, "node.exe")).Length; } catch { return -1; } }

        static bool HasResource(Assembly asm, string name, out string found)
        {
            // Manifest names usually carry a namespace prefix, so a suffix match on "." plus the
            // name is accepted too; found is the full name to open the stream with.
            foreach (string n in asm.GetManifestResourceNames()) if (n == name || n.EndsWith("." + name, StringComparison.OrdinalIgnoreCase)) { found = n; return true; }
            found = null;
            return false;
        }

        static bool Writable(string dir)
        {
            // Probes by really writing and deleting a file, because an existing folder does not
            // show write access; the TickCount in the name keeps it from clashing with leftovers.
            try { Directory.CreateDirectory(dir); string t = Path.Combine(dir, ".w-" + Environment.TickCount + ".tmp"); File.WriteAllText(t, "1"); File.Delete(t); return true; }
            catch { return false; }
        }

        // ---------- 数据目录 ----------
        static string ResolvePortableDataDir(string exeDir)
        {
            string primary = Path.Combine(exeDir, "工作台数据");
            // Prefers a data folder next to the exe with a backups subfolder; failing to create
            // backups does not reject the folder.
            if (Writable(primary)) { try { Directory.CreateDirectory(Path.Combine(primary, "backups")); } catch { } return primary; }
            // Per-user fallback. CreateDirectory can throw here, and that reaches Main's catch.
            primary = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TodoWorkbench", "data");
            Directory.CreateDirectory(primary);
            return primary;
        }

        // ---------- 服务 ----------
        static string EnsureServer()
        {
            // An already healthy server is reused as-is; nothing checks that it runs from this
            // appDir or uses this dataDir.
            runningPort = FindRunningPort();
            if (runningPort > 0) { Log("already running on " + runningPort); return ServerUrl; }

            string node = Path.Combine(appDir, "node.exe");
            string srv = Path.Combine(appDir, "src", "server.mjs");
            // Checked again because the exe-folder fallback in ResolveAppDir never verifies these
            // files.
            if (!File.Exists(node) || !File.Exists(srv)) throw new FileNotFoundException("找不到 node.exe 或 src\\server.mjs，安装可能不完整：" + appDir);

            Directory.CreateDirectory(Path.Combine(dataDir, "backups"));

            ProcessStartInfo psi = new ProcessStartInfo(node, "\"" + srv + "\"");
            psi.WorkingDirectory = appDir;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            // All server storage paths are passed as WB_* variables pointing into dataDir, keeping
            // data apart from the versioned app folder.
            psi.EnvironmentVariables["WB_NO_OPEN"] = "1";
            psi.EnvironmentVariables["WB_DB"] = Path.Combine(dataDir, "workbench.db");
            psi.EnvironmentVariables["WB_ARCHIVE"] = Path.Combine(dataDir, "archive");
            psi.EnvironmentVariables["WB_BACKUP"] = Path.Combine(dataDir, "backups");
            psi.EnvironmentVariables["WB_LOG"] = Path.Combine(dataDir, "server.log");
            // The launcher never writes server.pid; StopServer only reads it from dataDir, and
            // only the Process object here knows this pid.
            Process p = Process.Start(psi);
            Log("node started pid=" + p.Id);

            Stopwatch sw = Stopwatch.StartNew();
            // Polls every 200 ms for up to 30 s. Each FindRunningPort can add up to about 120 ms
            // connect plus 700 ms HTTP per open port, so fewer polls actually fit.
            while (sw.ElapsedMilliseconds < 30000)
            {
                Thread.Sleep(200);
                // A node process that exits early fails fast with its exit code instead of waiting
                // out the timeout.
                if (p.HasExited) throw new InvalidOperationException("本地服务启动后立即退出（退出码 " + p.ExitCode + "），详情见 server.log");
                int port = FindRunningPort();
                if (port > 0) { runningPort = port; Log("server ready on " + port + " after " + sw.ElapsedMilliseconds + "ms"); return ServerUrl; }
            }
            throw new TimeoutException("等了 30 秒本地服务还没起来，详情见 server.log");
        }

        public static int FindRunningPort()
        {
            // Ports are checked in AppInfo.Ports order. A quick TCP connect filters closed ports
            // before the slower HTTP check, and the first port passing both is returned; 0 means
            // none.
            foreach (int port in AppInfo.Ports)
            {
                if (!IsListening(port)) continue;
                if (Health(port) != null) return port;
            }
            return 0;
        }

        static bool IsListening(int port)
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    IAsyncResult ar = c.BeginConnect("127.0.0.1", port, null, null);
                    // Waits only 120 ms for the connect; a slower loopback answer counts as not
                    // listening.
                    if (!ar.AsyncWaitHandle.WaitOne(120)) return false;
                    c.EndConnect(ar);
                    return true;
                }
            }
            catch { return false; }
        }

        static string Health(int port)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/health");
                // Proxy is cleared so loopback requests bypass any system proxy; connect and read
                // each time out after 700 ms.
                req.Timeout = 700; req.ReadWriteTimeout = 700; req.Proxy = null;
                using (HttpWebResponse r = (HttpWebResponse)req.GetResponse()) using (StreamReader sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                {
                    string body = sr.ReadToEnd();
                    // Requires "ok":true written without spaces plus the app identifier, so
                    // another local service on the same port is not mistaken for this server.
                    if (r.StatusCode == HttpStatusCode.OK && body.Contains("\"ok\":true") && body.Contains("todo-workbench")) return body;
                }
            }
            catch { }
            return null;
        }

        public static bool StopServer()
        {
            // 0 when server.pid is missing, unreadable or not an integer, and nothing is killed.
            int pid = ReadPid();
            if (pid <= 0) return false;
            try
            {
                Process p = Process.GetProcessById(pid);
                // Only a process whose main module path contains node.exe is killed, so a reused
                // pid of another program is left alone; reading MainModule can throw, which
                // returns false.
                if (p.MainModule != null && p.MainModule.FileName.IndexOf("node.exe", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    Log("pid " + pid + " 不是 node.exe，拒绝结束：" + p.MainModule.FileName);
                    return false;
                }
                p.Kill();
                // Waits at most 5 s and reports success whether or not the process has fully
                // exited by then.
                p.WaitForExit(5000);
                Log("stopped pid " + pid);
                return true;
            }
            catch (Exception ex) { Log("stop fail " + ex.Message); return false; }
        }

        static int ReadPid()
        {
            try { string f = Path.Combine(dataDir, "server.pid"); if (!File.Exists(f)) return 0; int pid; return int.TryParse(File.ReadAllText(f).Trim(), out pid) ? pid : 0; }
            catch { return 0; }
        }

        // ---------- 浏览器打开：app 模式优先 → Shell Execute → explorer → rundll32 → 注册表里的默认浏览器 ----------
        static bool IsElevated()
        {
            try { WindowsIdentity id = WindowsIdentity.GetCurrent(); return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        public static bool OpenBrowser(string url)
        {
            bool elevated = IsElevated();
            var strategies = new System.Collections.Generic.List<Func<string, bool>>();
            // 以管理员运行时跳过 app 模式和 Shell Execute，直接从 explorer 开始尝试
            if (!elevated) { strategies.Add(AppModeOpen); strategies.Add(ShellExecuteOpen); }
            strategies.Add(ExplorerOpen);
            strategies.Add(RundllOpen);
            strategies.Add(RegistryBrowserOpen);
            // Strategies run in list order and the first returning true wins; exceptions are
            // logged and the next one is tried. The #n in the log is the list position, which
            // shifts by two when elevated.
            for (int i = 0; i < strategies.Count; i++)
            {
                try
                {
                    if (strategies[i](url))
                    {
                        Log("open browser via #" + (i + 1) + (elevated ? " (elevated)" : ""));
                        Thread.Sleep(300);
                        return true;
                    }
                }
                catch (Exception ex) { Log("open #" + (i + 1) + " failed: " + ex.Message); }
            }
            return false;
        }

        static bool AppModeOpen(string url)
        {
            // Edge paths come before Chrome ones; an unset environment variable yields a relative
            // path that fails File.Exists and is skipped.
            string[] candidates = new string[] {
                Environment.GetEnvironmentVariable("ProgramFiles(x86)") + @"\Microsoft\Edge\Application\msedge.exe",
                Environment.GetEnvironmentVariable("ProgramFiles") + @"\Microsoft\Edge\Application\msedge.exe",
                Environment.GetEnvironmentVariable("ProgramFiles") + @"\Google\Chrome\Application\chrome.exe",
                Environment.GetEnvironmentVariable("ProgramFiles(x86)") + @"\Google\Chrome\Application\chrome.exe",
                Environment.GetEnvironmentVariable("LocalAppData") + @"\Google\Chrome\Application\chrome.exe"
            };
            foreach (string exe in candidates)
            {
                if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) continue;
                // 先用浏览器自己的 default profile；窗口没出来，再换工作台自己的独立 profile
                string[] profileCandidates = new string[] { null, ResolveBrowserProfileDir() };
                foreach (string profileDir in profileCandidates)
                {
                    try
                    {
                        // --app opens a window without browser chrome at a fixed 1440x900 size.
                        string args = "--app=" + url + " --window-size=1440,900 --no-first-run --no-default-browser-check"
                            + " --disable-sync --disable-features=msEdgeSyncPromo,msEdgeSigninPromo";
                        if (!string.IsNullOrEmpty(profileDir)) args += " --user-data-dir=\"" + profileDir + "\"";
                        ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                        psi.UseShellExecute = true;
                        Process p = Process.Start(psi);
                        Log("app-mode via " + exe + (string.IsNullOrEmpty(profileDir) ? " (default profile)" : " profile=" + profileDir));
                        // Success means a browser window whose title contains AppInfo.Name
                        // appeared within 6 s, not merely that the process started.
                        if (WaitForAppWindow(6000)) return true;
                        // 窗口没等到：结束还活着的这个进程，继续试下一个
                        Log("app-mode opened but page did not load, trying next");
                        // Only the process this call started is killed; then the separate profile,
                        // or the next browser, is tried.
                        if (p != null && !p.HasExited) {
                            try { p.Kill(); } catch (Exception k) { Log("kill blank app window failed: " + k.Message); }
                        }
                    }
                    catch (Exception ex) { Log("app-mode failed (" + exe + "): " + ex.Message); }
                }
            }
            return false;
        }

        // 用一次 ShellExecute（UseShellExecute=true、不指定 exe）打开 url；
        // 完全没有可用浏览器/协议处理器时抛异常
        static bool ShellExecuteOpen(string url)
        {
            // Counts as success whenever Process.Start does not throw.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }

        static string ResolveBrowserProfileDir()
        {
            // Falls back to temp when DataDir is not set yet; a failed CreateDirectory is logged
            // and the path is still returned.
            string baseDir = string.IsNullOrEmpty(DataDir) ? Path.Combine(Path.GetTempPath(), "TodoWorkbench") : DataDir;
            string profileDir = Path.Combine(baseDir, "profiles", "appwindow");
            try { Directory.CreateDirectory(profileDir); } catch (Exception ex) { Log("create profile dir failed: " + ex.Message); }
            return profileDir;
        }

        static int FindFreePort(int start)
        {
            for (int off = 0; off < 60; off++)
            {
                int p = start + off;
                try { TcpListener l = new TcpListener(IPAddress.Loopback, p); l.Start(); l.Stop(); return p; }
                catch (Exception) { }
            }
            return start;
        }

        static bool ConfirmAppWindow(int cdpPort, string appUrl)
        {
            string wanted = appUrl.TrimEnd('/');
            for (int i = 0; i < 40; i++)
            {
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + cdpPort + "/json/list");
                    req.Timeout = 1200;
                    req.Proxy = null;
                    using (HttpWebResponse r = (HttpWebResponse)req.GetResponse())
                    using (Stream s = r.GetResponseStream())
                    using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
                    {
                        string json = sr.ReadToEnd();
                        if (json.IndexOf("\"url\": \"" + wanted, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            json.IndexOf("\"url\":\"" + wanted, StringComparison.OrdinalIgnoreCase) >= 0)
                            return true;
                    }
                }
                catch (Exception) { }
                Thread.Sleep(250);
            }
            return false;
        }

        public static bool WaitForAppWindow(int timeoutMs)
        {
            int start = Environment.TickCount;
            // The int subtraction stays correct across TickCount wraparound in unchecked
            // arithmetic.
            while (Environment.TickCount - start < timeoutMs)
            {
                // Scans every process every 250 ms and skips those that throw on access. Any
                // msedge or chrome window with the app name in its title matches, including one
                // that was already open.
                foreach (Process p in Process.GetProcesses())
                {
                    try
                    {
                        string name = p.ProcessName.ToLowerInvariant();
                        if (name != "msedge" && name != "chrome") continue;
                        string title = p.MainWindowTitle;
                        if (title != null && title.IndexOf(AppInfo.Name, StringComparison.Ordinal) >= 0)
                        {
                            Log("app window title matched: " + title);
                            return true;
                        }
                    }
                    catch (Exception) { }
                }
                Thread.Sleep(250);
            }
            return false;
        }

        static bool ExplorerOpen(string url)
        {
            // Passes the quoted URL to explorer and reports success as soon as explorer starts.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + url + "\"") { UseShellExecute = false, CreateNoWindow = true });
            return true;
        }

        static bool RundllOpen(string url)
        {
            Process.Start(new ProcessStartInfo("rundll32.exe", "url.dll,FileProtocolHandler \"" + url + "\"") { UseShellExecute = false, CreateNoWindow = true });
            return true;
        }

        // 取默认浏览器的可执行文件（UserChoice → http\shell\open\command）
        static bool RegistryBrowserOpen(string url)
        {
            string progId = null;
            // Reads the per-user ProgId of the http handler, then that ProgId's open command under
            // HKCR; a missing key or value makes this strategy return false.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice")) { if (k != null) progId = k.GetValue("ProgId") as string; }
            if (string.IsNullOrEmpty(progId)) return false;
            string cmd = null;
            using (RegistryKey k = Registry.ClassesRoot.OpenSubKey(progId + @"\shell\open\command")) { if (k != null) cmd = k.GetValue(null) as string; }
            if (string.IsNullOrEmpty(cmd)) return false;
            Match m = Regex.Match(cmd, "^\"([^\"]+)\"");
            // A quoted first token is taken whole, e.g. "C:\Program Files\X\x.exe" "%1" yields the
            // path inside the quotes; an unquoted path with spaces is cut at the first space and
            // then fails File.Exists.
            string exe = m.Success ? m.Groups[1].Value : cmd.Split(' ')[0];
            if (!File.Exists(exe)) return false;
            Process.Start(new ProcessStartInfo(exe, "\"" + url + "\"") { UseShellExecute = false });
            return true;
        }

        /// <summary>
        /// Clipboard failures are swallowed; Clipboard needs an STA thread, which Main's STAThread
        /// attribute gives the UI thread.
        /// </summary>
        public static void CopyText(string text) { try { Clipboard.SetText(text); } catch { } }

        /// <summary>
        /// Does nothing if the folder does not exist.
        /// </summary>
        public static void OpenFolder(string dir) { try { if (Directory.Exists(dir)) Process.Start("explorer.exe", "\"" + dir + "\""); } catch { } }

        public static string LogTail(int lines)
        {
            try
            {
                string s = "";
                // server.log gets three times the line count, so LogTail(50) returns the last 50
                // launcher lines and the last 150 server lines.
                if (logFile != null && File.Exists(logFile)) s += "== launcher.log ==\r\n" + Tail(logFile, lines) + "\r\n";
                string srv = Path.Combine(dataDir, "server.log");
                if (File.Exists(srv)) s += "== server.log ==\r\n" + Tail(srv, lines * 3);
                return s;
            }
            catch (Exception ex) { return "读日志失败：" + ex.Message; }
        }

        static string Tail(string file, int lines)
        {
            try
            {
                string[] all = File.ReadAllLines(file, Encoding.UTF8);
                // Math.Max returns the whole file when it has fewer lines than asked; the entire
                // file is read into memory first.
                int from = Math.Max(0, all.Length - lines);
                StringBuilder sb = new StringBuilder();
                for (int i = from; i < all.Length; i++) sb.AppendLine(all[i]);
                return sb.ToString();
            }
            catch { return "(读不出来)"; }
        }
    }

    /// <summary>
    /// Borderless, topmost, centred status window that stays out of the taskbar, showing a marquee
    /// bar and a status line. A hidden link is shown by SetStuck(true), and clicking it raises
    /// OnStuck.
    /// </summary>
    sealed class StatusForm : Form
    {
        readonly Label title, status;
        readonly ProgressBar bar;
        readonly LinkLabel stuck;
        public event Action OnStuck;
        public StatusForm()
        {
            Text = AppInfo.Name; FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(430, 172); BackColor = Color.White; ShowInTaskbar = false; TopMost = true;
            Panel accent = new Panel() { BackColor = Color.FromArgb(37, 99, 235), Bounds = new Rectangle(0, 0, 6, ClientSize.Height) };
            Controls.Add(accent);
            title = new Label() { Text = AppInfo.Name, Font = new Font("Microsoft YaHei UI", 13, FontStyle.Bold), ForeColor = Color.FromArgb(17, 24, 39), Bounds = new Rectangle(28, 24, 380, 28) };
            Controls.Add(title);
            status = new Label() { Text = "正在启动…", Font = new Font("Microsoft YaHei UI", 9.75f), ForeColor = Color.FromArgb(75, 85, 99), Bounds = new Rectangle(28, 60, 380, 44) };
            Controls.Add(status);
            bar = new ProgressBar() { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 28, Bounds = new Rectangle(28, 112, 374, 6) };
            Controls.Add(bar);
            stuck = new LinkLabel() { Text = "没反应？点这里", Font = new Font("Microsoft YaHei UI", 9), LinkColor = Color.FromArgb(37, 99, 235), Bounds = new Rectangle(28, 130, 160, 22), Visible = false };
            // The null check makes a click with no subscriber do nothing.
            stuck.LinkClicked += delegate { if (OnStuck != null) OnStuck(); };
            Controls.Add(stuck);
        }
        /// <summary>
        /// The IsDisposed guard lets late updates after the form has closed be ignored instead of
        /// throwing.
        /// </summary>
        public void SetStatus(string text) { if (!IsDisposed) status.Text = text; }
        public void SetStuck(bool visible) { if (!IsDisposed) stuck.Visible = visible; }
    }
}
