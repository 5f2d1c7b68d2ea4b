using System;
using System.Collections.Generic;
using TorveFen.GCode;

namespace TorveFen.Studio
{
    /// <summary>
    /// One programmed setup: a set of bodies cut from the same stock placement, an ordered
    /// stack of operations, and the machine state to establish before the first move:
    /// work offset, tool change, and spindle spin-up.
    /// </summary>
    public sealed class StudioSetup
    {
        /// <summary>
        /// These three values are the possible settings of ToolChangeMode.
        /// </summary>
        public const int ToolChangePauseM0 = 0;
        public const int ToolChangeTM6 = 1;
        public const int ToolChangeNone = 2;

        public string Id = "";
        public string Name = "Setup";
        public readonly List<string> BodyIds = new List<string>();

        /// <summary>0 = leave the machine's active work offset alone.</summary>
        public int WcsIndex;
        /// <summary>
        /// Indices 1–6 map to G54–G59. Any other value, 0 included, leaves the active offset
        /// unchanged.
        /// </summary>
        public string WcsName { get { return WcsIndex >= 1 && WcsIndex <= 6 ? "G" + (53 + WcsIndex) : "ACTIVE"; } }

        /// <summary>Thickness of the stock slab under this setup's bodies. 0 = no slab.</summary>
        public double StockThicknessMm;
        public int ToolChangeMode;
        public bool SpindleAuto = true;

        public double SpindleSpinupSec = 3.0;

        public readonly List<StudioOp> Ops = new List<StudioOp>();
    }

    /// <summary>Result of planning one setup's operations: concatenated G-code, cut length, and
    /// a time estimate.</summary>
    public sealed class StudioGenResult
    {
        /// <summary>
        /// Holds each op's plan in stack order, alongside the op that produced it.
        /// </summary>
        public readonly List<KeyValuePair<StudioOp, MotionPlan>> Plans =
            new List<KeyValuePair<StudioOp, MotionPlan>>();
        public string GCode;
        public string Error;           // first failing op, if any
        public double CutLengthMm;
        public double EstMinutes;
        public double ClearZ, StockTopZ;  // the stock model
    }
}
