using System;
using System.Collections.Generic;
using System.Globalization;
using TorveFen.GCode;

namespace TorveFen.Studio
{
    /// <summary>One cutter — the same shape in every op.</summary>
    public sealed class OpTool
    {
        /// <summary>-1 = no tool slot.</summary>
        public int Slot = -1;
        public string Label = "";
        public double DiameterMm = 6.0;
        public double SpindleRpm = 18000;
        public double FeedMmMin = 1500;
        public double PlungeMmMin = 500;
        public double RampMmMin = 500;
        /// <summary>V-bit tip angle (full angle, e.g. 60/90/120); 0 = none (flat/ball).</summary>
        public double TipAngleDeg;

        /// <summary>Lead-in and lead-out feed. Zero/unset follows the cutting feed.</summary>
        public double LeadMmMin;
        /// <summary>
        /// Zero means unset. FinishFeed then falls back to the cutting feed.
        /// </summary>
        public double FinishMmMin;

        /// <summary>Effective lead and finishing feeds: the own rate when set, otherwise the cutting feed.</summary>
        public double LeadFeed => LeadMmMin > 0 ? LeadMmMin : FeedMmMin;
        public double FinishFeed => FinishMmMin > 0 ? FinishMmMin : FeedMmMin;
    }

    /// <summary>The HEIGHTS contract: TOP / BOTTOM / RETRACT / FEED-TO / CLEARANCE,
    /// each a reference (stock top, stock bottom, model top, model bottom, selected …) plus an
    /// offset. Defaults: start from the stock top, cut to the selected geometry.</summary>
    public sealed class OpHeights
    {
        /// <summary>
        /// These values are stored in settings. Renumbering them changes what existing ops resolve
        /// to.
        /// </summary>
        public const int RefStockTop = 0, RefStockBottom = 1, RefModelTop = 2, RefModelBottom = 3,
                         RefSelected = 4, RefRetract = 5, RefTopHeight = 6;

        /// <summary>
        /// This refers to the resolved retract, which is why clearance is computed after retract in
        /// Resolve.
        /// </summary>
        public int ClearanceRef = RefRetract;   // clearance plane defaults to the retract plane
        public double ClearanceOff = 10.0;
        public int RetractRef = RefStockTop;
        public double RetractOff = 5.0;
        public int TopRef = RefStockTop;
        public double TopOff;
        /// <summary>
        /// The feed-to height is an offset from the resolved TOP, not from the stock.
        /// </summary>
        public int FeedRef = RefTopHeight;
        public double FeedOff = 5.0;
        public int BottomRef = RefSelected;     // cut to the selected geometry
        public double BottomOff;

        public static string RefName(int r)
        {
            switch (r)
            {
                case RefStockTop:     return "STOCK TOP";
                case RefStockBottom:  return "STOCK BOTTOM";
                case RefModelTop:     return "MODEL TOP";
                case RefModelBottom:  return "MODEL BOTTOM";
                case RefSelected:     return "SELECTED";
                case RefRetract:      return "RETRACT";
                // Any unknown value shows as TOP HEIGHT, which matches Base's fallback.
                default:              return "TOP HEIGHT";
            }
        }

        public struct Resolved { public double Clearance, Retract, Feed, Top, Bottom; }

        /// <summary>Resolve against the stock and the focused body. Returns an error text, or null
        /// with r filled in on success.</summary>
        public string Resolve(double stockTopZ, double bodyTopZ, double selZ, out Resolved r)
        {
            r = new Resolved();
            // TOP is resolved first, with top passed as 0, so TopRef must not point at
            // RefTopHeight or RefRetract, which would read 0.
            double top = Base(TopRef, stockTopZ, bodyTopZ, selZ, 0, 0) + TopOff;
            double bottom = Base(BottomRef, stockTopZ, bodyTopZ, selZ, 0, top) + BottomOff;
            // Retract is resolved with retract passed as 0, so RetractRef = RefRetract would give
            // just RetractOff.
            double retract = Base(RetractRef, stockTopZ, bodyTopZ, selZ, 0, top) + RetractOff;
            // Feed and clearance come last, because they may reference the retract and top values
            // just computed.
            double feed = Base(FeedRef, stockTopZ, bodyTopZ, selZ, retract, top) + FeedOff;
            double clearance = Base(ClearanceRef, stockTopZ, bodyTopZ, selZ, retract, top) + ClearanceOff;

            const double eps = 1e-9;
            if (bottom < -eps)
                return "BOTTOM height " + F(bottom) + " is below the bed (Z0) — the tool would cut the machine table";
            if (bottom > top - eps)
                return "BOTTOM height " + F(bottom) + " is not below TOP height " + F(top) + " — nothing to cut";
            // Retract must clear the stock by at least 0.5 mm. For example, stock top 20 needs
            // retract at 20.5 or more.
            if (retract < stockTopZ + 0.5)
                return "RETRACT height " + F(retract) + " is inside the stock (top " + F(stockTopZ) + ") — rapids would collide";
            // Feed is clamped to at least TOP and, below, to at most retract. This keeps Top <=
            // Feed <= Retract <= Clearance.
            if (feed < top) feed = top;
            if (clearance < retract) clearance = retract;

            r.Clearance = clearance; r.Retract = retract; r.Feed = Math.Min(feed, retract); r.Top = top; r.Bottom = bottom;
            return null;
        }

        private static double Base(int reference, double stockTop, double bodyTop, double selZ,
                                   double retract, double top)
        {
            switch (reference)
            {
                case RefStockTop:     return stockTop;
                // Both bottom references resolve to Z0, the bed.
                case RefStockBottom:  return 0;
                case RefModelTop:     return bodyTop;
                case RefModelBottom:  return 0;
                case RefSelected:     return selZ;
                case RefRetract:      return retract;
                default:              return top;   // RefTopHeight
            }
        }

        private static string F(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
    }

    /// <summary>Roughing and finishing passes.</summary>
    public sealed class OpPasses
    {
        /// <summary>Climb cutting; off = conventional.</summary>
        public bool Climb = true;
        /// <summary>Multiple Depths: rough in StepdownMm cuts from the top instead of one pass to depth.</summary>
        public bool MultipleDepths = true;
        public double StepdownMm = 2.0;
        public double FinishStepdownMm;
        public int FinishPasses;
        public bool RepeatFinishAllDepths; // finish after every cut, not just at the end
        public double FinishStepoverMm = 0.5;
        public int RoughPasses;
        public double RoughStepoverMm = 3.0;
        public double RadialStockMm;      // stock to leave (walls)
        public double AxialStockMm;       // stock to leave (floor)
        /// <summary>Arc-fit chord tolerance.</summary>
        public double ArcFitTolMm = 0.01;
    }

    /// <summary>Holding tabs.</summary>
    public sealed class OpTabs
    {
        public bool Enabled;
        public double WidthMm = 6.0;
        public double HeightMm = 1.5;     // above the pass floor
        public int Count = 3;
        public bool Triangle;             // triangular tab instead of a flat one
        /// <summary>Vs tab count: spacing along the outline.</summary>
        public bool ByDistance;
        public double DistanceMm = 48.0;
        public bool Smart = true;         // longest-edge candidates first
    }

    /// <summary>Linking: entry mode and in-cut leads.</summary>
    public sealed class OpLinking
    {
        public const int EntryPlunge = 0, EntryRamp = 1, EntrySpiral = 2;

        public int Entry = EntryRamp;
        public double RampAngleDeg = 7.0;   // ramp angle for Entry=RAMP

        // ---------- in-cut leads (PROFILE style) ----------
        public bool LeadIn = true;
        public double LeadInRadiusMm = 2.0;
        public double LeadInSweepDeg = 90.0;
        public bool LeadOutSame = true;     // "Same as Lead In": lead-out uses the lead-in settings
        public bool LeadOut = true;
        public double LeadOutRadiusMm = 2.0;
        public double LeadOutSweepDeg = 90.0;
        public double LeadInExtMm;          // straight extension before the arc (0 = none)
        public double LeadOutExtMm;
        public bool KeepToolDown = true;

        // Effective lead-out settings: the lead-in's when linked, otherwise the lead-out's own fields.
        public double OutRadius => LeadOutSame ? LeadInRadiusMm : LeadOutRadiusMm;
        public double OutSweep => LeadOutSame ? LeadInSweepDeg : LeadOutSweepDeg;
        public double OutExt => LeadOutSame ? LeadInExtMm : LeadOutExtMm;
        public bool OutOn => LeadOutSame ? LeadIn : LeadOut;
    }

    /// <summary>What an op needs from the project when it validates and builds its plan.</summary>
    public sealed class OpContext
    {
        public double StockTopZ;
        public double ClearZ;
        public double RapidMmMin = 6000;
        public StudioBody BodyById(string id)
        {
            // This is a linear scan, and the first body with a matching id wins.
            foreach (var b in Bodies) if (b.Id == id) return b;
            return null;
        }

        /// <summary>The project's bodies, looked up by BodyId.</summary>
        public System.Collections.Generic.List<StudioBody> Bodies = new System.Collections.Generic.List<StudioBody>();
    }

    /// <summary>One selected edge/face, by the body it belongs to + its identity in that body
    /// (Ring name plus the cached loop index).</summary>
    public sealed class GeomRef
    {
        public string BodyId = "";
        public int LoopIndex;
        public string Ring = "bot";
        /// <summary>-1 = automatic side.</summary>
        public int SideOverride = -1;
        /// <summary>
        /// This clone is field by field. Add any new field here, or clones will silently reset it
        /// to its default.
        /// </summary>
        public GeomRef Clone() { return new GeomRef { BodyId = BodyId, LoopIndex = LoopIndex, Ring = Ring,
                                                SideOverride = SideOverride }; }
    }

    public abstract class StudioOp
    {
        public string Id = "", Name = "";
        public bool Enabled = true;
        /// <summary>
        /// These fields are readonly: the instances are fixed, and they are edited in place.
        /// </summary>
        public readonly OpTool Tool = new OpTool();
        public readonly OpHeights Heights = new OpHeights();
        public readonly System.Collections.Generic.List<GeomRef> Geometry = new System.Collections.Generic.List<GeomRef>();
        public abstract string KindName { get; }

        protected StudioOp() { }

        public abstract string Validate(OpContext ctx);
        public abstract MotionPlan BuildPlan(OpContext ctx, out string error);

        /// <summary>The op card's one-line summary.</summary>
        public virtual string Summary(OpContext ctx)
        {
            return "Ø" + Tool.DiameterMm.ToString("0.##", CultureInfo.InvariantCulture) +
                   " · " + Geometry.Count + " selection" + (Geometry.Count == 1 ? "" : "s");
        }

        protected static string F(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        /// <summary>Selection sanity shared by every op: the geometry must resolve through its body's
        /// current outline.</summary>
        protected string RequireGeometry(OpContext ctx, string what)
        {
            if (Geometry.Count == 0) return "no " + what + " selected — pick geometry in the viewer";
            foreach (GeomRef gr in Geometry)
            {
                var body = ctx.BodyById(gr.BodyId);
                if (body == null) return "selection references a deleted body";
                if (body.Solid == null) return body.Name + " is a flat drawing — EXTRUDE it first (Design mode)";
                // Loop indexes are cached, so a body whose outline has changed since picking can
                // leave them out of range.
                if (gr.LoopIndex < 0 || gr.LoopIndex >= body.Outline.Loops.Count)
                    return body.Name + ": selected loop no longer exists (re-pick the geometry)";
            }
            return null;
        }

        /// <summary>Tool sanity shared by the ops.</summary>
        protected static string CheckTool(OpTool t, bool allowZeroDia)
        {
            // The diameter must be above 0.01 unless the op allows zero. Feed and plunge must be
            // above 0.
            if (!allowZeroDia && t.DiameterMm <= 0.01) return "the tool needs a diameter";
            if (t.FeedMmMin <= 0) return "cutting feed must be positive";
            if (t.PlungeMmMin <= 0) return "plunge feed must be positive";
            return null;
        }
    }
}
