/*
 * Shared test helpers. They locate build outputs relative to the test assembly, create and track
 * temp folders, and copy a launcher with node.exe, the server script and the page into a folder.
 * They run executables under mono with HOME redirected. Run captures stdout and fails the test if
 * the process outlives two minutes. WaitFor and AnswerDialogs pump the WinForms message loop, so
 * forms created by a test keep working while it waits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// 测试共用 7861–7871 端口，一个一个跑
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Harness {
 public static readonly string TestDir = AppDomain.CurrentDomain.BaseDirectory;
 /// <summary>
 /// Assumes the test output sits four folders below the repository root.
 /// </summary>
 public static readonly string Root = Path.GetFullPath(Path.Combine(TestDir, "..", "..", "..", ".."));
 static readonly string Config = new DirectoryInfo(TestDir).Parent.Name;
 public static readonly string LauncherOut = Path.Combine(Root, "TodoWorkbench", "bin", Config, "net48");
 public static readonly string SetupExe = Path.Combine(Root, "TodoWorkbenchSetup", "bin", Config, "net48", "TodoWorkbenchSetup.exe");

 public static string NewDir() {
  string d = Path.Combine(Path.GetTempPath(), "twtest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
  Directory.CreateDirectory(d);
  // Registered so CleanUp deletes it when the test ends.
  made.Add(d);
  return d;
 }

 // 每个测试结束时删掉它建的临时目录（里面有 node.exe 的副本，不小）
 static readonly List<string> made = new List<string>();
 public static void CleanUp() {
  foreach (string d in made) try { Directory.Delete(d, true); } catch { }
  made.Clear();
 }

 // 原地版的样子：启动器旁边放着 node.exe、src/server.mjs、public/index.html
 public static string LayOut(string dir, string exeName) {
  Directory.CreateDirectory(Path.Combine(dir, "src"));
  Directory.CreateDirectory(Path.Combine(dir, "public"));
  foreach (string f in new[] { "node.exe", Path.Combine("src", "server.mjs"), Path.Combine("public", "index.html") })
   File.Copy(Path.Combine(LauncherOut, f), Path.Combine(dir, f));
  File.Copy(Path.Combine(LauncherOut, "Launcher.exe"), Path.Combine(dir, exeName));
  return Path.Combine(dir, exeName);
 }

 // 用 mono 跑程序；HOME 指到临时目录，本地数据、桌面和 Mono 的注册表都落在那里
 public static Process Start(string exe, string args, string home, bool stubs, bool readOutput = false) {
  var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = readOutput };
  psi.EnvironmentVariables["HOME"] = home;
  psi.EnvironmentVariables["WB_EXPLORER_LOG"] = Path.Combine(home, "explorer.log");
  // With stubs, stubs/bin is searched first, so its programs shadow same-named ones on PATH.
  if (stubs) psi.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
  return Process.Start(psi);
 }

 public static int Run(string exe, string args, string home, out string output) {
  using (Process p = Start(exe, args, home, false, true)) {
   // Stdout is read to the end before waiting, so a full pipe cannot stall the child.
   output = p.StandardOutput.ReadToEnd();
   Assert.True(p.WaitForExit(120000), exe + " " + args + " did not exit");
   return p.ExitCode;
  }
 }

 public static int Run(string exe, string args, string home) { string o; return Run(exe, args, home, out o); }

 public static bool WaitFor(Func<bool> done, int ms) {
  var sw = Stopwatch.StartNew();
  // Polls about every 100 ms and pumps messages between checks; e.g. ms=30000 allows roughly 300
  // checks before returning false.
  while (!done()) { if (sw.ElapsedMilliseconds > ms) return false; Application.DoEvents(); Thread.Sleep(100); }
  return true;
 }

 public static void KillServer(string dataDir) {
  // Best effort: a missing pid file, bad number or already-exited process is ignored.
  try { Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(dataDir, "server.pid")).Trim())).Kill(); } catch { }
 }

 // 动作里弹出的模态对话框（MessageBox）逐个关掉，返回弹了几个
 public static int AnswerDialogs(Action act) {
  int n = 0;
  var t = new System.Windows.Forms.Timer { Interval = 100 };
  // Each tick closes every open form whose Modal is true and counts it; ticks only arrive while
  // act pumps messages, as a modal loop does.
  t.Tick += delegate { foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) { n++; f.Close(); } };
  t.Start();
  try { act(); } finally { t.Dispose(); }
  return n;
 }

 public static T Find<T>(Control parent, string text) where T : Control {
  // Throws when no direct child of that type has exactly this text.
  return parent.Controls.OfType<T>().First(c => c.Text == text);
 }
}
