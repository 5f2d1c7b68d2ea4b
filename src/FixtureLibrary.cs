/*
 * Keeps six fixture records in memory, each with a name, a color, a list of G-code programs and a
 * last-selected path, and mirrors them to an INI-style metadata file beside one folder per
 * fixture. The constructor creates the records and calls Load, which parses the metadata and then
 * lets ScanFolders reconcile each list with the files actually on disk. Public methods that change
 * an entry then call Save, which rewrites the whole metadata file from memory. Program files are
 * stored as bare names and resolved against their fixture's folder on load. Load and Save swallow
 * I/O exceptions, leaving the in-memory state as it is.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TorveFen
{
    /// <summary>Per-fixture G-code library — the backend of the fixture card's Library tab.
    /// NOT to be confused with FixtureManager.cs, which remaps G code for hole-table fixtures.
    /// Six fixtures, indices 1-6 -> G54-G59 folders.
    /// Layout under data\Fixtures\:
    ///   fixtures.ini          metadata — "[G54]" sections, Name= / Color= / File= / Last= keys
    ///   G54\ ... G59\         the loaded .ngc/.nc/.tap copies, one folder per fixture
    /// On folder rescan, files removed externally are dropped from the list and files
    /// already here are adopted with an auto-label.</summary>
    public class FixtureLibrary
    {
        private readonly string _root;                   // data\Fixtures
        /// <summary>
        /// Slot i holds fixture i+1; the constructor fills every slot before Load runs, because
        /// Load assigns into these slots by index.
        /// </summary>
        private readonly FixtureEntry[] _entries = new FixtureEntry[6];

        public FixtureLibrary(string dataDir)
        {
            _root = Path.Combine(dataDir, "Fixtures");
            for (int i = 0; i < 6; i++)
                _entries[i] = new FixtureEntry { Index = i + 1 };
            Load();
        }

        /// <summary>1-6 -> "G54".."G59".</summary>
        public static string GName(int fixture) { return "G" + (53 + fixture); }

        /// <summary>
        /// Indices are not range-checked here: GName(7) gives "G60", so callers must stay within
        /// 1-6.
        /// </summary>
        public string FixtureDir(int fixture) { return Path.Combine(_root, GName(fixture)); }

        private string MetaFile { get { return Path.Combine(_root, "fixtures.ini"); } }

        /// <summary>Per-fixture color hex — the card's fixture-colors pref, default per index.</summary>
        public string ColorHexOf(int fixture)
        {
            var e = Get(fixture);
            // A stored color is used only when it is exactly six characters; an empty or malformed
            // value, or an out-of-range fixture, falls back to the default table.
            if (e != null && e.ColorHex.Length == 6) return e.ColorHex;
            // The index is clamped before lookup, so fixture 0 takes the first default and fixture
            // 9 the last.
            return DefaultColors[Math.Max(1, Math.Min(6, fixture)) - 1];
        }

        private static readonly string[] DefaultColors =
            { "FFB224", "3FD2FF", "B98CFF", "4DE3C0", "FF7AB8", "C8D364" };

        // =========================================================== API ============

        public FixtureEntry Get(int fixture)
        {
            // Anything outside 1-6 yields null, which the methods below treat as a silent no-op
            // or, in AddProgram, as an error.
            return (fixture >= 1 && fixture <= 6) ? _entries[fixture - 1] : null;
        }

        public void SetName(int fixture, string name)
        {
            var e = Get(fixture);
            if (e == null) return;
            // Null becomes empty and whitespace is trimmed; an unchanged name returns early and
            // skips the file rewrite.
            string n = (name ?? "").Trim();
            if (e.Name == n) return;
            e.Name = n;
            Save();
        }

        /// <summary>Copy <paramref name="sourcePath"/> into the fixture folder and register
        /// it. error is null on success; if the source already is the destination (re-add of a
        /// library file) it is registered without copying. Label defaults to the file's
        /// name without extension.</summary>
        public FixtureProgram AddProgram(int fixture, string sourcePath, string label, out string error)
        {
            error = null;
            var e = Get(fixture);
            if (e == null) { error = "Bad fixture index."; return null; }
            try
            {
                Directory.CreateDirectory(FixtureDir(fixture));
                string fileName = Path.GetFileName(sourcePath);
                string dest = Path.Combine(FixtureDir(fixture), fileName);
                int n = 2;
                // If "part.ngc" already exists and is a different file, this tries "part_2.ngc",
                // then "part_3.ngc", and so on, until it finds a free name or reaches the source
                // file itself.
                while (File.Exists(dest) && !PathsEqual(dest, sourcePath))
                {
                    dest = Path.Combine(FixtureDir(fixture),
                        Path.GetFileNameWithoutExtension(fileName) + "_" + n + Path.GetExtension(fileName));
                    n++;
                }
                // Overwrite is false, so if the chosen name exists anyway the copy throws and the
                // message comes back through error.
                if (!PathsEqual(dest, sourcePath)) File.Copy(sourcePath, dest, false);

                var p = new FixtureProgram
                {
                    Label = string.IsNullOrEmpty(label) ? Path.GetFileNameWithoutExtension(fileName) : label.Trim(),
                    Path = dest
                };
                e.Programs.Add(p);
                // The newly added program becomes the fixture's selection.
                e.LastSelected = dest;
                Save();
                return p;
            }
            catch (Exception ex)
            {
                // Exceptions from directory creation or copying are returned as the error text,
                // and no entry is added.
                error = ex.Message;
                return null;
            }
        }

        /// <summary>Remove from the list and optionally delete the file from disk
        /// (confirmed upstream).</summary>
        public void RemoveProgram(int fixture, FixtureProgram prog, bool deleteFile)
        {
            var e = Get(fixture);
            if (e == null || prog == null) return;
            e.Programs.Remove(prog);
            // If the removed program was the selection, the selection falls to the first remaining
            // program, or to empty when none remain.
            if (PathsEqual(e.LastSelected, prog.Path))
                e.LastSelected = e.Programs.Count > 0 ? e.Programs[0].Path : "";
            if (deleteFile)
            {
                // Delete failures are ignored; the entry leaves the list either way.
                try { File.Delete(prog.Path); } catch { }
            }
            Save();
        }

        public void SetLastSelected(int fixture, string path)
        {
            var e = Get(fixture);
            if (e == null) return;
            // Paths are compared as full paths ignoring case, so a relative or differently cased
            // spelling of the current selection causes no save; otherwise the path is stored
            // exactly as given.
            if (PathsEqual(e.LastSelected, path ?? "")) return;
            e.LastSelected = path ?? "";
            Save();
        }

        public void RenameProgram(FixtureProgram prog, string label)
        {
            if (prog == null) return;
            // Duplicate labels are allowed and the label may become empty; on reload an empty
            // label falls back to the file name.
            prog.Label = (label ?? "").Trim();
            Save();
        }

        // =================================================== load / save / scan ======

        private static bool PathsEqual(string a, string b)
        {
            // Two empty or null paths count as equal; one empty and one non-empty never do.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return string.IsNullOrEmpty(a) && string.IsNullOrEmpty(b);
            // GetFullPath resolves relative paths against the current directory; if it throws, the
            // raw strings are compared instead.
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }

        private void Load()
        {
            try
            {
                // Without a metadata file, only the folder scan fills the lists.
                if (File.Exists(MetaFile))
                {
                    FixtureEntry cur = null;
                    foreach (string raw in File.ReadAllLines(MetaFile))
                    {
                        string line = raw.Trim();
                        // Blank lines and '#' lines are skipped, which matches the header that
                        // Save writes.
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            // An unrecognised section such as "[G60]" leaves cur null, so its keys
                            // are ignored until the next known section.
                            cur = null;
                            string sec = line.Substring(1, line.Length - 2).Trim();
                            for (int i = 1; i <= 6; i++)
                                if (GName(i).Equals(sec, StringComparison.OrdinalIgnoreCase))
                                    cur = _entries[i - 1];
                            continue;
                        }
                        if (cur == null) continue;
                        int eq = line.IndexOf('=');
                        // Skips lines with no '=' and lines whose key would be empty.
                        if (eq <= 0) continue;
                        string key = line.Substring(0, eq).Trim();
                        string val = line.Substring(eq + 1).Trim();
                        if (key.Equals("Name", StringComparison.OrdinalIgnoreCase)) cur.Name = val;
                        else if (key.Equals("Color", StringComparison.OrdinalIgnoreCase))
                            cur.ColorHex = val.TrimStart('#').ToUpperInvariant();
                        else if (key.Equals("Last", StringComparison.OrdinalIgnoreCase))
                            cur.LastSelected = Path.Combine(FixtureDir(cur.Index), val);
                        else if (key.Equals("File", StringComparison.OrdinalIgnoreCase))
                        {
                            // "File=Roughing|part.ngc" gives the label "Roughing" and the file
                            // "part.ngc"; "File=part.ngc" has no bar, so the label falls back to
                            // "part".
                            int bar = val.IndexOf('|');
                            string label = bar >= 0 ? val.Substring(0, bar) : "";
                            string file = bar >= 0 ? val.Substring(bar + 1) : val;
                            string full = Path.Combine(FixtureDir(cur.Index), file);
                            // Entries whose file no longer exists are dropped while loading.
                            if (File.Exists(full))
                                cur.Programs.Add(new FixtureProgram
                                {
                                    Label = label.Length > 0 ? label : Path.GetFileNameWithoutExtension(file),
                                    Path = full
                                });
                        }
                    }
                }
                // The scan runs whether or not a metadata file exists, but an exception while
                // parsing skips it because both share one try.
                ScanFolders();
            }
            catch { }
        }

        /// <summary>Re-sync with the folders on disk: adopt G-code files copied in from
        /// outside the app (auto-label) and drop entries whose files were deleted.</summary>
        private void ScanFolders()
        {
            for (int fi = 1; fi <= 6; fi++)
            {
                // Each fixture has its own try, so a failure in one folder does not stop the other
                // fixtures from being scanned.
                try
                {
                    var e = _entries[fi - 1];
                    string dir = FixtureDir(fi);
                    if (Directory.Exists(dir))
                    {
                        foreach (string f in Directory.GetFiles(dir))
                        {
                            string ext = Path.GetExtension(f).ToLowerInvariant();
                            // Only these four extensions are adopted; any other file in the folder
                            // is ignored.
                            if (ext != ".ngc" && ext != ".nc" && ext != ".tap" && ext != ".txt") continue;
                            bool have = false;
                            // Matching by full path ignoring case keeps a file that was already
                            // loaded from metadata from being added twice.
                            foreach (var p in e.Programs)
                                if (PathsEqual(p.Path, f)) { have = true; break; }
                            if (!have)
                                e.Programs.Add(
                                    new FixtureProgram { Label = Path.GetFileNameWithoutExtension(f), Path = f });
                        }
                    }
                    e.Programs.RemoveAll(delegate(FixtureProgram p) { return !File.Exists(p.Path); });
                    // A selection whose file has vanished falls back to the first remaining
                    // program, or to empty.
                    if (e.LastSelected.Length > 0 && !File.Exists(e.LastSelected))
                        e.LastSelected = e.Programs.Count > 0 ? e.Programs[0].Path : "";
                }
                catch { }
            }
        }

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(_root);
                var lines = new List<string>();
                lines.Add("# TorveFen per-fixture G-code library (managed by the fixture card)");
                lines.Add("# File=<label>|<filename in the fixture's folder>");
                for (int i = 1; i <= 6; i++)
                {
                    var e = _entries[i - 1];
                    // A section is written only when the fixture has a name, a program or a color;
                    // a last selection on its own produces no section.
                    if (e.Name.Length == 0 && e.Programs.Count == 0 && e.ColorHex.Length == 0) continue;
                    lines.Add("");
                    lines.Add("[" + GName(i) + "]");
                    if (e.Name.Length > 0) lines.Add("Name=" + e.Name);
                    if (e.ColorHex.Length > 0) lines.Add("Color=" + e.ColorHex);
                    foreach (var p in e.Programs)
                        lines.Add("File=" + p.Label + "|" + Path.GetFileName(p.Path));
                    if (e.LastSelected.Length > 0)
                        lines.Add("Last=" + Path.GetFileName(e.LastSelected));
                }
                // The file is rewritten in full on every call, and any failure is swallowed, so
                // callers never see a save error.
                File.WriteAllLines(MetaFile, lines);
            }
            catch { }
        }
    }
}
