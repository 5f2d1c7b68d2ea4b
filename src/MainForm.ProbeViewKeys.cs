/*
 * Handles the main window's tool-length probe, 3D-view buttons, overlay options popup, keyboard
 * shortcuts, shutdown and switch-probe window. A tool probe is checked and confirmed on the UI
 * thread, measured on a background thread, then written to the tool table, pushed to the
 * controller and reported back on the UI thread. The instance fields _probeFlowBusy, _closing and
 * _lastOrientIdx carry state between these handlers, and viewer and overlay toggles are written
 * through _cfg.SaveOverrides. On shutdown, polling stops before the controller is disposed, and
 * the process is ended explicitly.
 */
using System;
using System.IO;
using System.Drawing;
using System.Globalization;
using System.Media;
using System.Threading;
using System.Windows.Forms;
using TorveFen.Pendant;
using TorveFen.Controls;

namespace TorveFen
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Looks up the slot in a freshly loaded Tool.tbl, runs the preflight, asks for
        /// confirmation, then measures on a worker thread. The same row list is saved afterwards,
        /// so every other row is written back as it was loaded.
        /// </summary>
        private void RunToolProbe(int slot)
        {
            // Blocks a second probe flow. The flag is set only after the operator confirms, and it
            // is cleared on the UI thread once the worker finishes, whatever the outcome.
            if (_probeFlowBusy) return;
            var rows = ToolTableFile.Load(Path.Combine(_cfg.DataDir, "Tool.tbl"));
            ToolRow tool = null;
            // If the table has duplicate slots, the first row with a matching slot wins.
            foreach (var r in rows) if (r.Slot == slot) { tool = r; break; }
            if (tool == null)
            {
                AlertRun("Tool probe", "Tool slot " + slot + " was not found in the tool table.");
                return;
            }
            var seq = new ToolProbeSequence(_m, _cfg, new ManualToolAcquire(this));
            // Preflight returns null when the machine is ready, otherwise a one-line reason.
            string why = seq.Preflight(_snap);
            if (why != null) { AlertRun("Tool probe", why); return; }
            // Invariant culture keeps a '.' decimal separator in the coordinates shown in the
            // confirmation.
            var ci = CultureInfo.InvariantCulture;
            if (!HelmDialog.Confirm(this, "TORVEFEN — TOOL PROBE", "Measure T" + slot + " length?",
                "The machine WILL MOVE, in this order:\n" +
                "1)  you insert T" + slot + " (prompt follows)\n" +
                "2)  Z rises to safe height (machine " + _cfg.SafeZMachineMm.ToString("0.##", ci) + ")\n" +
                "3)  rapid to the tool probe  X" + _cfg.ToolProbeXMm.ToString("0.##", ci) +
                "  Y" + _cfg.ToolProbeYMm.ToString("0.##", ci) + "\n" +
                "4)  down to search start Z" + _cfg.ToolProbeStartZMm.ToString("0.##", ci) + "\n" +
                "5)  probe down max " + _cfg.ProbeMaxDistMm.ToString("0.#", ci) +
                " mm at " + _cfg.ProbeFeedMmMin.ToString("0", ci) + " mm/min\n" +
                "6)  LENGTH ← this insertion's contact height; Z returns to safe height\n\n" +
                "The length is valid ONLY until the tool leaves the collet.",
                "START", HelmDialog.Tone.Warn)) return;
            _probeFlowBusy = true;
            new Thread(delegate()
            {
                // lenIn is in inches, because Run reports the contact height in inches. err stays
                // null unless Run or the catch sets it.
                double lenIn = 0; string err = null;
                try
                {
                    // Progress strings are marshalled to the UI through SafeInvoke. The abort
                    // callback polls _closing, so closing the form makes each wait inside Run give
                    // up.
                    err = seq.Run(tool,
                        delegate(string msg) { SafeInvoke(delegate { MdiMessage(msg, false); }); },
                        delegate { return _closing; },
                        out lenIn);
                    // Run returns "" on success. The order that follows is: set the row's length,
                    // save the file, push the table to the controller, then mark the slot as
                    // freshly probed.
                    if (string.IsNullOrEmpty(err))
                    {
                        tool.Length = lenIn;
                        ToolTableFile.Save(Path.Combine(_cfg.DataDir, "Tool.tbl"), rows);
                        _m.PushToolTable(rows);
                        ToolLengthState.MarkProbed(slot);
                    }
                }
                catch (Exception ex) { err = KflopController.Describe(ex); }
                finally
                {
                    // Runs on the UI thread for success, error and exception alike. This is the
                    // only place that clears _probeFlowBusy.
                    SafeInvoke(delegate
                    {
                        _probeFlowBusy = false;
                        UpdateFileInfo();
                        if (string.IsNullOrEmpty(err))
                        {
                            // Converts to mm only when the display is metric. For example, a
                            // contact of 2 in is shown as 2 × Units.MmPerInch mm.
                            double len = _cfg.DisplayInch ? lenIn : lenIn * Units.MmPerInch;
                            HelmDialog.Alert(this, "TORVEFEN — TOOL PROBE",
                                "T" + slot + " measured",
                                "LENGTH = " + len.ToString("0.###", CultureInfo.InvariantCulture)
                                + (_cfg.DisplayInch ? " in" : " mm")
                                + " (machine-frame contact) written to the tool table. Valid for THIS insertion only — it goes stale when the tool leaves the collet.",
                                HelmDialog.Tone.Confirm);
                        }
                        else if (!err.StartsWith("Cancelled"))
                        {
                            // Errors that start with "Cancelled", such as the manual prompt's
                            // "Cancelled at tool insertion.", skip this alert, so backing out
                            // raises no warning.
                            HelmDialog.Alert(this, "TORVEFEN — TOOL PROBE",
                                "T" + slot + " probe did not complete", err, HelmDialog.Tone.Warn);
                        }
                    });
                }
            })
            { IsBackground = true, Name = "ToolProbe" }.Start();
        }
        /// <summary>
        /// Index 0–3 picks an orientation and remembers it. Index 4 fits the view without changing
        /// the remembered orientation. Index 5 toggles perspective, and any other index does
        /// nothing.
        /// </summary>
        private void OnViewButton(int i)
        {
            switch (i)
            {
                case 0: _viewer.ViewIso(); _lastOrientIdx = 0; break;
                case 1: _viewer.ViewTop(); _lastOrientIdx = 1; break;
                case 2: _viewer.ViewFront(); _lastOrientIdx = 2; break;
                case 3: _viewer.ViewSide(); _lastOrientIdx = 3; break;
                case 4: _viewer.Fit(); break;
                // After toggling, the segment selection goes back to the last orientation so PERSP
                // does not stay selected. A failed save is ignored, and the setting stays in
                // effect in memory.
                case 5: { _cfg.ViewerPerspective = !_cfg.ViewerPerspective; _viewer.Perspective = _cfg.ViewerPerspective;
                          try { _cfg.SaveOverrides(); } catch { } _viewSeg.SelectedIndex = _lastOrientIdx; SyncPerspSeg(); } break;
            }
        }
        /// <summary>
        /// Marks the PERSP item with a dot while perspective is on. It writes and repaints only
        /// when item 5 exists and its text actually differs.
        /// </summary>
        private void SyncPerspSeg()
        {
            string want = _cfg.ViewerPerspective ? "● PERSP" : "PERSP";
            if (_viewSeg.Items.Length > 5 && _viewSeg.Items[5] != want)
            { _viewSeg.Items[5] = want; _viewSeg.Invalidate(); }
        }
        /// <summary>
        /// Builds a borderless, non-modal popup of overlay toggles under the options button. It
        /// closes on Escape or when it loses activation.
        /// </summary>
        private void OpenViewOptions()
        {
            var pop = new Form();
            pop.FormBorderStyle = FormBorderStyle.None;
            pop.StartPosition = FormStartPosition.Manual; pop.ShowInTaskbar = false;
            pop.BackColor = Theme.BgPanel; pop.ClientSize = new Size(S(250), S(188));
            // Starts 2 px below the button's bottom-left corner. The popup is then shifted left so
            // its right edge lines up with the button's right edge.
            var bp = _btnViewOpts.PointToScreen(new Point(0, _btnViewOpts.Height + 2));
            pop.Location = new Point(bp.X + _btnViewOpts.Width - pop.Width, bp.Y);
            pop.Paint += delegate(object s2, PaintEventArgs pe)
            { using (var pen = new Pen(Theme.BorderCol)) pe.Graphics.DrawRectangle(pen, 0, 0, pop.ClientSize.Width - 1, pop.ClientSize.Height - 1); };
            // Dismiss on focus loss.
            pop.Deactivate += delegate { pop.Close(); };
            // KeyPreview lets the popup see Escape before its buttons do.
            pop.KeyPreview = true;
            pop.KeyDown += delegate(object s2, KeyEventArgs ke) { if (ke.KeyCode == Keys.Escape) pop.Close(); };
            // Adds one row: a wide label button and a small ON/OFF latch at the same y. Clicking
            // either one runs the same flip.
            Action<string, int, Func<bool>, Action> row = delegate(string label, int y, Func<bool> get, Action toggle)
            {
                var btn = new HelmButton { Text = label, Align = HAlign.Left, Weight = 600, SpacingEm = 1f,
                    TextPx = (float)(12 * _s), Ux = (float)_s,
                    BackN = Color.Empty, BackH = Theme.BgControlHover, TextN = Theme.TextSecondary,
                    TextH = Theme.TextPrimary, BackColor = Theme.BgPanel, BorderPx = 0,
                    Bounds = new Rectangle(S(12), y, pop.ClientSize.Width - S(24) - S(66), S(34)) };
                var chk = new HelmButton { Text = get() ? "ON" : "OFF", Weight = 700, SpacingEm = 1f,
                    TextPx = (float)(10 * _s), Ux = (float)_s, BackN = Theme.BgControl,
                    BackH = Theme.BgControlHover, TextN = Theme.TextMutedC, TextH = Theme.TextSecondary,
                    BackColor = Theme.BgPanel, LatchBack = Theme.Over(Theme.BgPanel, Theme.Amber, 0.14),
                    LatchText = Theme.Amber, LatchBorder = Theme.Over(Theme.BgPanel, Theme.Amber, 0.55),
                    Latched = get(), Bounds = new Rectangle(pop.ClientSize.Width - S(74), y + S(3), S(60), S(28)) };
                // Re-reads the setting after toggling, so the latch and its text show the actual
                // value rather than an assumed one. Save failures are swallowed.
                Action flip = delegate
                {
                    toggle(); chk.Latched = get(); chk.Text = get() ? "ON" : "OFF";
                    try { _cfg.SaveOverrides(); } catch { }
                };
                btn.Click += delegate { flip(); };
                chk.Click += delegate { flip(); };
                pop.Controls.Add(btn); pop.Controls.Add(chk);
            };
            var gh = new HelmButton { Text = "TOOLPATH OVERLAYS", IsLabel = true, Align = HAlign.Left,
                Weight = 700, SpacingEm = 2f, TextPx = (float)(10 * _s), Ux = (float)_s,
                TextN = Theme.TextLabel, TextH = Theme.TextLabel, BackN = Color.Empty,
                BackColor = Theme.BgPanel, BorderPx = 0, Bounds = new Rectangle(S(12), S(8), S(220), S(20)) };
            pop.Controls.Add(gh);
            // Rows are 38 scaled px apart and 34 high. The last row, at 146, ends at 180, which
            // stays inside the 188 px client height.
            row("SOFT-LIMIT BOUNDARY", S(32), delegate { return _cfg.ViewerShowLimits; }, delegate { _cfg.ViewerShowLimits = !_cfg.ViewerShowLimits; });
            row("ORIGIN · ACTIVE WCS", S(70), delegate { return _cfg.ViewerShowOrigin; }, delegate { _cfg.ViewerShowOrigin = !_cfg.ViewerShowOrigin; });
            row("HOME POSITION", S(108), delegate { return _cfg.ViewerShowHome; }, delegate { _cfg.ViewerShowHome = !_cfg.ViewerShowHome; });
            row("PERSPECTIVE VIEW", S(146), delegate { return _cfg.ViewerPerspective; }, delegate { _cfg.ViewerPerspective = !_cfg.ViewerPerspective; });
            pop.Show(this);
        }
        private static void Beep() { SystemSounds.Beep.Play(); }
        /// <summary>
        /// Keeps the title and hint in fields as well as showing them on the banner.
        /// </summary>
        private void ShowAlarm(string title, string hint) { _alarmTitle = title; _alarmHint = hint; _banner.ShowAlarm(title, hint); }
        /// <summary>
        /// An empty body falls back to the heading, so the dialog never shows an empty message.
        /// </summary>
        private void AlertRun(string heading, string body)
        { HelmDialog.Alert(this, "TORVEFEN", heading, string.IsNullOrEmpty(body) ? heading : body, HelmDialog.Tone.Warn); }
        /// <summary>
        /// Sends Ctrl+Z and Ctrl+Shift+Z to the program editor's undo and redo unless a text box
        /// has focus. In a text box, the box keeps its own undo.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Z | Keys.Control) || keyData == (Keys.Z | Keys.Shift | Keys.Control))
            {
                // Walks nested containers down to the innermost focused control, since
                // ActiveControl alone can point at a container.
                Control f = ActiveControl;
                while (f is ContainerControl cc && cc.ActiveControl != null) f = cc.ActiveControl;
                if (!(f is TextBoxBase) && _editor != null)
                {
                    if ((keyData & Keys.Shift) != 0) _editor.Redo(); else _editor.Undo();
                    // Returning true consumes the key so it is not processed again.
                    return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        /// <summary>
        /// Read once when the type initialises. Only the exact value "1" turns on the demo keys.
        /// </summary>
        private static readonly bool UiDemo = Environment.GetEnvironmentVariable("TORVEFEN_UIDEMO") == "1";
        /// <summary>
        /// Demo keys F6–F8 are checked first, then named-button hotkeys, then Escape.
        /// </summary>
        private void OnKey(object sender, KeyEventArgs e)
        {
            if (UiDemo)
            {
                if (e.KeyCode == Keys.F6) { _demoRunning = !_demoRunning; e.Handled = true; return; }
                if (e.KeyCode == Keys.F7) { _demoHeld = !_demoHeld; e.Handled = true; return; }
                if (e.KeyCode == Keys.F8)
                { ShowAlarm("ALARM — X AXIS LIMIT SWITCH TRIPPED",
                      "Motion stopped. Jog X away from the switch, then reset. Position is retained."); e.Handled = true; return; }
            }
            // A hotkey of 0 or less means the button has none. When several buttons share a key,
            // the first match in NamedButtons wins.
            foreach (McodeAction b in _cfg.NamedButtons())
            {
                if (b.Hotkey > 0 && e.KeyValue == b.Hotkey)
                { _m.InvokeAction(b.Index); e.Handled = true; return; }
            }
            // Escape is marked handled even when the abort is declined.
            if (e.KeyCode == Keys.Escape)
            { if (HelmDialog.Confirm(this, "TORVEFEN — ABORT", "ABORT?",
                    "E-STOP: all motion stops, user threads are killed and the axes are disabled. Re-INIT afterwards.", "ABORT", HelmDialog.Tone.Danger)) DoEStop(); e.Handled = true; }
        }
        /// <summary>
        /// Asks for confirmation only on a user-initiated close, with ConfirmExit on and no
        /// shutdown already under way. Any other reason shuts down directly.
        /// </summary>
        private void OnClosingForm(object sender, FormClosingEventArgs e)
        {
            if (!_closing && _cfg.ConfirmExit && e.CloseReason == CloseReason.UserClosing)
            {
                string info = _m.IsExecuting
                    ? "A program is RUNNING. The board keeps executing it under its own control if you exit."
                    : "Close the TorveFen control screen?";
                if (!HelmDialog.Confirm(this, "TORVEFEN — EXIT", "Exit TorveFen?", info, "EXIT", HelmDialog.Tone.Warn))
                { e.Cancel = true; return; }
            }
            // Setting _closing also makes a running tool probe's abort callback return true.
            _closing = true;
            try { _timer.Stop(); } catch { }            // stop polling BEFORE releasing the controller
            try { HelmDialog.Mirror = null; } catch { } // don't mirror into a form being torn down
            try { if (_pendant != null) _pendant.Dispose(); } catch { }
            try { if (_probeForm != null && !_probeForm.IsDisposed) _probeForm.Close(); } catch { }
            // Jogs are stopped before disposal, so no jog is left running when the controller is
            // released.
            try { _m.StopAllJogs(); } catch { }
            // Dispose on a short-lived background thread and wait at most 5 s, so a blocked controller
            // cannot keep the process alive; the process is then ended explicitly.
            try
            {
                var t = new Thread(delegate()
                {
                    try { if (_m != null) _m.Dispose(); } catch { }
                }) { IsBackground = true, Name = "ControllerDispose" };
                t.Start();
                // If disposal is still running after 5000 ms, the wait ends. Because the thread is
                // a background thread, it cannot hold the process open.
                t.Join(5000);
            }
            catch { }
            StartupLog.Write("exit: clean shutdown");
            // Ends the process here, so normal form teardown after this handler does not run.
            Environment.Exit(0);
        }

        // One non-modal switch-probe window; a second request brings the open one to the front.
        private void OpenSwitchProbe()
        {
            var kf = _m as KflopController;   // the switch probe needs the KFLOP controller
            if (kf == null) { AlertRun("Diagnostics", "The switch probe needs the KFLOP controller."); return; }
            if (_probeForm != null && !_probeForm.IsDisposed) { _probeForm.BringToFront(); return; }
            _probeForm = new SwitchProbeForm(kf, _cfg, _s);
            // Clearing the field on close lets the next request create a new window.
            _probeForm.FormClosed += delegate { _probeForm = null; };
            _probeForm.Show(this);
            // Targets a spot 20 scaled px inside the main form's right edge and 60 below its top.
            int px = Right - _probeForm.Width - S(20), py = Top + S(60);
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            // Clamps the window into the screen's working area. For example, with wa.Right = 1920,
            // a width of 400 and px = 1700, X becomes min(1700, 1520) = 1520.
            _probeForm.Location = new Point(Math.Max(wa.Left, Math.Min(px, wa.Right - _probeForm.Width)),
                                            Math.Max(wa.Top, Math.Min(py, wa.Bottom - _probeForm.Height)));
        }
        private class Lay { public Control C; public Rectangle R; public float Px; }

        /// <summary>Decides whether a running job holds the toolpath cursor's path.
        ///   Arm:      a job claims the path.
        ///   Abort:    releases the claim.
        ///   Complete: releases the claim.
        /// Any other event leaves the claim unchanged; adoption is allowed only while no job holds the path.</summary>
        public static class JobPathGate
        {
            public static bool MayAdopt(bool jobOwnsPath) { return !jobOwnsPath; }
            /// <summary>
            /// Arm always claims the path, and Abort and Complete always release it, whatever the
            /// prior state. The default branch only catches values outside the three named members.
            /// </summary>
            public static bool Next(bool jobOwnsPath, JobPathEvent ev)
            {
                switch (ev)
                {
                    case JobPathEvent.Arm: return true;
                    case JobPathEvent.Abort: return false;
                    case JobPathEvent.Complete: return false;
                    default: return jobOwnsPath;
                }
            }
        }

        public enum JobPathEvent { Arm, Abort, Complete }

        public struct ResumeTgt
        {
            public double X, Y, Z;
            public bool UsedExactRest;
        }

        public struct RunOutcome
        {
            public bool Failed;
            public bool Halted;
            public bool ConfirmedStop;
            public bool UnexpectedAbort;
            public bool ResumeReapproachFailed;
        }
    }
}
