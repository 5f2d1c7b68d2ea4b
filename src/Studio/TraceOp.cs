/*
 * Plans a contour pass along outline loops at one or more depths, optionally widened into a slot
 * by extra offset rings on both sides of the line. Validate checks feeds, the slot against the
 * tool diameter, each body's resolved heights, and whether the widest negative offset can be
 * built. BuildPlan computes the ring offsets once, then the Z levels for each reference. For each
 * ring and level it emits a retract, an entry and one full lap. Rings that fail to offset during
 * planning are skipped silently, so a slot a loop cannot host is reported by Validate, not
 * BuildPlan.
 */
using System;
using System.Collections.Generic;
using TorveFen.GCode;

namespace TorveFen.Studio
{
    /// <summary>
    /// A single pass along one or more outline loops. With a SlotWidthMm above the tool
    /// diameter, the op also clears the strip between the two offset rings.
    /// </summary>
    public sealed class TraceOp : StudioOp
    {
        public double SlotWidthMm;  // > tool diameter widens it into a slot
        /// <summary>
        /// Passes supplies the multiple-depth stepdown and the climb setting used to orient every
        /// ring.
        /// </summary>
        public readonly OpPasses   Passes   = new OpPasses();
        public readonly OpLinking  Linking  = new OpLinking();

        /// <summary>
        /// The defaults cut 2 below the model-top reference and enter on a ramp with no lead-in
        /// arc.
        /// </summary>
        public TraceOp()
        {
            Name = "Trace";
            Heights.BottomRef = OpHeights.RefModelTop;
            Heights.BottomOff = -2;
            Linking.Entry        = OpLinking.EntryRamp;  // single pass — a ramp is natural
            Linking.LeadIn       = false;
            Linking.LeadOutSame  = true;
        }

        public override string KindName { get { return "TRACE"; } }

        public override string Validate(OpContext ctx)
        {
            string geomErr = RequireGeometry(ctx, "contours");
            if (geomErr != null) return geomErr;

            double d = Tool.DiameterMm;
            if (Tool.FeedMmMin <= 0 || Tool.PlungeMmMin <= 0)
                return "feeds must be positive";

            // Any width above 0.01 counts as a slot, so a width between 0.01 and the tool diameter
            // is rejected rather than treated as a single line.
            bool widened = SlotWidthMm > .01;
            if (widened)
            {
                if (d <= .01)
                    return "a slot needs a tool diameter";
                if (SlotWidthMm < d - 1e-9)
                    return "slot width " + F(SlotWidthMm) + " is narrower than the Ø" + F(d) + " tool";
            }

            foreach (GeomRef r in Geometry)
            {
                StudioBody b = ctx.BodyById(r.BodyId);
                OpHeights.Resolved z;
                // A top-ring reference uses the body's thickness as its part top; any other ring
                // uses 0.
                double partTop = r.Ring == "top" ? b.ThicknessMm : 0;
                string e = Heights.Resolve(ctx.StockTopZ, b.ThicknessMm, partTop, out z);
                if (e != null) return e;

                // This is the same call BuildPlan makes for its outermost negative ring, at the
                // full half-width (SlotWidthMm − d) / 2.
                if (SlotWidthMm > d + .01 &&
                    QuickParts.OffsetLoop(b.Outline.Loops[r.LoopIndex],
                        -(SlotWidthMm - d) / 2, 5, out e) == null)
                {
                    return b.Name + " loop " + (r.LoopIndex + 1) + " cannot host a "
                        + F(SlotWidthMm) + " mm slot: " + e;
                }
            }
            return null;
        }

        public override MotionPlan BuildPlan(OpContext ctx, out string error)
        {
            error = null;
            MotionPlan p = new MotionPlan(0, 0, ctx.ClearZ);

            double d = Tool.DiameterMm;
            // A slot no more than 0.01 wider than the tool reduces to the single centre line.
            double width = SlotWidthMm > d + .01 ? SlotWidthMm : d;     // ≤ tool ⇒ one line
            List<double> offsets = new List<double>();
            offsets.Add(0);
            if (width > d + .01)
            {
                double half = (width - d) / 2;
                // Example: a Ø6 tool and a 16 mm slot give half = 5 and a stepover of max(0.2,
                // 4.8) = 4.8. That makes n = 2 and offsets 0, −2.5, 2.5, −5, 5: the centre line
                // first, then pairs working outward.
                int n = Math.Max(1, (int)Math.Ceiling(half / Math.Max(.2, .8 * d)));
                for (int k = 1; k <= n; k++)
                {
                    double off = half * k / n;
                    offsets.Add(-off);
                    offsets.Add(off);
                }
            }

            foreach (GeomRef r in Geometry)
            {
                StudioBody b = ctx.BodyById(r.BodyId);
                OpHeights.Resolved z;
                string err = Heights.Resolve(ctx.StockTopZ, b.ThicknessMm,
                    r.Ring == "top" ? b.ThicknessMm : 0, out z);
                if (err != null) { error = err; return null; }
                QuickParts.Loop loop = b.Outline.Loops[r.LoopIndex];

                // Z levels
                List<double> levels = new List<double>();
                // Without multiple depths the step is the whole drop, so the loop adds nothing and
                // only z.Bottom remains. With multiple depths, top 0, bottom −5 and a 2 mm step
                // give −2, −4, −5; the last level is always exactly the bottom.
                double step = Passes.MultipleDepths
                    ? Math.Max(.05, Passes.StepdownMm) : (z.Top - z.Bottom);
                double cut = z.Top;
                while ((cut - step) > z.Bottom + 1e-9) { cut -= step; levels.Add(cut); }
                levels.Add(z.Bottom);

                // Every ring is cut at all its levels before the next ring starts.
                foreach (double off in offsets)
                {
                    List<QuickParts.Pt> path;
                    if (Math.Abs(off) < 1e-9)
                        path = LapGeom.OrientRing(loop.Points, !Passes.Climb);
                    else
                    {
                        string offErr;
                        QuickParts.Loop o = QuickParts.OffsetLoop(loop, off, 5, out offErr);
                        // Later rings in the list are still planned after a skipped one.
                        if (o == null) continue;  // the inner ring collapsed; the outer one still runs
                        path = LapGeom.OrientRing(o.Points, !Passes.Climb);
                    }
                    path = LapGeom.StartAtLongestEdge(path);
                    // The start point and direction are fixed in body coordinates first, then
                    // shifted by the body's bed position.
                    for (int i = 0; i < path.Count; i++)
                        path[i] = new QuickParts.Pt(path[i].X + b.X, path[i].Y + b.Y);

                    // The lap length is taken once per ring and spreads the ramp descent over one
                    // lap.
                    double pathLen = 0;
                    for (int i = 1; i < path.Count; i++) pathLen += QuickParts.Dist(path[i - 1], path[i]);

                    // prev holds the last level cut, so each new level first plunges only to where
                    // material is already gone; on the first level that is z.Top.
                    double prev = z.Top;
                    for (int li = 0; li < levels.Count; li++)
                    {
                        double cutZ = levels[li];
                        // Each level restarts from a retract above path[0], so levels are not
                        // linked by a continuous descent.
                        p.RapidTo(p.CurX, p.CurY, z.Retract);
                        p.RapidTo(path[0].X, path[0].Y, z.Retract);
                        p.RapidTo(path[0].X, path[0].Y, z.Feed);
                        p.LineTo(path[0].X, path[0].Y, Math.Max(prev, cutZ), MoveKind.Plunge, Tool.PlungeMmMin);

                        // Spiral and ramp entries produce the same along-path descent.
                        if (Linking.Entry == OpLinking.EntrySpiral || Linking.Entry == OpLinking.EntryRamp)
                        {
                            // ramp down to the level along the path
                            double acc = 0;
                            for (int i = 1; i < path.Count; i++)
                            {
                                acc += QuickParts.Dist(path[i - 1], path[i]);
                                double curZ = p.CurZ;
                                // The ramp descends in proportion to the distance travelled,
                                // reaching the level over one full lap. Because curZ is re-read after
                                // every move, each segment covers a fraction of the remaining drop
                                // rather than a straight line. The Max clamp stops it going below
                                // the cut level.
                                double t = Math.Min(1, acc / Math.Max(.01, pathLen));
                                p.LineTo(path[i].X, path[i].Y, Math.Max(cutZ, curZ + (cutZ - curZ) * t),
                                    MoveKind.Ramp, Tool.RampMmMin);
                            }
                        }
                        else
                        {
                            // Otherwise the tool plunges straight from the previous level to this
                            // one at plunge feed.
                            p.LineTo(path[0].X, path[0].Y, cutZ, MoveKind.Plunge, Tool.PlungeMmMin);
                        }

                        // The constant-depth lap follows the entry, cutting from path[1] onward at
                        // feed rate.
                        for (int i = 1; i < path.Count; i++)
                            p.LineTo(path[i].X, path[i].Y, cutZ, MoveKind.Cut, Tool.FeedMmMin);
                        prev = cutZ;
                    }
                }

                // The plan retracts to ClearZ once per reference, after all of its rings and
                // levels.
                p.RapidTo(p.CurX, p.CurY, ctx.ClearZ);
            }
            return p;
        }

        public override string Summary(OpContext ctx)
        {
            // Any width above 0.01 is labelled a slot, even one the plan cuts as a single line.
            bool wide = SlotWidthMm > .01;
            return wide
                ? "slot " + F(SlotWidthMm) + " · Ø" + F(Tool.DiameterMm)
                : "on-line · Ø" + F(Tool.DiameterMm);
        }
    }
}
