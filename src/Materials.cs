/*
 * Keeps two in-memory lists, library entries and logged cut results, loaded from two line-based
 * files in the data folder and turned into cut suggestions. The constructor fixes both paths and
 * calls Load, which writes the seed library if none exists, parses it, then reloads the results on
 * its own. Suggest prefers BestRemembered and otherwise computes from the entry through ChipFor
 * and FeedMmMin, then clamps to the machine. Remember appends a result and rewrites the whole
 * results file. Read and write errors are caught and dropped, so a failed load leaves a list empty
 * or partial.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TorveFen
{
    /// <summary>
    /// Materials library: safe chip load per tool diameter, depth-per-pass limits, spindle
    /// speed hints, and a "remember what worked" log that overrides the formula next time.
    ///
    /// Chip load = feed (mm/min) ÷ (rpm × flutes). The library (INI, editable) is seeded
    /// with starting values; results the user logs for a (material, tool Ø) win over the
    /// calculated suggestion.
    /// </summary>
    public sealed class Materials
    {
        /// <summary>
        /// Field defaults apply only to entries built in code, such as Suggest's fallback for an
        /// unknown material; parsed entries get 0 for any number that fails to parse.
        /// </summary>
        public class Entry
        {
            public string Name = "";
            // chipload mm/tooth at the three anchor diameters (Ø3 / Ø6 / Ø12+)
            public double Chip3 = 0.05, Chip6 = 0.10, Chip12 = 0.15;
            /// <summary>
            /// Example: Ø6 with 0.5 gives a 3 mm depth per pass.
            /// </summary>
            public double MaxDocFactor = 0.5;     // max axial DOC as a fraction of Ø
            public double PreferredRpm = 18000;
            public string Notes = "";
        }
        public class Suggestion
        {
            public double Rpm, FeedMmMin, PlungeMmMin, DocMm;
            /// <summary>
            /// Read by the user, not by code; the remembered form carries the logged date and
            /// outcome.
            /// </summary>
            public string Source = "";            // "remembered (...)" | "calculated"
            /// <summary>
            /// Both clamp messages are joined with "; " when rpm and feed are clamped.
            /// </summary>
            public string Clamped = "";           // non-empty if an edge was hit
        }
        public class Remembered
        {
            /// <summary>
            /// One line of the results file.
            /// </summary>
            public double ToolDiaMm, Rpm, FeedMmMin, DocMm;
            public bool Good;
            public string Material = "", Outcome = "", DateUtc = "";
        }

        private readonly string _libPath, _resPath;
        private readonly List<Entry> _entries = new List<Entry>();
        private readonly List<Remembered> _results = new List<Remembered>();
        /// <summary>
        /// Load runs at once, so the seed library may be written into dataDir during construction.
        /// </summary>
        public Materials(string dataDir)
        {
            _libPath = Path.Combine(dataDir, "Materials.ini");
            _resPath = Path.Combine(dataDir, "MaterialResults.ini");
            Load();
        }

        public IList<Entry> Entries { get { return _entries; } }
        public IList<Remembered> Results { get { return _results; } }
        /// <summary>
        /// Case-insensitive; the first matching entry wins, so a later duplicate name is never
        /// returned. Returns null when absent.
        /// </summary>
        public Entry Get(string name)
        {
            foreach (Entry e in _entries) if (string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)) return e;
            return null;
        }

        /// <summary>
        /// Each data line is Name=chip3;chip6;chip12;docFactor;rpm;notes.
        /// </summary>
        private static readonly string[] SeedLines = new string[]
        {
            "; TorveFen materials library — chipload mm/tooth at Ø3/Ø6/Ø12+,",
            "; max depth-per-pass as a fraction of Ø, preferred RPM.",
            "Plywood=0.08;0.15;0.25;0.5;18000;clean birch ply",
            "MDF=0.1;0.2;0.3;0.6;18000;dusty — vacuum on",
            "Hardwood=0.05;0.12;0.2;0.4;18000;oak/beech class",
            "Softwood=0.1;0.2;0.3;0.6;16000;pine/spruce",
            "Acrylic=0.05;0.1;0.15;0.35;14000;single-flute helps chip clearing",
            "HDPE=0.08;0.15;0.25;0.5;14000;melts if the chip thins — keep feed up",
            "Aluminium=0.02;0.05;0.08;0.15;12000;lubricate; rigidity decides"
        };

        public void Load()
        {
            _entries.Clear();
            // A failed seed write is ignored; the read below then throws, is caught, and the
            // library stays empty.
            if (!File.Exists(_libPath))
                try { File.WriteAllLines(_libPath, SeedLines); } catch { }
            try
            {
                foreach (string raw in File.ReadAllLines(_libPath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith(";")) continue;
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    // Notes containing ';' keep only their text before the first ';'.
                    string[] p = line.Substring(eq + 1).Split(';');
                    // The five numbers are required; notes are optional.
                    if (p.Length < 5) continue;
                    Entry e = new Entry { Name = line.Substring(0, eq).Trim() };
                    double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out e.Chip3);
                    double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out e.Chip6);
                    double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out e.Chip12);
                    double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out e.MaxDocFactor);
                    double.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out e.PreferredRpm);
                    if (p.Length > 5) e.Notes = p[5];
                    _entries.Add(e);
                }
            }
            catch { }
            // Results load even when the library failed to load.
            _results.Clear();
            try
            {
                if (File.Exists(_resPath))
                    foreach (string raw in File.ReadAllLines(_resPath))
                    {
                        // Field order is material|dia|rpm|feed|doc|good|date-less outcome|date;
                        // short lines are skipped and extra fields ignored.
                        string[] p = raw.Split('|');
                        if (p.Length < 8) continue;
                        Remembered r = new Remembered { Material = p[0], Outcome = p[6], DateUtc = p[7] };
                        double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out r.ToolDiaMm);
                        double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out r.Rpm);
                        double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out r.FeedMmMin);
                        double.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out r.DocMm);
                        // Only the exact text "1" counts as good.
                        r.Good = p[5] == "1";
                        _results.Add(r);
                    }
            }
            catch { }
        }
        /// <summary>
        /// Rewrites every result on each call; '|' in material or outcome becomes '/' so each line
        /// still splits into eight fields. Rpm and feed are stored as whole numbers.
        /// </summary>
        private void SaveResults()
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            List<string> lines = new List<string>();
            foreach (Remembered r in _results)
                lines.Add(string.Join("|", r.Material.Replace('|', '/'),
                    r.ToolDiaMm.ToString("0.###", inv), r.Rpm.ToString("0", inv), r.FeedMmMin.ToString("0", inv),
                    r.DocMm.ToString("0.##", inv), r.Good ? "1" : "0", (r.Outcome ?? "").Replace('|', '/'), r.DateUtc));
            try { File.WriteAllLines(_resPath, lines.ToArray()); } catch { }
        }

        /// <summary>Chip-load math: feed = rpm × flutes × chipload; chipload = feed ÷ (rpm × flutes).</summary>
        public static double FeedMmMin(double rpm, int flutes, double chipmm) { return rpm * Math.Max(1, flutes) * Math.Max(0.0, chipmm); }
        /// <summary>
        /// Returns 0 instead of dividing by zero. Example: 1800 ÷ (18000 × 2) = 0.05 mm/tooth.
        /// </summary>
        public static double ChiploadMm(double feedMmMin, double rpm, int flutes) { return rpm <= 0 || flutes <= 0 ? 0 : feedMmMin / (rpm * flutes); }

        /// <summary>Interpolated chipload at a tool diameter (piecewise by the Ø3/Ø6/Ø12 anchors).</summary>
        public static double ChipFor(Entry e, double diaMm)
        {
            // Linear between anchors, flat outside them. Plywood at Ø4.5: 0.08 + 0.07 × 1.5 / 3 =
            // 0.115; at Ø20: 0.25.
            if (diaMm <= 3.0) return e.Chip3;
            if (diaMm <= 6.0) return e.Chip3 + (e.Chip6 - e.Chip3) * (diaMm - 3.0) / 3.0;
            if (diaMm <= 12.0) return e.Chip6 + (e.Chip12 - e.Chip6) * (diaMm - 6.0) / 6.0;
            return e.Chip12;
        }

        /// <summary>A suggestion for a cut: remembered-good info wins over the formula; machine
        /// maxima clamp (rpm) — feed scaled to keep chipload when rpm is clamped.</summary>
        public Suggestion Suggest(string material, double diaMm, int flutes, double machineMaxRpm, double machineMaxFeedMmMin)
        {
            // Trace, Plywood Ø6, 2 flutes, nothing remembered: rpm 18000, chipload 0.15, feed
            // 5400, depth 3, plunge 1800. A 12000 rpm limit gives k = 2/3 and feed 3600; a 3000
            // feed limit then gives 3000, and plunge stays 1800.
            Suggestion s = new Suggestion();
            Remembered rem = BestRemembered(material, diaMm);
            if (rem != null)
            {
                s.Rpm = rem.Rpm; s.FeedMmMin = rem.FeedMmMin; s.DocMm = rem.DocMm;
                // Plunge is a third of feed, never below 60 mm/min.
                s.PlungeMmMin = Math.Max(60, rem.FeedMmMin / 3.0);
                s.Source = "remembered (" + rem.DateUtc + (rem.Outcome.Length > 0 ? " — " + rem.Outcome : "") + ")";
            }
            else
            {
                // Unknown materials use the Entry defaults.
                Entry e = Get(material) ?? new Entry { Name = material };
                s.Rpm = e.PreferredRpm;
                s.FeedMmMin = FeedMmMin(s.Rpm, flutes, ChipFor(e, diaMm));
                s.DocMm = Math.Round(diaMm * e.MaxDocFactor, 2);
                s.PlungeMmMin = Math.Max(60, s.FeedMmMin / 3.0);
                s.Source = "calculated";
            }
            // Clamp to the machine.
            if (machineMaxRpm > 0 && s.Rpm > machineMaxRpm)
            {
                // Feed scales by the same ratio, so feed ÷ (rpm × flutes) is unchanged.
                double k = machineMaxRpm / s.Rpm;
                s.Rpm = machineMaxRpm; s.FeedMmMin *= k;
                s.Clamped = "rpm clamped to the spindle max (feed scaled to keep the chipload)";
            }
            // Runs after the rpm clamp, on the already scaled feed.
            if (machineMaxFeedMmMin > 0 && s.FeedMmMin > machineMaxFeedMmMin)
            { s.FeedMmMin = machineMaxFeedMmMin; s.Clamped += (s.Clamped.Length > 0 ? "; " : "") + "feed clamped to the machine max (chip thins — fine)"; }
            // Plunge is capped at the final feed: a feed clamped to 50 pulls the minimum 60 plunge
            // down to 50.
            s.FeedMmMin = Math.Round(s.FeedMmMin); s.PlungeMmMin = Math.Round(Math.Min(s.PlungeMmMin, s.FeedMmMin));
            return s;
        }
        /// <summary>Most recent GOOD result for this material near this diameter (within 25%).</summary>
        public Remembered BestRemembered(string material, double diaMm)
        {
            // The tolerance is relative to the requested diameter: Ø6 accepts 4.5 to 7.5; Ø0
            // matches only 0, and a negative diameter matches nothing.
            Remembered best = null;
            foreach (Remembered r in _results)
                if (r.Good && string.Equals(r.Material, material, StringComparison.OrdinalIgnoreCase)
                    && Math.Abs(r.ToolDiaMm - diaMm) <= diaMm * 0.25)
                    if (best == null || string.CompareOrdinal(r.DateUtc, best.DateUtc) > 0) best = r;
            return best;
        }
        /// <summary>Log what actually worked — the next suggestion for this (material, ~Ø) becomes it.</summary>
        public void Remember(string material, double diaMm, double rpm, double feed, double doc, bool good, string outcome, DateTime utcNow)
        {
            // Results logged as not good are stored but never picked by BestRemembered. The date
            // is kept to the minute.
            _results.Add(new Remembered
            {
                Material = material, ToolDiaMm = diaMm, Rpm = rpm, FeedMmMin = feed, DocMm = doc,
                Good = good, Outcome = outcome ?? "", DateUtc = utcNow.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            });
            SaveResults();
        }
    }
}
