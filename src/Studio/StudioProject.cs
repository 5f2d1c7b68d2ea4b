/*
 * Holds a project's bodies and setups, generates G-code for a setup, and saves and loads the
 * project as text. AddBody, AddSetup and AddOp build the model and take Ids from three counters
 * that never count down. ContextFor works out a setup's stock top and clearance height;
 * ValidateSetup and GenerateSetup both use it, and GenerateSetup turns each enabled op's plan into
 * one program through a shared StudioPost. Save writes [Body], [Setup] and [Op] sections of
 * key=value lines plus the counters, and Load reads them back in the same order before rebuilding
 * each body's derived data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using TorveFen.GCode;
using static TorveFen.GCode.QuickParts;

namespace TorveFen.Studio
{
    /// <summary>
    /// A TorveFen Studio project.  Parts go in as BODIES (each with an extracted outline, placed on a 2D plate); they are programmed with
    /// ORDERED OPERATIONS in SETUPS, from which toolpaths and G-code are generated.<para/>
    /// This is the MODEL + PERSISTENCE + GENERATION + VALIDATION layer.  Units mm, Z0 = the bed.
    /// </summary>
    public sealed class StudioProject
    {
        /// <summary>
        /// Written to the "Name=" line on save and, through ArcEmit.SafeComment, into the first
        /// comment line of every generated program.
        /// </summary>
        public string Name = "untitled";
        /// <summary>
        /// Set only when Save succeeds and by Load, which sets it to the path it read.
        /// </summary>
        public string FilePath = "";      // "" until Save / Save As

        /// <summary>
        /// List order is the save order, and Load rebuilds it in file order.
        /// </summary>
        public readonly List<StudioBody> Bodies = new List<StudioBody>();
        /// <summary>
        /// Setup order is kept through save and load, and the order of each setup's Ops is the
        /// order GenerateSetup cuts them.
        /// </summary>
        public readonly List<StudioSetup> Setups = new List<StudioSetup>();

        /// <summary>
        /// Next numbers for "B", "S" and "O" Ids. Each only goes up, so removing a body never frees
        /// its Id for reuse. They are saved on the "Counters=" line so numbering continues after a
        /// reload.
        /// </summary>
        int _nextBody = 1, _nextSetup = 1, _nextOp = 1;

        // ============================== Model editing ==============================

        /// <summary>Add a body from an already-extracted outline (PartIO); returns it.</summary>
        public StudioBody AddBody(Part outline, double thicknessMm, string sourcePath)
        {
            // Ids run "B1", "B2" and so on. A null or unnamed outline gives the name "part".
            var b = new StudioBody
            {
                Id = "B" + (_nextBody++),
                Name = outline != null && !string.IsNullOrEmpty(outline.Name) ? outline.Name : "part",
                ThicknessMm = thicknessMm,
                SourcePath = sourcePath ?? "",
            };
            b.SetOutline(outline);
            Bodies.Add(b);
            return b;
        }

        public StudioBody BodyById(string id)
        {
            // Linear search that returns the first body with a matching Id, or null.
            foreach (var b in Bodies) if (b.Id == id) return b;
            return null;
        }

        /// <summary>Remove a body + the geometry refs pointing at it across every op.  Returns how many refs were dropped.</summary>
        public int RemoveBody(string id)
        {
            int dropped = 0;
            // Walks backwards so RemoveAt does not skip the next entry, and removes every body
            // with that Id, not just the first.
            for (int i = Bodies.Count - 1; i >= 0; i--) if (Bodies[i].Id == id) Bodies.RemoveAt(i);
            foreach (var s in Setups)
            {
                // If this was the setup's only listed body, BodyIds becomes empty, and SetupBodies
                // then treats the setup as cutting every project body.
                s.BodyIds.Remove(id);
                // Only dropped op geometry refs are counted in the return value; removed BodyIds
                // entries are not.
                foreach (var op in s.Ops)
                    for (int i = op.Geometry.Count - 1; i >= 0; i--)
                        if (op.Geometry[i].BodyId == id) { op.Geometry.RemoveAt(i); dropped++; }
            }
            return dropped;
        }

        /// <summary>Loops were re-indexed on body rebuild (CanonicalizeLoops): remap the stored LoopIndex refs so selections survive.</summary>
        public void RemapBodyLoops(string bodyId, int[] map)
        {
            // A null map leaves every ref unchanged.
            if (map == null) return;
            // Only refs on this body with an index inside the map are rewritten, and out-of-range
            // or negative indices stay as they are. For example, with map {2,0,1} a ref at
            // LoopIndex 0 becomes 2 and one at 1 becomes 0.
            foreach (var s in Setups) foreach (var op in s.Ops) foreach (var g in op.Geometry)
                if (g.BodyId == bodyId && g.LoopIndex >= 0 && g.LoopIndex < map.Length) g.LoopIndex = map[g.LoopIndex];
        }

        public StudioSetup AddSetup()
        {
            // Id and default name share one number, e.g. "S3" and "Setup 3", read before the
            // counter moves on.
            var s = new StudioSetup { Id = "S" + _nextSetup, Name = "Setup " + _nextSetup };
            _nextSetup++;
            Setups.Add(s);
            return s;
        }

        /// <summary>New op of the given kind with its configured defaults, appended to the setup.</summary>
        public StudioOp AddOp(StudioSetup setup, string kind)
        {
            // An unknown kind returns null before the op counter is touched, so no Id is used up.
            var op = OpFactory.Create(kind);
            if (op == null) return null;
            op.Id = "O" + (_nextOp++);
            // name it "<kind> N" per-kind within the setup
            int n = 1;
            // Counts the ops of the same kind already in this setup. The first keeps the factory
            // name and later ones get a suffix, e.g. a third one gets " 3".
            foreach (var o in setup.Ops) if (o.KindName == op.KindName) n++;
            op.Name = op.Name + (n > 1 ? " " + n : "");
            setup.Ops.Add(op);
            return op;
        }

        // ============================== Context / heights ==============================

        /// <summary>The bodies a setup cuts (empty list → all project bodies, e.g. a fresh setup).</summary>
        public List<StudioBody> SetupBodies(StudioSetup s)
        {
            var list = new List<StudioBody>();
            // No listed Ids means all project bodies. The result is always a new list, so changing
            // it does not change Bodies.
            if (s.BodyIds.Count == 0) { list.AddRange(Bodies); return list; }
            // Ids that no longer resolve are skipped without error, and an Id listed twice adds
            // its body twice.
            foreach (var id in s.BodyIds) { var b = BodyById(id); if (b != null) list.Add(b); }
            return list;
        }

        /// <summary>Stock top for a setup: explicit Stock thickness if > 0, else the thickest body in it.</summary>
        public double StockTopOf(StudioSetup s)
        {
            // Values of 0.01 mm or less count as unset, so a zero stock thickness falls through to
            // the bodies.
            if (s.StockThicknessMm > 0.01) return s.StockThicknessMm;
            double t = 0;
            // Takes the thickest body, e.g. bodies of 6 and 12 mm give 12. A setup with no bodies
            // gives 0.
            foreach (var b in SetupBodies(s)) t = Math.Max(t, b.ThicknessMm);
            return t;
        }

        /// <summary>Build the op context for a setup (heights + geometry are resolved per op later; clearance default uses the setup stock).</summary>
        public OpContext ContextFor(StudioSetup s)
        {
            // ValidateSetup and GenerateSetup each build their own context through this method.
            var ctx = new OpContext { StockTopZ = StockTopOf(s) };
            ctx.Bodies.AddRange(SetupBodies(s));
            // Clearance starts 10 mm above the stock top and can only be raised by ops. For
            // example, stock 12 gives 22, and an op that resolves 30 lifts it to 30.
            double clear = ctx.StockTopZ + 10;
            foreach (var op in s.Ops)
                if (op.Enabled) clear = Math.Max(clear, MaxClearanceOf(op, ctx));
            ctx.ClearZ = clear;
            return ctx;
        }

        /// <summary>
        /// Returns the highest clearance an op resolves over its geometry refs. A ref counts only
        /// if its body is in this context, and the ring Z is the body's thickness for "top" and 0
        /// otherwise. Resolve returning null means success.
        /// </summary>
        static double MaxClearanceOf(StudioOp op, OpContext ctx)
        {
            double m = 0;
            bool any = false;
            foreach (var gr in op.Geometry)
            {
                var b = ctx.BodyById(gr.BodyId);
                if (b != null)
                {
                    OpHeights.Resolved r;
                    double ringZ = gr.Ring == "top" ? b.ThicknessMm : 0;
                    if (op.Heights.Resolve(ctx.StockTopZ, b.ThicknessMm, ringZ, out r) == null) { m = Math.Max(m, r.Clearance); any = true; }
                }
            }
            // If no ref resolved (no geometry, or only refs to bodies outside the setup), heights
            // are resolved once with the stock top as body top and ring Z.
            if (!any)
            {
                OpHeights.Resolved r2;
                if (op.Heights.Resolve(ctx.StockTopZ, ctx.StockTopZ, ctx.StockTopZ, out r2) == null) { m = r2.Clearance; any = true; }
            }
            // If even that fails, falls back to the same stock top + 10 mm baseline ContextFor
            // starts from.
            return any ? m : ctx.StockTopZ + 10;
        }

        /// <summary>Validate a setup: returns null if every enabled op is generatable, else "OpName: reason" of the FIRST problem.</summary>
        public string ValidateSetup(StudioSetup s)
        {
            // Checked first, so an empty setup reports this even when it has ops.
            if (SetupBodies(s).Count == 0) return s.Name + ": no bodies in the setup";
            int count = 0;
            // Clearance in this context already reflects every enabled op, so Validate sees the
            // same ClearZ that generation will use.
            var ctx = ContextFor(s);
            foreach (var op in s.Ops)
            {
                if (!op.Enabled) continue;
                count++;
                // Disabled ops are neither counted nor validated, and the first failing op ends
                // the check.
                string err = op.Validate(ctx);
                if (err != null) return op.Name + ": " + err;
            }
            // Also hit when the setup has ops but all of them are disabled.
            return count == 0 ? s.Name + ": no enabled operations" : null;
        }

        // ============================== Generation ==============================

        /// <summary>Build every enabled op's plan for a setup and assemble one G-code program (tool changes via M0 or M6, spindle per the setup).  Error non-null = nothing to send.</summary>
        public StudioGenResult GenerateSetup(StudioSetup s)
        {
            var res = new StudioGenResult();
            var inv = CultureInfo.InvariantCulture;
            // A validation failure returns with no plans and no G-code.
            res.Error = ValidateSetup(s);
            if (res.Error != null) return res;

            // Rebuilt here because ValidateSetup's context is local to it.
            var ctx = ContextFor(s);
            res.ClearZ = ctx.ClearZ;
            res.StockTopZ = ctx.StockTopZ;

            // Build every plan first (so validation problems surface before any file content is written).
            foreach (var op in s.Ops)
            {
                if (!op.Enabled) continue;
                string err;
                // A failed build stops at that op. Plans added for earlier ops stay in res.Plans,
                // but GCode is left unset.
                MotionPlan plan = op.BuildPlan(ctx, out err);
                if (plan == null) { res.Error = op.Name + ": " + (err ?? "could not build the toolpath"); return res; }
                // Plans keep setup order, and the emit loop below depends on that to number ops
                // and detect tool changes.
                res.Plans.Add(new System.Collections.Generic.KeyValuePair<StudioOp, MotionPlan>(op, plan));
            }

            var sb = new StringBuilder();
            // Percent signs open and close the program as tape markers; the matching one is
            // written after M2.
            sb.AppendLine("%");
            // Names go through ArcEmit.SafeComment before being placed inside parentheses.
            sb.AppendLine("(TorveFen Studio — " + ArcEmit.SafeComment(Name) + " · " + ArcEmit.SafeComment(s.Name) + ")");
            // "0.###" drops trailing zeros, so a stock top of 12.5 prints as "Z12.5" and 12 as
            // "Z12".
            sb.AppendLine("(" + res.Plans.Count + " op" + (res.Plans.Count == 1 ? "" : "s") + ", stock top Z" + ctx.StockTopZ.ToString("0.###", inv) + ", Z0 = the bed)");
            // Only a comment; no work-offset command is emitted, so the program runs in whatever
            // work zero is active.
            sb.AppendLine("(origin: current work zero" + (s.WcsIndex >= 1 ? " — send targets " + s.WcsName : "") + ")");
            // Millimetres, absolute coordinates, feed per minute.
            sb.AppendLine("G21 G90 G94");
            // Rapid to clearance before the first spindle start or cut.
            sb.AppendLine("G0 Z" + ctx.ClearZ.ToString("0.###", inv));

            // One post handles every plan, using the tightest arc-fit tolerance among the setup's
            // enabled ops.
            var post = new StudioPost(sb, ArcTolOf(s));
            bool spindleOn = false;
            double spindleRpm = -1;
            // Starts as int.MinValue, but the i > 0 test keeps the first op from ever counting as
            // a tool change.
            int prevSlot = int.MinValue;
            double cutTotal = 0, minTotal = 0;

            for (int i = 0; i < res.Plans.Count; i++)
            {
                var op = res.Plans[i].Key;
                var plan = res.Plans[i].Value;
                // Diameter is shown with an "O" prefix, and the slot only when it is 0 or more.
                sb.AppendLine("(op " + (i + 1) + ": " + op.KindName + " — " + ArcEmit.SafeComment(op.Name) + ", tool O" + op.Tool.DiameterMm.ToString("0.##", inv) + (op.Tool.Slot >= 0 ? " T" + op.Tool.Slot : "") + ")");

                // A change needs a different slot with at least one side at slot 0 or more, and a
                // tool-change mode other than none. So slots 3 then 3, or -1 then -1, give no
                // change whatever the diameters, while -1 then 3 does.
                bool toolChange = i > 0 && op.Tool.Slot != prevSlot && (op.Tool.Slot >= 0 || prevSlot >= 0) && s.ToolChangeMode != StudioSetup.ToolChangeNone;
                if (toolChange)
                {
                    // The spindle is stopped only when it is under program control; then the tool
                    // retracts to clearance before the stop.
                    if (s.SpindleAuto && spindleOn) { sb.AppendLine("M5"); spindleOn = false; }
                    sb.AppendLine("G0 Z" + ctx.ClearZ.ToString("0.###", inv));
                    sb.AppendLine("(TOOL CHANGE — load " + (op.Tool.Slot >= 0 ? "T" + op.Tool.Slot + " " : "") + "O" + op.Tool.DiameterMm.ToString("0.##", inv) + " " + ArcEmit.SafeComment(op.Tool.Label) + ")");
                    // T/M6 only in the M6 mode with a real slot. An unslotted tool in that mode,
                    // and any change in the other modes, gets the M0 pause instead.
                    if (s.ToolChangeMode == StudioSetup.ToolChangeTM6 && op.Tool.Slot >= 0) sb.AppendLine("T" + op.Tool.Slot + " M6");
                    else sb.AppendLine("M0");          // stop: operator swaps the tool, then CYCLE START
                }
                // Updated for every op, including ones that did not trigger a change.
                prevSlot = op.Tool.Slot;

                // With SpindleAuto off, no S, M3 or M5 lines are written anywhere in the program.
                if (s.SpindleAuto)
                {
                    if (!spindleOn)
                    {
                        // Runs for the first op and again after a tool change turned the spindle
                        // off. "0" rounds the rpm to a whole number.
                        sb.AppendLine("S" + op.Tool.SpindleRpm.ToString("0", inv) + " M3");
                        // Dwell for spin-up, skipped when the setting is 0.01 s or less.
                        if (s.SpindleSpinupSec > 0.01) sb.AppendLine("G4 P" + s.SpindleSpinupSec.ToString("0.#", inv));
                        spindleOn = true; spindleRpm = op.Tool.SpindleRpm;
                    }
                    else if (Math.Abs(op.Tool.SpindleRpm - spindleRpm) > 0.5)
                    {
                        sb.AppendLine("S" + op.Tool.SpindleRpm.ToString("0", inv));
                        sb.AppendLine("G4 P1");      // brief settle at the new speed
                        spindleRpm = op.Tool.SpindleRpm;
                    }
                }
                // Appends the plan's motion to the same StringBuilder the header went into.
                post.EmitPlan(plan);
                cutTotal += plan.CutLengthMm();
                // Each plan gives its own estimate, called with 6000 as the argument.
                minTotal += plan.EstMinutes(6000);
            }

            // Turns the spindle off only if this program turned it on.
            if (s.SpindleAuto && spindleOn) sb.AppendLine("M5");
            sb.AppendLine("M2");
            sb.AppendLine("%");

            res.GCode = sb.ToString();
            res.CutLengthMm = cutTotal;
            // Adds 0.1 min per plan, e.g. 3 plans add 0.3 min to the summed estimates.
            res.EstMinutes = minTotal + res.Plans.Count * 0.1;   // + a little per-tool time
            return res;
        }

        /// <summary>
        /// Returns the smallest positive arc-fit tolerance among enabled ops. Op types without
        /// Passes count as 0.01, so a drill op caps the result at 0.01. With no enabled op, or none
        /// positive, the result is 0.
        /// </summary>
        static double ArcTolOf(StudioSetup s)
        {
            double tol = 0;
            foreach (var op in s.Ops)
            {
                if (!op.Enabled) continue;
                double t = 0.01;
                var c = op as ContourOp; if (c != null) t = c.Passes.ArcFitTolMm;
                var p = op as PocketOp; if (p != null) t = p.Passes.ArcFitTolMm;
                var f = op as FaceOp; if (f != null) t = f.Passes.ArcFitTolMm;
                var tr = op as TraceOp; if (tr != null) t = tr.Passes.ArcFitTolMm;
                var ci = op as CircularOp; if (ci != null) t = ci.Passes.ArcFitTolMm;
                // Zero or negative tolerances are ignored rather than taken as the minimum, e.g.
                // 0.05, 0 and 0.02 give 0.02.
                if (t > 0) tol = tol <= 0 ? t : Math.Min(tol, t);
            }
            return tol;
        }

        // ============================== Save / load ==============================

        public const string FileHeader = "# TorveFen Studio project v1";

        /// <summary>Save the project (bodies incl. their outlines, setups/ops, geometry refs).  Returns null on success, else the error.</summary>
        public string Save(string path)
        {
            try
            {
                var inv = CultureInfo.InvariantCulture;
                var sb = new StringBuilder();
                // Load checks only the start of this header, not the version suffix.
                sb.AppendLine(FileHeader);
                sb.AppendLine("Name=" + Name);
                // Saved so Ids made after a reload do not repeat loaded ones.
                sb.AppendLine("Counters=" + _nextBody + ";" + _nextSetup + ";" + _nextOp);

                foreach (var b in Bodies)
                {
                    sb.AppendLine("[Body " + b.Id + "]");
                    sb.AppendLine("Name=" + b.Name);
                    // "R" with invariant culture writes doubles that parse back to the same value
                    // whatever the system locale.
                    sb.AppendLine("Thickness=" + b.ThicknessMm.ToString("R", inv));
                    sb.AppendLine("X=" + b.X.ToString("R", inv));
                    sb.AppendLine("Y=" + b.Y.ToString("R", inv));
                    sb.AppendLine("Rot=" + b.RotDeg);
                    sb.AppendLine("Source=" + b.SourcePath);
                    // One "Loop=" line per loop, with points as x;y separated by '|', e.g.
                    // "Loop=0;0|10;0|10;5". Load drops loops with fewer than three valid points.
                    foreach (var l in b.Outline.Loops)
                    {
                        var pts = new StringBuilder("Loop=");
                        for (int i = 0; i < l.Points.Count; i++)
                        {
                            if (i > 0) pts.Append('|');
                            pts.Append(l.Points[i].X.ToString("R", inv)).Append(';').Append(l.Points[i].Y.ToString("R", inv));
                        }
                        sb.AppendLine(pts.ToString());
                    }
                }

                foreach (var s in Setups)
                {
                    sb.AppendLine("[Setup " + s.Id + "]");
                    sb.AppendLine("Name=" + s.Name);
                    sb.AppendLine("Wcs=" + s.WcsIndex);
                    sb.AppendLine("SpindleAuto=" + (s.SpindleAuto ? 1 : 0));
                    sb.AppendLine("SpinupSec=" + s.SpindleSpinupSec.ToString("R", inv));
                    sb.AppendLine("ToolChange=" + s.ToolChangeMode);
                    sb.AppendLine("Stock=" + s.StockThicknessMm.ToString("R", inv));
                    // An empty list writes "Bodies=", which loads back as empty and so means all
                    // bodies.
                    sb.AppendLine("Bodies=" + string.Join(",", s.BodyIds.ToArray()));
                    // Ops follow their setup's keys. Load attaches each op to the most recent
                    // setup and sends later keys to the op, so setup keys must come before its
                    // ops.
                    foreach (var op in s.Ops) SaveOp(sb, op, s);
                }

                // Creates the target folder first; a bare file name has no folder part and skips
                // this.
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(path, sb.ToString());
                // FilePath changes only after the write succeeds; any exception leaves it as it
                // was.
                FilePath = path;
                return null;
            }
            catch (Exception ex) { return "Cannot save project: " + ex.Message; }
        }

        /// <summary>
        /// Writes one [Op] section. The field order on each multi-value line must match the indices
        /// LoadOpLine and its helpers read back.
        /// </summary>
        static void SaveOp(StringBuilder sb, StudioOp op, StudioSetup s)
        {
            var inv = CultureInfo.InvariantCulture;
            // Load splits this header on spaces and takes the first word as Id and the second as
            // kind, e.g. "[Op O4 Contour]". A kind name with a space would not load back as the
            // same kind.
            sb.AppendLine("[Op " + op.Id + " " + op.KindName + "]");
            sb.AppendLine("Name=" + op.Name);
            sb.AppendLine("Enabled=" + (op.Enabled ? 1 : 0));
            sb.AppendLine("ToolLabel=" + op.Tool.Label);
            // Nine values; LoadOpLine ignores the whole line if fewer than nine come back.
            sb.AppendLine("Tool=" + J(inv, op.Tool.Slot, op.Tool.DiameterMm, op.Tool.TipAngleDeg, op.Tool.SpindleRpm, op.Tool.FeedMmMin, op.Tool.PlungeMmMin, op.Tool.RampMmMin, op.Tool.LeadMmMin, op.Tool.FinishMmMin));
            var h = op.Heights;
            // Five reference/offset pairs, read back as ten values in the same order.
            sb.AppendLine("Heights=" + J(inv, h.ClearanceRef, h.ClearanceOff, h.RetractRef, h.RetractOff, h.FeedRef, h.FeedOff, h.TopRef, h.TopOff, h.BottomRef, h.BottomOff));
            var gsb = new StringBuilder("Geom=");
            for (int i = 0; i < op.Geometry.Count; i++)
            {
                var gr = op.Geometry[i];
                if (i > 0) gsb.Append('|');
                // Each ref is BodyId:LoopIndex:Ring:SideOverride, with refs separated by '|', e.g.
                // "B1:0:top:0".
                gsb.Append(gr.BodyId).Append(':').Append(gr.LoopIndex).Append(':').Append(gr.Ring).Append(':').Append(gr.SideOverride);
            }
            sb.AppendLine(gsb.ToString());

            // Each op type appends only its own keys. The loader dispatches by type and key, so
            // the order of these blocks does not matter.
            var c = op as ContourOp;
            if (c != null) { SavePasses(sb, c.Passes); SaveTabs(sb, c.Tabs); SaveLinking(sb, c.Linking); sb.AppendLine("SmartStart=" + (c.SmartStart ? 1 : 0)); }
            var p = op as PocketOp;
            if (p != null) { SavePasses(sb, p.Passes); SaveLinking(sb, p.Linking); sb.AppendLine("Stepover=" + p.StepoverFrac.ToString("R", inv)); }
            var f = op as FaceOp;
            if (f != null) { SavePasses(sb, f.Passes); sb.AppendLine("Stepover=" + f.StepoverFrac.ToString("R", inv)); sb.AppendLine("AlongY=" + (f.AlongY ? 1 : 0)); sb.AppendLine("BothWays=" + (f.BothWays ? 1 : 0)); }
            var bo = op as BoreOp;
            if (bo != null) { sb.AppendLine("Pitch=" + bo.PitchMm.ToString("R", inv)); sb.AppendLine("FinishBottom=" + (bo.FinishBottom ? 1 : 0)); sb.AppendLine("Climb=" + (bo.Climb ? 1 : 0)); }
            var ci = op as CircularOp;
            if (ci != null) { SavePasses(sb, ci.Passes); sb.AppendLine("Dia=" + ci.DiameterMm.ToString("R", inv)); sb.AppendLine("Stepover=" + ci.StepoverFrac.ToString("R", inv)); sb.AppendLine("Pitch=" + ci.PitchMm.ToString("R", inv)); }
            var dr = op as DrillOp;
            if (dr != null) { sb.AppendLine("Peck=" + dr.PeckMm.ToString("R", inv)); sb.AppendLine("FullRetract=" + (dr.FullRetract ? 1 : 0)); sb.AppendLine("Dwell=" + dr.DwellSec.ToString("R", inv)); }
            var tr = op as TraceOp;
            if (tr != null) { SavePasses(sb, tr.Passes); SaveLinking(sb, tr.Linking); sb.AppendLine("SlotWidth=" + tr.SlotWidthMm.ToString("R", inv)); }
            var ch = op as ChamferOp;
            if (ch != null) { SaveLinking(sb, ch.Linking); sb.AppendLine("Width=" + ch.WidthMm.ToString("R", inv)); sb.AppendLine("TipOffset=" + ch.TipOffsetMm.ToString("R", inv)); sb.AppendLine("Climb=" + (ch.Climb ? 1 : 0)); }
        }

        /// <summary>
        /// Twelve values with booleans as 1/0; LoadPasses ignores a line with fewer than twelve.
        /// </summary>
        static void SavePasses(StringBuilder sb, OpPasses v)
        {
            var inv = CultureInfo.InvariantCulture;
            sb.AppendLine("Passes=" + J(inv, v.Climb ? 1 : 0, v.MultipleDepths ? 1 : 0, v.StepdownMm, v.FinishStepdownMm, v.FinishPasses, v.FinishStepoverMm, v.RepeatFinishAllDepths ? 1 : 0, v.RoughPasses, v.RoughStepoverMm, v.RadialStockMm, v.AxialStockMm, v.ArcFitTolMm));
        }
        /// <summary>
        /// Eight values, matching the length LoadTabs requires.
        /// </summary>
        static void SaveTabs(StringBuilder sb, OpTabs t)
        {
            var inv = CultureInfo.InvariantCulture;
            sb.AppendLine("Tabs=" + J(inv, t.Enabled ? 1 : 0, t.Triangle ? 1 : 0, t.WidthMm, t.HeightMm, t.ByDistance ? 1 : 0, t.Count, t.DistanceMm, t.Smart ? 1 : 0));
        }
        /// <summary>
        /// Twelve values, matching LoadLinking's index order.
        /// </summary>
        static void SaveLinking(StringBuilder sb, OpLinking l)
        {
            var inv = CultureInfo.InvariantCulture;
            sb.AppendLine("Linking=" + J(inv, l.Entry, l.RampAngleDeg, l.LeadIn ? 1 : 0, l.LeadInRadiusMm, l.LeadInSweepDeg, l.LeadInExtMm, l.LeadOutSame ? 1 : 0, l.LeadOut ? 1 : 0, l.LeadOutRadiusMm, l.LeadOutSweepDeg, l.LeadOutExtMm, l.KeepToolDown ? 1 : 0));
        }
        /// <summary>
        /// Joins values with ';'. Doubles use round-trip "R" and other values invariant conversion,
        /// e.g. J(inv, 3, 6.35) gives "3;6.35". Callers turn booleans into 1/0 before passing them.
        /// </summary>
        static string J(CultureInfo inv, params object[] vals)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < vals.Length; i++)
            {
                if (i > 0) sb.Append(';');
                sb.Append(vals[i] is double ? ((double)vals[i]).ToString("R", inv) : Convert.ToString(vals[i], inv));
            }
            return sb.ToString();
        }

        // ============================== Load ==============================

        /// <summary>Load a .helmstudio; returns the project, or null with `error` set.</summary>
        public static StudioProject Load(string path, out string error)
        {
            // Cleared up front so a successful load always returns with error null.
            error = null;
            try
            {
                var lines = File.ReadAllLines(path);
                // An empty file or a wrong first line is rejected before anything is built.
                if (lines.Length == 0 || !lines[0].StartsWith("# TorveFen Studio project")) { error = "not a TorveFen Studio project file"; return null; }
                // Loading starts from a new project whose counters are 1 until a "Counters=" line
                // sets them.
                var proj = new StudioProject { FilePath = path };
                StudioBody curBody = null;
                StudioSetup curSetup = null;
                StudioOp curOp = null;
                var inv = CultureInfo.InvariantCulture;
                // Starts after the header line.
                for (int li = 1; li < lines.Length; li++)
                {
                    // Only trailing whitespace is trimmed, so a line with a leading space will not
                    // match any section header and ends up with a key that contains the space.
                    string line = lines[li].TrimEnd();
                    // Blank lines and '#' lines are skipped anywhere in the file.
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[Body "))
                    {
                        // "[Body B1]" gives Id "B1". Starting a body ends any current setup or op,
                        // so following keys go to the body.
                        curBody = new StudioBody { Id = line.Substring(6).TrimEnd(']').Trim() };
                        curSetup = null; curOp = null;
                        // Starts with an empty outline that "Loop=" lines fill in.
                        curBody.Outline = new Part(); proj.Bodies.Add(curBody);
                        continue;
                    }
                    if (line.StartsWith("[Setup "))
                    {
                        curSetup = new StudioSetup { Id = line.Substring(7).TrimEnd(']').Trim() };
                        // Also ends any current body or op, so the setup's own keys land on it.
                        proj.Setups.Add(curSetup); curBody = null; curOp = null; continue;
                    }
                    if (line.StartsWith("[Op "))
                    {
                        // Text after the prefix, minus the bracket, split on spaces, e.g. "O4
                        // Contour]" gives {"O4","Contour"}.
                        string[] hdr = line.Substring(4).TrimEnd(']').Split(' ');
                        curOp = OpFactory.Create(hdr.Length > 1 ? hdr[1] : "");
                        // An unknown kind aborts the whole load and returns null, not a partial
                        // project.
                        if (curOp == null) { error = "unknown operation kind in project: " + line; return null; }
                        curOp.Id = hdr[0];
                        // Checked after the op is created, so an op before any setup also aborts
                        // the load.
                        if (curSetup == null) { error = "operation outside a setup: " + line; return null; }
                        // curSetup stays set, so the next [Op] header attaches to the same setup.
                        curSetup.Ops.Add(curOp); curBody = null; continue;
                    }
                    int eq = line.IndexOf('=');
                    // Skips lines without '=' and lines that start with '='.
                    if (eq <= 0) continue;
                    // Splits at the first '=', so a value may itself contain '='.
                    string key = line.Substring(0, eq), val = line.Substring(eq + 1);
                    // An open op takes keys before its setup, and a setup before a body. Keys
                    // before any section go to the project.
                    if (curOp != null) LoadOpLine(curOp, key, val, inv);
                    else if (curSetup != null) LoadSetupLine(curSetup, key, val, inv);
                    else if (curBody != null) LoadBodyLine(curBody, key, val, inv);
                    else
                    {
                        if (key == "Name") proj.Name = val;
                        else if (key == "Counters")
                        {
                            var c = val.Split(';');
                            // Applied only with at least three fields. A field that fails to parse
                            // sets its counter to 0, because TryParse writes 0 on failure.
                            if (c.Length >= 3) { int.TryParse(c[0], out proj._nextBody); int.TryParse(c[1], out proj._nextSetup); int.TryParse(c[2], out proj._nextOp); }
                        }
                    }
                }
                // rebuild every body's derived data (canonical loop dedupe first)
                foreach (var b in proj.Bodies)
                {
                    // The outline must be fully read before it is normalized, canonicalized and
                    // its derived data rebuilt, in that order.
                    b.Outline.Normalize();
                    b.Outline = ExtrudedBody.CanonicalizeLoops(b.Outline);
                    b.Rebuild();
                }
                return proj;
            }
            catch (Exception ex) { error = "Cannot load project: " + ex.Message; return null; }
        }

        /// <summary>
        /// Unknown keys are ignored. A number that fails to parse leaves the field at 0, since
        /// TryParse writes its default on failure.
        /// </summary>
        static void LoadBodyLine(StudioBody b, string key, string val, CultureInfo inv)
        {
            switch (key)
            {
                case "Name": b.Name = val; break;
                case "Thickness": double.TryParse(val, NumberStyles.Float, inv, out b.ThicknessMm); break;
                case "X": double.TryParse(val, NumberStyles.Float, inv, out b.X); break;
                case "Y": double.TryParse(val, NumberStyles.Float, inv, out b.Y); break;
                // Rot is parsed without the invariant culture, unlike the doubles.
                case "Rot": int.TryParse(val, out b.RotDeg); break;
                case "Source": b.SourcePath = val; break;
                case "Loop":
                    var l = new Loop();
                    var pts = val.Split('|');
                    for (int i = 0; i < pts.Length; i++)
                    {
                        var xy = pts[i].Split(';');
                        double x, y;
                        // Each malformed or non-numeric pair is dropped on its own; the rest of
                        // the loop is kept.
                        if (xy.Length == 2 && double.TryParse(xy[0], NumberStyles.Float, inv, out x) && double.TryParse(xy[1], NumberStyles.Float, inv, out y))
                            l.Points.Add(new Pt(x, y));
                    }
                    // Loops left with fewer than three points are not added, so any later loop on
                    // that body moves down one index.
                    if (l.Points.Count >= 3) { l.ComputeBounds(); b.Outline.Loops.Add(l); }
                    break;
            }
        }

        /// <summary>
        /// Unknown keys are ignored, and failed numeric parses leave 0.
        /// </summary>
        static void LoadSetupLine(StudioSetup s, string key, string val, CultureInfo inv)
        {
            switch (key)
            {
                case "Name": s.Name = val; break;
                case "Wcs": int.TryParse(val, out s.WcsIndex); break;
                // Only the exact text "1" means true, so "true" or "yes" loads as false.
                case "SpindleAuto": s.SpindleAuto = (val == "1"); break;
                case "SpinupSec": double.TryParse(val, NumberStyles.Float, inv, out s.SpindleSpinupSec); break;
                case "ToolChange": int.TryParse(val, out s.ToolChangeMode); break;
                case "Stock": double.TryParse(val, NumberStyles.Float, inv, out s.StockThicknessMm); break;
                case "Bodies":
                    // Cleared first so a repeated line replaces the list. Blank entries are
                    // skipped, so "Bodies=" leaves the list empty.
                    s.BodyIds.Clear();
                    foreach (var id in val.Split(','))
                        if (id.Trim().Length > 0) s.BodyIds.Add(id.Trim());
                    break;
            }
        }

        /// <summary>
        /// Shared keys are handled directly. Other keys go to the first op type that matches, and
        /// unknown keys are ignored.
        /// </summary>
        static void LoadOpLine(StudioOp op, string key, string val, CultureInfo inv)
        {
            switch (key)
            {
                case "Name": op.Name = val; break;
                case "Enabled": op.Enabled = (val == "1"); break;
                case "ToolLabel": op.Tool.Label = val; break;
                case "Tool":
                    var t = Nums(val, inv);
                    // Slot is cast from double and so truncated; the line is ignored entirely if
                    // fewer than nine numbers come back.
                    if (t.Length >= 9) { op.Tool.Slot = (int)t[0]; op.Tool.DiameterMm = t[1]; op.Tool.TipAngleDeg = t[2]; op.Tool.SpindleRpm = t[3]; op.Tool.FeedMmMin = t[4]; op.Tool.PlungeMmMin = t[5]; op.Tool.RampMmMin = t[6]; op.Tool.LeadMmMin = t[7]; op.Tool.FinishMmMin = t[8]; }
                    break;
                case "Heights":
                    var h = Nums(val, inv);
                    // Reference values are stored as doubles and cast back to int.
                    if (h.Length >= 10)
                    {
                        op.Heights.ClearanceRef = (int)h[0]; op.Heights.ClearanceOff = h[1];
                        op.Heights.RetractRef = (int)h[2]; op.Heights.RetractOff = h[3];
                        op.Heights.FeedRef = (int)h[4]; op.Heights.FeedOff = h[5];
                        op.Heights.TopRef = (int)h[6]; op.Heights.TopOff = h[7];
                        op.Heights.BottomRef = (int)h[8]; op.Heights.BottomOff = h[9];
                    }
                    break;
                case "Geom":
                    // Cleared first. "Geom=" splits to one empty string with fewer than four
                    // fields, so it loads as no refs.
                    op.Geometry.Clear();
                    var refs = val.Split('|');
                    for (int i = 0; i < refs.Length; i++)
                    {
                        var f = refs[i].Split(':');
                        if (f.Length >= 4)
                        {
                            int li, so;
                            // A loop index or side override that fails to parse becomes 0.
                            int.TryParse(f[1], out li); int.TryParse(f[3], out so);
                            op.Geometry.Add(new GeomRef { BodyId = f[0], LoopIndex = li, Ring = f[2], SideOverride = so });
                        }
                    }
                    break;
                // Each type block breaks after handling the key, so a key reaches at most one
                // type's handlers.
                default:
                    var c = op as ContourOp;
                    if (c != null)
                    {
                        if (key == "Passes") LoadPasses(c.Passes, val, inv);
                        else if (key == "Tabs") LoadTabs(c.Tabs, val, inv);
                        else if (key == "Linking") LoadLinking(c.Linking, val, inv);
                        else if (key == "SmartStart") c.SmartStart = (val == "1");
                        break;
                    }
                    var pk = op as PocketOp;
                    if (pk != null)
                    {
                        if (key == "Passes") LoadPasses(pk.Passes, val, inv);
                        else if (key == "Linking") LoadLinking(pk.Linking, val, inv);
                        else if (key == "Stepover") double.TryParse(val, NumberStyles.Float, inv, out pk.StepoverFrac);
                        break;
                    }
                    var fc = op as FaceOp;
                    if (fc != null)
                    {
                        if (key == "Passes") LoadPasses(fc.Passes, val, inv);
                        else if (key == "Stepover") double.TryParse(val, NumberStyles.Float, inv, out fc.StepoverFrac);
                        else if (key == "AlongY") fc.AlongY = (val == "1");
                        else if (key == "BothWays") fc.BothWays = (val == "1");
                        break;
                    }
                    var bo = op as BoreOp;
                    if (bo != null)
                    {
                        if (key == "Pitch") double.TryParse(val, NumberStyles.Float, inv, out bo.PitchMm);
                        else if (key == "FinishBottom") bo.FinishBottom = (val == "1");
                        else if (key == "Climb") bo.Climb = (val == "1");
                        break;
                    }
                    var cir = op as CircularOp;
                    if (cir != null)
                    {
                        if (key == "Passes") LoadPasses(cir.Passes, val, inv);
                        else if (key == "Dia") double.TryParse(val, NumberStyles.Float, inv, out cir.DiameterMm);
                        else if (key == "Stepover") double.TryParse(val, NumberStyles.Float, inv, out cir.StepoverFrac);
                        else if (key == "Pitch") double.TryParse(val, NumberStyles.Float, inv, out cir.PitchMm);
                        break;
                    }
                    var dr = op as DrillOp;
                    if (dr != null)
                    {
                        if (key == "Peck") double.TryParse(val, NumberStyles.Float, inv, out dr.PeckMm);
                        else if (key == "FullRetract") dr.FullRetract = (val == "1");
                        else if (key == "Dwell") double.TryParse(val, NumberStyles.Float, inv, out dr.DwellSec);
                        break;
                    }
                    var tr = op as TraceOp;
                    if (tr != null)
                    {
                        if (key == "Passes") LoadPasses(tr.Passes, val, inv);
                        else if (key == "Linking") LoadLinking(tr.Linking, val, inv);
                        else if (key == "SlotWidth") double.TryParse(val, NumberStyles.Float, inv, out tr.SlotWidthMm);
                        break;
                    }
                    var ch = op as ChamferOp;
                    if (ch != null)
                    {
                        if (key == "Linking") LoadLinking(ch.Linking, val, inv);
                        else if (key == "Width") double.TryParse(val, NumberStyles.Float, inv, out ch.WidthMm);
                        else if (key == "TipOffset") double.TryParse(val, NumberStyles.Float, inv, out ch.TipOffsetMm);
                        else if (key == "Climb") ch.Climb = (val == "1");
                    }
                    // Reached for ChamferOp and for op types with no block here, whose extra keys
                    // are ignored.
                    break;
            }
        }

        /// <summary>
        /// Booleans come back as values above 0.5 and counts are cast to int. A line with fewer
        /// than twelve values leaves the passes unchanged.
        /// </summary>
        static void LoadPasses(OpPasses p, string val, CultureInfo inv)
        {
            var n = Nums(val, inv);
            if (n.Length < 12) return;
            p.Climb = n[0] > 0.5; p.MultipleDepths = n[1] > 0.5; p.StepdownMm = n[2]; p.FinishStepdownMm = n[3];
            p.FinishPasses = (int)n[4]; p.FinishStepoverMm = n[5]; p.RepeatFinishAllDepths = n[6] > 0.5;
            p.RoughPasses = (int)n[7]; p.RoughStepoverMm = n[8]; p.RadialStockMm = n[9]; p.AxialStockMm = n[10]; p.ArcFitTolMm = n[11];
        }
        /// <summary>
        /// Needs all eight values, in the order SaveTabs wrote them; otherwise the tabs are left as
        /// they were.
        /// </summary>
        static void LoadTabs(OpTabs t, string val, CultureInfo inv)
        {
            var n = Nums(val, inv);
            if (n.Length < 8) return;
            t.Enabled = n[0] > 0.5; t.Triangle = n[1] > 0.5; t.WidthMm = n[2]; t.HeightMm = n[3];
            t.ByDistance = n[4] > 0.5; t.Count = (int)n[5]; t.DistanceMm = n[6]; t.Smart = n[7] > 0.5;
        }
        /// <summary>
        /// Entry is cast to int, and flags are true above 0.5; a short line changes nothing.
        /// </summary>
        static void LoadLinking(OpLinking l, string val, CultureInfo inv)
        {
            var n = Nums(val, inv);
            if (n.Length < 12) return;
            l.Entry = (int)n[0]; l.RampAngleDeg = n[1]; l.LeadIn = n[2] > 0.5; l.LeadInRadiusMm = n[3]; l.LeadInSweepDeg = n[4]; l.LeadInExtMm = n[5];
            l.LeadOutSame = n[6] > 0.5; l.LeadOut = n[7] > 0.5; l.LeadOutRadiusMm = n[8]; l.LeadOutSweepDeg = n[9]; l.LeadOutExtMm = n[10]; l.KeepToolDown = n[11] > 0.5;
        }
        /// <summary>
        /// Returns one value per ';' field, with any field that fails to parse as 0, so the
        /// callers' length checks count fields, not valid numbers.
        /// </summary>
        static double[] Nums(string val, CultureInfo inv)
        {
            var f = val.Split(';');
            var r = new double[f.Length];
            for (int i = 0; i < f.Length; i++) double.TryParse(f[i], NumberStyles.Float, inv, out r[i]);
            return r;
        }
    }
}
