using System;
using System.Collections.Generic;
using TorveFen.GCode;
using static TorveFen.GCode.QuickParts;

namespace TorveFen.Studio
{
    /// <summary>What the Studio viewer draws of an op: its plan as segments classed by move
    /// kind, and the arrow that shows a contour's cut side and direction.</summary>
    public static class PlanDraw
    {
        /// <summary>
        /// The plan as straight segments for the viewer's classed overlay: arcs broken every
        /// <paramref name="arcStepDeg"/> degrees, and each segment's <c>Line</c> holding its
        /// <see cref="MoveKind"/> as an int (the class the viewer colours by); Secs is its time.
        /// Moves made before the plan knew its XY are left out (there is no place to draw them).
        /// Null for a null plan.
        /// </summary>
        public static List<PathSeg> ToSegments(MotionPlan plan, int arcStepDeg)
        {
            if (plan == null) return null;
            double step = Math.Max(0.5, Math.Min(45, arcStepDeg > 0 ? arcStepDeg : 3)) * Math.PI / 180;
            var segs = new List<PathSeg>(plan.Moves.Count);
            foreach (MotionPlan.Move m in plan.Moves)
            {
                if (!m.StartKnown || !m.EndKnown) continue;
                bool rapid = m.Kind == MoveKind.Rapid;
                int cls = (int)m.Kind;
                double secs = rapid ? 0 : m.Feed > 0 ? m.Length() / m.Feed * 60 : 0;
                if (!m.Arc)
                {
                    if (Math.Abs(m.X - m.X0) + Math.Abs(m.Y - m.Y0) + Math.Abs(m.Z - m.Z0) < 1e-9) continue;
                    segs.Add(new PathSeg(rapid, m.X0, m.Y0, m.Z0, m.X, m.Y, m.Z, cls, secs));
                    continue;
                }
                double sweep = m.Sweep();
                int n = Math.Min(360, Math.Max(3, (int)Math.Ceiling(Math.Abs(sweep) / step)));
                double px = m.X0, py = m.Y0, pz = m.Z0;
                for (int k = 1; k <= n; k++)
                {
                    double x, y, z;
                    if (k == n) { x = m.X; y = m.Y; z = m.Z; }
                    else m.ArcPoint((double)k / n, sweep, out x, out y, out z);
                    segs.Add(new PathSeg(rapid, px, py, pz, x, y, z, cls, secs / n));
                    px = x; py = y; pz = z;
                }
            }
            return segs;
        }

        /// <summary>
        /// The side marker of a contour drawn on body-local ring points: anchored at the middle of
        /// the ring's longest edge (where the smart start enters), lifted to
        /// <paramref name="z"/> and shifted by the body's place. (dx, dy) is the edge's direction
        /// in drawing order, (sx, sy) the unit normal toward the cut side — away from the ring's
        /// inside for side 0 (outside), into it for side 1 (inside); side 2 (on the line) points
        /// outward and sets <paramref name="both"/>. False when the ring has no usable edge.
        /// </summary>
        public static bool SideMarkerFor(List<Pt> ring, int side, double z, double bodyX, double bodyY,
                                         out double x, out double y, out double mz, out double dx, out double dy,
                                         out double sx, out double sy, out bool both)
        {
            x = y = mz = dx = dy = sx = sy = 0;
            both = side == 2;
            if (ring == null || ring.Count < 3) return false;
            int n = ring.Count;
            if (Dist(ring[0], ring[n - 1]) < 1e-9) n--;   // closing duplicate
            if (n < 3) return false;
            int best = -1;
            double bestLen = 1e-9;
            for (int i = 0; i < n; i++)
            {
                double len = Dist(ring[i], ring[(i + 1) % n]);
                if (len > bestLen) { bestLen = len; best = i; }
            }
            if (best < 0) return false;
            Pt a = ring[best], b = ring[(best + 1) % n];
            dx = (b.X - a.X) / bestLen;
            dy = (b.Y - a.Y) / bestLen;
            // the outward normal is right of travel on a CCW ring, left of it on a CW one
            bool ccw = SignedArea(ring) >= 0;
            double ox = ccw ? dy : -dy, oy = ccw ? -dx : dx;
            bool inward = side == 1;
            sx = inward ? -ox : ox;
            sy = inward ? -oy : oy;
            x = (a.X + b.X) / 2 + bodyX;
            y = (a.Y + b.Y) / 2 + bodyY;
            mz = z;
            return true;
        }
    }
}
