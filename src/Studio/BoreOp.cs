using System;

namespace TorveFen.Studio
{
    /// <summary>Helical bore size: orbits ON each hole circle and descends in a continuous
    /// helix, then optionally finish-orbits the floor.  The orbit radius is
    /// hole_R − tool_R, so the hole can NEVER exceed its drawn size.</summary>
    public sealed class BoreOp : StudioOp
    {
        /// <summary>Helix rise per full orbit, in mm.</summary>
        public double PitchMm = 1.0;
        /// <summary>
        /// FinishBottom adds one extra full orbit at the floor after the helix.
        /// </summary>
        public bool FinishBottom = true;
        public bool Climb = true;

        public BoreOp() { Name = "Bore"; Heights.TopRef = OpHeights.RefModelTop; Heights.BottomRef = OpHeights.RefSelected; }

        public override string KindName { get { return "BORE"; } }

        /// <summary>Resolve one circle selection to a world hole (center + radius), with a
        /// human-readable reason when it can't be bored.</summary>
        private string HoleOf(OpContext ctx, GeomRef g, out double cx, out double cy,
                              out double rb, out StudioBody body)
        {
            cx = cy = rb = 0; body = ctx.BodyById(g.BodyId);
            double lcx, lcy, rh, dev;
            if (!GeomTools.CircleFit(body.Outline.Loops[g.LoopIndex].Points, out lcx, out lcy, out rh, out dev))
                return body.Name + " loop " + (g.LoopIndex + 1) + " is not a circle";
            if (dev > 0.1)
                return body.Name + " loop " + (g.LoopIndex + 1) + " deviates " + F(dev)
                     + " mm from a circle — BORE needs circular holes (use CONTOUR)";
            // Orbit radius of the tool centre. Example: hole Ø10, tool Ø6 gives 2 mm.
            rb = rh - Tool.DiameterMm / 2.0;
            // Below 0.05 mm the orbit is too small for an arc. DRILL is suggested for these holes
            // instead.
            if (rb < 0.05) return "hole Ø" + F(2 * rh) + " barely exceeds the Ø"
                                  + F(Tool.DiameterMm) + " tool — use DRILL for tool-sized holes";
            cx = lcx + body.X;
            cy = lcy + body.Y;
            return null;
        }

        public override string Validate(OpContext ctx)
        {
            string e = RequireGeometry(ctx, "holes"); if (e != null) return e;
            e = CheckTool(Tool, false); if (e != null) return e;
            // Pitch must exceed 0.01 mm, or the descent would need too many semicircles.
            if (PitchMm <= 0.01) return "helix pitch must be positive";
            foreach (GeomRef g in Geometry)
            {
                double cx, cy, rb; StudioBody b;
                e = HoleOf(ctx, g, out cx, out cy, out rb, out b); if (e != null) return e;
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
                double cx, cy, rb; StudioBody b;
                error = HoleOf(ctx, g, out cx, out cy, out rb, out b);
                if (error != null) return null;
                OpHeights.Resolved h; double pb = (g.Ring == "top") ? b.ThicknessMm : 0.0;
                error = Heights.Resolve(ctx.StockTopZ, b.ThicknessMm, pb, out h);
                if (error != null) return null;

                // Every helix starts on the +X side of the hole.
                double sx = cx + rb, sy = cy;     // orbit start on the circle (+X axis)
                plan.RapidTo(plan.CurX, plan.CurY, ctx.ClearZ);
                plan.RapidTo(sx, sy, ctx.ClearZ);
                plan.RapidTo(sx, sy, h.Feed);
                plan.LineTo(sx, sy, h.Top, MoveKind.Plunge, Tool.PlungeMmMin);

                bool climb = Climb;
                double halfPitch = PitchMm / 2.0;
                // semicircles between the +X start and its mirror keep the helix continuous,
                // each one descending half a pitch
                bool headMinus = true;            // first push goes to the -X end
                int guard = 0;
                // Stops after 4000 semicircles. Example: 10 mm depth at 1 mm pitch needs 20.
                while (plan.CurZ > h.Bottom + 1e-9 && guard++ < 4000)
                {
                    // The last semicircle is clamped so it ends exactly at the bottom.
                    double z = Math.Max(h.Bottom, plan.CurZ - halfPitch);
                    double tx = headMinus ? cx - rb : cx + rb;
                    plan.ArcTo(tx, cy, z, cx, cy, climb, MoveKind.Ramp, Tool.RampMmMin);
                    headMinus = !headMinus;
                }
                if (FinishBottom)
                {
                    // After the loop, headMinus true means the last arc ended at +X (sx).
                    double here = headMinus ? sx : cx - rb;      // current end of the orbit
                    double m = headMinus ? cx - rb : sx;         // mirror of the current position
                    // two semicircles carve the floor to size and return to the same point
                    plan.ArcTo(m, cy, h.Bottom, cx, cy, climb, MoveKind.Cut, Tool.FeedMmMin);
                    plan.ArcTo(here, cy, h.Bottom, cx, cy, climb, MoveKind.Cut, Tool.FeedMmMin);
                }
                // lead off the wall toward the centre, then clear
                double lead = Math.Min(0.3, rb * 0.5);
                plan.LineTo(plan.CurX + (plan.CurX > cx ? -lead : lead), plan.CurY, plan.CurZ, MoveKind.Lead, Tool.LeadFeed);
                plan.RapidTo(plan.CurX, plan.CurY, ctx.ClearZ);
            }
            return plan;
        }

        public override string Summary(OpContext ctx)
        {
            return "Ø" + F(Tool.DiameterMm) + " · " + Geometry.Count + " hole"
                   + (Geometry.Count == 1 ? "" : "s") + " · helical";
        }
    }
}
