/*
 * Drives the controller layer end to end against the simulated board. Each test copies the
 * kmotion-install folder beside the test assembly into a fresh temp directory and points new
 * settings at it. Connect then creates the controller through ControllerFactory, deletes emc.var
 * and Tool.tbl from the data folder, records every RunCompleted report in a locked list and waits
 * for Ready. Unless told not to, it also runs the INIT action and waits until axis index 2 reports
 * enabled. Tests read state only through Poll snapshots and WaitFor loops. The static Simulation
 * knobs (board count, probe contact height) are changed per test and restored in Dispose, because
 * the simulated machine is shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using KMotion_dotNet;
using Xunit;

namespace TorveFen.Tests
{
    /// <summary>The controller jobs through ControllerFactory → KflopController → the simulated board,
    /// on a temp copy of the stand-in KMotion install.</summary>
    public class ControllerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own GUID-named
        /// folder, and Dispose can delete the whole tree.
        /// </summary>
        private readonly string _install = Path.Combine(Path.GetTempPath(), "tf-kmotion-" + Guid.NewGuid().ToString("N"));
        private HelmSettings _cfg;
        private IMotionController _m;
        /// <summary>
        /// One entry per RunCompleted report, in the form "kind status error". Both the handler in
        /// Connect and Done take lock(_done), and Done hands out a copy.
        /// </summary>
        private readonly List<string> _done = new List<string>();

        public ControllerTests()
        {
            // Resets the shared simulation to one board whose probe touches at Z -25 mm. Tests
            // that need something else change these values after construction.
            Simulation.BoardCount = 1;
            Simulation.ProbeContactZmm = -25;
            // Mirrors every file under src into _install. Substring(src.Length + 1) removes the
            // source root and its separator, so src/KMotion/Release/x.dll becomes
            // KMotion/Release/x.dll under the temp folder.
            string src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kmotion-install");
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                string dst = Path.Combine(_install, f.Substring(src.Length + 1));
                // Creates each parent folder before copying, because File.Copy needs the target
                // directory to exist.
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                File.Copy(f, dst);
            }
        }

        public void Dispose()
        {
            // _m is null when a test never connected, as in the factory test.
            if (_m != null) _m.Dispose();
            // The simulated machine is process-wide: leave it as the other classes expect it.
            Simulation.BoardCount = 1;
            Simulation.ProbeContactZmm = -25;
            // Failures to delete are swallowed, so cleanup never hides the test's own result.
            try { Directory.Delete(_install, true); } catch { }
        }

        /// <summary>
        /// Checks cond every 20 ms. It returns true as soon as cond holds and false once the summed
        /// sleeps reach ms (20 s by default). Time is counted in sleeps, not on a clock, so time
        /// spent inside cond comes on top.
        /// </summary>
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
            // Kept in a field so a test can change settings after connecting, as the tool-probe
            // test does with ToolProbeSet.
            _cfg = new HelmSettings { KMotionInstallDir = _install };
            if (setup != null) setup(_cfg);
            // Gives every test an empty variable file and tool table. File.Delete does not throw
            // when the file is already absent.
            foreach (string f in new[] { "emc.var", "Tool.tbl" }) File.Delete(Path.Combine(_cfg.DataDir, f));
            string error;
            // On failure Create returns null and fills error, and the assert prints that message.
            _m = ControllerFactory.Create(_cfg, out error);
            Assert.True(_m != null, error);
            // The handler is attached before waiting for Ready. The recorded text is what tests
            // match, e.g. "Mdi 1005 GCode Aborted".
            _m.RunCompleted += (kind, status, err) => { lock (_done) _done.Add(kind + " " + status + " " + err); };
            // Ready is awaited even when init is false. Only INIT is skipped, which leaves the
            // drives disabled for the tests that check refusals.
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
            // Needs both the executing flag cleared and at least this many reports, within 30 s.
            // The count covers every report since Connect, so a test's second run waits for 2.
            Assert.True(WaitFor(() => !_m.IsExecuting && Done().Length >= completions, 30000), "still executing");
        }

        private string WriteProgram(params string[] lines)
        {
            // Always the same file inside the temp install, so Dispose removes it with the rest.
            string path = Path.Combine(_install, "part.ngc");
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void AJogNobodyReassertsIsStoppedByTheHostDeadManGuard()
        {
            Connect();
            // The pendant jog is set once and never refreshed by the test.
            _m.SetAxisJog(1, -1.0, JogSource.Pendant);
            double y = 0, after = 0;
            Assert.True(WaitFor(() =>
            {
                // Samples Y twice, 150 ms apart. The wait succeeds only once Y has passed -5 and
                // the two samples agree, meaning the jog stopped with no stop command from the
                // test.
                y = _m.Poll().MachPos[1];
                Thread.Sleep(150);
                after = _m.Poll().MachPos[1];
                return y < -5 && y == after;
            }, 3000), "Y still moving: " + y + " then " + after);
        }

        /// <summary>
        /// Logs each acquire and release by slot and returns "" for both. The test then checks that
        /// one measurement is wrapped by exactly one of each.
        /// </summary>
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
                // Plate at X30 Y40 with the search starting at Z -2. The search may go at most 10
                // mm down at 600 mm/min; the probe input number is used as given.
                c.ProbeBit = 130;
                c.ToolProbeXMm = 30; c.ToolProbeYMm = 40; c.ToolProbeStartZMm = -2;
                c.ProbeMaxDistMm = 10; c.ProbeFeedMmMin = 600;
            });
            var hand = new HandAcquire();
            var seq = new ToolProbeSequence(_m, _cfg, hand);
            // Preflight gives a message while ToolProbeSet is false and null once it is true.
            // Nothing else changes between the two calls.
            Assert.StartsWith("The tool probe position is not set", seq.Preflight(_m.Poll()));
            _cfg.ToolProbeSet = true;
            Assert.Null(seq.Preflight(_m.Poll()));

            // With contact at -6 mm, the length comes back in inches: -6 / 25.4 ≈ -0.2362, and
            // multiplying by Units.MmPerInch gives -6 again to three places.
            Simulation.ProbeContactZmm = -6;
            double len;
            Assert.Equal("", seq.Run(new ToolRow { Slot = 2 }, null, null, out len));
            Assert.Equal(-6, len * Units.MmPerInch, 3);
            Assert.Equal(new[] { "in T2", "out T2" }, hand.Log);
            Assert.False(_m.ProbeSequenceActive);
            MachineSnapshot s = _m.Poll();
            // After measuring, the machine stands over the plate position given in the settings.
            Assert.Equal(30, s.MachPos[0], 3);
            Assert.Equal(40, s.MachPos[1], 3);
            Assert.Equal(0, s.MachPos[2], 3);                // back at safe Z

            // NaN means the simulated probe never touches, so the full 10 mm search runs out and
            // the error names that distance.
            Simulation.ProbeContactZmm = double.NaN;
            Assert.StartsWith("No contact within 10 mm", seq.Run(new ToolRow { Slot = 2 }, null, null, out len));
            Simulation.ProbeContactZmm = 0;                   // the search start is already on the plate
            Assert.StartsWith("The probe was ALREADY TRIGGERED", seq.Run(new ToolRow { Slot = 2 }, null, null, out len));
            // On a failed run the out length is 0.
            Assert.Equal(0, len);
        }

        [Fact]
        public void FactoryRefusesAnUnknownTypeAndAnInstallWithoutTheLibraries()
        {
            string error;
            // An unrecognised type returns null, and the error quotes the name as given.
            Assert.Null(ControllerFactory.Create(new HelmSettings { ControllerType = "grbl", KMotionInstallDir = _install }, out error));
            Assert.Contains("Unknown controller type \"grbl\"", error);
            File.Delete(Path.Combine(_install, "KMotion", "Release", "KMotion_dotNet_Interop.dll"));
            // The padded name gets past the type check, because the error here is about the
            // deleted interop library, not an unknown type.
            Assert.Null(ControllerFactory.Create(new HelmSettings { ControllerType = " kogna ", KMotionInstallDir = _install }, out error));
            Assert.Contains("KMotion libraries were not found", error);
        }

        [Fact]
        public void WithoutABoardTheControllerStaysOfflineAndRefusesMotion()
        {
            // With no boards, INIT is skipped. The controller still becomes Ready, but it reports
            // offline with this error.
            Simulation.BoardCount = 0;
            Connect(null, false);
            Assert.Equal("No KMotion devices available.", _m.LastError);
            Assert.False(_m.Poll().Connected);
            // Each refused command puts the missing precondition into LastError: no axis map on
            // the board, no homing program.
            Assert.False(_m.RunGCodeLine("G0 X1"));
            Assert.Contains("Axis map not on the board yet", _m.LastError);
            Assert.False(_m.HomeAll());
            Assert.Contains("No homing program configured", _m.LastError);
        }

        [Fact]
        public void APreviewThatCannotStartLeavesTheSoftLimitsArmed()
        {
            // Only X gets soft limits. The wait confirms they are armed before the preview is
            // tried.
            Connect(c => { c.SoftLimitMinMm[0] = -5; c.SoftLimitMaxMm[0] = 300; });
            Assert.True(WaitFor(() => _m.Poll().SoftLimitsArmed), "limits armed");
            // A missing file stops the preview at start. The next assert checks that this failure
            // leaves the limits armed.
            Assert.False(_m.Run(Path.Combine(_install, "missing.ngc"), 0, RunKind.Preview));
            Assert.True(_m.Poll().SoftLimitsArmed, "limits armed after the refused preview");
        }

        [Fact]
        public void DisabledDrivesAndBusyStatesAreRefusedAndStopHaltsARun()
        {
            // Homing is set up for X, Y and Z, but INIT is skipped, so all three drives stay
            // disabled.
            Connect(c => { for (int a = 0; a < 3; a++) { c.HomeAxisEnabled[a] = true; c.HomeBit[a] = 136 + a; } }, false);
            // A move on a disabled axis returns the refusal text directly instead of moving.
            Assert.Equal("X axis is not enabled — run INIT first.", _m.MachineMoveAndWait(0, 5, 10, null));
            Assert.True(_m.HomeAll());
            WaitIdle();
            // HomeAll itself returns true. The refusal comes back as a Homing completion with
            // status -1 and names every disabled axis.
            Assert.StartsWith("Homing -1 Can't home — X, Y, Z are not enabled.", Done()[0]);

            _m.InvokeAction(HelmSettings.ActionIndexInit);
            Assert.True(WaitFor(() => _m.Poll().En[0]));
            Assert.False(_m.Run(Path.Combine(_install, "missing.ngc"), 0, RunKind.Job));
            Assert.StartsWith("Interpret failed to start", _m.LastError);
            Assert.False(_m.SetActiveFixture(0));
            Assert.Equal("Fixture index must be 1..9.", _m.LastError);

            // At 600 mm/min the 50 mm move takes several seconds. While it runs, MDI, homing,
            // offset edits and fixture changes are all refused.
            Assert.True(_m.RunGCodeLine("G21 G90 G1 X50 F600"));
            Assert.True(WaitFor(() => _m.Poll().Pos[0] > 1));
            Assert.False(_m.RunGCodeLine("G0 X0"));
            Assert.False(_m.HomeAll());
            Assert.False(_m.SetFixtureOffsetsMm(1, new double[6]));
            Assert.Equal("Can't edit offsets while running.", _m.LastError);
            Assert.False(_m.SetActiveFixture(2));

            // Halt ends the MDI run, which arrives as the second completion with an abort status.
            _m.Halt();
            WaitIdle(2);
            Assert.Equal("Mdi 1005 GCode Aborted", Done()[1]);
            // Two samples 100 ms apart must match and lie short of 50, so the axis stopped before
            // reaching its target.
            double x = _m.Poll().Pos[0];
            Thread.Sleep(100);
            Assert.True(x < 50);
            Assert.Equal(x, _m.Poll().Pos[0], 6);
        }

        [Fact]
        public void BoardChoiceIsAskedOnlyWhenTheBoardToDriveIsUnclear()
        {
            Simulation.BoardCount = 2;
            // Two boards and no configured id: the controller asks which one to drive, yet it
            // still reports connected.
            var k = (KflopController)Connect(null, false);
            Assert.True(k.BoardChoiceNeeded);
            Assert.Equal(new List<int> { Simulation.BoardId(0), Simulation.BoardId(1) }, k.DetectedBoards);
            Assert.True(_m.Poll().Connected);
            _m.Dispose();

            // Configuring the second board's id removes the question, and the snapshot names that
            // board.
            k = (KflopController)Connect(c => c.BoardId = Simulation.BoardId(1), false);
            Assert.False(k.BoardChoiceNeeded);
            Assert.Equal("KFLOP 0xA2B2", _m.Poll().BoardId);
            _m.Dispose();

            // the configured board is gone: with one board left it is used, with two the operator picks
            k = (KflopController)Connect(c => c.BoardId = 0x123456, false);
            // The configured id matches neither of the two boards, so the controller stays
            // unconnected until one is picked.
            Assert.True(k.BoardChoiceNeeded);
            Assert.False(_m.Poll().Connected);
            _m.Dispose();
            Simulation.BoardCount = 1;
            // With one board left, the stale id is dropped and the only board becomes active.
            k = (KflopController)Connect(c => c.BoardId = 0x123456, false);
            Assert.False(k.BoardChoiceNeeded);
            Assert.Equal(Simulation.BoardId(0), k.ActiveBoardId);
            Assert.True(_m.Poll().Connected);
        }

        [Fact]
        public void SwitchProbeWindowShowsTheBoardsReadingOfTheHomeInputs()
        {
            // Home inputs are mapped for X and Y only, and INIT is skipped.
            var k = (KflopController)Connect(c => { c.HomeBit[0] = 137; c.HomeBit[1] = 136; }, false);
            // The window's timer starts in its constructor. Mono ties a timer to the message queue
            // its thread already has, else parks it until some window on some thread is activated
            // (Show does not): give this test thread its queue first, or the window never samples.
            System.Windows.Forms.Application.DoEvents();
            var form = new SwitchProbeForm(k, _cfg, 1.0);
            form.Show();
            // Returns the text of the first Label on the form whose text starts with prefix, or
            // null. The window's readings are checked only through its labels.
            Func<string, string> label = prefix =>
            {
                foreach (System.Windows.Forms.Control c in form.Controls)
                    if (c is System.Windows.Forms.Label && c.Text.StartsWith(prefix)) return c.Text;
                return null;
            };
            try
            {
                // DoEvents inside every wait lets the window's timer tick on this thread between
                // checks.
                Assert.True(WaitFor(() => { System.Windows.Forms.Application.DoEvents(); return label("SETTLED ON : X=1  Y=1") != null; }));
                // The controller reports probe mode while the window is open. After Close it must
                // not, which is checked after the finally block.
                Assert.True(k.ProbeActive);
                Assert.StartsWith("First reads were already correct", label("First reads"));
                Assert.Null(label("0 1   both"));   // no switch changed: one level seen
                // Waits for the heartbeat label to move off 0.
                Assert.True(WaitFor(() => { System.Windows.Forms.Application.DoEvents(); return label("probe heartbeat ") != "probe heartbeat 0"; }));
            }
            finally { form.Close(); }   // a failed check leaves no window or ticking timer behind
            Assert.False(k.ProbeActive);
        }

        [Fact]
        public void StopDuringTheRunFromLineSpinUpKeepsTheJobFromStarting()
        {
            // A 2 s spin-up leaves time to halt during it.
            Connect(c => c.SpindleSpinupSec = 2);
            string file = WriteProgram("G21 G90 M3 S10000", "G1 X5 F600", "G1 X10");
            RunFromLinePlan plan = null;
            // The plan is delivered through an event, so the test stores it and waits for it to
            // arrive.
            _m.RunFromLinePlanReady += (p, e) => plan = p;
            Assert.True(_m.BeginRunFromLinePlan(file, 2));
            Assert.True(WaitFor(() => plan != null));
            // SpindleDir 1 comes from the M3 on the program's first line, which lies before the
            // start line.
            Assert.Equal(1, plan.SpindleDir);
            bool started = true;
            // ExecuteRunFromLine blocks through the spin-up, so it runs on its own thread while
            // this one halts it. started begins true, so false afterwards proves the call returned
            // false.
            var run = new Thread(() => started = _m.ExecuteRunFromLine(plan));
            run.Start();
            Assert.True(WaitFor(() => _m.ProbeSequenceActive));   // spinning up
            Assert.True(WaitFor(() => _m.Poll().SpindleOn));      // the M3 program sets the output on a board tick
            _m.Halt();
            run.Join();
            Assert.False(started);
            Assert.StartsWith("Stopped during the spindle spin-up", _m.LastError);
            Assert.False(_m.IsExecuting);
            // X is still at 0: neither G1 move ran.
            Assert.Equal(0, _m.Poll().MachPos[0], 6);
        }
    }
}
