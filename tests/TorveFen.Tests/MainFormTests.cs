using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TorveFen.Controls;
using Xunit;

namespace TorveFen.Tests
{
    /// <summary>
    /// The control window on the board stand-in, on its own UI thread with a message loop, shared
    /// by the MainForm tests. Every dialog it raises is answered through HelmDialog.Mirror.
    /// </summary>
    public sealed class MainFormHost : IDisposable, HelmDialog.IDialogMirror
    {
        public readonly HelmSettings Cfg;
        public MainForm Form;
        public readonly List<string> Headings = new List<string>();
        /// <summary>The answer to the next dialogs (true = OK).</summary>
        public volatile bool Answer = true;
        public volatile string LastBody = "";
        private readonly Thread _ui;
        private readonly ApplicationContext _loop = new ApplicationContext();
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "tf-main-" + Guid.NewGuid().ToString("N"));

        public MainFormHost()
        {
            Directory.CreateDirectory(_dir);
            string inst = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kmotion-install");
            if (!Directory.Exists(inst)) throw new InvalidOperationException("board stand-in install tree missing: " + inst);
            Cfg = new HelmSettings
            {
                KMotionInstallDir = inst, GCodeDir = _dir, ConfirmExit = false, ConfirmHoming = false,
                WarnIfLimitsUnset = false, SpindleSpinupSec = 0, ProbeBit = 140, ProbeFeedMmMin = 1500
            };
            for (int a = 0; a < 3; a++) { Cfg.HomeAxisEnabled[a] = true; Cfg.HomeBit[a] = 136 + a; }
            // One board on the simulated bus, the probe plate touched at machine Z -25.
            KMotion_dotNet.Simulation.BoardCount = 1;
            KMotion_dotNet.Simulation.ProbeContactZmm = -25;
            Units.Bind(Cfg);
            // The update check stays on this machine: nothing listens on the loopback port.
            Directory.CreateDirectory(Cfg.DataDir);
            File.WriteAllText(Path.Combine(Cfg.DataDir, "update.cfg"), "manifest_url=https://127.0.0.1:9/latest.txt\n");
            File.Delete(Path.Combine(Cfg.DataDir, "LastFile.txt"));
            HelmDialog.Mirror = this;

            Exception err = null;
            var ready = new ManualResetEventSlim();
            _ui = new Thread(() =>
            {
                try
                {
                    Form = new MainForm(Cfg);
                    Form.Show();
                }
                catch (Exception ex) { err = ex; }
                ready.Set();
                if (err != null) return;
                Application.Run(_loop);
                try { Form.Dispose(); } catch { }   // on its own thread, once its loop has ended
            }) { IsBackground = true, Name = "MainFormTests UI" };
            _ui.SetApartmentState(ApartmentState.STA);
            _ui.Start();
            ready.Wait();
            if (err != null) throw err;
            Assert.True(WaitFor(() => Snap().Connected && Get<Licensing.LicenseGate>("_licGate").CanRunPrograms, 15000), "board link and trial gate");
        }

        public void Publish(HelmDialog dlg, string title, string heading, string body, string okLabel, string cancelLabel)
        {
            lock (Headings) { Headings.Add(heading); LastBody = body; }
            bool yes = Answer;
            dlg.Shown += (s, e) => dlg.BeginInvoke(new Action(() =>
            {
                dlg.DialogResult = yes ? DialogResult.OK : DialogResult.Cancel;
                dlg.Close();
            }));
        }

        public void Retire(HelmDialog dlg) { }

        public bool Asked(string heading)
        {
            lock (Headings) return Headings.Exists(h => h.Contains(heading));
        }

        public void Ui(Action a) { Form.Invoke(a); }
        public T Ui<T>(Func<T> f) { return (T)Form.Invoke(f); }

        public bool WaitFor(Func<bool> cond, int ms)
        {
            int until = Environment.TickCount + ms;
            while (Environment.TickCount - until < 0)
            {
                if (Ui(cond)) return true;
                Thread.Sleep(30);
            }
            return false;
        }

        public T Get<T>(string field)
        {
            return Ui(() => (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form));
        }

        public void Set(string field, object value)
        {
            Ui(() => typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, value));
        }

        /// <summary>Calls one of MainForm's own handlers on the UI thread.</summary>
        public object Call(string method, params object[] args)
        {
            return Ui(() =>
            {
                try { return typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, args); }
                catch (TargetInvocationException ex) { throw ex.InnerException; }
            });
        }

        /// <summary>The snapshot the window's last tick showed.</summary>
        public MachineSnapshot Snap() { return Get<MachineSnapshot>("_snap"); }
        public IMotionController M { get { return Get<IMotionController>("_m"); } }

        /// <summary>Idle, drives enabled, no card open, nothing pending.</summary>
        public void Idle()
        {
            // A test that failed mid-run leaves its job behind: STOP it.
            if (!WaitFor(() => !M.IsExecuting, 3000)) Call("DoStop");
            Assert.True(WaitFor(() => !M.IsExecuting && !Get<bool>("_rflWaiting"), 10000), "machine idle");
            Ui(() =>
            {
                var card = (Form)typeof(MainForm).GetField("_estopForm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
                if (card != null && !card.IsDisposed) card.Close();
            });
            int tries = 0;
            Assert.True(WaitFor(() =>
            {
                MachineSnapshot n = Snap();
                if (n.En[0] && n.En[1] && n.En[2]) return true;
                if (tries++ % 10 == 0 && !M.IsExecuting) Call("DoRecoveryInit");
                return false;
            }, 5000), "drives enabled by INIT");
            Answer = true;
        }

        /// <summary>Writes a program, loads it and waits for its preview.</summary>
        public string Load(string name, params string[] lines)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllLines(path, lines);
            Call("LoadFile", path);
            Assert.True(WaitFor(() => Get<bool>("_hasBounds"), 15000), "preview of " + name);
            return path;
        }

        public void Dispose()
        {
            try
            {
                Ui(() =>
                {
                    Set("_closing", true);
                    Get<System.Windows.Forms.Timer>("_timer").Stop();
                    try { M.Dispose(); } catch { }
                    Form.Hide();
                    // The loop ends on a quit message to this thread's own window. (Mono posts the
                    // quit of a loop without a main form, Application.ExitThread's, to the toolkit's
                    // shared parent window, whose queue belongs to whichever test thread touched
                    // WinForms first: that thread's next modal dialog would close by itself.)
                    _loop.MainForm = Form;
                    _loop.ExitThread();
                });
                _ui.Join(10000);
            }
            catch { }
            if (HelmDialog.Mirror == this) HelmDialog.Mirror = null;
            try { Directory.Delete(_dir, true); } catch { }
        }
    }

    /// <summary>Runs alone: the window answers its dialogs through the process-wide HelmDialog.Mirror.</summary>
    [CollectionDefinition("MainForm", DisableParallelization = true)]
    public class MainFormCollection : ICollectionFixture<MainFormHost> { }

    [Collection("MainForm")]
    public class MainFormTests
    {
        private readonly MainFormHost _h;

        private static readonly string[] Square =
        {
            "(square)", "G21 G90", "G0 Z2", "G0 X0 Y0", "M3 S1000", "G1 Z-0.5 F600",
            "G1 X4 F1200", "G1 Y4", "G1 X0", "G1 Y0", "G0 Z2", "M5", "M30"
        };

        public MainFormTests(MainFormHost h)
        {
            _h = h;
            _h.Idle();
        }

        private JogPadButton Pad(string label)
        {
            return _h.Ui(() => _h.Get<List<JogPadButton>>("_padButtons").Find(p => p.Text == label));
        }

        private double Mach(int axis) { return _h.Snap().MachPos[axis]; }

        [Fact]
        public void WindowComesUpConnectedWithALiveDro()
        {
            _h.Ui(() => _h.Get<DarkTextBox[]>("_target")[0].Text = "3.25");
            Call("DoSetZero", 1, false);
            Assert.True(_h.WaitFor(() => _h.Get<HelmButton[]>("_dro")[0].Text == "3.250", 10000), "DRO shows the new X");
        }

        private object Call(string m, params object[] a) { return _h.Call(m, a); }

        [Fact]
        public void PadAndStickJogWhileHeldAndStopOnRelease()
        {
            _h.Set("_stepJogMode", false);
            double x0 = Mach(0);
            JogPadButton xPlus = Pad("X+");
            Call("PadDown", xPlus);
            Assert.True(_h.WaitFor(() => Mach(0) > x0 + 0.5, 10000), "X moves while the pad is held");
            Call("PadUp", xPlus);
            Thread.Sleep(400);
            double x1 = Mach(0);
            Thread.Sleep(300);
            Assert.Equal(x1, Mach(0), 3);

            double y0 = Mach(1);
            _h.Ui(() => { _h.Form.Activate(); _h.Get<JogStickControl>("_stickXY").Focus(); });
            Assert.True(_h.WaitFor(() => Form.ActiveForm != null || _h.Form.ContainsFocus, 10000), "window active");
            Call("OnStickXY", 0.0, 1.0);
            Assert.True(_h.WaitFor(() => Mach(1) > y0 + 0.5, 10000), "Y moves while the stick is deflected");
            Call("OnStickXY", 0.0, 0.0);
            Thread.Sleep(400);
            double y1 = Mach(1);
            Thread.Sleep(300);
            Assert.Equal(y1, Mach(1), 3);
        }

        [Fact]
        public void StepJogMovesOneIncrementPerTap()
        {
            _h.Set("_stepJogMode", true);
            _h.Set("_stepIndex", 2);   // 1 mm
            try
            {
                double y0 = Mach(1);
                // two quick taps: the second step adds to the first one's target
                for (int i = 0; i < 2; i++) { Call("PadDown", Pad("Y-")); Call("PadUp", Pad("Y-")); }
                Assert.True(_h.WaitFor(() => Math.Abs(Mach(1) - (y0 - 2.0)) < 0.002, 10000), "Y stepped by 2 x -1 mm");
            }
            finally { _h.Set("_stepJogMode", false); }
        }

        [Fact]
        public void HomeOneAxisThenAllAxes()
        {
            _h.Set("_stepJogMode", true);
            _h.Set("_stepIndex", 3);   // 10 mm
            try { Call("PadDown", Pad("X+")); Call("PadUp", Pad("X+")); }
            finally { _h.Set("_stepJogMode", false); }
            Assert.True(_h.WaitFor(() => Mach(0) > 5, 10000), "X away from home");
            Call("DoHomeAxis", 0);
            Assert.True(_h.WaitFor(() => { var s = _h.Snap(); return !s.HomingActive && s.Homed[0] && Math.Abs(s.MachPos[0]) < 0.01; }, 10000), "X homed");
            Call("DoHomeAll");
            Assert.True(_h.WaitFor(() => { var s = _h.Snap(); return !s.HomingActive && s.Homed[0] && s.Homed[1] && s.Homed[2]; }, 10000), "all homed");
        }

        [Fact]
        public void OpeningAFileShowsItsToolpathAndCycleStartRunsItToTheEnd()
        {
            _h.Load("square.ngc", Square);
            Assert.True(_h.Ui(() => _h.Get<ToolpathControl>("_viewer").SegmentCount) > 0);
            var lines = new List<int>();
            _h.M.ExecLineChanged += l => { lock (lines) lines.Add(l); };
            Call("DoRewind");
            Call("DoCycleStart");
            Assert.True(_h.WaitFor(() => _h.M.ActiveRun == RunKind.Job, 10000), "job running");
            Assert.True(_h.WaitFor(() => !_h.M.IsExecuting, 20000), "job finished");
            Assert.Equal(0, _h.Get<int>("_currentLine"));
            Assert.False(_h.Get<bool>("_resumeNeedsReapproach"));
            lock (lines) Assert.Contains(lines, l => l >= 8);
            Assert.True(_h.WaitFor(() => Math.Abs(_h.Snap().Pos[2] - 2) < 0.01, 10000), "ends at the clearance height");
        }

        [Fact]
        public void FeedHoldPausesAndTheSecondTapResumes()
        {
            _h.Load("slow.ngc", "G21 G90", "G0 X0 Y0 Z2", "G1 X12 F600", "G1 X0", "M30");
            Call("DoRewind");
            Call("DoCycleStart");
            Assert.True(_h.WaitFor(() => _h.M.ActiveRun == RunKind.Job && _h.Snap().MachPos[0] > 0.5, 10000));
            Call("DoCycleStart");   // TAP TO PAUSE
            Assert.True(_h.WaitFor(() => _h.Snap().StopImmediateState > 0, 10000), "held");
            Thread.Sleep(300);
            double held = Mach(0);
            Thread.Sleep(300);
            Assert.Equal(held, Mach(0), 2);
            Call("DoCycleStart");   // TAP TO RESUME
            Assert.True(_h.WaitFor(() => _h.Snap().StopImmediateState == 0 && Math.Abs(Mach(0) - held) > 0.2, 10000), "resumed");
            Call("DoStop");
        }

        [Fact]
        public void StopKeepsTheLineForAResumeAndRewindForgetsIt()
        {
            _h.Load("stop.ngc", "G21 G90", "G0 X0 Y0 Z2", "M3 S1000", "G1 X12 F600", "G1 Y12", "G1 X0", "M5", "M30");
            Call("DoRewind");
            Call("DoCycleStart");
            Assert.True(_h.WaitFor(() => _h.Get<int>("_currentLine") >= 3, 10000));
            Call("DoStop");
            Assert.True(_h.WaitFor(() => !_h.M.IsExecuting, 10000), "stopped");
            Assert.True(_h.WaitFor(() => _h.Get<bool>("_resumeNeedsReapproach"), 10000), "resume offered");
            Assert.True(_h.Get<int>("_currentLine") >= 3);
            Call("DoRewind");
            Assert.Equal(0, _h.Get<int>("_currentLine"));
            Assert.False(_h.Get<bool>("_resumeNeedsReapproach"));
        }

        [Fact]
        public void SingleStepRunsOneLineAndStopsOnTheNext()
        {
            _h.Load("step.ngc", "G21 G90", "G0 X1 Y1 Z2", "G0 X3", "M30");
            Call("DoRewind");
            Call("DoSingleStep");
            Assert.True(_h.WaitFor(() => !_h.M.IsExecuting && _h.Get<int>("_currentLine") == 1, 10000), "after line 1");
            Call("DoSingleStep");
            Assert.True(_h.WaitFor(() => !_h.M.IsExecuting && _h.Get<int>("_currentLine") == 2, 10000), "after line 2");
            Assert.True(_h.WaitFor(() => Math.Abs(_h.Snap().Pos[0] - 1) < 0.01 && Math.Abs(_h.Snap().Pos[2] - 2) < 0.01, 10000), "at X1 Z2");
            Call("DoRewind");
        }

        [Fact]
        public void RunFromALineRebuildsTheStateAndStartsThere()
        {
            _h.Load("rfl.ngc", Square);
            var lines = new List<int>();
            IMotionController m = _h.M;
            m.ExecLineChanged += l => { if (m.ActiveRun == RunKind.Job) lock (lines) lines.Add(l); };   // not the planning dry run's
            Call("StartRunFromLine", 7, true);   // "G1 Y4"
            Assert.True(_h.WaitFor(() => _h.M.ActiveRun == RunKind.Job, 8000), "job running from the line");
            Assert.True(_h.Asked("Start from line 8?"));
            Assert.True(_h.WaitFor(() => !_h.M.IsExecuting, 20000), "finished");
            Assert.Equal(0, _h.Get<int>("_currentLine"));
            lock (lines) Assert.Equal(7, lines[0]);         // the lines before it were not run
        }

        [Fact]
        public void ToolChangePauseWaitsForTheAcknowledgeAndTheHeadReturns()
        {
            _h.Load("toolchange.ngc", "G21 G90", "G0 X1 Y1 Z2", "M0", "G0 X2", "M30");
            Call("DoRewind");
            Call("DoCycleStart");
            Assert.True(_h.WaitFor(() => _h.Snap().ToolChangeDue, 10000), "paused for the tool change");
            Assert.False((bool)Call("ToolChangeArmed", true, RunKind.None));
            _h.Set("_stepJogMode", false);
            Call("PadDown", Pad("Y+"));
            bool jogged = _h.WaitFor(() => _h.Snap().Pos[1] > 1.5, 10000);
            Call("PadUp", Pad("Y+"));
            Assert.True(jogged, "jogged during the pause");
            Call("DoToolChangeAck");
            Assert.True(_h.WaitFor(() => !_h.M.IsExecuting, 10000), "job finished after the acknowledge: " + _h.LastBody);
            Assert.True(_h.WaitFor(() => Math.Abs(_h.Snap().Pos[0] - 2) < 0.01 && Math.Abs(_h.Snap().Pos[1] - 1) < 0.01, 10000),
                "back at the hold point, then on to X2: X" + _h.Snap().Pos[0] + " Y" + _h.Snap().Pos[1]);
        }

        [Fact]
        public void MdiSendsALineAndRefusesWhatCannotRun()
        {
            var history = _h.Get<List<string>>("_mdiHistory");
            Assert.Null(Call("SubmitMdi", "G21 G90 G0 X2.5"));
            Assert.True(_h.WaitFor(() => !_h.M.IsExecuting && Math.Abs(_h.Snap().Pos[0] - 2.5) < 0.01, 10000), "X at 2.5");
            Assert.Equal("Nothing to send.", Call("SubmitMdi", "  "));
            Assert.StartsWith("M3.5 is not an M-code", (string)Call("SubmitMdi", "M3.5"));
            Assert.Equal("G21 G90 G0 X2.5", _h.Ui(() => history[history.Count - 1]));   // only what was sent
            _h.Set("_rflWaiting", true);
            try { Assert.StartsWith("Blocked", (string)Call("SubmitMdi", "G0 X0")); }
            finally { _h.Set("_rflWaiting", false); }
        }

        [Fact]
        public void CycleStartStaysLockedBehindAClosedLicenseGate()
        {
            _h.Load("locked.ngc", "G21 G90", "G0 X1", "M30");
            var open = _h.Get<Licensing.LicenseGate>("_licGate");
            _h.Set("_licGate", new Licensing.LicenseGate());
            try
            {
                Call("DoRewind");
                Call("DoCycleStart");
                Assert.True(_h.Asked("Program start locked"));
                Thread.Sleep(200);
                Assert.Equal(RunKind.None, _h.M.ActiveRun);
                Assert.StartsWith("Locked", (string)Call("SubmitMdi", "G0 X0"));
            }
            finally { _h.Set("_licGate", open); }
        }

        [Fact]
        public void ZTouchOffSetsWorkZeroAtContactLessThePlate()
        {
            Call("DoZTouchOff");
            Assert.True(_h.WaitFor(() => !_h.Get<bool>("_probeFlowBusy"), 15000), "probe finished");
            // At the contact height (machine -25 on the stand-in) work Z reads the plate thickness.
            Assert.True(_h.WaitFor(() => { var s = _h.Snap(); return Math.Abs(s.Pos[2] - (s.MachPos[2] + 25.0) - _h.Cfg.ProbePlateThickMm) < 0.2; }, 10000),
                "work Z at the contact = plate; now Z " + _h.Snap().Pos[2] + " at machine " + _h.Snap().MachPos[2] + " — " + _h.LastBody);
        }

        [Fact]
        public void EStopDisablesTheDrivesAndTheCardLeadsBackWithInit()
        {
            Call("DoEStop");
            var card = _h.Get<EStopRecoveryForm>("_estopForm");
            Assert.NotNull(card);
            Assert.True(_h.Ui(() => card.Visible));
            Assert.True(_h.WaitFor(() => !_h.Snap().En[0], 10000), "drives off");
            Call("DoRecoveryInit");
            Assert.True(_h.WaitFor(() => _h.Snap().En[0], 10000), "drives back on");
        }

        [Fact]
        public void EachRailItemOpensItsScreenAndControlReturns()
        {
            foreach (string label in new[] { "HOME", "FILES", "TOOLS", "MACROS", "PARTS", "STUDIO", "ENGRAVE", "SHEPHERD" })
            {
                Call("OnNavItem", label);
                Form f = (Form)Call("FeatureForm", label);
                Assert.True(f != null && _h.Ui(() => f.Visible), label + " visible");
                Assert.Equal(label, _h.Ui(() => _h.Get<NavRail>("_rail").ActiveLabel));
            }
            Call("OnNavItem", "CONTROL");
            Assert.Equal("CONTROL", _h.Ui(() => _h.Get<NavRail>("_rail").ActiveLabel));
            Assert.False(_h.Ui(() => ((Form)Call("FeatureForm", "HOME")).Visible));
        }

        [Fact]
        public void TravelGateRefusesTargetsOutsideTheLimitsAndSkipsNaN()
        {
            var applies = new[] { true, true, true };
            var lo = new[] { 0.0, 0.0, -80.0 };
            var hi = new[] { 600.0, 400.0, 0.0 };
            Assert.Null(Call("TargetGateCheck", new[] { 10.0, 399.9, -79.0 }, applies, lo, hi));
            string r = (string)Call("TargetGateCheck", new[] { 10.0, 400.5, -10.0 }, applies, lo, hi);
            Assert.StartsWith("Y would reach", r);
            Assert.NotNull(Call("TargetGateCheck", new[] { -0.01, 5.0, -1.0 }, applies, lo, hi));
            // Axes not moved (NaN) and axes the gate does not cover are not checked.
            Assert.Null(Call("TargetGateCheck", new[] { double.NaN, double.NaN, -5.0 }, applies, lo, hi));
            Assert.Null(Call("TargetGateCheck", new[] { 900.0, 5.0, -5.0 }, new[] { false, true, true }, lo, hi));
        }
    }
}
