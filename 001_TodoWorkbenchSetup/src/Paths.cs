using System;
using System.IO;

namespace TodoWorkbenchSetup {
    /// <summary>
    /// Well-known folders for installs and user data, resolved for the current account.
    /// </summary>
    internal static class Paths {
        public static string DataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TodoWorkbench", "data"); }
        }

        // 当前进程是否带着管理员身份
        public static bool IsElevated {
            get {
                try {
                    var id = System.Security.Principal.WindowsIdentity.GetCurrent();
                    var p = new System.Security.Principal.WindowsPrincipal(id);
                    // On any failure to query the token the process is treated as not elevated.
                    return p.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                } catch { return false; }
            }
        }

        public static string DefaultDir(bool machine) {
            if (machine) return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TodoWorkbench");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TodoWorkbench");
        }
    }
}
