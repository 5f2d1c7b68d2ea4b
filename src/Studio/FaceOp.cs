using System;
using System.Collections.Generic;

namespace TorveFen.Studio
{
    /// <summary>Face: parallel-pass milling that levels the top of the stock over the
    /// bounding extent of the selected bodies (or of everything when nothing is selected).
    /// Passes run edge-to-edge at cut feed, either zigzag or one-way.</summary>
    public sealed class FaceOp : StudioOp
    {
        /// <summary>false: passes run along X (stepping along Y); true: along Y.</summary>
        public bool AlongY;
        public readonly OpPasses Passes = new OpPasses();

        /// <summary>Pass spacing as a fraction of the tool diameter.</summary>
        public double StepoverFrac = 0.8;

        /// <summary>Zigzag (both ways) vs climb-only retract-and-plunge return.</summary>
        public bool BothWays = true;

        public FaceOp() { Name = "Face"; Heights.BottomRef = OpHeights.RefModelTop; Heights.BottomOff = 0.0; }

        public override string KindName { get { return "FACE"; } }
        public override string Summary(OpContext ctx)
        {
            return "Ø" + F(Tool.DiameterMm) + " · along " + (AlongY ? "Y" : "X");
        }

        /// <summary>Bounding box of the in-scope bodies (no selection ⇒ all bodies) and the
        /// height of the tallest of them.</summary>
        private string FaceBounds(OpContext ctx, out double x0, out double y0,
                                  out double x1, out double y1, out double topZ)
        {
            // Sentinels are overwritten by the first body. topZ starts at 0, so it never comes out
            // negative.
            x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue; topZ = 0;
            System.Collections.Generic.List<StudioBody> inScope = new System.Collections.Generic.List<StudioBody>();
            if (Geometry.Count > 0)
            {
                foreach (GeomRef g in Geometry)
                {
                    StudioBody b = ctx.BodyById(g.BodyId);
                    // Selections whose body no longer exists are skipped rather than reported.
                    if (b != null) inScope.Add(b);
                }
            }
            else inScope.AddRange(ctx.Bodies);   // nothing selected ⇒ face the whole setup
            if (inScope.Count == 0) return "nothing to face — the setup has no bodies";
            foreach (StudioBody b in inScope)
            {
                x0 = Math.Min(x0, b.X); y0 = Math.Min(y0, b.Y);
                x1 = Math.Max(x1, b.X + b.Outline.Width);
                y1 = Math.Max(y1, b.Y + b.Outline.Height);
                topZ = Math.Max(topZ, b.ThicknessMm);
            }
            return null;
        }

        public override string Validate(OpContext ctx)
        {
            string e = CheckTool(Tool, false); if (e != null) return e;
            double x0, y0, x1, y1, topZ;
            e = FaceBounds(ctx, out x0, out y0, out x1, out y1, out topZ); if (e != null) return e;
            if (StepoverFrac < 0.1 || StepoverFrac > 0.95) return "stepover must be 10–95% of the tool";
            // The tallest body's thickness serves as both the TOP and the BOTTOM reference.
            OpHeights.Resolved h; e = Heights.Resolve(ctx.StockTopZ, topZ, topZ, out h);
            if (e != null) return e;
            // TOP == BOTTOM would give an empty toolpath
            if (h.Top - h.Bottom < 0.005)
                return "nothing to face: TOP equals BOTTOM — raise stock thickness above the "
                     + "model top, or offset BOTTOM down";
            return null;
        }

        public override MotionPlan BuildPlan(OpContext ctx, out string error)
        {
            double x0, y0, x1, y1, topZ;
            error = FaceBounds(ctx, out x0, out y0, out x1, out y1, out topZ);
            if (error != null) return null;
            OpHeights.Resolved h; error = Heights.Resolve(ctx.StockTopZ, topZ, topZ, out h);
            if (error != null) return null;

            var plan = new MotionPlan(0, 0, ctx.ClearZ);
            double toolR = Tool.DiameterMm / 2.0;
            double over = toolR + 1.0;                 // overrun past each end so the cutter is full on the line
            double step = StepoverFrac * Tool.DiameterMm;
            // pass-line positions across the bounding extent, widened by the tool radius
            double s0 = (AlongY ? x0 : y0) - toolR + step / 2.0;
            double s1 = (AlongY ? x1 : y1) + toolR;
            var lines = new System.Collections.Generic.List<double>();
            // Example: y1 20 gives s1 25 and lines −1, 7, 15, 23.
            for (double s = s0; s < s1 - 1e-9; s += step) lines.Add(s);
            if (lines.Count == 0) lines.Add((s0 + s1) / 2.0);
            // The last line is pulled to half a step inside s1 (23 → 21 above), unless that would
            // fall before s0.
            lines[lines.Count - 1] = s1 - step / 2.0 < s0 ? lines[lines.Count - 1] : s1 - step / 2.0;

            // depth levels: each pass machines at one depth from TOP down to BOTTOM
            var depths = new System.Collections.Generic.List<double>();
            double z = h.Top;
            double between = Passes.MultipleDepths ? Math.Max(0.05, Passes.StepdownMm) : (h.Top - h.Bottom);
            // Same depth ladder as the pocket. With MultipleDepths off, only BOTTOM is cut.
            while (z - between > h.Bottom + 1e-9) { z -= between; depths.Add(z); }
            depths.Add(h.Bottom);

            foreach (double depthZ in depths)
            {
                // Reset per depth, so every depth starts from the low end.
                bool forward = true;                    // current travel direction along the pass
                for (int i = 0; i < lines.Count; i++)
                {
                    double along0 = AlongY ? (y0 - over) : (x0 - over);
                    double along1 = AlongY ? (y1 + over) : (x1 + over);
                    double start = forward ? along0 : along1;
                    double end = forward ? along1 : along0;
                    double px = AlongY ? lines[i] : start;
                    double py = AlongY ? start : lines[i];
                    double ex = AlongY ? lines[i] : end;
                    double ey = AlongY ? end : lines[i];
                    // Only the first line of each depth lifts to Retract. Later lines stay at Feed
                    // height or at depth.
                    if (i == 0)
                    {
                        // retract + traverse + plunge into the stock on the first pass
                        plan.RapidTo(plan.CurX, plan.CurY, h.Retract);
                        plan.RapidTo(px, py, h.Retract);
                        plan.RapidTo(px, py, h.Feed);
                        plan.LineTo(px, py, depthZ, MoveKind.Plunge, Tool.PlungeMmMin);
                    }
                    else
                    {
                        if (!BothWays)
                        {
                            // climb-only: retract and plunge back over the cleared stock
                            plan.RapidTo(plan.CurX, plan.CurY, h.Feed);
                            // The one-way return rapids at Feed height, then plunges at plunge
                            // feed.
                            plan.RapidTo(px, py, h.Feed);
                            plan.LineTo(px, py, depthZ, MoveKind.Plunge, Tool.PlungeMmMin);
                        }
                        else
                        {
                            // Zigzag steps over at depth, at cut feed.
                            plan.LineTo(px, py, depthZ, MoveKind.Cut, Tool.FeedMmMin);
                        }
                    }
                    plan.LineTo(ex, ey, depthZ, MoveKind.Cut, Tool.FeedMmMin);
                    if (BothWays) forward = !forward;
                }
            }
            plan.RapidTo(plan.CurX, plan.CurY, ctx.ClearZ);
            return plan;
        }
    }
}
