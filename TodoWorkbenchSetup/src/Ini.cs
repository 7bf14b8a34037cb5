/*
 * Turns the installer's command-line arguments into a plain settings object that the rest of setup
 * reads. Parse walks the array once and matches each flag without regard to case, and it silently
 * ignores anything it does not recognise.
 */
using System;

namespace TodoWorkbenchSetup {
    internal sealed class Ini {
        public bool Elevated;
        public string Dir;
        /// <summary>
        /// Desktop shortcuts are on unless --no-desktop appears.
        /// </summary>
        public bool Desktop = true;
        public string DataDir;
        public bool Machine;
        public bool Launch;
        public bool Help;
        public bool LayoutCheck;
        /// <summary>
        /// Zero means no preview was requested, and only a positive number selects a page.
        /// </summary>
        public int Preview;
        public string ShotPath;

        public static Ini Parse(string[] args) {
            Ini i = new Ini();
            // Later arguments override earlier ones, so "--machine --user" leaves Machine false.
            foreach (string a in args) {
                if (string.Equals(a, "--elevated", StringComparison.OrdinalIgnoreCase)) i.Elevated = true;
                else if (string.Equals(a, "--machine", StringComparison.OrdinalIgnoreCase)) i.Machine = true;
                else if (string.Equals(a, "--user", StringComparison.OrdinalIgnoreCase)) i.Machine = false;
                else if (string.Equals(a, "--no-desktop", StringComparison.OrdinalIgnoreCase)) i.Desktop = false;
                else if (string.Equals(a, "--launch", StringComparison.OrdinalIgnoreCase)) i.Launch = true;
                else if (string.Equals(a, "--layout-check", StringComparison.OrdinalIgnoreCase)) i.LayoutCheck = true;
                else if (a.StartsWith("--dir=", StringComparison.OrdinalIgnoreCase)) i.Dir = a.Substring(6).Trim('"');
                else if (a.StartsWith("--data=", StringComparison.OrdinalIgnoreCase)) i.DataDir = a.Substring(7).Trim('"');
                else if (a.StartsWith("--preview=", StringComparison.OrdinalIgnoreCase)) {
                    int n;
                    // A value that is not an integer leaves Preview unchanged.
                    if (int.TryParse(a.Substring(10).Trim('"'), out n)) i.Preview = n;
                } else if (a.StartsWith("--shot=", StringComparison.OrdinalIgnoreCase)) i.ShotPath = a.Substring(7).Trim('"');
            }
            return i;
        }
    }
}
