using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using KMotion_dotNet;
using TorveFen.GCode;
using Xunit;

namespace TorveFen.Tests
{
    /// <summary>The controller jobs through ControllerFactory → KflopController → the simulated board,
    /// on a temp copy of the stand-in KMotion install.</summary>
    public class ControllerTests : IDisposable
    {
        private readonly string _install = Path.Combine(Path.GetTempPath(), "tf-kmotion-" + Guid.NewGuid().ToString("N"));
        private HelmSettings _cfg;
        private IMotionController _m;
        private readonly List<string> _done = new List<string>();

        public ControllerTests()
        {
            Simulation.BoardCount = 1;
            Simulation.ProbeContactZmm = -25;
            string src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kmotion-install");
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                string dst = Path.Combine(_install, f.Substring(src.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                File.Copy(f, dst);
            }
        }

        public void Dispose()
        {
            if (_m != null) _m.Dispose();
            // The simulated machine is process-wide: leave it as the other classes expect it.
            Simulation.BoardCount = 1;
            Simulation.ProbeContactZmm = -25;
            try { Directory.Delete(_install, true); } catch { }
        }

        private static bool WaitFor(Func<bool> cond, int ms = 20000)
        {
            for (int waited = 0; !cond(); waited += 20)
            {
                if (waited >= ms) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        // The program's start: settings → factory → controller, fresh data files, first poll.
        private IMotionController Connect(Action<HelmSettings> setup = null, bool init = true)
        {
            _cfg = new HelmSettings { KMotionInstallDir = _install };
            if (setup != null) setup(_cfg);
            foreach (string f in new[] { "emc.var", "Tool.tbl" }) File.Delete(Path.Combine(_cfg.DataDir, f));
            string error;
            _m = ControllerFactory.Create(_cfg, out error);
            Assert.True(_m != null, error);
            _m.RunCompleted += (kind, status, err) => { lock (_done) _done.Add(kind + " " + status + " " + err); };
            Assert.True(WaitFor(() => _m.Ready));
            if (init)
            {
                _m.InvokeAction(HelmSettings.ActionIndexInit);
                Assert.True(WaitFor(() => _m.Poll().En[2]));
            }
            return _m;
        }

        private string[] Done() { lock (_done) return _done.ToArray(); }

        // Idle again, with this many run completions reported so far.
        private void WaitIdle(int completions = 1)
        {
            Assert.True(WaitFor(() => !_m.IsExecuting && Done().Length >= completions, 30000), "still executing");
        }

        private string WriteProgram(params string[] lines)
        {
            string path = Path.Combine(_install, "part.ngc");
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void ConnectFindsTheBoardAndInitEnablesTheDrives()
        {
            Connect(null, false);
            MachineSnapshot s = _m.Poll();
            Assert.True(s.Connected);
            Assert.Equal("KFLOP 0xA1B2", s.BoardId);
            Assert.False(s.En[0]);
            Assert.Equal(1, s.FixtureIndex);
            Assert.True(s.MetricMode);

            _m.InvokeAction(HelmSettings.ActionIndexInit);
            Assert.True(WaitFor(() => { var p = _m.Poll(); return p.En[0] && p.En[1] && p.En[2] && !p.En[3]; }));
        }

        [Fact]
        public void ContinuousJogMovesAnAxisAndStops()
        {
            Connect();
            for (int i = 0; i < 6; i++) { _m.SetAxisJog(0, 1.0, JogSource.Panel); Thread.Sleep(50); }
            double moving = _m.Poll().MachPos[0];
            Assert.True(moving > 4, "X at " + moving);
            _m.SetAxisJog(0, 0, JogSource.Panel);
            Thread.Sleep(60);
            double stopped = _m.Poll().MachPos[0];
            Thread.Sleep(150);
            Assert.Equal(stopped, _m.Poll().MachPos[0], 6);

            // a jog nobody re-asserts is stopped by the host's dead-man guard
            _m.SetAxisJog(1, -1.0, JogSource.Pendant);
            double y = 0, after = 0;
            Assert.True(WaitFor(() =>
            {
                y = _m.Poll().MachPos[1];
                Thread.Sleep(150);
                after = _m.Poll().MachPos[1];
                return y < -5 && y == after;
            }), "Y still moving: " + y + " then " + after);
            Assert.True(y < -5);
            Assert.Equal(y, after, 6);
        }

        [Fact]
        public void StepMovesByTheStepAndChainsQuickSteps()
        {
            Connect();
            _m.StepMove(0, 1, 10);
            Assert.True(WaitFor(() => Math.Abs(_m.Poll().MachPos[0] - 10) < 1e-3));
            _m.StepMove(2, -1, 1);
            _m.StepMove(2, -1, 1);
            _m.StepMove(2, -1, 0.5);
            Assert.True(WaitFor(() => Math.Abs(_m.Poll().MachPos[2] + 2.5) < 1e-3));
        }

        [Fact]
        public void HomeAllBringsTheAxesHomeAndMarksThemHomed()
        {
            Connect(c =>
            {
                for (int a = 0; a < 3; a++) c.HomeAxisEnabled[a] = true;
                c.HomeBit[0] = 137; c.HomeBit[1] = 136; c.HomeBit[2] = 138;
            });
            Assert.True(_m.HomingSupported);
            _m.StepMove(0, 1, 6);
            _m.StepMove(2, -1, 4);
            Assert.True(WaitFor(() => Math.Abs(_m.Poll().MachPos[2] + 4) < 1e-3));
            Assert.False(_m.Poll().Homed[0]);

            Assert.True(_m.HomeAll());
            Assert.False(_m.HomeAxis(0));
            Assert.Contains("already running", _m.LastError);
            WaitIdle();
            Assert.Equal(new[] { "Homing 0 " }, Done());
            MachineSnapshot s = _m.Poll();
            Assert.True(s.Homed[0] && s.Homed[1] && s.Homed[2]);
            for (int a = 0; a < 3; a++) Assert.Equal(0, s.MachPos[a], 3);
        }

        [Fact]
        public void MdiRapidMovesToItsTarget()
        {
            Connect();
            Assert.True(_m.RunGCodeLine("G21 G90 G0 X12 Y-3 Z-2"));
            Assert.Equal(RunKind.Mdi, _m.ActiveRun);
            WaitIdle();
            Assert.Equal(new[] { "Mdi 0 " }, Done());
            MachineSnapshot s = _m.Poll();
            Assert.Equal(12, s.Pos[0], 3);
            Assert.Equal(-3, s.Pos[1], 3);
            Assert.Equal(-2, s.Pos[2], 3);
        }

        [Fact]
        public void ThreeLineFileRunsToCompletionOnceWithLineEvents()
        {
            Connect();
            var lines = new List<int>();
            List<PathSeg> path = null;
            _m.ExecLineChanged += l => { lock (lines) lines.Add(l); };
            _m.PathUpdated += (segs, secs) => path = segs;
            string file = WriteProgram("G21 G90", "G1 X5 Y5 F3000", "G0 X0 Y0");
            Assert.True(_m.Run(file, 0, RunKind.Job));
            WaitIdle();
            Thread.Sleep(200);
            Assert.Equal(new[] { "Job 0 " }, Done());
            Assert.Equal(new[] { 0, 1, 2 }, lines.ToArray());
            Assert.Equal(3, _m.LastCompletionLine);
            Assert.NotNull(path);
            PathSeg feed = path.Find(p => p.Line == 1), rapid = path.Find(p => p.Line == 2);
            Assert.False(feed.Rapid);
            Assert.Equal(5f, feed.X1, 3);
            Assert.Equal(5f, feed.Y1, 3);
            Assert.True(rapid.Rapid);
            Assert.Equal(0f, rapid.X1, 3);
            Assert.Equal(0, _m.Poll().Pos[1], 3);
        }

        [Fact]
        public void FeedHoldHoldsAndResumes()
        {
            Connect();
            string file = WriteProgram("G21 G90", "G1 X20 F900");
            Assert.True(_m.Run(file, 0, RunKind.Job));
            Assert.True(WaitFor(() => _m.Poll().Pos[0] > 3));
            Assert.True(_m.FeedHoldToggle());
            Assert.True(WaitFor(() => _m.Poll().StopImmediateState == 2));
            double held = _m.Poll().Pos[0];
            Thread.Sleep(300);
            Assert.Equal(held, _m.Poll().Pos[0], 6);
            Assert.True(_m.IsExecuting);
            Assert.True(held < 20);

            Assert.True(_m.FeedHoldToggle());
            WaitIdle();
            Assert.Equal(new[] { "Job 0 " }, Done());
            Assert.Equal(20, _m.Poll().Pos[0], 3);
        }

        [Fact]
        public void WorkOffsetsAreSetReadBackAndKept()
        {
            Connect();
            Assert.True(_m.RunGCodeLine("G21 G90 G0 X10 Y20"));
            WaitIdle();
            Assert.True(_m.SetWorkOffsets(0x3, new double[6], true));
            MachineSnapshot s = _m.Poll();
            Assert.Equal(0, s.Pos[0], 3);
            Assert.Equal(10, s.MachPos[0], 3);
            double[] g92 = _m.GetAxisOffsetsMm();
            Assert.Equal(10, g92[0], 3);
            Assert.Equal(20, g92[1], 3);

            Assert.True(_m.SetFixtureOffsetsMm(2, new double[] { 1, 2, 3, 0, 0, 0 }));
            Assert.Equal(new double[] { 1, 2, 3, 0, 0, 0 }, _m.GetFixtureOffsetsMm(2));
            Assert.True(_m.SetActiveFixture(2));
            s = _m.Poll();
            Assert.Equal(2, s.FixtureIndex);
            Assert.Equal(-1, s.Pos[0], 3);
            Assert.Equal(-2, s.Pos[1], 3);

            string[] vars = File.ReadAllLines(Path.Combine(_cfg.DataDir, "emc.var"));
            Assert.Contains("5241\t1.000000", vars);
            Assert.Contains("5220\t2.000000", vars);
            Assert.Contains("5211\t10.000000", vars);
        }

        private sealed class HandAcquire : IToolAcquireStep
        {
            public readonly List<string> Log = new List<string>();
            public string Acquire(ToolRow tool) { Log.Add("in T" + tool.Slot); return ""; }
            public string Release(ToolRow tool) { Log.Add("out T" + tool.Slot); return ""; }
        }

        [Fact]
        public void ToolProbeSequenceMeasuresTheToolOnThePlate()
        {
            Connect(c =>
            {
                c.ProbeBit = 130;
                c.ToolProbeXMm = 30; c.ToolProbeYMm = 40; c.ToolProbeStartZMm = -2;
                c.ProbeMaxDistMm = 10; c.ProbeFeedMmMin = 600;
            });
            var hand = new HandAcquire();
            var seq = new ToolProbeSequence(_m, _cfg, hand);
            Assert.StartsWith("The tool probe position is not set", seq.Preflight(_m.Poll()));
            _cfg.ToolProbeSet = true;
            Assert.Null(seq.Preflight(_m.Poll()));

            Simulation.ProbeContactZmm = -6;
            double len;
            Assert.Equal("", seq.Run(new ToolRow { Slot = 2 }, null, null, out len));
            Assert.Equal(-6, len * 25.4, 3);
            Assert.Equal(new[] { "in T2", "out T2" }, hand.Log);
            Assert.False(_m.ProbeSequenceActive);
            MachineSnapshot s = _m.Poll();
            Assert.Equal(30, s.MachPos[0], 3);
            Assert.Equal(40, s.MachPos[1], 3);
            Assert.Equal(0, s.MachPos[2], 3);                // back at safe Z

            Simulation.ProbeContactZmm = double.NaN;
            Assert.StartsWith("No contact within 10 mm", seq.Run(new ToolRow { Slot = 2 }, null, null, out len));
            Simulation.ProbeContactZmm = 0;                   // the search start is already on the plate
            Assert.StartsWith("The probe was ALREADY TRIGGERED", seq.Run(new ToolRow { Slot = 2 }, null, null, out len));
            Assert.Equal(0, len);
        }

        [Fact]
        public void FactoryRefusesAnUnknownTypeAndAnInstallWithoutTheLibraries()
        {
            string error;
            Assert.Null(ControllerFactory.Create(new HelmSettings { ControllerType = "grbl", KMotionInstallDir = _install }, out error));
            Assert.Contains("Unknown controller type \"grbl\"", error);
            File.Delete(Path.Combine(_install, "KMotion", "Release", "KMotion_dotNet_Interop.dll"));
            Assert.Null(ControllerFactory.Create(new HelmSettings { ControllerType = " kogna ", KMotionInstallDir = _install }, out error));
            Assert.Contains("KMotion libraries were not found", error);
        }

        [Fact]
        public void WithoutABoardTheControllerStaysOfflineAndRefusesMotion()
        {
            Simulation.BoardCount = 0;
            Connect(null, false);
            Assert.Equal("No KMotion devices available.", _m.LastError);
            Assert.False(_m.Poll().Connected);
            Assert.False(_m.RunGCodeLine("G0 X1"));
            Assert.Contains("Axis map not on the board yet", _m.LastError);
            Assert.False(_m.HomeAll());
            Assert.Contains("No homing program configured", _m.LastError);
        }

        [Fact]
        public void DisabledDrivesAndBusyStatesAreRefusedAndStopHaltsARun()
        {
            Connect(c => { for (int a = 0; a < 3; a++) { c.HomeAxisEnabled[a] = true; c.HomeBit[a] = 136 + a; } }, false);
            Assert.Equal("X axis is not enabled — run INIT first.", _m.MachineMoveAndWait(0, 5, 10, null));
            Assert.True(_m.HomeAll());
            WaitIdle();
            Assert.StartsWith("Homing -1 Can't home — X, Y, Z are not enabled.", Done()[0]);

            _m.InvokeAction(HelmSettings.ActionIndexInit);
            Assert.True(WaitFor(() => _m.Poll().En[0]));
            Assert.False(_m.Run(Path.Combine(_install, "missing.ngc"), 0, RunKind.Job));
            Assert.StartsWith("Interpret failed to start", _m.LastError);
            Assert.False(_m.SetActiveFixture(0));
            Assert.Equal("Fixture index must be 1..9.", _m.LastError);

            Assert.True(_m.RunGCodeLine("G21 G90 G1 X50 F600"));
            Assert.True(WaitFor(() => _m.Poll().Pos[0] > 1));
            Assert.False(_m.RunGCodeLine("G0 X0"));
            Assert.False(_m.HomeAll());
            Assert.False(_m.SetFixtureOffsetsMm(1, new double[6]));
            Assert.Equal("Can't edit offsets while running.", _m.LastError);
            Assert.False(_m.SetActiveFixture(2));

            _m.Halt();
            WaitIdle(2);
            Assert.Equal("Mdi 1005 GCode Aborted", Done()[1]);
            double x = _m.Poll().Pos[0];
            Thread.Sleep(100);
            Assert.True(x < 50);
            Assert.Equal(x, _m.Poll().Pos[0], 6);
        }

        [Fact]
        public void DemoModeRefusesMotionButPreviewsTheProgram()
        {
            Connect();
            var demo = new DemoGuardController(_m);
            Assert.False(demo.RunGCodeLine("G0 X5"));
            Assert.StartsWith("DEMO MODE", demo.LastError);

            List<PathSeg> path = null;
            demo.PathUpdated += (segs, secs) => path = segs;
            string file = WriteProgram("G21 G90", "G0 X0 Y0", "G2 X10 Y0 I5 J0 F600", "M30");
            Assert.True(demo.Run(file, 0, RunKind.Preview));
            WaitIdle();
            Assert.Equal(new[] { "Preview 0 " }, Done());
            Assert.NotNull(path);
            List<PathSeg> arc = path.FindAll(p => p.Line == 2);
            Assert.True(arc.Count > 3);
            Assert.Equal(10f, arc[arc.Count - 1].X1, 3);
            float top = 0;
            foreach (PathSeg p in arc) top = Math.Max(top, p.Y1);
            Assert.Equal(5f, top, 2);                        // G2 from the left runs over the top
            Assert.Equal(0, _m.Poll().MachPos[0], 6);        // a preview moves nothing
        }

        [Fact]
        public void BoardChoiceIsAskedOnlyWhenTheBoardToDriveIsUnclear()
        {
            Simulation.BoardCount = 2;
            var k = (KflopController)Connect(null, false);
            Assert.True(k.BoardChoiceNeeded);
            Assert.Equal(new List<int> { Simulation.BoardId(0), Simulation.BoardId(1) }, k.DetectedBoards);
            Assert.True(_m.Poll().Connected);
            _m.Dispose();

            k = (KflopController)Connect(c => c.BoardId = Simulation.BoardId(1), false);
            Assert.False(k.BoardChoiceNeeded);
            Assert.Equal("KFLOP 0xA2B2", _m.Poll().BoardId);
            _m.Dispose();

            // the configured board is gone: with one board left it is used, with two the operator picks
            k = (KflopController)Connect(c => c.BoardId = 0x123456, false);
            Assert.True(k.BoardChoiceNeeded);
            Assert.False(_m.Poll().Connected);
            _m.Dispose();
            Simulation.BoardCount = 1;
            k = (KflopController)Connect(c => c.BoardId = 0x123456, false);
            Assert.False(k.BoardChoiceNeeded);
            Assert.Equal(Simulation.BoardId(0), k.ActiveBoardId);
            Assert.True(_m.Poll().Connected);
        }

        [Fact]
        public void RunFromLinePlansFromADryRunThenResumesAtTheLine()
        {
            Connect();
            string file = WriteProgram("G21 G90", "G0 Z5", "G0 X10 Y10", "G1 Z-1 F600", "G1 X20 F1200", "M30");
            RunFromLinePlan plan = null;
            string planErr = "none";
            _m.RunFromLinePlanReady += (p, e) => { planErr = e; plan = p; };
            Assert.True(_m.BeginRunFromLinePlan(file, 4));
            Assert.True(WaitFor(() => plan != null || planErr != "none"));
            Assert.Null(planErr);
            Assert.Equal(10, plan.StartXmm, 3);
            Assert.Equal(10, plan.StartYmm, 3);
            Assert.Equal(-1, plan.StartZmm, 3);
            Assert.Equal(600, plan.FeedMmMin, 3);
            Assert.Equal(0, _m.Poll().MachPos[0], 6);        // the dry run moved nothing

            var lines = new List<int>();
            _m.ExecLineChanged += l => { lock (lines) lines.Add(l); };
            Assert.True(_m.ExecuteRunFromLine(plan));
            WaitIdle();
            Assert.Equal(new[] { "Job 0 " }, Done());
            Assert.Equal(new[] { 4, 5 }, lines.ToArray());
            MachineSnapshot s = _m.Poll();
            Assert.Equal(20, s.Pos[0], 3);
            Assert.Equal(10, s.Pos[1], 3);
            Assert.Equal(-1, s.Pos[2], 3);
        }

        [Fact]
        public void SwitchProbeWindowShowsTheBoardsReadingOfTheHomeInputs()
        {
            var k = (KflopController)Connect(c => { c.HomeBit[0] = 137; c.HomeBit[1] = 136; }, false);
            // The window's timer starts in its constructor. Mono ties a timer to the message queue
            // its thread already has, else parks it until some window on some thread is activated
            // (Show does not): give this test thread its queue first, or the window never samples.
            System.Windows.Forms.Application.DoEvents();
            var form = new SwitchProbeForm(k, _cfg, 1.0);
            form.Show();
            Func<string, string> label = prefix =>
            {
                foreach (System.Windows.Forms.Control c in form.Controls)
                    if (c is System.Windows.Forms.Label && c.Text.StartsWith(prefix)) return c.Text;
                return null;
            };
            try
            {
                Assert.True(WaitFor(() => { System.Windows.Forms.Application.DoEvents(); return label("SETTLED ON : X=1  Y=1") != null; }));
                Assert.True(k.ProbeActive);
                Assert.StartsWith("First reads were already correct", label("First reads"));
                Assert.True(WaitFor(() => { System.Windows.Forms.Application.DoEvents(); return label("probe heartbeat ") != "probe heartbeat 0"; }));
            }
            finally { form.Close(); }   // a failed check leaves no window or ticking timer behind
            Assert.False(k.ProbeActive);
        }

        [Fact]
        public void StopDuringTheRunFromLineSpinUpKeepsTheJobFromStarting()
        {
            Connect(c => c.SpindleSpinupSec = 2);
            string file = WriteProgram("G21 G90 M3 S10000", "G1 X5 F600", "G1 X10");
            RunFromLinePlan plan = null;
            _m.RunFromLinePlanReady += (p, e) => plan = p;
            Assert.True(_m.BeginRunFromLinePlan(file, 2));
            Assert.True(WaitFor(() => plan != null));
            Assert.Equal(1, plan.SpindleDir);
            bool started = true;
            var run = new Thread(() => started = _m.ExecuteRunFromLine(plan));
            run.Start();
            Assert.True(WaitFor(() => _m.ProbeSequenceActive));   // spinning up
            Assert.True(WaitFor(() => _m.Poll().SpindleOn));      // the M3 program sets the output on a board tick
            _m.Halt();
            run.Join();
            Assert.False(started);
            Assert.StartsWith("Stopped during the spindle spin-up", _m.LastError);
            Assert.False(_m.IsExecuting);
            Assert.Equal(0, _m.Poll().MachPos[0], 6);
        }
    }
}
