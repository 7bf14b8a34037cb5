using System;
using System.IO;
using System.Text;

// 安装器自己的诊断日志
// 动机：静默安装若只退出代码 1 不会带出任何原因。
// 优先用安装程序所在目录，不行再退到系统临时目录，最后退到本地应用数据目录。
namespace TodoWorkbenchSetup {
    internal static class SetupLog {
        /// <summary>
        /// The lock serialises appends so lines from different threads do not interleave.
        /// </summary>
        static readonly object Gate = new object();
        static string path;

        public static string Path { get { return path; } }

        public static void Init() {
            // The first folder where an empty append succeeds is used. If none work, path stays
            // null and every later Write call does nothing.
            foreach (string dir in Candidates()) {
                try {
                    Directory.CreateDirectory(dir);
                    string p = System.IO.Path.Combine(dir, "setup.log");
                    File.AppendAllText(p, "", new UTF8Encoding(false));
                    path = p;
                    break;
                } catch { }
            }
            // The banner goes through Write, so it is dropped when no folder worked.
            Write("==== setup start " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " log=" + (path ?? "(none)") + " ====");
        }

        static string[] Candidates() {
            // A lookup that throws leaves its candidate empty. The array order is the order in
            // which Init tries the folders.
            string exeDir = "";
            try { exeDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location); } catch { }
            string temp = "";
            try { temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TodoWorkbench"); } catch { }
            string local = "";
            try { local = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "TodoWorkbench"); } catch { }
            return new[] { exeDir, temp, local };
        }

        public static void Write(string line) {
            // Before Init, or when no folder was writable, logging does nothing.
            if (path == null) return;
            try {
                // Each call opens and closes the file, so every line is on disk even if the
                // process exits right after. A failed write is ignored so logging cannot break
                // setup.
                lock (Gate) File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss") + "  " + line + "\r\n", new UTF8Encoding(false));
            } catch { }
        }
    }
}
