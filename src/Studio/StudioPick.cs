using System;
using System.Collections.Generic;
using System.Drawing;
using static TorveFen.GCode.QuickParts;

namespace TorveFen.Studio
{
    /// <summary>Touch picking on the Studio viewer: which face of a solid, or which loop edge
    /// of it, lies under a screen point.</summary>
    public static class StudioPick
    {
        /// <summary>World mm (bed frame) to a screen point of the viewer.</summary>
        public delegate PointF Projector(double x, double y, double z);

        /// <summary>
        /// The face of the solid (placed at offX, offY) under the screen point: "face:top",
        /// "face:bot" or "wall:&lt;loopIndex&gt;", or null when the point misses the body. Top and
        /// bottom faces are the loops' even-odd area, so a point over a hole misses them.
        /// </summary>
        public static string PickFace(ExtrudedBody solid, double offX, double offY, Projector proj, Point screen)
        {
            if (solid == null || proj == null) return null;
            List<PointF[]> top = Project(solid, offX, offY, proj, solid.ThicknessMm);
            if (InRings(top, screen)) return "face:top";
            List<PointF[]> bot = Project(solid, offX, offY, proj, 0);
            if (InRings(bot, screen)) return "face:bot";
            var quad = new PointF[4];
            for (int i = 0; i < top.Count; i++)
            {
                int n = top[i].Length;
                for (int k = 0; k < n; k++)
                {
                    int k1 = (k + 1) % n;
                    quad[0] = bot[i][k]; quad[1] = bot[i][k1]; quad[2] = top[i][k1]; quad[3] = top[i][k];
                    if (InPoly(quad, screen)) return "wall:" + i;
                }
            }
            return null;
        }

        /// <summary>
        /// The loop edge nearest the screen point within <paramref name="reachPx"/>, as
        /// "edge:&lt;top|bot&gt;:&lt;loopIndex&gt;"; null when none is that close. Where the top and
        /// bottom rings project onto each other (a view from above) the top ring wins.
        /// </summary>
        public static string PickEdge(ExtrudedBody solid, double offX, double offY, Projector proj, Point screen, double reachPx)
        {
            if (solid == null || proj == null) return null;
            List<PointF[]> top = Project(solid, offX, offY, proj, solid.ThicknessMm);
            List<PointF[]> bot = Project(solid, offX, offY, proj, 0);
            string best = null;
            double bestD = reachPx;
            for (int pass = 0; pass < 2; pass++)
            {
                List<PointF[]> rings = pass == 0 ? top : bot;
                // the bottom ring has to be clearly nearer to beat a top hit
                double margin = pass == 0 ? 0 : 0.5;
                for (int i = 0; i < rings.Count; i++)
                {
                    double d = RingDistance(rings[i], screen);
                    if (d <= bestD - margin || (best == null && d <= reachPx))
                    {
                        bestD = d;
                        best = "edge:" + (pass == 0 ? "top" : "bot") + ":" + i;
                    }
                }
            }
            return best;
        }

        private static List<PointF[]> Project(ExtrudedBody solid, double offX, double offY, Projector proj, double z)
        {
            var list = new List<PointF[]>(solid.Rings.Count);
            foreach (List<Pt> ring in solid.Rings)
            {
                var pts = new PointF[ring.Count];
                for (int k = 0; k < ring.Count; k++) pts[k] = proj(ring[k].X + offX, ring[k].Y + offY, z);
                list.Add(pts);
            }
            return list;
        }

        private static bool InRings(List<PointF[]> rings, Point p)
        {
            bool inside = false;
            foreach (PointF[] r in rings)
                if (r.Length >= 3 && InPoly(r, p)) inside = !inside;
            return inside;
        }

        /// <summary>Even-odd ray cast toward +X.</summary>
        private static bool InPoly(PointF[] poly, Point p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
                    p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    inside = !inside;
            return inside;
        }

        /// <summary>Screen distance from the point to the closed ring's nearest edge.</summary>
        private static double RingDistance(PointF[] ring, Point p)
        {
            double best = double.MaxValue;
            int n = ring.Length;
            for (int k = 0; k < n; k++)
            {
                PointF a = ring[k], b = ring[(k + 1) % n];
                double vx = b.X - a.X, vy = b.Y - a.Y, wx = p.X - a.X, wy = p.Y - a.Y;
                double len2 = vx * vx + vy * vy;
                double t = len2 > 1e-12 ? Math.Max(0, Math.Min(1, (wx * vx + wy * vy) / len2)) : 0;
                double ex = wx - t * vx, ey = wy - t * vy;
                double d = Math.Sqrt(ex * ex + ey * ey);
                if (d < best) best = d;
            }
            return best;
        }
    }
}
