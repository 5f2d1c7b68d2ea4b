using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TorveFen.Controls;
using TorveFen.Engrave;
using TorveFen.GCode;
using Xunit;

namespace TorveFen.Tests
{
    /// <summary>The CAM and feature screens through their own code: PARTS, MACROS, Studio, Engrave,
    /// Shepherd. Dialogs they raise are answered by a timer that ticks inside the dialog's own
    /// modal loop, so none is left waiting.</summary>
    public class ScreensTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "tf-screens-" + Guid.NewGuid().ToString("N"));
        private static readonly Rectangle Area = new Rectangle(0, 0, 1400, 900);
        private static readonly MethodInfo OnClick =
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);

        public ScreensTests() { Directory.CreateDirectory(_dir); }
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        // ---------------------------------------------------------------- helpers

        private static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        private static void Tap(Control b) { OnClick.Invoke(b, new object[] { EventArgs.Empty }); }

        private static HelmButton Button(Form f, string text)
        {
            return All(f).OfType<HelmButton>().First(b => !b.IsLabel && b.Text == text);
        }

        /// <summary>Answers every HelmDialog this thread opens (OK or cancel) and records its
        /// title line ("TITLE · heading").</summary>
        private sealed class Dialogs : IDisposable
        {
            private readonly System.Windows.Forms.Timer _t = new System.Windows.Forms.Timer { Interval = 30 };
            public readonly List<string> Seen = new List<string>();
            public bool Answer = true;

            public Dialogs()
            {
                _t.Tick += delegate
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    {
                        var d = f as HelmDialog;
                        if (d == null || !d.Visible || d.InvokeRequired || d.DialogResult != DialogResult.None) continue;
                        Seen.Add(d.Text);
                        d.DialogResult = Answer ? DialogResult.OK : DialogResult.Cancel;
                    }
                };
                _t.Start();
            }

            public void Dispose() { _t.Dispose(); }
        }

        private static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        private static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);
        }

        /// <summary>Picks a segment the way a tap does: a mouse-down at its centre.</summary>
        private static void Choose(SegmentedToggle seg, int index)
        {
            var r = (Rectangle)typeof(SegmentedToggle).GetMethod("SegRect", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(seg, new object[] { index });
            typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(seg,
                new object[] { new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0) });
        }

        private string Write(string name, string text)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>The (x, y, z) end points of every feed move, modal coordinates carried.</summary>
        private static List<double[]> FeedPoints(string gcode)
        {
            var pts = new List<double[]>();
            double x = 0, y = 0, z = 0;
            foreach (string raw in gcode.Split('\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith("(")) continue;
                string first = line.Split(' ')[0];
                bool feed = first == "G1" || first == "G2" || first == "G3";
                foreach (string w in line.Split(' '))
                {
                    double v;
                    if (w.Length < 2 || !double.TryParse(w.Substring(1), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out v)) continue;
                    if (w[0] == 'X') x = v;
                    if (w[0] == 'Y') y = v;
                    if (w[0] == 'Z') z = v;
                }
                if (feed) pts.Add(new[] { x, y, z });
            }
            return pts;
        }

        // Two closed regions (a 30 x 20 rectangle, a circle) and one open stroke, in mm.
        private const string ArtSvg =
            "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"60mm\" height=\"30mm\" viewBox=\"0 0 60 30\">" +
            "<path d=\"M2,2 h30 v20 h-30 z\"/><circle cx=\"48\" cy=\"12\" r=\"8\"/>" +
            "<line x1=\"2\" y1=\"28\" x2=\"58\" y2=\"28\"/><text x=\"1\" y=\"1\">hi</text></svg>";

        // ---------------------------------------------------------------- ENGRAVE

        [Fact]
        public void SvgImportMapsUnitsTransformsAndCurvesToMillimetres()
        {
            string svg = Write("shapes.svg",
                "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"2in\" height=\"1in\" viewBox=\"0 0 200 100\">" +
                // 100 user units = 1 inch; a 40 x 20 unit box moved by a group transform
                "<g transform=\"translate(20,10) scale(2)\"><rect x=\"0\" y=\"0\" width=\"20\" height=\"10\"/></g>" +
                // relative lines, H/V and an arc closing a half disc of radius 10 units
                "<path d=\"m100 50 h20 a10 10 0 0 1 -20 0 z\"/>" +
                "<polyline points=\"150,90 190,90 190,60\"/><image href=\"x.png\" width=\"5\" height=\"5\"/></svg>");
            var r = SvgImport.Load(svg);
            Assert.Null(r.Error);
            Assert.Equal("skipped: 1 image", r.Skipped);
            var a = r.Art;
            Assert.Equal(3, a.Paths.Count);
            Assert.Equal(2, a.ClosedCount);
            ArtPath box = a.Paths[0], half = a.Paths[1], line = a.Paths[2];
            Assert.Equal(4, box.Points.Count);
            Assert.Equal(2 * (40 + 20) * 0.254, box.Length, 6);          // 0.254 mm per unit
            box.ComputeBounds();
            Assert.Equal(0, box.MinX, 6);                                // the box is the left edge
            Assert.Equal((90 - 10) * 0.254, box.MaxY - a.Paths.Min(p => { p.ComputeBounds(); return p.MinY; }), 6);
            half.ComputeBounds();
            Assert.Equal(20 * 0.254, half.MaxX - half.MinX, 3);
            Assert.Equal(10 * 0.254, half.MaxY - half.MinY, 3);          // the arc bulges downward → below the flat edge
            Assert.InRange(half.Length, (20 + Math.PI * 10) * 0.254 - 0.02, (20 + Math.PI * 10) * 0.254);
            Assert.False(line.Closed);
            Assert.Equal(70 * 0.254, line.Length, 6);
        }

        // ---------------------------------------------------------------- SHEPHERD

        [Fact]
        public void ShepherdWizardRefusesAWrongBitThenCutsThePocketHere()
        {
            var cfg = new HelmSettings();
            cfg.SoftLimitMinMm[0] = 0; cfg.SoftLimitMaxMm[0] = 600;
            cfg.SoftLimitMinMm[1] = 0; cfg.SoftLimitMaxMm[1] = 400;
            var snap = new MachineSnapshot { Connected = true, ToolSlot = 3 };
            snap.MachPos[0] = 200; snap.MachPos[1] = 150; snap.MachPos[2] = -4;
            snap.Pos[0] = 40; snap.Pos[1] = 30; snap.Pos[2] = 12;
            double dia = 6.35;
            string started = null;
            var log = new List<string>();
            using (var dialogs = new Dialogs())
            using (var f = new TorveFen.Vision.ShepherdPuckForm(null, cfg, () => snap, (a, d, mm) => { },
                file => { started = file; return null; }, () => { }, () => 0.5, slot => dia, Area, log.Add))
            {
                f.Show();
                var next = Field<HelmButton>(f, "_btnNext");
                Tap(next);                                           // introduction → prepare
                Assert.False(next.Enabled);                          // a 6.35 mm bit is refused
                Assert.Equal("SWAP TO A 4 MM BIT", next.Text);
                dia = 4;
                Call(f, "SyncLive");                                 // the poll timer's tick
                Assert.True(next.Enabled);
                Tap(next);                                           // prepare → position
                Assert.Equal("LOCATION LOOKS GOOD →", next.Text);
                Tap(next);                                           // position → confirm
                Tap(Button(f, "▶  START CUT"));                      // confirmed by the dialog answer
                Assert.Single(dialogs.Seen);
                Assert.NotNull(started);
                string prog = File.ReadAllText(started);
                Assert.Contains("M3 S12000", prog);
                Assert.Contains("G0 X40 Y30", prog);                 // the work position at the cut
                Assert.Contains("G1 Z10.333 F300", prog);            // three passes to 5 mm deep
                Assert.Contains("G1 Z7 F300", prog);
                Assert.DoesNotContain("Z6.", prog);
                Assert.EndsWith("M5\nM2\n%\n", prog.Replace("\r\n", "\n"));
                Assert.Equal("CUTTING…", next.Text);
                f.OnRunEnded(0, null);
                Assert.Equal("FINISH · REGISTER PUCK", next.Text);
                f.Close();
                try { File.Delete(started); } catch { }
            }
        }

        // ---------------------------------------------------------------- MACROS

        /// <summary>Records InvokeAction; reports a connected, idle machine. Nothing else is used.</summary>
        private sealed class RecordingController : IMotionController
        {
            public readonly List<int> Invoked = new List<int>();
            public bool Executing;
            public void InvokeAction(int index) { Invoked.Add(index); }
            public bool IsExecuting { get { return Executing; } }

            public bool Ready { get { return true; } }
            public bool Connect() { return true; }
            public MachineSnapshot Poll() { return new MachineSnapshot { Connected = true }; }
            public MachineSnapshot PollPositions(MachineSnapshot last) { return last; }
            public RunKind ActiveRun { get { return RunKind.None; } }
            public string LastError { get { return null; } }
            public int LastCompletionLine { get { return 0; } }
            public int PhysExecLine { get { return 0; } }
            public double ActualFeedMmMin { get { return 0; } }
            public event Action<int> ExecLineChanged { add { } remove { } }
            public event Action<RunKind, int, string> RunCompleted { add { } remove { } }
            public event Action<List<PathSeg>, double> PathUpdated { add { } remove { } }
            public event Action<RunFromLinePlan, string> RunFromLinePlanReady { add { } remove { } }
            public bool HomingSupported { get { return false; } }
            public bool AxisHomeSupported(int axis) { return false; }
            public bool WindSupported { get { return false; } }
            public double GetFeedOverride() { return 1; }
            public double GetSpindleOverride() { return 1; }
            public double GetProgrammedFeed() { return 0; }
            public double GetProgrammedS() { return 0; }
            public double[] GetFixtureOffsetsMm(int fixture) { return new double[6]; }
            public double[] GetAxisOffsetsMm() { return new double[6]; }
            public bool ProbeConfigured { get { return false; } }
            public bool ProbeSequenceActive { get; set; }
            public List<PathSeg> GetPathSnapshot(ref int rev, out double planSecs) { planSecs = 0; return new List<PathSeg>(); }
            public void StopAllJogs() { }
            public void Halt() { }
            public void EStop() { }
            public bool FeedHoldToggle() { return false; }
            public void CancelRunFromLinePlan() { }
            public void SetAxisJog(int axis, double inchPerSec, JogSource source) { }
            public void StepMove(int axis, int dir, double distMm) { }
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
            public string MachineMoveAndWait(int a, double t, double v, Func<bool> abort) { return null; }
            public string ClearFeedHoldForRetract(int timeoutMs) { return null; }
            public string ProbeZDownAndWait(double maxDistMm, double feedMmMin,
                out double contactMachineZmm, out double contactWorkZmm, Func<bool> abort)
            { contactMachineZmm = contactWorkZmm = 0; return null; }
            public void Dispose() { }
        }

        [Fact]
        public void MacrosRunsTheChosenButtonActionOnTheController()
        {
            var cfg = new HelmSettings();
            McodeAction m2 = cfg.FindMcode(13);
            m2.Name = "Dust boot";
            m2.ActionType = 4;
            m2.File = "boot.c";
            m2.Hotkey = (int)Keys.F4;
            var m = new RecordingController();
            var snap = new MachineSnapshot { Connected = true };
            var log = new List<string>();
            using (var f = new MacrosScreenForm(null, cfg, m, () => snap, Area, log.Add))
            {
                f.Show();
                var runs = All(f).OfType<HelmButton>().Where(b => b.Text == "RUN").ToList();
                Assert.Equal(6, runs.Count);                         // INIT + Macro 1-5
                // the rows are self-painted ListRows (internal): read their cells
                Func<Control, string, string> cell = (c, n) => (string)c.GetType().GetField(n).GetValue(c);
                Assert.Contains(All(f), c => c.GetType().Name == "ListRow" && cell(c, "Primary") == "DUST BOOT"
                                             && cell(c, "Col2") == "KEY F4");
                Tap(runs[2]);                                        // Macro 2 = action 13
                Tap(runs[0]);                                        // INIT = action 11
                Assert.Equal(new[] { 13, 11 }, m.Invoked);
                Assert.False(runs[3].Enabled);                       // a slot with no caption
                Tap(runs[3]);
                // a running program blocks every action
                m.Executing = true;
                Tap(runs[2]);
                Assert.Equal(new[] { 13, 11 }, m.Invoked);
                Assert.Contains(log, l => l.Contains("Dust boot"));
                f.Close();
            }
        }
    }
}
