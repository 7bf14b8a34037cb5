/*
 * Tests for the launcher. Some run the built launcher under mono in a throwaway HOME and watch
 * files it writes: the explorer log, launcher.log, server.pid and .ready. Others build its forms
 * or call its static methods in-process. Dispose removes each test's temp folders through CleanUp.
 * Coverage includes staying in the tray, the no-browser fallback, the error panel layout, the
 * self-test, both uninstall paths, first-run unpacking, config parsing and picking the installed
 * version.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using TodoWorkbench;
using Xunit;
using static Harness;

public class LauncherTests : IDisposable {
 public void Dispose() { CleanUp(); }

 /// <summary>
 /// Finds a static method of Program by name, public or not, and invokes it without an instance.
 /// </summary>
 static object Call(string name, params object[] args) {
  return typeof(Program).GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, args);
 }

 [Fact]
 public void Start_ServesOpensBrowserAndStaysInTray() {
  string home = NewDir(), exe = LayOut(Path.Combine(home, "app"), "Launcher.exe"), explorer = Path.Combine(home, "explorer.log");
  using (var p = Start(exe, "", home, true)) {
   try {
    // The explorer.exe from the stubs folder is expected to write the URL it was handed into
    // explorer.log.
    Assert.True(WaitFor(() => File.Exists(explorer), 30000), "explorer.exe stand-in was never asked to open the page");
    string url = File.ReadAllText(explorer).Trim();
    Assert.Matches("^http://127.0.0.1:78(6[1-9]|7[01])/$", url);
    Assert.Contains("todo-workbench", new WebClient().DownloadString(url + "api/health"));
    // Still running after 1.5 s means the launcher stayed in the tray instead of exiting.
    Assert.False(p.WaitForExit(1500), "launcher left the tray");
   } finally { p.Kill(); KillServer(Path.Combine(home, "app", "工作台数据")); }
  }
 }

 [Fact]
 public void Start_WithoutBrowser_KeepsRunningWithThePanel() {
  string home = NewDir(), exe = LayOut(Path.Combine(home, "app"), "Launcher.exe");
  string log = Path.Combine(home, ".local", "share", "TodoWorkbench", "logs", "launcher.log");
  // Without stubs no browser can be opened, so the launcher should log the failure and keep
  // running.
  using (var p = Start(exe, "", home, false)) {
   try {
    Assert.True(WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("browser not opened"), 30000));
    Assert.False(p.WaitForExit(1500));
   } finally { p.Kill(); KillServer(Path.Combine(home, "app", "工作台数据")); }
  }
 }

 [Fact]
 public void ErrorPanel_ShowsTheWholeAddress() {
  const string url = "http://127.0.0.1:7861/";
  using (var panel = new ErrorPanel("浏览器没有打开", "原因", url, NewDir())) {
   TextBox box = panel.Controls.OfType<TextBox>().First(t => t.Text == url);
   Button copy = Find<Button>(panel, "复制");
   // The full address must fit inside the box, with the copy button to its right and within the
   // panel.
   Assert.True(TextRenderer.MeasureText(url, box.Font).Width < box.Width);
   Assert.True(box.Right < copy.Left && copy.Right <= panel.ClientSize.Width);
  }
 }

 [Fact]
 public void Selftest_StartsAndStopsServer_FailsWithoutNode() {
  string home = NewDir(), dir = Path.Combine(home, "app"), exe = LayOut(dir, "Launcher.exe");
  Assert.Equal(0, Run(exe, "--selftest", home));
  int pid = int.Parse(File.ReadAllText(Path.Combine(dir, "工作台数据", "server.pid")));
  // GetProcessById throws ArgumentException when no process has that pid, showing the self-test
  // stopped the server.
  Assert.Throws<ArgumentException>(() => System.Diagnostics.Process.GetProcessById(pid));
  File.Delete(Path.Combine(dir, "node.exe"));
  // Without node.exe the self-test must exit with 1.
  Assert.Equal(1, Run(exe, "--selftest", home));
 }

 [Fact]
 public void UninstallForm_RemovesProgram_DataOnlyWhenChecked() {
  const string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TodoWorkbench";
  // Runs once keeping data and once dropping it, each in a fresh folder.
  foreach (bool drop in new[] { false, true }) {
   string exeDir = NewDir(), data = Path.Combine(exeDir, "工作台数据");
   Directory.CreateDirectory(Path.Combine(exeDir, "app", "1.10.0"));
   Directory.CreateDirectory(data);
   File.WriteAllText(Path.Combine(exeDir, "待办工作台.exe"), "");
   File.WriteAllText(Path.Combine(data, "workbench.db"), "todo");
   // Creates the current-user uninstall key so the test can check that uninstalling removes it.
   Registry.CurrentUser.CreateSubKey(key).Dispose();
   using (var form = new UninstallForm(exeDir, data)) {
    form.Show();
    CheckBox box = Find<CheckBox>(form, "同时删除待办数据");
    Assert.False(box.Checked);
    box.Checked = drop;
    // Exactly one modal dialog, the result message, must appear; closing it lets PerformClick
    // return.
    Assert.Equal(1, AnswerDialogs(Find<Button>(form, "卸载").PerformClick));
   }
   Assert.Null(Registry.CurrentUser.OpenSubKey(key));
   Assert.False(Directory.Exists(Path.Combine(exeDir, "app")) || File.Exists(Path.Combine(exeDir, "待办工作台.exe")));
   // The database survives only when the box was left unchecked.
   Assert.Equal(!drop, File.Exists(Path.Combine(data, "workbench.db")));
  }
 }

 [Fact]
 public void UninstallSilent_DeletesInstallFolder_DataOnlyWithDropData() {
  foreach (bool drop in new[] { false, true }) {
   string home = NewDir(), dir = Path.Combine(home, "TodoWorkbench"), data = Path.Combine(home, "data");
   string exe = LayOut(Path.Combine(dir, "app", "1.10.0"), "Launcher.exe");
   // Leaves the launcher as the folder's main exe with its runtime under app/1.10.0.
   File.Move(exe, exe = Path.Combine(dir, "待办工作台.exe"));
   // Backslashes are doubled so the path is valid inside the JSON string.
   File.WriteAllText(Path.Combine(dir, "config.json"), "{ \"dataDir\": \"" + data.Replace("\\", "\\\\") + "\" }");
   Directory.CreateDirectory(data);
   Assert.Equal(0, Run(exe, "--uninstall-silent" + (drop ? " --drop-data" : ""), home));
   // The whole install folder must be gone; the separate data folder survives unless --drop-data
   // is given.
   Assert.False(Directory.Exists(dir));
   Assert.Equal(!drop, Directory.Exists(data));
  }
 }

 [Fact]
 public void SingleFileLauncher_UnpacksPayloadOnFirstStart() {
  string home = NewDir(), exe = Path.Combine(home, "Launcher.exe");
  File.Copy(Path.Combine(TestDir, "single", "Launcher.exe"), exe);
  Assert.Equal(0, Run(exe, "--selftest", home));
  string app = Path.Combine(home, ".local", "share", "TodoWorkbench", "app-1.10.0");
  // .ready holds the version and node.exe's byte length, separated by a bar.
  Assert.Equal("1.10.0|" + new FileInfo(Path.Combine(app, "node.exe")).Length, File.ReadAllText(Path.Combine(app, ".ready")));
  Assert.Contains("app=" + app, File.ReadAllText(Path.Combine(home, "工作台数据", "server.log")));
  // 解压中途断了（三个文件都在，.ready 还没写）：下次启动删掉重解压
  File.Delete(Path.Combine(app, ".ready"));
  Assert.Equal(0, Run(exe, "--selftest", home));
  Assert.True(File.Exists(Path.Combine(app, ".ready")));
 }

 [Fact]
 public void ReadConfigDataDir_UnescapesAndRejectsEmpty() {
  string dir = NewDir(), cfg = Path.Combine(dir, "config.json");
  Assert.Null(Program.ReadConfigDataDir(dir));
  // The JSON holds escaped backslashes and quotes; the expected value has both unescaped.
  File.WriteAllText(cfg, "{ \"dataDir\": \"C:\\\\Users\\\\陈\\\\\\\"数据\\\"\", \"scope\": \"user\" }");
  Assert.Equal("C:\\Users\\陈\\\"数据\"", Program.ReadConfigDataDir(dir));
  File.WriteAllText(cfg, "{ \"dataDir\": \"\" }");
  Assert.Null(Program.ReadConfigDataDir(dir));
 }

 [Fact]
 public void FindInstalledAppDir_PicksNewestCompleteVersion() {
  string exeDir = NewDir();
  // beta has no version number and lacks public/index.html.
  foreach (string v in new[] { "1.9.0", "1.10.0", "1.11.0", "beta" }) {
   string d = Path.Combine(exeDir, "app", v);
   Directory.CreateDirectory(Path.Combine(d, "src"));
   Directory.CreateDirectory(Path.Combine(d, "public"));
   File.WriteAllText(Path.Combine(d, "node.exe"), "node");
   File.WriteAllText(Path.Combine(d, "src", "server.mjs"), "");
   if (v != "beta") File.WriteAllText(Path.Combine(d, "public", "index.html"), "");
  }
  // 1.11.0 的 .ready 记的 node.exe 大小对不上：没装完整
  File.WriteAllText(Path.Combine(exeDir, "app", "1.11.0", ".ready"), "1.11.0|999");
  File.WriteAllText(Path.Combine(exeDir, "app", "1.10.0", ".ready"), "1.10.0|4");
  // 1.11.0's .ready records 999 bytes but its node.exe has 4, so the complete 1.10.0 is chosen.
  Assert.Equal(Path.Combine(exeDir, "app", "1.10.0"), Call("FindInstalledAppDir", exeDir));
  File.WriteAllText(Path.Combine(exeDir, "app", "1.11.0", ".ready"), "1.11.0");
  // A .ready with only a version is accepted, so 1.11.0 now wins; it must rank above 1.10.0 and
  // 1.9.0 numerically, not as text.
  Assert.Equal(Path.Combine(exeDir, "app", "1.11.0"), Call("FindInstalledAppDir", exeDir));
 }
}
