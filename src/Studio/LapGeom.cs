using System;
using System.Collections.Generic;
using TorveFen.GCode;
using Pt = TorveFen.GCode.QuickParts.Pt;

namespace TorveFen.Studio
{
    /// <summary>
    /// Pure geometry for in-cut lead-in/out and tabs on a closed outline. No engine calls.
    /// </summary>
    public static class LapGeom
    {
        // ---------- orientation ----------
        /// <summary>Closed ring oriented CCW or CW. Near-duplicate neighbouring points are removed.
        /// Closed: L0==Ln.</summary>
        public static List<Pt> OrientRing(IList<Pt> src, bool wantCcw)
        {
            // Copy so the caller's list is never changed. The closing duplicate is dropped first
            // so the cleanup and the winding test see each point once.
            var r = new List<Pt>(src);
            if (r.Count >= 2 && QuickParts.Dist(r[0], r[r.Count - 1]) < 1e-9) r.RemoveAt(r.Count - 1);
            // Walk backwards so RemoveAt never shifts an index still to be visited. A point within
            // 1e-7 of its predecessor would give a zero-length edge and no usable tangent.
            for (int i = r.Count - 1; i > 0; i--)
                if (QuickParts.Dist(r[i], r[i - 1]) < 1e-7) r.RemoveAt(i);
            // With fewer than three points there is no area, so the order is kept as given.
            if (r.Count >= 3)
            {
                double a = QuickParts.SignedArea(r);
                // A positive signed area is taken as CCW. A zero area counts as CCW, so a
                // degenerate ring is reversed only when CW is wanted.
                if ((a >= 0) != wantCcw) r.Reverse();
            }
            // Re-close so callers can rely on r[0] == r[Count-1]. An empty input stays empty.
            if (r.Count > 0) r.Add(r[0]);  // close
            return r;
        }

        /// <summary>Open the ring at its longest edge: start = that edge's midpoint, walking the long edge first.
        /// The cutter enters mid-stroke instead of at a corner. The direction around the contour is unchanged.
        /// Closed ring in, closed ring out (L0==Ln).</summary>
        public static List<Pt> StartAtLongestEdge(List<Pt> ring)
        {
            // Four points is the smallest closed ring, a triangle plus its closing point. Anything
            // smaller comes back unchanged, as the same instance.
            if (ring == null || ring.Count < 4) return ring;
            int n = ring.Count - 1;  // unique points; ring is closed
            int best = -1; double bestLen = 0;
            for (int i = 0; i < n; i++)
            {
                double L = QuickParts.Dist(ring[i], ring[i + 1]);   // cyclic: ring[n] == ring[0] closes the last edge
                if (L > bestLen) { bestLen = L; best = i; }
            }
            // Every edge shorter than 1e-6 means there is nothing to split, so the ring is
            // returned as is.
            if (best < 0 || bestLen < 1e-6) return ring;
            var mid = new Pt((ring[best].X + ring[best + 1].X) / 2, (ring[best].Y + ring[best + 1].Y) / 2);
            var out0 = new List<Pt>(n + 2);
            out0.Add(mid);
            // Rotation keeps the walking direction. For example, with n=4 and best=2 the order is
            // mid, p3, p0, p1, p2, mid, which ends on the first half of the long edge.
            for (int i = best + 1; i < n; i++) out0.Add(ring[i]);
            for (int i = 0; i <= best; i++) out0.Add(ring[i]);
            out0.Add(mid);
            return out0;
        }

        // ---------- in-cut leads (tangent on the contour) ----------
        public sealed class Lead
        {
            public Pt LinStart;     // path start (== ArcStart when ExtMm == 0)
            public Pt ArcStart;     // arc start at R
            public Pt CX;           // arc centre
            public bool Ccw;        // arc direction
            public double ArcLenMm;
            public double ExtMm;
        }

        /// <summary>LEAD-IN: optional straight line, then an arc of radius R landing tangent on ring[0].
        /// side: 0 = arc centre on the normal pointing away from the part, 1 = the opposite side.</summary>
        public static Lead BuildLeadIn(List<Pt> ring, int side, double radiusMm, double sweepDeg, double extMm)
        {
            if (!StartFrame(ring, side, out double tx, out double ty, out double nx, out double ny)) return null;
            var P0 = ring[0];
            double R = Math.Max(0.05, radiusMm);
            double cx = P0.X + nx * R, cy = P0.Y + ny * R;
            double rx = P0.X - cx, ry = P0.Y - cy;
            // The sign of the 2D cross product of the radius vector and the contour tangent gives
            // the arc direction. With that direction the arc arrives at P0 heading along the
            // contour.
            bool ccw = (-ry * tx + rx * ty) > 0;
            // The sweep is clamped to 5..180 degrees. For example, 270 becomes 180, so a lead
            // never wraps past a half circle.
            double sw = Math.Max(5, Math.Min(180, sweepDeg)) * Math.PI / 180.0;
            double a0 = Math.Atan2(ry, rx);
            // The arc start lies behind P0: we step backwards against the travel direction by the
            // sweep.
            double a1 = ccw ? a0 - sw : a0 + sw;
            var arcStart = new Pt(cx + R * Math.Cos(a1), cy + R * Math.Sin(a1));
            double ex = arcStart.X - cx, ey = arcStart.Y - cy;
            double tan = ccw ? -ey : ey, tay = ccw ? ex : -ex;   // lead heading at the arc start
            // The length is always R, which is at least 0.05, so this division never divides by
            // zero.
            double tl = Math.Sqrt(tan * tan + tay * tay); tan /= tl; tay /= tl;
            // The straight part runs backward along the heading at the arc start, so the line
            // joins the arc tangentially. Extensions of 0.01 mm or less are ignored.
            Pt linStart = extMm > 0.01 ? new Pt(arcStart.X - tan * extMm, arcStart.Y - tay * extMm) : arcStart;
            return new Lead { LinStart = linStart, ArcStart = arcStart, CX = new Pt(cx, cy), Ccw = ccw,
                              ArcLenMm = R * sw, ExtMm = extMm > 0.01 ? extMm : 0 };
        }

        /// <summary>LEAD-OUT: leaves tangent at the ring's closing point along an arc of radius R, then an
        /// optional straight extension. LinStart holds the path end, ArcStart the arc end.</summary>
        public static Lead BuildLeadOut(List<Pt> ring, int side, double radiusMm, double sweepDeg, double extMm)
        {
            if (!EndFrame(ring, side, out double tx, out double ty, out double nx, out double ny)) return null;
            // ring[0] is used because a closed ring ends where it starts, and EndFrame's tangent
            // is taken at that same point.
            var Pe = ring[0];
            double R = Math.Max(0.05, radiusMm);
            double cx = Pe.X + nx * R, cy = Pe.Y + ny * R;
            double rx = Pe.X - cx, ry = Pe.Y - cy;
            bool ccw = (-ry * tx + rx * ty) > 0;
            double sw = Math.Max(5, Math.Min(180, sweepDeg)) * Math.PI / 180.0;
            double a0 = Math.Atan2(ry, rx);
            // The sweep runs opposite to the lead-in, forward in the travel direction, leaving P0.
            double a1 = ccw ? a0 + sw : a0 - sw;
            var arcEnd = new Pt(cx + R * Math.Cos(a1), cy + R * Math.Sin(a1));
            double ex = arcEnd.X - cx, ey = arcEnd.Y - cy;
            double tan = ccw ? -ey : ey, tay = ccw ? ex : -ex;
            double tl = Math.Sqrt(tan * tan + tay * tay); tan /= tl; tay /= tl;
            // Here the extension continues forward past the arc end, whereas the lead-in extends
            // backward.
            Pt linEnd = extMm > 0.01 ? new Pt(arcEnd.X + tan * extMm, arcEnd.Y + tay * extMm) : arcEnd;
            return new Lead { LinStart = linEnd, ArcStart = arcEnd, CX = new Pt(cx, cy), Ccw = ccw,
                              ArcLenMm = R * sw, ExtMm = extMm > 0.01 ? extMm : 0 };
        }

        /// <summary>Frame at ring[0]: tangent toward the next distinct point, normal chosen by side.</summary>
        private static bool StartFrame(List<Pt> ring, int side, out double tx, out double ty, out double nx, out double ny)
        {
            tx = ty = nx = ny = 0;
            if (ring == null || ring.Count < 3) return false;
            var p0 = ring[0]; int nextI = -1;
            for (int i = 1; i < ring.Count; i++)
                if (QuickParts.Dist(ring[i], p0) > 0.01) { nextI = i; break; }
            if (nextI < 0) return false;
            tx = ring[nextI].X - p0.X; ty = ring[nextI].Y - p0.Y;
            double tl = Math.Sqrt(tx * tx + ty * ty); tx /= tl; ty /= tl;
            AwayNormal(ring, side, tx, ty, out nx, out ny);
            return true;
        }

        private static bool EndFrame(List<Pt> ring, int side, out double tx, out double ty, out double nx, out double ny)
        {
            tx = ty = nx = ny = 0;
            if (ring == null || ring.Count < 3) return false;
            var pe = ring[ring.Count - 1]; int prevI = -1;
            for (int i = ring.Count - 2; i >= 0; i--)
                if (QuickParts.Dist(ring[i], pe) > 0.01) { prevI = i; break; }
            if (prevI < 0) return false;
            tx = pe.X - ring[prevI].X; ty = pe.Y - ring[prevI].Y;
            double tl = Math.Sqrt(tx * tx + ty * ty); tx /= tl; ty /= tl;
            AwayNormal(ring, side, tx, ty, out nx, out ny);
            return true;
        }

        private static void AwayNormal(List<Pt> ring, int side, double tx, double ty, out double nx, out double ny)
        {
            double ax, ay;
            // Which normal points away from the part depends on the winding. The area is
            // recomputed on every call.
            if (QuickParts.SignedArea(ring) >= 0) { ax = ty; ay = -tx; }   // CCW: right normal is away
            else                                  { ax = -ty; ay = tx; }   // CW:  left normal is away
            if (side == 0) { nx = ax; ny = ay; } else { nx = -ax; ny = -ay; }
        }

        // ---------- tabs (arc-length bands) ----------
        /// <summary>One tab; S0/S1 are arc-length marks around the CLOSED ring. A triangle tab peaks midway
        /// between S0 and S1.</summary>
        public sealed class TabZone { public double S0, S1; }

        /// <summary>Arc-length tab placer. byDistance = one tab per distanceMm of outline; otherwise count tabs;
        /// exclusionMm keeps tabs away from the ring's start/close point; smart: longest edges first.</summary>
        public static List<TabZone> PlaceTabs(List<Pt> ring, double perim, double widthMm, int count,
            double distanceMm, bool byDistance, bool smart, double exclusionMm, out string error)
        {
            error = null;
            if (ring == null || ring.Count < 4 || perim < 1) { error = "outline too short for tabs"; return null; }
            // For byDistance the spacing is floored at 10 mm. For example, a 200 mm outline at 48
            // mm spacing gives round(4.17) = 4 tabs. Either way at least one tab is placed.
            int n = byDistance ? Math.Max(1, (int)Math.Round(perim / Math.Max(10, distanceMm))) : Math.Max(1, count);
            // Tabs may take at most half the outline.
            if (n * widthMm > perim * 0.5)
            {
                error = n + " tabs × " + widthMm.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " mm is more than half the outline (" + perim.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " mm) — fewer or narrower tabs";
                return null;
            }
            var mids = new List<double>();
            if (smart && !byDistance)
            {
                int ed = ring.Count - 1;
                var cand = new List<KeyValuePair<double, double>>();   // length,mid
                double acc = 0;
                for (int i = 0; i < ed; i++)
                {
                    double L = QuickParts.Dist(ring[i], ring[i + 1]);
                    cand.Add(new KeyValuePair<double, double>(L, acc + L / 2));
                    acc += L;
                }
                cand.Sort((a, b) => b.Key.CompareTo(a.Key));
                // Candidates must sit at least half of an even spacing apart. For example, with
                // perim 300 and n 3 that is 37.5 mm.
                double minSep = perim / (n + 1) * 0.5;
                foreach (var c in cand)
                {
                    if (mids.Count >= n) break;
                    if (InExclusion(c.Value, perim, widthMm, exclusionMm)) continue;
                    bool tooClose = false;
                    foreach (double m in mids) if (WrapDist(m, c.Value, perim) < minSep) { tooClose = true; break; }
                    if (!tooClose) mids.Add(c.Value);
                }
                // The fallback uses even slots and is capped at 3n tries. Because k runs past n,
                // slots repeat, so fewer than n tabs can result.
                for (int k = 0; mids.Count < n && k < n * 3; k++)   // spread the remainder evenly
                {
                    double m = perim * (k + 0.5) / n;
                    if (InExclusion(m, perim, widthMm, exclusionMm)) continue;
                    bool tooClose = false;
                    foreach (double x in mids) if (WrapDist(x, m, perim) < minSep) { tooClose = true; break; }
                    if (!tooClose) mids.Add(m);
                }
            }
            else
            {
                double sp = byDistance ? Math.Max(10, distanceMm) : perim / n;
                double off = sp * 0.5;
                // Marks are offset by half a spacing, so no tab is centred on the start/close
                // point at s=0.
                for (double x = off; x < perim - 1e-6; x += sp)
                    if (!InExclusion(x, perim, widthMm, exclusionMm)) mids.Add(x);
            }
            // Tabs that fall in the exclusion zone are dropped, not moved, so this error fires
            // only when every mark was excluded.
            if (mids.Count == 0) { error = "no room for tabs outside the entry zone — shorten the lead or widen the spacing"; return null; }
            mids.Sort();
            var zones = new List<TabZone>();
            foreach (double m in mids)
            {
                // A tab is the band of width widthMm centred on its mark.
                zones.Add(new TabZone { S0 = Wrap(m - widthMm / 2.0, perim), S1 = Wrap(m + widthMm / 2.0, perim) });
            }
            return zones;
        }

        private static bool InExclusion(double c, double perim, double width, double excl)
        {
            // Distance is taken in both directions, because the start and the close are the same
            // point at 0 and perim.
            double dc = Math.Min(c, perim - c);   // distance to the start/close point
            // The whole band must clear the exclusion, so half the width is added.
            return dc < excl + width / 2;
        }

        private static double WrapDist(double a, double b, double perim)
        {
            double d = Math.Abs(a - b); return Math.Min(d, perim - d);
        }

        private static double Wrap(double s, double perim)
        {
            while (s < 0) s += perim;
            while (s >= perim) s -= perim;
            return s;
        }

        /// <summary>Lift above the floor at arc-length s: full height inside a tab's band (or a triangle
        /// peaking at its middle), 0 outside.</summary>
        public static double TabLift(IList<TabZone> zones, double s, double perim, double heightMm, bool triangle)
        {
            if (zones == null) return 0;
            foreach (var z in zones)
            {
                // Length and offset both add perim when negative, so a band that wraps past 0
                // still measures correctly.
                double len = z.S1 - z.S0; if (len < 0) len += perim;
                double d = s - z.S0; if (d < 0) d += perim;
                if (d >= 0 && d <= len)
                {
                    if (!triangle) return heightMm;
                    double w = len / 2;
                    // A triangle profile gives 1 at the band's middle and 0 at its edges. For
                    // example, with len 6 and d 1.5 the lift is 0.5 times the height.
                    double f = w < 1e-9 ? 0 : 1 - Math.Abs(d - w) / w;
                    return heightMm * f;
                }
            }
            return 0;
        }

        /// <summary>Wall-pass breaks: each band's edges, plus the peak for triangles.</summary>
        public static List<double> TabBreaks(IList<TabZone> zones, double perim, bool triangle)
        {
            var b = new List<double>();
            if (zones == null) return b;
            foreach (var z in zones)
            {
                b.Add(z.S0); b.Add(z.S1);
                if (triangle)
                {
                    // Wrapped bands need the same length correction as in TabLift, or the peak
                    // lands on the wrong side of 0.
                    double len = z.S1 - z.S0; if (len < 0) len += perim;
                    b.Add(Wrap(z.S0 + len / 2, perim));
                }
            }
            // Sorted, breaks come in arc-length order, not grouped by band.
            b.Sort();
            return b;
        }
    }
}
