/*
 * Drives the installer UI as three full-size panels swapped into the form: options, progress and
 * result. Install checks the two paths, then follows one of two routes. It either relaunches the
 * setup exe elevated with the options as arguments and waits on a background thread, or fills the
 * Ini and runs an InstallRunner in-process, marshalling its Progress, Stage and Done events onto
 * the UI thread. Both routes end in ShowResult, which records success so Finish knows whether it
 * may launch the installed exe. ShowPreview, VerifyLayout and LayoutReport fill pages with sample
 * content and check bounds and text fit without installing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// 安装向导：1 安装选项 → 2 正在安装 → 3 安装完成 / 安装失败。
// 真正干活的是 InstallRunner（不显示它的窗口，只借它的事件）。
namespace TodoWorkbenchSetup {
    internal sealed class SetupWizard : Form {
        private readonly Ini ini;
        private readonly Panel[] pages = new Panel[3];
        private readonly RadioButton machineScope;
        private readonly TextBox dirBox, dataBox;
        private readonly CheckBox desktop, launch;
        private readonly Label status, resultTitle, resultText;
        private readonly ProgressBar bar;
        private readonly ListBox stages;
        /// <summary>
        /// dirEdited marks a folder the user chose; settingDir is raised only while SetDir writes
        /// the box, so programmatic changes do not count as edits.
        /// </summary>
        private bool dirEdited, settingDir;
        /// <summary>
        /// True only after a successful install; Finish launches the program only when it is set.
        /// </summary>
        private bool installed;
        /// <summary>
        /// Install folder without a trailing backslash, used to build the exe path for the desktop
        /// shortcut and for launching.
        /// </summary>
        private string installDir;

        public SetupWizard(Ini ini) {
            this.ini = ini;
            Text = "安装 待办工作台 1.10.0";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(560, 380);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9.75f);
            for (int n = 0; n < 3; n++) pages[n] = new Panel { Bounds = new Rectangle(Point.Empty, ClientSize) };

            // 第 1 页：安装选项
            Panel p = pages[0];
            p.Controls.Add(Title("安装选项"));
            var userScope = new RadioButton { Text = "仅本账户", Bounds = new Rectangle(24, 64, 180, 26), Checked = !ini.Machine };
            machineScope = new RadioButton { Text = "所有用户（需要管理员）", Bounds = new Rectangle(216, 64, 300, 26), Checked = ini.Machine };
            // Switching scope swaps in that scope's default folder unless the user already picked
            // one.
            machineScope.CheckedChanged += delegate { if (!dirEdited) SetDir(Paths.DefaultDir(machineScope.Checked)); };
            p.Controls.Add(userScope); p.Controls.Add(machineScope);
            p.Controls.Add(new Label { Text = "安装位置", Bounds = new Rectangle(24, 104, 200, 22) });
            dirBox = new TextBox { Bounds = new Rectangle(24, 130, 412, 26) };
            dirBox.TextChanged += delegate { if (!settingDir) dirEdited = true; };
            SetDir(ini.Dir ?? Paths.DefaultDir(ini.Machine));
            // A folder supplied by the Ini counts as chosen, so later scope changes leave it
            // alone.
            dirEdited = ini.Dir != null;
            p.Controls.Add(dirBox);
            p.Controls.Add(Browse(dirBox, 130));
            p.Controls.Add(new Label { Text = "待办数据位置", Bounds = new Rectangle(24, 172, 200, 22) });
            dataBox = new TextBox { Bounds = new Rectangle(24, 198, 412, 26), Text = ini.DataDir ?? Paths.DataDir };
            p.Controls.Add(dataBox);
            p.Controls.Add(Browse(dataBox, 198));
            desktop = new CheckBox { Text = "创建桌面快捷方式", Bounds = new Rectangle(24, 244, 300, 26), Checked = ini.Desktop };
            p.Controls.Add(desktop);
            Button install = MakeButton("安装", 356, 328, true);
            install.Click += delegate { Install(); };
            Button cancel = MakeButton("取消", 456, 328, false);
            cancel.Click += delegate { Close(); };
            p.Controls.Add(install); p.Controls.Add(cancel);
            AcceptButton = install;

            // 第 2 页：正在安装
            p = pages[1];
            p.Controls.Add(Title("正在安装"));
            status = new Label { Text = "正在准备…", Bounds = new Rectangle(24, 64, 512, 24) };
            bar = new ProgressBar { Bounds = new Rectangle(24, 96, 512, 16), Style = ProgressBarStyle.Marquee };
            stages = new ListBox { Bounds = new Rectangle(24, 124, 512, 190), BorderStyle = BorderStyle.None, IntegralHeight = false };
            p.Controls.Add(status); p.Controls.Add(bar); p.Controls.Add(stages);

            // 第 3 页：结果
            p = pages[2];
            resultTitle = Title("安装完成");
            resultText = new Label { Bounds = new Rectangle(24, 64, 512, 120) };
            launch = new CheckBox { Text = "立即打开待办工作台", Bounds = new Rectangle(24, 200, 300, 26), Checked = ini.Launch };
            Button finish = MakeButton("完成", 456, 328, true);
            finish.Click += delegate { Finish(); };
            p.Controls.Add(resultTitle); p.Controls.Add(resultText); p.Controls.Add(launch); p.Controls.Add(finish);

            ShowPage(1);
        }

        private static Label Title(string text) {
            return new Label { Text = text, Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold), Bounds = new Rectangle(24, 18, 512, 32) };
        }

        private static Button MakeButton(string text, int x, int y, bool primary) {
            var b = new Button { Text = text, Bounds = new Rectangle(x, y, 84, 32), FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false };
            b.BackColor = primary ? Color.FromArgb(37, 99, 235) : Color.White;
            b.ForeColor = primary ? Color.White : Color.FromArgb(31, 41, 55);
            return b;
        }

        private Button Browse(TextBox box, int top) {
            Button b = MakeButton("浏览…", 452, top - 3, false);
            b.Click += delegate {
                using (var dlg = new FolderBrowserDialog { SelectedPath = box.Text }) {
                    if (dlg.ShowDialog(this) == DialogResult.OK) box.Text = dlg.SelectedPath;
                }
            };
            return b;
        }

        private void SetDir(string dir) { settingDir = true; dirBox.Text = dir; settingDir = false; }

        private void ShowPage(int page) {
            SuspendLayout();
            Controls.Clear();
            // Clamps the 1-based page number to the available pages, e.g. 0 shows page 1 and 5
            // shows page 3.
            Controls.Add(pages[Math.Max(1, Math.Min(page, pages.Length)) - 1]);
            ResumeLayout();
        }

        private void Install() {
            string dir = dirBox.Text.Trim(), data = dataBox.Text.Trim();
            if (dir.Length == 0 || data.Length == 0) {
                MessageBox.Show(this, "请填写安装位置和待办数据位置。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Set before the elevated branch returns, since both routes reach Finish, which relies
            // on it.
            installDir = Paths.TrimTrailingBackslash(dir);
            ShowPage(2);
            // 命令行里结尾的 \" 会吞掉引号，所以传不带反斜杠的；盘符根目录由 InstallRunner 补回
            if (machineScope.Checked && !Paths.IsElevated) { Elevate(dir.TrimEnd('\\'), data.TrimEnd('\\')); return; }

            // The Ini is updated only on the in-process route; the elevated child gets the same
            // choices as arguments.
            ini.Dir = dir; ini.DataDir = data; ini.Machine = machineScope.Checked; ini.Desktop = desktop.Checked;
            var runner = new InstallRunner(ini, false);
            IntPtr handle = runner.Handle; // Done 经它的 BeginInvoke 回到界面线程
            runner.Progress += (head, percent) => BeginInvoke(new Action(() => {
                status.Text = head;
                // A negative percent switches back to the indeterminate marquee; larger values are
                // capped, e.g. 120 shows as 100.
                bar.Style = percent >= 0 ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
                if (percent >= 0) bar.Value = Math.Min(100, percent);
            }));
            runner.Stage += line => BeginInvoke(new Action(() => stages.Items.Add(line)));
            // Creates the desktop shortcut only for exit code 0, and disposes the runner once the
            // result page is up.
            runner.Done += (code, message) => {
                if (code == 0 && desktop.Checked) Shortcuts.CreateDesktop(Path.Combine(installDir, "待办工作台.exe"), installDir);
                if (code == 0) ShowResult(true, runner.SelfCheckMessage, runner.SelfCheckOk);
                else ShowFailure(message);
                runner.Dispose();
            };
            runner.Start();
        }

        // 所有用户又没有管理员身份：带着选项以管理员身份再启动自己，等它结束
        private void Elevate(string dir, string data) {
            status.Text = "正在以管理员身份安装…";
            // Scope is always machine here; the desktop choice travels only as --no-desktop when
            // the box is cleared.
            string args = "--elevated --machine --dir=\"" + dir + "\" --data=\"" + data + "\"" + (desktop.Checked ? "" : " --no-desktop");
            // Shell execute with the runas verb makes Windows show an elevation prompt.
            var psi = new ProcessStartInfo(Application.ExecutablePath, args) { UseShellExecute = true, Verb = "runas" };
            new Thread(() => {
                int code; string why = "管理员安装退出码 ";
                // Waiting off the UI thread keeps the progress page responsive; a declined prompt
                // or failed start throws and becomes code -1 with its message.
                try { using (Process p = Process.Start(psi)) { p.WaitForExit(); code = p.ExitCode; } }
                catch (Exception e) { code = -1; why = e.Message + "，退出码 "; }
                SetupLog.Write("elevated exit=" + code);
                BeginInvoke(new Action(() => {
                    if (code == 0) ShowResult(true, "已为所有用户安装。", true);
                    else ShowFailure(why + code);
                }));
            }) { IsBackground = true }.Start();
        }

        private void ShowResult(bool ok, string message, bool checkOk) {
            installed = ok;
            resultTitle.Text = ok ? "安装完成" : "安装失败";
            // A failed self-check adds a warning sign and the warning colour even when ok is true.
            resultText.Text = (checkOk ? "" : "⚠ ") + message;
            resultText.ForeColor = checkOk ? Color.FromArgb(55, 65, 81) : Color.FromArgb(180, 83, 9);
            launch.Enabled = ok;
            // On failure the launch box is disabled and cleared.
            if (!ok) launch.Checked = false;
            ShowPage(3);
        }

        private void ShowFailure(string reason) {
            // Failure text always carries the setup log path, or a placeholder when there is no
            // log.
            ShowResult(false, "原因：" + reason + "\r\n\r\n详细日志：" + (SetupLog.Path ?? "(没有日志)"), false);
        }

        private void Finish() {
            if (installed && launch.Checked) {
                try {
                    Process.Start(new ProcessStartInfo(Path.Combine(installDir, "待办工作台.exe")) { UseShellExecute = true, WorkingDirectory = installDir });
                } catch (Exception e) { SetupLog.Write("launch failed " + e.Message); }
            }
            Close();
        }

        /// <summary>显示某一页并填上示例内容，不安装任何东西；超过最后一页就显示最后一页。</summary>
        public void ShowPreview(int page) {
            if (page == 2) {
                status.Text = "正在解压运行组件…（约 30 秒，仅首次安装需要这么久）";
                bar.Style = ProgressBarStyle.Continuous; bar.Value = 60;
                stages.Items.Clear();
                stages.Items.AddRange(new object[] { "✓ 检查安装位置", "· 复制程序文件" });
                ShowPage(2);
            } else if (page >= 3) {
                ShowResult(true, "自检通过：本地服务能正常启动。", true);
                installed = false; // 预览：「完成」不打开任何东西
            } else ShowPage(1);
        }

        /// <summary>当前页的布局检查：出界、互相重叠、单行文字放不下的控件各报一行。</summary>
        public string VerifyLayout() {
            // Checks whichever page ShowPage last placed in Controls.
            Control page = Controls[0];
            var sb = new StringBuilder();
            int bad = 0;
            var all = new List<Control>();
            foreach (Control c in page.Controls) all.Add(c);
            for (int a = 0; a < all.Count; a++) {
                Control c = all[a];
                // Out of bounds means not fully inside the form's client rectangle.
                if (!ClientRectangle.Contains(c.Bounds)) { sb.AppendLine("出界: " + Describe(c)); bad++; }
                // Each pair is compared once, because b starts after a, so an overlap is reported
                // a single time.
                for (int b = a + 1; b < all.Count; b++)
                    if (c.Bounds.IntersectsWith(all[b].Bounds)) { sb.AppendLine("重叠: " + Describe(c) + " / " + Describe(all[b])); bad++; }
                // Text fit is checked for every button-like control and for labels that are
                // single-line both in text and in height, i.e. shorter than two font lines.
                if (c is ButtonBase || (c is Label && c.Text.IndexOf('\n') < 0 && c.Height < 2 * c.Font.Height)) {
                    Size need = TextRenderer.MeasureText(c.Text, c.Font);
                    // Reserves width for control chrome: 8 pixels for push buttons, 22 for other
                    // ButtonBase controls such as check and radio boxes, none for labels; e.g. a
                    // 300-wide checkbox leaves 278 for its text.
                    int room = c.Width - (c is Button ? 8 : c is ButtonBase ? 22 : 0);
                    if (need.Width > room || need.Height > c.Height) { sb.AppendLine("放不下: " + Describe(c) + " 需要 " + need.Width + "x" + need.Height); bad++; }
                }
            }
            // The count in the summary is the number of problems found, not the number of
            // controls.
            sb.Append(bad == 0 ? "VERIFY OK" : "VERIFY FAILED (" + bad + ")");
            return sb.ToString();
        }

        private static string Describe(Control c) {
            return c.GetType().Name + "「" + c.Text + "」 " + c.Bounds.X + "," + c.Bounds.Y + " " + c.Bounds.Width + "x" + c.Bounds.Height;
        }

        /// <summary>每一页的控件和位置，加上该页的布局检查，写到标准输出和安装日志。</summary>
        public void LayoutReport() {
            var sb = new StringBuilder();
            for (int n = 1; n <= pages.Length; n++) {
                // Fills each page with preview content before listing and checking it, so the form
                // ends on the last page.
                ShowPreview(n);
                sb.AppendLine("== 第 " + n + " 页 ==");
                foreach (Control c in Controls[0].Controls) sb.AppendLine("  " + Describe(c));
                sb.AppendLine(VerifyLayout());
            }
            Console.Write(sb.ToString());
            SetupLog.Write("layout:\r\n" + sb);
        }
    }
}
