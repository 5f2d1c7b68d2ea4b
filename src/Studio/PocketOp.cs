/*
 * Roughs each selected closed region with inward offset rings, then laps the walls to size.
 * BuildRings makes the rings from the outline inward and stops when an offset fails. Validate uses
 * it to reject regions the tool cannot enter, and also rejects regions that contain another loop
 * of the same body. BuildPlan moves the rings into world coordinates and enters each Ladder depth
 * by ramping around the innermost ring. It then cuts every ring from the innermost out, and runs
 * the finish laps at the floor after the last level.
 */
using System;
using System.Collections.Generic;
using TorveFen.GCode;
using static TorveFen.GCode.QuickParts;

namespace TorveFen.Studio
{
    /// <summary>Clear 2D pocket regions: concentric offset rings cut inside→out at each depth,
    /// entered by a helical spiral along the innermost ring at Ramp feed, over multi-depth
    /// ladders, then finish laps at the finish stepover.  Climb/conventional applies to every
    /// ring, ramp and finish pass.</summary>
    public sealed class PocketOp : StudioOp
    {
        /// <summary>
        /// Supplies stepdown, climb, radial and axial stock, and the finish lap count and stepover.
        /// </summary>
        public readonly OpPasses Passes = new OpPasses();
        /// <summary>
        /// Only the ramp angle is read from it, which sets how steep the entry spiral is.
        /// </summary>
        public readonly OpLinking Linking = new OpLinking();

        /// <summary>Ring-to-ring spacing as a fraction of the tool diameter.</summary>
        public double StepoverFrac = 0.45;

        public PocketOp() { Name = "2D Pocket"; Heights.BottomRef = OpHeights.RefModelTop; Heights.BottomOff = -5.0; }

        public override string KindName { get { return "POCKET"; } }
        public override string Summary(OpContext ctx)
        {
            return "Ø" + F(Tool.DiameterMm) + " · " + Geometry.Count
                   + " region" + (Geometry.Count == 1 ? "" : "s");
        }

        public override string Validate(OpContext ctx)
        {
            string e = RequireGeometry(ctx, "pocket regions"); if (e != null) return e;
            e = CheckTool(Tool, false); if (e != null) return e;
            if (StepoverFrac < 0.05 || StepoverFrac > 0.95) return "stepover must be 5–95% of the tool";
            foreach (GeomRef g in Geometry)
            {
                StudioBody b = ctx.BodyById(g.BodyId);
                Loop region = b.Outline.Loops[g.LoopIndex];
                // An island is any other non-empty loop whose first point lies inside the region;
                // only that one point is tested.
                for (int k = 0; k < b.Outline.Loops.Count; k++)
                    if (k != g.LoopIndex && b.Outline.Loops[k].Points.Count > 0
                        && PointInRing(region.Points, b.Outline.Loops[k].Points[0]))
                        return b.Name + ": loop " + (k + 1) + " is an ISLAND inside the pocket region — "
                             + "pockets around islands are not supported yet (contour the island instead)";
                double pb = g.Ring == "top" ? b.ThicknessMm : 0.0;
                OpHeights.Resolved h; e = Heights.Resolve(ctx.StockTopZ, b.ThicknessMm, pb, out h);
                if (e != null) return e;
                string oe;
                // A region too narrow for the tool plus allowances fails here rather than in
                // planning.
                if (BuildRings(region, out oe) == null) return b.Name + ": " + oe;
            }
            return null;
        }

        /// <summary>
        /// Even-odd ray cast: counts the edges crossed by a ray from p toward +X, where an odd
        /// count means inside. An empty ring gives false.
        /// </summary>
        internal static bool PointInRing(IList<Pt> ring, Pt p)
        {
            bool inside = false;
            int n = ring.Count;
            // j trails i and starts at the last point, so the closing edge from last to first is
            // included.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                // The edge must straddle p.Y, which also keeps ring[j].Y − ring[i].Y non-zero in
                // the division.
                if ((ring[i].Y > p.Y) != (ring[j].Y > p.Y) &&
                    p.X < (ring[j].X - ring[i].X) * (p.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>Concentric rings from the outline inward, the first at tool radius plus the
        /// radial stock and finish allowance, each next one a stepover further in.</summary>
        private System.Collections.Generic.List<Loop> BuildRings(Loop region, out string error)
        {
            error = null;
            // Roughing leaves room for the radial stock and every finish lap. Example: 6 mm tool,
            // 0.2 stock and 2 laps of 0.5 put the first ring 4.2 mm in, then 6.9 and 9.6 at a 0.45
            // stepover.
            double inset = Passes.RadialStockMm + Passes.FinishPasses * Passes.FinishStepoverMm;
            double step = Math.Max(0.2, StepoverFrac * Tool.DiameterMm);
            double d = Tool.DiameterMm / 2.0 + inset;
            var rings = new System.Collections.Generic.List<Loop>();
            // At most 500 rings are made, with a stepover of at least 0.2 mm.
            for (int guard = 0; guard < 500; guard++)
            {
                string e;
                Loop r = QuickParts.OffsetLoop(region, -d, 5.0, out e);
                // A failed offset ends the list. If it is the first ring, the offset's reason is
                // reported and null returned.
                if (r == null)
                {
                    if (rings.Count == 0) error = "tool Ø" + F(Tool.DiameterMm) + " does not fit this pocket (" + e + ")";
                    return rings.Count > 0 ? rings : null;
                }
                rings.Add(r);
                d += step;
            }
            return rings;
        }

        public override MotionPlan BuildPlan(OpContext ctx, out string error)
        {
            error = null;
            var plan = new MotionPlan(0, 0, ctx.ClearZ);
            foreach (GeomRef g in Geometry)
            {
                StudioBody b = ctx.BodyById(g.BodyId);
                Loop region = b.Outline.Loops[g.LoopIndex];
                double pb = g.Ring == "top" ? b.ThicknessMm : 0.0;
                OpHeights.Resolved h; error = Heights.Resolve(ctx.StockTopZ, b.ThicknessMm, pb, out h);
                if (error != null) return null;
                // Every level, spiral and finish lap stops this axial stock above BOTTOM.
                double floor = h.Bottom + Passes.AxialStockMm;

                string oe;
                var rings = BuildRings(region, out oe);
                if (rings == null) { error = b.Name + ": " + oe; return null; }
                bool climb = Passes.Climb;
                // orient to world, with the body offset applied
                var worldRings = new System.Collections.Generic.List<System.Collections.Generic.List<Pt>>();
                foreach (Loop lp in rings)
                {
                    // Orientation follows the climb setting so all rings and laps run the same
                    // way; the points are then shifted by the body offset.
                    var ring = LapGeom.OrientRing(lp.Points, climb);
                    for (int i = 0; i < ring.Count; i++) ring[i] = new Pt(ring[i].X + b.X, ring[i].Y + b.Y);
                    worldRings.Add(ring);
                }
                // The last ring is the innermost one and carries the entry spiral.
                var finalRing = worldRings[worldRings.Count - 1];
                // Sums only the segments between consecutive points, the same distances SpiralLap
                // walks.
                double perimeter = Perim(finalRing);
                var levels = Ladder(h.Top, floor);

                double startZ = h.Top;
                foreach (double z in levels)
                {
                    plan.RapidTo(plan.CurX, plan.CurY, h.Retract);
                    // kickpoint: spiral to the next depth along the innermost ring (Ramp feed)
                    plan.RapidTo(finalRing[0].X, finalRing[0].Y, h.Retract);
                    plan.RapidTo(finalRing[0].X, finalRing[0].Y, h.Feed);
                    // The plunge reaches only the previous level, or z if that is higher; the
                    // spiral does the rest.
                    plan.LineTo(finalRing[0].X, finalRing[0].Y, Math.Max(startZ, z), MoveKind.Plunge, Tool.PlungeMmMin);
                    // spiral down to the level, limited by the ramp angle per lap
                    double rampAngleRad = Math.Max(0.5, Math.Min(45, Linking.RampAngleDeg)) * Math.PI / 180.0;
                    double ramp = Math.Max(0.2, perimeter * Math.Tan(rampAngleRad));
                    int safety = 0;
                    // At most 200 laps are made per level, and the last one is clamped to z.
                    while (plan.CurZ > z + 1e-9 && safety++ < 200)
                    {
                        double to = Math.Max(z, plan.CurZ - ramp);
                        SpiralLap(plan, finalRing, plan.CurZ, to, perimeter, Tool.RampMmMin);
                    }
                    // inside→out: innermost ring first, then each wider ring
                    for (int r = worldRings.Count - 1; r >= 0; r--)
                    {
                        var ring = worldRings[r];
                        for (int i = 1; i < ring.Count; i++)
                            plan.LineTo(ring[i].X, ring[i].Y, z, MoveKind.Cut, Tool.FeedMmMin);
                        // Links straight to the next wider ring's start at cut feed without
                        // lifting.
                        if (r > 0) plan.LineTo(worldRings[r - 1][0].X, worldRings[r - 1][0].Y, z, MoveKind.Cut, Tool.FeedMmMin);
                    }
                    startZ = z;
                }

                // finish laps bring the walls down to the radial stock
                if (Passes.FinishPasses > 0)
                {
                    // The innermost lap comes first, each one a finish stepover further out.
                    // Example: 2 laps of 0.5, 0.2 stock and a 6 mm tool give 3.7 then 3.2 mm from
                    // the wall.
                    for (int k = Passes.FinishPasses - 1; k >= 0; k--)
                    {
                        double d = Tool.DiameterMm / 2.0 + Passes.RadialStockMm + k * Passes.FinishStepoverMm;
                        string oe2;
                        Loop lp = QuickParts.OffsetLoop(region, -d, 5.0, out oe2);
                        // A failed offset skips the remaining laps; the plan still succeeds.
                        if (lp == null) break;
                        var ring = LapGeom.OrientRing(lp.Points, climb);
                        for (int i = 0; i < ring.Count; i++) ring[i] = new Pt(ring[i].X + b.X, ring[i].Y + b.Y);
                        // Each lap runs once, at the floor, and is entered by a straight cut from
                        // the current position.
                        plan.LineTo(ring[0].X, ring[0].Y, floor, MoveKind.Cut, Tool.FinishFeed);
                        for (int i = 1; i < ring.Count; i++)
                            plan.LineTo(ring[i].X, ring[i].Y, floor, MoveKind.Cut, Tool.FinishFeed);
                    }
                }
                plan.RapidTo(plan.CurX, plan.CurY, ctx.ClearZ);
            }
            return plan;
        }

        /// <summary>Depths from `zTop` down to `zBottom` in fixed `stepdown` increments.</summary>
        private System.Collections.Generic.List<double> Ladder(double zTop, double zBottom)
        {
            var levels = new System.Collections.Generic.List<double>();
            double z = zTop;
            // Without multiple depths the step spans everything, which gives zBottom alone.
            double step = Passes.MultipleDepths ? Math.Max(0.05, Passes.StepdownMm) : (zTop - zBottom);
            while (z - step > zBottom + 1e-9) { z -= step; levels.Add(z); }
            levels.Add(zBottom);
            return levels;
        }

        private static double Perim(System.Collections.Generic.List<Pt> ring)
        {
            double p = 0;
            for (int i = 1; i < ring.Count; i++) p += QuickParts.Dist(ring[i - 1], ring[i]);
            return p;
        }

        /// <summary>Helical spiral descent: one lap of XY while Z falls `zFrom`→`zTo` over a
        /// helix of `perim`.</summary>
        private static void SpiralLap(MotionPlan plan, System.Collections.Generic.List<Pt> ring,
                                      double zFrom, double zTo, double perim, double feed)
        {
            // Z falls in proportion to distance travelled, reaching zTo after one perimeter. The
            // 0.01 floor on perim avoids a zero divisor, and the lap starts from the current
            // position.
            double travel = 0;
            for (int i = 1; i < ring.Count; i++)
            {
                travel += QuickParts.Dist(ring[i - 1], ring[i]);
                double z = zFrom + (zTo - zFrom) * Math.Min(1.0, travel / Math.Max(0.01, perim));
                plan.LineTo(ring[i].X, ring[i].Y, z, MoveKind.Ramp, feed);
            }
        }
    }
}
