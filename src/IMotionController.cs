/*
 * Declares the contract every motion backend meets for the rest of the program, along with the
 * small enums and plan classes that travel with it. Callers read machine state through properties
 * and the two poll methods that return a MachineSnapshot. They command motion, spindle, I/O,
 * offsets and runs through the methods. They learn of line changes, finished runs, path updates
 * and ready run-from-line plans through four events. Because the interface extends IDisposable,
 * whoever holds a backend disposes it.
 */
using System;
using System.Collections.Generic;
using TorveFen.GCode;

namespace TorveFen
{
    /// <summary>
    /// The motion backend the program drives: KflopController for a real board,
    /// DemoGuardController wrapped around it for TORVEFEN_UIDEMO.
    /// </summary>
    public interface IMotionController : IDisposable
    {
        bool Ready { get; }
        bool Connect();
        MachineSnapshot Poll();
        MachineSnapshot PollPositions(MachineSnapshot last);
        RunKind ActiveRun { get; }
        bool IsExecuting { get; }
        string LastError { get; }
        int LastCompletionLine { get; }
        int PhysExecLine { get; }
        double ActualFeedMmMin { get; }
        event Action<int> ExecLineChanged;
        event Action<RunKind, int, string> RunCompleted;
        event Action<List<PathSeg>, double> PathUpdated;
        event Action<RunFromLinePlan, string> RunFromLinePlanReady;
        bool HomingSupported { get; }
        bool AxisHomeSupported(int axis);
        bool WindSupported { get; }
        double GetFeedOverride();
        double GetSpindleOverride();
        double GetProgrammedFeed();
        double GetProgrammedS();
        double[] GetFixtureOffsetsMm(int fixture);
        double[] GetAxisOffsetsMm();
        bool ProbeConfigured { get; }
        bool ProbeSequenceActive { get; set; }
        /// <summary>
        /// The revision is passed by reference, so the implementation can both read the caller's
        /// value and update it, while planSecs is always assigned on return.
        /// </summary>
        List<PathSeg> GetPathSnapshot(ref int rev, out double planSecs);
        void StopAllJogs();
        void Halt();
        void EStop();
        bool FeedHoldToggle();
        void CancelRunFromLinePlan();
        void SetAxisJog(int axis, double inchPerSec, JogSource source);
        void StepMove(int axis, int dir, double distMm);
        bool HomeAxis(int axis);
        bool HomeAll();
        /// <summary>
        /// endLine defaults to -1 and finalGate to null, so a plain run needs only the file, start
        /// line and kind.
        /// </summary>
        bool Run(string file, int startLine, RunKind kind, int endLine = -1, Func<double[], string> finalGate = null);
        bool RunGCodeLine(string line);
        bool SetWindRate(double f);
        void SetFeedOverride(double factor);
        void SetRapidOverride(double factor);
        double SpindleCmdRpm { get; set; }
        void SpindleToggle(bool currentlyOn, bool ccw);
        void ApplySpindleOverride(double factor, bool running);
        void SetIoBit(int bit, bool on);
        void ToolChangeAck();
        void InvokeAction(int index);
        bool SetWorkOffsets(int mask, double[] t, bool zero);
        void PushToolTable(IList<ToolRow> rows);
        void ApplyLiveConfig();
        void ReapplyWiring();
        bool SetActiveFixture(int index);
        bool SetFixtureOffsetsMm(int fixture, double[] o);
        bool SetAxisOffsetsMm(double[] mm);
        void PushSoftLimits();
        /// <summary>
        /// safeZMachineMm defaults to NaN, which compares unequal to every number, so an omitted
        /// height stays distinguishable from any real one.
        /// </summary>
        bool BeginRunFromLinePlan(string file, int line, double safeZMachineMm = double.NaN);
        bool ExecuteRunFromLine(RunFromLinePlan plan, Func<double[], string> finalGate = null);
        string MachineMoveAndWait(int a, double t, double v, Func<bool> abort);
        string ClearFeedHoldForRetract(int timeoutMs);
        /// <summary>
        /// Both contact heights are out parameters, so every implementation must assign them on
        /// every return path, failures included.
        /// </summary>
        string ProbeZDownAndWait(double maxDistMm, double feedMmMin,
            out double contactMachineZmm, out double contactWorkZmm, Func<bool> abort);
    }

    /// <summary>What the interpreter is running; None when idle.</summary>
    public enum RunKind { None, Job, Mdi, Preview, Homing }

    /// <summary>Who asked for a jog.</summary>
    public enum JogSource { Panel, Pendant }

    /// <summary>Where clearing a stop stands.</summary>
    public enum StopClearStep { Ready, Wait, ClearLatch }

    /// <summary>What soft-limit recovery may do.</summary>
    public enum SlrKind { None, Recover, Refuse, NotEnabled }

    /// <summary>One axis move back inside the soft limits.</summary>
    public sealed class SlrAxisMove
    {
        public int Axis;
        public double TargetMm;
    }

    /// <summary>The soft-limit recovery plan SoftLimitRecovery.Plan returns.</summary>
    public sealed class SlrPlan
    {
        /// <summary>
        /// On a new plan Kind is SlrKind.None, the enum's first member.
        /// </summary>
        public SlrKind Kind;
        /// <summary>
        /// BadAxis starts at -1 rather than 0, so a plan that never names an axis cannot be
        /// mistaken for one about axis 0.
        /// </summary>
        public int BadAxis = -1;
        public double OverMm;
        /// <summary>
        /// Moves starts as an empty list, so a fresh plan can be enumerated or appended to without
        /// a null check.
        /// </summary>
        public List<SlrAxisMove> Moves = new List<SlrAxisMove>();
    }
}
