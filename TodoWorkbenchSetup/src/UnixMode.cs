using System;
using System.Runtime.InteropServices;

// Windows 上任何文件都能直接运行；Mono 的 ZipArchive 解压出来的文件却没有 Unix 执行位。
// 安装器和启动器解压出 node.exe 后都调用这里，在 Unix 上把它标成可执行（Windows 上什么也不做）。
namespace TodoWorkbenchSetup {
    internal static class UnixMode {
        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, int mode);

        public static void MarkExecutable(string file) {
            if (Environment.OSVersion.Platform != PlatformID.Unix) return;
            try { chmod(file, 493); } catch { } // 0755
        }
    }
}
