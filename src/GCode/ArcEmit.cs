using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using static TorveFen.GCode.QuickParts;

namespace TorveFen.GCode
{
    /// <summary>
    /// The shared XY writer of the generated programs: a polyline as G1 moves, with runs of
    /// points that lie on one circle written as single G2/G3 arcs (centre as incremental I/J,
    /// the controller's default arc mode), plus comment escaping.
    /// </summary>
    public static class ArcEmit
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Longest run tried as one arc, in points.</summary>
        private const int MaxRun = 2000;

        /// <summary>Radius above which a run is treated as straight (a G1 chain is exact then).</summary>
        private const double MaxRadius = 50000;

        /// <summary>Coordinates in the programs: mm to 0.1 µm, trailing zeros dropped.</summary>
        internal static string N(double v)
        {
            string s = v.ToString("0.####", Inv);
            return s == "-0" ? "0" : s;
        }

        /// <summary>User text made safe inside a ( ) comment: no parentheses, no ';', no line breaks.</summary>
        public static string SafeComment(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                if (ch == '(') sb.Append('[');
                else if (ch == ')') sb.Append(']');
                else if (ch == ';') sb.Append(',');
                else if (char.IsControl(ch)) sb.Append(' ');
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes the moves through pts[from] … pts[toExclusive-1], the tool being at
        /// pts[from-1], shifted by (ox, oy). With <paramref name="arcTolMm"/> &gt; 0, every run of
        /// at least three segments whose points and chords stay within that distance of one
        /// circle becomes a G2/G3; everything else is G1. Feed and Z are left to the caller.
        /// </summary>
        public static void EmitXY(StringBuilder sb, IList<Pt> pts, int from, int toExclusive,
                                  double ox, double oy, double arcTolMm)
        {
            if (pts == null) return;
            if (from < 1) from = 1;
            if (toExclusive > pts.Count) toExclusive = pts.Count;
            int a = from - 1;                 // where the tool is
            while (a < toExclusive - 1)
            {
                int best = -1;
                double bcx = 0, bcy = 0;
                bool bccw = false;
                if (arcTolMm > 0)
                {
                    for (int j = a + 3; j < toExclusive && j - a <= MaxRun; j++)
                    {
                        double cx, cy;
                        bool ccw;
                        if (!FitArc(pts, a, j, arcTolMm, out cx, out cy, out ccw)) break;
                        best = j; bcx = cx; bcy = cy; bccw = ccw;
                    }
                }
                if (best > 0)
                {
                    sb.Append(bccw ? "G3" : "G2")
                      .Append(" X").Append(N(pts[best].X + ox)).Append(" Y").Append(N(pts[best].Y + oy))
                      .Append(" I").Append(N(bcx - pts[a].X)).Append(" J").Append(N(bcy - pts[a].Y)).Append('\n');
                    a = best;
                }
                else
                {
                    a++;
                    sb.Append("G1 X").Append(N(pts[a].X + ox)).Append(" Y").Append(N(pts[a].Y + oy)).Append('\n');
                }
            }
        }

        /// <summary>
        /// Do pts[a..j] lie on one circle, turning one way by less than a full turn? The circle
        /// passes through the run's first, middle and last points; every point and every chord's
        /// bulge must stay within tol of it.
        /// </summary>
        internal static bool FitArc(IList<Pt> pts, int a, int j, double tol, out double cx, out double cy, out bool ccw)
        {
            cx = cy = 0; ccw = false;
            Pt p0 = pts[a], p1 = pts[(a + j) / 2], p2 = pts[j];
            double bx = p1.X - p0.X, by = p1.Y - p0.Y, qx = p2.X - p0.X, qy = p2.Y - p0.Y;
            double d = 2 * (bx * qy - by * qx);
            if (Math.Abs(d) < 1e-12) return false;                 // straight
            double b2 = bx * bx + by * by, q2 = qx * qx + qy * qy;
            double ux = (qy * b2 - by * q2) / d, uy = (bx * q2 - qx * b2) / d;
            double r = Math.Sqrt(ux * ux + uy * uy);
            if (r > MaxRadius || r < tol) return false;
            cx = p0.X + ux; cy = p0.Y + uy;
            ccw = d > 0;

            double sweep = 0;
            for (int k = a; k < j; k++)
            {
                Pt s = pts[k], e = pts[k + 1];
                double sx = s.X - cx, sy = s.Y - cy, ex = e.X - cx, ey = e.Y - cy;
                if (Math.Abs(Math.Sqrt(ex * ex + ey * ey) - r) > tol) return false;
                double cross = sx * ey - sy * ex, dot = sx * ex + sy * ey;
                double step = Math.Atan2(cross, dot);
                // every step turns the arc's way
                if (ccw ? step <= 0 : step >= 0) return false;
                sweep += Math.Abs(step);
                // the arc bulges r·(1−cos(step/2)) off each chord
                if (r * (1 - Math.Cos(step / 2)) > tol) return false;
            }
            return sweep < 2 * Math.PI - 1e-6;
        }
    }
}
