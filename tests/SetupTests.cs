extern alias setup;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using setup::TodoWorkbenchSetup;
using Xunit;
using static Harness;

public class SetupTests : IDisposable {
 public void Dispose() { CleanUp(); }

 // .lnk 里 LinkInfo 的 Unicode 本地路径
 static string LinkTarget(byte[] lnk) {
  // The text starts at a 32-bit offset stored 0x1C bytes past position 0x4C, measured from 0x4C.
  // It ends at the first aligned pair of zero bytes, stepping two bytes at a time because UTF-16
  // characters are two bytes wide.
  int info = 0x4C, at = info + BitConverter.ToInt32(lnk, info + 0x1C), end = at;
  while (lnk[end] != 0 || lnk[end + 1] != 0) end += 2;
  return Encoding.Unicode.GetString(lnk, at, end - at);
 }

 /// <summary>
 /// Mono keeps the registry as lower-cased directories under ~/.mono/registry, so a key can be
 /// checked as a folder inside the test home.
 /// </summary>
 static string MonoUninstallKey(string home) {
  return Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "todoworkbench");
 }

 static string Install(string home) {
  // The desktop folder must exist before setup runs, or there is nowhere to create the shortcut.
  Directory.CreateDirectory(Path.Combine(home, "Desktop"));
  string dir = Path.Combine(home, "tw");
  // Paths are quoted so the arguments still parse if the home path contains spaces.
  Assert.Equal(0, Run(SetupExe, "--elevated --dir=\"" + dir + "\" --data=\"" + Path.Combine(home, "data") + "\"", home));
  return dir;
 }

 [Fact]
 public void SilentInstall_LaysOutAppConfigShortcutAndPassesSelftest() {
  string home = NewDir(), dir = Install(home);
  Assert.True(File.Exists(Path.Combine(dir, "app", "1.10.0", ".ready")));
  Assert.True(File.Exists(Path.Combine(dir, "待办工作台.exe")));
  string cfg = File.ReadAllText(Path.Combine(dir, "config.json"));
  Assert.Contains("\"dataDir\": \"" + Path.Combine(home, "data") + "\"", cfg);
  Assert.Contains("\"scope\": \"user\"", cfg);
  Assert.True(Directory.Exists(MonoUninstallKey(home)));
  Assert.Equal(Path.Combine(dir, "待办工作台.exe"), LinkTarget(File.ReadAllBytes(Path.Combine(home, "Desktop", "待办工作台.lnk"))));
  string log = File.ReadAllText(Path.Combine(Path.GetDirectoryName(SetupExe), "setup.log"));
  // setup.log sits beside the executable and is shared by every run, so only the text after this
  // install's last start line is checked.
  Assert.Contains("selftest exited=True code=0", log.Substring(log.LastIndexOf("work start dir=" + dir)));
 }

 [Fact]
 public void UninstallSilent_AfterInstall_RemovesShortcutsAndEntry() {
  string home = NewDir(), dir = Install(home);
  Assert.Equal(0, Run(Path.Combine(dir, "待办工作台.exe"), "--uninstall-silent", home));
  Assert.False(File.Exists(Path.Combine(home, "Desktop", "待办工作台.lnk")));
  Assert.False(Directory.Exists(MonoUninstallKey(home)));
  Assert.False(Directory.Exists(dir));
  // Uninstalling removes the install folder but must leave the user's data folder in place.
  Assert.True(Directory.Exists(Path.Combine(home, "data")));
 }

 [Fact]
 public void Wizard_RefusesEmptyFolder_InstallsAndReportsSelfCheck() {
  string home = NewDir(), dir = Path.Combine(home, "tw");
  // The in-process wizard writes the real current-user uninstall key, so the finally block deletes
  // it and passes false so no error is raised if it is missing.
  try {
   using (var wiz = new SetupWizard(new Ini { Dir = dir, DataDir = Path.Combine(home, "data"), Desktop = false })) {
    wiz.Show();
    Control page = wiz.Controls[0];
    TextBox dirBox = page.Controls.OfType<TextBox>().First(t => t.Text == dir);
    Button install = Find<Button>(page, "安装");
    // A folder that is only whitespace must be refused with one dialog, and the wizard must stay
    // on the options page.
    dirBox.Text = " ";
    Assert.Equal(1, AnswerDialogs(install.PerformClick));
    Assert.Same(page, wiz.Controls[0]);
    dirBox.Text = dir;
    install.PerformClick();
    Assert.NotNull(Find<ListBox>(wiz.Controls[0], ""));
    // The wait allows up to 90 seconds for the install and self-test to reach the finish page.
    Assert.True(WaitFor(() => wiz.Controls[0].Controls.OfType<Button>().Any(b => b.Text == "完成"), 90000), "page 3 never came");
    Assert.Contains(wiz.Controls[0].Controls.OfType<Label>(), l => l.Text == "安装完成");
    Assert.Contains(wiz.Controls[0].Controls.OfType<Label>(), l => l.Text == "自检通过：本地服务能正常启动。");
    Assert.True(File.Exists(Path.Combine(dir, "app", "1.10.0", ".ready")));
   }
  } finally { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\TodoWorkbench", false); }
 }

 [Fact]
 public void LayoutCheck_ReportsAllThreePagesOk() {
  string output;
  Assert.Equal(0, Run(SetupExe, "--layout-check", NewDir(), out output));
  Assert.Contains("== 第 3 页 ==", output);
  // One VERIFY OK line is expected for each of the three pages.
  Assert.Equal(3, output.Split('\n').Count(l => l.Trim() == "VERIFY OK"));
 }

 [Fact]
 public void Preview_ShowsEachPage_PastTheLastShowsTheLast() {
  using (var wiz = new SetupWizard(new Ini())) {
   wiz.Show();
   // ToArray runs Select in order. Preview 9 is past the last page, so it shows page 3 again.
   var titles = new[] { 1, 2, 3, 9 }.Select(n => { wiz.ShowPreview(n); return wiz.Controls[0].Controls[0].Text; });
   Assert.Equal(new[] { "安装选项", "正在安装", "安装完成", "安装完成" }, titles.ToArray());
  }
 }

 [Fact]
 public void Shot_WritesPngAndVerifiesLayout() {
  string home = NewDir(), png = Path.Combine(home, "page2.png"), output;
  Assert.Equal(0, Run(SetupExe, "--shot=\"" + png + "\" --preview=2", home, out output));
  Assert.Contains("VERIFY OK", output);
  Assert.True(new FileInfo(png).Length > 0);
 }

 [Fact]
 public void VerifyLayout_ReportsAControlLeavingItsPage() {
  using (var wiz = new SetupWizard(new Ini())) {
   wiz.ShowPreview(1);
   // A label at x 500, y 370 with size 100×24 extends past the page, so the report should list
   // exactly one failure.
   wiz.Controls[0].Controls.Add(new Label { Text = "多出来的", Bounds = new System.Drawing.Rectangle(500, 370, 100, 24) });
   string report = wiz.VerifyLayout();
   Assert.Contains("出界: Label「多出来的」", report);
   Assert.EndsWith("VERIFY FAILED (1)", report);
  }
 }

 [Fact]
 public void IniParse_LastFlagWins_BadPreviewIsNone() {
  // Later flags override earlier ones: --user clears --machine, the last --dir wins, and a
  // non-numeric preview is read as 0.
  Ini i = Ini.Parse(new[] { "--machine", "--user", "--preview=abc", "--dir=\"C:\\x\"", "--dir=D:\\y" });
  Assert.False(i.Machine);
  Assert.Equal(0, i.Preview);
  Assert.Equal("D:\\y", i.Dir);
 }
}
