using System;
using System.Collections.Generic;

namespace TorveFen.Studio
{
    /// <summary>What a move of an op's plan is for: it picks the feed the op passes and the
    /// colour the viewer draws it in.</summary>
    public enum MoveKind { Rapid, Cut, Plunge, Ramp, Lead }

    /// <summary>
    /// One op's motion, machine mm, Z0 = the bed: rapids, straight feed moves and XY arcs
    /// (helical when Z changes, a spiral when the end radius differs from the start), with
    /// dwells. StudioPost writes it as G-code, PlanDraw draws it, and the totals feed the
    /// setup's estimates.
    /// </summary>
    public sealed class MotionPlan
    {
        /// <summary>One move from (X0, Y0, Z0) to (X, Y, Z). An XY is NaN while the plan does
        /// not know it (see the constructor): such a move only travels in Z.</summary>
        public sealed class Move
        {
            public MoveKind Kind;
            public double X0, Y0, Z0, X, Y, Z;
            /// <summary>An XY arc about (CX, CY), CCW or CW seen from +Z.</summary>
            public bool Arc;
            public double CX, CY;
            public bool Ccw;
            /// <summary>mm/min; 0 for rapids.</summary>
            public double Feed;
            /// <summary>Pause at the end of the move, seconds.</summary>
            public double DwellSec;

            public bool StartKnown { get { return !double.IsNaN(X0) && !double.IsNaN(Y0); } }
            public bool EndKnown { get { return !double.IsNaN(X) && !double.IsNaN(Y); } }

            /// <summary>Signed sweep of an arc in radians (+ CCW); an end on the start is a full turn.</summary>
            public double Sweep()
            {
                double a0 = Math.Atan2(Y0 - CY, X0 - CX), a1 = Math.Atan2(Y - CY, X - CX);
                double s = a1 - a0;
                if (Ccw) { while (s <= 1e-9) s += 2 * Math.PI; }
                else { while (s >= -1e-9) s -= 2 * Math.PI; }
                return s;
            }

            /// <summary>The point at fraction t along an arc: angle, radius and Z all move linearly.</summary>
            public void ArcPoint(double t, double sweep, out double x, out double y, out double z)
            {
                double r0 = Math.Sqrt((X0 - CX) * (X0 - CX) + (Y0 - CY) * (Y0 - CY));
                double r1 = Math.Sqrt((X - CX) * (X - CX) + (Y - CY) * (Y - CY));
                double a = Math.Atan2(Y0 - CY, X0 - CX) + sweep * t;
                double r = r0 + (r1 - r0) * t;
                x = CX + r * Math.Cos(a);
                y = CY + r * Math.Sin(a);
                z = Z0 + (Z - Z0) * t;
            }

            /// <summary>Path length in mm; an XY the plan did not know counts as no XY travel.</summary>
            public double Length()
            {
                double dz = Z - Z0;
                if (!StartKnown || !EndKnown) return Math.Abs(dz);
                if (Arc)
                {
                    double r0 = Math.Sqrt((X0 - CX) * (X0 - CX) + (Y0 - CY) * (Y0 - CY));
                    double r1 = Math.Sqrt((X - CX) * (X - CX) + (Y - CY) * (Y - CY));
                    double xy = Math.Abs(Sweep()) * (r0 + r1) / 2;
                    return Math.Sqrt(xy * xy + dz * dz);
                }
                double dx = X - X0, dy = Y - Y0;
                return Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
        }

        public readonly List<Move> Moves = new List<Move>();

        public double CurX { get; private set; }
        public double CurY { get; private set; }
        public double CurZ { get; private set; }

        /// <summary>
        /// A plan starting at Z = <paramref name="z"/>. The ops pass x = y = 0 as a placeholder:
        /// they cannot know where the previous op (or the operator) left the tool in XY, so the
        /// plan holds the start XY as unknown — CurX/CurY read NaN, and the moves up to the first
        /// one that names an XY travel in Z only; the post writes them as Z words, never as a
        /// detour to 0,0.
        /// </summary>
        public MotionPlan(double x, double y, double z)
        {
            CurX = double.NaN;
            CurY = double.NaN;
            CurZ = z;
        }

        private Move Add(MoveKind kind, double x, double y, double z, double feed)
        {
            var m = new Move { Kind = kind, X0 = CurX, Y0 = CurY, Z0 = CurZ, X = x, Y = y, Z = z, Feed = feed };
            // a move that names only one of X/Y while the other is unknown keeps both unknown
            if (double.IsNaN(x) || double.IsNaN(y)) { m.X = double.NaN; m.Y = double.NaN; }
            Moves.Add(m);
            CurX = m.X; CurY = m.Y; CurZ = z;
            return m;
        }

        public void RapidTo(double x, double y, double z)
        {
            Add(MoveKind.Rapid, x, y, z, 0);
        }

        public void LineTo(double x, double y, double z, MoveKind kind, double feedMmMin)
        {
            Add(kind, x, y, z, feedMmMin);
        }

        /// <summary>An XY arc about (cx, cy) to (x, y), Z moving linearly to z. The end radius may
        /// differ from the start radius (a spiral).</summary>
        public void ArcTo(double x, double y, double z, double cx, double cy, bool ccw, MoveKind kind, double feedMmMin)
        {
            bool known = !double.IsNaN(CurX) && !double.IsNaN(CurY);
            Move m = Add(kind, x, y, z, feedMmMin);
            // from an unknown XY there is no arc to draw, only the move to its end
            if (known && m.EndKnown) { m.Arc = true; m.CX = cx; m.CY = cy; m.Ccw = ccw; }
        }

        /// <summary>Pause after the last move (G4), e.g. at a drill hole's bottom.</summary>
        public void SetDwellOnLast(double sec)
        {
            if (Moves.Count > 0) Moves[Moves.Count - 1].DwellSec = sec;
        }

        /// <summary>Length of the feed moves (everything but rapids), arcs at their true length.</summary>
        public double CutLengthMm()
        {
            double len = 0;
            foreach (Move m in Moves)
                if (m.Kind != MoveKind.Rapid) len += m.Length();
            return len;
        }

        /// <summary>Minutes to run the plan: feed moves at their feed, rapids at
        /// <paramref name="rapidMmMin"/>, plus the dwells.</summary>
        public double EstMinutes(double rapidMmMin)
        {
            double min = 0;
            foreach (Move m in Moves)
            {
                double len = m.Length();
                if (m.Kind == MoveKind.Rapid) { if (rapidMmMin > 0) min += len / rapidMmMin; }
                else if (m.Feed > 0) min += len / m.Feed;
                min += m.DwellSec / 60.0;
            }
            return min;
        }
    }
}
