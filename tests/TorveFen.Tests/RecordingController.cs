using System;
using System.Collections.Generic;
using System.Threading;
using TorveFen.GCode;

namespace TorveFen.Tests
{
    /// <summary>Records what a screen or the pendant asks of the motion controller; reports a
    /// connected, idle machine.</summary>
    internal sealed class RecordingController : IMotionController
    {
        /// <summary>
        /// Each entry is "axis dir distance", with the distance formatted in the invariant culture.
        /// </summary>
        public readonly List<string> Steps = new List<string>();
        /// <summary>
        /// Item1 is the axis, Item2 the velocity in inches per second, and Item3 who asked for the
        /// jog.
        /// </summary>
        public readonly List<Tuple<int, double, JogSource>> Jogs = new List<Tuple<int, double, JogSource>>();
        /// <summary>
        /// This holds the action indexes passed to InvokeAction, in call order.
        /// </summary>
        public readonly List<int> Invoked = new List<int>();
        /// <summary>
        /// These counters are raised with Interlocked.Increment and read as plain fields by the
        /// tests.
        /// </summary>
        public int StopAll, EStops;
        /// <summary>
        /// This backs IsExecuting, so a test can make the controller report a running program.
        /// </summary>
        public bool Executing;

        public void SetAxisJog(int axis, double inchPerSec, JogSource source) { lock (Jogs) Jogs.Add(Tuple.Create(axis, inchPerSec, source)); }
        public void StepMove(int axis, int dir, double distMm) { lock (Steps) Steps.Add(axis + " " + dir + " " + distMm.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        public void StopAllJogs() { Interlocked.Increment(ref StopAll); }
        public void EStop() { Interlocked.Increment(ref EStops); }

        public bool Ready { get { return true; } }
        public bool Connect() { return true; }
        /// <summary>
        /// Each call returns a new snapshot with only Connected set.
        /// </summary>
        public MachineSnapshot Poll() { return new MachineSnapshot { Connected = true }; }
        /// <summary>
        /// The previous snapshot is returned unchanged, so positions never move.
        /// </summary>
        public MachineSnapshot PollPositions(MachineSnapshot last) { return last; }
        public RunKind ActiveRun { get { return RunKind.None; } }
        public bool IsExecuting { get { return Executing; } }
        public string LastError { get { return ""; } }
        public int LastCompletionLine { get { return 0; } }
        public int PhysExecLine { get { return 0; } }
        public double ActualFeedMmMin { get { return 0; } }
        /// <summary>
        /// These empty accessors drop subscribers, so none of the controller events ever fires.
        /// </summary>
        public event Action<int> ExecLineChanged { add { } remove { } }
        public event Action<RunKind, int, string> RunCompleted { add { } remove { } }
        public event Action<List<PathSeg>, double> PathUpdated { add { } remove { } }
        public event Action<RunFromLinePlan, string> RunFromLinePlanReady { add { } remove { } }
        public bool HomingSupported { get { return true; } }
        public bool AxisHomeSupported(int axis) { return true; }
        public bool WindSupported { get { return false; } }
        public double GetFeedOverride() { return 1; }
        public double GetSpindleOverride() { return 1; }
        public double GetProgrammedFeed() { return 0; }
        public double GetProgrammedS() { return 0; }
        /// <summary>
        /// A new six-element zero array is returned on each call, so callers can change it freely.
        /// </summary>
        public double[] GetFixtureOffsetsMm(int fixture) { return new double[6]; }
        public double[] GetAxisOffsetsMm() { return new double[6]; }
        public bool ProbeConfigured { get { return false; } }
        public bool ProbeSequenceActive { get; set; }
        /// <summary>
        /// rev is left as passed in, and the path is always empty with zero plan time.
        /// </summary>
        public List<PathSeg> GetPathSnapshot(ref int rev, out double planSecs) { planSecs = 0; return new List<PathSeg>(); }
        public void Halt() { }
        public bool FeedHoldToggle() { return false; }
        public void CancelRunFromLinePlan() { }
        /// <summary>
        /// The homing, run and offset calls below return false, so callers see every such request
        /// fail.
        /// </summary>
        public bool HomeAxis(int axis) { return false; }
        public bool HomeAll() { return false; }
        public bool Run(string file, int startLine, RunKind kind, int endLine = -1, Func<double[], string> finalGate = null) { return false; }
        public bool RunGCodeLine(string line) { return false; }
        public bool SetWindRate(double f) { return false; }
        public void SetFeedOverride(double factor) { }
        public void SetRapidOverride(double factor) { }
        public double SpindleCmdRpm { get; set; }
        public void SpindleToggle(bool currentlyOn, bool ccw) { }
        public void ApplySpindleOverride(double factor, bool running) { }
        public void SetIoBit(int bit, bool on) { }
        public void ToolChangeAck() { }
        public void InvokeAction(int index) { Invoked.Add(index); }
        public bool SetWorkOffsets(int mask, double[] t, bool zero) { return false; }
        public void PushToolTable(IList<ToolRow> rows) { }
        public void ApplyLiveConfig() { }
        public void ReapplyWiring() { }
        public bool SetActiveFixture(int index) { return false; }
        public bool SetFixtureOffsetsMm(int fixture, double[] o) { return false; }
        public bool SetAxisOffsetsMm(double[] mm) { return false; }
        public void PushSoftLimits() { }
        public bool BeginRunFromLinePlan(string file, int line, double safeZMachineMm = double.NaN) { return false; }
        public bool ExecuteRunFromLine(RunFromLinePlan plan, Func<double[], string> finalGate = null) { return false; }
        /// <summary>
        /// The wait-style calls return null and do nothing.
        /// </summary>
        public string MachineMoveAndWait(int a, double t, double v, Func<bool> abort) { return null; }
        public string ClearFeedHoldForRetract(int timeoutMs) { return null; }
        public string ProbeZDownAndWait(double maxDistMm, double feedMmMin, out double contactMachineZmm, out double contactWorkZmm, Func<bool> abort)
        { contactMachineZmm = contactWorkZmm = 0; return null; }
        public void Dispose() { }
    }
}
