using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TorveFen.GCode;
using static TorveFen.GCode.QuickParts;

namespace TorveFen.Engrave
{
    /// <summary>
    /// Toolpaths for imported artwork (<see cref="Artwork"/>).
    ///
    /// <para><b>Absolute-Z model.</b> The operator supplies <b>stock thickness</b> and gets an
    /// absolute plan: stock TOP is <c>Z = StockThicknessMm</c>, the bed is Z0, the cut bottoms
    /// at <c>topZ − Depth</c>. This is the wood-sign use-case ("rout this logo 2 mm deep").</para>
    ///
    /// <para><b>Coordinate origin:</b> work zero is the artwork's lower-left corner
    /// (artwork X +right, Y +up). No rotation, no scaling — geometry is emitted as designed.</para>
    ///
    /// <para><b>Modes:</b></para>
    /// <list type="bullet">
    ///   <item><description><c>CENTERLINE</c> — trace the artwork polylines (open strokes AND
    ///   closed regions), stepped down over several passes.</description></item>
    ///   <item><description><c>OUTLINE</c> — offset each <b>closed</b> region's loop by
    ///   <c>±ToolDia/2</c> (<see cref="QuickParts.OffsetLoop"/>) and cut along it, stepped down.
    ///   Source geometry is never modified.</description></item>
    ///   <item><description><c>FILL</c> — area-clear each closed region inward from its
    ///   perimeter: offset by <c>ToolDia × stepover</c> until the loop disappears, then cut the
    ///   rings <i>inner-first, outermost ring last</i> every level. Regions containing another
    ///   region (a hole) are rejected.</description></item>
    ///   <item><description><c>VCARVE</c> — V-bit carving; see <see cref="VCarve"/>.</description></item>
    /// </list>
    /// </summary>
    public static class EngraveCam
    {
        /// <summary>Operator settings: the mode, the Z plan, the tool.</summary>
        public class Params
        {
            public string Mode = ModeCenterline;

            /// <summary>Engraving cut depth (mm, positive) below the stock TOP.
            /// Not required for <see cref="ModeVCarve"/>.</summary>
            public double DepthMm = 0.5;

            /// <summary>Z per pass (mm).</summary>
            public double StepdownMm = 0.5;

            /// <summary>Cutting feed (mm/min).</summary>
            public double FeedMmMin = 800;

            /// <summary>Entry feed (mm/min).</summary>
            public double PlungeMmMin = 300;

            /// <summary>Clearance above stock TOP for rapids/retracts; moves start here.</summary>
            public double SafeZMm = 5.0;

            /// <summary>Stock thickness (mm). Absolute plan: stock TOP = +StockThicknessMm on
            /// the emitted Z axis; the bed is Z0. <c>depth ≤ StockThickness</c> is validated.</summary>
            public double StockThicknessMm = 18.0;

            /// <summary>End-mill diameter for OUTLINE/FILL math (0 disables OUTLINE offsetting;
            /// FILL requires it).</summary>
            public double ToolDiaMm = 3.0;

            /// <summary>V-bit included angle (degrees) for <see cref="ModeVCarve"/>. Default 60°.</summary>
            public double VAngleDeg = 60.0;

            /// <summary>V-bit depth cap (mm) for <see cref="ModeVCarve"/>.</summary>
            public double VMaxDepthMm = 3.0;

            /// <summary>FILL stepover as a fraction of tool diameter (0.1–0.9; 0.5=50%).</summary>
            public double StepoverFrac = 0.45;

            /// <summary>Arc-fit tolerance (mm) handed to <see cref="ArcEmit.EmitXY"/>; &gt;0 fits
            /// runs of segments lying on a circle as G2/G3. Default 0.01mm.</summary>
            public double ArcFitTolMm = 0.01;

            /// <summary>SPINDLE AUTO: RPM to program as <c>S&lt;n&gt; M3</c> after the header
            /// with a spin-up dwell, and <c>M5</c> after the final retract.
            /// 0 = operator manages the spindle (no M3/M5).</summary>
            public double SpindleRpm = 0;

            /// <summary>Spin-up dwell time (s, <c>G4 P</c>) emitted right after
            /// <see cref="SpindleRpm"/>'s M3. Default 3s; 0 = no dwell.</summary>
            public double SpindleSpinupSec = 3.0;

            /// <summary>Tool note carried into the header comment.</summary>
            public string ToolNote = "uses the CURRENT tool — set it before starting";

            /// <summary>OUTLINE cut side (<see cref="ModeOutline"/> only): 0=outside, 1=inside, 2=exact.</summary>
            public int OutlineSide;
        }

        public class Result
        {
            public string GCode;
            public string Error;
            public double CutLengthMm;
            public double EstMinutes;

            /// <summary>Number of Z step-downs emitted (1 for V-carve).</summary>
            public int Passes;
        }

        public const string ModeCenterline = "CENTERLINE";
        public const string ModeOutline = "OUTLINE";
        public const string ModeFill = "FILL";
        public const string ModeVCarve = "VCARVE";

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static string F(double v)
        {
            // Invariant culture and at most three decimals keep the G-code using a '.' decimal
            // point on any Windows locale. Trailing zeros are dropped, so 5.000 prints as "5".
            return v.ToString("0.###", Inv);
        }

        public static Result Generate(Artwork art, Params p)
        {
            var r = new Result();
            if (art == null || art.Paths.Count == 0)
            {
                r.Error = "No artwork loaded.";
                return r;
            }
            if (p.DepthMm <= 0 && p.Mode != ModeVCarve)
            {
                r.Error = "Engraving depth must be positive.";
                return r;
            }
            // V-carve is checked against its depth cap, every other mode against DepthMm. Either
            // way a plan deeper than the stock would put the cut bottom below Z0, into the bed.
            double planDepth = p.Mode == ModeVCarve ? p.VMaxDepthMm : p.DepthMm;
            if (planDepth > p.StockThicknessMm)
            {
                r.Error = "Depth exceeds the stock thickness (" + F(p.StockThicknessMm) +
                          " mm) — the tool would cut into the bed.";
                return r;
            }
            // A non-positive stepdown becomes one full-depth pass. This runs after the depth
            // checks and writes back into the caller's Params, so the change persists. For VCARVE
            // with depth 0 the stepdown becomes 0, and the later pass count is not used for that
            // mode.
            if (p.StepdownMm <= 0) p.StepdownMm = p.DepthMm;

            double top = p.StockThicknessMm;       // absolute: stock TOP on the Z axis
            double safe = top + p.SafeZMm;         // retract/approach plane
            var sb = new StringBuilder(16384);
            sb.Append("%\n");
            sb.Append("(TorveFen Engrave — ").Append(ArcEmit.SafeComment(art.Name)).Append(" · ")
              .Append(p.Mode).Append(")\n");
            sb.Append("(artwork ").Append(F(art.Width)).Append(" x ").Append(F(art.Height))
              .Append(" mm · ").Append(art.ClosedCount.ToString(Inv)).Append(" regions + ")
              .Append(art.OpenCount.ToString(Inv)).Append(" strokes)\n");
            if (p.Mode == ModeVCarve)
                sb.Append("(v-bit included angle ").Append(F(p.VAngleDeg)).Append(" deg · max depth ")
                  .Append(F(p.VMaxDepthMm)).Append(" mm)\n");
            else
                sb.Append("(depth ").Append(F(p.DepthMm)).Append(" mm · passes of ").Append(F(p.StepdownMm))
                  .Append(" mm)\n");
            sb.Append("(tool: ").Append(ArcEmit.SafeComment(p.ToolNote)).Append(")\n");
            sb.Append("(origin: work zero = artwork LOWER-LEFT · Z0 = stock BOTTOM/bed, stock top Z")
              .Append(F(top)).Append(")\n");
            if (p.ArcFitTolMm > 0)
                sb.Append("(arcs: true G2/G3 fitted within ").Append(F(p.ArcFitTolMm)).Append("mm)\n");
            if (p.SpindleRpm > 0)
                sb.Append("(spindle: AUTO S").Append(p.SpindleRpm.ToString("0", Inv))
                  .Append(" M3 + spin-up dwell; M5 at end)\n");
            sb.Append("G21 G90 G94\n");
            if (p.SpindleRpm > 0)
            {
                sb.Append("S").Append(p.SpindleRpm.ToString("0", Inv)).Append(" M3\n");
                // A dwell shorter than 0.01 s is omitted. The P value is formatted with one
                // decimal place.
                if (p.SpindleSpinupSec > 0.01)
                    sb.Append("G4 P").Append(p.SpindleSpinupSec.ToString("0.#", Inv)).Append("\n");
            }
            sb.Append("G0 Z").Append(F(safe)).Append("\n");

            string err;
            double cutLen = 0;
            switch (p.Mode)
            {
                case ModeCenterline: err = EmitCenterline(sb, art, p, top, safe, ref cutLen); break;
                case ModeOutline: err = EmitOutline(sb, art, p, top, safe, ref cutLen); break;
                case ModeFill: err = EmitFill(sb, art, p, top, safe, ref cutLen); break;
                case ModeVCarve:
                    err = VCarve.Emit(sb, art, p, top, safe, ref cutLen);
                    break;
                default:
                    err = "Unknown engrave mode \"" + p.Mode + "\".";
                    break;
            }
            // On error no partial program is returned. Result.GCode stays null and only Error is
            // set.
            if (err != null) { r.Error = err; return r; }

            sb.Append("G0 Z").Append(F(safe)).Append("\n");
            if (p.SpindleRpm > 0) sb.Append("M5\n");
            sb.Append("M2\n%\n");

            r.GCode = sb.ToString();
            r.CutLengthMm = cutLen;
            r.Passes = p.Mode == ModeVCarve ? 1 :
                (int)Math.Ceiling(p.DepthMm / p.StepdownMm);
            // Rough estimate only: time at the cutting feed over the summed cut length, plus a
            // flat 0.6 min. Feed is clamped to at least 1 so a zero or negative feed cannot divide
            // by zero. Example: 1200 mm at 800 mm/min gives 1.5 + 0.6 = 2.1 min.
            r.EstMinutes = cutLen / Math.Max(1, p.FeedMmMin) + 0.6; // + 0.6 min rapid/retract allowance
            return r;
        }

        // ---------------------------------------------------------------- CENTERLINE

        private static string EmitCenterline(StringBuilder sb, Artwork art, Params p,
            double top, double safe, ref double cutLen)
        {
            // Ceiling, so a remainder still gets its own shallower final pass. Example: 2 / 0.75
            // is 2.67, which gives 3 passes.
            int passes = (int)Math.Ceiling(p.DepthMm / p.StepdownMm);
            int n = 0;
            foreach (ArtPath path in art.Paths)
            {
                // Paths with fewer than two points are skipped and not counted. If every path is
                // skipped, the "no drawable paths" error is returned.
                if (path.Points.Count < 2) continue;
                n++;
                sb.Append("(").Append(path.Closed ? "loop" : "stroke").Append(" ")
                  .Append(n.ToString(Inv)).Append(")\n");
                List<Pt> q = path.Points;
                // approach the start above the stroke
                sb.Append("G0 X").Append(F(q[0].X)).Append(" Y").Append(F(q[0].Y)).Append("\n");
                for (int pass = 1; pass <= passes; pass++)
                {
                    // Each pass goes one stepdown deeper and the last pass is clamped to the exact
                    // depth. Example: top 18, depth 2, step 0.75 gives 3 passes at Z17.25, Z16.5
                    // and Z16.
                    double z = top - Math.Min(p.DepthMm, pass * p.StepdownMm);
                    // The plunge carries its own feed. The next line switches to the cutting feed
                    // so the XY moves do not run at plunge speed.
                    sb.Append("G1 Z").Append(F(z)).Append(" F").Append(F(p.PlungeMmMin)).Append("\n");
                    sb.Append("F").Append(F(p.FeedMmMin)).Append("\n");
                    // open strokes: odd passes forward, even passes reversed
                    bool forward = path.Closed || pass % 2 == 1;
                    if (path.Closed)
                    {
                        // close the loop back to its first vertex
                        List<Pt> loop = new List<Pt>(q);
                        // Adds the first vertex again only when the loop is not already closed
                        // within 1e-9, so the path comes back to its start without a zero-length
                        // duplicate segment.
                        if (Math.Abs(loop[0].X - loop[loop.Count - 1].X) > 1e-9 ||
                            Math.Abs(loop[0].Y - loop[loop.Count - 1].Y) > 1e-9) loop.Add(loop[0]);
                        ArcEmit.EmitXY(sb, loop, 1, loop.Count, 0, 0, p.ArcFitTolMm);
                        cutLen += path.Length;
                    }
                    else if (forward)
                    {
                        ArcEmit.EmitXY(sb, q, 1, q.Count, 0, 0, p.ArcFitTolMm);
                        cutLen += path.Length;
                    }
                    else
                    {
                        List<Pt> rev = new List<Pt>(q);
                        rev.Reverse();
                        ArcEmit.EmitXY(sb, rev, 1, rev.Count, 0, 0, p.ArcFitTolMm);
                        cutLen += path.Length;
                    }
                }
                sb.Append("G0 Z").Append(F(safe)).Append("\n");
            }
            if (n == 0) return "Artwork has no drawable paths.";
            return null;
        }

        // ---------------------------------------------------------------- OUTLINE

        /// <summary>Offset each <b>closed</b> region's loop by <c>±toolRadius</c>
        /// (<see cref="QuickParts.OffsetLoop"/>) and cut along it. OPEN strokes are skipped —
        /// there is no outline of a stroke.</summary>
        private static string EmitOutline(StringBuilder sb, Artwork art, Params p,
            double top, double safe, ref double cutLen)
        {
            int passes = (int)Math.Ceiling(p.DepthMm / p.StepdownMm);
            int n = 0;
            foreach (ArtPath path in art.Paths)
            {
                if (!path.Closed || path.Points.Count < 3) continue;
                n++;
                Loop src = path.ToLoop();
                Loop target = src;
                if (p.OutlineSide != 2 && p.ToolDiaMm > 0)
                {
                    // A positive offset grows the loop for an outside cut, and a negative offset
                    // shrinks it for an inside cut. Any OutlineSide value other than 0 or 2 is
                    // treated as inside. Side 2 (exact), or a tool diameter of 0, cuts the source
                    // loop unchanged.
                    double off = (p.ToolDiaMm / 2.0) * (p.OutlineSide == 0 ? 1 : -1);
                    string note;
                    target = QuickParts.OffsetLoop(src, off, 5.0, out note);
                    // The first region whose offset fails aborts the whole job, and the offset's
                    // note is passed back in the error.
                    if (target == null)
                        return "region " + n.ToString(Inv) + " is not cuttable " +
                               (p.OutlineSide == 0 ? "OUTSIDE" : "INSIDE") + " with tool Ø" + F(p.ToolDiaMm) +
                               " mm: " + note;
                }
                sb.Append("(outline ").Append(n.ToString(Inv)).Append(")\n");
                List<Pt> q = target.Points;
                sb.Append("G0 X").Append(F(q[0].X)).Append(" Y").Append(F(q[0].Y)).Append("\n");
                for (int pass = 1; pass <= passes; pass++)
                {
                    double z = top - Math.Min(p.DepthMm, pass * p.StepdownMm);
                    sb.Append("G1 Z").Append(F(z)).Append(" F").Append(F(p.PlungeMmMin)).Append("\n");
                    sb.Append("F").Append(F(p.FeedMmMin)).Append("\n");
                    ArcEmit.EmitXY(sb, q, 1, q.Count, 0, 0, p.ArcFitTolMm);
                    // Cut length uses the offset loop's perimeter, not the source loop's, because
                    // that is the path the tool actually follows.
                    cutLen += target.Perimeter;
                }
                sb.Append("G0 Z").Append(F(safe)).Append("\n");
            }
            if (n == 0)
                return art.OpenCount > 0
                    ? "OUTLINE needs closed regions — this artwork is open strokes only (use CENTERLINE)."
                    : "Artwork has no closed regions.";
            return null;
        }

        // ---------------------------------------------------------------- FILL (area-clear, hole-guarded)

        /// <summary>Area-clear each closed region inward from its perimeter. Rings are built with
        /// <see cref="QuickParts.OffsetLoop"/> at tool radius, then every
        /// <c>ToolDia × stepover</c> further in, until the offset no longer exists (a thin region
        /// simply gets fewer rings). Each level plunges at the innermost ring's start and cuts the
        /// rings <i>inner-first, outermost ring last</i>, stepping between rings at depth, then
        /// retracts. Regions containing another region are refused.</summary>
        private static string EmitFill(StringBuilder sb, Artwork art, Params p,
            double top, double safe, ref double cutLen)
        {
            if (p.ToolDiaMm <= 0) return "FILL needs the tool diameter (Ø > 0).";
            // Gather closed regions; a region holding another one (a hole) is refused below.
            List<ArtPath> regions = new List<ArtPath>();
            foreach (ArtPath path in art.Paths)
            {
                if (!path.Closed || path.Points.Count < 3) continue;
                regions.Add(path);
            }
            if (regions.Count == 0)
                return art.OpenCount > 0
                    ? "FILL needs closed regions — this artwork is open strokes only (use CENTERLINE)."
                    : "Artwork has no closed regions.";
            int passes = (int)Math.Ceiling(p.DepthMm / p.StepdownMm);
            var violations = new List<string>();
            {
                int pi, pj;
                // Every ordered pair is tested, so the check is O(n²) containment tests. A region
                // nested inside another is caught whichever way round the two are listed.
                for (pi = 0; pi < regions.Count; pi++)
                    for (pj = 0; pj < regions.Count; pj++)
                        if (pi != pj && Contains(regions[pi], regions[pj]))
                            violations.Add("region " + (pi + 1).ToString(Inv) + " contains region " + (pj + 1).ToString(Inv) + " (an island/counter) — FILL v1 clears solid regions only; use V-CARVE for lettering with counters.");
            }
            // Only the first containment found is reported. Any single hole refuses the whole job
            // before any FILL G-code is appended.
            if (violations.Count > 0) return violations[0];
            int regI = 0;
            foreach (ArtPath path in regions)
            {
                regI++;

                List<Loop> rings = new List<Loop>();
                Loop current = path.ToLoop();
                // The first ring sits one tool radius inside the boundary, so the cutter edge just
                // touches the region outline. Each further ring moves in by ToolDia times
                // stepover.
                double distFromLine = p.ToolDiaMm / 2.0;
                // The 500-ring cap stops the loop even if the offset never fails.
                for (int guard = 1; guard <= 500; guard++)        // hard cap on iterations
                {
                    string note;
                    Loop inside = QuickParts.OffsetLoop(current, -distFromLine, 5.0, out note);
                    if (inside == null) break;   // no room for another ring
                    rings.Add(inside);
                    // Stepover is clamped to 0.1–0.9 of the tool diameter whatever the setting.
                    // Example: a 3 mm tool at 0.45 gives rings at 1.5, 2.85 and 4.2 mm in from the
                    // line.
                    distFromLine += p.ToolDiaMm * Math.Max(0.1, Math.Min(0.9, p.StepoverFrac));
                }
                if (rings.Count == 0)
                    return "region " + regI.ToString(Inv) + " is too small to fill with tool Ø" +
                           F(p.ToolDiaMm) + " mm.";

                // inner-first, outermost ring last — tool leaves through the finished
                // outside surface
                rings.Reverse();
                sb.Append("(fill ").Append(regI.ToString(Inv)).Append(" · ")
                  .Append(rings.Count.ToString(Inv)).Append(" rings)\n");
                for (int pass = 1; pass <= passes; pass++)
                {
                    double z = top - Math.Min(p.DepthMm, pass * p.StepdownMm);
                    Pt start = rings[0].Points[0];
                    sb.Append("G0 X").Append(F(start.X)).Append(" Y").Append(F(start.Y)).Append("\n");
                    sb.Append("G1 Z").Append(F(z)).Append(" F").Append(F(p.PlungeMmMin)).Append("\n");
                    sb.Append("F").Append(F(p.FeedMmMin)).Append("\n");
                    double lastX = start.X;
                    double lastY = start.Y;
                    foreach (Loop ring in rings)
                    {
                        List<Pt> q = ring.Points;
                        // step over to this ring's start at depth
                        if (Math.Abs(q[0].X - lastX) > 1e-9 || Math.Abs(q[0].Y - lastY) > 1e-9)
                        {
                            sb.Append("G1 X").Append(F(q[0].X)).Append(" Y").Append(F(q[0].Y)).Append("\n");
                            cutLen += Dist(lastX, lastY, q[0].X, q[0].Y);
                        }
                        ArcEmit.EmitXY(sb, q, 1, q.Count, 0, 0, p.ArcFitTolMm);
                        cutLen += ring.Perimeter;
                        // Ring starts are tracked instead of ring ends. This relies on each ring
                        // ending back at its own first point.
                        lastX = q[0].X;
                        lastY = q[0].Y;
                    }
                    sb.Append("G0 Z").Append(F(safe)).Append("\n");
                }
            }
            return null;
        }

        // ---------------------------------------------------------------- FILL — hole-guard primitives

        /// <summary>Does the CLOSED ring <paramref name="outer"/> contain the CLOSED ring
        /// <paramref name="inner"/> (the island/counter case FILL rejects)? Bbox
        /// containment first (cheap reject), then an even-odd ray-cast point-in-polygon
        /// on a probe point of the inner ring.</summary>
        internal static bool Contains(ArtPath outer, ArtPath inner)
        {
            outer.ComputeBounds();
            inner.ComputeBounds();
            // An inner bbox that is not fully inside the outer bbox rules out containment without
            // any ray casting.
            if (inner.MinX < outer.MinX || inner.MaxX > outer.MaxX ||
                inner.MinY < outer.MinY || inner.MaxY > outer.MaxY) return false;
            Pt probe = inner.Points[0];
            // Containment holds if either the midpoint between the first and middle vertices or
            // the first vertex tests inside. Probing two points guards against a single probe that
            // falls exactly on the outer boundary.
            return PointInPath(outer, (probe.X + inner.Points[inner.Points.Count / 2].X) / 2.0,
                               (probe.Y + inner.Points[inner.Points.Count / 2].Y) / 2.0) ||
                   PointInPath(outer, probe.X, probe.Y);
        }

        internal static bool PointInPath(ArtPath path, double x, double y)
        {
            bool inside = false;
            List<Pt> p = path.Points;
            // Even-odd ray cast: each edge that straddles y and crosses to the right of x toggles
            // the result. Here j trails i, so the closing edge from the last point back to the
            // first is included. The straddle test means the division never sees equal Ys.
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
                if ((p[i].Y > y) != (p[j].Y > y) &&
                    x < (p[j].X - p[i].X) * (y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X) inside = !inside;
            return inside;
        }

        internal static double Dist(double ax, double ay, double bx, double by)
        {
            double dx = bx - ax, dy = by - ay;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Does the closed polyline cross itself? Checks every pair of non-adjacent
        /// segments for a strict crossing.</summary>
        internal static bool SelfIntersects(ArtPath path)
        {
            List<Pt> q = path.Points;
            int m = q.Count;
            if (m < 4) return false;
            for (int i = 0; i < m; i++)
            {
                int i2 = (i + 1) % m;
                // Starting at i+2 skips the adjacent segment. The j2 == i check skips the
                // wrap-around pair of the last and first segments, which share a vertex.
                for (int j = i + 2; j < m; j++)
                {
                    int j2 = (j + 1) % m;
                    if (j2 == i) continue;
                    if (SegsCross(q[i], q[i2], q[j], q[j2])) return true;
                }
            }
            return false;
        }

        private static bool SegsCross(Pt a, Pt b, Pt c, Pt d)
        {
            double d1 = Cross(c, d, a), d2 = Cross(c, d, b), d3 = Cross(a, b, c), d4 = Cross(a, b, d);
            // Only strict crossings count. A touching endpoint or a collinear overlap gives a zero
            // cross product and is not reported.
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) &&
                   ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }

        private static double Cross(Pt o, Pt a, Pt b)
        {
            // Z of (a−o)×(b−o). A positive value means b lies left of the line from o to a, a
            // negative value means right, and zero means collinear.
            return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }
    }
}
