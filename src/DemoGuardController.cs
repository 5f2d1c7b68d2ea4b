/*
 * Wraps another IMotionController and forwards reads, polling, events, halt, e-stop, jog-stop and
 * feed-hold calls to it. Calls that would move axes, run a program, drive the spindle or I/O, or
 * write offsets, tools or configuration go to Refuse instead of the wrapped controller. Refuse
 * records the demo message as LastError and logs the call's name. Zero-rate jog and wind requests
 * and preview runs are let through, so motion can still be stopped and the 3D view still fills.
 */
using System;
using System.Collections.Generic;
using TorveFen.GCode;

namespace TorveFen
{
    /// <summary>
    /// Wraps any controller for UI development without enabling machine outputs.
    /// Spindle, I/O, motion, offsets and configuration writes are suppressed
    /// in this lower layer, not merely hidden by the form.
    /// </summary>
    public sealed class DemoGuardController : IMotionController, IDisposable
    {
        /// <summary>
        /// The wrapped controller. Dispose passes straight through to it, so disposing this guard
        /// also disposes the controller it wraps.
        /// </summary>
        private readonly IMotionController _m;
        /// <summary>
        /// Only Refuse assigns this, and nothing here resets it. After the first refusal, LastError
        /// reports the demo message in place of the wrapped controller's own error.
        /// </summary>
        private string _lastError = "";
        private const string Blocked = "DEMO MODE — motion and outputs are disabled. " +
            "Restart without TORVEFEN_UIDEMO to run the machine.";

        public DemoGuardController(IMotionController real)
        {
            _m = real;
            // Each inner event is re-raised on this wrapper's matching event, so subscribers of
            // the guard get progress, completion and path updates, including those from a preview
            // run. Copying the handler to a local before the null check avoids a null call if the
            // last subscriber leaves in between.
            _m.ExecLineChanged += l => { var h = ExecLineChanged; if (h != null) h(l); };
            _m.RunCompleted += (k, s, e) => { var h = RunCompleted; if (h != null) h(k, s, e); };
            _m.PathUpdated += (s, p) => { var h = PathUpdated; if (h != null) h(s, p); };
            _m.RunFromLinePlanReady += (p, e) => { var h = RunFromLinePlanReady; if (h != null) h(p, e); };
        }

        /// <summary>
        /// Always returns false, so bool members can simply return Refuse(...) and void members
        /// discard the result.
        /// </summary>
        private bool Refuse(string what)
        {
            _lastError = Blocked;
            StartupLog.Write("demo guard: blocked " + what);
            return false;
        }

        public bool Ready { get { return _m.Ready; } }
        public bool Connect() { return _m.Connect(); }
        public MachineSnapshot Poll() { return _m.Poll(); }
        public MachineSnapshot PollPositions(MachineSnapshot last) { return _m.PollPositions(last); }
        public RunKind ActiveRun { get { return _m.ActiveRun; } }
        public bool IsExecuting { get { return _m.IsExecuting; } }
        public string LastError { get { return _lastError.Length > 0 ? _lastError : _m.LastError; } }
        public int LastCompletionLine { get { return _m.LastCompletionLine; } }
        public int PhysExecLine { get { return _m.PhysExecLine; } }
        public double ActualFeedMmMin { get { return _m.ActualFeedMmMin; } }
        public event Action<int> ExecLineChanged;
        public event Action<RunKind, int, string> RunCompleted;
        public event Action<List<PathSeg>, double> PathUpdated;
        public event Action<RunFromLinePlan, string> RunFromLinePlanReady;
        public bool HomingSupported { get { return _m.HomingSupported; } }
        public bool AxisHomeSupported(int axis) { return _m.AxisHomeSupported(axis); }
        public bool WindSupported { get { return _m.WindSupported; } }
        public double GetFeedOverride() { return _m.GetFeedOverride(); }
        public double GetSpindleOverride() { return _m.GetSpindleOverride(); }
        public double GetProgrammedFeed() { return _m.GetProgrammedFeed(); }
        public double GetProgrammedS() { return _m.GetProgrammedS(); }
        public double[] GetFixtureOffsetsMm(int fixture) { return _m.GetFixtureOffsetsMm(fixture); }
        public double[] GetAxisOffsetsMm() { return _m.GetAxisOffsetsMm(); }
        public bool ProbeConfigured { get { return _m.ProbeConfigured; } }
        /// <summary>
        /// The probe-sequence flag is forwarded in both directions, unlike SpindleCmdRpm below,
        /// whose setter is refused.
        /// </summary>
        public bool ProbeSequenceActive { get { return _m.ProbeSequenceActive; } set { _m.ProbeSequenceActive = value; } }
        public List<PathSeg> GetPathSnapshot(ref int rev, out double planSecs)
        { return _m.GetPathSnapshot(ref rev, out planSecs); }

        public void Dispose() { _m.Dispose(); }
        public void StopAllJogs() { _m.StopAllJogs(); }
        /// <summary>
        /// Halt and EStop are forwarded unchanged, so stop requests still reach the controller in
        /// demo mode.
        /// </summary>
        public void Halt() { _m.Halt(); }
        public void EStop() { _m.EStop(); }
        public bool FeedHoldToggle() { return _m.FeedHoldToggle(); }
        public void CancelRunFromLinePlan() { _m.CancelRunFromLinePlan(); }
        public void SetAxisJog(int axis, double inchPerSec, JogSource source)
        {
            // A zero rate is a stop and is forwarded, so a jog already running can still be ended.
            // Any non-zero rate is refused.
            if (inchPerSec == 0) _m.SetAxisJog(axis, 0, source);
            else Refuse("SetAxisJog");
        }
        public void StepMove(int axis, int dir, double distMm) { Refuse("StepMove"); }
        public bool HomeAxis(int axis) { return Refuse("HomeAxis"); }
        public bool HomeAll() { return Refuse("HomeAll"); }
        public bool Run(string file, int startLine, RunKind kind, int endLine = -1,
            Func<double[], string> finalGate = null)
        {
            // A preview run is let through so the 3D view works in demo;
            // every other run kind is refused.
            if (kind == RunKind.Preview)
                return _m.Run(file, startLine, kind, endLine);
            return Refuse("Run(" + kind + ")");
        }
        public bool RunGCodeLine(string line) { return Refuse("RunGCodeLine"); }
        public bool SetWindRate(double f)
        {
            // Zero means stop. Anything else is a move.
            if (f == 0) return _m.SetWindRate(0);
            return Refuse("SetWindRate");
        }
        public void SetFeedOverride(double factor) { Refuse("SetFeedOverride"); }
        public void SetRapidOverride(double factor) { Refuse("SetRapidOverride"); }
        /// <summary>
        /// Reading the commanded RPM comes from the wrapped controller. Writing it is refused, and
        /// the new value is dropped.
        /// </summary>
        public double SpindleCmdRpm { get { return _m.SpindleCmdRpm; } set { Refuse("SpindleCmdRpm"); } }
        public void SpindleToggle(bool currentlyOn, bool ccw) { Refuse("SpindleToggle"); }
        public void ApplySpindleOverride(double factor, bool running) { Refuse("ApplySpindleOverride"); }
        public void SetIoBit(int bit, bool on) { Refuse("SetIoBit"); }
        public void ToolChangeAck() { Refuse("ToolChangeAck"); }
        public void InvokeAction(int index) { Refuse("InvokeAction"); }
        public bool SetWorkOffsets(int mask, double[] t, bool zero) { return Refuse("SetWorkOffsets"); }
        public void PushToolTable(IList<ToolRow> rows) { Refuse("PushToolTable"); }
        public void ApplyLiveConfig() { Refuse("ApplyLiveConfig"); }
        public void ReapplyWiring() { Refuse("ReapplyWiring"); }
        public bool SetActiveFixture(int index) { return Refuse("SetActiveFixture"); }
        public bool SetFixtureOffsetsMm(int fixture, double[] o) { return Refuse("SetFixtureOffsetsMm"); }
        public bool SetAxisOffsetsMm(double[] mm) { return Refuse("SetAxisOffsetsMm"); }
        public void PushSoftLimits() { Refuse("PushSoftLimits"); }
        public bool BeginRunFromLinePlan(string file, int line, double safeZMachineMm = double.NaN)
        { return Refuse("BeginRunFromLinePlan"); }
        public bool ExecuteRunFromLine(RunFromLinePlan plan, Func<double[], string> finalGate = null)
        { return Refuse("ExecuteRunFromLine"); }
        /// <summary>
        /// Members that report failure as a string return the demo message itself, the same text
        /// LastError now gives.
        /// </summary>
        public string MachineMoveAndWait(int a, double t, double v, Func<bool> abort)
        { Refuse("MachineMoveAndWait"); return Blocked; }
        public string ClearFeedHoldForRetract(int timeoutMs)
        { Refuse("ClearFeedHoldForRetract"); return Blocked; }
        /// <summary>
        /// Both out values must be assigned before returning, so the contact positions come back as
        /// 0 alongside the refusal text.
        /// </summary>
        public string ProbeZDownAndWait(double maxDistMm, double feedMmMin,
            out double contactMachineZmm, out double contactWorkZmm, Func<bool> abort)
        { contactMachineZmm = 0; contactWorkZmm = 0; Refuse("ProbeZDownAndWait"); return Blocked; }
    }
}
