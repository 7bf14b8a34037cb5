/*
 * Removes an installation in a fixed order: stop the server, delete the shortcuts, drop the
 * uninstall entry from the current-user and 64-bit local-machine hives, then delete folders. Every
 * step runs even if an earlier one failed, and results are combined with &=, so Purge is true only
 * when all steps succeeded. When data is kept, its full path is passed to DeleteTree as the one
 * directory to leave in place.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TodoWorkbench {
 /// <summary>卸载：停服务，删卸载项和安装目录；待办数据只在勾选时删。</summary>
 static class Uninstaller {
  // 与安装器 InstallRunner.WriteUninstallEntry 写的位置一致
  const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppInfo.AppId;

  public static bool Purge(string exeDir, string dataDir, bool dropData) {
   Program.StopServer();
   bool ok = TodoWorkbenchSetup.Shortcuts.Remove();
   ok &= DropKey(RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default));
   ok &= DropKey(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64));
   if (dropData) ok &= DeleteTree(dataDir, null);
   ok &= DeleteTree(exeDir, dropData ? null : Path.GetFullPath(dataDir));
   Program.Log("uninstall " + (ok ? "ok" : "incomplete") + " exeDir=" + exeDir + " dropData=" + dropData);
   return ok;
  }

  static bool DropKey(RegistryKey root) {
   // Passing false to DeleteSubKeyTree means a missing key does not throw, so an already-removed
   // entry counts as success.
   try { using (root) root.DeleteSubKeyTree(UninstallKey, false); return true; }
   catch (Exception ex) { Program.Log("uninstall key " + root.Name + " : " + ex.Message); return false; }
  }

  // 删掉 dir 里除 keep（留下的数据目录）以外的一切；正在运行的 exe 交给 cmd 在退出后删
  static bool DeleteTree(string dir, string keep) {
   if (!Directory.Exists(dir)) return true;
   dir = Path.GetFullPath(dir);
   bool ok = true;
   foreach (string d in Directory.GetDirectories(dir))
    if (!string.Equals(d, keep, StringComparison.OrdinalIgnoreCase)) ok &= DeleteTree(d, keep);
   foreach (string f in Directory.GetFiles(dir)) {
    try { File.Delete(f); }
    catch (Exception ex) {
     // Only the running program's own file is handed to DeleteAfterExit; any other file that
     // cannot be deleted counts as a failure.
     if (string.Equals(f, Path.GetFullPath(Application.ExecutablePath), StringComparison.OrdinalIgnoreCase)) ok &= DeleteAfterExit(f);
     else { Program.Log("delete fail " + f + " : " + ex.Message); ok = false; }
    }
   }
   // Keeps dir itself when the kept data folder lies beneath it, e.g. dir C:\App with keep
   // C:\App\Data returns here.
   if (keep != null && keep.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return ok;
   try { if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir); }
   catch (Exception ex) { Program.Log("delete fail " + dir + " : " + ex.Message); ok = false; }
   return ok;
  }

  static bool DeleteAfterExit(string exe) {
   try {
    // The two-second pause gives this process time to exit before cmd deletes the exe and then its
    // folder.
    string cmd = "/c timeout /t 2 /nobreak >nul & del /f /q \"" + exe + "\" & rmdir \"" + Path.GetDirectoryName(exe) + "\"";
    Process.Start(new ProcessStartInfo("cmd.exe", cmd) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
    return true;
   } catch (Exception ex) { Program.Log("delete after exit fail " + exe + " : " + ex.Message); return false; }
  }
 }
}
