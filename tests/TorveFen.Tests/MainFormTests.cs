/*
 * Drives the real MainForm control window against a simulated motion board, so its handlers can be
 * checked end to end. MainFormHost builds the settings, configures the simulation, starts the
 * window on its own STA thread with a message loop, and waits until the board is connected and the
 * license gate allows programs. Tests reach into the window by reflection: private fields are read
 * and written and private handlers are called, all marshalled onto the window's thread, while
 * WaitFor polls a condition there until it holds or times out. Dialogs published through
 * HelmDialog.Mirror are recorded by heading and closed with the current Answer. Each test first
 * returns the machine to idle, and two tests compile and run a small program in a separate mono
 * process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        /// <summary>
        /// Settings the window was built from; tests read its folders and change and restore values
        /// such as MaxRapidFRO and KMotionInstallDir.
        /// </summary>
        public readonly HelmSettings Cfg;
        /// <summary>
        /// Assigned on the UI thread inside the thread body, before the constructor's ready.Wait
        /// returns.
        /// </summary>
        public MainForm Form;
        /// <summary>
        /// Headings of every published dialog, in order, never cleared. The list itself is the
        /// lock, because Publish runs on the UI thread while tests read it from theirs.
        /// </summary>
        public readonly List<string> Headings = new List<string>();
        /// <summary>The answer to the next dialogs (true = OK).</summary>
        public volatile bool Answer = true;
        /// <summary>
        /// Body of the latest dialog. Tests add it to assertion messages so a failure shows what
        /// the window said.
        /// </summary>
        public volatile string LastBody = "";
        /// <summary>
        /// Thread that owns the window and pumps its messages. Every Ui call is marshalled to it.
        /// </summary>
        private readonly Thread _ui;
        /// <summary>
        /// Loop context that is run without a main form. Dispose sets its MainForm just before
        /// ending it.
        /// </summary>
        private readonly ApplicationContext _loop = new ApplicationContext();
        /// <summary>
        /// A fresh folder per host, named from a GUID in "N" form (32 hex digits, no hyphens). It
        /// is the G-code folder and the place Load writes programs, and Dispose deletes it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "tf-main-" + Guid.NewGuid().ToString("N"));

        public MainFormHost()
        {
            // Created before it is given to the settings as GCodeDir.
            Directory.CreateDirectory(_dir);
            // The install tree is expected beside the test binaries.
            string inst = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kmotion-install");
            // Fails at once with the path, rather than waiting for a connection that cannot come.
            if (!Directory.Exists(inst)) throw new InvalidOperationException("board stand-in install tree missing: " + inst);
            Cfg = new HelmSettings
            {
                KMotionInstallDir = inst, GCodeDir = _dir, ConfirmExit = false, ConfirmHoming = false,
                WarnIfLimitsUnset = false, SpindleSpinupSec = 0, ProbeBit = 140, ProbeFeedMmMin = 1500
            };
            // Homing is enabled on X, Y and Z with bits 136, 137 and 138, from 136 + a.
            for (int a = 0; a < 3; a++) { Cfg.HomeAxisEnabled[a] = true; Cfg.HomeBit[a] = 136 + a; }
            // One board on the simulated bus, the probe plate touched at machine Z -25.
            KMotion_dotNet.Simulation.BoardCount = 1;
            // ZTouchOffSetsWorkZeroAtContactLessThePlate relies on this -25 contact height.
            KMotion_dotNet.Simulation.ProbeContactZmm = -25;
            // Bound before the window is created on the UI thread below.
            Units.Bind(Cfg);
            // The update check stays on this machine: nothing listens on the loopback port.
            Directory.CreateDirectory(Cfg.DataDir);
            File.WriteAllText(Path.Combine(Cfg.DataDir, "update.cfg"), "manifest_url=https://127.0.0.1:9/latest.txt\n");
            // A recorded last file would be reopened at start (see the SAVE test), so it is
            // removed first. File.Delete does not throw when the file is absent.
            File.Delete(Path.Combine(Cfg.DataDir, "LastFile.txt"));
            // Set before the window exists, so a dialog raised while it is built is already
            // answered.
            HelmDialog.Mirror = this;

            // An exception on the UI thread is carried back here and rethrown on the constructing
            // thread.
            Exception err = null;
            // Signalled once the window is shown or has failed to build, whichever comes first.
            var ready = new ManualResetEventSlim();
            _ui = new Thread(() =>
            {
                try
                {
                    // The window is created on the thread that pumps its messages, because
                    // WinForms controls belong to the thread that creates them.
                    Form = new MainForm(Cfg);
                    Form.Show();
                }
                catch (Exception ex) { err = ex; }
                // Set before the early return too, so ready.Wait never hangs on a failed build.
                ready.Set();
                if (err != null) return;
                // Blocks until Dispose calls ExitThread on the loop.
                Application.Run(_loop);
                // Reached only after Application.Run returns.
                try { Form.Dispose(); } catch { }   // on its own thread, once its loop has ended
            }) { IsBackground = true, Name = "MainFormTests UI" };
            // WinForms needs a single-threaded apartment, and it must be set before Start.
            _ui.SetApartmentState(ApartmentState.STA);
            _ui.Start();
            ready.Wait();
            // The window's own exception surfaces here as the fixture's failure.
            if (err != null) throw err;
            // Waits up to 15 s, polling on the UI thread, for the connected snapshot and an open
            // license gate.
            Assert.True(WaitFor(() => Snap().Connected && Get<Licensing.LicenseGate>("_licGate").CanRunPrograms, 15000), "board link and trial gate");
        }

        /// <summary>
        /// Called for each dialog before it shows. Answer is read now, so a test that resets it
        /// after the call has no effect on this dialog. The close is posted from Shown so it runs
        /// inside the dialog's modal loop, and the caller gets OK or Cancel as its result.
        /// </summary>
        public void Publish(HelmDialog dlg, string title, string heading, string body, string okLabel, string cancelLabel)
        {
            lock (Headings) { Headings.Add(heading); LastBody = body; }
            // Captured into a local so the posted close uses the answer in force when the dialog
            // was published.
            bool yes = Answer;
            dlg.Shown += (s, e) => dlg.BeginInvoke(new Action(() =>
            {
                dlg.DialogResult = yes ? DialogResult.OK : DialogResult.Cancel;
                dlg.Close();
            }));
        }

        /// <summary>
        /// Nothing to undo: Publish keeps no reference to the dialog.
        /// </summary>
        public void Retire(HelmDialog dlg) { }

        /// <summary>
        /// A substring match over every heading recorded since the host started, not only those of
        /// the current test. A test that needs only new headings counts them first, as the
        /// cycle-start test does.
        /// </summary>
        public bool Asked(string heading)
        {
            lock (Headings) return Headings.Exists(h => h.Contains(heading));
        }

        /// <summary>
        /// Control.Invoke blocks until the delegate has run on the UI thread and rethrows its
        /// exception to the caller. Called from the UI thread itself, it runs the delegate
        /// directly.
        /// </summary>
        public void Ui(Action a) { Form.Invoke(a); }
        public T Ui<T>(Func<T> f) { return (T)Form.Invoke(f); }

        /// <summary>
        /// Polls cond on the UI thread every 30 ms until it is true (returns true) or ms
        /// milliseconds have passed (returns false). Callers wrap it in an assertion.
        /// </summary>
        public bool WaitFor(Func<bool> cond, int ms)
        {
            // The deadline is compared by subtraction, so it survives TickCount wrapping. With
            // TickCount at int.MaxValue - 50 and ms 100, until wraps negative, yet TickCount -
            // until stays below zero for the next 100 ms.
            int until = Environment.TickCount + ms;
            while (Environment.TickCount - until < 0)
            {
                // The condition runs on the UI thread, so it may read controls and the window's
                // fields.
                if (Ui(cond)) return true;
                Thread.Sleep(30);
            }
            return false;
        }

        /// <summary>
        /// Reads a private instance field of MainForm on the UI thread. A misspelled name makes
        /// GetField return null, and the call then fails with a NullReferenceException.
        /// </summary>
        public T Get<T>(string field)
        {
            return Ui(() => (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form));
        }

        /// <summary>
        /// Writes a private instance field of MainForm on the UI thread. An unknown name fails the
        /// same way as in Get.
        /// </summary>
        public void Set(string field, object value)
        {
            Ui(() => typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, value));
        }

        /// <summary>Calls one of MainForm's own handlers on the UI thread.</summary>
        public object Call(string method, params object[] args)
        {
            // The handler is looked up by name alone, so an overloaded name would throw
            // AmbiguousMatchException. The handler's own exception is unwrapped from
            // TargetInvocationException before it reaches the test.
            return Ui(() =>
            {
                try { return typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, args); }
                catch (TargetInvocationException ex) { throw ex.InnerException; }
            });
        }

        /// <summary>The snapshot the window's last tick showed.</summary>
        public MachineSnapshot Snap() { return Get<MachineSnapshot>("_snap"); }
        /// <summary>
        /// The window's motion controller, read afresh on each access.
        /// </summary>
        public IMotionController M { get { return Get<IMotionController>("_m"); } }

        /// <summary>Idle, drives enabled, no card open, nothing pending.</summary>
        public void Idle()
        {
            // A test that failed mid-run leaves its job behind: STOP it.
            if (!WaitFor(() => !M.IsExecuting, 3000)) Call("DoStop");
            // Up to 10 s for the job to end and for the run-from-line wait flag to clear.
            Assert.True(WaitFor(() => !M.IsExecuting && !Get<bool>("_rflWaiting"), 10000), "machine idle");
            // Closes an E-stop recovery card a test left open.
            Ui(() =>
            {
                // Read straight by reflection because this delegate already runs on the UI thread.
                var card = (Form)typeof(MainForm).GetField("_estopForm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
                if (card != null && !card.IsDisposed) card.Close();
            });
            // INIT is sent on the first poll and on every tenth after it (tries 0, 10, 20…), so
            // about every 300 ms plus poll time. It is not sent while something is executing.
            int tries = 0;
            Assert.True(WaitFor(() =>
            {
                MachineSnapshot n = Snap();
                if (n.En[0] && n.En[1] && n.En[2]) return true;
                if (tries++ % 10 == 0 && !M.IsExecuting) Call("DoRecoveryInit");
                return false;
            }, 5000), "drives enabled by INIT");
            // Tests that answer dialogs with NO start from YES again.
            Answer = true;
        }

        /// <summary>Writes a program, loads it and waits for its preview.</summary>
        public string Load(string name, params string[] lines)
        {
            // WriteAllLines ends every line, the last included, with a newline.
            string path = Path.Combine(_dir, name);
            File.WriteAllLines(path, lines);
            Call("LoadFile", path);
            // _hasBounds stands for a finished preview, and tests wait on it before they start
            // anything.
            Assert.True(WaitFor(() => Get<bool>("_hasBounds"), 15000), "preview of " + name);
            return path;
        }

        /// <summary>
        /// Stops the window's timer and controller on its own thread, ends its loop so the thread
        /// disposes the window, then clears the mirror and the temp folder. Exceptions are
        /// swallowed so every later step still runs.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Ui(() =>
                {
                    // Set before the timer stops and the controller is disposed.
                    Set("_closing", true);
                    Get<System.Windows.Forms.Timer>("_timer").Stop();
                    try { M.Dispose(); } catch { }
                    Form.Hide();
                    // The loop ends on a quit message to this thread's own window. (Mono posts the
                    // quit of a loop without a main form, Application.ExitThread's, to the toolkit's
                    // shared parent window, whose queue belongs to whichever test thread touched
                    // WinForms first: that thread's next modal dialog would close by itself.)
                    _loop.MainForm = Form;
                    // With MainForm set, the quit goes to this window's own thread (see above).
                    _loop.ExitThread();
                });
                // Bounded wait; the thread is a background thread, so it cannot keep the process
                // alive.
                _ui.Join(10000);
            }
            catch { }
            // Cleared only when it still points at this host.
            if (HelmDialog.Mirror == this) HelmDialog.Mirror = null;
            // A locked file left behind is ignored.
            try { Directory.Delete(_dir, true); } catch { }
        }
    }

    /// <summary>Runs alone: the window answers its dialogs through the process-wide HelmDialog.Mirror.</summary>
    [CollectionDefinition("MainForm", DisableParallelization = true)]
    public class MainFormCollection : ICollectionFixture<MainFormHost> { }

    /// <summary>
    /// xunit builds one MainFormHost for the collection and hands it to this class's constructor
    /// for every test.
    /// </summary>
    [Collection("MainForm")]
    public class MainFormTests
    {
        /// <summary>
        /// Shared host; state a test changes (step mode, gate, settings) is put back in finally
        /// blocks.
        /// </summary>
        private readonly MainFormHost _h;

        /// <summary>
        /// A 4 mm square cut at Z -0.5 with the spindle on. Indexes are zero-based: 7 is "G1 Y4", 8
        /// "G1 X0", 12 "M30".
        /// </summary>
        private static readonly string[] Square =
        {
            "(square)", "G21 G90", "G0 Z2", "G0 X0 Y0", "M3 S1000", "G1 Z-0.5 F600",
            "G1 X4 F1200", "G1 Y4", "G1 X0", "G1 Y0", "G0 Z2", "M5", "M30"
        };

        /// <summary>
        /// xunit creates a new instance for each test, so every test starts from Idle.
        /// </summary>
        public MainFormTests(MainFormHost h)
        {
            _h = h;
            _h.Idle();
        }

        /// <summary>
        /// Pad button whose text equals the label, or null when there is none.
        /// </summary>
        private JogPadButton Pad(string label)
        {
            return _h.Ui(() => _h.Get<List<JogPadButton>>("_padButtons").Find(p => p.Text == label));
        }

        /// <summary>
        /// Machine (not work) position from the latest snapshot, in mm.
        /// </summary>
        private double Mach(int axis) { return _h.Snap().MachPos[axis]; }

        /// <summary>
        /// Looked up once; Tap invokes the control's own protected OnClick.
        /// </summary>
        private static readonly MethodInfo OnClick = typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>A tap: the control's own click handler, on the window's thread.</summary>
        private void Tap(Control c) { _h.Ui(() => OnClick.Invoke(c, new object[] { EventArgs.Empty })); }

        /// <summary>
        /// Depth-first and lazy: a parent comes before its children. Callers enumerate it inside
        /// Ui, since it reads Controls.
        /// </summary>
        private static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        /// <summary>
        /// The first non-label HelmButton with exactly this text. First throws when none matches,
        /// so the test fails there.
        /// </summary>
        private HelmButton Button(Control on, string text)
        {
            return _h.Ui(() => All(on).OfType<HelmButton>().First(b => !b.IsLabel && b.Text == text));
        }

        /// <summary>Starts what opens a modal window (without waiting for it to close) and
        /// returns that window once it shows.</summary>
        private Form Modal(Action open, Func<Form, bool> which)
        {
            // Posted rather than invoked, so this thread does not block inside the modal loop the
            // action starts.
            _h.Form.BeginInvoke(open);
            Form f = null;
            // Polls the open forms on the UI thread for a visible one that passes which. The
            // lambda assigns f, which is returned once the condition holds.
            Assert.True(_h.WaitFor(() => (f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && which(x))) != null, 10000), "modal window open");
            return f;
        }

        /// <summary>Closes a modal window a failed check left open.</summary>
        private void Dismiss(Form f) { _h.Ui(() => { if (f != null && f.Visible) f.Close(); }); }

        /// <summary>
        /// Private instance field declared on the object's runtime type, such as SetupForm's text
        /// boxes.
        /// </summary>
        private static T FieldOf<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        /// <summary>A tap on a slider past one of its ends (-1 left, +1 right).</summary>
        private void Slide(FlatSlider s, int end)
        {
            _h.Ui(() =>
            {
                // x is 40 px left of the slider or 40 px past its width (y 10), so the tap lands
                // past that end.
                var args = new object[] { new MouseEventArgs(MouseButtons.Left, 1, end < 0 ? -40 : s.Width + 40, 10, 0) };
                typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(s, args);
                // The same arguments go to mouse-down and mouse-up, as a tap in place.
                typeof(Control).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(s, args);
            });
        }

        /// <summary>An override as the board's coordinated-motion object holds it.</summary>
        private double BoardOverride(string name)
        {
            // The controller's private _cm object is read off the UI thread, then a public
            // property by name, cast to double.
            object cm = typeof(KflopController).GetField("_cm", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_h.M);
            return (double)cm.GetType().GetProperty(name).GetValue(cm);
        }

        [Fact]
        public void WindowComesUpConnectedWithALiveDro()
        {
            // Types 3.25 into the X target box.
            _h.Ui(() => _h.Get<DarkTextBox[]>("_target")[0].Text = "3.25");
            Call("DoSetZero", 1, false);
            // The DRO shows three decimals, so 3.25 must read "3.250".
            Assert.True(_h.WaitFor(() => _h.Get<HelmButton[]>("_dro")[0].Text == "3.250", 10000), "DRO shows the new X");
        }

        private object Call(string m, params object[] a) { return _h.Call(m, a); }

        [Fact]
        public void PadAndStickJogWhileHeldAndStopOnRelease()
        {
            // Continuous jog: the axis moves for as long as the pad is held.
            _h.Set("_stepJogMode", false);
            double x0 = Mach(0);
            JogPadButton xPlus = Pad("X+");
            Call("PadDown", xPlus);
            Assert.True(_h.WaitFor(() => Mach(0) > x0 + 0.5, 10000), "X moves while the pad is held");
            Call("PadUp", xPlus);
            // 400 ms for the axis to decelerate, then two readings 300 ms apart must agree to 3
            // decimals, which shows the axis is still.
            Thread.Sleep(400);
            double x1 = Mach(0);
            Thread.Sleep(300);
            Assert.Equal(x1, Mach(0), 3);

            double y0 = Mach(1);
            // The window is activated and the stick focused, and the test waits for activation
            // before deflecting the stick.
            _h.Ui(() => { _h.Form.Activate(); _h.Get<JogStickControl>("_stickXY").Focus(); });
            Assert.True(_h.WaitFor(() => Form.ActiveForm != null || _h.Form.ContainsFocus, 10000), "window active");
            // Full Y deflection, no X.
            Call("OnStickXY", 0.0, 1.0);
            Assert.True(_h.WaitFor(() => Mach(1) > y0 + 0.5, 10000), "Y moves while the stick is deflected");
            // Centring the stick is the release.
            Call("OnStickXY", 0.0, 0.0);
            Thread.Sleep(400);
            double y1 = Mach(1);
            Thread.Sleep(300);
            Assert.Equal(y1, Mach(1), 3);
        }

        [Fact]
        public void StepJogMovesOneIncrementPerTap()
        {
            // Each tap moves one fixed increment.
            _h.Set("_stepJogMode", true);
            _h.Set("_stepIndex", 2);   // 1 mm
            try
            {
                double y0 = Mach(1);
                // two quick taps: the second step adds to the first one's target
                for (int i = 0; i < 2; i++) { Call("PadDown", Pad("Y-")); Call("PadUp", Pad("Y-")); }
                // Two 1 mm steps in -Y: the target is y0 - 2.0, within 0.002.
                Assert.True(_h.WaitFor(() => Math.Abs(Mach(1) - (y0 - 2.0)) < 0.002, 10000), "Y stepped by 2 x -1 mm");
            }
            finally { _h.Set("_stepJogMode", false); }
        }

        [Fact]
        public void HomeOneAxisThenAllAxes()
        {
            _h.Set("_stepJogMode", true);
            // One 10 mm step, so the X > 5 check below shows X has left home.
            _h.Set("_stepIndex", 3);   // 10 mm
            try { Call("PadDown", Pad("X+")); Call("PadUp", Pad("X+")); }
            finally { _h.Set("_stepJogMode", false); }
            Assert.True(_h.WaitFor(() => Mach(0) > 5, 10000), "X away from home");
            Call("DoHomeAxis", 0);
            // Homing X ends with X homed at machine 0, within 0.01 mm.
            Assert.True(_h.WaitFor(() => { var s = _h.Snap(); return !s.HomingActive && s.Homed[0] && Math.Abs(s.MachPos[0]) < 0.01; }, 10000), "X homed");
            Call("DoHomeAll");
            Assert.True(_h.WaitFor(() => { var s = _h.Snap(); return !s.HomingActive && s.Homed[0] && s.Homed[1] && s.Homed[2]; }, 10000), "all homed");
        }

        [Fact]
        public void OpeningAFileShowsItsToolpathAndCycleStartRunsItToTheEnd()
        {
            _h.Load("square.ngc", Square);
            // The preview has drawn segments for the loaded program.
            Assert.True(_h.Ui(() => _h.Get<ToolpathControl>("_viewer").SegmentCount) > 0);
            var lines = new List<int>();
            // Records each line the controller reports, from its event thread, under a lock.
            _h.M.ExecLineChanged += l => { lock (lines) lines.Add(l); };
            Call("DoRewind");
            Call("DoCycleStart");
            // First waits for the job to begin, then up to 20 s for it to end.
            Assert.True(_h.WaitFor(() => _h.M.ActiveRun == RunKind.Job, 10000), "job running");
            Assert.True(_h.WaitFor(() => !_h.M.IsExecuting, 20000), "job finished");
            Assert.True(_h.WaitFor(() => _h.Get<int>("_currentLine") == 0, 10000), "rewound");
            Assert.False(_h.Get<bool>("_resumeNeedsReapproach"));
            // Index 8 is "G1 X0", so reaching it means the cut ran past the square's third side.
            lock (lines) Assert.Contains(lines, l => l >= 8);
            // Work Z 2 is the final G0 Z2 before M5 and M30.
            Assert.True(_h.WaitFor(() => Math.Abs(_h.Snap().Pos[2] - 2) < 0.01, 10000), "ends at the clearance height");

            // Cuts written G01 with the spindle never started stop at the caution, answered no here.
            _h.Load("dead-tool.ngc", "G21 G90", "G0 Z2", "G01 X1 F600", "M30");
            // Headings already recorded, so the check below looks only at dialogs this start
            // raises.
            int asked; lock (_h.Headings) asked = _h.Headings.Count;
            _h.Answer = false;
            try { Call("DoRewind"); Call("DoCycleStart"); }
            finally { _h.Answer = true; }
            lock (_h.Headings) Assert.Contains("Spindle never starts", _h.Headings.Skip(asked));
            // 200 ms for a refused start to show as no run at all.
            Thread.Sleep(200);
            Assert.Equal(RunKind.None, _h.M.ActiveRun);
        }

        [Fact]
        public void FeedHoldPausesAndTheSecondTapResumes()
        {
            // Each 12 mm leg at F600 takes 1.2 s (12 / 600 min), long enough to pause mid-move.
            _h.Load("slow.ngc", "G21 G90", "G0 X0 Y0 Z2", "G1 X12 F600", "G1 X0", "M30");
            Call("DoRewind");
            Call("DoCycleStart");
            Assert.True(_h.WaitFor(() => _h.M.ActiveRun == RunKind.Job && _h.Snap().MachPos[0] > 0.5, 10000));
            Call("DoCycleStart");   // TAP TO PAUSE
            // A non-zero StopImmediateState marks the feed hold.
            Assert.True(_h.WaitFor(() => _h.Snap().StopImmediateState > 0, 10000), "held");
            Thread.Sleep(300);
            double held = Mach(0);
            Thread.Sleep(300);
            // Two readings 300 ms apart must agree to 2 decimals while held.
            Assert.Equal(held, Mach(0), 2);
            Call("DoCycleStart");   // TAP TO RESUME
            // Resumed means the hold state is back to 0 and X has moved more than 0.2 mm from the
            // held point.
            Assert.True(_h.WaitFor(() => _h.Snap().StopImmediateState == 0 && Math.Abs(Mach(0) - held) > 0.2, 10000), "resumed");
            // Ends the remaining job so Idle finds the machine free.
            Call("DoStop");
        }

        [Fact]
        public void StopKeepsTheLineForAResumeAndRewindForgetsIt()
        {
            _h.Load("stop.ngc", "G21 G90", "G0 X0 Y0 Z2", "M3 S1000", "G1 X12 F600", "G1 Y12", "G1 X0", "M5", "M30");
            Call("DoRewind");
            Call("DoCycleStart");
            // Index 3 is "M3 S1000"; the STOP below comes once execution has reached at least that
            // line.
            Assert.True(_h.WaitFor(() => _h.Get<int>("_currentLine") >= 3, 10000));
            Call("DoStop");
            Assert.True(_h.WaitFor(() => !_h.M.IsExecuting, 10000), "stopped");
            // After the STOP the window keeps the line and marks the resume as needing a
            // reapproach.
            Assert.True(_h.WaitFor(() => _h.Get<bool>("_resumeNeedsReapproach"), 10000), "resume offered");
            Assert.True(_h.Get<int>("_currentLine") >= 3);
            Call("DoRewind");
            // Rewind sets the line back to 0 and drops the resume.
            Assert.Equal(0, _h.Get<int>("_currentLine"));
            Assert.False(_h.Get<bool>("_resumeNeedsReapproach"));
        }

        [Fact]
        public void SingleStepRunsOneLineAndStopsOnTheNext()
        {
            // Index 1 moves to X1 Y1 Z2 and index 2 to X3.
            _h.Load("step.ngc", "G21 G90", "G0 X1 Y1 Z2", "G0 X3", "M30");
            Call("DoRewind");
            Call("DoSingleStep");
            // One step runs index 0 (modes only) and stops with index 1 next.
            Assert.True(_h.WaitFor(() => !_h.M.IsExecuting && _h.Get<int>("_currentLine") == 1, 10000), "after line 1");
            Call("DoSingleStep");
            Assert.True(_h.WaitFor(() => !_h.M.IsExecuting && _h.Get<int>("_currentLine") == 2, 10000), "after line 2");
            // The second step ran index 1, so the head is at X1 Z2 and has not run X3.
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
            // The first line the job itself reported is 7, the start line.
            lock (lines) Assert.Equal(7, lines[0]);         // the lines before it were not run
        }

        [Fact]
        public void ToolChangePauseWaitsForTheAcknowledgeAndTheHeadReturns()
        {
            // Two M0 pauses, at indexes 2 and 4, one before the X2 move and one after it.
            _h.Load("toolchange.ngc", "G21 G90", "G0 X1 Y1 Z2", "M0", "G0 X2", "M0", "G0 X3", "M30");
            Call("DoRewind");
            Call("DoCycleStart");
            Assert.True(_h.WaitFor(() => _h.Snap().ToolChangeDue, 10000), "paused for the tool change");
            // While paused, this call with true and RunKind.None is expected to return false.
            Assert.False((bool)Call("ToolChangeArmed", true, RunKind.None));
            _h.Set("_stepJogMode", false);
            Call("PadDown", Pad("Y+"));
            // The result is kept and the pad released before asserting, so a failed check does not
            // leave the jog running.
            bool jogged = _h.WaitFor(() => _h.Snap().Pos[1] > 1.5, 10000);
            Call("PadUp", Pad("Y+"));
            Assert.True(jogged, "jogged during the pause");
            Call("DoToolChangeAck");
            // After the acknowledge the head goes back to Y1, where it paused, runs G0 X2 and
            // stops at the second M0: X2 Y1 with a tool change due again.
            Assert.True(_h.WaitFor(() => Math.Abs(_h.Snap().Pos[0] - 2) < 0.01 && Math.Abs(_h.Snap().Pos[1] - 1) < 0.01 && _h.Snap().ToolChangeDue, 10000),
                "back at the hold point, then on to X2 and the next pause: X" + _h.Snap().Pos[0] + " Y" + _h.Snap().Pos[1] + " " + _h.LastBody);
            // STOP in a pause ends it too, so the job can be resumed or run from a line again.
            Call("DoStop");
            // Both the run and the pending tool change end.
            Assert.True(_h.WaitFor(() => !_h.M.IsExecuting && !_h.Snap().ToolChangeDue, 10000), "the pause ended with the STOP");
        }

        [Fact]
        public void MdiSendsALineAndRefusesWhatCannotRun()
        {
            // The window's own history list, read below on the UI thread.
            var history = _h.Get<List<string>>("_mdiHistory");
            // Null from SubmitMdi means the line was accepted.
            Assert.Null(Call("SubmitMdi", "G21 G90 G0 X2.5"));
            Assert.True(_h.WaitFor(() => !_h.M.IsExecuting && Math.Abs(_h.Snap().Pos[0] - 2.5) < 0.01, 10000), "X at 2.5");
            // A blank line is refused with a message, not sent.
            Assert.Equal("Nothing to send.", Call("SubmitMdi", "  "));
            // M3.5 is refused with a message that begins with its text.
            Assert.StartsWith("M3.5 is not an M-code", (string)Call("SubmitMdi", "M3.5"));
            // The refused entries above did not reach the history.
            Assert.Equal("G21 G90 G0 X2.5", _h.Ui(() => history[history.Count - 1]));   // only what was sent
            // While a run-from-line waits, MDI answers "Blocked…".
            _h.Set("_rflWaiting", true);
            try { Assert.StartsWith("Blocked", (string)Call("SubmitMdi", "G0 X0")); }
            finally { _h.Set("_rflWaiting", false); }
        }

        [Fact]
        public void CycleStartStaysLockedBehindAClosedLicenseGate()
        {
            _h.Load("locked.ngc", "G21 G90", "G0 X1", "M30");
            // The working gate is kept and put back in finally.
            var open = _h.Get<Licensing.LicenseGate>("_licGate");
            // A newly built gate is expected to refuse both program start and MDI.
            _h.Set("_licGate", new Licensing.LicenseGate());
            try
            {
                Call("DoRewind");
                Call("DoCycleStart");
                // The refusal is a dialog.
                Assert.True(_h.Asked("Program start locked"));
                Thread.Sleep(200);
                Assert.Equal(RunKind.None, _h.M.ActiveRun);
                // MDI gives "Locked…" behind the same gate.
                Assert.StartsWith("Locked", (string)Call("SubmitMdi", "G0 X0"));
            }
            finally { _h.Set("_licGate", open); }
        }

        [Fact]
        public void ZTouchOffSetsWorkZeroAtContactLessThePlate()
        {
            Call("DoZTouchOff");
            // The probe flow runs in the background; its busy flag clears when it is done.
            Assert.True(_h.WaitFor(() => !_h.Get<bool>("_probeFlowBusy"), 15000), "probe finished");
            // At the contact height (machine -25 on the stand-in) work Z reads the plate thickness.
            Assert.True(_h.WaitFor(() => { var s = _h.Snap(); return Math.Abs(s.Pos[2] - (s.MachPos[2] + 25.0) - _h.Cfg.ProbePlateThickMm) < 0.2; }, 10000),
                "work Z at the contact = plate; now Z " + _h.Snap().Pos[2] + " at machine " + _h.Snap().MachPos[2] + " — " + _h.LastBody);
        }

        [Fact]
        public void EStopDisablesTheDrivesAndTheCardLeadsBackWithInit()
        {
            // 200 mm at F300 takes 40 s, so the move is still running when the E-stop comes.
            Assert.Null(Call("SubmitMdi", "G21 G90 G1 X200 F300"));
            Assert.True(_h.WaitFor(() => _h.Snap().Pos[0] > 0.5, 10000), "MDI line moving");
            Call("DoEStop");
            // DoEStop opens the recovery card before it returns.
            var card = _h.Get<EStopRecoveryForm>("_estopForm");
            Assert.NotNull(card);
            Assert.True(_h.Ui(() => card.Visible));
            Assert.True(_h.WaitFor(() => !_h.Snap().En[0], 10000), "drives off");
            // The operator's own stop: no report of an abort nobody asked for.
            var said = _h.Get<HelmButton>("_lblFileInfo");
            // The information label reports the end of the MDI line.
            Assert.True(_h.WaitFor(() => _h.Ui(() => said.Text).StartsWith("MDI: "), 10000), "the MDI line's end reported");
            Assert.DoesNotContain("no STOP was pressed", _h.Ui(() => said.Text));
            // INIT from the card brings the drives back.
            Call("DoRecoveryInit");
            Assert.True(_h.WaitFor(() => _h.Snap().En[0], 10000), "drives back on");
            // Once the board has settled from the forced stop it takes a line again.
            Assert.True(_h.WaitFor(() => Call("SubmitMdi", "G21 G90 G0 X0") == null, 15000), "a line sent after the recovery");
            Assert.True(_h.WaitFor(() => !_h.M.IsExecuting, 10000));
        }

        [Fact]
        public void EachRailItemOpensItsScreenAndControlReturns()
        {
            // For each rail item, the screen of that label shows and the rail marks it active.
            foreach (string label in new[] { "HOME", "FILES", "TOOLS", "MACROS", "PARTS", "STUDIO", "ENGRAVE", "SHEPHERD" })
            {
                Call("OnNavItem", label);
                // FeatureForm returns the screen form for a label.
                Form f = (Form)Call("FeatureForm", label);
                Assert.True(f != null && _h.Ui(() => f.Visible), label + " visible");
                Assert.Equal(label, _h.Ui(() => _h.Get<NavRail>("_rail").ActiveLabel));
            }
            Call("OnNavItem", "CONTROL");
            Assert.Equal("CONTROL", _h.Ui(() => _h.Get<NavRail>("_rail").ActiveLabel));
            // Going back to CONTROL hides the HOME screen.
            Assert.False(_h.Ui(() => ((Form)Call("FeatureForm", "HOME")).Visible));
        }

        [Fact]
        public void ExitAsksFirstNoKeepsTheWindowOpenAndYesEndsTheProgram()
        {
            // YES ends the process (Environment.Exit), so this window runs in a process of its own.
            Assert.Equal(new[] { "asked: Exit TorveFen?", "open after NO: True", "asked: Exit TorveFen?" }, OwnProcess(false));
        }

        [Fact]
        public void DemoModeRefusesMotionWithItsText()
        {
            // TORVEFEN_UIDEMO is read once per process: the window starts in a process of its own.
            string said = Assert.Single(OwnProcess(true));
            // The single printed line is the MDI answer, which begins with the demo-mode refusal.
            Assert.StartsWith("MDI G0 X5: DEMO MODE — motion and outputs are disabled", said);
        }

        /// <summary>Runs <see cref="OwnProgram"/>, the window built the way the test window is on
        /// its own stand-in board, and returns what it printed; it must end by itself with 0.</summary>
        private List<string> OwnProcess(bool demo)
        {
            // The exe and a Data folder holding an update.cfg that points at the loopback address.
            string dir = Path.Combine(Path.GetTempPath(), "tf-own-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "Data"));
            File.WriteAllText(Path.Combine(dir, "Data", "update.cfg"), "manifest_url=https://127.0.0.1:9/latest.txt\n");
            try
            {
                // References the framework assemblies and the assembly that holds MainForm; builds
                // an executable into the temp folder.
                var cp = new System.CodeDom.Compiler.CompilerParameters(new[] { "System.dll", "System.Drawing.dll",
                    "System.Windows.Forms.dll", typeof(MainForm).Assembly.Location }) { GenerateExecutable = true, OutputAssembly = Path.Combine(dir, "own.exe") };
                // Compiles OwnProgram in memory; its errors are printed through built.Output.
                var built = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(cp, OwnProgram);
                Assert.False(built.Errors.HasErrors, string.Join("\n", built.Output.Cast<string>()));
                // Runs the exe under mono with the simulated install folder as its one argument,
                // quoted for spaces.
                var psi = new System.Diagnostics.ProcessStartInfo("mono", "\"" + cp.OutputAssembly + "\" \"" + _h.Cfg.KMotionInstallDir + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true };
                // Lets mono find the TorveFen assemblies in the test folder.
                psi.EnvironmentVariables["MONO_PATH"] = AppDomain.CurrentDomain.BaseDirectory;
                // The program reads this to choose between the MDI line and the two closes.
                psi.EnvironmentVariables["TORVEFEN_UIDEMO"] = demo ? "1" : "0";
                var said = new List<string>();
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    // Output lines come in on another thread and are collected under a lock;
                    // events start only after BeginOutputReadLine, so none are lost.
                    p.OutputDataReceived += (a, e) => { if (e.Data != null) lock (said) said.Add(e.Data); };
                    p.BeginOutputReadLine();
                    // At most 60 s, then the process is killed.
                    bool ended = p.WaitForExit(60000);
                    if (!ended) p.Kill();
                    // The wait without a timeout also lets the asynchronous output reading finish
                    // before said is used.
                    p.WaitForExit();
                    Assert.True(ended, "still running: " + string.Join(" | ", said));
                    // 0 comes from Environment.Exit(0) in demo mode or from the YES exit.
                    Assert.Equal(0, p.ExitCode);
                }
                // Lines in the order the process printed them.
                return said;
            }
            finally { try { Directory.Delete(dir, true); } catch { } }
        }

        /// <summary>The control window as the program builds it. In demo mode it sends an MDI line
        /// and prints the answer; else the user closes it twice: the exit confirm is answered NO,
        /// then YES.</summary>
        private const string OwnProgram = @"
using System; using System.Reflection; using System.Windows.Forms; using TorveFen; using TorveFen.Controls;
class Own : HelmDialog.IDialogMirror
{
    int _exitAsked;
    public void Publish(HelmDialog d, string title, string heading, string body, string ok, string cancel)
    {
        Console.WriteLine(""asked: "" + heading);
        bool yes = heading != ""Exit TorveFen?"" || ++_exitAsked > 1;
        d.Shown += (s, e) => d.BeginInvoke(new Action(() => { d.DialogResult = yes ? DialogResult.OK : DialogResult.Cancel; d.Close(); }));
    }
    public void Retire(HelmDialog d) { }
    static void Main(string[] a)
    {
        var cfg = new HelmSettings { KMotionInstallDir = a[0], ConfirmExit = true, WarnIfLimitsUnset = false };
        Units.Bind(cfg);
        HelmDialog.Mirror = new Own();
        var f = new MainForm(cfg);
        f.Shown += (s, e) => f.BeginInvoke(new Action(() =>
        {
            if (Environment.GetEnvironmentVariable(""TORVEFEN_UIDEMO"") == ""1"")
            {
                const BindingFlags own = BindingFlags.Instance | BindingFlags.NonPublic;
                var t = new Timer { Interval = 100 };
                t.Tick += (s2, e2) =>
                {
                    if (!((MachineSnapshot)typeof(MainForm).GetField(""_snap"", own).GetValue(f)).Connected) return;
                    Console.WriteLine(""MDI G0 X5: "" + typeof(MainForm).GetMethod(""SubmitMdi"", own).Invoke(f, new object[] { ""G0 X5"" }));
                    Environment.Exit(0);
                };
                t.Start();
                return;
            }
            f.Close();
            Console.WriteLine(""open after NO: "" + (f.Visible && !f.IsDisposed));
            f.Close();
        }));
        Application.Run(f);
    }
}";

        [Fact]
        public void GoButtonsMoveToTheTypedCoordinates()
        {
            // Target boxes for X, Y and Z, in that order.
            var target = _h.Get<DarkTextBox[]>("_target");
            _h.Ui(() => { target[0].Text = "6.5"; target[1].Text = "-4"; target[2].Text = "3"; });
            // GO XY moves X and Y only.
            Tap(Button(_h.Form, "GO XY"));
            Assert.True(_h.WaitFor(() => { var s = _h.Snap(); return !_h.M.IsExecuting && Math.Abs(s.Pos[0] - 6.5) < 0.01 && Math.Abs(s.Pos[1] + 4) < 0.01; }, 10000), "at X6.5 Y-4");
            // Only direct children of the window are searched; the third plain "GO" button is the
            // Z row's.
            Tap(_h.Ui(() => _h.Form.Controls.OfType<HelmButton>().Where(b => b.Text == "GO").ToList())[2]);   // the Z row's
            Assert.True(_h.WaitFor(() => !_h.M.IsExecuting && Math.Abs(_h.Snap().Pos[2] - 3) < 0.01, 10000), "at Z3");
            // The Z move left X at 6.5.
            Assert.Equal(6.5, _h.Snap().Pos[0], 2);
        }

        [Fact]
        public void NewEditAndSaveWriteTheProgramUnderANewName()
        {
            _h.Load("old.ngc", "G0 X9", "M30");
            var editor = _h.Get<GCodeEditor>("_editor");
            var viewer = _h.Get<ToolpathControl>("_viewer");
            // NEW empties the editor and the preview.
            Tap(Button(_h.Form, "NEW"));
            Assert.Equal("", _h.Ui(() => editor.ProgramText));
            // A 1 s wait must stay false: the old toolpath does not return.
            Assert.False(_h.WaitFor(() => _h.Ui(() => viewer.SegmentCount) > 0, 1000), "the old toolpath came back");
            MethodInfo press = typeof(Control).GetMethod("OnKeyPress", BindingFlags.Instance | BindingFlags.NonPublic);
            // Types each character through the editor's own key-press handler.
            _h.Ui(() => { foreach (char c in "G0 X1 Y2") press.Invoke(editor, new object[] { new KeyPressEventArgs(c) }); });

            // SAVE on an untitled program asks for a name in the G-code folder
            Form dlg = Modal(() => Tap(Button(_h.Form, "SAVE")), f => f.GetType().Name == "DialogForm");
            string path = Path.Combine(_h.Cfg.GCodeDir, "new-part.ngc");
            try
            {
                _h.Ui(() =>
                {
                    // The file name box is the plain ComboBox (exact type, not a subclass) with a
                    // DropDown style.
                    All(dlg).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = "new-part.ngc";
                    All(dlg).OfType<Button>().First(b => b.Text == "Save").PerformClick();
                });
                // Saved means the file exists and the editor is no longer marked modified.
                Assert.True(_h.WaitFor(() => File.Exists(path) && !editor.Modified, 10000), "saved as " + path);
            }
            finally { Dismiss(dlg); }
            // The file holds exactly the typed text, with no trailing newline.
            Assert.Equal("G0 X1 Y2", File.ReadAllText(path));
            Assert.Equal("new-part.ngc · 1 lines", _h.Ui(() => _h.Get<HelmButton>("_lblFileInfo").Text));
            // LastFile.txt now holds the full path of the saved program.
            Assert.Equal(path, File.ReadAllText(Path.Combine(_h.Cfg.DataDir, "LastFile.txt")));   // reopened at the next start
        }

        [Fact]
        public void OverrideSlidersSetTheFeedRapidAndSpindleSpeed()
        {
            try
            {
                // The feed slider's right end is a 3.0 override.
                Slide(_h.Get<FlatSlider>("_feedSlider"), +1);
                Assert.Equal(3.0, _h.M.GetFeedOverride(), 3);
                // The rapid slider's left end puts 0.1 on the board.
                Slide(_h.Get<FlatSlider>("_rapidSlider"), -1);
                Assert.Equal(0.1, BoardOverride("FeedRateRapidOverride"), 3);
                // The spindle slider's left end commands 0 rpm.
                Slide(_h.Get<FlatSlider>("_spindleSlider"), -1);
                Assert.Equal(0, _h.M.SpindleCmdRpm);
            }
            finally
            {
                // Both resets, and the rapid slider put back to 1.0, run even after a failed
                // check.
                Call("ResetFeed");
                Call("ResetSpindle");
                _h.Ui(() => _h.Get<FlatSlider>("_rapidSlider").Value = 1.0);
            }
        }

        [Fact]
        public void SpindleStartsInTheArmedDirectionAndTheVacuumOutputSwitches()
        {
            var dir = _h.Get<HelmButton>("_dirChip");
            var spindle = _h.Get<AuxToggle>("_togSpindle");
            var vacuum = _h.Get<AuxToggle>("_togVacuum");
            // Arms CCW for the next start.
            Tap(dir);                                            // CCW for the next start
            Tap(spindle);
            Assert.True(_h.WaitFor(() => _h.Snap().SpindleOn && _h.Snap().SpindleCcw, 10000), "spindle on, CCW");
            // The slider's right end sets a new speed, and the direction must stay CCW.
            Slide(_h.Get<FlatSlider>("_spindleSlider"), +1);    // a new speed keeps the direction
            Thread.Sleep(300);
            Assert.True(_h.Snap().SpindleOn && _h.Snap().SpindleCcw, "still CCW after the speed change");
            Call("ResetSpindle");
            Tap(spindle);
            Assert.True(_h.WaitFor(() => !_h.Snap().SpindleOn, 10000), "spindle off");
            // Back to CW, so later tests start from the default direction.
            Tap(dir);                                            // back to CW
            Tap(vacuum);
            // Both the board's output and the window's remembered state read on.
            Assert.True(_h.WaitFor(() => _h.Snap().Vacuum && _h.Get<bool>("_lastVacuum"), 10000), "vacuum on");
            Tap(vacuum);
            Assert.True(_h.WaitFor(() => !_h.Snap().Vacuum, 10000), "vacuum off");
        }

        [Fact]
        public void TheInitHotkeyRunsInitAndEnablesTheDrives()
        {
            // E-stop is called straight on the controller, bypassing the window.
            _h.M.EStop();
            Assert.True(_h.WaitFor(() => !_h.Snap().En[0], 10000), "drives off");
            // F9 is passed to the window's own key-down handler.
            _h.Ui(() => typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(_h.Form, new object[] { new KeyEventArgs(Keys.F9) }));
            Assert.True(_h.WaitFor(() => { var s = _h.Snap(); return s.En[0] && s.En[1] && s.En[2]; }, 10000), "drives on after F9");
        }

        [Fact]
        public void SettingsSavesAValueThatTakesEffect()
        {
            // The ini file is backed up as bytes and restored, or deleted when it did not exist.
            string ini = Path.Combine(_h.Cfg.ExeDir, "TorveFen.ini");
            byte[] old = File.Exists(ini) ? File.ReadAllBytes(ini) : null;
            var rapid = _h.Get<FlatSlider>("_rapidSlider");
            Form setup = null;
            try
            {
                setup = Modal(() => Call("OnNavItem", "SETTINGS"), f => f is SetupForm);
                Tap(Button(setup, "MACHINE"));
                // On the MACHINE page the max rapid override becomes 0.5.
                _h.Ui(() => FieldOf<TextBox>(setup, "_maxRapidFro").Text = "0.5");
                string plate = null;
                // The plate thickness is kept, then made invalid.
                _h.Ui(() => { var t = FieldOf<TextBox>(setup, "_prPlate"); plate = t.Text; t.Text = "x"; });
                // The save is refused by a later page.
                Tap(Button(setup, "SAVE & CLOSE"));                  // a later page refuses the save
                Assert.True(_h.Asked("Check the probe / limit settings"), _h.LastBody);
                // The refused save left the setting at 1.0.
                Assert.Equal(1.0, _h.Cfg.MaxRapidFRO);               // and the machine page is put back
                _h.Ui(() => FieldOf<TextBox>(setup, "_prPlate").Text = plate);
                Tap(Button(setup, "SAVE & CLOSE"));
                Assert.True(_h.WaitFor(() => !setup.Visible, 10000), "settings closed");
                Assert.Contains("MaxRapidFRO=0.5", File.ReadAllLines(ini));
                Slide(rapid, -1);
                // After the save the slider's top maps to the new max: 0.5 rather than 1.0.
                Slide(rapid, +1);                                    // the top of the slider is now 50 %
                Assert.Equal(0.5, BoardOverride("FeedRateRapidOverride"), 3);
            }
            finally
            {
                Dismiss(setup);
                // The setting, the slider and the ini file are restored even after a failed check.
                _h.Cfg.MaxRapidFRO = 1.0;
                _h.Ui(() => rapid.Value = 1.0);
                if (old != null) File.WriteAllBytes(ini, old); else File.Delete(ini);
            }
        }

        [Fact]
        public void ImportFromKMotionCncBringsInTheMachineSettingsToolTableAndOffsets()
        {
            // a copy of the stand-in install, its planner lookahead changed to tell it apart
            string src = _h.Cfg.KMotionInstallDir, copy = Path.Combine(Path.GetTempPath(), "tf-import-" + Guid.NewGuid().ToString("N"));
            // Copies every file, keeping its path relative to src. For src "/t/inst" and
            // "/t/inst/KMotion/Data/x", Substring(src.Length + 1) gives "KMotion/Data/x".
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(copy, f.Substring(src.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            string copyData = Path.Combine(copy, "KMotion", "Data"), data = _h.Cfg.DataDir;
            // The lookahead goes from 3 to 2.5, so the value read after the import can only come
            // from the copy.
            File.WriteAllText(Path.Combine(copyData, "GCodeConfigCNC.txt"),
                File.ReadAllText(Path.Combine(copyData, "GCodeConfigCNC.txt")).Replace("m_TPLookahead=3", "m_TPLookahead=2.5"));
            var kept = new Dictionary<string, byte[]>();
            // Files the import overwrites are kept as bytes; null marks one that did not exist,
            // which is deleted afterwards.
            foreach (string f in new[] { Path.Combine(data, "Tool.tbl"), Path.Combine(data, "emc.var"), Path.Combine(_h.Cfg.ExeDir, "TorveFen.ini") })
                kept[f] = File.Exists(f) ? File.ReadAllBytes(f) : null;
            // Backup folders that existed before, so only those the import creates are removed.
            var backups = Directory.GetDirectories(data, "import-backup-*");
            double lookahead = _h.Cfg.TPLookahead;
            Form setup = null;
            try
            {
                setup = Modal(() => Call("OnNavItem", "SETTINGS"), f => f is SetupForm);
                Tap(Button(setup, "WIRING"));
                // Points the WIRING page at the copy before the import.
                _h.Ui(() => FieldOf<TextBox>(setup, "_installDir").Text = copy);
                Tap(Button(setup, "IMPORT FROM KMOTIONCNC…"));
                Assert.True(_h.Asked("KMotionCNC setup imported"), _h.LastBody);
                Assert.True(_h.WaitFor(() => !setup.Visible, 10000), "settings closed by the import");
                // The lookahead and the install folder now come from the copy, and the install
                // folder is saved in the ini.
                Assert.Equal(2.5, _h.Cfg.TPLookahead);
                Assert.Equal(copy, _h.Cfg.KMotionInstallDir);
                Assert.Contains("KMotionInstallDir=" + copy, File.ReadAllLines(Path.Combine(_h.Cfg.ExeDir, "TorveFen.ini")));
                foreach (string name in new[] { "Tool.tbl", "emc.var" })
                    Assert.Equal(File.ReadAllText(Path.Combine(copyData, name)), File.ReadAllText(Path.Combine(data, name)));
            }
            finally
            {
                Dismiss(setup);
                _h.Cfg.KMotionInstallDir = src;
                _h.Cfg.TPLookahead = lookahead;
                _h.Cfg.ConfirmExit = false;                          // the import reads it too
                // The restored settings are applied to the controller on the UI thread.
                _h.Ui(() => _h.M.ApplyLiveConfig());
                foreach (var k in kept) if (k.Value != null) File.WriteAllBytes(k.Key, k.Value); else File.Delete(k.Key);
                foreach (string b in Directory.GetDirectories(data, "import-backup-*"))
                    if (Array.IndexOf(backups, b) < 0) Directory.Delete(b, true);
                // The copied install tree is deleted last.
                Directory.Delete(copy, true);
            }
        }

        [Fact]
        public void AboutShowsTheProgramsVersion()
        {
            // ABOUT lives on the HOME screen, so the rail moves there first and back to CONTROL in
            // finally.
            Call("OnNavItem", "HOME");
            try
            {
                Tap(Button((Form)Call("FeatureForm", "HOME"), "ABOUT · HELP"));
                // The About heading begins with the program name and its displayed version.
                Assert.True(_h.Asked("TorveFen " + Updating.AppVersion.Display + " — "), _h.LastBody);
            }
            finally { Call("OnNavItem", "CONTROL"); }
        }

        [Fact]
        public void TravelGateRefusesTargetsOutsideTheLimitsAndSkipsNaN()
        {
            // Per-axis limits in mm: X 0..600, Y 0..400, Z -80..0.
            var applies = new[] { true, true, true };
            var lo = new[] { 0.0, 0.0, -80.0 };
            var hi = new[] { 600.0, 400.0, 0.0 };
            // All three targets are inside their ranges, so null means no objection.
            Assert.Null(Call("TargetGateCheck", new[] { 10.0, 399.9, -79.0 }, applies, lo, hi));
            // Y 400.5 is past its 400 limit, and the message names Y.
            string r = (string)Call("TargetGateCheck", new[] { 10.0, 400.5, -10.0 }, applies, lo, hi);
            Assert.StartsWith("Y would reach", r);
            // X -0.01 is just below its 0 limit.
            Assert.NotNull(Call("TargetGateCheck", new[] { -0.01, 5.0, -1.0 }, applies, lo, hi));
            // Axes not moved (NaN) and axes the gate does not cover are not checked.
            Assert.Null(Call("TargetGateCheck", new[] { double.NaN, double.NaN, -5.0 }, applies, lo, hi));
            // X 900 is outside its range, but the gate does not cover X, so nothing is refused.
            Assert.Null(Call("TargetGateCheck", new[] { 900.0, 5.0, -5.0 }, new[] { false, true, true }, lo, hi));
        }
    }
}
