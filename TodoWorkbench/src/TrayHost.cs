/*
 * Runs the launcher as a tray application. The constructor shows a status window, starts a stall
 * timer and starts a background thread that brings up the local server and opens the browser. The
 * worker posts every UI change back through the captured synchronization context. It ends in
 * Opened, which closes the status window and shows the tray icon, or in Failed, which reports the
 * error and exits. If the timer fires first, the status window can open a panel describing the
 * current state, and only one such panel exists at a time.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace TodoWorkbench {
 /// <summary>托盘常驻：先显示启动窗，后台起本地服务、开浏览器；开好后只留通知区图标。</summary>
 sealed class TrayHost : ApplicationContext {
  readonly string exeDir;
  readonly StatusForm status = new StatusForm();
  readonly NotifyIcon tray = new NotifyIcon();
  // 这么久还没有结果，启动窗上就出现「没反应？点这里」
  readonly System.Windows.Forms.Timer stuckTimer = new System.Windows.Forms.Timer { Interval = 8000 };
  /// <summary>
  /// Read on the constructing thread after the status window exists; Work posts every UI update
  /// through it, so it must be set before the worker thread starts.
  /// </summary>
  readonly SynchronizationContext ui;
  ErrorPanel panel;

  public TrayHost(string exeDir) {
   this.exeDir = exeDir;
   // Falls back to the generic application icon when extraction throws or yields no icon.
   try { tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
   if (tray.Icon == null) tray.Icon = SystemIcons.Application;
   tray.Text = AppInfo.Name;
   var menu = new ContextMenuStrip();
   menu.Items.Add("打开待办工作台", null, delegate { Program.OpenBrowser(Program.ServerUrl); });
   menu.Items.Add("停止服务并退出", null, delegate { Program.StopServer(); ExitThread(); });
   tray.ContextMenuStrip = menu;
   tray.DoubleClick += delegate { Program.OpenBrowser(Program.ServerUrl); };

   stuckTimer.Tick += delegate { stuckTimer.Stop(); status.SetStuck(true); };
   status.OnStuck += delegate {
    ShowPanel("启动比平时慢", "本地服务或浏览器迟迟没有回应，下面是目前知道的情况。" + (Program.ServerUrl == "" ? "本地服务还没有就绪。" : ""));
   };
   status.Show();
   ui = SynchronizationContext.Current;
   stuckTimer.Start();
   new Thread(Work) { IsBackground = true }.Start();
  }

  void Work() {
   try {
    Post(delegate { status.SetStatus("正在启动本地服务…"); });
    string url = Program.StartServer(exeDir);
    Post(delegate { status.SetStatus("本地服务已就绪，正在打开浏览器…"); });
    bool opened = Program.OpenBrowser(url);
    Post(delegate { Opened(opened, url); });
   } catch (Exception ex) {
    Program.Log("FATAL " + ex);
    Post(delegate { Failed(ex); });
   }
  }

  void Post(Action a) { ui.Post(delegate { a(); }, null); }

  void Opened(bool ok, string url) {
   stuckTimer.Stop();
   status.Close();
   tray.Visible = true;
   // On success nothing more is shown; only the tray icon remains.
   if (ok) return;
   Program.Log("browser not opened " + url);
   ShowPanel("浏览器没有打开", "试过了所有打开浏览器的办法，都没有成功。可以复制下面的地址，粘到浏览器里打开。");
  }

  void Failed(Exception ex) {
   stuckTimer.Stop();
   status.Close();
   MessageBox.Show("启动出错：" + ex.Message + "\n\n日志：" + (Program.LogFile ?? "(写不进去)"), AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
   tray.Visible = false;
   // Ends the whole process with code 1 instead of leaving the message loop normally.
   Environment.Exit(1);
  }

  // 面板关掉后托盘图标还在
  void ShowPanel(string headline, string why) {
   // A second request, such as the stall prompt and then a browser failure, only brings the
   // existing panel to the front.
   if (panel != null) { panel.Activate(); return; }
   panel = new ErrorPanel(headline, why, Program.ServerUrl, Program.DataDir);
   panel.FormClosed += delegate { panel = null; };
   panel.Show();
  }

  protected override void Dispose(bool disposing) {
   if (disposing) { stuckTimer.Dispose(); tray.Dispose(); status.Dispose(); }
   base.Dispose(disposing);
  }
 }
}
