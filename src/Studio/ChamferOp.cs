/*
 * Plans a V-bit chamfer around selected outline loops. Validate rejects settings and geometry that
 * cannot be cut, and BuildPlan turns each geometry reference into one ring of moves at a single
 * tip depth. Both methods derive the same two numbers from the tip angle: depth = WidthMm /
 * tan(half-angle) and horizontal offset = TipOffsetMm × tan(half-angle). Changing one formula
 * without the other lets Validate pass rings that BuildPlan then fails or cuts differently. SideOf
 * picks the offset sign for each reference, or leaves the loop unoffset.
 */
using System;
using System.Collections.Generic;
using TorveFen.GCode;

namespace TorveFen.Studio
{
    /// <summary>
    /// A V-bit chamfer around an outline: the op traces a ring offset by the tip offset
    /// (scaled by tan(half-angle)) and cuts at a depth that gives the requested band width.
    ///
    /// Side: the outer loop is side 0, other loops side 1, and 2 cuts on the line itself;
    /// a geometry reference may override it.
    /// </summary>
    public sealed class ChamferOp : StudioOp
    {
        public double WidthMm = 1.0;    // band width measured along the face
        public double TipOffsetMm = 1.0;  // tip clearance past the line; 0 = tip on the line

        public readonly OpLinking Linking = new OpLinking();
        public bool Climb = true;

        /// <summary>
        /// The defaults give a 90° Ø6 bit whose top height comes from the selected reference, with
        /// a 1 mm lead-in arc switched on.
        /// </summary>
        public ChamferOp()
        {
            Name = "2D Chamfer";
            Tool.TipAngleDeg = 90;
            Tool.DiameterMm  = 6;
            Heights.TopRef   = OpHeights.RefSelected;
            Linking.LeadIn   = true;
            Linking.LeadInRadiusMm = 1;
        }

        public override string KindName { get { return "CHAMFER"; } }

        /// <summary>
        /// An override of 0 or more wins. Otherwise the outer loop is side 0 and every other loop
        /// is side 1, so side 2 only comes from an override.
        /// </summary>
        private int SideOf(StudioBody b, GeomRef r)
        {
            if (r.SideOverride >= 0) return r.SideOverride;
            int outer = QuickParts.OuterLoopIndex(b.Outline);
            return r.LoopIndex == outer ? 0 : 1;
        }

        /// <summary>
        /// Returns the first problem found as a message, or null when every reference can be cut.
        /// </summary>
        public override string Validate(OpContext ctx)
        {
            string geomErr = RequireGeometry(ctx, "edges");
            if (geomErr != null) return geomErr;

            double ang = Tool.TipAngleDeg;
            if (ang < 10 || ang > 170) return "V-bit included angle must be 10–170°";
            if (WidthMm <= .01) return "chamfer width must be positive";
            if (TipOffsetMm < 0) return "tip offset cannot be negative";

            // Example: a 90° bit gives tan 45° = 1, so a 1 mm width means a 1 mm depth. With a 1
            // mm tip offset the cone is 2 mm from the axis at the surface, which needs Ø4 and fits
            // within a Ø6 bit.
            double halfTan = Math.Tan(ang / 2 * Math.PI / 180);
            double depth = WidthMm / halfTan;
            double offset = (depth + TipOffsetMm) * halfTan;
            if (offset > Tool.DiameterMm / 2 + .01)
                return "the Ø" + F(Tool.DiameterMm) + " V-bit is too small: this chamfer needs Ø" + F(2 * offset) + " at the surface (reduce width or tip offset)";

            foreach (GeomRef r in Geometry)
            {
                StudioBody b = ctx.BodyById(r.BodyId);
                // tip depth measured down from the chamfered face
                double tipZ = (r.Ring == "bot" ? 0 : b.ThicknessMm) - depth - TipOffsetMm;
                // With that example on a 10 mm body at the top ring, the tip sits at 10 − 1 − 1 =
                // 8. A bottom-ring reference starts from 0, so any positive depth lands below it.
                if (tipZ < -1e-9) return b.Name + ": the chamfer tip would reach " + F(tipZ)
                    + " — below the bed (chamfer the TOP edge, or shrink width/offset)";

                double off = TipOffsetMm * halfTan;
                // A zero tip offset or an inline side cuts the loop as drawn, so there is no
                // offset to test.
                if (off <= 1e-9) continue;
                int side = SideOf(b, r);
                if (side == 2) continue;  // INLINE
                string ferr;
                // The offset result is only checked for null here and then discarded; BuildPlan
                // repeats the same call.
                if (QuickParts.OffsetLoop(b.Outline.Loops[r.LoopIndex],
                        side == 0 ? off : -off, 5, out ferr) == null)
                    return b.Name + " loop " + (r.LoopIndex + 1) + ": " + ferr;
            }
            return null;
        }

        public override MotionPlan BuildPlan(OpContext ctx, out string error)
        {
            error = null;
            MotionPlan p = new MotionPlan(0, 0, ctx.ClearZ);

            // Angle, width and bit size are not rechecked here, so those limits hold only when
            // Validate has passed.
            double half = Math.Tan(Tool.TipAngleDeg / 2 * Math.PI / 180);
            double depth = WidthMm / half;

            foreach (GeomRef r in Geometry)
            {
                StudioBody b = ctx.BodyById(r.BodyId);
                int side = SideOf(b, r);
                double tipZ = (r.Ring == "bot" ? 0 : b.ThicknessMm) - depth - TipOffsetMm;
                double off = TipOffsetMm * half;

                QuickParts.Loop offsetLoop;
                // Below the 1e-9 threshold, or on side 2, the loop is used as drawn, matching the
                // skips in Validate.
                if (off < 1e-9 || side == 2)
                {
                    offsetLoop = b.Outline.Loops[r.LoopIndex];
                }
                else
                {
                    string offErr;
                    offsetLoop = QuickParts.OffsetLoop(b.Outline.Loops[r.LoopIndex],
                        side == 0 ? off : -off, 5, out offErr);
                    if (offsetLoop == null) { error = b.Name + ": " + offErr; return null; }
                }

                // The direction flag flips with both Climb and the side, so side 1 rings and the
                // other rings run opposite ways in the same mode.
                List<QuickParts.Pt> path = LapGeom.OrientRing(offsetLoop.Points,
                    Climb ? (side == 1) : (side != 1));
                path = LapGeom.StartAtLongestEdge(path);
                // Points move from body to bed coordinates only after orienting and choosing the
                // start, so the leads are built on placed points.
                for (int i = 0; i < path.Count; i++)
                    path[i] = new QuickParts.Pt(path[i].X + b.X, path[i].Y + b.Y);

                // optional lead-in and lead-out arcs around the ring
                double clearZ = Math.Max(ctx.StockTopZ, b.ThicknessMm) + 5;
                LapGeom.Lead leadIn  = Linking.LeadIn  ? LapGeom.BuildLeadIn(path, side, Linking.LeadInRadiusMm, Linking.LeadInSweepDeg, Linking.LeadInExtMm) : null;
                LapGeom.Lead leadOut = Linking.OutOn   ? LapGeom.BuildLeadOut(path, side, Linking.OutRadius, Linking.OutSweep, Linking.OutExt) : null;
                // With lead-in off, the plunge lands directly on the ring's first point.
                QuickParts.Pt start = (leadIn != null) ? leadIn.LinStart : path[0];

                // Retract in place, travel at ClearZ, then drop to the local clearance before
                // plunging to the tip depth. The clearance is 5 above the higher of stock top and
                // body thickness, e.g. 17 for stock at 12 and a 10 mm body.
                p.RapidTo(p.CurX, p.CurY, ctx.ClearZ);
                p.RapidTo(start.X, start.Y, ctx.ClearZ);
                p.RapidTo(start.X, start.Y, clearZ);
                p.LineTo(start.X, start.Y, tipZ, MoveKind.Plunge, Tool.PlungeMmMin);
                if (leadIn != null)
                {
                    // An optional straight extension comes first, then the arc ends on path[0] so
                    // the ring starts exactly there.
                    if (leadIn.ExtMm > 0) p.LineTo(leadIn.ArcStart.X, leadIn.ArcStart.Y, tipZ, MoveKind.Lead, Tool.LeadFeed);
                    p.ArcTo(path[0].X, path[0].Y, tipZ, leadIn.CX.X, leadIn.CX.Y, leadIn.Ccw, MoveKind.Lead, Tool.LeadFeed);
                }

                // Cutting starts at index 1 because the tool already stands on path[0].
                for (int i = 1; i < path.Count; i++)
                    p.LineTo(path[i].X, path[i].Y, tipZ, MoveKind.Cut, Tool.FeedMmMin);

                // The lead-out arcs from the last cut point, then optionally runs straight on at
                // lead feed.
                if (leadOut != null)
                {
                    p.ArcTo(leadOut.ArcStart.X, leadOut.ArcStart.Y, tipZ, leadOut.CX.X, leadOut.CX.Y, leadOut.Ccw, MoveKind.Lead, Tool.LeadFeed);
                    if (leadOut.ExtMm > 0) p.LineTo(leadOut.LinStart.X, leadOut.LinStart.Y, tipZ, MoveKind.Lead, Tool.LeadFeed);
                }
                p.RapidTo(p.CurX, p.CurY, ctx.ClearZ);
            }
            return p;
        }

        public override string Summary(OpContext ctx)
        {
            // Invariant culture fixes the decimal point, e.g. width 1.5 with a 90° bit reads "1.5
            // mm × 90° V".
            return WidthMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                + " mm × " + Tool.TipAngleDeg.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "° V";
        }
    }
}
