using System;
using System.Collections.Generic;
using System.Globalization;
using Clipper2Lib;

namespace TorveFen.GCode
{
    /// <summary>
    /// The 2-D geometry kit behind Quick-Parts, Studio and Engrave: points, closed loops and
    /// parts (an outline plus its holes) in millimetres, with the helpers the toolpath code
    /// leans on — tool offsets, winding, rotation and DXF import (QuickParts.Dxf.cs).
    /// </summary>
    public static partial class QuickParts
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>An immutable 2-D point in millimetres.</summary>
        public struct Pt
        {
            public readonly double X, Y;

            public Pt(double x, double y) { X = x; Y = y; }

            public override string ToString()
            {
                return X.ToString("0.###", Inv) + ", " + Y.ToString("0.###", Inv);
            }
        }

        /// <summary>
        /// One closed outline ring. Points usually end with a copy of the first (the closing
        /// duplicate); everything here works with or without it. Loops are identified by
        /// reference, so an op's loop index survives re-ordering of the same instances.
        /// </summary>
        public sealed class Loop
        {
            public readonly List<Pt> Points = new List<Pt>();

            /// <summary>Bounding box, as of the last <see cref="ComputeBounds"/>.</summary>
            public double MinX, MinY, MaxX, MaxY;

            /// <summary>Length around the ring, the closing edge included.</summary>
            public double Perimeter
            {
                get
                {
                    double p = 0;
                    int n = Points.Count;
                    for (int i = 1; i < n; i++) p += Dist(Points[i - 1], Points[i]);
                    // Without a closing duplicate the edge back to the start is still part of the ring.
                    if (n > 2) p += Dist(Points[n - 1], Points[0]);
                    return p;
                }
            }

            public void ComputeBounds()
            {
                MinX = MinY = double.MaxValue;
                MaxX = MaxY = double.MinValue;
                foreach (Pt p in Points)
                {
                    if (p.X < MinX) MinX = p.X;
                    if (p.Y < MinY) MinY = p.Y;
                    if (p.X > MaxX) MaxX = p.X;
                    if (p.Y > MaxY) MaxY = p.Y;
                }
                if (Points.Count == 0) MinX = MinY = MaxX = MaxY = 0;
            }
        }

        /// <summary>A flat part: its loops (the outer outline and its holes), name and size.</summary>
        public sealed class Part
        {
            public string Name = "";
            public readonly List<Loop> Loops = new List<Loop>();

            /// <summary>Bounding-box size, set by <see cref="Normalize"/>.</summary>
            public double Width, Height;

            /// <summary>
            /// Shifts every loop so the part's bounding box starts at (0, 0) and sets Width and
            /// Height. Loops keep their instances; their points are replaced in place.
            /// </summary>
            public void Normalize()
            {
                double minX = double.MaxValue, minY = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue;
                foreach (Loop l in Loops)
                    foreach (Pt p in l.Points)
                    {
                        minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
                        maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
                    }
                if (minX > maxX) { Width = Height = 0; return; }   // no points at all
                foreach (Loop l in Loops)
                {
                    for (int i = 0; i < l.Points.Count; i++)
                        l.Points[i] = new Pt(l.Points[i].X - minX, l.Points[i].Y - minY);
                    l.ComputeBounds();
                }
                Width = maxX - minX;
                Height = maxY - minY;
            }

            /// <summary>A w × h rectangle with its lower-left corner at (0, 0), wound CCW.</summary>
            public static Part Rectangle(double w, double h)
            {
                var part = new Part { Name = "rectangle" };
                var l = new Loop();
                l.Points.Add(new Pt(0, 0));
                l.Points.Add(new Pt(w, 0));
                l.Points.Add(new Pt(w, h));
                l.Points.Add(new Pt(0, h));
                l.Points.Add(new Pt(0, 0));
                part.Loops.Add(l);
                part.Normalize();
                return part;
            }
        }

        /// <summary>
        /// What <see cref="ParseDxf"/> made of a file: the part, or the reason there is none
        /// (<c>Part == null</c> exactly when <c>Error != null</c>), and a note of what was left out.
        /// </summary>
        public sealed class DxfResult
        {
            public Part Part;
            public string Error;
            /// <summary>Entities and open chains that were not imported; null when nothing was left out.</summary>
            public string Skipped;
        }

        public static double Dist(Pt a, Pt b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Shoelace area of a ring: positive when it winds CCW. A closing duplicate adds
        /// nothing, so rings with or without one give the same value.</summary>
        public static double SignedArea(IList<Pt> ring)
        {
            if (ring == null || ring.Count < 3) return 0;
            double a = 0;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
                a += ring[j].X * ring[i].Y - ring[i].X * ring[j].Y;
            return a / 2;
        }

        /// <summary>The part's enclosing loop: the one with the largest area; -1 when it has none.</summary>
        public static int OuterLoopIndex(Part p)
        {
            if (p == null) return -1;
            int best = -1;
            double bestArea = -1;
            for (int i = 0; i < p.Loops.Count; i++)
            {
                double a = Math.Abs(SignedArea(p.Loops[i].Points));
                if (a > bestArea) { bestArea = a; best = i; }
            }
            return best;
        }

        /// <summary>A cut side for messages and labels: 0 outside, 1 inside, 2 on the line,
        /// anything negative = chosen automatically.</summary>
        public static string SideName(int side)
        {
            switch (side)
            {
                case 0: return "OUTSIDE";
                case 1: return "INSIDE";
                case 2: return "ON-LINE";
                default: return side < 0 ? "AUTO" : "SIDE " + side.ToString(Inv);
            }
        }

        /// <summary>
        /// A copy of the part turned <paramref name="deg"/> degrees CCW, normalized back to (0, 0).
        /// The loops keep their count and order (new instances), so loop index i of the result is
        /// loop i of the source.
        /// </summary>
        public static Part RotatePart(Part p, double deg)
        {
            double c, s;
            double q = deg / 90.0;
            if (Math.Abs(q - Math.Round(q)) < 1e-12)
            {
                // Quarter turns are exact, so a rectangle stays a rectangle to the last bit.
                int k = (((int)Math.Round(q)) % 4 + 4) % 4;
                c = k == 0 ? 1 : k == 2 ? -1 : 0;
                s = k == 1 ? 1 : k == 3 ? -1 : 0;
            }
            else
            {
                c = Math.Cos(deg * Math.PI / 180);
                s = Math.Sin(deg * Math.PI / 180);
            }
            var r = new Part { Name = p.Name };
            foreach (Loop l in p.Loops)
            {
                var nl = new Loop();
                foreach (Pt pt in l.Points) nl.Points.Add(new Pt(pt.X * c - pt.Y * s, pt.X * s + pt.Y * c));
                r.Loops.Add(nl);
            }
            r.Normalize();
            return r;
        }

        /// <summary>
        /// The loop grown (<paramref name="offset"/> &gt; 0) or shrunk (&lt; 0) by |offset| mm,
        /// whatever its winding, with round corners stepped at most <paramref name="arcStepDeg"/>.
        /// Returns one closed ring (last point = first) wound like the source, or null with the
        /// reason when nothing is left or the offset splits into several rings.
        /// </summary>
        public static Loop OffsetLoop(Loop src, double offset, double arcStepDeg, out string error)
        {
            error = null;
            int n = src != null ? src.Points.Count : 0;
            if (n >= 2 && Dist(src.Points[0], src.Points[n - 1]) < 1e-9) n--;   // closing duplicate
            if (n < 3) { error = "the loop has fewer than 3 points"; return null; }
            double srcArea = SignedArea(src.Points);
            if (Math.Abs(srcArea) < 1e-9) { error = "the loop encloses no area"; return null; }

            var result = new Loop();
            if (Math.Abs(offset) < 1e-9)
            {
                for (int i = 0; i < n; i++) result.Points.Add(src.Points[i]);
                result.Points.Add(src.Points[0]);
                result.ComputeBounds();
                return result;
            }

            var path = new PathD(n);
            for (int i = 0; i < n; i++) path.Add(new PointD(src.Points[i].X, src.Points[i].Y));
            // Corner arcs: the chord height that gives about arcStepDeg per step at this radius.
            double step = Math.Max(0.5, Math.Min(45.0, arcStepDeg)) * Math.PI / 180.0;
            double arcTol = Math.Max(0.0005, Math.Abs(offset) * (1 - Math.Cos(step / 2)));
            PathsD rings = Clipper.InflatePaths(new PathsD { path }, offset, JoinType.Round, EndType.Polygon,
                                                2.0, 4, arcTol);

            // Rings wound against the largest one are holes the offset closed off (a C-shape
            // grown shut); the tool never reaches them, so only the outer rings count.
            int largest = -1;
            double largestAbs = 0;
            for (int i = 0; i < rings.Count; i++)
            {
                double a = Math.Abs(Clipper.Area(rings[i]));
                if (a > largestAbs) { largestAbs = a; largest = i; }
            }
            if (largest < 0 || largestAbs < 1e-9)
            {
                error = "nothing is left after a " + Math.Abs(offset).ToString("0.###", Inv) +
                        " mm offset — the shape is too small";
                return null;
            }
            bool outerPositive = Clipper.Area(rings[largest]) > 0;
            int outers = 0;
            // slivers under 0.001 mm² are rounding crumbs, not a second region to cut
            foreach (PathD r in rings)
                if (Math.Abs(Clipper.Area(r)) > 1e-3 && (Clipper.Area(r) > 0) == outerPositive) outers++;
            if (outers > 1)
            {
                error = "a " + Math.Abs(offset).ToString("0.###", Inv) + " mm offset splits it into " + outers +
                        " separate rings — a neck is narrower than the tool";
                return null;
            }

            PathD ring = rings[largest];
            bool reverse = outerPositive != (srcArea > 0);
            for (int k = 0; k < ring.Count; k++)
            {
                PointD p = ring[reverse ? ring.Count - 1 - k : k];
                result.Points.Add(new Pt(p.x, p.y));
            }
            result.Points.Add(result.Points[0]);
            result.ComputeBounds();
            return result;
        }
    }
}
