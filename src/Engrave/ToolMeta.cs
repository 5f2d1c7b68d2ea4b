/*
 * Keeps per-slot tool metadata in an INI file inside a given data directory, reading it when
 * constructed and writing it back only when Save is called. Load turns each
 * "Tool<slot>.<key>=<value>" line into fields of an Entry held in a dictionary keyed by slot.
 * Callers change entries returned by Get or GetOrCreate in place, then call Save to persist them.
 * Two static helpers scan G-code text for T-word tool numbers and report those absent from a
 * supplied set of table numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TorveFen.Engrave
{
    /// <summary>
    /// TorveFen sidecar for per-tool-SLOT metadata (tool type / geometry / image /
    /// cutting defaults) WITHOUT ever touching KMotion's rev-2 Tool.tbl.
    ///
    /// Keyed by SLOT (table row), NOT the tool's number field, since the table can
    /// hold duplicate numbers and stale rows. Persisted as an INI in the data directory.
    /// </summary>
    public class ToolMeta
    {
        /// <summary>
        /// Type strings are written to the file verbatim, and Load accepts any Type text without
        /// checking it against these values.
        /// </summary>
        public const string TypeFlat = "flat";
        public const string TypeVBit = "vbit";
        public const string TypeBall = "ball";
        public const string TypeEngraver = "engraver";   // V-corner engraving pseudo-tool

        public class Entry
        {
            public int    Slot;
            public string Type = TypeFlat;
            public double VAngleDeg;          // V-bit included angle (>0)
            public int    Flutes = 2;
            public double DefaultRpm;
            public double DefaultFeedMmMin;
            public double DefaultDocMm;
            public string ImagePath = "";
            public string Notes = "";
            /// <summary>
            /// The comparison is case-sensitive, so a file value such as "VBit" loads but is not
            /// treated as a V tool.
            /// </summary>
            public bool   IsV { get { return Type == TypeVBit || Type == TypeEngraver; } }
        }

        private readonly string _path;
        /// <summary>
        /// Each key equals its entry's Slot, because entries are only added through GetOrCreate.
        /// </summary>
        private readonly Dictionary<int, Entry> _bySlot = new Dictionary<int, Entry>();

        public ToolMeta(string dataDir)
        {
            _path = Path.Combine(dataDir, "ToolMeta.ini");
            // A missing file leaves the set empty rather than failing construction.
            Load();
        }

        public Entry Get(int slot)
        {
            Entry e;
            // Returns null for an unknown slot, unlike GetOrCreate, so callers must check the
            // result.
            return _bySlot.TryGetValue(slot, out e) ? e : null;
        }

        /// <summary>Get, creating a default entry if absent.</summary>
        public Entry GetOrCreate(int slot)
        {
            Entry e;
            // The new entry is stored at once, so Save writes it (Type flat, Flutes 2) even if no
            // field is ever changed.
            if (!_bySlot.TryGetValue(slot, out e)) { e = new Entry { Slot = slot }; _bySlot[slot] = e; }
            return e;
        }

        public IEnumerable<Entry> All { get { return _bySlot.Values; } }

        public void Load()
        {
            // Clearing first means a reload discards unsaved edits, and entries callers still hold
            // are no longer part of the set.
            _bySlot.Clear();
            if (!File.Exists(_path)) return;
            try
            {
                foreach (var raw in File.ReadAllLines(_path))
                {
                    var line = raw.Trim();
                    var eq = line.IndexOf('=');
                    // Skips lines with no '=' or with '=' first, plus the ';' header lines that
                    // Save writes.
                    if (eq <= 0 || !line.StartsWith("Tool", StringComparison.OrdinalIgnoreCase)) continue;
                    int dot = line.IndexOf('.');
                    // The dot must leave at least one character after "Tool" and sit before '='.
                    // For "Tool12.Type=vbit", dot is 6 and eq is 11, giving slot "12", key "Type"
                    // and value "vbit".
                    if (dot <= 4 || dot > eq) continue;
                    int slot;
                    if (!int.TryParse(line.Substring(4, dot - 4), NumberStyles.Integer, CultureInfo.InvariantCulture, out slot)) continue;
                    string key   = line.Substring(dot + 1, eq - dot - 1).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    Entry e = GetOrCreate(slot);
                    // Keys match case-sensitively, and unknown keys are ignored, though the entry
                    // for the slot has already been created.
                    switch (key)
                    {
                        case "Type":            e.Type = value; break;
                        case "VAngleDeg":       double vd; if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out vd)) e.VAngleDeg = vd; break;
                        case "Flutes":          int fl;    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out fl)) e.Flutes = fl; break;
                        case "DefaultRpm":      double rp; if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out rp)) e.DefaultRpm = rp; break;
                        case "DefaultFeedMmMin":double fm; if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out fm)) e.DefaultFeedMmMin = fm; break;
                        case "DefaultDocMm":    double dc; if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out dc)) e.DefaultDocMm = dc; break;
                        case "Image":           e.ImagePath = value; break;
                        // Turns the two-character escape written by Save back into a real newline.
                        case "Notes":           e.Notes = value.Replace("\\n", "\n"); break;
                    }
                }
            }
            catch { /* keep what we have; a corrupt sidecar must not block operation */ }
        }

        public void Save()
        {
            var inv = CultureInfo.InvariantCulture;
            var lines = new List<string>();
            // Header lines start with ';', so Load skips them.
            lines.Add("; TorveFen tool metadata sidecar — extends the KMotion rev-2 Tool.tbl");
            lines.Add("; (which is never modified). Keyed by SLOT (table row).");
            var slots = new List<int>(_bySlot.Keys);
            // Sorting by slot keeps the file order stable between saves.
            slots.Sort();
            foreach (int slot in slots)
            {
                Entry e = _bySlot[slot];
                lines.Add("Tool" + slot + ".Type=" + e.Type);
                // The "0.#" format keeps at most one decimal, so 82.5 is written as "82.5" and 90
                // as "90". Zero or negative angles, and angles on non-V tools, are not written and
                // load back as 0.
                if (e.IsV && e.VAngleDeg > 0) lines.Add("Tool" + slot + ".VAngleDeg=" + e.VAngleDeg.ToString("0.#", inv));
                lines.Add("Tool" + slot + ".Flutes=" + e.Flutes.ToString(inv));
                // RPM and feed are rounded to whole numbers, so 12000.6 is saved as "12001".
                if (e.DefaultRpm > 0)      lines.Add("Tool" + slot + ".DefaultRpm=" + e.DefaultRpm.ToString("0", inv));
                if (e.DefaultFeedMmMin > 0)lines.Add("Tool" + slot + ".DefaultFeedMmMin=" + e.DefaultFeedMmMin.ToString("0", inv));
                // The "0.###" format keeps three decimals, so a depth of 0.12345 is saved as
                // "0.123".
                if (e.DefaultDocMm > 0)    lines.Add("Tool" + slot + ".DefaultDocMm=" + e.DefaultDocMm.ToString("0.###", inv));
                if (e.ImagePath.Length > 0)lines.Add("Tool" + slot + ".Image=" + e.ImagePath);
                // Carriage returns are dropped and newlines escaped, so each note stays on a
                // single line.
                if (e.Notes.Length > 0)    lines.Add("Tool" + slot + ".Notes=" + e.Notes.Replace("\r", "").Replace("\n", "\\n"));
            }
            // Replaces the whole file. Unlike Load, I/O errors are not caught and reach the
            // caller.
            File.WriteAllLines(_path, lines.ToArray());
        }

        /// <summary>
        /// Tool numbers referenced by the job (T-words) that are not present in the
        /// given set of tool numbers from the table.
        /// </summary>
        public static List<int> MissingTools(string gcode, ICollection<int> toolNumbersInTable)
        {
            // The result follows the order in which tools first appear in the job, with duplicates
            // already removed.
            List<int> tWords = ReferencedTools(gcode);
            var missing = new List<int>();
            foreach (int t in tWords)
                if (!toolNumbersInTable.Contains(t)) missing.Add(t);
            return missing;
        }

        /// <summary>
        /// Distinct positive tool numbers a job uses — standalone T-words (no letter
        /// directly before the T), with comments after '(' or ';' ignored.
        /// </summary>
        public static List<int> ReferencedTools(string gcode)
        {
            var found = new List<int>();
            if (string.IsNullOrEmpty(gcode)) return found;
            foreach (var raw in gcode.Split('\n'))
            {
                var clean = raw;
                int p = clean.IndexOf('('); if (p >= 0) clean = clean.Substring(0, p);
                p = clean.IndexOf(';');     if (p >= 0) clean = clean.Substring(0, p);
                // Upper-casing lets a lowercase "t5" count as well.
                clean = clean.ToUpperInvariant();
                for (int i = 0; i < clean.Length; i++)
                {
                    if (clean[i] != 'T') continue;
                    // must be a standalone T-word: previous char is not a letter
                    if (i > 0 && char.IsLetter(clean[i - 1])) continue;
                    int j = i + 1;
                    while (j < clean.Length && (clean[j] == ' ' || clean[j] == '\t')) j++;
                    int k = j;
                    while (k < clean.Length && char.IsDigit(clean[k])) k++;
                    int n;
                    // Leading zeros parse, so "T01" gives 1. T0 is dropped by the n > 0 check, and
                    // digit runs too large for int fail TryParse and are skipped.
                    if (k > j && int.TryParse(clean.Substring(j, k - j), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                        if (n > 0 && !found.Contains(n)) found.Add(n);
                }
            }
            return found;
        }
    }
}
