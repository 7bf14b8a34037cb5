/*
 * Creates and removes the program shortcut in the user's Programs and desktop folders. Write
 * stores the bytes from Build and returns false instead of throwing when the folder is missing or
 * the write fails. Remove tries both folders and reports false if any delete threw. Build
 * assembles the link in memory, computing the LinkInfo offsets from the encoded path lengths.
 */
using System;
using System.IO;
using System.Text;

// 开始菜单和桌面的「待办工作台.lnk」。Mono 没有 COM（用不了 WScript.Shell），所以自己按
// Shell Link 二进制格式写：文件头、LinkInfo（目标的本地路径，ANSI 和 Unicode 各一份）、工作目录。
// 启动器的卸载也编译了这个文件，用它删掉这两个快捷方式。
namespace TodoWorkbenchSetup {
    internal static class Shortcuts {
        const string LinkName = "待办工作台.lnk";

        static string StartMenuDir { get { return Environment.GetFolderPath(Environment.SpecialFolder.Programs); } }
        static string DesktopDir { get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } }

        public static bool CreateStartMenu(string exe, string dir) { return Write(StartMenuDir, exe, dir); }

        public static bool CreateDesktop(string exe, string dir) { return Write(DesktopDir, exe, dir); }

        // 两处都删；本来就没有的不算失败
        public static bool Remove() {
            bool ok = true;
            foreach (string folder in new[] { StartMenuDir, DesktopDir }) {
                if (string.IsNullOrEmpty(folder)) continue;
                try { File.Delete(Path.Combine(folder, LinkName)); } catch { ok = false; }
            }
            return ok;
        }

        static bool Write(string folder, string exe, string dir) {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return false;
            try { File.WriteAllBytes(Path.Combine(folder, LinkName), Build(exe, dir)); return true; } catch { return false; }
        }

        static byte[] Build(string exe, string dir) {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // ShellLinkHeader，共 0x4C 字节
            w.Write(0x4C);
            w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            w.Write(0x02 | 0x10 | 0x80); // HasLinkInfo | HasWorkingDir | IsUnicode
            w.Write(0x20);               // FILE_ATTRIBUTE_ARCHIVE
            w.Write(new byte[24]);       // 创建、访问、修改时间
            w.Write(0);                  // 目标大小
            w.Write(0);                  // 图标序号
            w.Write(1);                  // SW_SHOWNORMAL
            w.Write(new byte[12]);       // 热键和保留字段

            // LinkInfo：头 0x24 字节（带 Unicode 偏移），VolumeID（固定磁盘、无卷标），再是各路径
            byte[] ansi = Encoding.Default.GetBytes(exe + "\0"), uni = Encoding.Unicode.GetBytes(exe + "\0");
            const int head = 0x24, volume = 0x11;
            // Offsets count from the LinkInfo start; e.g. for C:\a.exe (9 ANSI bytes, 18 UTF-16
            // bytes) basePath=53, suffix=62, baseUni=63, suffixUni=81, and the size written next
            // is 83.
            int basePath = head + volume, suffix = basePath + ansi.Length, baseUni = suffix + 1, suffixUni = baseUni + uni.Length;
            w.Write(suffixUni + 2);
            w.Write(head);
            w.Write(1);                  // VolumeIDAndLocalBasePath
            w.Write(head);
            w.Write(basePath);
            w.Write(0);                  // 没有网络路径
            w.Write(suffix);
            w.Write(baseUni);
            w.Write(suffixUni);
            // The 0x10 label offset points at the zero byte written last, which is the empty
            // volume label.
            w.Write(volume); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);
            // The extra zero byte after the ANSI path is the empty suffix found at offset suffix.
            w.Write(ansi); w.Write((byte)0);
            // The zero short after the Unicode path is the empty Unicode suffix at suffixUni.
            w.Write(uni); w.Write((short)0);

            // StringData：工作目录，字符数 + UTF-16
            w.Write((short)dir.Length);
            w.Write(Encoding.Unicode.GetBytes(dir));
            w.Write(0);                  // TerminalBlock
            w.Flush();
            return ms.ToArray();
        }
    }
}
