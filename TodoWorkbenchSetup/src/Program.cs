/*
 * Entry point of the installer: it parses the arguments, opens the setup log, then runs exactly
 * one mode. --elevated runs InstallRunner with no wizard and exits with its Result.
 * --layout-check, --shot and --preview exercise the wizard's pages for layout reports and
 * screenshots. Otherwise the interactive SetupWizard is shown. Modes are tested in that order and
 * each earlier one ends the process with Environment.Exit. Any exception that escapes becomes an
 * error message box and exit code 1.
 */
using System;
using System.Drawing;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

[assembly: AssemblyTitle("待办工作台 安装向导")]
[assembly: AssemblyDescription("安装「待办工作台」1.10.0")]
[assembly: AssemblyCompany("陈春天的哥哥")]
[assembly: AssemblyProduct("待办工作台")]
[assembly: AssemblyVersion("1.1.0.0")]
[assembly: AssemblyFileVersion("1.1.0.0")]

// 待办工作台 1.10.0 —— 安装向导
//
// 默认装在用户自己账户目录下（不要求管理员）；
// 把业务数据放到用户自己选的目录（默认在自己账户的本地数据里）。
//   --elevated      免交互安装（带着管理员权限重启自己时使用）
//   --machine       装在 %ProgramFiles%（需要管理员）；默认 %LOCALAPPDATA%\Programs
//   --user          装在本账户下
//   --dir=路径      指定安装目录
//   --data=路径     指定业务数据目录（默认 %LOCALAPPDATA%\TodoWorkbench\data）
//   --no-desktop    不创建桌面快捷方式
//   --launch        免交互安装装完立即打开
//   --layout-check  输出向导布局报告
//   --preview=页    预览向导的某一页
//   --shot=路径     把预览页截图保存为 PNG 并校验布局

namespace TodoWorkbenchSetup {
    internal static class Program {
        [STAThread]
        private static void Main(string[] args) {
            // Visual styles must be enabled before any form is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Ini i = Ini.Parse(args);
            // The log is opened after parsing so its first line can record the parsed options.
            SetupLog.Init();
            SetupLog.Write("args=[" + string.Join(" ", args) + "] elevated=" + i.Elevated + " machine=" + i.Machine
                + " dir=" + (i.Dir ?? "(default)") + " data=" + (i.DataDir ?? "(default)") + " desktop=" + i.Desktop + " launch=" + i.Launch);

            try {
                if (i.Elevated) {
                    // 带着参数重新拉起来后跑这里（非交互）
                    var runner = new InstallRunner(i, true);
                    runner.Start();
                    // Application.Run blocks until the runner form closes, and Result then becomes
                    // the process exit code.
                    Application.Run(runner);
                    SetupLog.Write("silent exit=" + runner.Result);
                    Environment.Exit(runner.Result);
                }

                if (i.LayoutCheck) {
                    var wiz = new SetupWizard(i);
                    wiz.LayoutReport();
                    Environment.Exit(0);
                }
                if (!string.IsNullOrEmpty(i.ShotPath)) {
                    using (var wiz = new SetupWizard(i)) {
                        // A missing or non-positive --preview shows page 1.
                        wiz.ShowPreview(i.Preview > 0 ? i.Preview : 1);
                        wiz.Show();
                        // Pumping messages twice with a short sleep in between lets the form
                        // finish painting before it is captured.
                        Application.DoEvents();
                        Thread.Sleep(400);
                        Application.DoEvents();
                        using (Bitmap bmp = new Bitmap(wiz.Width, wiz.Height)) {
                            wiz.DrawToBitmap(bmp, new Rectangle(0, 0, wiz.Width, wiz.Height));
                            bmp.Save(i.ShotPath, System.Drawing.Imaging.ImageFormat.Png);
                        }
                        string report = wiz.VerifyLayout();
                        Console.WriteLine(report);
                        SetupLog.Write("verify:\r\n" + report);
                        wiz.Close();
                        // The exit code is 0 when the report contains "VERIFY OK" and 3 otherwise,
                        // so a calling script can detect layout failures.
                        Environment.Exit(report.Contains("VERIFY OK") ? 0 : 3);
                    }
                    Environment.Exit(0);
                }
                if (i.Preview > 0) {
                    var wiz = new SetupWizard(i);
                    wiz.ShowPreview(i.Preview);
                    Application.Run(wiz);
                    Environment.Exit(0);
                }
                // The default path shows the interactive wizard and returns when its window
                // closes.
                Application.Run(new SetupWizard(i));
            } catch (Exception e) {
                SetupLog.Write("fatal " + e);
                MessageBox.Show("安装程序出错：" + e.Message, "待办工作台",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(1);
            }
        }
    }
}
