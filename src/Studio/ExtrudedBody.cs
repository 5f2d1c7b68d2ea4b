using System;
using System.Collections.Generic;
using TorveFen.GCode;
using static TorveFen.GCode.QuickParts;

namespace TorveFen.Studio
{
    /// <summary>
    /// A body's solid: its outline loops swept straight up from the bed (Z0) to the thickness,
    /// body-local mm. It holds each loop's ring (no closing duplicate), in the outline's loop
    /// order, so a picked ring's index is the op's loop index.
    /// </summary>
    public sealed class ExtrudedBody
    {
        /// <summary>One ring per outline loop, open (the closing edge is implied).</summary>
        public readonly List<List<Pt>> Rings = new List<List<Pt>>();
        public double ThicknessMm { get; private set; }
        /// <summary>The enclosing loop (see <see cref="QuickParts.OuterLoopIndex"/>).</summary>
        public int OuterIndex { get; private set; }
        public double MinX { get; private set; }
        public double MinY { get; private set; }
        public double MaxX { get; private set; }
        public double MaxY { get; private set; }

        private ExtrudedBody() { }

        /// <summary>The solid of an outline at a thickness; null with the reason when the
        /// outline has no loop with area or the thickness is not positive.</summary>
        public static ExtrudedBody Extrude(Part outline, double thicknessMm, out string error)
        {
            error = null;
            if (outline == null || outline.Loops.Count == 0) { error = "there is no outline"; return null; }
            if (!(thicknessMm > 0)) { error = "the thickness must be positive"; return null; }
            var b = new ExtrudedBody { ThicknessMm = thicknessMm, OuterIndex = OuterLoopIndex(outline) };
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            bool area = false;
            foreach (Loop l in outline.Loops)
            {
                var ring = new List<Pt>(l.Points);
                if (ring.Count > 1 && Dist(ring[0], ring[ring.Count - 1]) < 1e-9) ring.RemoveAt(ring.Count - 1);
                if (ring.Count >= 3 && Math.Abs(SignedArea(ring)) > 1e-9) area = true;
                foreach (Pt p in ring)
                {
                    minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
                    maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
                }
                b.Rings.Add(ring);
            }
            if (!area) { error = "the outline encloses no area"; return null; }
            b.MinX = minX; b.MinY = minY; b.MaxX = maxX; b.MaxY = maxY;
            return b;
        }

        /// <summary>
        /// The outline with its loops in one fixed order — largest area first, then by the lower
        /// left of their bounds — without repeats (the same ring drawn twice, from any start or in
        /// either direction) and without rings that enclose no area. The result reuses the same
        /// Loop instances, and canonicalizing it again changes nothing.
        /// </summary>
        public static Part CanonicalizeLoops(Part p)
        {
            if (p == null) return null;
            var keep = new List<Loop>();
            var area = new Dictionary<Loop, double>();
            foreach (Loop l in p.Loops)
            {
                double a = Math.Abs(SignedArea(l.Points));
                if (Distinct(l.Points) < 3 || a < 1e-9) continue;
                l.ComputeBounds();
                bool dup = false;
                foreach (Loop k in keep)
                    if (SameRing(k, area[k], l, a)) { dup = true; break; }
                if (dup) continue;
                area[l] = a;
                keep.Add(l);
            }
            var order = new List<Loop>(keep);
            order.Sort((x, y) =>
            {
                // areas to 0.0001 mm², so equal holes whose areas differ by rounding noise
                // go left to right
                int c = Math.Round(area[y], 4).CompareTo(Math.Round(area[x], 4));
                if (c == 0) c = x.MinX.CompareTo(y.MinX);
                if (c == 0) c = x.MinY.CompareTo(y.MinY);
                return c != 0 ? c : keep.IndexOf(x).CompareTo(keep.IndexOf(y));
            });
            var r = new Part { Name = p.Name };
            r.Loops.AddRange(order);
            if (order.Count > 0)
            {
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                foreach (Loop l in order)
                {
                    minX = Math.Min(minX, l.MinX); minY = Math.Min(minY, l.MinY);
                    maxX = Math.Max(maxX, l.MaxX); maxY = Math.Max(maxY, l.MaxY);
                }
                r.Width = maxX - minX;
                r.Height = maxY - minY;
            }
            return r;
        }

        private static int Distinct(List<Pt> pts)
        {
            int n = pts.Count;
            if (n > 1 && Dist(pts[0], pts[n - 1]) < 1e-9) n--;
            return n;
        }

        /// <summary>Same ring: equal area and bounds, and every point of one on a point of the other.</summary>
        private static bool SameRing(Loop a, double areaA, Loop b, double areaB)
        {
            const double eps = 1e-6;
            if (Math.Abs(areaA - areaB) > eps * Math.Max(1, areaA)) return false;
            if (Math.Abs(a.MinX - b.MinX) > eps || Math.Abs(a.MinY - b.MinY) > eps ||
                Math.Abs(a.MaxX - b.MaxX) > eps || Math.Abs(a.MaxY - b.MaxY) > eps) return false;
            int na = Distinct(a.Points), nb = Distinct(b.Points);
            if (na != nb) return false;
            for (int i = 0; i < na; i++)
            {
                bool found = false;
                for (int j = 0; j < nb && !found; j++) found = Dist(a.Points[i], b.Points[j]) <= eps;
                if (!found) return false;
            }
            return true;
        }
    }
}
