/*
 * Builds a fixed-size confirmation dialog for uninstalling. It lists what will be removed and
 * offers an unchecked-by-default option to delete the data folder too. On confirmation it passes
 * both paths and that choice to Uninstaller.Purge, reports the outcome with the log path, and
 * closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TodoWorkbench {
 /// <summary>--uninstall：说明要删什么，可选同时删除待办数据。</summary>
 sealed class UninstallForm : Form {
  public UninstallForm(string exeDir, string dataDir) {
   Text = "卸载 " + AppInfo.Name;
   StartPosition = FormStartPosition.CenterScreen;
   ClientSize = new Size(520, 240);
   FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
   BackColor = Color.White; Font = new Font("Microsoft YaHei UI", 9.75f);

   Controls.Add(new Label { Text = "将从这台电脑上删除「" + AppInfo.Name + "」：\r\n· 程序文件夹 " + exeDir + "\r\n· 开始菜单和桌面的快捷方式、卸载信息",
     Bounds = new Rectangle(20,18,480,70), ForeColor = Color.FromArgb(55,65,81) });
   var drop = new CheckBox { Text = "同时删除待办数据", Bounds = new Rectangle(20,100,480,24) };
   Controls.Add(drop);
   Controls.Add(new Label { Text = dataDir, Bounds = new Rectangle(38,126,462,44), ForeColor = Color.FromArgb(107,114,128) });

   var ok = ErrorPanel.MakeButton("卸载", 322,190,88, true);
   ok.Click += delegate {
    // Disabled before the purge starts; the dialog closes afterwards whatever the result.
    ok.Enabled = false;
    bool done = Uninstaller.Purge(exeDir, dataDir, drop.Checked);
    MessageBox.Show(this, done ? "已卸载。" : "卸载没有全部完成，有些文件没能删除。\r\n日志：" + (Program.LogFile ?? "(写不进去)"), AppInfo.Name);
    Close();
   };
   Controls.Add(ok);
   var cancel = ErrorPanel.MakeButton("取消", 418,190,88, false);
   cancel.Click += delegate { Close(); };
   Controls.Add(cancel);
  }
 }
}
