using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TorveFen.GCode;
using static TorveFen.GCode.QuickParts;

namespace TorveFen.Engrave
{
    /// <summary>
    /// V-CARVE: carve the artwork's closed regions with a V-bit so that every wall comes out
    /// exactly on the outline and the depth follows the width of the region.
    ///
    /// <para>For each point b on a region boundary (with its inward normal n) the largest circle
    /// that touches the boundary at b and holds no other part of any boundary has radius r; its
    /// centre b + r·n lies on the region's centre line (medial axis). A V-bit of half angle α
    /// standing at b + r·n at depth r / tan α touches the wall at b with its flank and nothing
    /// else, so following those centres around every boundary loop carves the region exactly.
    /// Depth is capped at <see cref="EngraveCam.Params.VMaxDepthMm"/> (radius rMax = depth·tan α);
    /// where the region is wider, the bit runs at the cap along b + rMax·n and extra rings further
    /// in, spaced by STEPOVER % of the cut width at the cap, clear the flat bottom. Open strokes
    /// are not carved.</para>
    /// </summary>
    public static class VCarve
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>A boundary may reach this far (mm) into the free circle, so that a flattened
        /// curve's polygon corners do not pull the bit up to the surface at every vertex; the bit
        /// then stands that much shallower, so it still touches no wall.</summary>
        private const double WallTolMm = 0.02;

        private static string F(double v) { return v.ToString("0.###", Inv); }

        /// <summary>One boundary sample: the point, its inward normal, and the free radius.</summary>
        private struct Sample
        {
            public double X, Y, NX, NY, R;
        }

        /// <summary>Append the V-carve moves for every closed region of <paramref name="art"/>.
        /// The tool is at <paramref name="safe"/> on entry and is left there. Returns an error
        /// text, or null.</summary>
        public static string Emit(StringBuilder sb, Artwork art, EngraveCam.Params p, double top,
            double safe, ref double cutLen)
        {
            if (p.VAngleDeg <= 0 || p.VAngleDeg >= 180)
                return "V-bit angle must be between 0 and 180 degrees.";
            if (p.VMaxDepthMm <= 0) return "V max depth must be positive.";
            var regions = new List<ArtPath>();
            foreach (ArtPath path in art.Paths)
                if (path.Closed && path.Points.Count >= 3) regions.Add(path);
            if (regions.Count == 0)
                return art.OpenCount > 0
                    ? "V-CARVE needs closed regions — this artwork is open strokes only (use CENTERLINE)."
                    : "Artwork has no closed regions.";

            double tanA = Math.Tan(p.VAngleDeg / 2 * Math.PI / 180);
            double rMax = p.VMaxDepthMm * tanA;
            // Clearing rings below the cap are spaced by the stepover share of the cut width there.
            double step = Math.Max(0.1, Math.Min(0.9, p.StepoverFrac)) * 2 * rMax;
            // Boundary sample spacing: fine enough to follow the centre line of narrow strokes.
            double h = Math.Max(0.05, Math.Min(0.3, rMax / 3));
            double tol = Math.Max(0.002, p.ArcFitTolMm);

            var grid = new SegGrid(regions);
            int n = 0;
            foreach (ArtPath region in regions)
            {
                n++;
                int depth = 0;
                foreach (ArtPath other in regions)
                    if (other != region && EngraveCam.Contains(other, region)) depth++;
                // Regions are filled even-odd: a loop inside an odd number of loops is a hole, and
                // the material to carve lies outside it.
                bool ccw = QuickParts.SignedArea(region.Points) > 0;
                bool interiorLeft = ccw == (depth % 2 == 0);
                List<Sample> samples = SampleLoop(region.Points, interiorLeft, h);
                if (samples.Count < 3) continue;
                double maxR = 0;
                for (int i = 0; i < samples.Count; i++)
                {
                    Sample s = samples[i];
                    s.R = grid.FreeRadius(s.X, s.Y, s.NX, s.NY, WallTolMm);
                    samples[i] = s;
                    maxR = Math.Max(maxR, s.R);
                }
                int clearing = maxR > rMax + 1e-6 ? (int)Math.Ceiling((maxR - rMax) / step) : 0;
                sb.Append("(v-carve region ").Append(n.ToString(Inv)).Append(clearing > 0
                    ? " · " + clearing.ToString(Inv) + " clearing rings at the depth cap" : "").Append(")\n");
                // Clearing rings first, innermost first; the wall-defining pass last.
                for (int k = clearing; k >= 0; k--)
                {
                    double reach = k == 0 ? rMax : Math.Min(maxR, rMax + k * step);
                    var pass = new List<double[]>(samples.Count + 1);
                    foreach (Sample s in samples)
                    {
                        double off = Math.Min(s.R, reach);
                        // Standing at b + r·n, the flank reaches r − tol: no wall is entered.
                        double reachDepth = Math.Min(Math.Max(0, s.R - WallTolMm), rMax) / tanA;
                        pass.Add(new[] { s.X + off * s.NX, s.Y + off * s.NY, top - reachDepth });
                    }
                    pass.Add(pass[0]);
                    cutLen += EmitPass(sb, Simplify(pass, tol), p, safe);
                }
            }
            return null;
        }

        /// <summary>Boundary samples of one closed loop with inward normals: every vertex (a fan of
        /// normals around a reflex corner, the bisector at a convex one) and points every
        /// <paramref name="h"/> mm along each edge.</summary>
        private static List<Sample> SampleLoop(List<Pt> q, bool interiorLeft, double h)
        {
            var pts = new List<Pt>(q.Count);
            foreach (Pt pt in q)
                if (pts.Count == 0 || QuickParts.Dist(pts[pts.Count - 1], pt) > 1e-9) pts.Add(pt);
            if (pts.Count > 1 && QuickParts.Dist(pts[0], pts[pts.Count - 1]) <= 1e-9) pts.RemoveAt(pts.Count - 1);
            var list = new List<Sample>();
            int m = pts.Count;
            if (m < 3) return list;
            for (int i = 0; i < m; i++)
            {
                Pt prev = pts[(i + m - 1) % m], cur = pts[i], next = pts[(i + 1) % m];
                double inX, inY, outX, outY;
                Normal(prev, cur, interiorLeft, out inX, out inY);
                Normal(cur, next, interiorLeft, out outX, out outY);
                double turn = Math.Atan2(inX * outY - inY * outX, inX * outX + inY * outY);
                // The normals turn the way the interior does at a reflex corner.
                bool reflex = interiorLeft ? turn < 0 : turn > 0;
                if (reflex && Math.Abs(turn) > 1e-6)
                {
                    int fan = Math.Max(1, (int)Math.Ceiling(Math.Abs(turn) / (Math.PI / 18)));
                    double a0 = Math.Atan2(inY, inX);
                    for (int f = 0; f <= fan; f++)
                    {
                        double a = a0 + turn * f / fan;
                        list.Add(new Sample { X = cur.X, Y = cur.Y, NX = Math.Cos(a), NY = Math.Sin(a) });
                    }
                }
                else
                {
                    double bx = inX + outX, by = inY + outY, bl = Math.Sqrt(bx * bx + by * by);
                    if (bl < 1e-9) { bx = inX; by = inY; bl = 1; }
                    list.Add(new Sample { X = cur.X, Y = cur.Y, NX = bx / bl, NY = by / bl });
                }
                double len = QuickParts.Dist(cur, next);
                int steps = (int)Math.Ceiling(len / h);
                for (int j = 1; j < steps; j++)
                {
                    double t = (double)j / steps;
                    list.Add(new Sample
                    {
                        X = cur.X + (next.X - cur.X) * t,
                        Y = cur.Y + (next.Y - cur.Y) * t,
                        NX = outX, NY = outY
                    });
                }
            }
            return list;
        }

        /// <summary>Unit normal of the edge a→b on the interior side.</summary>
        private static void Normal(Pt a, Pt b, bool interiorLeft, out double nx, out double ny)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, l = Math.Sqrt(dx * dx + dy * dy);
            dx /= l; dy /= l;
            if (interiorLeft) { nx = -dy; ny = dx; }
            else { nx = dy; ny = -dx; }
        }

        /// <summary>Writes one closed pass: rapid over its start, plunge, follow, retract. Returns
        /// the cut length.</summary>
        private static double EmitPass(StringBuilder sb, List<double[]> pts, EngraveCam.Params p, double safe)
        {
            double[] s = pts[0];
            sb.Append("G0 X").Append(F(s[0])).Append(" Y").Append(F(s[1])).Append("\n");
            sb.Append("G1 Z").Append(F(s[2])).Append(" F").Append(F(p.PlungeMmMin)).Append("\n");
            sb.Append("F").Append(F(p.FeedMmMin)).Append("\n");
            double len = 0;
            for (int i = 1; i < pts.Count; i++)
            {
                double[] a = pts[i - 1], b = pts[i];
                double dx = b[0] - a[0], dy = b[1] - a[1], dz = b[2] - a[2];
                len += Math.Sqrt(dx * dx + dy * dy + dz * dz);
                sb.Append("G1 X").Append(F(b[0])).Append(" Y").Append(F(b[1])).Append(" Z").Append(F(b[2])).Append("\n");
            }
            sb.Append("G0 Z").Append(F(safe)).Append("\n");
            return len;
        }

        /// <summary>Douglas–Peucker in 3-D: drops points lying within <paramref name="tol"/> of the
        /// line through their kept neighbours. The first and last points are always kept.</summary>
        private static List<double[]> Simplify(List<double[]> pts, double tol)
        {
            int n = pts.Count;
            if (n < 3) return pts;
            var keep = new bool[n];
            keep[0] = keep[n - 1] = true;
            var stack = new Stack<int[]>();
            stack.Push(new[] { 0, n - 1 });
            while (stack.Count > 0)
            {
                int[] span = stack.Pop();
                int a = span[0], b = span[1];
                double worst = -1;
                int at = -1;
                for (int i = a + 1; i < b; i++)
                {
                    double d = LineDist3(pts[i], pts[a], pts[b]);
                    if (d > worst) { worst = d; at = i; }
                }
                if (at > 0 && worst > tol)
                {
                    keep[at] = true;
                    stack.Push(new[] { a, at });
                    stack.Push(new[] { at, b });
                }
            }
            var res = new List<double[]>();
            for (int i = 0; i < n; i++) if (keep[i]) res.Add(pts[i]);
            return res;
        }

        private static double LineDist3(double[] p, double[] a, double[] b)
        {
            double vx = b[0] - a[0], vy = b[1] - a[1], vz = b[2] - a[2];
            double wx = p[0] - a[0], wy = p[1] - a[1], wz = p[2] - a[2];
            double vv = vx * vx + vy * vy + vz * vz;
            double t = vv < 1e-18 ? 0 : Math.Max(0, Math.Min(1, (wx * vx + wy * vy + wz * vz) / vv));
            double dx = wx - t * vx, dy = wy - t * vy, dz = wz - t * vz;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Every boundary edge of the regions in a uniform grid, for the free-radius search: the
        /// largest circle through a boundary point, centred along its inward normal, that no
        /// boundary enters deeper than the tolerance.
        /// </summary>
        private sealed class SegGrid
        {
            private readonly double[] _ax, _ay, _bx, _by;
            private readonly List<int>[] _cells;
            private readonly int[] _seen;
            private int _stamp;
            private readonly double _x0, _y0, _cell, _maxR;
            private readonly int _nx, _ny;

            public SegGrid(List<ArtPath> loops)
            {
                var ax = new List<double>(); var ay = new List<double>();
                var bx = new List<double>(); var by = new List<double>();
                double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                foreach (ArtPath lp in loops)
                {
                    List<Pt> q = lp.Points;
                    for (int i = 0; i < q.Count; i++)
                    {
                        Pt a = q[i], b = q[(i + 1) % q.Count];
                        if (QuickParts.Dist(a, b) < 1e-12) continue;
                        ax.Add(a.X); ay.Add(a.Y); bx.Add(b.X); by.Add(b.Y);
                        x0 = Math.Min(x0, a.X); y0 = Math.Min(y0, a.Y);
                        x1 = Math.Max(x1, a.X); y1 = Math.Max(y1, a.Y);
                    }
                }
                _ax = ax.ToArray(); _ay = ay.ToArray(); _bx = bx.ToArray(); _by = by.ToArray();
                _seen = new int[_ax.Length];
                double w = Math.Max(x1 - x0, 1e-3), hgt = Math.Max(y1 - y0, 1e-3);
                // No inscribed circle is wider than the extent of the artwork.
                _maxR = Math.Sqrt(w * w + hgt * hgt);
                _cell = Math.Max(Math.Sqrt(w * hgt / Math.Max(1, _ax.Length)) * 2, Math.Max(w, hgt) / 256);
                _nx = Math.Max(1, (int)Math.Ceiling(w / _cell));
                _ny = Math.Max(1, (int)Math.Ceiling(hgt / _cell));
                _x0 = x0; _y0 = y0;
                _cells = new List<int>[_nx * _ny];
                for (int s = 0; s < _ax.Length; s++)
                {
                    int i0 = CellX(Math.Min(_ax[s], _bx[s])), i1 = CellX(Math.Max(_ax[s], _bx[s]));
                    int j0 = CellY(Math.Min(_ay[s], _by[s])), j1 = CellY(Math.Max(_ay[s], _by[s]));
                    for (int i = i0; i <= i1; i++)
                        for (int j = j0; j <= j1; j++)
                        {
                            int c = j * _nx + i;
                            if (_cells[c] == null) _cells[c] = new List<int>();
                            _cells[c].Add(s);
                        }
                }
            }

            private int CellX(double x) { return Math.Max(0, Math.Min(_nx - 1, (int)((x - _x0) / _cell))); }
            private int CellY(double y) { return Math.Max(0, Math.Min(_ny - 1, (int)((y - _y0) / _cell))); }

            /// <summary>Free radius at boundary point (x, y) with inward normal (nx, ny).</summary>
            public double FreeRadius(double x, double y, double nx, double ny, double tau)
            {
                _stamp++;
                double best = _maxR;
                int ci = CellX(x), cj = CellY(y);
                int maxRing = Math.Max(_nx, _ny);
                for (int ring = 0; ring <= maxRing; ring++)
                {
                    // A circle of radius r through the point stays within 2r of it.
                    if ((ring - 1) * _cell > 2 * best + tau) break;
                    for (int j = cj - ring; j <= cj + ring; j++)
                    {
                        if (j < 0 || j >= _ny) continue;
                        bool edgeRow = j == cj - ring || j == cj + ring;
                        for (int i = ci - ring; i <= ci + ring; i += edgeRow ? 1 : 2 * ring)
                        {
                            if (i >= 0 && i < _nx)
                            {
                                List<int> cell = _cells[j * _nx + i];
                                if (cell != null)
                                    foreach (int s in cell)
                                    {
                                        if (_seen[s] == _stamp) continue;
                                        _seen[s] = _stamp;
                                        double r = SegmentLimit(s, x, y, nx, ny, tau);
                                        if (r < best) best = r;
                                    }
                            }
                            if (ring == 0) break;
                        }
                    }
                }
                return Math.Max(0, best);
            }

            /// <summary>The smallest radius at which a point q of segment s lies deeper than tau
            /// inside the circle centred at b + r·n through b: over the segment, the minimum of
            /// (|q−b|² − tau²) / (2(n·(q−b) − tau)) where n·(q−b) &gt; tau.</summary>
            private double SegmentLimit(int s, double x, double y, double nx, double ny, double tau)
            {
                double ux = _ax[s] - x, uy = _ay[s] - y, vx = _bx[s] - _ax[s], vy = _by[s] - _ay[s];
                double A = vx * vx + vy * vy, B = 2 * (ux * vx + uy * vy), C = ux * ux + uy * uy - tau * tau;
                double D = 2 * (nx * vx + ny * vy), E = 2 * (nx * ux + ny * uy) - 2 * tau;
                double best = double.MaxValue;
                Try(0, A, B, C, D, E, ref best);
                Try(1, A, B, C, D, E, ref best);
                // Stationary points of the ratio: A·D·t² + 2·A·E·t + (B·E − C·D) = 0.
                // Solved in the cancellation-free form, since the t² term all but vanishes when the
                // segment is nearly perpendicular to the normal.
                double qa = A * D, qb = 2 * A * E, qc = B * E - C * D;
                double disc = qb * qb - 4 * qa * qc;
                if (disc >= 0)
                {
                    double k = -0.5 * (qb + (qb < 0 ? -1 : 1) * Math.Sqrt(disc));
                    if (Math.Abs(qa) > 1e-300) Try(k / qa, A, B, C, D, E, ref best);
                    if (Math.Abs(k) > 1e-300) Try(qc / k, A, B, C, D, E, ref best);
                }
                return best;
            }

            private static void Try(double t, double A, double B, double C, double D, double E, ref double best)
            {
                if (t < 0 || t > 1) return;
                double den = D * t + E;
                if (den <= 1e-12) return;
                double r = (A * t * t + B * t + C) / den;
                if (r < best) best = r;
            }
        }
    }
}
