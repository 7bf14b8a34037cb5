/*
 * Builds the window shown when startup fails: a headline, a reason, the local address and the data
 * folder, each with a copy or open action, plus buttons to reopen the browser, stop the server,
 * view logs and close. Every action is handed to static helpers on Program, and the panel only
 * chooses the message to show afterwards. AppInfo supplies the title and version, and
 * ErrorCodes.Current supplies the code printed in the diagnostics label and the log window.
 */
using System;
using System.Drawing;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;

namespace TodoWorkbench {
 static class AppInfo {
  public const string Name = "待办工作台";
  public const string AppId = "TodoWorkbench";
  public static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
  // 只在这里动端口
  public static readonly int[] Ports = {7861,7862,7863,7864,7865,7866,7867,7868,7869,7870,7871};
 }

 static class ErrorCodes {
  /// <summary>
  /// Mutable shared value. The diagnostics label copies it once at construction, but ShowLogs reads
  /// it again every time it opens.
  /// </summary>
  public static string Current = "WB-E05";
 }

 /// <summary>启动失败时弹出的「面板」：自己画的 WinForm，比 MessageBox 像样。</summary>
 sealed class ErrorPanel : Form {
  public ErrorPanel(string headline, string why, string url, string dataDir) {
   Text = AppInfo.Name;
   // If icon extraction fails, the form keeps its default icon instead of failing to open.
   try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
   StartPosition = FormStartPosition.CenterScreen;
   ClientSize = new Size(560, 452); MinimumSize = new Size(560, 452);
   MaximizeBox = false; MinimizeBox = false;
   BackColor = Color.White; Font = new Font("Microsoft YaHei UI", 9.75f);

   var h = new Label { Text = "⚠  " + headline, Font = new Font("Microsoft YaHei UI", 12.5f, FontStyle.Bold),
     ForeColor = Color.FromArgb(180,83,9), Bounds = new Rectangle(20,18,520,30) };
   Controls.Add(h);
   var w = new Label { Text = why + "\r\n\r\n工作台已经在后台运行，你的待办没有丢，数据就在下面这个文件夹里。",
     Bounds = new Rectangle(20,54,520,72), ForeColor = Color.FromArgb(55,65,81) };
   Controls.Add(w);

   // With box widths 374 and 300, AddRow puts the row buttons at x=474 and x=400, so both end
   // inside the 560-wide client area.
   AddRow("本地地址", url,        136,374, delegate { Copy(url); });
   AddRow("数据目录", dataDir,    174,300, delegate { Program.OpenFolder(dataDir); });

   var open = MakeButton("再次打开浏览器", 20,224,140, true);
   // The bool from OpenBrowser only decides which of the two messages appears; nothing is retried.
   open.Click += delegate { bool ok = Program.OpenBrowser(url);
     MessageBox.Show(this, ok ? "已把浏览器叫起来了。" : "还是没起来。点「复制地址」，粘到浏览器地址栏（Edge / Chrome 都行）里打开。", AppInfo.Name); };
   Controls.Add(open);
   var copy = MakeButton("复制地址", 168,224,96, false); copy.Click += delegate { Copy(url); }; Controls.Add(copy);
   var dir  = MakeButton("打开数据目录", 272,224,118, false); dir.Click += delegate { Program.OpenFolder(dataDir); }; Controls.Add(dir);
   var stop = MakeButton("停止服务", 398,224,96, false);
   stop.Click += delegate { var r = MessageBox.Show(this, "停止后界面会打不开，待办数据不会被删除。\r\n下次双击图标会重新启动。", "停止待办工作台？", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
     // StopServer runs only after OK; Cancel leaves everything unchanged.
     if (r == DialogResult.OK) { Program.StopServer(); MessageBox.Show(this, "已停止本地服务。", AppInfo.Name); } };
   Controls.Add(stop);

   var logBtn = MakeButton("查看日志", 20,268,96, false);
   logBtn.Click += delegate { ShowLogs(); }; Controls.Add(logBtn);
   var det = new Label { Text = "▸ 诊断信息（错误码 " + ErrorCodes.Current + "，复制给维护的人）",
     ForeColor = Color.FromArgb(107,114,128), Bounds = new Rectangle(124,272,400,20), Cursor = Cursors.Hand };
   det.Click += delegate { ShowLogs(); }; Controls.Add(det);
   // The log tail is a snapshot taken when the panel is built and is never refreshed. The log
   // window asks for 40 instead of 14.
   var tail = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
     Font = new Font("Consolas", 8.5f), Bounds = new Rectangle(20,300,520,96),
     Text = Program.LogTail(14) };
   Controls.Add(tail);
   var close = MakeButton("关闭", 464,408,76, false); close.Click += delegate { Close(); }; Controls.Add(close);
  }

  void AddRow(string label, string value, int top, int boxWidth, Action action) {
   var l = new Label { Text = label, ForeColor = Color.FromArgb(107,114,128), Bounds = new Rectangle(20,top,70,22) };
   Controls.Add(l);
   var box = new TextBox { ReadOnly = true, BorderStyle = BorderStyle.FixedSingle, Text = value,
     Bounds = new Rectangle(92,top-2,boxWidth,24), BackColor = Color.FromArgb(249,250,251) };
   Controls.Add(box);
   // The caption comes from comparing the label text, so renaming the address label turns its
   // button into "打开" even though it still copies.
   var b = MakeButton(label == "本地地址" ? "复制" : "打开", 92+boxWidth+8, top-2, 56, false);
   b.Click += delegate { action(); };
   Controls.Add(b);
  }

  internal static Button MakeButton(string text, int x, int y, int w, bool primary) {
   var b = new Button();
   b.Text = text; b.Bounds = new Rectangle(x,y,w,30); b.FlatStyle = FlatStyle.Flat;
   if (primary) { b.BackColor = Color.FromArgb(37,99,235); b.ForeColor = Color.White; b.FlatAppearance.BorderSize = 0; }
   else { b.BackColor = Color.White; b.ForeColor = Color.FromArgb(31,41,55); b.FlatAppearance.BorderColor = Color.FromArgb(209,213,219); }
   // Without this, visual styles can override BackColor and the primary blue would not appear.
   b.UseVisualStyleBackColor = false;
   return b;
  }

  void Copy(string url) { Program.CopyText(url); MessageBox.Show(this, "已复制 " + url + "\r\n粘到浏览器地址栏回车即可。", AppInfo.Name); }

  void ShowLogs() {
   string log = Program.LogTail(40);
   var w = new Form(); w.Text = "诊断信息 · " + AppInfo.Name; w.StartPosition = FormStartPosition.CenterParent; w.ClientSize = new Size(720,460);
   var t = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
     Font = new Font("Consolas", 9f), Dock = DockStyle.Fill, Text = "错误码：" + ErrorCodes.Current + "\r\n\r\n" + log };
   w.Controls.Add(t);
   // Copies the whole box, including the error-code header line.
   var cp = new Button { Text = "复制", Dock = DockStyle.Bottom, Height = 32 }; cp.Click += delegate { Program.CopyText(t.Text); };
   w.Controls.Add(cp);
   // Passing this as owner centers the window on the panel, and using disposes it once the modal
   // dialog closes.
   using (w) w.ShowDialog(this);
  }
 }
}
