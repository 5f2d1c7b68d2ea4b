/*
 * Reads and writes a plain-text tool table: a header line, a blank line, then one row per tool
 * holding two integers, six numbers and two quoted strings. Load skips everything up to the first
 * blank line and keeps each row ParseLine accepts. Save writes the same header, blank line and row
 * layout, so a saved file loads back. Both directions use the invariant culture for numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TorveFen
{
    /// <summary>One row of the external tool table (stock KMotionCNC ExtTool file).</summary>
    public class ToolRow
    {
        public int Slot;      // 0 = spindle (no tool)
        public int Id;
        public double Length;  // tool length offset Z
        public double Diameter; // tool diameter
        public double XOffset;
        public double YOffset;
        /// <summary>
        /// Save writes these two with one decimal place and the four above with six, so finer
        /// values are rounded on a save-and-load round trip.
        /// </summary>
        public double FeedTime, FeedDist;
        public string Comment = "", Image = "";
    }

    /// <summary>Reads/writes the external tool table file (stock KMotionCNC text format).</summary>
    public static class ToolTableFile
    {
        public static List<ToolRow> Load(string path)
        {
            var rows = new List<ToolRow>();
            // A missing file gives an empty list rather than an error.
            if (!File.Exists(path)) return rows;
            bool pastHeader = false;
            foreach (var raw in File.ReadAllLines(path))
            {
                // Lines up to and including the first blank one count as the header. A file with
                // no blank line yields no rows.
                if (!pastHeader) { if (raw.Trim().Length == 0) pastHeader = true; continue; }
                var r = ParseLine(raw);
                if (r != null) rows.Add(r);
            }
            return rows;
        }

        private static ToolRow ParseLine(string line)
        {
            if (line.Trim().Length == 0) return null;
            // strip quoted tail, keep comment / image
            var quoted = new List<string>();
            // head is the text before the first quote. The loop then collects the contents of each
            // quote pair, and a final unmatched quote is ignored. Example: 3 12 1.5 6.0 0 0 0 0
            // "flat 6mm" "" gives Comment "flat 6mm" and Image "".
            int q0 = line.IndexOf('"');
            string head = q0 >= 0 ? line.Substring(0, q0) : line;
            while (q0 >= 0)
            {
                int q1 = line.IndexOf('"', q0 + 1);
                if (q1 < 0) break;
                quoted.Add(line.Substring(q0 + 1, q1 - q0 - 1));
                q0 = line.IndexOf('"', q1 + 1);
            }
            var parts = head.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Slot, Id, Length and Diameter must be present. Offset and feed fields that are
            // absent or unparseable become 0 through Num.
            if (parts.Length < 4) return null;
            var r = new ToolRow();
            int slot, id;
            // A non-integer slot or id drops the whole row.
            if (!int.TryParse(parts[0], out slot) || !int.TryParse(parts[1], out id)) return null;
            r.Slot = slot; r.Id = id;
            r.Length = Num(parts, 2); r.Diameter = Num(parts, 3);
            r.XOffset = Num(parts, 4); r.YOffset = Num(parts, 5);
            r.FeedTime = Num(parts, 6); r.FeedDist = Num(parts, 7);
            if (quoted.Count > 0) r.Comment = quoted[0];
            if (quoted.Count > 1) r.Image = quoted[1];
            return r;
        }

        private static double Num(string[] parts, int i)
        {
            double v;
            return (i < parts.Length && double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) ? v : 0.0;
        }

        public static void Save(string path, IList<ToolRow> rows)
        {
            var sb = new StringBuilder();
            sb.AppendLine("SLOT    ID        LENGTH         DIAMETER        XOFFSET        YOFFSET        FEEDTIME        FEEDDIST   COMMENT     IMAGE");
            sb.AppendLine();
            foreach (var r in rows)
            {
                // Embedded double quotes become apostrophes, because ParseLine splits quoted
                // fields at every quote character.
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "{0,3} {1,6} {2,15:F6} {3,15:F6} {4,15:F6} {5,15:F6} {6,15:F1} {7,15:F1} \"{8}\" \"{9}\"",
                    r.Slot, r.Id, r.Length, r.Diameter, r.XOffset, r.YOffset, r.FeedTime, r.FeedDist,
                    (r.Comment ?? "").Replace('"', '\''), (r.Image ?? "").Replace('"', '\'')));
            }
            // The whole file is rewritten; rows not in the list are not kept.
            File.WriteAllText(path, sb.ToString());
        }
    }
}
