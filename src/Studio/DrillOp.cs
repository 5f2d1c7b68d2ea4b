/*
 * Drills each selected circle straight down at its centre, in one plunge or in pecks with a
 * retract between them. CenterOf gives the world centre and applies the size limit. Validate and
 * BuildPlan both call it and resolve heights the same way, so they reject the same holes. Each
 * hole is entered and left at clearance height.
 */
using System;

namespace TorveFen.Studio
{
    /// <summary>Drill: plunge at the hole centre, optionally pecking with `PeckMm` retracts.
    /// Only valid where the hole fits the tool (radius ≤ tool_R + 0.55); larger holes belong
    /// to BORE or CIRCULAR.</summary>
    public sealed class DrillOp : StudioOp
    {
        /// <summary>Peck increment in mm; 0 ⇒ plunge in one go.</summary>
        public double PeckMm;
        /// <summary>
        /// When true, each peck retracts to the feed height; when false, only to 0.5 mm above the
        /// depth just reached.
        /// </summary>
        public bool FullRetract;
        /// <summary>
        /// Dwell in seconds on the final plunge; 0.01 or less adds none.
        /// </summary>
        public double DwellSec;

        public DrillOp() { Name = "Drill"; Heights.TopRef = OpHeights.RefModelTop; Heights.BottomRef = OpHeights.RefSelected; }

        public override string KindName { get { return "DRILL"; } }

        /// <summary>World-space centre of the hole behind one circle selection, plus its body;
        /// kind / fit / size mistakes come back as a reason string.</summary>
        private string CenterOf(OpContext ctx, GeomRef g, out double cx, out double cy, out StudioBody body)
        {
            cx = cy = 0;
            body = ctx.BodyById(g.BodyId);
            double lcx, lcy, r, dev;
            if (!GeomTools.CircleFit(body.Outline.Loops[g.LoopIndex].Points, out lcx, out lcy, out r, out dev))
                return body.Name + " loop " + (g.LoopIndex + 1) + " is not a circle";
            if (dev > 0.1)
                return body.Name + " loop " + (g.LoopIndex + 1) + " deviates " + F(dev) + " mm from a circle";
            // Only an upper bound applies. Example: a 5 mm drill accepts holes up to Ø6.1, and
            // there is no lower limit.
            if (r > Tool.DiameterMm / 2.0 + 0.55)
                return "hole Ø" + F(2 * r) + " is larger than the Ø" + F(Tool.DiameterMm)
                     + " drill — DRILL makes tool-sized holes (use BORE or CIRCULAR)";
            cx = lcx + body.X;
            cy = lcy + body.Y;
            return null;
        }

        /// <summary>
        /// Peck depth is only checked for being negative; values up to 0.01 mean a single plunge.
        /// </summary>
        public override string Validate(OpContext ctx)
        {
            string e = RequireGeometry(ctx, "holes"); if (e != null) return e;
            e = CheckTool(Tool, false); if (e != null) return e;
            if (PeckMm < 0) return "peck depth cannot be negative";
            foreach (GeomRef g in Geometry)
            {
                double cx, cy; StudioBody b;
                e = CenterOf(ctx, g, out cx, out cy, out b); if (e != null) return e;
                OpHeights.Resolved h; double pb = (g.Ring == "top") ? b.ThicknessMm : 0.0;
                e = Heights.Resolve(ctx.StockTopZ, b.ThicknessMm, pb, out h); if (e != null) return e;
            }
            return null;
        }

        public override MotionPlan BuildPlan(OpContext ctx, out string error)
        {
            error = null;
            var plan = new MotionPlan(0, 0, ctx.ClearZ);
            foreach (GeomRef g in Geometry)
            {
                double cx, cy; StudioBody b;
                error = CenterOf(ctx, g, out cx, out cy, out b);
                if (error != null) return null;
                OpHeights.Resolved h; double pb = (g.Ring == "top") ? b.ThicknessMm : 0.0;
                error = Heights.Resolve(ctx.StockTopZ, b.ThicknessMm, pb, out h);
                if (error != null) return null;

                plan.RapidTo(plan.CurX, plan.CurY, ctx.ClearZ);
                plan.RapidTo(cx, cy, ctx.ClearZ);
                plan.RapidTo(cx, cy, h.Feed);
                double z = h.Top;
                if (PeckMm > 0.01)
                {
                    // Example: TOP 0, BOTTOM −5, peck 2 gives a plunge to −2, a retract to −1.5, a
                    // plunge to −4, a retract to −3.5, and a plunge to −5.
                    while (z > h.Bottom + 1e-9)
                    {
                        double next = Math.Max(h.Bottom, z - PeckMm);
                        plan.LineTo(cx, cy, next, MoveKind.Plunge, Tool.PlungeMmMin);
                        // Each plunge after the first starts from the retract height. No retract
                        // follows the peck that reaches BOTTOM.
                        if (next > h.Bottom + 1e-9)
                            plan.RapidTo(cx, cy, FullRetract ? h.Feed : next + 0.5);  // chip-break retract
                        z = next;
                    }
                }
                else plan.LineTo(cx, cy, h.Bottom, MoveKind.Plunge, Tool.PlungeMmMin);
                // The dwell goes on the last move added, which in both branches is the plunge that
                // reached BOTTOM.
                if (DwellSec > 0.01) plan.SetDwellOnLast(DwellSec);
                plan.RapidTo(cx, cy, ctx.ClearZ);
            }
            return plan;
        }

        public override string Summary(OpContext ctx)
        {
            return "Ø" + F(Tool.DiameterMm) + " · " + Geometry.Count + " hole"
                   + (Geometry.Count == 1 ? "" : "s") + (PeckMm > 0.01 ? " · peck " + F(PeckMm) : "");
        }
    }
}
