using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using TorveFen.Controls;
using TorveFen.GCode;
using TorveFen.Updating;

namespace TorveFen
{
    public partial class MainForm : Form
    {
        // ====================== LAYOUT ======================
        // Every control is built at its place in a 1920x1080 design; _s scales that design
        // uniformly into the client area, anchored at the top-left.

        private const int DesignW = 1920, DesignH = 1080;

        /// <summary>The design line of the single-step run now in flight; -1 when none.</summary>
        private int _stepLine = -1;
        /// <summary>The job's tail collection and completion belong to a run started here.</summary>
        private bool _jobFromHere;

        /// <summary>Design pixels to client pixels at the current scale.</summary>
        private int S(double v) { return (int)Math.Round(v * _s); }

        /// <summary>Recomputes the scale from the client size and places every control recorded
        /// in the layout list, with its text size and Ux scaled to match.</summary>
        private void DoLayout()
        {
            Size cs = ClientSize;
            // A minimized window reports an empty client area; the last layout is kept.
            if (cs.Width < 16 || cs.Height < 16) return;
            _s = Math.Min(cs.Width / (double)DesignW, cs.Height / (double)DesignH);
            float ux = (float)_s;
            SuspendLayout();
            foreach (Lay lay in _layout)
            {
                // Edges are scaled, not sizes, so neighbouring controls keep their 1 px seams.
                int x0 = S(lay.R.Left), y0 = S(lay.R.Top);
                lay.C.Bounds = new Rectangle(x0, y0, Math.Max(1, S(lay.R.Right) - x0), Math.Max(1, S(lay.R.Bottom) - y0));
                ApplyUx(lay.C, ux, lay.Px);
            }
            ResumeLayout(false);
            // An open screen covers the content area; one built for another size is rebuilt.
            if (_activeFeature != null)
            {
                Form f = FeatureForm(_activeFeature);
                if (f != null && !f.IsDisposed && f.Visible && f.Bounds != FeatureScreenBounds())
                    OnNavItem(_activeFeature);
            }
            Invalidate(true);
        }

        /// <summary>Hands the scale to a control: Ux for the ones that draw in design units, and
        /// the pixel text size for buttons and text boxes.</summary>
        private static void ApplyUx(Control c, float ux, float px)
        {
            switch (c)
            {
                case HelmButton b: b.Ux = ux; if (px > 0) b.TextPx = px * ux; break;
                case DarkTextBox t: t.Ux = ux; if (px > 0) t.SetFontPx(px * ux); break;
                case NavRail r: r.Ux = ux; break;
                case WordmarkControl w: w.Ux = ux; break;
                case ConnChip cc: cc.Ux = ux; break;
                case StatePill sp: sp.Ux = ux; break;
                case WcsChip wc: wc.Ux = ux; break;
                case ModalStrip ms: ms.Ux = ux; break;
                case LiveCluster lc: lc.Ux = ux; break;
                case BellButton bb: bb.Ux = ux; break;
                case AlarmBanner ab: ab.Ux = ux; break;
                case SegmentedToggle st: st.Ux = ux; break;
                case FlatSlider fs: fs.Ux = ux; break;
                case JogPadButton jp: jp.Ux = ux; break;
                case JogStickControl js: js.Ux = ux; break;
                case ToolpathControl tp: tp.Ux = ux; break;
                case GCodeEditor ed: ed.Ux = ux; break;
                case ProgressStrip ps: ps.Ux = ux; break;
                case AuxToggle at: at.Ux = ux; break;
                case EStopControl es: es.Ux = ux; break;
            }
            c.Invalidate();
        }

        /// <summary>Gives every control below root that still carries a system colour the themed
        /// colour of its parent, so nothing draws in the platform's default grey.</summary>
        private void ForceThemedBackgrounds(Control root)
        {
            foreach (Control c in root.Controls)
            {
                if (c is TextBoxBase || c is ListControl)
                {
                    if (c.BackColor.IsSystemColor) c.BackColor = Theme.BgPanelDeep;
                    if (c.ForeColor.IsSystemColor) c.ForeColor = Theme.TextPrimary;
                }
                else if (c.BackColor.IsSystemColor)
                {
                    c.BackColor = root.BackColor.IsSystemColor ? Theme.BgPanel : root.BackColor;
                }
                ForceThemedBackgrounds(c);
            }
        }

        /// <summary>The content area (right of the rail, between the top bar and the run band)
        /// in screen coordinates: where the feature screens and cards are placed.</summary>
        private Rectangle FeatureScreenBounds()
        {
            return RectangleToScreen(new Rectangle(S(ContentX), S(ContentY),
                S(DesignW) - S(ContentX), S(ContentB) - S(ContentY)));
        }

        /// <summary>Repaints the form around a control, pad design pixels out, so its glow halo
        /// is redrawn without repainting the whole window.</summary>
        private void InvalidateHalo(Control c, int pad)
        {
            if (c == null || !c.Visible) return;
            Rectangle r = c.Bounds;
            r.Inflate(S(pad), S(pad));
            Invalidate(r, false);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Dark title bar (DWMWA_USE_IMMERSIVE_DARK_MODE); absent outside Windows 10/11.
            try
            {
                int on = 1;
                DwmSetWindowAttribute(Handle, 20, ref on, sizeof(int));
            }
            catch { }
        }

        /// <summary>Paints the panel backdrops and seams behind the controls, then the glow halos
        /// of the glowing buttons and toggles.</summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            using (var panel = new SolidBrush(Theme.BgPanel))
            using (var deep = new SolidBrush(Theme.BgPanelDeep))
            using (var seam = new SolidBrush(Theme.Seam))
            {
                // left column: position card above the jog card
                g.FillRectangle(panel, R(ContentX, ContentY, ColRX - 1 - ContentX, ContentB - ContentY));
                // right column: toolpath zone, program panel, override cells
                g.FillRectangle(deep, R(ColRX, ContentY, ColRW, TpB - ContentY));
                g.FillRectangle(panel, R(ColRX, TpB + 1, ColRW, ContentB - TpB - 1));
                // run band
                g.FillRectangle(deep, R(RailW, RunY, DesignW - RailW, DesignH - RunY));

                g.FillRectangle(seam, R(RailW, BarH, DesignW - RailW, 1));
                g.FillRectangle(seam, R(ColRX - 1, ContentY, 1, ContentB - ContentY));
                g.FillRectangle(seam, R(ContentX, PosB, ColRX - 1 - ContentX, 1));
                g.FillRectangle(seam, R(ColRX, TpB, ColRW, 1));
                g.FillRectangle(seam, R(ColRX, PrgB, ColRW, 1));
                g.FillRectangle(seam, R(ColRX + 421, OvY, 1, ContentB - OvY));
                g.FillRectangle(seam, R(ColRX + 843, OvY, 1, ContentB - OvY));
                g.FillRectangle(seam, R(RailW, ContentB, DesignW - RailW, RunY - ContentB));
                if (_runSeamX > 0) g.FillRectangle(seam, R(_runSeamX, RunY + 14, 1, RunH - 28));
            }
            foreach (HelmButton b in _glowButtons) DrawHalo(g, b);
            foreach (AuxToggle t in new[] { _togSpindle, _togVacuum, _togDust, _togLight }) DrawHalo(g, t);
        }

        private Rectangle R(int x, int y, int w, int h)
        {
            int x0 = S(x), y0 = S(y);
            return new Rectangle(x0, y0, Math.Max(1, S(x + w) - x0), Math.Max(1, S(y + h) - y0));
        }

        private static void DrawHalo(Graphics g, Control c)
        {
            var src = c as IGlowSource;
            if (src == null || !c.Visible) return;
            Color col; float strength; int radius;
            src.GetGlow(out col, out strength, out radius);
            if (col.IsEmpty) return;
            GlowPainter.DrawHalo(g, c.Bounds, col, strength, radius);
        }

        // ---- jog pads ----

        /// <summary>One XY jog pad; a corner pad (both directions set) jogs X and Y together.</summary>
        private void AddPad(int x, int y, int w, int h, int dirX, int dirY, string label)
        {
            var b = new JogPadButton { DirX = dirX, DirY = dirY, Text = label };
            HookPad(b, x, y, w, h);
        }

        /// <summary>One vertical-axis pad (Z, A or B): dir is +1 or -1 along that axis.</summary>
        private void AddPadZ(int x, int y, int w, int h, int axis, int dir, string label)
        {
            var b = new JogPadButton { IsZ = true, Axis = axis, DirY = dir, Text = label };
            HookPad(b, x, y, w, h);
        }

        private void HookPad(JogPadButton b, int x, int y, int w, int h)
        {
            b.StepMode = _stepJogMode;
            b.Pressed += (a, e) => PadDown(b);
            b.Released += (a, e) => PadUp(b);
            Place(b, x, y, w, h, 13);
            _padButtons.Add(b);
        }

        /// <summary>The axis a vertical pad drives; XY pads report -1.</summary>
        private int VertAxisOf(JogPadButton b)
        {
            return b.IsZ ? b.Axis : -1;
        }

        /// <summary>The four step sizes in the display unit, as the step selector shows them.</summary>
        private string[] StepLabels()
        {
            double[] mm = _cfg.StepSizesActiveMm();
            var labels = new string[4];
            for (int i = 0; i < 4; i++)
            {
                double v = i < mm.Length ? Units.FromMm(mm[i]) : 0;
                labels[i] = v.ToString(Units.Inch ? "0.####" : "0.###", System.Globalization.CultureInfo.InvariantCulture);
            }
            return labels;
        }

        // ---- override cells ----

        /// <summary>An override cell whose second line is a static caption.</summary>
        private void BuildOverrideCell(int x, int y, int w, string title, string sub, Color accent,
                                       out FlatSlider slider, out HelmButton valueLabel, Action reset)
        {
            HelmButton caption;
            BuildOverrideCell(x, y, w, title, sub, accent, out slider, out valueLabel, out caption, reset);
        }

        /// <summary>A FEED / RAPID / SPINDLE cell: title and a second line on the left, the
        /// slider, the value and a reset button. The second line is returned so a live readout
        /// can be written into it.</summary>
        private void BuildOverrideCell(int x, int y, int w, string title, string sub, Color accent,
                                       out FlatSlider slider, out HelmButton valueLabel, out HelmButton actualLabel, Action reset)
        {
            int h = ContentB - y;
            Lbl(x + 16, y + 7, 110, 20, 12, title, accent, 700, 2, HAlign.Left, false);
            actualLabel = Lbl(x + 16, y + 30, 120, 22, 12, sub, Theme.TextMutedC, 500, 0.5f, HAlign.Left, true);
            var rst = HelmButton.Grey("");
            rst.Icon = Glyph.RotateCw;
            rst.IconSize = 13;
            rst.BorderN = Theme.BorderCol2; rst.BorderH = Theme.BorderCol2;
            rst.Click += (a, e) => reset();
            HB(rst, x + w - 16 - 40, y + (h - 36) / 2, 40, 36, 11);
            valueLabel = Lbl(x + w - 16 - 40 - 8 - 84, y + 8, 84, h - 16, 20, "", Theme.TextPrimary, 600, 0, HAlign.Right, true);
            slider = new FlatSlider { Accent = accent };
            Place(slider, x + 140, y + (h - 32) / 2, w - 140 - 16 - 40 - 8 - 84 - 12, 32);
        }

        // ====================== NAVIGATION ======================

        /// <summary>Routes a rail item (or a HOME "GO TO" tile): the feature screens overlay the
        /// content area, CONTROL returns to the main view, DIAG and SETTINGS open their windows.</summary>
        private void OnNavItem(string label)
        {
            if (_closing) return;
            switch (label)
            {
                case "CONTROL":
                    HideFeatures(null);
                    break;
                case "HOME":
                    ShowFeature(label, FeatureScreen(ref _homeScreen, label, b => new HomeScreenForm(this, _cfg, _fixLib,
                        () => _snap, () => _file, LoadToControl, OnHomeTile, b, StartupLog.Write)));
                    break;
                case "FILES":
                    ShowFeature(label, FeatureScreen(ref _filesScreen, label, b => new FilesScreenForm(this, _cfg, _fixLib,
                        ActiveFixture, LoadToControl, () => !_m.IsExecuting, b, StartupLog.Write)));
                    break;
                case "PARTS":
                    ShowFeature(label, FeatureScreen(ref _quickParts, label, b => new QuickPartsForm(this, _cfg, _fixLib,
                        ActiveFixture, LoadToControl, b)));
                    break;
                case "STUDIO":
                    ShowFeature(label, FeatureScreen(ref _studioForm, label, b => new StudioForm(this, _cfg, _fixLib,
                        ActiveFixture, LoadToControl, b)));
                    break;
                case "ENGRAVE":
                    ShowFeature(label, FeatureScreen(ref _engraveForm, label, b => new EngraveForm(this, _cfg, _fixLib,
                        ActiveFixture, LoadToControl, b)));
                    break;
                case "SHEPHERD":
                    ShowFeature(label, FeatureScreen(ref _shepherdForm, label, b => new TorveFen.Vision.ShepherdPuckForm(this, _cfg,
                        () => _snap, (axis, dir, mm) => { if (!JogBlocked) _m.StepMove(axis, dir, mm); else JogRefused(JogBlockReason()); },
                        LoadAndStart, DoStop, () => _progress.LastProgress, ToolDiaMm, b, StartupLog.Write)));
                    break;
                case "TOOLS":
                    ShowFeature(label, FeatureScreen(ref _toolsScreen, label, b => new ToolsScreenForm(this, _cfg, () => _snap,
                        RunToolProbe, () => _snap.Connected && !_m.IsExecuting && !_probeFlowBusy, b, StartupLog.Write)));
                    break;
                case "MACROS":
                    ShowFeature(label, FeatureScreen(ref _macrosScreen, label, b => new MacrosScreenForm(this, _cfg, _m,
                        () => _snap, b, StartupLog.Write)));
                    break;
                case "DIAG":
                    OpenSwitchProbe();
                    break;
                case "SETTINGS":
                    string back = _activeFeature ?? "CONTROL";
                    _rail.SetActive("SETTINGS");
                    try
                    {
                        using (var dlg = new SetupForm(_cfg, _m, _s, 0))
                            dlg.ShowDialog(this);
                    }
                    finally { _rail.SetActive(back); }
                    // Jog speeds, step sizes or units may have changed in settings.
                    ConfigureJogSlider();
                    SyncStepButtons();
                    // The screen left showing reads the saved settings again, as it does when shown.
                    Form shown = FeatureForm(back);
                    if (shown != null && !shown.IsDisposed && shown.Visible) { shown.Hide(); ShowFeature(back, shown); }
                    break;
            }
        }

        /// <summary>HOME's GO TO grid: the tiles are rail labels, except PENDANT, which shows the
        /// phone-connect card.</summary>
        private void OnHomeTile(string label)
        {
            if (label == "PENDANT") { ShowConnectPhone(); return; }
            OnNavItem(label);
        }

        /// <summary>The active work offset as a fixture 1..6 (G54 when the controller reports
        /// another system).</summary>
        private int ActiveFixture()
        {
            int f = _snap.FixtureIndex;
            return f >= 1 && f <= 6 ? f : 1;
        }

        /// <summary>Loads a program handed over by a screen and shows it on the CONTROL view.</summary>
        private void LoadToControl(string path)
        {
            LoadFile(path);
            if (_file == path) OnNavItem("CONTROL");
        }

        /// <summary>The feature screen held for a label (null when none is open).</summary>
        private Form FeatureForm(string label)
        {
            switch (label)
            {
                case "HOME": return _homeScreen;
                case "FILES": return _filesScreen;
                case "PARTS": return _quickParts;
                case "STUDIO": return _studioForm;
                case "ENGRAVE": return _engraveForm;
                case "SHEPHERD": return _shepherdForm;
                case "TOOLS": return _toolsScreen;
                case "MACROS": return _macrosScreen;
                default: return null;
            }
        }

        /// <summary>Returns the screen held in field, building it (owned by this window, at the
        /// content area) when there is none or the one held was built for another size.</summary>
        private T FeatureScreen<T>(ref T field, string label, Func<Rectangle, T> make) where T : Form
        {
            Rectangle b = FeatureScreenBounds();
            if (field != null && (field.IsDisposed || field.Size != b.Size))
            {
                T old = field;
                field = null;
                if (!old.IsDisposed) { try { old.Close(); } catch { } }
            }
            if (field == null)
            {
                T made = make(b);
                made.Owner = this;
                made.FormClosed += (s, e) => OnFeatureClosed(made);
                field = made;
            }
            field.Location = b.Location;
            return field;
        }

        /// <summary>A screen closed itself (Escape or its own close): forget it, and go back to
        /// CONTROL when it was the one showing.</summary>
        private void OnFeatureClosed(Form f)
        {
            string label = null;
            if (f == _homeScreen) { _homeScreen = null; label = "HOME"; }
            else if (f == _filesScreen) { _filesScreen = null; label = "FILES"; }
            else if (f == _quickParts) { _quickParts = null; label = "PARTS"; }
            else if (f == _studioForm) { _studioForm = null; label = "STUDIO"; }
            else if (f == _engraveForm) { _engraveForm = null; label = "ENGRAVE"; }
            else if (f == _shepherdForm) { _shepherdForm = null; label = "SHEPHERD"; }
            else if (f == _toolsScreen) { _toolsScreen = null; label = "TOOLS"; }
            else if (f == _macrosScreen) { _macrosScreen = null; label = "MACROS"; }
            if (label != null && label == _activeFeature && !_closing)
            {
                _activeFeature = null;
                _rail.SetActive("CONTROL");
            }
        }

        private void ShowFeature(string label, Form f)
        {
            HideFeatures(f);
            _activeFeature = label;
            _rail.SetActive(label);
            if (!f.Visible) f.Show();
            f.BringToFront();
            f.Activate();
        }

        /// <summary>Hides every feature screen but keep (their state is kept for the next
        /// visit) and marks CONTROL active when nothing is left showing.</summary>
        private void HideFeatures(Form keep)
        {
            foreach (string l in new[] { "HOME", "FILES", "PARTS", "STUDIO", "ENGRAVE", "SHEPHERD", "TOOLS", "MACROS" })
            {
                Form f = FeatureForm(l);
                if (f != null && f != keep && !f.IsDisposed && f.Visible) f.Hide();
            }
            if (keep == null)
            {
                _activeFeature = null;
                _rail.SetActive("CONTROL");
                Activate();
            }
        }

        /// <summary>The loaded tool slot's diameter from the tool table, in mm; 0 (unknown to
        /// SHEPHERD) when the slot is not in the table.</summary>
        private double ToolDiaMm(int slot)
        {
            try
            {
                foreach (ToolRow r in ToolTableFile.Load(Path.Combine(_cfg.DataDir, "Tool.tbl")))
                    if (r.Slot == slot) return r.Diameter * Units.MmPerInch;
            }
            catch { }
            return 0;
        }

        /// <summary>Loads a program a wizard generated and starts it as a job through the same
        /// gates as CYCLE START. Returns null once it runs, else the reason it did not.</summary>
        private string LoadAndStart(string path)
        {
            LoadFile(path);
            if (_file != path) return "The program could not be loaded.";
            string why = StartJob(true);
            return why == "" ? "The start was declined at a check." : why;
        }

        // ====================== RUNNING A PROGRAM ======================

        /// <summary>CYCLE START: starts the loaded program (or resumes it after a STOP); while a
        /// job runs it is the feed-hold toggle (TAP TO PAUSE / TAP TO RESUME).</summary>
        private void DoCycleStart()
        {
            MachineSnapshot s = _snap;
            if (!s.Connected) { Beep(); return; }
            if (_m.ActiveRun == RunKind.Job)
            {
                // The tool change is answered with the TOOL CHANGE button, not by resuming.
                if (s.ToolChangeDue) { Beep(); return; }
                DoFeedHold();
                return;
            }
            string why = StartJob(true);
            if (why != null && why.Length > 0) AlertRun("Cycle start", why);
        }

        /// <summary>Runs the gates and starts the loaded program from the current line. Returns
        /// null when the job started, "" when the operator declined at a gate (nothing to show),
        /// else the reason it was refused.</summary>
        private string StartJob(bool interactive)
        {
            MachineSnapshot s = _snap;
            if (!s.Connected) return "Not connected to the machine.";
            if (_m.IsExecuting || _rflWaiting || s.HomingActive || _ackBusy || _liftBusy || _slrBusy)
                return "A program or routine is running — wait for it or STOP it first.";
            if (_file == null && _editor.ProgramText.Trim().Length == 0)
                return "No program is loaded — OPEN a G-code file first.";
            if (!EnsureFileSaved() || _file == null) return "";
            // After a STOP the program carries on from the stopped line, re-approaching it from
            // safe height; REWIND starts it from the top instead.
            if (interactive && _resumeNeedsReapproach && _stopRestLineOk && _currentLine > 0)
            {
                if (HelmDialog.Confirm(this, "TORVEFEN — RESUME", "Resume from line " + (_currentLine + 1) + "?",
                    "The last run stopped at line " + (_currentLine + 1) + ". The head lifts to the program's clearance height, "
                    + "traverses to that line's start and feeds down before cutting on.\n\nREWIND first to run from the top.",
                    "RESUME", HelmDialog.Tone.Warn))
                    StartRunFromLine(_currentLine, true);
                return "";
            }
            if (!ProgramRunAllowed()) return "";
            if (_cfg.HomeRequired && _m.HomingSupported && !AllAxesHomed(s) && !HelmDialog.Confirm(this, "TORVEFEN — START", "Machine is NOT homed",
                "Positions may not match the fixture. Continue anyway?", "CONTINUE", HelmDialog.Tone.Warn))
                return "";
            if (_gateBusy) return "";
            _gateBusy = true;
            try
            {
                if (!TravelGatePassed(interactive)) return "";
                if (!SpindleGatePassed()) return "";
            }
            finally { _gateBusy = false; }
            _stopRestValid = false;
            return RunLines(_currentLine, -1);
        }

        /// <summary>Starts the interpreter on the loaded file as a job (endLine -1 = to the end)
        /// with the final travel gate. Returns null when it runs, else the controller's reason.</summary>
        private string RunLines(int startLine, int endLine)
        {
            // A job's own path collection must not replace the whole program's path.
            _expectJobPathUpdate = JobPathGate.Next(_expectJobPathUpdate, JobPathEvent.Arm);
            if (!_m.Run(_file, startLine, RunKind.Job, endLine, FinalTravelGate))
            {
                _expectJobPathUpdate = JobPathGate.Next(_expectJobPathUpdate, JobPathEvent.Abort);
                string err = _m.LastError;
                return string.IsNullOrEmpty(err) ? "The controller refused to start the program." : err;
            }
            _jobFromHere = true;
            _jobStart = Environment.TickCount / 1000.0;
            _jobEnd = -1;
            _currentLine = startLine;
            _viewer.LiveRun = true;
            ResetProgressRun();
            GateLog("job started at line " + (startLine + 1) + (endLine >= 0 ? " (single step)" : ""), _snap);
            return null;
        }

        /// <summary>STEP: runs just the current program line, then stops on the next one.</summary>
        private void DoSingleStep()
        {
            MachineSnapshot s = _snap;
            if (!s.Connected || _m.IsExecuting || _rflWaiting || s.HomingActive || _ackBusy || _liftBusy || _slrBusy) { Beep(); return; }
            if (_file == null && _editor.ProgramText.Trim().Length == 0) { AlertRun("Single step", "No program is loaded — OPEN a G-code file first."); return; }
            if (!EnsureFileSaved() || _file == null) return;
            if (_currentLine >= _editor.LineCount)
            {
                AlertRun("Single step", "The end of the program has been reached — REWIND to step from the top.");
                return;
            }
            if (!ProgramRunAllowed()) return;
            if (!TravelGatePassed(true)) return;
            int line = _currentLine;
            string why = RunLines(line, line);
            if (why != null) { AlertRun("Single step", why); return; }
            _stepLine = line;
            _editor.SetExecutionLine(line);
            _viewer.SetExecutedLine(line);
        }

        /// <summary>REWIND: back to the top of the program; forgets a pending resume.</summary>
        private void DoRewind()
        {
            if (_m.IsExecuting || _rflWaiting) { Beep(); return; }
            _currentLine = 0;
            _stepLine = -1;
            _resumeNeedsReapproach = false;
            _stopRestValid = false;
            _stopRestLineOk = false;
            _editor.ClearExecutionLine();
            _viewer.SetExecutedLine(-1);
            _viewer.LiveRun = false;
            ResetProgressRun();
            UpdateFileInfo();
        }

        /// <summary>The interpreter moved to another line of the running job.</summary>
        private void OnExecLine(int line)
        {
            if (_m.ActiveRun != RunKind.Job || line < 0) return;
            _currentLine = line;
            _editor.SetExecutionLine(line);
            _viewer.SetExecutedLine(line);
        }

        /// <summary>A run ended: MDI errors go to the MDI line, a preview's error to the viewer; a
        /// job records where it ended so CYCLE START can resume it.</summary>
        private void OnRunCompleted(RunKind kind, int status, string err)
        {
            err = err ?? "";
            if (kind == RunKind.Preview)
            {
                if (status != 0 && status != 1005 && err.Length > 0)
                {
                    StartupLog.Write("preview: ended with status " + status + " — " + err);
                    _viewer.SetPreviewError(err);
                    if (_previewInteractive) AlertRun("Preview failed", err);
                }
                return;
            }
            if (kind == RunKind.Mdi)
            {
                if (status != 0 && err.Length > 0) MdiMessage("MDI: " + err, true);
                return;
            }
            if (kind != RunKind.Job) return;

            _expectJobPathUpdate = JobPathGate.Next(_expectJobPathUpdate, JobPathEvent.Complete);
            _jobEnd = Environment.TickCount / 1000.0;
            bool mine = _jobFromHere;
            _jobFromHere = false;
            if (_shepherdForm != null && !_shepherdForm.IsDisposed) _shepherdForm.OnRunEnded(status, err);

            if (_stepLine >= 0)
            {
                int done = _stepLine;
                _stepLine = -1;
                if (status == 0)
                {
                    // The next line to step; the marker stays on the line just run.
                    _currentLine = done + 1;
                    return;
                }
                _currentLine = done;
            }
            else if (status == 0)
            {
                // Finished: the program is rewound for the next start.
                StartupLog.Write("job: completed " + (_file != null ? Path.GetFileName(_file) : "") + " in " + FmtClock((int)(_jobEnd - _jobStart)));
                _currentLine = 0;
                _resumeNeedsReapproach = false;
                _stopRestValid = false;
                _stopRestLineOk = false;
                _viewer.LiveRun = false;
                RestoreFullPathIfLost();
                UpdateFileInfo();
                return;
            }

            // Stopped or failed: remember where, so CYCLE START offers the resume.
            int ln = _m.LastCompletionLine >= 0 ? _m.LastCompletionLine : _currentLine;
            _currentLine = Math.Max(0, ln);
            // The line reports stop with the run: the marks move to the line it ended on here.
            _editor.SetExecutionLine(_currentLine);
            _viewer.SetExecutedLine(_currentLine);
            _stopRestWork = (double[])_snap.Pos.Clone();
            _stopRestValid = true;
            _stopRestLineOk = mine && _currentLine > 0;
            _resumeNeedsReapproach = _stopRestLineOk;
            StartupLog.Write("job: ended status=" + status + " at line " + (_currentLine + 1) + (err.Length > 0 ? " — " + err : ""));
            // STOP and E-STOP are the operator's own; anything else is reported.
            if (status != 1005 || err.StartsWith("Aborted by the controller"))
                if (err.Length > 0 && (_estopForm == null || _estopForm.IsDisposed)) AlertRun("Program stopped", err);
        }

        /// <summary>The controller rebuilt the program state up to the chosen line: confirm the
        /// start (interactive) and execute from there with the re-approach.</summary>
        private void OnRflPlanReady(RunFromLinePlan plan, string err)
        {
            _rflWaiting = false;
            UpdateFileInfo();
            if (plan == null)
            {
                _expectJobPathUpdate = JobPathGate.Next(_expectJobPathUpdate, JobPathEvent.Abort);
                AlertRun("Run from line", string.IsNullOrEmpty(err) ? "The program state could not be rebuilt." : err);
                return;
            }
            if (!_rflSilent)
            {
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                string spindle = plan.SpindleDir == 0 ? "OFF"
                    : plan.SpindleRpm.ToString("0", ci) + " RPM " + (plan.SpindleDir < 0 ? "CCW" : "CW");
                string body = "Line " + (plan.StartLine + 1) + ":  " + plan.LineText + "\n"
                    + "Start  X" + Units.Len(plan.StartXmm) + "  Y" + Units.Len(plan.StartYmm) + "  Z" + Units.Len(plan.StartZmm) + " " + Units.Label + " (work)\n"
                    + "Tool " + (plan.ToolSlot > 0 ? "T" + plan.ToolSlot : "—") + " · " + FixtureName(plan.FixtureIndex)
                    + " · spindle " + spindle + " · feed " + Units.FeedU(plan.FeedMmMin) + "\n\n"
                    + "The head rises to safe Z (machine " + Units.Len(plan.SafeZMachineMm) + "), traverses to the start X/Y, "
                    + "feeds down to the start Z, then continues the program.";
                foreach (string w in plan.Warnings) body += "\n• " + w;
                if (!HelmDialog.Confirm(this, "TORVEFEN — RUN FROM LINE", "Start from line " + (plan.StartLine + 1) + "?",
                    body, "START", HelmDialog.Tone.Warn))
                {
                    _m.CancelRunFromLinePlan();
                    _expectJobPathUpdate = JobPathGate.Next(_expectJobPathUpdate, JobPathEvent.Abort);
                    return;
                }
            }
            // The spindle spin-up wait inside the start must not freeze the window.
            _reapproaching = true;
            new Thread(delegate()
            {
                bool ok = false;
                string why = null;
                try { ok = _m.ExecuteRunFromLine(plan, FinalTravelGate); why = _m.LastError; }
                catch (Exception ex) { why = ex.Message; }
                SafeInvoke(delegate
                {
                    _reapproaching = false;
                    if (!ok)
                    {
                        _expectJobPathUpdate = JobPathGate.Next(_expectJobPathUpdate, JobPathEvent.Abort);
                        AlertRun("Run from line", string.IsNullOrEmpty(why) ? "The controller refused to start." : why);
                        return;
                    }
                    _jobFromHere = true;
                    _jobStart = Environment.TickCount / 1000.0;
                    _jobEnd = -1;
                    _currentLine = plan.StartLine;
                    _resumeNeedsReapproach = false;
                    _viewer.LiveRun = true;
                    ResetProgressRun();
                });
            }) { IsBackground = true, Name = "RunFromLine" }.Start();
        }

        /// <summary>The licence gate for running G-code; a refusal says why. Jogging is not
        /// affected.</summary>
        private bool ProgramRunAllowed()
        {
            TorveFen.Licensing.LicenseGate gate = _licGate;
            if (gate.CanRunPrograms) return true;
            AlertRun("Program start locked", gate.LockReason.Length > 0
                ? gate.LockReason
                : "Locked — activate a licence to run G-code. Jogging stays available.");
            return false;
        }

        /// <summary>A yes/no caution before a start. An answer already given for the same
        /// caution on the same file version is not asked again.</summary>
        private bool CautionConfirm(MachineSnapshot s, string heading, string body)
        {
            string sig = heading + "|" + (_file ?? "") + "|" + _fileMTime.Ticks + "|" + s.FixtureIndex;
            if (sig == _cautionAckSig) return true;
            bool ok = HelmDialog.Confirm(this, "TORVEFEN — CAUTION", heading, body, "START ANYWAY", HelmDialog.Tone.Warn);
            if (ok) _cautionAckSig = sig;
            return ok;
        }

        /// <summary>One line per gate decision in the startup log: what, the file, the active
        /// fixture and its origin, and what the gate could check against.</summary>
        private void GateLog(string what, MachineSnapshot s)
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            StartupLog.Write("gate: " + what + " | " + (_file != null ? Path.GetFileName(_file) : "(no file)")
                + " | " + FixtureName(s.FixtureIndex) + " origin ("
                + (s.MachPos[0] - s.Pos[0]).ToString("0.###", ci) + ", " + (s.MachPos[1] - s.Pos[1]).ToString("0.###", ci) + ", "
                + (s.MachPos[2] - s.Pos[2]).ToString("0.###", ci) + ") | limits " + (HomedWithArmedLimits(s) ? "ARMED" : "off")
                + " | floor " + (ZFloorArmed(s) ? "ARMED" : "off")
                + (_lastGateWasOverride ? " | caution overridden" : ""));
        }

        /// <summary>Homed (every axis with homing) and the soft limits are armed on the board.</summary>
        private bool HomedWithArmedLimits(MachineSnapshot s)
        {
            return s != null && s.Connected && s.SoftLimitsArmed && _cfg.AnySoftLimitSet && AllAxesHomed(s);
        }

        /// <summary>The Z floor is on and a work Z zero is set (the floor is relative to it).</summary>
        private bool ZFloorArmed(MachineSnapshot s)
        {
            return s != null && s.Connected && _cfg.ZFloorEnabled && Math.Abs(s.MachPos[2] - s.Pos[2]) >= 1.0;
        }

        /// <summary>The machine-frame travel a target may use, per X/Y/Z: the armed soft limits
        /// when homed, and for Z the work floor as the lowest point when it is armed.</summary>
        private void EffectiveGateBounds(MachineSnapshot s, out bool[] applies, out double[] lo, out double[] hi)
        {
            applies = new bool[3];
            lo = new double[] { double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
            hi = new double[] { double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity };
            bool limits = HomedWithArmedLimits(s);
            for (int a = 0; a < 3; a++)
            {
                if (!limits || !_cfg.SoftLimitAxisSet(a)) continue;
                applies[a] = true;
                lo[a] = _cfg.SoftLimitMinMm[a];
                hi[a] = _cfg.SoftLimitMaxMm[a];
            }
            if (ZFloorArmed(s))
            {
                double floorMach = _cfg.ZFloorWorkMm + (s.MachPos[2] - s.Pos[2]);
                applies[2] = true;
                lo[2] = Math.Max(lo[2], floorMach);
            }
        }

        /// <summary>Null when every applicable machine-frame target lies within [lo, hi]; else
        /// the refusal. NaN targets (axes not moved) are not checked.</summary>
        private string TargetGateCheck(double[] targetMach, bool[] applies, double[] lo, double[] hi)
        {
            const double Tol = 0.001;
            for (int a = 0; a < 3 && a < targetMach.Length; a++)
            {
                double t = targetMach[a];
                if (!applies[a] || double.IsNaN(t)) continue;
                if (t < lo[a] - Tol)
                    return HelmSettings.AxisNames[a] + " would reach " + Units.LenU(t) + " (machine), "
                        + Units.LenU(lo[a] - t) + " below the lowest allowed " + Units.LenU(lo[a]) + ".";
                if (t > hi[a] + Tol)
                    return HelmSettings.AxisNames[a] + " would reach " + Units.LenU(t) + " (machine), "
                        + Units.LenU(t - hi[a]) + " above the highest allowed " + Units.LenU(hi[a]) + ".";
            }
            return null;
        }

        /// <summary>The loaded program's travel (its preview extent) placed at the given work
        /// origin and checked against the machine travel; null when inside.</summary>
        private string ProgramTravelRefusal(double[] originMach, MachineSnapshot s)
        {
            bool[] applies; double[] lo, hi;
            EffectiveGateBounds(s, out applies, out lo, out hi);
            if (!HomedWithArmedLimits(s)) { applies[0] = false; applies[1] = false; }
            string r = TargetGateCheck(new[] { _minX + originMach[0], _minY + originMach[1], _minZ + originMach[2] }, applies, lo, hi);
            return r ?? TargetGateCheck(new[] { _maxX + originMach[0], _maxY + originMach[1], _maxZ + originMach[2] }, applies, lo, hi);
        }

        /// <summary>The start gate against the machine travel: the program's extent at the
        /// active origin must lie inside the armed limits (and above an armed Z floor). Where it
        /// cannot be checked the operator is asked (interactive) or the start is refused.</summary>
        private bool TravelGatePassed(bool interactive)
        {
            if (!_cfg.TravelCheckEnabled) return true;
            MachineSnapshot s = _snap;
            _lastGateWasOverride = false;
            if (!HomedWithArmedLimits(s) && !ZFloorArmed(s))
            {
                if (!_cfg.WarnIfLimitsUnset) return true;
                if (!interactive) { GateLog("REFUSED (travel limits not armed)", s); return false; }
                bool ok = CautionConfirm(s, "Travel limits not armed",
                    "The machine is not homed with armed soft limits, so this program's travel cannot be checked "
                    + "against the machine. Check the work zero and the clearances before starting.");
                _lastGateWasOverride = ok;
                GateLog(ok ? "CAUTION accepted (limits not armed)" : "CAUTION declined (limits not armed)", s);
                return ok;
            }
            if (!_hasBounds || _boundsStale)
            {
                if (!interactive) { GateLog("REFUSED (no program travel data)", s); return false; }
                bool ok = CautionConfirm(s, "Program travel unknown",
                    "No preview exists for this version of the program yet, so its travel cannot be checked "
                    + "against the machine limits.");
                _lastGateWasOverride = ok;
                GateLog(ok ? "CAUTION accepted (no travel data)" : "CAUTION declined (no travel data)", s);
                return ok;
            }
            string reason = ProgramTravelRefusal(new[] { s.MachPos[0] - s.Pos[0], s.MachPos[1] - s.Pos[1], s.MachPos[2] - s.Pos[2] }, s);
            if (reason != null)
            {
                GateLog("REFUSED — " + reason, s);
                if (interactive) AlertRun("Start refused — outside machine travel",
                    "At the " + FixtureName(s.FixtureIndex) + " zero the program leaves the machine travel: " + reason
                    + "\n\nCheck the work zero (or the fixture), then start again.");
                return false;
            }
            GateLog("travel passed", s);
            return true;
        }

        /// <summary>The last check, made by the controller with the origin the interpreter will
        /// really use (X, Y, Z in mm, tool length included).</summary>
        private string FinalTravelGate(double[] originMm)
        {
            if (!_cfg.TravelCheckEnabled || originMm == null || !_hasBounds || _boundsStale) return null;
            MachineSnapshot s = _snap;
            if (!HomedWithArmedLimits(s) && !ZFloorArmed(s)) return null;
            string r = ProgramTravelRefusal(originMm, s);
            return r == null ? null : "Start refused — outside machine travel: " + r;
        }

        /// <summary>The program's clearance height in the machine frame: its highest previewed Z
        /// at the active origin, kept below the Z soft limit. False without a preview.</summary>
        private bool TryProgramSafeZMachine(MachineSnapshot s, out double safeZMachineMm)
        {
            safeZMachineMm = double.NaN;
            if (!_hasBounds) return false;
            double z = _maxZ + (s.MachPos[2] - s.Pos[2]);
            if (_cfg.SoftLimitAxisSet(2)) z = Math.Min(z, _cfg.SoftLimitMaxMm[2] - SoftLimitRecovery.InsideMm);
            safeZMachineMm = z;
            return true;
        }

        // ---- preview ----

        /// <summary>Asks for a silent preview of the loaded file; the tick runs it once the
        /// controller is connected, ready and idle.</summary>
        private void RequestPreview()
        {
            _previewPending = _file != null;
        }

        /// <summary>Runs the interpreter over the loaded file in simulation to collect its path.</summary>
        private void DoSimulate(bool interactive)
        {
            if (_file == null) return;
            if (!_m.Ready || _m.IsExecuting)
            {
                if (interactive) Beep(); else _previewPending = true;
                return;
            }
            _previewInteractive = interactive;
            if (!_m.Run(_file, 0, RunKind.Preview))
            {
                string err = _m.LastError;
                StartupLog.Write("preview: could not start — " + err);
                _viewer.SetPreviewError(err);
                if (interactive) AlertRun("Preview failed", err);
            }
        }

        /// <summary>Whether the tick may stream the controller's path into the viewer: while a
        /// preview runs, or into an empty viewer — never while a job owns the path.</summary>
        private bool MayStreamAdopt(RunKind active, int viewerSegments, bool jobOwnsPath)
        {
            if (!JobPathGate.MayAdopt(jobOwnsPath)) return false;
            return active == RunKind.Preview || viewerSegments == 0;
        }

        /// <summary>Keeps the whole program's work-frame extent from its preview path.</summary>
        private void TrackBounds(List<PathSeg> segs)
        {
            if (segs == null || segs.Count == 0) return;
            double[] b = SegsBbox(segs);
            _minX = b[0]; _maxX = b[1];
            _minY = b[2]; _maxY = b[3];
            _minZ = b[4]; _maxZ = b[5];
            _hasBounds = true;
            _boundsStale = false;
        }

        // ---- tool change ----

        /// <summary>A tool change pause the TOOL CHANGE button answers: the controller waits on
        /// it inside a running program or MDI line.</summary>
        private bool ToolChangeArmed(bool toolChangeDue, RunKind active)
        {
            return toolChangeDue && (active == RunKind.Job || active == RunKind.Mdi);
        }

        /// <summary>TOOL CHANGE: resumes the program after the tool change. A head jogged away
        /// during the pause is first brought back to the hold point (safe Z, X/Y, then down).</summary>
        private void DoToolChangeAck()
        {
            if (_ackBusy) return;
            MachineSnapshot s = _snap;
            if (!ToolChangeArmed(s.ToolChangeDue, _m.ActiveRun)) { Beep(); return; }
            int tn = s.SelectedToolSlot > 0 ? s.SelectedToolSlot : s.ToolSlot;
            if (tn > 0 && !ToolLengthState.IsFresh(tn) && !HelmDialog.Confirm(this, "TORVEFEN — TOOL CHANGE",
                "T" + tn + " length is stale",
                "T" + tn + " has not been probed since it went in — the cut depth may be wrong. Probe it (TOOL PROBE) or resume anyway?",
                "RESUME ANYWAY", HelmDialog.Tone.Warn))
                return;
            ReleaseAllJogs();
            double[] hold = _toolHoldWork;
            bool moved = false;
            if (hold != null)
                for (int a = 0; a < 3; a++) if (Math.Abs(s.Pos[a] - hold[a]) > 0.05) moved = true;
            if (!moved)
            {
                _m.ToolChangeAck();
                return;
            }
            // Hold point in the machine frame (the work offsets do not change during the pause).
            var target = new double[3];
            for (int a = 0; a < 3; a++) target[a] = hold[a] + (s.MachPos[a] - s.Pos[a]);
            double safeZ = Math.Max(_cfg.SafeZMachineMm, Math.Max(s.MachPos[2], target[2]));
            if (_cfg.SoftLimitAxisSet(2)) safeZ = Math.Min(safeZ, _cfg.SoftLimitMaxMm[2] - SoftLimitRecovery.InsideMm);
            _ackBusy = true;
            _liftAbort = false;
            new Thread(delegate()
            {
                string err = "";
                // Held for the whole return, so STOP (Halt) aborts it.
                _m.ProbeSequenceActive = true;
                try
                {
                    Func<bool> abort = () => _liftAbort || _closing;
                    err = _m.MachineMoveAndWait(2, safeZ, _cfg.JogSpeed[2] * Units.MmPerInch, abort);
                    if (err.Length == 0) err = _m.MachineMoveAndWait(0, target[0], _cfg.JogSpeed[0] * Units.MmPerInch, abort);
                    if (err.Length == 0) err = _m.MachineMoveAndWait(1, target[1], _cfg.JogSpeed[1] * Units.MmPerInch, abort);
                    if (err.Length == 0) err = _m.MachineMoveAndWait(2, target[2], _cfg.JogSpeed[2] * Units.MmPerInch, abort);
                }
                catch (Exception ex) { err = ex.Message; }
                finally { _m.ProbeSequenceActive = false; }
                SafeInvoke(delegate
                {
                    _ackBusy = false;
                    if (err.Length > 0) { AlertRun("Tool change — the head did not return", err); return; }
                    StartupLog.Write("tool change: head back at the hold point — resuming");
                    _m.ToolChangeAck();
                });
            }) { IsBackground = true, Name = "ToolChangeReturn" }.Start();
        }

        // ---- Z touch-off ----

        /// <summary>Z TOUCH OFF: probes down onto the plate on the bed and sets work Z0 at the
        /// contact less the plate thickness (Z0 = the bed).</summary>
        private void DoZTouchOff()
        {
            if (_probeFlowBusy) return;
            MachineSnapshot s = _snap;
            if (!s.Connected || _m.IsExecuting || s.HomingActive) { Beep(); return; }
            if (!_m.ProbeConfigured) { AlertRun("Z touch off", "No probe input configured (SETUP → PROBE · LIMITS)."); return; }
            if (_cfg.AxisChannel[2] < 0 || !s.En[2]) { AlertRun("Z touch off", "The Z axis is not enabled — run INIT first."); return; }
            double plate = _cfg.ProbePlateThickMm;
            if (!HelmDialog.Confirm(this, "TORVEFEN — Z TOUCH OFF", "Probe Z onto the plate?",
                "Put the touch plate ON the bed under the tool and clip the probe lead on. Z WILL MOVE down at "
                + Units.FeedU(_cfg.ProbeFeedMmMin) + " for at most " + Units.LenU(_cfg.ProbeMaxDistMm)
                + " until it touches, then retracts.\n\nWork Z0 = contact − plate (" + Units.LenU(plate) + ").",
                "PROBE", HelmDialog.Tone.Warn)) return;
            _probeFlowBusy = true;
            _btnTouchOff.Latched = true;
            ReleaseAllJogs();
            new Thread(delegate()
            {
                string err;
                double contactMach = 0, contactWork;
                _m.ProbeSequenceActive = true;
                try
                {
                    err = _m.ProbeZDownAndWait(_cfg.ProbeMaxDistMm, _cfg.ProbeFeedMmMin, out contactMach, out contactWork, () => _closing);
                }
                catch (Exception ex) { err = KflopController.Describe(ex); }
                finally { _m.ProbeSequenceActive = false; }
                // Let the poll thread catch the position after the retract.
                Thread.Sleep(150);
                SafeInvoke(delegate
                {
                    _probeFlowBusy = false;
                    _btnTouchOff.Latched = false;
                    if (err.Length > 0) { AlertRun("Z touch off did not complete", err); return; }
                    // The current position reads the plate plus how far it is above the contact.
                    var targets = new double[HelmSettings.MaxAxes];
                    targets[2] = plate + (_latestSnap.MachPos[2] - contactMach);
                    if (!_m.SetWorkOffsets(1 << 2, targets, false)) { AlertRun("Z touch off — offset failed", _m.LastError); return; }
                    StartupLog.Write("touch-off: contact machine Z " + contactMach.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)
                        + " mm, plate " + plate.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + " mm → work Z0 set");
                    MdiMessage("Z touch off: work Z0 set on the bed (contact − plate " + Units.LenU(plate) + ")", false);
                });
            }) { IsBackground = true, Name = "ZTouchOff" }.Start();
        }

        // ====================== STOPPING ======================

        /// <summary>E-STOP: kills motion and the user threads and disables the axes, then shows
        /// the recovery card.</summary>
        private void DoEStop()
        {
            _liftAbort = true;
            StopWind();
            try { _m.EStop(); }
            catch (Exception ex) { StartupLog.Write("e-stop: controller call failed: " + ex.Message); }
            ReleaseAllJogs();
            _slrRecovered = false;
            StartupLog.Write("E-STOP");
            if (_estopForm == null || _estopForm.IsDisposed)
            {
                _estopForm = new EStopRecoveryForm(FeatureScreenBounds(), _axes, DoRecoveryInit, DoHomeAll, RecoverInsideLimits);
                _estopForm.FormClosed += (a, e) => _estopForm = null;
                _estopForm.Show(this);
            }
            _estopForm.UpdateStatus(_snap, _cfg);
            _estopForm.BringToFront();
        }

        /// <summary>Recovery card INIT: runs the configured INIT action (M11) to re-enable the drives.</summary>
        private void DoRecoveryInit()
        {
            McodeAction init = _cfg.FindMcode(HelmSettings.ActionIndexInit);
            if (init == null || !_snap.Connected || _m.IsExecuting) { Beep(); return; }
            _m.InvokeAction(init.Index);
        }

        /// <summary>Recovery card MOVE INSIDE: moves the axes that tripped a soft limit back
        /// inside it, one at a time, as the card's SoftLimitRecovery plan lists them.</summary>
        private void RecoverInsideLimits(SlrPlan plan)
        {
            if (_slrBusy || plan == null || plan.Kind != SlrKind.Recover) return;
            if (!_snap.Connected || _m.IsExecuting) { Beep(); return; }
            string list = "";
            foreach (SlrAxisMove mv in plan.Moves)
                list += "\n" + HelmSettings.AxisNames[mv.Axis] + " → " + Units.LenU(mv.TargetMm) + " (machine)";
            if (!HelmDialog.Confirm(this, "TORVEFEN — RECOVERY", "Move back inside the soft limits?",
                "These axes WILL MOVE, one at a time, at the slow jog speed:" + list, "MOVE", HelmDialog.Tone.Warn)) return;
            _slrBusy = true;
            _liftBusy = true;
            _liftAbort = false;
            new Thread(delegate()
            {
                string err = "";
                _m.ProbeSequenceActive = true;
                try
                {
                    foreach (SlrAxisMove mv in plan.Moves)
                    {
                        double v = Math.Max(1.0, _cfg.JogSpeed[mv.Axis] * Units.MmPerInch * _cfg.JogSlowPercent / 100.0);
                        err = _m.MachineMoveAndWait(mv.Axis, mv.TargetMm, v, () => _liftAbort || _closing);
                        if (err.Length > 0) break;
                    }
                }
                catch (Exception ex) { err = ex.Message; }
                finally { _m.ProbeSequenceActive = false; }
                SafeInvoke(delegate
                {
                    _slrBusy = false;
                    _liftBusy = false;
                    _slrRecovered = err.Length == 0;
                    StartupLog.Write("soft-limit recovery: " + (err.Length == 0 ? "axes back inside" : "failed — " + err));
                    if (err.Length > 0) AlertRun("Recovery move failed", err);
                });
            }) { IsBackground = true, Name = "SoftLimitRecovery" }.Start();
        }

        // ====================== UPDATES AND DEMO ======================

        /// <summary>Nothing is running or moving, so an update check or offer may interrupt.</summary>
        private bool MachineIdleForUpdate()
        {
            if (_updateSvc == null || _closing) return false;
            MachineSnapshot s = _snap;
            return !_m.IsExecuting && !_rflWaiting && !s.HomingActive && !_probeFlowBusy && !_ackBusy && !_liftBusy
                && !AnyVel(_btnVel) && !AnyVel(_stickVel) && (_estopForm == null || _estopForm.IsDisposed);
        }

        /// <summary>Checks for an update on a pool thread; an update found is kept for the offer.</summary>
        private void CheckUpdateAsync()
        {
            UpdateService svc = _updateSvc;
            if (svc == null || _updateBusy) return;
            _updateBusy = true;
            string dataDir = _cfg.DataDir;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    UpdateInfo info = svc.Check(UpdateService.RollbackFloor(dataDir));
                    if (info != null && info.Available) _updateInfo = info;
                }
                catch (Exception ex) { StartupLog.Write("update: check failed: " + ex.Message); }
                finally { _updateBusy = false; }
            });
        }

        /// <summary>Offers an update found by the check, once; on yes it is downloaded, verified
        /// against its signed hash, started, and TorveFen closes.</summary>
        private void MaybeOfferUpdate()
        {
            UpdateInfo info = _updateInfo;
            if (info == null || !info.Available || _updatePrompted || _updateBusy) return;
            _updatePrompted = true;
            if (!HelmDialog.Confirm(this, "TORVEFEN — UPDATE", "TorveFen " + info.Version + " is available",
                "This is " + AppVersion.Display + "." + (info.Notes.Length > 0 ? "\n\n" + info.Notes : "")
                + "\n\nDownload and install it now? The installer is checked against its signed hash before it runs, and TorveFen closes while it installs.",
                "INSTALL", HelmDialog.Tone.Info))
            {
                StartupLog.Write("update: " + info.Version + " declined for this session");
                return;
            }
            UpdateService svc = _updateSvc;
            _updateBusy = true;
            string dest = Path.Combine(_cfg.DataDir, "Updates");
            new Thread(delegate()
            {
                string err;
                string path = svc.DownloadVerified(info, dest, out err);
                SafeInvoke(delegate
                {
                    _updateBusy = false;
                    if (path == null) { AlertRun("Update failed", err); return; }
                    try { System.Diagnostics.Process.Start(path); }
                    catch (Exception ex) { AlertRun("Update failed", "The installer could not be started: " + ex.Message); return; }
                    StartupLog.Write("update: installer started — closing");
                    _closing = true;
                    Close();
                });
            }) { IsBackground = true, Name = "UpdateDownload" }.Start();
        }

        /// <summary>TORVEFEN_UIDEMO: the polled snapshot dressed as a homed, running machine so
        /// every state can be seen (F6 run, F7 hold, F8 alarm) while motion stays disabled.</summary>
        private MachineSnapshot DemoSnapshot()
        {
            MachineSnapshot real = _latestSnap ?? new MachineSnapshot();
            MachineSnapshot d = real.Clone();
            _demoTick++;
            d.Connected = true;
            for (int a = 0; a < _axes; a++) { d.En[a] = true; d.Homed[a] = true; }
            if (d.FixtureIndex < 1) d.FixtureIndex = 1;
            d.SoftLimitsArmed = _cfg.AnySoftLimitSet;
            d.StopImmediateState = _demoRunning && _demoHeld ? 1 : 0;
            d.SpindleOn = _demoRunning;
            if (_demoRunning)
            {
                // The head circles the work origin while the demo runs; a hold freezes it.
                if (!_demoHeld) _demoPhase += 0.05;
                d.Pos[0] = 60 + 40 * Math.Cos(_demoPhase);
                d.Pos[1] = 40 + 40 * Math.Sin(_demoPhase);
                d.Pos[2] = -3;
                for (int a = 0; a < 3; a++) d.MachPos[a] = d.Pos[a] + (real.MachPos[a] - real.Pos[a]);
            }
            return d;
        }

        private double _demoPhase;
    }
}
