using System;
using System.Collections.Generic;
using System.IO;

namespace TorveFen
{
    /// <summary>
    /// Imports an existing KMotionCNC machine setup: finds KMotion installs on this PC,
    /// reads their KMotion\Data\GCodeConfigCNC.txt, and applies it with the install's
    /// tool table and work offsets (emc.var) to TorveFen's settings and Data folder.
    /// </summary>
    public static class KMotionImport
    {
        public sealed class Result
        {
            public string InstallDir;
            public string ConfigPath;
            public string KMotionDataDir;
        }

        private static readonly string[] DataFiles = { "Tool.tbl", "emc.var" };

        /// <summary>Install folders (KMotion*) under the usual roots that hold a CNC configuration.</summary>
        public static List<string> FindInstalls()
        {
            var found = new List<string>();
            var roots = new List<string> { @"C:\" };
            foreach (var sf in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                string r = Environment.GetFolderPath(sf);
                if (!string.IsNullOrEmpty(r)) roots.Add(r);
            }
            foreach (string root in roots)
            {
                try
                {
                    if (!Directory.Exists(root)) continue;
                    foreach (string dir in Directory.GetDirectories(root, "KMotion*"))
                        if (FindConfig(dir) != null && !found.Contains(dir)) found.Add(dir);
                }
                catch { /* an unreadable root is skipped */ }
            }
            return found;
        }

        /// <summary>The install's GCodeConfigCNC.txt, or null when it has none.</summary>
        public static string FindConfig(string installDir)
        {
            try
            {
                if (string.IsNullOrEmpty(installDir)) return null;
                string path = Path.Combine(Path.Combine(installDir, @"KMotion\Data"), "GCodeConfigCNC.txt");
                return File.Exists(path) ? path : null;
            }
            catch { return null; }
        }

        /// <summary>The install's setup, or null when its configuration is missing or unreadable.</summary>
        public static Result Parse(string installDir)
        {
            string cfgPath = FindConfig(installDir);
            if (cfgPath == null) return null;
            try { File.ReadAllLines(cfgPath); }
            catch { return null; }
            return new Result { InstallDir = installDir, ConfigPath = cfgPath, KMotionDataDir = Path.GetDirectoryName(cfgPath) };
        }

        /// <summary>
        /// Applies the setup to cfg and copies the tool table and work offsets into dataDir,
        /// backing up the files it replaces under dataDir\import-backup-…. Returns a summary.
        /// </summary>
        public static string Apply(Result r, HelmSettings cfg, string dataDir)
        {
            if (r == null) throw new ArgumentNullException("r");
            cfg.KMotionInstallDir = r.InstallDir;
            cfg.LoadFromGCodeConfig(r.ConfigPath);
            var lines = new List<string> { "Machine parameters from " + Path.GetFileName(r.ConfigPath) };

            Directory.CreateDirectory(dataDir);
            string backup = Path.Combine(dataDir, "import-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            foreach (string name in DataFiles)
            {
                string src = Path.Combine(r.KMotionDataDir, name);
                if (!File.Exists(src)) continue;
                string dst = Path.Combine(dataDir, name);
                if (File.Exists(dst))
                {
                    Directory.CreateDirectory(backup);
                    File.Copy(dst, Path.Combine(backup, name), true);
                }
                File.Copy(src, dst, true);
                lines.Add(name + " imported");
            }
            if (Directory.Exists(backup)) lines.Add("Replaced files backed up in " + backup);
            return string.Join("\n", lines.ToArray());
        }
    }
}
