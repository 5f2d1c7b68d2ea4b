using System;
using System.Collections.Generic;
using TorveFen.GCode;

namespace TorveFen.Studio
{
    /// <summary>
    /// 2D Contour / pocket / slot: a swept loop cut at a ladder of depths. One op
    /// carries the loop's full pass schedule (roughing → finishing offsets down to
    /// the bottom); tabs, lead-in/-out and the descent are layered on top.
    /// </summary>
    public sealed class ContourOp : StudioOp
    {
        private const int Outside = 0;
        private const int Inside = 1;
        private const int OnLine = 2;

        // The tool side is chosen per contour (GeomRef.SideOverride).
        public readonly OpPasses Passes = new OpPasses();
        public readonly OpTabs Tabs = new OpTabs();
        public readonly OpLinking Linking = new OpLinking();
        /// <summary>Start each cut at the longest ring edge, not where the contour was drawn.</summary>
        public bool SmartStart = true;

        public ContourOp() { Name = "2D Contour"; }

        public override string KindName { get { return "CONTOUR"; } }

        public override string Summary(OpContext ctx)
        {
            // The invariant culture keeps a decimal point in the summary whatever the system
            // locale.
            return "Ø" + Tool.DiameterMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                 + " · " + Geometry.Count + " contour" + (Geometry.Count == 1 ? "" : "s")
                 + (Tabs.Enabled ? " · tabs" : "")
                 + (Passes.FinishPasses > 0 ? " · finish×" + Passes.FinishPasses : "");
        }

        /// <summary>
        /// The cut side for one contour: its own override when set, otherwise the
        /// body's outer loop cuts outside and every inner loop inside.
        /// </summary>
        private int SideOf(StudioBody b, GeomRef g)
        {
            // A negative SideOverride means none is set. Any other value is used as given.
            if (g.SideOverride >= 0) return g.SideOverride;
            int outer = TorveFen.GCode.QuickParts.OuterLoopIndex(b.Outline);
            return g.LoopIndex == outer ? Outside : Inside;
        }

        public override string Validate(OpContext ctx)
        {
            string e = RequireGeometry(ctx, "contours");
            if (e != null) return e;
            bool allOnline = true;
            foreach (GeomRef g in Geometry)
                if (SideOf(ctx.BodyById(g.BodyId), g) != OnLine) allOnline = false;
            e = CheckTool(Tool, allOnline);
            if (e != null) return e;
            if (Passes.StepdownMm <= 0.01 && Passes.MultipleDepths)
                return "stepdown must be positive";
            if (Passes.FinishPasses > 0 && Passes.FinishStepoverMm <= 0.01)
                return "finishing passes need a positive stepover";
            if (Passes.RoughPasses > 0 && Passes.RoughStepoverMm <= 0.01)
                return "roughing passes need a positive stepover";

            foreach (GeomRef g in Geometry)
            {
                StudioBody b = ctx.BodyById(g.BodyId);
                int side = SideOf(b, g);
                if (side == OnLine && (Passes.FinishPasses > 0 || Passes.RoughPasses > 0))
                    return "ON-LINE contours cannot take roughing/finishing passes (there is no offset side)";
                OpHeights.Resolved hr;
                e = ResolveFor(ctx, g, out hr);
                if (e != null) return e;
                if (Tabs.Enabled)
                {
                    double axialDepth = hr.Top - hr.Bottom;
                    // Each tab must leave at least 0.01 mm of cut below its top, or it would span
                    // the full depth.
                    if (Tabs.HeightMm >= axialDepth - 0.01)
                        return "tab height " + F(Tabs.HeightMm) + " is not below the cut depth " + F(axialDepth);
                    if (Tabs.WidthMm < 1.0) return "tab width must be at least 1 mm";
                }
                // the widest offset lap must exist as one clean ring for this tool
                double maxOff = MaxOffset();
                // An on-line contour, or one with no offset at all, needs no offset check here.
                if (side != OnLine && maxOff > 1e-9)
                {
                    string offErr;
                    if (QuickParts.OffsetLoop(b.Outline.Loops[g.LoopIndex],
                            side == Outside ? maxOff : -maxOff, 5.0, out offErr) == null)
                        return b.Name + " loop " + (g.LoopIndex + 1) + " is not cuttable "
                            + QuickParts.SideName(side) + " with tool Ø" + F(Tool.DiameterMm)
                            + (maxOff > Tool.DiameterMm / 2 + 1e-9 ? " plus its rough/finish/stock allowance" : "")
                            + ": " + offErr;
                }
            }
            return null;
        }

        /// <summary>Heights for a contour, honouring a top-face contour's own reference.</summary>
        private string ResolveFor(OpContext ctx, GeomRef g, out OpHeights.Resolved hr)
        {
            StudioBody b = ctx.BodyById(g.BodyId);
            // A "top" contour measures its heights from the body's top face, and every other
            // contour from its base.
            double assetTop = g.Ring == "top" ? b.ThicknessMm : 0.0;
            return Heights.Resolve(ctx.StockTopZ, b.ThicknessMm, assetTop, out hr);
        }

        /// <summary>The widest cut this op makes, tool + every stock allowance.</summary>
        private double MaxOffset()
        {
            // This must equal the widest offset BuildLapSchedule produces (6.2 in its worked
            // example), so Validate rejects a loop before any lap of the schedule could fail.
            return Tool.DiameterMm / 2.0 + Passes.RadialStockMm
                 + Passes.FinishPasses * Passes.FinishStepoverMm
                 + Passes.RoughPasses * Passes.RoughStepoverMm;
        }

        /// <summary>
        /// The full motion tree. For every contour: the depth ladder, then at each
        /// depth the lead → laps → lead-out → (retract | link). All in machine
        /// coordinates (body-local + body offset).
        /// </summary>
        public override MotionPlan BuildPlan(OpContext ctx, out string error)
        {
            error = null;
            var plan = new MotionPlan(0, 0, ctx.ClearZ);
            foreach (GeomRef g in Geometry)
            {
                StudioBody b = ctx.BodyById(g.BodyId);
                int side = SideOf(b, g);
                OpHeights.Resolved hr;
                error = ResolveFor(ctx, g, out hr);
                if (error != null) return null;

                // the cut stops the axial stock short of the part bottom
                double zBottom = hr.Bottom + Passes.AxialStockMm;
                // After the axial stock is removed there must still be some depth left to cut.
                if (zBottom > hr.Top - 1e-9) { error = "axial stock to leave " + F(Passes.AxialStockMm) + " consumes the whole cut"; return null; }
                // every pass of the schedule: roughing offsets, the exact contour line,
                // stock-to-leave, then each finishing pass
                List<LapDef> laps = BuildLapSchedule(b, g, side, out error);
                if (laps == null) return null;

                List<double> zPasses = DepthLadder(hr.Top, zBottom);

                // tab windows on this contour, placed on the last lap of the schedule
                List<LapGeom.TabZone> zones = null;
                double tabTop = 0.0;                 // machine Z of the tab tops
                if (Tabs.Enabled)
                {
                    LapDef end = laps[laps.Count - 1];
                    // The ends of the ring are kept clear of tabs: by the lead-in's reach plus 4
                    // mm when a lead-in is used, otherwise by 6 mm.
                    double endInset = Linking.LeadIn ? Linking.LeadInRadiusMm + Linking.LeadInExtMm + 4.0 : 6.0;
                    string terr;
                    zones = LapGeom.PlaceTabs(end.Ring, end.Perim, Tabs.WidthMm, Tabs.Count,
                                              Tabs.DistanceMm, Tabs.ByDistance, Tabs.Smart, endInset, out terr);
                    if (zones == null) { error = terr; return null; }
                    tabTop = zBottom + Tabs.HeightMm;
                }

                double rampFrom = hr.Top;       // a lead-in ramp descends from here
                for (int li = 0; li < laps.Count; li++)
                {
                    // rampFrom is reset for every lap, so a lap's first depth pass descends from
                    // the stock top even though the previous lap ended deeper.
                    LapDef lap = laps[li];
                    bool isFinish = lap.FinishLap;
                    rampFrom = hr.Top;
                    for (int zi = 0; zi < zPasses.Count; zi++)
                    {
                        double zPass = zPasses[zi];
                        bool last = zi == zPasses.Count - 1;
                        // Unless RepeatFinishAllDepths is set, a finishing lap runs only at the
                        // last (deepest) entry of the ladder.
                        if (isFinish && !Passes.RepeatFinishAllDepths && !last) continue;
                        // only a pass below the tab tops meets the tabs
                        List<LapGeom.TabZone> curZones = Tabs.Enabled && zPass < zBottom + Tabs.HeightMm - 1e-9 ? zones : null;
                        EmitOneLap(plan, lap, zPass, rampFrom, hr, curZones, tabTop,
                                   zBottom, isFinish, li, zi, laps, zPasses);
                        rampFrom = zPass;
                    }
                }
                // Each contour finishes at clearance height before the next one starts.
                plan.RapidTo(plan.CurX, plan.CurY, ctx.ClearZ);
            }
            return plan;
        }

        // -------------------------------------------------- the pass schedule

        /// <summary>
        /// Machine Z of every cutting pass, top down: roughing passes every (at most)
        /// StepdownMm, the finish pass at the part bottom, and — when
        /// OpPasses.FinishStepdownMm is set — a pass that far above the bottom
        /// before the last one.
        /// </summary>
        private List<double> DepthLadder(double zTop, double zBottom)
        {
            var zs = new List<double>();
            double total = zTop - zBottom;
            // A single pass reaches the bottom when multiple depths are off or one stepdown
            // already covers the whole cut.
            if (!Passes.MultipleDepths || Passes.StepdownMm >= total - 1e-9)
            {
                // The light pass is added only if it lies strictly inside the cut, with 0.01 of
                // margin at either end.
                if (Passes.FinishStepdownMm > 0.01 && Passes.FinishStepdownMm < total - 0.01)
                    zs.Add(zBottom + Passes.FinishStepdownMm);      // light pass splits the full-depth pass
                zs.Add(zBottom);
                return zs;
            }
            // the reduced final pass: the roughing ladder stops FinishStepdownMm
            // above the bottom
            double finish = Passes.FinishStepdownMm > 0.01 ? Passes.FinishStepdownMm : 0.0;
            double fz = zBottom + finish;
            double z = zTop;
            // Worked example: top 0, bottom -10, stepdown 3, finish stepdown 0.5 give fz = -9.5.
            // The loop adds -3, -6 and -9, and the code below adds -9.5 and -10.
            while (z - Passes.StepdownMm > fz + 1e-9)
            {
                z -= Passes.StepdownMm;
                zs.Add(z);
            }
            if (fz < zTop - 1e-9)
            {
                // Adds fz only when the last rough pass stopped above it, so the ladder never
                // holds fz twice.
                if (zs.Count == 0 || zs[zs.Count - 1] > fz + 1e-9) zs.Add(fz);
            }
            if (finish > 0.0) zs.Add(zBottom);
            // Guarantees at least one pass, at the bottom.
            if (zs.Count == 0) zs.Add(zBottom);
            return zs;
        }

        /// <summary>
        /// The offset laps of every rough and finishing pass, in cut order: roughing
        /// offsets outermost → inward, the exact contour line (stock-to-leave), then
        /// the finishing offsets. Each is oriented for the cut side and offset for
        /// this tool, so a ring tighter than the cutter fails here.
        /// </summary>
        private List<LapDef> BuildLapSchedule(StudioBody b, GeomRef g, int side, out string error)
        {
            error = null;
            QuickParts.Loop loop = b.Outline.Loops[g.LoopIndex];
            var laps = new List<LapDef>();
            double R = Tool.DiameterMm / 2.0 + Passes.RadialStockMm;   // allowance off the line
            double finOff = Passes.FinishPasses * Passes.FinishStepoverMm;

            // offsets from the line outward (>0 meaning "wider"), roughing first
            var offsets = new List<KeyValuePair<double, bool>>();      // offset, finishLap
            // Worked example: Ø6 tool, 0.2 radial stock, 2 finish passes at 0.5 and 1 rough pass
            // at 2 give R = 3.2 and finOff = 1.0. The offsets come out as 6.2 (rough), 4.2 (line),
            // then 3.7 and 3.2 (finish), widest first.
            for (int i = Passes.RoughPasses; i >= 1; i--)
                offsets.Add(new KeyValuePair<double, bool>(R + finOff + i * Passes.RoughStepoverMm, false));
            offsets.Add(new KeyValuePair<double, bool>(R + finOff, false));   // exact line, stock-to-leave
            for (int i = Passes.FinishPasses - 1; i >= 0; i--)
                offsets.Add(new KeyValuePair<double, bool>(R + i * Passes.FinishStepoverMm, true));

            // Climb cuts an inside ring counter-clockwise, and conventional cuts an outside or
            // on-line ring counter-clockwise. Every other combination runs clockwise.
            bool wantCcw = Passes.Climb ? (side == Inside) : (side != Inside);

            foreach (var pr in offsets)
            {
                List<QuickParts.Pt> ring;
                // With an offset of zero, or an on-line side, the source loop is used as drawn and
                // only reoriented.
                if (side == OnLine || pr.Key < 1e-9)
                    ring = LapGeom.OrientRing(loop.Points, wantCcw);
                else
                {
                    string pErr;
                    QuickParts.Loop offLoop = QuickParts.OffsetLoop(loop,
                        side == Outside ? pr.Key : -pr.Key, 5.0, out pErr);
                    if (offLoop == null) { error = b.Name + " loop " + (g.LoopIndex + 1) + ": " + pErr; return null; }
                    ring = LapGeom.OrientRing(offLoop.Points, wantCcw);
                }
                // The start is rotated before the shift to the machine frame. Leads and tabs are
                // then measured from this chosen start.
                if (SmartStart) ring = LapGeom.StartAtLongestEdge(ring);
                // body-local -> machine frame, once, here
                for (int i = 0; i < ring.Count; i++)
                    ring[i] = new QuickParts.Pt(ring[i].X + b.X, ring[i].Y + b.Y);

                var lap = new LapDef { Ring = ring, Perim = RingPerim(ring), FinishLap = pr.Value,
                                       Feed = pr.Value ? Tool.FinishFeed : Tool.FeedMmMin };
                // Leads are built from the ring already in the machine frame, so their points need
                // no further shift.
                if (Linking.LeadIn)   // each pass reaches its own ring
                    lap.LeadIn = LapGeom.BuildLeadIn(ring, side, Linking.LeadInRadiusMm,
                                                     Linking.LeadInSweepDeg, Linking.LeadInExtMm);
                if (Linking.OutOn)    // every pass leaves its own ring
                    lap.LeadOut = LapGeom.BuildLeadOut(ring, side, Linking.OutRadius,
                                                       Linking.OutSweep, Linking.OutExt);
                laps.Add(lap);
            }
            return laps;
        }

        private static double RingPerim(List<QuickParts.Pt> ring)
        {
            double p = 0.0;
            for (int i = 1; i < ring.Count; i++) p += QuickParts.Dist(ring[i - 1], ring[i]);
            return p;
        }

        /// <summary>
        /// One lap at one Z pass: approach → enter → lead-in → [tabs →] lead-out →
        /// exit. The entry is 0 straight plunge, 1 ramp, 2 spiral descent over one
        /// ring's travel; finishing passes always plunge.
        /// </summary>
        private void EmitOneLap(MotionPlan plan, LapDef lap, double zPass, double zFrom,
                                OpHeights.Resolved hr, List<LapGeom.TabZone> zones, double tabTop,
                                double zBottom, bool finishing, int lapIdx, int zIdx,
                                List<LapDef> laps, List<double> zPasses)
        {
            List<QuickParts.Pt> ring = lap.Ring;
            QuickParts.Pt start = lap.LeadIn != null ? lap.LeadIn.LinStart : ring[0];
            // Linking.Entry: 0 plunge, 1 ramp, 2 spiral. A finishing lap always takes 0, whatever
            // the setting.
            int entry = finishing ? OpLinking.EntryPlunge : Linking.Entry;       // force a plunge on finishing passes
            bool first = plan.Moves.Count == 0;
            // midLeg means the tool already sits over this lap's start point, so no approach move
            // is needed.
            bool midLeg = plan.Moves.Count > 0 &&
                          Math.Abs(plan.CurX - start.X) < 1e-6 && Math.Abs(plan.CurY - start.Y) < 1e-6;
            bool stayDown = plan.Moves.Count > 0 && Linking.KeepToolDown
                            && plan.CurZ < hr.Retract - 1e-9;
            // a tool that is down only stays down for a short hop to the new lap
            if (stayDown)
            {
                double hop = Math.Sqrt((plan.CurX - start.X) * (plan.CurX - start.X) +
                                       (plan.CurY - start.Y) * (plan.CurY - start.Y));
                // Worked example: lead-in radius 3, extension 2 and lead-out extension 1 allow a
                // hop of 4*3+2+1 = 15. The radius counts as at least 1, so the limit never falls
                // below 4.
                double limit = 4.0 * Math.Max(1.0, Linking.LeadInRadiusMm) + Linking.LeadInExtMm + Linking.OutExt;
                if (hop > limit) stayDown = false;
            }

            if (!midLeg || !stayDown)
            {
                if (!stayDown)
                {
                    // On the very first lap the tool is traversed across at its current Z, then
                    // dropped to the retract height above the start. On later laps it lifts to
                    // retract first.
                    if (!first) plan.RapidTo(plan.CurX, plan.CurY, hr.Retract);
                    plan.RapidTo(start.X, start.Y, first ? plan.CurZ : hr.Retract);
                    if (first) plan.RapidTo(start.X, start.Y, hr.Retract);
                    plan.RapidTo(start.X, start.Y, hr.Feed);        // descend to the point above the start
                }
                else if (!midLeg)
                {
                    // still down: move over to the start at the current depth
                    plan.LineTo(start.X, start.Y, plan.CurZ, MoveKind.Lead, Tool.LeadFeed);
                }
            }
            // Staying down starts the entry from the current Z. Otherwise it starts from the
            // deeper of the previous pass and this pass, never below zPass.
            double zUp = stayDown ? plan.CurZ : Math.Max(zFrom, zPass);

            if (lap.LeadIn != null)
            {
                LapGeom.Lead lead = lap.LeadIn;
                if (entry == OpLinking.EntryRamp)      // ramp: descend across the lead tangent + the lead arc
                {
                    if (!stayDown) plan.LineTo(start.X, start.Y, zUp, MoveKind.Plunge, Tool.PlungeMmMin);
                    double arcLenTot = lead.ExtMm + lead.ArcLenMm;
                    double totDrop = plan.CurZ - zPass;
                    // The drop is split between the tangent and the arc in proportion to their
                    // lengths. Example: extension 4, arc 6 and a 5 mm drop give 2 mm on the
                    // tangent and 3 on the arc.
                    double leadDrop = arcLenTot > 0.01 ? totDrop * (lead.ExtMm / arcLenTot) : 0.0;
                    if (lead.ExtMm > 0.0)
                        plan.LineTo(lead.ArcStart.X, lead.ArcStart.Y, plan.CurZ - leadDrop, MoveKind.Ramp, Tool.RampMmMin);
                    // The arc ends at ring[0] exactly at zPass, so the full lap that follows runs
                    // at a constant depth.
                    plan.ArcTo(ring[0].X, ring[0].Y, zPass, lead.CX.X, lead.CX.Y, lead.Ccw, MoveKind.Ramp, Tool.RampMmMin);
                }
                else                  // plunge: straight in, then the lead as a cut
                {
                    plan.LineTo(start.X, start.Y, zPass, MoveKind.Plunge, Tool.PlungeMmMin);
                    if (lead.ExtMm > 0.0)
                        plan.LineTo(lead.ArcStart.X, lead.ArcStart.Y, zPass, MoveKind.Lead, Tool.LeadFeed);
                    plan.ArcTo(ring[0].X, ring[0].Y, zPass, lead.CX.X, lead.CX.Y, lead.Ccw, MoveKind.Lead, Tool.LeadFeed);
                }
                EmitRingLaps(plan, lap, zPass, zones, tabTop, zBottom, 0.0, lap.Feed);  // full lap on the ring
            }
            else if (entry == OpLinking.EntryRamp)
            {
                EmitRampedLap(plan, lap, zUp, zPass, zones, tabTop, zBottom, stayDown, hr);
                // After a ramped lap the tool always retracts, whatever KeepToolDown says.
                plan.RapidTo(plan.CurX, plan.CurY, hr.Retract);
                return; // ramp laps already close on their own start point
            }
            else if (entry == OpLinking.EntrySpiral)
            {
                if (!stayDown) plan.LineTo(ring[0].X, ring[0].Y, zUp, MoveKind.Plunge, Tool.PlungeMmMin);
                EmitSpiralDescent(plan, lap, plan.CurZ, zPass);
                EmitRingLaps(plan, lap, zPass, zones, tabTop, zBottom, 0.0, lap.Feed);
            }
            else
            {
                plan.LineTo(ring[0].X, ring[0].Y, zPass, MoveKind.Plunge, Tool.PlungeMmMin);
                EmitRingLaps(plan, lap, zPass, zones, tabTop, zBottom, 0.0, lap.Feed);
            }

            if (lap.LeadOut != null)
            {
                LapGeom.Lead o = lap.LeadOut;
                plan.ArcTo(o.ArcStart.X, o.ArcStart.Y, zPass, o.CX.X, o.CX.Y, o.Ccw, MoveKind.Lead, Tool.LeadFeed);
                if (o.ExtMm > 0.0)
                    plan.LineTo(o.LinStart.X, o.LinStart.Y, zPass, MoveKind.Lead, Tool.LeadFeed);
            }
            // the lap is done; stay down for the next pass / lap, or retract
            bool more = zIdx < zPasses.Count - 1 || lapIdx < laps.Count - 1;
            if (!Linking.KeepToolDown || !more)
                plan.RapidTo(plan.CurX, plan.CurY, hr.Retract);
        }

        /// <summary>
        /// Emit the cutting ring at a steady <paramref name="zPass"/>, splitting
        /// every span at each tab window's edges and lifting over the tabs.
        /// <paramref name="sOffset"/> is the arc-length position the first vertex is at.
        /// <paramref name="zBottom"/> is the cut bottom the tab lift is measured from.
        /// </summary>
        private void EmitRingLaps(MotionPlan plan, LapDef lap, double zPass,
                                  List<LapGeom.TabZone> zones, double tabTop, double zBottom,
                                  double sOffset, double feed)
        {
            List<QuickParts.Pt> ring = lap.Ring;
            if (zones == null)
            {
                for (int v = 1; v < ring.Count; v++)
                    plan.LineTo(ring[v].X, ring[v].Y, zPass, MoveKind.Cut, feed);
                return;
            }
            var breaks = LapGeom.TabBreaks(zones, lap.Perim, Tabs.Triangle);
            double s0 = sOffset;
            for (int v = 1; v < ring.Count; v++)
            {
                double len = QuickParts.Dist(ring[v - 1], ring[v]);
                if (len < 1e-9) continue;
                // the split offsets (span-relative), sorted, ending at the span's end
                var cuts = new List<double>();
                foreach (double brk in breaks)
                {
                    // rel is the break's distance ahead of the span start, measured around the
                    // closed ring. Breaks outside the open span are skipped, so a break that falls
                    // on a vertex adds no zero-length move.
                    double rel = brk - Wrap(s0, lap.Perim);
                    if (rel < 0.0) rel += lap.Perim;
                    if (rel > 1e-9 && rel < len - 1e-9) cuts.Add(rel);
                }
                cuts.Sort();
                // The span's own end is always the last piece.
                cuts.Add(len);
                double prevRel = 0.0;
                foreach (double relEnd in cuts)
                {
                    double t = relEnd / len;
                    double x = ring[v - 1].X + (ring[v].X - ring[v - 1].X) * t;
                    double y = ring[v - 1].Y + (ring[v].Y - ring[v - 1].Y) * t;
                    double mid = (prevRel + relEnd) / 2.0;
                    double liftM = Wrap(s0 + mid, lap.Perim);   // the middle of this piece
                    double liftE = Wrap(s0 + relEnd, lap.Perim); // the end of this piece
                    // triangle tabs: the lift at the piece's end; otherwise the lift over its middle
                    double liftNow = Tabs.Triangle ? LapGeom.TabLift(zones, liftE, lap.Perim, Tabs.HeightMm, true)
                                                   : LapGeom.TabLift(zones, liftM, lap.Perim, Tabs.HeightMm, false);
                    // The lift is measured from the cut bottom, not from zPass. On a pass already
                    // above the tab top, the Max keeps zPass.
                    double z = Math.Max(zPass, zBottom + liftNow);
                    // flat tabs: change height first, then move across
                    if (!Tabs.Triangle && Math.Abs(z - plan.CurZ) > 1e-9)
                        plan.LineTo(plan.CurX, plan.CurY, z, MoveKind.Cut, feed);
                    plan.LineTo(x, y, z, MoveKind.Cut, feed);
                    prevRel = relEnd;
                }
                s0 += len;
            }
            // Leaves the tool at zPass, so the lead-out and any stay-down link start from the pass
            // depth.
            if (plan.CurZ > zPass + 1e-9)   // a lap that ends over a tab comes back down to the pass depth
                plan.LineTo(plan.CurX, plan.CurY, zPass, MoveKind.Cut, feed);
        }

        /// <summary>
        /// A lap entered by ramping: descend along the ring over a length set by the
        /// ramp angle, cut the rest of the ring at depth, then cut the ramped stretch
        /// again at full depth.
        /// </summary>
        private void EmitRampedLap(MotionPlan plan, LapDef lap, double zStart, double zPass,
                                   List<LapGeom.TabZone> zones, double tabTop, double zBottom,
                                   bool stayDown, OpHeights.Resolved hr)
        {
            List<QuickParts.Pt> ring = lap.Ring;
            if (!stayDown) plan.LineTo(ring[0].X, ring[0].Y, zStart, MoveKind.Plunge, Tool.PlungeMmMin);

            double totDrop = plan.CurZ - zPass;
            // The ramp angle is clamped to 0.5–45°. Example: a 2 mm drop at 5° needs 2/tan 5° ≈
            // 22.9 mm of travel, never less than 2 mm and never more than 80% of the perimeter.
            double anR = Math.Max(0.5, Math.Min(45.0, Linking.RampAngleDeg)) * Math.PI / 180.0;
            double rampLen = Math.Min(lap.Perim * 0.8, Math.Max(2.0, totDrop / Math.Tan(anR)));

            // the ramp itself: Z falls with the travel, but never below a tab's top
            double travel = 0.0;
            int v = 1;
            double targetZ = plan.CurZ;
            double edgeX = ring[0].X, edgeY = ring[0].Y;
            for (; travel < rampLen && v < ring.Count; v++)
            {
                double seg = QuickParts.Dist(ring[v - 1], ring[v]);
                // The vertex loop stops partway along the segment where the ramp length runs out,
                // and edgeX/edgeY record that point for the next span.
                if (travel + seg >= rampLen && seg > 1e-9)
                {
                    double frac = (rampLen - travel) / seg;
                    edgeX = ring[v - 1].X + (ring[v].X - ring[v - 1].X) * frac;
                    edgeY = ring[v - 1].Y + (ring[v].Y - ring[v - 1].Y) * frac;
                    plan.LineTo(edgeX, edgeY, zPass, MoveKind.Ramp, Tool.RampMmMin);
                    travel = rampLen;
                    break;
                }
                travel += seg;
                double z = targetZ + (zPass - targetZ) * (travel / rampLen);
                // While the ramp descends, Z is held no lower than the tab height at that arc
                // position.
                z = Math.Max(z, zBottom + LapGeom.TabLift(zones, WrapS(lap, travel), lap.Perim, Tabs.HeightMm, Tabs.Triangle));
                plan.LineTo(ring[v].X, ring[v].Y, z, MoveKind.Ramp, Tool.RampMmMin);
            }
            // carry on round the ring from where the ramp ended
            double arcTravel = rampLen;
            if (v < ring.Count)
            {
                // restLen is the remainder of the split segment, from the ramp end to its far vertex.
                double restLen = Math.Sqrt((ring[v].X - edgeX) * (ring[v].X - edgeX) + (ring[v].Y - edgeY) * (ring[v].Y - edgeY));
                EmitSpan(plan, lap, zPass, zones, zBottom, arcTravel, edgeX, edgeY, ring[v].X, ring[v].Y, restLen, lap.Feed);
                arcTravel += restLen;
                for (int k = v + 1; k < ring.Count; k++)
                {
                    double seg = QuickParts.Dist(ring[k - 1], ring[k]);
                    EmitSpan(plan, lap, zPass, zones, zBottom, arcTravel, ring[k - 1].X, ring[k - 1].Y, ring[k].X, ring[k].Y, seg, lap.Feed);
                    arcTravel += seg;
                }
            }

            // then cut the ramped stretch again at the pass depth
            double done = 0.0;
            // A second pass over the first rampLen of the ring at full depth clears the wedge the
            // ramp left. It ends at the ramp's end point.
            for (int k = 1; k < ring.Count && done < rampLen - 1e-9; k++)
            {
                double seg = QuickParts.Dist(ring[k - 1], ring[k]);
                double take = Math.Min(seg, rampLen - done);
                double t = take / Math.Max(seg, 1e-12);
                double x = ring[k - 1].X + (ring[k].X - ring[k - 1].X) * t;
                double y = ring[k - 1].Y + (ring[k].Y - ring[k - 1].Y) * t;
                EmitSpan(plan, lap, zPass, zones, zBottom, done, ring[k - 1].X, ring[k - 1].Y, x, y, take, lap.Feed);
                done += take;
            }
        }

        /// <summary>
        /// A span that may lie over tab windows: cut in pieces split at each window's
        /// edges, exactly as <see cref="EmitRingLaps"/> splits a lap.
        /// <paramref name="s0"/> is the arc position the span starts at.
        /// </summary>
        private void EmitSpan(MotionPlan plan, LapDef lap, double zPass, List<LapGeom.TabZone> zones,
                              double zBottom, double s0, double x0, double y0, double x1, double y1, double len, double feed)
        {
            if (len < 1e-9) return;
            if (zones == null) { plan.LineTo(x1, y1, zPass, MoveKind.Cut, feed); return; }
            var breaks = LapGeom.TabBreaks(zones, lap.Perim, Tabs.Triangle);
            var cuts = new List<double>();
            foreach (double brk in breaks)
            {
                double rel = brk - Wrap(s0, lap.Perim);
                if (rel < 0.0) rel += lap.Perim;
                if (rel > 1e-9 && rel < len - 1e-9) cuts.Add(rel);
            }
            cuts.Sort(); cuts.Add(len);
            double prevRel = 0.0;
            foreach (double relEnd in cuts)
            {
                double t = relEnd / len;
                double x = x0 + (x1 - x0) * t, y = y0 + (y1 - y0) * t;
                double mid = (prevRel + relEnd) / 2.0;
                double liftM = Wrap(s0 + mid, lap.Perim);   // the middle of this piece
                double liftE = Wrap(s0 + relEnd, lap.Perim); // the end of this piece
                // triangle tabs: the lift at the piece's end; otherwise the lift over its middle
                double liftNow = Tabs.Triangle ? LapGeom.TabLift(zones, liftE, lap.Perim, Tabs.HeightMm, true)
                                               : LapGeom.TabLift(zones, liftM, lap.Perim, Tabs.HeightMm, false);
                double z = Math.Max(zPass, zBottom + liftNow);
                if (!Tabs.Triangle && Math.Abs(z - plan.CurZ) > 1e-9) plan.LineTo(plan.CurX, plan.CurY, z, MoveKind.Cut, feed);
                plan.LineTo(x, y, z, MoveKind.Cut, feed);
                prevRel = relEnd;
            }
        }

        /// <summary>
        /// Loops rather than using a modulo, so a long travel value costs one subtraction per lap.
        /// A zero perimeter would never leave the first loop.
        /// </summary>
        private static double WrapS(LapDef lap, double s)
        {
            while (s >= lap.Perim) s -= lap.Perim;
            while (s < 0.0) s += lap.Perim;
            return s;
        }

        /// <summary>s wrapped into [0, perim).</summary>
        private static double Wrap(double s, double perim)
        {
            while (s >= perim) s -= perim;
            while (s < 0.0) s += perim;
            return s;
        }

        /// <summary>
        /// A contour opening: descend from the start point along one full ring
        /// travel, arriving at depth.
        /// </summary>
        private void EmitSpiralDescent(MotionPlan plan, LapDef lap, double zFrom, double zPass)
        {
            List<QuickParts.Pt> ring = lap.Ring;
            double travel = 0.0;
            for (int v = 1; v < ring.Count; v++)
            {
                travel += QuickParts.Dist(ring[v - 1], ring[v]);
                // Z falls in proportion to the travel over one perimeter. The 0.01 floor on the
                // perimeter avoids dividing by zero on a degenerate ring.
                double z = zFrom + (zPass - zFrom) * Math.Min(1.0, travel / Math.Max(0.01, lap.Perim));
                plan.LineTo(ring[v].X, ring[v].Y, z, MoveKind.Ramp, Tool.RampMmMin);
            }
        }

        /// <summary>One offset lap (or the contour line at offset 0). <c>FinishLap</c>: finishing pass.</summary>
        private sealed class LapDef
        {
            public List<QuickParts.Pt> Ring;
            public double Perim;
            public double Feed;
            public bool FinishLap;
            public LapGeom.Lead LeadIn;
            public LapGeom.Lead LeadOut;
        }
    }

    /// <summary>Geometry helpers for contours.</summary>
    public static class GeomTools
    {
        /// <summary>
        /// Circle through the points: centre at their centroid, radius their mean
        /// distance from it; <c>maxDev</c> is the worst point-to-circle error.
        /// </summary>
        public static bool CircleFit(System.Collections.Generic.IList<TorveFen.GCode.QuickParts.Pt> pts,
                                     out double cx, out double cy, out double r, out double maxDev)
        {
            cx = cy = r = maxDev = 0.0;
            // At least 4 points are needed before a closing duplicate is dropped, and at least 3
            // distinct ones after it.
            if (pts == null || pts.Count < 4) return false;
            int n = pts.Count;
            // drop a closing duplicate so a repeated end point cannot bias the centroid
            if (TorveFen.GCode.QuickParts.Dist(pts[0], pts[n - 1]) < 1e-9) n--;
            if (n < 3) return false;
            for (int i = 0; i < n; i++) { cx += pts[i].X; cy += pts[i].Y; }
            cx /= n; cy /= n;
            for (int i = 0; i < n; i++)
            {
                double ddx = pts[i].X - cx, ddy = pts[i].Y - cy;
                r += Math.Sqrt(ddx * ddx + ddy * ddy);
            }
            // The centroid is the true centre only for evenly spread points. maxDev tells the
            // caller how poorly this circle fits.
            r /= n;
            for (int i = 0; i < n; i++)
            {
                double ddx = pts[i].X - cx, ddy = pts[i].Y - cy;
                double e = Math.Abs(Math.Sqrt(ddx * ddx + ddy * ddy) - r);
                if (e > maxDev) maxDev = e;
            }
            return true;
        }
    }
}
