/*
 * Mills each selected circle out to a target diameter, one depth level at a time. TargetOf turns
 * the selection into a world centre and a tool-path wall radius; Validate and BuildPlan both call
 * it and resolve heights the same way, so they stop on the same first error. At each level
 * BuildPlan plunges to the level already cleared on a small start orbit and descends in half-pitch
 * semicircles. It then widens the radius by half a stepover per semicircle and ends with a full
 * circle at the wall.
 */
using System;
using System.Collections.Generic;

namespace TorveFen.Studio
{
    /// <summary>Circular feature: helically descend on a small orbit, then spiral out to the
    /// target wall radius and finish with a full circle at the wall, at every depth level.
    /// The target defaults to the drawn circle and is never smaller than the tool.</summary>
    public sealed class CircularOp : StudioOp
    {
        /// <summary>Target hole diameter; 0 ⇒ size the feature from its drawn circle.</summary>
        public double DiameterMm;

        /// <summary>Spiral radial stepover as a fraction of the tool diameter.</summary>
        public double StepoverFrac = 0.45;

        /// <summary>
        /// Z drop per full orbit; the descent loop splits it into semicircles that each drop half
        /// this value.
        /// </summary>
        public double PitchMm = 1.0;

        /// <summary>
        /// Supplies the climb direction, whether to use multiple depths, and the stepdown between
        /// them.
        /// </summary>
        public readonly OpPasses Passes = new OpPasses();

        public CircularOp() { Name = "Circular"; Heights.TopRef = OpHeights.RefModelTop; Heights.BottomRef = OpHeights.RefSelected; }

        public override string KindName { get { return "CIRCULAR"; } }

        /// <summary>
        /// Returns null on success, otherwise a reason; on failure cx, cy and rWall stay 0.
        /// </summary>
        private string TargetOf(OpContext ctx, GeomRef g, out double cx, out double cy,
                                out double rWall, out StudioBody body)
        {
            cx = cy = rWall = 0; body = ctx.BodyById(g.BodyId);
            double lcx, lcy, rh, dev;
            if (!GeomTools.CircleFit(body.Outline.Loops[g.LoopIndex].Points, out lcx, out lcy, out rh, out dev))
                return body.Name + " loop " + (g.LoopIndex + 1) + " is not a circle";
            if (dev > 0.1)
                return body.Name + " loop " + (g.LoopIndex + 1) + " deviates " + F(dev) + " mm from a circle";
            double target = (DiameterMm > 0.01) ? DiameterMm : 2.0 * rh;   // 0 ⇒ drawn feature size
            rWall = target / 2.0 - Tool.DiameterMm / 2.0;                  // tool-path radius
            // A wall radius of exactly zero, a target equal to the tool, is accepted. Example: a
            // 20 mm target with a 6 mm tool gives rWall 7, and a 5 mm target gives −0.5 and is
            // rejected.
            if (rWall < -1e-9) return "target Ø" + F(target) + " is smaller than the Ø"
                                      + F(Tool.DiameterMm) + " tool";
            cx = lcx + body.X;
            cy = lcy + body.Y;
            return null;
        }

        public override string Validate(OpContext ctx)
        {
            string e = RequireGeometry(ctx, "holes"); if (e != null) return e;
            e = CheckTool(Tool, false); if (e != null) return e;
            if (PitchMm <= 0.01) return "helix pitch must be positive";
            if (StepoverFrac < 0.05 || StepoverFrac > 0.95) return "stepover must be 5–95% of the tool";
            foreach (GeomRef g in Geometry)
            {
                double cx, cy, rw; StudioBody b;
                e = TargetOf(ctx, g, out cx, out cy, out rw, out b); if (e != null) return e;
                OpHeights.Resolved h; double pb = (g.Ring == "top") ? b.ThicknessMm : 0.0;
                e = Heights.Resolve(ctx.StockTopZ, b.ThicknessMm, pb, out h); if (e != null) return e;
            }
            return null;
        }

        /// <summary>
        /// A failing hole sets error and returns null, which discards the moves already added for
        /// earlier holes.
        /// </summary>
        public override MotionPlan BuildPlan(OpContext ctx, out string error)
        {
            error = null;
            var plan = new MotionPlan(0, 0, ctx.ClearZ);
            foreach (GeomRef g in Geometry)
            {
                double cx, cy, rw; StudioBody b;
                error = TargetOf(ctx, g, out cx, out cy, out rw, out b); if (error != null) return null;
                OpHeights.Resolved h; double pb = (g.Ring == "top") ? b.ThicknessMm : 0.0;
                error = Heights.Resolve(ctx.StockTopZ, b.ThicknessMm, pb, out h); if (error != null) return null;

                double step = StepoverFrac * Tool.DiameterMm;
                // Example: 6 mm tool and 20 mm target give rw 7 and an orbit of min(7, 2.7) = 2.7.
                // When rw is 0.05 or less, the orbit is held at 0.05.
                double orbit = Math.Max(0.05, Math.Min(rw, Tool.DiameterMm * 0.45));  // starting orbit, at most 45% of the tool
                bool climb = Passes.Climb;

                var levels = new System.Collections.Generic.List<double>();
                double z = h.Top;
                // Without multiple depths the step is the whole TOP−BOTTOM span, so BOTTOM is the
                // only level. Example: TOP 0, BOTTOM −5 and stepdown 2 give levels −2, −4, −5.
                double d = Passes.MultipleDepths ? Math.Max(0.05, Passes.StepdownMm) : (h.Top - h.Bottom);
                while (z - d > h.Bottom + 1e-9) { z -= d; levels.Add(z); }
                levels.Add(h.Bottom);

                double startZ = h.Top;
                foreach (double lz in levels)
                {
                    plan.RapidTo(plan.CurX, plan.CurY, h.Retract);
                    plan.RapidTo(cx + orbit, cy, h.Retract);
                    plan.RapidTo(cx + orbit, cy, h.Feed);
                    // The plunge stops at the previous level, or at lz if that is higher, so only
                    // the new slice is helixed. At most 4000 semicircles are made per level.
                    plan.LineTo(cx + orbit, cy, Math.Max(startZ, lz), MoveKind.Plunge, Tool.PlungeMmMin);

                    // helix descent in semicircles of half a pitch each
                    bool head = true;
                    int guard = 0;
                    while (plan.CurZ > lz + 1e-9 && guard++ < 4000)
                    {
                        // The last semicircle is clamped so that Z lands exactly on lz.
                        double to = Math.Max(lz, plan.CurZ - PitchMm / 2.0);
                        double tx = head ? cx - orbit : cx + orbit;
                        plan.ArcTo(tx, cy, to, cx, cy, climb, MoveKind.Ramp, Tool.RampMmMin);
                        head = !head;
                    }
                    // spiral out: a semicircle per radius step, then a full circle at the wall
                    double rr = orbit;
                    // Example: orbit 2.7, stepover 2.7 and wall 7 give radii 4.05, 5.4, 6.75, 7.0,
                    // one semicircle each.
                    while (rr < rw - 1e-9)
                    {
                        double nr = Math.Min(rw, rr + step / 2.0);
                        // semicircle to the opposite side at the new radius
                        double tx = plan.CurX > cx ? cx - nr : cx + nr;
                        plan.ArcTo(tx, cy, lz, cx, cy, climb, MoveKind.Cut, Tool.FeedMmMin);
                        rr = nr;
                    }
                    // Two semicircles at the wall form the full circle and end where they began;
                    // they are skipped when rw is 0.05 or less.
                    if (rw > 0.05)
                    {
                        double m = plan.CurX > cx ? cx - rw : cx + rw;
                        plan.ArcTo(m, cy, lz, cx, cy, climb, MoveKind.Cut, Tool.FeedMmMin);
                        plan.ArcTo(plan.CurX > cx ? cx - rw : cx + rw, cy, lz, cx, cy, climb, MoveKind.Cut, Tool.FeedMmMin);
                    }
                    startZ = lz;
                }
                plan.RapidTo(plan.CurX, plan.CurY, ctx.ClearZ);
            }
            return plan;
        }

        public override string Summary(OpContext ctx)
        {
            return "Ø" + F(Tool.DiameterMm) + " · " + Geometry.Count + " · spiral-out";
        }
    }
}
