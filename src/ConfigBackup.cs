using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TorveFen
{
    /// <summary>
    /// Machine profile backup: bundles every config file into ONE backup (TorveFen.ini +
    /// the tool table + tool meta + fixtures + materials library) and restores that bundle whole.
    ///
    /// Format: one magic header line, a comment line, then a section per file — a
    /// ">>relpath|byteLen" line followed by the file's bytes as base64. Restore recreates
    /// each file (creating folders as needed).
    ///
    /// Machine profiles: named backups under Data\Profiles\*.helmbak so a user keeps more
    /// than one machine setup, switches by name, and duplicates one as a starting point.
    /// Profiles use the same format.
    /// </summary>
    public static class ConfigBackup
    {
        private const string Magic = "TORVEFEN-BACKUP-1";
        /// <summary>The exact set a "machine profile" is made of.</summary>
        public static readonly string[] BackupFiles =
        {
            "TorveFen.ini",
            @"Data\emc.var", @"Data\Tool.tbl", @"Data\ToolMeta.ini",
            @"Data\Fixtures\fixtures.ini", @"Data\Materials.ini", @"Data\MaterialResults.ini",
            @"Data\DefaultKeepOffsetsMM.set"
        };

        /// <summary>Bundle the config files (whatever exists) into one backup file.
        /// Returns a user-facing summary.</summary>
        public static string Backup(string appDir, string outFile)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Magic).Append('\n');
            sb.Append("; created ").Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
              .Append("Z from ").Append(appDir.Replace('\n', ' ')).Append('\n');
            List<string> skipped = new List<string>();
            foreach (string rel in BackupFiles)
            {
                string full = Path.Combine(appDir, rel);
                // Missing files are left out of the bundle, so a restore never deletes the
                // matching file in appDir.
                if (!File.Exists(full)) { skipped.Add(rel); continue; }
                byte[] data = File.ReadAllBytes(full);
                sb.Append(">>").Append(rel).Append('|').Append(data.Length.ToString(CultureInfo.InvariantCulture)).Append('\n');
                sb.Append(Convert.ToBase64String(data)).Append('\n');
            }
            File.WriteAllText(outFile, sb.ToString());
            return skipped.Count == 0
                ? "all " + BackupFiles.Length + " config files backed up"
                : "backed up " + (BackupFiles.Length - skipped.Count) + " files; not present (skipped): " + string.Join(", ", skipped.ToArray());
        }

        /// <summary>Restore a backup bundle into appDir (creating folders). Returns a summary.
        /// Files are validated (path stays inside appDir, lengths match) before any write.</summary>
        public static string Restore(string bakFile, string appDir)
        {
            string[] lines = File.ReadAllLines(bakFile);
            // The header is checked before anything else so a wrong file is rejected without
            // touching appDir.
            if (lines.Length == 0 || lines[0].Trim() != Magic)
                throw new InvalidDataException("Not a TorveFen backup file (missing header).");
            // Parse fully first so a corrupt file changes nothing.
            List<KeyValuePair<string, byte[]>> parsed = new List<KeyValuePair<string, byte[]>>();
            // Each ">>" header consumes the next line as its payload, hence the extra i++ below;
            // other lines, such as the comment line, are skipped.
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if (!line.StartsWith(">>")) continue;
                int bar = line.IndexOf('|');
                // bar must be at index 3 or more so the relative path between ">>" and '|' is at
                // least one character.
                if (bar < 3) throw new InvalidDataException("Corrupt block header at line " + (i + 1));
                string rel = line.Substring(2, bar - 2);
                // Any ".." or a rooted path is refused, so writes stay under appDir.
                if (rel.Contains("..") || Path.IsPathRooted(rel)) throw new InvalidDataException("Refusing path traversal: " + rel);
                if (i + 1 >= lines.Length) throw new InvalidDataException("Truncated backup at " + rel);
                byte[] data;
                try { data = Convert.FromBase64String(lines[i + 1]); }
                catch { throw new InvalidDataException("Corrupt payload for " + rel); }
                int want;
                // An unparsable length leaves want at 0, which then fails the check unless the
                // payload is empty too.
                int.TryParse(line.Substring(bar + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out want);
                if (want != data.Length) throw new InvalidDataException("Length mismatch for " + rel + " (file torn?)");
                parsed.Add(new KeyValuePair<string, byte[]>(rel, data));
                i++;
            }
            // All blocks are validated before the first write; a throw above leaves existing files
            // unchanged.
            if (parsed.Count == 0) throw new InvalidDataException("Backup carries no files.");
            foreach (KeyValuePair<string, byte[]> f in parsed)
            {
                string full = Path.Combine(appDir, f.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                File.WriteAllBytes(full, f.Value);
            }
            return parsed.Count + " config files restored — restart TorveFen to load them";
        }

        // ---- machine profiles ----------------------------------------------
        public static string ProfilesDir(string appDir) { return Path.Combine(appDir, "Data", "Profiles"); }

        public static List<string> ListProfiles(string appDir)
        {
            List<string> names = new List<string>();
            string dir = ProfilesDir(appDir);
            if (!Directory.Exists(dir)) return names;
            foreach (string f in Directory.GetFiles(dir, "*.helmbak"))
                names.Add(Path.GetFileNameWithoutExtension(f));
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        public static string SaveProfile(string appDir, string name)
        {
            string clean = Sanitize(name);
            Directory.CreateDirectory(ProfilesDir(appDir));
            return Backup(appDir, Path.Combine(ProfilesDir(appDir), clean + ".helmbak"));
        }
        /// <summary>
        /// Loading a profile overwrites the live config files with the profile's contents.
        /// </summary>
        public static string LoadProfile(string appDir, string name) { return Restore(Path.Combine(ProfilesDir(appDir), Sanitize(name) + ".helmbak"), appDir); }
        public static void DuplicateProfile(string appDir, string name, string newName)
        {
            string src = Path.Combine(ProfilesDir(appDir), Sanitize(name) + ".helmbak");
            string dst = Path.Combine(ProfilesDir(appDir), Sanitize(newName) + ".helmbak");
            // Passing false makes copying onto an existing profile name throw instead of replacing
            // it.
            File.Copy(src, dst, false);
        }
        public static void DeleteProfile(string appDir, string name) { File.Delete(Path.Combine(ProfilesDir(appDir), Sanitize(name) + ".helmbak")); }
        private static string Sanitize(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Profile name is empty.");
            StringBuilder sb = new StringBuilder();
            foreach (char c in name.Trim())
                sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c);
            return sb.ToString();
        }
    }
}
