/*
 * Shared path and privilege helpers for the installer: default install and data locations, an
 * administrator check, and trailing-backslash normalisation.
 */
using System;
using System.IO;

namespace TodoWorkbenchSetup {
    internal static class Paths {
        public static string DataDir
        {
            // The default data folder lives under the current account's local application data and
            // is used when --data is not given.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TodoWorkbench", "data"); }
        }

        // 当前进程是否带着管理员身份
        public static bool IsElevated {
            // Any failure while querying the current identity counts as not elevated.
            get {
                try {
                    var id = System.Security.Principal.WindowsIdentity.GetCurrent();
                    var p = new System.Security.Principal.WindowsPrincipal(id);
                    return p.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                } catch { return false; }
            }
        }

        // 去掉末尾的反斜杠；盘符根目录（C:\）保留，单写 "C:" 是相对路径
        public static string TrimTrailingBackslash(string dir) {
            dir = dir.TrimEnd('\\');
            return dir.Length == 2 && dir[1] == ':' ? dir + "\\" : dir;
        }

        public static string DefaultDir(bool machine) {
            if (machine) return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TodoWorkbench");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TodoWorkbench");
        }
    }
}
