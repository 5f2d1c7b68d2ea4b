/*
 * Turns an ASCII DXF drawing into a Part made of closed loops in millimetres. ParseDxf reads the
 * file and rejects binary DXF. DxfReader.Read then splits the text into code/value pairs and gives
 * each ENTITIES entity to a handler, which flattens it into a DxfPiece of points; once every
 * entity is read, Read applies the $INSUNITS scale. Chain drops duplicate pieces, takes
 * self-closed pieces as loops and joins open pieces end to end through a grid of tolerance-sized
 * cells. Read must run before Chain, and the reader's counters become the Skipped note or the
 * error text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TorveFen.GCode
{
    public static partial class QuickParts
    {
        /// <summary>
        /// Reads an ASCII DXF drawing into a part: LINE, ARC, CIRCLE, LWPOLYLINE (with bulges)
        /// and POLYLINE/VERTEX entities of the model space become pieces, arcs stepped at most
        /// <paramref name="arcStepDeg"/> degrees, and pieces whose ends meet are chained into
        /// closed loops. Units follow $INSUNITS (unset = mm). The part is
        /// normalized to (0, 0). Other entities and chains that do not close are listed in
        /// <see cref="DxfResult.Skipped"/>; a drawing with no closed loop is an error.
        /// </summary>
        public static DxfResult ParseDxf(string path, double arcStepDeg)
        {
            // Each early return below sets only Error and leaves Part unassigned.
            var res = new DxfResult();
            string text;
            try { text = File.ReadAllText(path); }
            catch (Exception ex) { res.Error = "Cannot read the DXF: " + ex.Message; return res; }
            // A binary DXF begins with this sentinel, so checking the decoded text catches it
            // before the group-code walk would stop on it with a vaguer message.
            if (text.StartsWith("AutoCAD Binary DXF", StringComparison.Ordinal))
            {
                res.Error = "binary DXF is not supported — save the drawing as ASCII DXF";
                return res;
            }
            // The step angle is clamped inside the reader's constructor, so any arcStepDeg value
            // is accepted here.
            var reader = new DxfReader(arcStepDeg);
            // Read returns null on success and the reason text on failure.
            string err = reader.Read(text);
            if (err != null) { res.Error = err; return res; }

            var part = new Part { Name = Path.GetFileNameWithoutExtension(path) };
            int openChains;
            double joinTol;
            // Chain appends the loops straight into part.Loops; its return value and out values
            // only feed the skipped note.
            int dupes = reader.Chain(part.Loops, out openChains, out joinTol);

            var skipped = new List<string>();
            // Unsupported is an ordinal sorted dictionary, so entity types appear in a stable
            // order, each written as count then type, e.g. "2 TEXT".
            foreach (var kv in reader.Unsupported)
                skipped.Add(kv.Value + " " + kv.Key);
            // Degenerate also includes loops that AddLoop rejected, because Chain has already run
            // by this point.
            if (reader.Degenerate > 0) skipped.Add(reader.Degenerate + " zero-size item" + (reader.Degenerate == 1 ? "" : "s"));
            if (dupes > 0) skipped.Add(dupes + " duplicate" + (dupes == 1 ? "" : "s"));
            // With the minimum tolerance this reads e.g. "3 open chains (ends more than 0.01 mm
            // apart)".
            if (openChains > 0)
                skipped.Add(openChains + " open chain" + (openChains == 1 ? "" : "s") + " (ends more than " +
                            joinTol.ToString("0.###", Inv) + " mm apart)");
            // The note stays null when nothing was skipped; it ends up in Skipped on success or
            // inside the error text.
            string note = skipped.Count > 0 ? "skipped: " + string.Join(", ", skipped.ToArray()) : null;

            if (part.Loops.Count == 0)
            {
                // PieceCount counts only pieces that survived Add, so a drawing whose items were
                // all zero-size also takes the first message.
                res.Error = reader.PieceCount == 0
                    ? "the drawing holds no lines, arcs, circles or polylines"
                    : "no closed outline in the drawing" + (note != null ? " (" + note + ")" : "");
                return res;
            }
            // Normalize runs only after the loops are built and only on success.
            part.Normalize();
            res.Part = part;
            res.Skipped = note;
            return res;
        }

        /// <summary>One entity turned into points: open, or a ring on its own.</summary>
        private sealed class DxfPiece
        {
            /// <summary>
            /// Points are in drawing units until Read multiplies them by the unit scale at the end.
            /// </summary>
            public List<Pt> Pts = new List<Pt>();
            /// <summary>
            /// A closed piece is a ring on its own (circle or closed-flag polyline); after Add its
            /// list does not repeat the first point.
            /// </summary>
            public bool Closed;
            /// <summary>
            /// Set by DropDuplicates on repeats and by Chain when a piece joins a loop or chain;
            /// Chain never picks a used piece again.
            /// </summary>
            public bool Used;
        }

        /// <summary>The group-code reader and the entity handlers behind <see cref="ParseDxf"/>.</summary>
        private sealed class DxfReader
        {
            /// <summary>
            /// Largest angle per arc segment, in radians.
            /// </summary>
            private readonly double _step;
            /// <summary>
            /// Millimetres per drawing unit from $INSUNITS; it is applied once, after all entities
            /// are read.
            /// </summary>
            private double _scale = 1.0;
            private readonly List<DxfPiece> _pieces = new List<DxfPiece>();
            /// <summary>
            /// Keys are entity types, or labels such as "paper-space LINE" and "mesh POLYLINE",
            /// mapped to how often they were skipped.
            /// </summary>
            public readonly SortedDictionary<string, int> Unsupported = new SortedDictionary<string, int>(StringComparer.Ordinal);
            /// <summary>
            /// Items dropped for having no extent, counted by Add, Arc and AddLoop.
            /// </summary>
            public int Degenerate;
            public int PieceCount { get { return _pieces.Count; } }

            // the POLYLINE being collected from its VERTEX entities, until SEQEND
            private DxfPiece _poly;
            /// <summary>
            /// x, y, bulge triples of the current POLYLINE; only FinishPolyline reads them.
            /// </summary>
            private List<double[]> _polyVerts;

            public DxfReader(double arcStepDeg)
            {
                // Zero or negative falls back to 5 degrees, then the value is clamped to 0.5..45;
                // e.g. 90 becomes 45 and 0.1 becomes 0.5, before the conversion to radians.
                _step = Math.Max(0.5, Math.Min(45.0, arcStepDeg > 0 ? arcStepDeg : 5.0)) * Math.PI / 180.0;
            }

            /// <summary>Walks the group pairs; null when the file was read, else the reason.</summary>
            public string Read(string text)
            {
                // CRLF, CR-only and LF files all split the same way; each group is two lines, the
                // code and then its value.
                string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                var codes = new List<int>(lines.Length / 2);
                var values = new List<string>(lines.Length / 2);
                // An odd trailing line with no value after it is ignored.
                for (int i = 0; i + 1 < lines.Length; i += 2)
                {
                    int code;
                    // Codes are trimmed before parsing because DXF writers pad them, e.g. "  0".
                    if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, Inv, out code))
                    {
                        // A blank tail is fine; anything else is not a DXF group code.
                        if (lines[i].Trim().Length == 0 && i >= lines.Length - 2) break;
                        // The reported line number is 1-based.
                        return "not a readable ASCII DXF (line " + (i + 1) + " is not a group code)";
                    }
                    codes.Add(code);
                    // Values are trimmed, so the exact string tests such as "SECTION" and "1"
                    // still match padded files.
                    values.Add(lines[i + 1].Trim());
                }

                string section = null;
                bool sawEntities = false;
                // Only 0 groups are visited; each one is a section marker or the start of an
                // entity.
                for (int k = 0; k < codes.Count; k++)
                {
                    if (codes[k] != 0) continue;
                    string v = values[k];
                    // A SECTION marker is followed by a 2 group that names the section.
                    if (v == "SECTION" && k + 1 < codes.Count && codes[k + 1] == 2)
                    {
                        section = values[k + 1];
                        if (section == "ENTITIES") sawEntities = true;
                        continue;
                    }
                    if (v == "ENDSEC") { section = null; continue; }
                    // Anything after EOF is ignored.
                    if (v == "EOF") break;
                    // the entity's own groups run to the next 0 group
                    int end = k + 1;
                    while (end < codes.Count && codes[end] != 0) end++;
                    // Entities in sections other than ENTITIES, such as BLOCKS, pass through
                    // without being handed to a handler.
                    if (section == "HEADER") continue;
                    if (section == "ENTITIES") Entity(v, codes, values, k + 1, end);
                    // Jumping to end - 1 makes the loop's k++ land on the next 0 group.
                    k = end - 1;
                }
                if (_poly != null) FinishPolyline();   // a POLYLINE cut off before its SEQEND
                // the header's $INSUNITS is a 9 group followed by a 70 group
                for (int k = 0; k + 1 < codes.Count; k++)
                    if (codes[k] == 9 && values[k] == "$INSUNITS" && codes[k + 1] == 70)
                    {
                        int u;
                        int.TryParse(values[k + 1], NumberStyles.Integer, Inv, out u);
                        _scale = UnitScale(u);
                        break;
                    }
                // A file with no ENTITIES section fails here even when its groups all parsed.
                if (!sawEntities)
                    return "not a DXF drawing (no ENTITIES section)";
                // Scaling happens after Add has applied its 1e-9 checks in drawing units; arc
                // stepping is by angle, so the scale does not change point counts.
                if (_scale != 1.0)
                    foreach (DxfPiece p in _pieces)
                        for (int i = 0; i < p.Pts.Count; i++) p.Pts[i] = new Pt(p.Pts[i].X * _scale, p.Pts[i].Y * _scale);
                return null;
            }

            /// <summary>
            /// Maps INSUNITS codes to millimetres per unit; 0 (unitless), 4 (millimetres) and any
            /// other code give 1.
            /// </summary>
            private static double UnitScale(int insUnits)
            {
                switch (insUnits)
                {
                    case 1: return Units.MmPerInch;        // inches
                    case 2: return 304.8;       // feet
                    case 5: return 10.0;        // centimetres
                    case 6: return 1000.0;      // metres
                    case 9: return 0.0254;      // mils
                    case 13: return 0.001;      // microns
                    case 14: return 100.0;      // decimetres
                    default: return 1.0;        // millimetres or unitless
                }
            }

            /// <summary>
            /// Groups from..to-1 belong to this entity, starting just after its 0 group.
            /// </summary>
            private void Entity(string type, List<int> codes, List<string> values, int from, int to)
            {
                // Any entity other than VERTEX ends the POLYLINE being collected; SEQEND is
                // consumed here, and other types go on to be handled as usual.
                if (_poly != null && type != "VERTEX")
                {
                    FinishPolyline();
                    if (type == "SEQEND") return;
                }
                // paper-space items are layout (title blocks, viewports), not the part
                for (int i = from; i < to; i++)
                    if (codes[i] == 67 && values[i] == "1")
                    {
                        if (type != "VERTEX" && type != "SEQEND") Count("paper-space " + type);
                        return;
                    }
                switch (type)
                {
                    case "LINE": Line(codes, values, from, to); break;
                    case "ARC": Arc(codes, values, from, to, false); break;
                    case "CIRCLE": Arc(codes, values, from, to, true); break;
                    case "LWPOLYLINE": LwPolyline(codes, values, from, to); break;
                    case "POLYLINE": BeginPolyline(codes, values, from, to); break;
                    case "VERTEX": Vertex(codes, values, from, to); break;
                    case "SEQEND": break;
                    // Any other entity type is only counted and shown in the skipped note.
                    default: Count(type); break;
                }
            }

            private void Count(string what)
            {
                int n;
                // TryGetValue leaves n at 0 for a new key, so a first sighting stores 1.
                Unsupported.TryGetValue(what, out n);
                Unsupported[what] = n + 1;
            }

            /// <summary>
            /// Returns the first group with the code inside the range; a missing group or a value
            /// that does not parse gives def.
            /// </summary>
            private static double Num(List<int> codes, List<string> values, int from, int to, int code, double def)
            {
                for (int i = from; i < to; i++)
                    if (codes[i] == code)
                    {
                        double v;
                        return double.TryParse(values[i], NumberStyles.Float, Inv, out v) ? v : def;
                    }
                return def;
            }

            private void Add(DxfPiece p)
            {
                // drop repeated points, then anything without extent
                for (int i = p.Pts.Count - 1; i > 0; i--)
                    if (Dist(p.Pts[i], p.Pts[i - 1]) < 1e-9) p.Pts.RemoveAt(i);
                // A closed piece drops a closing point that repeats its start, so rings are stored
                // without the repeat.
                if (p.Closed && p.Pts.Count > 1 && Dist(p.Pts[0], p.Pts[p.Pts.Count - 1]) < 1e-9)
                    p.Pts.RemoveAt(p.Pts.Count - 1);
                // An open piece needs two points and a closed ring three; anything less counts as
                // degenerate.
                if (p.Pts.Count < 2 || (p.Closed && p.Pts.Count < 3)) { Degenerate++; return; }
                _pieces.Add(p);
            }

            private void Line(List<int> c, List<string> v, int from, int to)
            {
                var p = new DxfPiece();
                // Groups 10/20 hold the start and 11/21 the end; Z is ignored.
                p.Pts.Add(new Pt(Num(c, v, from, to, 10, 0), Num(c, v, from, to, 20, 0)));
                p.Pts.Add(new Pt(Num(c, v, from, to, 11, 0), Num(c, v, from, to, 21, 0)));
                Add(p);
            }

            private void Arc(List<int> c, List<string> v, int from, int to, bool circle)
            {
                double cx = Num(c, v, from, to, 10, 0), cy = Num(c, v, from, to, 20, 0);
                double r = Num(c, v, from, to, 40, 0);
                // A zero or negative radius is counted as degenerate and nothing is added.
                if (r <= 1e-9) { Degenerate++; return; }
                var p = new DxfPiece { Closed = circle };
                // A full circle runs from 0 to 2π with open false, so the start is not repeated
                // and there are at least 8 points.
                if (circle) StepArc(p.Pts, cx, cy, r, 0, 2 * Math.PI, false);
                else
                {
                    // DXF arc angles are in degrees, and the arc runs counter-clockwise from the
                    // start angle (50) to the end angle (51).
                    double a0 = Num(c, v, from, to, 50, 0) * Math.PI / 180, a1 = Num(c, v, from, to, 51, 0) * Math.PI / 180;
                    double sweep = a1 - a0;
                    while (sweep <= 1e-12) sweep += 2 * Math.PI;
                    StepArc(p.Pts, cx, cy, r, a0, sweep, true);
                }
                Add(p);
            }

            private void LwPolyline(List<int> c, List<string> v, int from, int to)
            {
                // Bit 1 of the flags marks a closed polyline.
                int flags = (int)Num(c, v, from, to, 70, 0);
                var verts = new List<double[]>();    // x, y, bulge
                // LWPOLYLINE repeats 10/20/42 for each vertex, so groups are walked in order and
                // each 20 or 42 applies to the latest 10; a value that fails to parse reads as 0.
                for (int i = from; i < to; i++)
                {
                    double d;
                    double.TryParse(v[i], NumberStyles.Float, Inv, out d);
                    if (c[i] == 10) verts.Add(new[] { d, 0, 0 });
                    else if (verts.Count > 0 && c[i] == 20) verts[verts.Count - 1][1] = d;
                    else if (verts.Count > 0 && c[i] == 42) verts[verts.Count - 1][2] = d;
                }
                var p = new DxfPiece { Closed = (flags & 1) != 0 };
                Bulged(p.Pts, verts, p.Closed);
                Add(p);
            }

            private void BeginPolyline(List<int> c, List<string> v, int from, int to)
            {
                int flags = (int)Num(c, v, from, to, 70, 0);
                // polygon meshes and polyface meshes are surfaces, not outlines
                if ((flags & (16 | 64)) != 0) { Count("mesh POLYLINE"); _poly = null; return; }
                _poly = new DxfPiece { Closed = (flags & 1) != 0 };
                // Vertices build up here until a non-VERTEX entity calls FinishPolyline.
                _polyVerts = new List<double[]>();
            }

            private void Vertex(List<int> c, List<string> v, int from, int to)
            {
                if (_poly == null) return;   // a vertex of a skipped mesh
                int flags = (int)Num(c, v, from, to, 70, 0);
                if ((flags & 16) != 0) return;     // spline frame control point: not on the curve
                // A missing bulge (42) reads as 0, a straight span.
                _polyVerts.Add(new[] { Num(c, v, from, to, 10, 0), Num(c, v, from, to, 20, 0), Num(c, v, from, to, 42, 0) });
            }

            private void FinishPolyline()
            {
                DxfPiece p = _poly;
                // _poly is cleared before the work, so Entity's pending-polyline check does not
                // fire again.
                _poly = null;
                Bulged(p.Pts, _polyVerts, p.Closed);
                Add(p);
            }

            /// <summary>Vertices with bulges (the arc between a vertex and the next: bulge =
            /// tan(sweep/4), positive CCW) into points.</summary>
            private void Bulged(List<Pt> pts, List<double[]> verts, bool closed)
            {
                int n = verts.Count;
                // With no vertices the piece stays empty, and Add counts it as degenerate.
                if (n == 0) return;
                pts.Add(new Pt(verts[0][0], verts[0][1]));
                // A closed polyline gets one more span, from the last vertex back to the first;
                // its end point repeats the start, and Add removes that repeat.
                int segs = closed ? n : n - 1;
                for (int i = 0; i < segs; i++)
                {
                    double[] a = verts[i], b = verts[(i + 1) % n];
                    double bulge = a[2];
                    // A near-zero bulge is a straight span, so only the end vertex is added.
                    if (Math.Abs(bulge) > 1e-9)
                    {
                        double dx = b[0] - a[0], dy = b[1] - a[1];
                        double chord = Math.Sqrt(dx * dx + dy * dy);
                        if (chord > 1e-12)
                        {
                            // Example: a=(0,0), b=(2,0), bulge 1 gives chord 2, theta π, r 1, h ≈
                            // 0, centre (1,0), a0 π; the sweep π runs counter-clockwise through
                            // (1,-1).
                            double theta = 4 * Math.Atan(bulge);
                            double r = chord / (2 * Math.Sin(theta / 2));      // signed with the sweep
                            double h = r * Math.Cos(theta / 2);                // chord middle → centre, along the left normal
                            // The centre is the chord middle moved h along the left normal (-dy,
                            // dx)/chord; a negative bulge makes r and h negative and moves it to
                            // the right.
                            double cx = (a[0] + b[0]) / 2 - h * dy / chord, cy = (a[1] + b[1]) / 2 + h * dx / chord;
                            double a0 = Math.Atan2(a[1] - cy, a[0] - cx);
                            // The direction comes from the sign of theta, so the radius is passed
                            // as a positive value.
                            StepArcFrom(pts, cx, cy, Math.Abs(r), a0, theta);
                        }
                    }
                    // The exact vertex is appended, so each arc ends on the given point and not on
                    // a recomputed one.
                    pts.Add(new Pt(b[0], b[1]));
                }
            }

            /// <summary>Arc points from angle a0 over a signed sweep, without the first point and
            /// without the last (the caller adds the exact end).</summary>
            private void StepArcFrom(List<Pt> pts, double cx, double cy, double r, double a0, double sweep)
            {
                // Uses n spans of at most _step each but adds only the n-1 inner points: a sweep
                // of π with a 5° step gives n 36 and 35 points.
                int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / _step));
                for (int i = 1; i < n; i++)
                {
                    double a = a0 + sweep * i / n;
                    pts.Add(new Pt(cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
                }
            }

            /// <summary>Arc points CCW from a0 over sweep; an open arc includes both ends, a full
            /// circle leaves out the repeated start.</summary>
            private void StepArc(List<Pt> pts, double cx, double cy, double r, double a0, double sweep, bool open)
            {
                // An open 20° arc at a 5° step gives n 4 and points 0..4, five points; a circle at
                // a 45° step gives eight points.
                int n = Math.Max(open ? 1 : 8, (int)Math.Ceiling(sweep / _step));
                int last = open ? n : n - 1;
                for (int i = 0; i <= last; i++)
                {
                    double a = a0 + sweep * i / n;
                    pts.Add(new Pt(cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
                }
            }

            /// <summary>
            /// Chains the pieces into closed loops (closing duplicate included). Returns how many
            /// duplicate pieces were dropped; <paramref name="open"/> counts the chains that did not
            /// close, <paramref name="tol"/> is the end-matching distance used.
            /// </summary>
            public int Chain(List<Loop> loops, out int open, out double tol)
            {
                open = 0;
                // Takes the bounding box over all piece points; only its larger side sets the
                // tolerance.
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                foreach (DxfPiece p in _pieces)
                    foreach (Pt q in p.Pts)
                    {
                        minX = Math.Min(minX, q.X); minY = Math.Min(minY, q.Y);
                        maxX = Math.Max(maxX, q.X); maxY = Math.Max(maxY, q.Y);
                    }
                double extent = _pieces.Count > 0 ? Math.Max(maxX - minX, maxY - minY) : 0;
                // CAD exports leave tiny gaps between entities; big drawings get a little more slack.
                tol = Math.Max(0.01, extent * 1e-6);
                // Duplicates are marked used before any chaining, so they neither become loops nor
                // join chains.
                int dupes = DropDuplicates(tol);

                // ends of the open pieces on a grid of tol-sized cells
                var grid = new Dictionary<long, List<int>>();
                for (int i = 0; i < _pieces.Count; i++)
                {
                    DxfPiece p = _pieces[i];
                    if (p.Used) continue;
                    // Closed pieces, and open ones with at least three points whose ends lie
                    // within tol, become loops directly without a grid entry.
                    if (p.Closed || (p.Pts.Count >= 3 && Dist(p.Pts[0], p.Pts[p.Pts.Count - 1]) <= tol))
                    {
                        p.Used = true;
                        AddLoop(loops, p.Pts);
                        continue;
                    }
                    // Only the two ends of each open piece go into the grid, since chaining joins
                    // ends only.
                    AddEnd(grid, p.Pts[0], i, tol);
                    AddEnd(grid, p.Pts[p.Pts.Count - 1], i, tol);
                }

                // Each unused piece starts a chain; pieces taken by an earlier chain are skipped.
                for (int i = 0; i < _pieces.Count; i++)
                {
                    DxfPiece start = _pieces[i];
                    if (start.Used) continue;
                    start.Used = true;
                    var chain = new List<Pt>(start.Pts);
                    bool closed = false;
                    // Pass 0 grows the chain from its end; pass 1 reverses the list so the former
                    // start becomes the end and grows there; a chain that closes in pass 0 gets no
                    // second pass.
                    for (int pass = 0; pass < 2 && !closed; pass++)
                    {
                        // forward from the chain's end; the second pass grows the other end
                        if (pass == 1) chain.Reverse();
                        while (true)
                        {
                            Pt end = chain[chain.Count - 1];
                            // The three-point minimum stops a two-point line from closing on
                            // itself.
                            if (chain.Count >= 3 && Dist(end, chain[0]) <= tol) { closed = true; break; }
                            bool atStart;
                            int next = FindEnd(grid, end, tol, out atStart);
                            if (next < 0) break;
                            DxfPiece np = _pieces[next];
                            np.Used = true;
                            // The shared point is skipped: an end matched at the piece's start
                            // appends from index 1, and one matched at its end appends in reverse
                            // without the last point.
                            if (atStart) for (int k = 1; k < np.Pts.Count; k++) chain.Add(np.Pts[k]);
                            else for (int k = np.Pts.Count - 2; k >= 0; k--) chain.Add(np.Pts[k]);
                        }
                    }
                    // An open chain counts once however many pieces it holds, and its pieces stay
                    // used.
                    if (closed) AddLoop(loops, chain);
                    else open++;
                }
                return dupes;
            }

            private void AddLoop(List<Loop> loops, List<Pt> pts)
            {
                var l = new Loop();
                l.Points.AddRange(pts);
                // the ring closes on exactly its first point
                while (l.Points.Count > 1 && Dist(l.Points[0], l.Points[l.Points.Count - 1]) < 1e-9)
                    l.Points.RemoveAt(l.Points.Count - 1);
                // Fewer than three points, or zero area (e.g. a line drawn out and back), counts
                // as degenerate.
                if (l.Points.Count < 3 || Math.Abs(SignedArea(l.Points)) < 1e-9) { Degenerate++; return; }
                // Stored loops repeat their first point as the last; an end within tol but more
                // than 1e-9 away stays, giving a short closing edge.
                l.Points.Add(l.Points[0]);
                l.ComputeBounds();
                loops.Add(l);
            }

            /// <summary>
            /// Floor keeps negative values in the right cell: -0.005 with tol 0.01 gives cell -1,
            /// not 0.
            /// </summary>
            private static long Cell(double v, double tol) { return (long)Math.Floor(v / tol); }

            /// <summary>
            /// Different cells can share a key; that only adds candidates, which the distance
            /// checks in FindEnd and SamePoints then reject.
            /// </summary>
            private static long Key(long cx, long cy) { return cx * 73856093L ^ cy * 19349663L; }

            private static void AddEnd(Dictionary<long, List<int>> grid, Pt p, int piece, double tol)
            {
                long k = Key(Cell(p.X, tol), Cell(p.Y, tol));
                List<int> list;
                if (!grid.TryGetValue(k, out list)) grid[k] = list = new List<int>();
                list.Add(piece);
            }

            /// <summary>An unused open piece with an end within tol of p (the nearest), or -1.</summary>
            private int FindEnd(Dictionary<long, List<int>> grid, Pt p, double tol, out bool atStart)
            {
                atStart = true;
                int best = -1;
                // Starting bestD at tol means only ends within tol can be chosen.
                double bestD = tol;
                long cx = Cell(p.X, tol), cy = Cell(p.Y, tol);
                // Cells are tol wide, so any point within tol of p lies in p's cell or one of its
                // eight neighbours.
                for (long gx = cx - 1; gx <= cx + 1; gx++)
                    for (long gy = cy - 1; gy <= cy + 1; gy++)
                    {
                        List<int> list;
                        if (!grid.TryGetValue(Key(gx, gy), out list)) continue;
                        foreach (int i in list)
                        {
                            DxfPiece q = _pieces[i];
                            if (q.Used) continue;
                            double d0 = Dist(p, q.Pts[0]), d1 = Dist(p, q.Pts[q.Pts.Count - 1]);
                            // On a tie within one piece the start end wins (<= before <); across
                            // pieces a later start at equal distance replaces the earlier choice.
                            if (d0 <= bestD) { bestD = d0; best = i; atStart = true; }
                            if (d1 < bestD) { bestD = d1; best = i; atStart = false; }
                        }
                    }
                return best;
            }

            /// <summary>Marks pieces that repeat an earlier one (same points, either way round) as
            /// used; DXF files often carry the same entity twice.</summary>
            private int DropDuplicates(double tol)
            {
                int dupes = 0;
                var byEnds = new Dictionary<long, List<int>>();
                for (int i = 0; i < _pieces.Count; i++)
                {
                    DxfPiece p = _pieces[i];
                    // Add guarantees at least two points, so both ends exist.
                    Pt a = p.Pts[0], b = p.Pts[p.Pts.Count - 1];
                    // an end-independent key: the cell of the lower-left end and the point count
                    Pt lo = (a.X < b.X || (a.X == b.X && a.Y <= b.Y)) ? a : b;
                    // Cells are 4·tol wide and the point count is XORed in, so only pieces with
                    // equal counts and nearby lower-left ends are compared.
                    long k = Key(Cell(lo.X, tol * 4), Cell(lo.Y, tol * 4)) ^ p.Pts.Count;
                    List<int> list;
                    if (!byEnds.TryGetValue(k, out list)) byEnds[k] = list = new List<int>();
                    bool dup = false;
                    foreach (int j in list)
                        if (SamePoints(_pieces[j], p, tol)) { dup = true; break; }
                    // The earlier piece is kept and each later copy is marked used.
                    if (dup) { p.Used = true; dupes++; }
                    else list.Add(i);
                }
                return dupes;
            }

            private static bool SamePoints(DxfPiece a, DxfPiece b, double tol)
            {
                int n = a.Pts.Count;
                // Pieces with different point counts, or one closed and one open, never match.
                if (n != b.Pts.Count || a.Closed != b.Closed) return false;
                bool fwd = true, rev = true;
                // Forward and reversed matching are checked together, and the loop stops once both
                // fail.
                for (int i = 0; i < n && (fwd || rev); i++)
                {
                    if (fwd && Dist(a.Pts[i], b.Pts[i]) > tol) fwd = false;
                    if (rev && Dist(a.Pts[i], b.Pts[n - 1 - i]) > tol) rev = false;
                }
                return fwd || rev;
            }
        }
    }
}
