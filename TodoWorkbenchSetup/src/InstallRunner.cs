/*
 * Performs the actual install on a background thread while a small fixed dialog shows progress.
 * Start launches Work, which runs the steps in order: create the target folder, extract the
 * embedded bundle.zip, write config.json, add a Start menu shortcut, record the uninstall entry,
 * optionally add a desktop shortcut, then run the installed program with --selftest. Each step
 * goes through Report, which updates the dialog via BeginInvoke and raises Progress and Stage;
 * FinishUi raises Done on the UI thread. The caller reads Result and the self-check fields after
 * the form closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// 解压 bundle.zip、写配置、写开始菜单快捷方式、写卸载项——干活的那一段。
// 在后台线程里跑，界面不会卡住，还能显示进度。
namespace TodoWorkbenchSetup {
    internal sealed class InstallRunner : Form {
        /// <summary>
        /// Progress and Stage are raised directly on the worker thread, so handlers that touch
        /// controls must marshal to the UI thread themselves.
        /// </summary>
        public event Action<string, int> Progress; // 标题，进度（-1 显示滚动条）
        public event Action<string> Stage; // 进度清单的一行
        public event Action<int, string> Done; // 退出码，失败原因

        public bool SelfCheckOk = false;
        public string SelfCheckMessage = "";
        /// <summary>
        /// Starts at 1, so a run that never reaches the end of Work reports failure; it becomes 0
        /// only after every required step succeeds.
        /// </summary>
        public int Result = 1;

        private readonly Ini ini;
        /// <summary>
        /// When true, no wizard drives this form: it creates the desktop shortcut, may launch the
        /// app, and closes itself when finished.
        /// </summary>
        private readonly bool silent;
        private readonly Label status;
        private readonly ProgressBar bar;

        public InstallRunner(Ini ini, bool silent) {
            this.ini = ini; this.silent = silent;
            Text = "正在安装 待办工作台";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(520, 130);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // With ControlBox off there is no close button, so the dialog cannot be dismissed
            // mid-install.
            MaximizeBox = false; MinimizeBox = false; ControlBox = false;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9.75f);
            status = new Label { Text = "正在安装…", Bounds = new Rectangle(20, 26, 480, 24) };
            Controls.Add(status);
            bar = new ProgressBar { Bounds = new Rectangle(20, 60, 480, 16), Style = ProgressBarStyle.Marquee };
            Controls.Add(bar);
        }

        public void Start() {
            // IsBackground lets the process exit even if the worker is still running when the
            // message loop ends.
            new Thread(Work) { IsBackground = true }.Start();
        }

        private void SetText(string text) {
            // BeginInvoke queues the change on the UI thread without waiting; exceptions, for
            // example once the window handle is gone, are swallowed so progress updates can never
            // abort the install.
            try { if (!IsDisposed) BeginInvoke(new Action(() => { status.Text = text; })); } catch { }
        }
        private void SetBar(int percent) {
            try {
                if (IsDisposed) return;
                BeginInvoke(new Action(() => {
                    // A negative percent switches to the marquee style for steps of unknown
                    // length, and values above 100 are clamped. For example, -1 during extraction
                    // shows the scrolling bar, then 88 switches back to a filled bar at 88.
                    bar.Style = percent >= 0 ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
                    if (percent >= 0) bar.Value = Math.Min(100, percent);
                }));
            } catch { }
        }

        private void Work() {
            // Without --dir the default depends on --machine; trailing backslashes are removed
            // before the path is combined, logged and stored in the registry.
            string dir = Paths.TrimTrailingBackslash(ini.Dir ?? Paths.DefaultDir(ini.Machine));
            SetupLog.Write("work start dir=" + dir + " silent=" + silent);
            try {
                Report("正在检查安装位置…", 5, "✓ 检查安装位置");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                Report("正在解压运行组件…（约 30 秒，仅首次安装需要这么久）", -1, "· 复制程序文件");
                // Extraction has to come before the config and shortcuts, because those point at
                // the launcher copied out of the bundle.
                int count = ExtractBundle(dir);
                Report("正在写配置文件…", 88, "✓ 复制程序文件（" + count + " 个）");
                SetupLog.Write("extracted files=" + count);

                WriteConfig(dir);
                SetupLog.Write("config written");

                Report("正在注册开始菜单…", 92, "✓ 注册开始菜单");
                SetupLog.Write("start menu begin");
                // A failed Start menu shortcut is only logged, and the install continues.
                if (!Shortcuts.CreateStartMenu(Path.Combine(dir, "待办工作台.exe"), dir)) SetupLog.Write("warn: start menu skipped");
                SetupLog.Write("start menu ok");

                Report("正在写卸载信息…", 96, "✓ 写入卸载信息");
                // Uninstall-entry failures, such as a registry key that cannot be opened, are
                // logged and do not stop the install.
                try { WriteUninstallEntry(dir); SetupLog.Write("uninstall entry ok"); }
                catch (Exception ue) { SetupLog.Write("warn: uninstall entry failed -> " + ue.Message); }

                // Only the silent path creates a desktop shortcut here, and --no-desktop turns it
                // off.
                if (silent && ini.Desktop) {
                    Shortcuts.CreateDesktop(Path.Combine(dir, "待办工作台.exe"), dir);
                    SetupLog.Write("desktop shortcut ok");
                }

                Report("正在自检…", 98, "✓ 安装完成，正在自检");
                // The self-check starts as passed and is marked failed below if the program cannot
                // start, exits non-zero, or runs past the timeout.
                SelfCheckOk = true;
                SelfCheckMessage = "自检通过：本地服务能正常启动。";
                try {
                    var psi = new ProcessStartInfo(Path.Combine(dir, "待办工作台.exe"), "--selftest") {
                        UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = dir
                    };
                    using (var p = Process.Start(psi)) {
                        // WaitForExit(60000) waits up to 60 seconds. On timeout ok is false and -1
                        // is logged and reported instead of reading ExitCode, which throws for a
                        // process that is still running.
                        bool ok = p.WaitForExit(60000);
                        SetupLog.Write("selftest exited=" + ok + " code=" + (ok ? p.ExitCode : -1));
                        if (!ok || p.ExitCode != 0) {
                            SelfCheckOk = false;
                            SelfCheckMessage = "自检没有通过：本地服务没能启动（自检退出码 " + (ok ? p.ExitCode : -1) + "，日志见安装目录 logs）。";
                        }
                    }
                } catch (Exception e) { SelfCheckOk = false; SelfCheckMessage = "自检没有跑起来：" + e.Message; }

                Report("安装完成", 100, "✓ 完成");
                // Result becomes 0 even when the self-check failed; that outcome travels
                // separately in SelfCheckOk and SelfCheckMessage.
                Result = 0;
                if (silent && ini.Launch) {
                    try {
                        // UseShellExecute starts the app like a normal desktop launch, and a
                        // launch failure is ignored because the install has already succeeded.
                        Process.Start(new ProcessStartInfo(Path.Combine(dir, "待办工作台.exe")) { UseShellExecute = true, WorkingDirectory = dir });
                    } catch { }
                }
                FinishUi(0, "ok");
            } catch (Exception e) {
                Result = 1;
                SetupLog.Write("work failed " + e);
                FinishUi(1, e.Message);
            }
        }

        private void Report(string head, int percent, string stageLine) {
            SetText(head);
            SetBar(percent);
            if (Progress != null) Progress(head, percent);
            if (Stage != null) Stage(stageLine);
        }

        private void FinishUi(int code, string message) {
            try {
                // Done runs on the UI thread, so its handlers can update controls directly.
                if (!IsDisposed) BeginInvoke(new Action(() => {
                    if (Done != null) Done(code, message);
                    if (silent) Close();
                }));
            } catch { }
            if (silent) {
                try { if (!IsDisposed) BeginInvoke(new Action(Close)); } catch { }
            }
        }

        /// <summary>
        /// Extracts the embedded bundle.zip into app\1.10.0 under the install folder. It returns
        /// the number of files written, without counting directory entries.
        /// </summary>
        private int ExtractBundle(string dir) {
            SetupLog.Write("extract start dir=" + dir);
            Assembly asm = Assembly.GetExecutingAssembly();
            string[] names = asm.GetManifestResourceNames();
            SetupLog.Write("resources=" + string.Join(",", names));
            string appDir = Path.Combine(dir, "app", "1.10.0");
            // Deleting any earlier copy of this version folder first means no stale files from a
            // previous install remain beside the new ones.
            if (Directory.Exists(appDir)) Directory.Delete(appDir, true);
            Directory.CreateDirectory(appDir);
            int count = 0;
            // The resource name must be exactly "bundle.zip"; a null stream stops the install with
            // an error.
            using (Stream s = asm.GetManifestResourceStream("bundle.zip")) {
                if (s == null) throw new InvalidOperationException("安装包里没有程序文件（bundle.zip 缺失）。");
                using (ZipArchive za = new ZipArchive(s, ZipArchiveMode.Read)) {
                    foreach (ZipArchiveEntry e in za.Entries) {
                        string outPath = Path.Combine(appDir, e.FullName);
                        // Entries ending in "/" are directories in the zip; they are created but
                        // not counted.
                        if (e.FullName.EndsWith("/")) { Directory.CreateDirectory(outPath); continue; }
                        // The parent folder is created for every file, so files extract correctly
                        // even when the archive has no separate folder entry for them.
                        Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                        // Passing true overwrites any existing file of the same name.
                        e.ExtractToFile(outPath, true);
                        count++;
                    }
                }
            }
            UnixMode.MarkExecutable(Path.Combine(appDir, "node.exe"));
            // 启动器复制到安装目录下作为主程序，app 目录里的那份删掉
            string launcher = Path.Combine(appDir, "Launcher.exe");
            // The bundle must contain Launcher.exe; without it the install fails.
            if (!File.Exists(launcher)) throw new InvalidOperationException("安装包里缺少启动器。");
            string exe = Path.Combine(dir, "待办工作台.exe");
            if (File.Exists(exe)) File.Delete(exe);
            // The launcher becomes the main program at the top of the install folder, and the
            // shortcuts, uninstall entry and self-test all use this path.
            File.Copy(launcher, exe);
            // Removing the leftover copy is best effort.
            try { File.Delete(launcher); } catch { }
            // The .ready marker holding the version is written last, so it exists only once
            // extraction and the launcher copy have succeeded.
            File.WriteAllText(Path.Combine(appDir, ".ready"), "1.10.0", Encoding.UTF8);
            return count;
        }

        private void WriteConfig(string dir) {
            // 数据目录由用户选（默认在本账户的本地数据里）
            string data = string.IsNullOrWhiteSpace(ini.DataDir) ? Paths.DataDir : Paths.TrimTrailingBackslash(ini.DataDir.Trim());
            // Failure to create the data folder is only logged, and the path is still written to
            // the config.
            try { Directory.CreateDirectory(data); }
            catch (Exception e) { SetupLog.Write("warn: create data dir " + data + " -> " + e.Message + "（留给启动器首次运行时决定）"); }
            // The JSON is built by hand with backslashes doubled, so C:\Data is written as
            // C:\\Data; scope records "machine" or "user".
            string json = "{\r\n  \"dataDir\": \"" + data.Replace("\\", "\\\\") + "\",\r\n  \"version\": \"1.10.0"
                + "\",\r\n  \"scope\": \"" + (ini.Machine ? "machine" : "user") + "\"\r\n}\r\n";
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(Path.Combine(dir, "config.json"), json, new UTF8Encoding(false));
        }

        private void WriteUninstallEntry(string dir) {
            string exe = Path.Combine(dir, "待办工作台.exe");
            // Machine installs use HKEY_LOCAL_MACHINE through the 64-bit view, so the entry lands
            // in the native uninstall list rather than the 32-bit redirected one. User installs
            // use the current user's hive.
            using (RegistryKey baseKey = ini.Machine
                       ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                       : RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
            using (RegistryKey key = baseKey.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\TodoWorkbench")) {
                key.SetValue("DisplayName", "待办工作台", RegistryValueKind.String);
                key.SetValue("DisplayVersion", "1.10.0", RegistryValueKind.String);
                key.SetValue("Publisher", "陈春天的哥哥", RegistryValueKind.String);
                key.SetValue("DisplayIcon", exe + ",0", RegistryValueKind.String);
                key.SetValue("InstallLocation", dir, RegistryValueKind.String);
                // Both the normal and the quiet uninstall command run the installed program with
                // --uninstall.
                key.SetValue("UninstallString", "\"" + exe + "\" --uninstall", RegistryValueKind.String);
                key.SetValue("QuietUninstallString", "\"" + exe + "\" --uninstall", RegistryValueKind.String);
                // InstallDate is stored as yyyyMMdd text.
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"), RegistryValueKind.String);
                // NoModify and NoRepair hide the change and repair options in the Windows programs
                // list.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                long size = 0;
                try {
                    // The sum covers every file under the install folder, including the app
                    // subfolder; an error while enumerating keeps whatever was summed so far.
                    foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                        size += new FileInfo(f).Length;
                } catch { }
                // EstimatedSize is in kilobytes, so 52,428,800 bytes is stored as 51200.
                key.SetValue("EstimatedSize", (int)(size / 1024), RegistryValueKind.DWord);
            }
        }
    }
}
