using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TorveFen.GCode;
using static TorveFen.GCode.QuickParts;

namespace TorveFen.Studio
{
    /// <summary>
    /// Writes op plans as G-code into one program: modal G0/G1/G2/G3 with only the words that
    /// change, F when the feed changes, G4 for dwells. Arcs go out as G2/G3 with incremental I/J;
    /// runs of flat feed moves are arc-fitted within the tolerance (0 = plain G1, and arcs are
    /// written as short G1 chords too). Spiral arcs, whose end radius differs, are always chorded.
    /// One post serves a whole program; each plan's first moves write their axes in full.
    /// </summary>
    public sealed class StudioPost
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Chord height used to break up arcs that cannot be written as G2/G3.</summary>
        private const double ChordTolMm = 0.01;

        private readonly StringBuilder _sb;
        private readonly double _arcTol;
        private double _x = double.NaN, _y = double.NaN, _z = double.NaN, _f = double.NaN;
        private string _mode;

        public StudioPost(StringBuilder sb, double arcTolMm)
        {
            _sb = sb;
            _arcTol = arcTolMm;
        }

        public void EmitPlan(MotionPlan plan)
        {
            // Between plans the program may stop for a tool change, whose macro can move the
            // machine: the first moves of every plan write their axes in full.
            _x = _y = _z = double.NaN;
            _mode = null;
            List<MotionPlan.Move> moves = plan.Moves;
            int i = 0;
            while (i < moves.Count)
            {
                int end = _arcTol > 0 ? FlatRunEnd(moves, i) : i;
                if (end - i >= 3)
                {
                    // three or more flat feed moves in a row: let ArcEmit find the circles in them
                    var pts = new List<Pt>(end - i + 1) { new Pt(moves[i].X0, moves[i].Y0) };
                    for (int k = i; k < end; k++) pts.Add(new Pt(moves[k].X, moves[k].Y));
                    EnsureAt(moves[i]);
                    Feed(moves[i].Feed, true);
                    ArcEmit.EmitXY(_sb, pts, 1, pts.Count, 0, 0, _arcTol);
                    _mode = null;   // EmitXY wrote its own G words
                    _x = moves[end - 1].X; _y = moves[end - 1].Y;
                    i = end;
                    continue;
                }
                Emit(moves[i]);
                i++;
            }
        }

        /// <summary>End (exclusive) of the run of flat, known-XY, same-feed line moves from i.</summary>
        private static int FlatRunEnd(List<MotionPlan.Move> moves, int i)
        {
            int j = i;
            while (j < moves.Count)
            {
                MotionPlan.Move m = moves[j];
                if (m.Kind == MoveKind.Rapid || m.Arc || !m.StartKnown || !m.EndKnown) break;
                if (Math.Abs(m.Z - m.Z0) > 1e-9 || Math.Abs(m.Z - moves[i].Z) > 1e-9) break;
                if (Math.Abs(m.Feed - moves[i].Feed) > 1e-9) break;
                if (j > i && moves[j - 1].DwellSec > 0) break;
                j++;
            }
            return j;
        }

        /// <summary>A run starts where its first move starts: feeds there when the post is not
        /// (the run opens a plan).</summary>
        private void EnsureAt(MotionPlan.Move m)
        {
            if (Same(_x, m.X0) && Same(_y, m.Y0) && Same(_z, m.Z0)) return;
            Word("G1", m.X0, m.Y0, m.Z0, m.Feed);
        }

        private void Emit(MotionPlan.Move m)
        {
            if (m.Arc)
            {
                double r0 = Math.Sqrt((m.X0 - m.CX) * (m.X0 - m.CX) + (m.Y0 - m.CY) * (m.Y0 - m.CY));
                double r1 = Math.Sqrt((m.X - m.CX) * (m.X - m.CX) + (m.Y - m.CY) * (m.Y - m.CY));
                if (_arcTol > 0 && Math.Abs(r0 - r1) < 0.001) TrueArc(m);
                else Chords(m, r0, r1);
            }
            else if (m.Kind == MoveKind.Rapid) Word("G0", m.X, m.Y, m.Z, 0);
            else Word("G1", m.X, m.Y, m.Z, m.Feed);
            if (m.DwellSec > 0.0001) _sb.Append("G4 P").Append(m.DwellSec.ToString("0.###", Inv)).Append('\n');
        }

        private void TrueArc(MotionPlan.Move m)
        {
            EnsureXY(m);
            var line = new StringBuilder(m.Ccw ? "G3" : "G2");
            line.Append(" X").Append(ArcEmit.N(m.X)).Append(" Y").Append(ArcEmit.N(m.Y));
            if (!Same(_z, m.Z)) line.Append(" Z").Append(ArcEmit.N(m.Z));
            line.Append(" I").Append(ArcEmit.N(m.CX - m.X0)).Append(" J").Append(ArcEmit.N(m.CY - m.Y0));
            _sb.Append(line.ToString());
            Feed(m.Feed, false);
            _sb.Append('\n');
            _mode = m.Ccw ? "G3" : "G2";
            _x = m.X; _y = m.Y; _z = m.Z;
        }

        /// <summary>An arc as G1 chords no higher than the chord tolerance (or the arc-fit
        /// tolerance, when it is coarser).</summary>
        private void Chords(MotionPlan.Move m, double r0, double r1)
        {
            EnsureXY(m);
            double sweep = m.Sweep();
            double r = Math.Max(r0, r1);
            double e = Math.Max(ChordTolMm, _arcTol);
            double step = r > e ? 2 * Math.Acos(1 - e / r) : Math.PI / 4;
            int n = Math.Min(720, Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / Math.Max(step, 1e-3))));
            for (int k = 1; k <= n; k++)
            {
                double x, y, z;
                if (k == n) { x = m.X; y = m.Y; z = m.Z; }
                else m.ArcPoint((double)k / n, sweep, out x, out y, out z);
                Word("G1", x, y, z, m.Feed);
            }
        }

        /// <summary>An arc must start where the post is; a plan that starts one elsewhere gets a
        /// feed move to it first.</summary>
        private void EnsureXY(MotionPlan.Move m)
        {
            if (!Same(_x, m.X0) || !Same(_y, m.Y0) || !Same(_z, m.Z0)) Word("G1", m.X0, m.Y0, m.Z0, m.Feed);
        }

        /// <summary>One G0/G1 line with the coordinates that change (an unknown XY is left out).</summary>
        private void Word(string g, double x, double y, double z, double feed)
        {
            bool wx = !double.IsNaN(x) && !Same(_x, x);
            bool wy = !double.IsNaN(y) && !Same(_y, y);
            bool wz = !double.IsNaN(z) && !Same(_z, z);
            if (!wx && !wy && !wz) return;
            var line = new StringBuilder();
            if (_mode != g) line.Append(g);
            if (wx) line.Append(line.Length > 0 ? " X" : "X").Append(ArcEmit.N(x));
            if (wy) line.Append(line.Length > 0 ? " Y" : "Y").Append(ArcEmit.N(y));
            if (wz) line.Append(line.Length > 0 ? " Z" : "Z").Append(ArcEmit.N(z));
            _sb.Append(line.ToString());
            if (g != "G0") Feed(feed, false);
            _sb.Append('\n');
            _mode = g;
            if (wx) _x = x;
            if (wy) _y = y;
            if (wz) _z = z;
        }

        /// <summary>Appends " F…" (or an "F…" line) when the feed differs from the last one written.</summary>
        private void Feed(double feed, bool ownLine)
        {
            if (feed <= 0 || Same(_f, feed)) return;
            string f = feed.ToString("0.#", Inv);
            if (ownLine) _sb.Append('F').Append(f).Append('\n');
            else _sb.Append(" F").Append(f);
            _f = feed;
        }

        /// <summary>Equal as written (to 0.1 µm); NaN (not yet written) equals nothing.</summary>
        private static bool Same(double a, double b)
        {
            return !double.IsNaN(a) && !double.IsNaN(b) && Math.Abs(a - b) < 0.00005;
        }
    }
}
