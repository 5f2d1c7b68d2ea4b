using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TorveFen.GCode
{
    /// <summary>
    /// G-code text to the path segments the viewer draws: rapids and feed moves in work mm,
    /// arcs (I/J/K centres or R) broken into 3° pieces like the controller's own preview, each
    /// segment tagged with its 0-based text line and its time at the programmed feed.
    /// </summary>
    public static class GCodeParser
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Arc pieces: 3°, the step the controller's preview uses.</summary>
        private const double ArcStep = Math.PI / 60.0;

        /// <summary>
        /// Parses a program. Nothing is drawn until X, Y and Z are all known (so no line starts at a
        /// made-up 0,0,0); then every move becomes segments. Lines that cannot be drawn (parameters,
        /// probing, homing, offsets, subroutines, unknown codes) are passed over and listed in
        /// <paramref name="warnings"/> (null when there are none). Parsing stops at M2/M30.
        /// </summary>
        public static List<PathSeg> Parse(string gcode, out string warnings, double rapidMmMin = 6000)
        {
            var segs = new List<PathSeg>();
            var notes = new List<string>();
            int noteCount = 0;
            var st = new State();
            string[] lines = (gcode ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            var words = new List<KeyValuePair<char, double>>();

            for (int li = 0; li < lines.Length; li++)
            {
                string raw = lines[li].Trim();
                if (raw.Length == 0 || raw == "%") continue;
                words.Clear();
                bool expr;
                string err = GCodeValidator.Tokenize(raw, words, out expr);
                string skip = err != null ? err.TrimEnd('.') : expr ? "parameters/expressions" : null;
                if (skip == null) skip = Block(st, words, li, segs, rapidMmMin);
                if (skip != null)
                {
                    noteCount++;
                    if (notes.Count < 3) notes.Add("line " + (li + 1) + " (" + skip + ")");
                }
                if (st.Ended) break;
            }
            warnings = noteCount == 0 ? null
                : noteCount + " line" + (noteCount == 1 ? "" : "s") + " not drawn: " + string.Join(", ", notes.ToArray()) +
                  (noteCount > notes.Count ? ", …" : "");
            return segs;
        }

        /// <summary>The interpreter's modal state while parsing.</summary>
        private sealed class State
        {
            public double X, Y, Z;
            public bool KnownX, KnownY, KnownZ;
            public int Motion = 0;             // 0, 1, 2, 3; -1 after G80
            public int Plane = 17;
            public double Unit = 1.0;          // mm per program unit
            public bool Incremental;
            public bool ArcAbsolute;           // G90.1; the default is incremental I/J/K
            public bool InverseTime;           // G93
            public double Feed;                // mm/min
            public bool Ended;
            public bool AllKnown { get { return KnownX && KnownY && KnownZ; } }
        }

        /// <summary>Applies one block; returns why it was passed over, or null.</summary>
        private static string Block(State st, List<KeyValuePair<char, double>> words, int line,
                                    List<PathSeg> segs, double rapidMmMin)
        {
            var gs = new List<double>();
            var val = new Dictionary<char, double>();
            bool stop = false;
            foreach (var w in words)
            {
                if (w.Key == 'G') gs.Add(Math.Round(w.Value, 1));
                else if (w.Key == 'M') { int m = (int)Math.Round(w.Value); if (m == 2 || m == 30) stop = true; }
                else if (w.Key == 'O') return "subroutine";
                else val[w.Key] = w.Value;
            }

            int motion = -2;                 // no motion code in this block
            bool dwell = false, machine = false;
            string skip = null;
            foreach (double g in gs)
            {
                switch ((int)Math.Round(g * 10))
                {
                    case 0: motion = 0; break;
                    case 10: motion = 1; break;
                    case 20: motion = 2; break;
                    case 30: motion = 3; break;
                    case 800: motion = -1; break;
                    case 40: dwell = true; break;
                    case 170: st.Plane = 17; break;
                    case 180: st.Plane = 18; break;
                    case 190: st.Plane = 19; break;
                    case 200: st.Unit = Units.MmPerInch; break;
                    case 210: st.Unit = 1.0; break;
                    case 900: st.Incremental = false; break;
                    case 910: st.Incremental = true; break;
                    case 901: st.ArcAbsolute = true; break;
                    case 911: st.ArcAbsolute = false; break;
                    case 930: st.InverseTime = true; break;
                    case 940: st.InverseTime = false; break;
                    case 530: machine = true; break;
                    // modes that do not change the drawn path
                    case 400: case 490: case 430: case 540: case 550: case 560: case 570: case 580: case 590:
                    case 591: case 592: case 593: case 610: case 611: case 640: case 980: case 990:
                        break;
                    case 280: case 281: case 300: case 301:
                        // a homing move ends at a place this text does not tell
                        st.KnownX = st.KnownY = st.KnownZ = false;
                        return "G" + g.ToString("0.#", Inv) + " home move";
                    default:
                        skip = "G" + g.ToString("0.#", Inv);
                        break;
                }
            }
            double f;
            if (val.TryGetValue('F', out f)) st.Feed = st.InverseTime ? f : f * st.Unit;
            if (dwell)
            {
                double p;
                val.TryGetValue('P', out p);
                if (p > 0 && st.AllKnown)
                    segs.Add(new PathSeg(false, st.X, st.Y, st.Z, st.X, st.Y, st.Z, line, p));
            }
            if (stop) st.Ended = true;
            if (skip != null) return skip;
            if (motion != -2) st.Motion = motion;

            bool axes = val.ContainsKey('X') || val.ContainsKey('Y') || val.ContainsKey('Z');
            if (!axes || dwell) return null;
            if (machine)
            {
                // G53 moves in machine coordinates, which the program's frame does not show
                st.KnownX = st.KnownY = st.KnownZ = false;
                return "G53 machine-coordinate move";
            }
            if (st.Motion < 0) return null;

            double tx, ty, tz;
            bool kx, ky, kz;
            Target(st, val, 'X', st.X, st.KnownX, out tx, out kx);
            Target(st, val, 'Y', st.Y, st.KnownY, out ty, out ky);
            Target(st, val, 'Z', st.Z, st.KnownZ, out tz, out kz);
            bool draw = st.AllKnown && kx && ky && kz;
            string note = null;
            if (draw)
            {
                if (st.Motion <= 1) Line(st, segs, tx, ty, tz, line, rapidMmMin);
                else note = Arc(st, val, segs, tx, ty, tz, line);
            }
            st.X = tx; st.Y = ty; st.Z = tz;
            st.KnownX = kx; st.KnownY = ky; st.KnownZ = kz;
            return note;
        }

        private static void Target(State st, Dictionary<char, double> val, char axis, double cur, bool known,
                                   out double target, out bool nowKnown)
        {
            double v;
            if (!val.TryGetValue(axis, out v)) { target = cur; nowKnown = known; return; }
            v *= st.Unit;
            if (st.Incremental) { target = cur + v; nowKnown = known; }
            else { target = v; nowKnown = true; }
        }

        private static double Secs(State st, double len, bool rapid, double rapidMmMin)
        {
            if (rapid) return rapidMmMin > 0 ? len / rapidMmMin * 60.0 : 0;
            if (st.InverseTime) return st.Feed > 0 ? 60.0 / st.Feed : 0;   // F = moves per minute
            return st.Feed > 0 ? len / st.Feed * 60.0 : 0;
        }

        private static void Line(State st, List<PathSeg> segs, double x, double y, double z, int line, double rapidMmMin)
        {
            double dx = x - st.X, dy = y - st.Y, dz = z - st.Z;
            double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (len < 1e-9) return;
            bool rapid = st.Motion == 0;
            segs.Add(new PathSeg(rapid, st.X, st.Y, st.Z, x, y, z, line, Secs(st, len, rapid, rapidMmMin)));
        }

        /// <summary>G2/G3 in the selected plane, helical along its third axis; null or why not drawn.</summary>
        private static string Arc(State st, Dictionary<char, double> val, List<PathSeg> segs,
                                  double x, double y, double z, int line)
        {
            // (first, second, axis) of the plane, and the centre words that go with it
            double s1, s2, sa, e1, e2, ea;
            char c1, c2;
            switch (st.Plane)
            {
                case 18: s1 = st.Z; s2 = st.X; sa = st.Y; e1 = z; e2 = x; ea = y; c1 = 'K'; c2 = 'I'; break;
                case 19: s1 = st.Y; s2 = st.Z; sa = st.X; e1 = y; e2 = z; ea = x; c1 = 'J'; c2 = 'K'; break;
                default: s1 = st.X; s2 = st.Y; sa = st.Z; e1 = x; e2 = y; ea = z; c1 = 'I'; c2 = 'J'; break;
            }
            bool ccw = st.Motion == 3;
            double cc1, cc2;
            double r;
            if (val.TryGetValue('R', out r))
            {
                r *= st.Unit;
                double dx = e1 - s1, dy = e2 - s2;
                double chord = Math.Sqrt(dx * dx + dy * dy);
                if (chord < 1e-9) return "R arc with no end point";
                double h2 = r * r - chord * chord / 4;
                // a radius short of half the chord is a rounding slip when it is close
                double h = h2 > 0 ? Math.Sqrt(h2) : 0;
                if (h2 < 0 && Math.Abs(r) < chord / 2 - 0.01) return "R smaller than half the move";
                // negative R takes the long way round; the centre sits left of the chord for
                // a short CCW arc
                double side = (ccw ? 1 : -1) * (r < 0 ? -1 : 1);
                cc1 = (s1 + e1) / 2 - side * h * dy / chord;
                cc2 = (s2 + e2) / 2 + side * h * dx / chord;
            }
            else
            {
                double i, j;
                bool hi = val.TryGetValue(c1, out i), hj = val.TryGetValue(c2, out j);
                if (!hi && !hj) return "arc without a centre";
                i *= st.Unit; j *= st.Unit;
                cc1 = st.ArcAbsolute ? i : s1 + i;
                cc2 = st.ArcAbsolute ? j : s2 + j;
            }

            double rad = Math.Sqrt((s1 - cc1) * (s1 - cc1) + (s2 - cc2) * (s2 - cc2));
            double rEnd = Math.Sqrt((e1 - cc1) * (e1 - cc1) + (e2 - cc2) * (e2 - cc2));
            double a0 = Math.Atan2(s2 - cc2, s1 - cc1), a1 = Math.Atan2(e2 - cc2, e1 - cc1);
            double sweep = a1 - a0;
            // the same end as the start is a full circle
            if (ccw) { while (sweep <= 1e-9) sweep += 2 * Math.PI; }
            else { while (sweep >= -1e-9) sweep -= 2 * Math.PI; }
            int steps = Math.Min(360, Math.Max(3, (int)(Math.Abs(sweep) / ArcStep)));
            double p1 = s1, p2 = s2, p3 = sa;
            for (int k = 1; k <= steps; k++)
            {
                double t = (double)k / steps;
                double ang = a0 + sweep * t;
                double rr = rad + (rEnd - rad) * t;   // a spiral if the end radius differs
                double n1 = k == steps ? e1 : cc1 + rr * Math.Cos(ang);
                double n2 = k == steps ? e2 : cc2 + rr * Math.Sin(ang);
                double n3 = sa + (ea - sa) * t;
                double d1 = n1 - p1, d2 = n2 - p2, d3 = n3 - p3;
                double len = Math.Sqrt(d1 * d1 + d2 * d2 + d3 * d3);
                double secs = st.InverseTime ? Secs(st, 0, false, 0) / steps : Secs(st, len, false, 0);
                double x0, y0, z0, x1, y1, z1;
                Unmap(st.Plane, p1, p2, p3, out x0, out y0, out z0);
                Unmap(st.Plane, n1, n2, n3, out x1, out y1, out z1);
                segs.Add(new PathSeg(false, x0, y0, z0, x1, y1, z1, line, secs));
                p1 = n1; p2 = n2; p3 = n3;
            }
            return null;
        }

        private static void Unmap(int plane, double a, double b, double c, out double x, out double y, out double z)
        {
            switch (plane)
            {
                case 18: z = a; x = b; y = c; break;
                case 19: y = a; z = b; x = c; break;
                default: x = a; y = b; z = c; break;
            }
        }
    }
}
