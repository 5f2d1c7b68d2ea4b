using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

using TorveFen.GCode;
using TorveFen.Controls;

namespace TorveFen
{
    public partial class MainForm
    {
        /// <summary>The periodic UI pump: one snapshot drives every label/colour update for the tick;
        /// changed-only helpers no-op cheaply.</summary>
        private void OnTick(object sender, EventArgs e)
        {
            // Once closing starts, the tick does nothing at all, including jog pushes and dialog
            // scans.
            if (_closing) return; // never pump inputs into a shutting-down controller
            // The poll thread already refreshed and published _latestSnap; OnTick consumes it.
            _snap = _latestSnap;
            // In demo mode the published poll snapshot is replaced for the whole tick, so
            // everything below reads fake state.
            if (UiDemo) _snap = DemoSnapshot();   // fake machine state for visual verification
            var s = _snap;
            // This is evaluated before the try block, so it runs even when the update check below
            // throws.
            if (!_m.IsExecuting && !_rflWaiting && DateTime.UtcNow >= _licNextRefresh)
            {
                // License refresh is throttled to once per 30 s and skipped while executing or
                // while the run-from-line confirm is pending.
                _licNextRefresh = DateTime.UtcNow.AddSeconds(30);
                RefreshLicenseAsync();
            }
            try
            {
                if (MachineIdleForUpdate())
                {
                    if (DateTime.UtcNow >= _updateNextCheck)
                    {
                        // The next check time is moved 12 hours ahead before the async call. A
                        // failing or slow check therefore cannot start again on every tick.
                        _updateNextCheck = DateTime.UtcNow.AddHours(12);
                        CheckUpdateAsync();
                    }
                    MaybeOfferUpdate();
                }
            }
            catch (Exception ex) { StartupLog.Write("update tick failed (ignored): " + ex.Message); }
            // Native dialog watchdog (every 5th tick): a modal KMotion popup stalls the run.
            // An auto-cancelled popup raises the underflow alarm; one left open raises an alert.
            if (++_dlgScanTick >= 5) { _dlgScanTick = 0;
                NativeDialogWatcher.Scan(delegate(string t, string b, bool closed)
                {
                    StartupLog.Write("native dialog " + (closed ? "AUTO-CANCELLED" : "detected") + ": [" + t + "] " + b);
                    if (closed)
                        ShowAlarm("MOTION BUFFER UNDERFLOW — RUN STOPPED",
                            "The motion layer could not be fed in time and the run was aborted the safe way (the raw KMotion dialog was answered CANCEL automatically). If an axis faulted, run INIT, then CYCLE START to resume. Frequent underflows: close heavy programs, or reduce micro-segment density in the post (arc output).");
                    else
                        ShowAlarm("KMOTION SYSTEM DIALOG OPEN",
                            "A KMotion dialog is waiting on the DESKTOP and blocks the controller until answered: “"
                            + (b.Length > 160 ? b.Substring(0, 160) + "…" : b) + "”");
                }); }
            _stickXY.SafetyCheck();
            _stickZ.SafetyCheck();
            // Held DRO/MDI jog — defense against a lost mouse-up (release off-button, alt+tab,
            // message loss). Process-global check so a release that missed its button still clears.
            if (AnyVel(_btnVel)
                && (Control.MouseButtons & MouseButtons.Left) == 0
                && !AnyPadTouchHeld())
            {
                Array.Clear(_btnVel, 0, _btnVel.Length);
                foreach (var b in _padButtons) b.ForceRelease();
                RecomputeJog();
            }
            // Jog gate: any velocity that slipped in before the gate engaged is zeroed here
            // and the jogs are stopped.
            if (JogBlocked && (AnyVel(_btnVel) || AnyVel(_stickVel)))
            {
                Array.Clear(_btnVel, 0, _btnVel.Length);
                Array.Clear(_stickVel, 0, _stickVel.Length);
                _m.StopAllJogs();
            }
            // Blend + push.
            else if (AnyVel(_btnVel) || AnyVel(_stickVel)) RecomputeJog();

            // header chips (change-only)
            _connChip.Set(s.Connected,
                !s.Connected ? "NO LINK"
                : (s.ThreadStarved ? "KFLOP · NO FREE THREAD — WATCHDOG OFF" : "KFLOP · " + _pollMs + " ms"));
            string fname = FixtureName(s.FixtureIndex);
            var fixtureMeta = _fixLib != null ? _fixLib.Get(s.FixtureIndex) : null;
            _wcsChip.SetFixture(fname,
                _fixLib != null ? Theme.FromHex(_fixLib.ColorHexOf(s.FixtureIndex)) : Color.Empty,
                fixtureMeta != null ? fixtureMeta.Name.ToUpperInvariant() : "");
            SyncFileFixtureChip(s.FixtureIndex);

            string toolt = s.ToolSlot > 0 ? "T" + s.ToolSlot : "T—";
            // A pending tool selection is appended. For example, T3 loaded with T5 selected shows
            // "T3→T5"; a slot of 0 shows "T—".
            if (s.SelectedToolSlot > 0 && s.SelectedToolSlot != s.ToolSlot) toolt += "→T" + s.SelectedToolSlot;
            string sl; bool slWarn;
            // The order matters. No configured limit always reads OFF, even when connected.
            // Configured but disarmed reads OFF offline and WAIT HOME online.
            if (!_cfg.AnySoftLimitSet) { sl = "OFF"; slWarn = true; }
            else if (s.SoftLimitsArmed) { sl = "ARMED"; slWarn = false; }
            else if (!s.Connected) { sl = "OFF"; slWarn = true; }
            else { sl = "WAIT HOME"; slWarn = true; }
            _modalStrip.Set(toolt, s.AbsMode, s.MetricMode, sl, slWarn);
            // While the spindle is off the chip shows the remembered direction for the next start.
            bool ccwR = s.SpindleOn ? s.SpindleCcw : _spindleCcwArmed;
            // The direction is remembered only from a live, connected spindle. A stale snapshot
            // while offline cannot overwrite the armed direction.
            if (s.SpindleOn && s.Connected) _spindleCcwArmed = s.SpindleCcw;
            _dirChip.Latched = ccwR;
            string ccwText = ccwR ? "CCW" : "CW";
            if (_dirChip.Text != ccwText) _dirChip.Text = ccwText;

            bool homingSupported = _m.HomingSupported;

            // coordinates — show WORK (program) or MACHINE coordinates, toggled from the coords label
            _coordsToggle.Text = _showMach ? "MACH" : "WORK · " + fname;   // flush with the position-card header
            for (int a = 0; a < _axes; a++)
            {
                double show = _showMach ? s.MachPos[a] : s.Pos[a];       // shown coordinate
                double sub = _showMach ? s.Pos[a] : s.MachPos[a];        // the other frame
                _dro[a].Text = FmtDro(show);
                _droSub[a].Text = (_showMach ? "WORK " : "MACH ") + FmtDro(sub);
                // muted = offline or axis disabled · amber = homing, moving, or just after motion
                // · green = idle and enabled
                bool moved = s.Connected && (Math.Abs(s.Pos[a] - _lastDroPos[a]) > 0.0015
                                             || _btnVel[a] != 0.0 || _stickVel[a] != 0.0);
                _lastDroPos[a] = s.Pos[a];
                // Motion reloads a 2-tick hold that counts down on still ticks. A readout stays
                // amber for two ticks after motion stops, then turns green.
                if (moved) _droMoveHold[a] = 2;            // amber for 2 ticks after last motion
                else if (_droMoveHold[a] > 0) _droMoveHold[a]--;
                Color dc = (!s.Connected || !s.En[a]) ? Theme.TextMutedC
                         : (s.HomingActive || _droMoveHold[a] > 0) ? Theme.Amber : Theme.RunGreen;
                SetLabelColor(_dro[a], dc);

                // Homed colouring only applies when the controller supports homing. Otherwise the
                // chip colours are left as they are.
                if (homingSupported)
                { bool homed = s.Connected && s.Homed[a];
                    _axisChip[a].TextN = homed ? Theme.RunGreen : Theme.Amber;
                    _axisChip[a].TextH = _axisChip[a].TextN;
                    _axisChip[a].BackN = homed ? Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.1)
                                               : Theme.Over(Theme.BgPanel, Theme.Amber, 0.1); }
                bool interactive = _m.AxisHomeSupported(a);
                // IsLabel should be the inverse of interactive. Equality means the chip is in the
                // wrong state, so only then are IsLabel and the hover colour swapped and a repaint
                // requested.
                if (_axisChip[a].IsLabel == interactive)      // state changed → swap ONE property + restore
                { _axisChip[a].IsLabel = !interactive;        //  the hover back colour
                  _axisChip[a].BackH = Theme.Over(Theme.BgPanel, Theme.Amber, interactive ? 0.2 : 0.1);
                  _axisChip[a].Invalidate(); }
            }

            // run clock: counts while running, freezes at the last job's final time;
            // resets only on a new cycle-start
            bool running = _m.ActiveRun == RunKind.Job || _m.ActiveRun == RunKind.Mdi;
            if (UiDemo)   // demo run mode mocks the state
            {
                running = _demoRunning;
                // demo plan swap/restore keyed off the transition
                if (running && !_demoPlanActive)
                {
                    _demoSavedPlan = _planSegs;
                    var dp = new System.Collections.Generic.List<GCode.PathSeg>();
                    for (int pi = 0; pi < 40; pi++)
                        dp.Add(new GCode.PathSeg(pi % 7 == 0, 0, 0, 0, 10.0, 0, 0, pi, 2.0));
                    ResetProgressPlan(dp);
                    _jobStart = Environment.TickCount / 1000.0;
                    _demoLineTicks = 0;
                    _demoPlanActive = true;
                }
                else if (!running && _demoPlanActive)
                {
                    // Restoring the saved plan also resets the progress counters through
                    // ResetProgressPlan.
                    _demoPlanActive = false;
                    ResetProgressPlan(_demoSavedPlan);
                    _demoSavedPlan = null;
                }
                if (running && !_demoHeld) _demoLineTicks++;
                // The demo line advances one step every 20 unheld ticks and wraps after line 39.
                if (running) _currentLine = (_demoLineTicks / 20) % 40;   // cycle the 40 demo lines
            }
            bool held = s.StopImmediateState > 0;
            UpdateStatePill(s, running, held);
            UpdateCycleButton(running, held, s);
            SyncWindControls(running, held);

            UpdateToolChange(s);
            double now = Environment.TickCount / 1000.0;
            double clk = 0;
            // The clock needs _jobStart ≥ 0. While running it counts live, including while paused.
            // After the run it shows _jobEnd − _jobStart, and only when the end is not earlier
            // than the start. Otherwise it shows 0.
            if (running && _jobStart >= 0) clk = now - _jobStart;                 // ticks up while running/paused
            else if (_jobStart >= 0 && _jobEnd >= _jobStart) clk = _jobEnd - _jobStart; // frozen at the end time
            _lblClock.Text = FmtClock((int)clk);

            UpdateEta(running, s);

            // spindle / overrides
            double sProg = _m.GetProgrammedS() * _m.GetSpindleOverride();
            if (UiDemo && s.SpindleOn) sProg = 12000;   // demo spindle speed
            _togSpindle.Set(s.SpindleOn, s.SpindleOn ? "ON" : "OFF");
            _lastVacuum = s.Vacuum; _lastDust = s.Dust; _lastLight = s.Light;
            _togVacuum.Set(s.Vacuum, s.Vacuum ? "ON" : "OFF");
            _togDust.Set(s.Dust, s.Dust ? "ON" : "OFF");
            if (_togLight != null) _togLight.Set(s.Light, s.Light ? "ON" : "OFF");
            string spindleText = s.SpindleOn && sProg > 0 ? sProg.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " RPM" : "OFF";
            // live FEED readout, unit-safe (mm/min ↔ in/min); the spindle as "<RPM> RPM".
            double feedMm = UiDemo ? (s.SpindleOn ? 12000.0 * (_feedOvrPct / 100.0) : 0.0)
                              : _m.ActualFeedMmMin;
            string feedText = Units.FeedU(feedMm, 1, 0);
            if (s.SpindleOn && s.SpindleCcw) spindleText += " CCW";
            _liveCluster.Set(spindleText, s.SpindleOn, feedText);
            // jog SPEED/CAP readouts mirror the slider labels.
            _lblJogPct.Text = JogSpeedReadout();
            _lblJogCap.Text = JogCapReadout();

            // The slider value is a fraction and is rounded to the nearest percent. For example,
            // 0.996 gives (int)(99.6+0.5) = 100, so "100%".
            _lblRapidVal.Text = ((int)(_rapidSlider.Value * 100 + 0.5)).ToString() + "%";
            _lblFeedVal.Text = _feedOvrPct + "%";
            _lblFeedActual.Text = Units.FeedU(feedMm, 1, 0);
            _lblSpindleVal.Text = _spindleSlider.Value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            _viewer.UnitsLabel = Units.Label;
            // count = errors only — the connection state already reads from the chip.
            _bell.SetCount((_banner.Visible || _alarmTitle != null) ? 1 : 0);
            // Feed-override reclamp and the spindle tick run on every 10th tick only.
            if (++_refTick >= 10) {   // one throttle for both slow pollers
                _refTick = 0;
                ReclampFeedOverride();
                // the spindle slider tick marks the programmed S; NaN when unset.
                double programmedS = _m.GetProgrammedS();
                // A programmed S below 1 (unset or zero) hides the tick mark with NaN instead of
                // drawing it at 0.
                _spindleSlider.TickValue = programmedS >= 1 ? programmedS : double.NaN;
            }

            SyncStepButtons();
            if (MayStreamAdopt(_m.ActiveRun, _viewer.SegmentCount, _expectJobPathUpdate))
            {
                // adopt the controller's current path snapshot into the viewer
                double unused;
                var adopt = _m.GetPathSnapshot(ref _pathRev, out unused);
                if (adopt != null && adopt.Count > 0)
                {
                    _viewer.SetSegments(adopt);
                    // The iso fit happens once per session and only for paths over 50 segments.
                    // Tiny or partial paths do not set the camera.
                    if (!_viewFitDone && adopt.Count > 50) { _viewer.ViewIso(); _viewFitDone = true; }
                }
            }
            _viewer.WcsLabel = fname;
            UpdateViewerOverlays(s);
            _btnEStop.AnimateTick();
            if (running && !held) _btnGo.AnimateTick();
            if (_runChip.Visible) _runChip.AnimateTick();
            if (_banner.Visible && _banner.Animating) _banner.Invalidate();
            UpdateGlows();
            if (_estopForm != null && !_estopForm.IsDisposed) _estopForm.UpdateStatus(s, _cfg);
            // The decrement only runs while the count is positive. The file line is restored
            // exactly on the tick the count reaches zero, not on every tick after.
            if (_mdiMsgTicks > 0 && --_mdiMsgTicks == 0) UpdateFileInfo();   // restore the file line
            // MDI send and RUN FROM LINE only while connected, idle and no confirm dialog is up
            bool canSendMdi = s.Connected && !_m.IsExecuting && !_rflWaiting;
            if (_mdiSend.Enabled != canSendMdi) _mdiSend.Enabled = canSendMdi;
            if (_btnRunFrom.Enabled != canSendMdi) _btnRunFrom.Enabled = canSendMdi;

            // ---- deferred silent preview ----
            if (_previewPending && s.Connected && _m.Ready && !_m.IsExecuting)
            { _previewPending = false; DoSimulate(false); }

            // ---- first-run welcome: offer the KMotionCNC import once per session ----
            if (_cfg.FirstRun && !UiDemo && !_firstRunOffered)
            {
                // The flag is set before the offer, so a throwing import dialog is not reopened on
                // the next tick.
                _firstRunOffered = true;
                try { OfferFirstRunImport(); }
                catch (Exception ex) { StartupLog.Write("import: first-run offer failed: " + ex.Message); }
            }

            // ---- ask once per session which attached board this copy controls, when the
            // controller reports that a choice is needed ----
            if (!UiDemo && !_boardChoiceOffered && !_m.IsExecuting
                && _m is KflopController kb && kb.BoardChoiceNeeded)
            {
                // The same one-shot rule applies here: the flag is set first, so a failing or
                // dismissed dialog is not shown again this session.
                _boardChoiceOffered = true;
                try { OfferBoardChoice(kb); }
                catch (Exception ex) { StartupLog.Write("board: choice offer failed: " + ex.Message); }
            }

            // ---- G92 normalize: ONE-SHOT, fixture-zeroing machines with the feature on ----
            // Folds any leftover live G92 layer into the fixture entries, then clears the layer,
            // so every effective zero is unchanged. Requires the program bounds, so it runs after
            // the program path has resolved them; UiDemo never runs it.
            if (!_g92FoldDone && !UiDemo && _cfg.ZeroUsingFixtures
                && s.Connected && _m.Ready && !_m.IsExecuting && _hasBounds)
            {
                // The flag is set before the call, so an exception or a rollback still makes this
                // a one-shot for the session instead of a retry on every tick.
                _g92FoldDone = true;
                try { AutoFoldG92(); }
                catch (Exception ex) { StartupLog.Write("offsets: G92 normalize failed: " + ex.Message); }
            }
            CheckFileReload();
        }

        // ---- which-KFLOP-board choice: with several boards attached, ask which one this copy
        // controls. The choice is saved and takes effect after a restart.
        private void OfferBoardChoice(KflopController kb)
        {
            var detected = new List<int>(kb.DetectedBoards);
            // With fewer than two boards there is nothing to ask, and _boardChoiceOffered stays
            // set, so the question is not repeated this session.
            if (detected.Count < 2) return;   // nothing to choose between
            int pick;
            using (var dlg = new ChooseBoardForm(detected, _cfg.BoardId, FeatureScreenBounds()))
            {
                dlg.ShowDialog(this);
                pick = dlg.SelectedBoardId;
            }
            // Zero means the dialog closed without a selection. BoardId and the saved overrides
            // are then left as they were.
            if (pick == 0)   // no choice made — keep the current board
            {
                StartupLog.Write("board: operator deferred the choice (staying on any board)");
                return;
            }
            _cfg.BoardId = pick;
            _cfg.SaveOverrides();
            StartupLog.Write("board: operator chose " + BoardSelection.Describe(pick));
            HelmDialog.Alert(this, "TORVEFEN — MACHINE", "Machine saved",
                BoardSelection.Describe(pick) + " is now the machine this copy of TorveFen controls.\n\n"
                + "RESTART TorveFen to connect to it. You can change this later in SETTINGS → WIRING.",
                HelmDialog.Tone.Confirm);
        }

        // ---- first-run KMotionCNC import ----
        // Offered exactly once. Detects an existing KMotionCNC install, parses its settings,
        // confirms, then merges them into the active machine's overrides and asks for a RESTART.
        private void OfferFirstRunImport()
        {
            // FirstRun is cleared and saved before any detection or dialog. An exit, crash or
            // refusal part-way through therefore never brings the offer back.
            _cfg.FirstRun = false;            // offered exactly once, whatever the answer
            _cfg.SaveOverrides();
            var found = KMotionImport.FindInstalls();
            // With no install found, the offer is still spent because FirstRun was already saved
            // as false.
            if (found.Count == 0) return;     // nothing to import
            var r = KMotionImport.Parse(found[0]);
            if (r == null) return;
            if (!HelmDialog.Confirm(this, "TORVEFEN — WELCOME", "Import your KMotionCNC setup?",
                    "This PC already runs KMotionCNC:\n  " + found[0] + "\n\n"
                  + "TorveFen can import the whole machine setup — axis counts / velocities / accelerations, "
                  + "trajectory-planner parameters, the M-code & button action table, the axis→channel map and "
                  + "gantry slaves (from the INIT program), the tool table and the work offsets (emc.var) — so "
                  + "you don't retype anything.\n\n"
                  + "You can also run this later from SETTINGS → WIRING → IMPORT FROM KMOTIONCNC.",
                    "IMPORT", HelmDialog.Tone.Warn)) return;
            string summary;
            try { summary = KMotionImport.Apply(r, _cfg, _cfg.DataDir); }
            catch (Exception ex)
            {
                HelmDialog.Alert(this, "TORVEFEN — IMPORT", "Import failed", ex.Message, HelmDialog.Tone.Danger);
                return;
            }
            // The overrides are saved again because Apply changed _cfg after the first save.
            _cfg.SaveOverrides();
            // Apply the imported wiring and live configuration now; failures are ignored.
            try { _m.ReapplyWiring(); _m.ApplyLiveConfig(); } catch { }
            StartupLog.Write("import: first-run KMotionCNC import from " + found[0]);
            HelmDialog.Alert(this, "TORVEFEN — IMPORT", "KMotionCNC setup imported",
                summary + "\n\nRESTART TorveFen now — the axis map and work offsets load at startup.",
                HelmDialog.Tone.Confirm);
        }

        // ---- fixture-only work offsets: fold a leftover G92 layer + clear it ----
        // Builds each fixture's new entry and commits all six fixtures FIRST; the G92 layer is
        // cleared only after every write reports true. See FixtureOps.FoldG92 for the invariant.
        private void AutoFoldG92()
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            double[] g92 = _m.GetAxisOffsetsMm();
            string which = "";
            // Only axes whose G92 magnitude exceeds 0.0005 mm are listed. For example, X 12.5 and
            // Z -0.25 yield "X12.5 Z-0.25" with invariant-culture formatting, so the log never
            // shows decimal commas.
            for (int a = 0; a < HelmSettings.MaxAxes; a++)
                if (Math.Abs(g92[a]) > 0.0005)
                    which += (which.Length > 0 ? " " : "")
                          + HelmSettings.AxisNames[a] + g92[a].ToString("0.###", ci);
            // If no axis carries more than 0.0005 mm of live G92, nothing is written. A repeat
            // launch then finds an empty layer and returns here without touching the fixtures.
            if (which.Length == 0) return;   // nothing live — no-op, launches repeat harmlessly
            var cur = new double[6][];
            for (int f = 1; f <= 6; f++) cur[f - 1] = _m.GetFixtureOffsetsMm(f);
            // All six new fixture entries are computed from the pre-fold values in cur before
            // anything is written. This keeps cur as an untouched copy that both rollback paths
            // restore from.
            var @new = FixtureOps.FoldG92(cur, g92);
            // Fixtures are written in order 1..6 and the layer is cleared only after all six
            // report true. This keeps every effective zero (fixture + G92) unchanged whichever
            // step fails.
            for (int f = 1; f <= 6; f++)
                if (!_m.SetFixtureOffsetsMm(f, @new[f - 1]))
                {
                    // Roll back the fixtures already committed so the card is not left in a
                    // mixed state; a failed rollback is logged as such.
                    string firstErr = _m.LastError;
                    bool rolledBack = true;
                    // Only fixtures 1..f-1 were committed, so only those are restored. Fixture f
                    // failed and the later ones were never written.
                    for (int rb = 1; rb < f; rb++)
                        if (!_m.SetFixtureOffsetsMm(rb, cur[rb - 1])) rolledBack = false;
                    StartupLog.Write("offsets: G92 normalize aborted at fixture " + f + " (" + firstErr
                        + ") — " + (rolledBack ? "rolled back clean, nothing changed" : "ROLLBACK FAILED — verify the offsets table before running"));
                    return;
                }
            // The layer is cleared last. If this fails, all six fixtures already hold the folded
            // values, so all six must be rolled back to avoid double-counting the G92 shift.
            if (!_m.SetAxisOffsetsMm(new double[HelmSettings.MaxAxes]))
            {
                // Layer clear failed after all six fixtures committed: roll the fixtures back
                // to their pre-fold values so the effective zeros stay unchanged.
                string clearErr = _m.LastError;
                bool rolledBack = true;
                for (int f = 1; f <= 6; f++)
                    if (!_m.SetFixtureOffsetsMm(f, cur[f - 1])) rolledBack = false;
                StartupLog.Write("offsets: G92 normalize clear failed (" + clearErr
                    + ") — " + (rolledBack ? "rolled back clean, nothing changed" : "ROLLBACK FAILED — verify the offsets table before running"));
                return;
            }
            StartupLog.Write("offsets: leftover G92 layer [" + which
                + "] folded into the fixture origins (fixture-zeroing machine; every effective zero "
                + "identical, layer cleared)");
        }

        /// <summary>Shows the file's fixture on the card-head chip (direct tap target),
        /// or hides it when nothing is loaded / the fixture is not a G54–G59 one.</summary>
        private void SyncFileFixtureChip(int fixture)
        {
            // Only fixtures 1..6 get the chip, and only while a file and the fixture library are
            // present.
            bool show = _file != null && _fixLib != null
                        && fixture >= 1 && fixture <= 6;
            if (_fileFixChip.Visible != show) _fileFixChip.Visible = show;
            if (!show) return;
            var fm = _fixLib.Get(fixture);
            string text = "  " + FixtureLibrary.GName(fixture)
                        + (fm != null && fm.Name.Length > 0
                            ? " · " + fm.Name.ToUpperInvariant() : "");
            Color col = Theme.FromHex(_fixLib.ColorHexOf(fixture));
            if (_fileFixChip.Text != text) _fileFixChip.Text = text;
            // Invalidate is called only when the bar colour changes, because tick callers would
            // otherwise repaint every time.
            if (_fileFixChip.LeftBar != col) { _fileFixChip.LeftBar = col; _fileFixChip.Invalidate(); }
        }

        // ---- small formatting helpers ----

        /// <summary>G5x/G59.x work-offset name for the engine's fixture index (G54 otherwise).</summary>
        private static string FixtureName(int f)
        {
            // Indexes 1..6 map to G54..G59 and 7..9 to G59.1..G59.3. For example, 8 gives "G59.2".
            // Any other index reads as G54.
            if (f >= 1 && f <= 6) return "G" + (53 + f);        // G54..G59
            if (f >= 7 && f <= 9) return "G59." + (f - 6);     // G59.1..G59.3
            return "G54";
        }

        private void UpdateStatePill(MachineSnapshot s, bool running, bool held)
        {
            bool manual = AnyVel(_btnVel) || AnyVel(_stickVel);
            // The first match wins, in this order: offline, alarm, homing, paused, running,
            // jogging, idle. An alarm therefore hides a paused or running state.
            if (!s.Connected) { _statePill.Set("OFFLINE", Glyph.Warning, Theme.RedSoft, Theme.Over(Theme.BgApp, Theme.Red, 0.15)); return; }
            if (_banner.Visible) { _statePill.Set("ALARM", Glyph.Warning, Theme.RedSoft, Theme.Over(Theme.BgApp, Theme.Red, 0.15)); return; }
            if (s.HomingActive) { _statePill.Set("HOMING", Glyph.HomingHouse, Theme.Amber, Theme.Over(Theme.BgApp, Theme.Amber, 0.14)); return; }
            if (held) { _statePill.Set("PAUSED", Glyph.PauseBars, Theme.Amber, Theme.Over(Theme.BgApp, Theme.Amber, 0.14)); return; }
            if (running) { _statePill.Set("RUNNING", Glyph.Play, Theme.RunGreenLight, Theme.Over(Theme.BgApp, Theme.RunGreen, 0.12)); return; }
            if (manual) { _statePill.Set("JOGGING", Glyph.JogCross, Theme.Amber, Theme.Over(Theme.BgApp, Theme.Amber, 0.14)); return; }
            _statePill.Set("IDLE", Glyph.Diamond, Theme.TextLabel, Theme.BgElement);
        }

        private void UpdateCycleButton(bool running, bool held, MachineSnapshot s)
        {
            // An MDI run keeps the CYCLE START look. The running and paused variants apply to
            // program jobs only.
            if (_m.ActiveRun == RunKind.Mdi) running = false;   // MDI is not a program run: keep the play/cycle role
            // A due tool change takes priority over the pause and run looks while a job is
            // running.
            if (running && s.ToolChangeDue)
            {
                _btnGo.Text = "TOOL CHANGE";
                _btnGo.SubText = "USE THE TOOL BUTTON";
                _btnGo.BackN = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.10);
                _btnGo.BackH = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.14);
                _btnGo.TextN = Theme.Amber; _btnGo.TextH = Theme.Amber;
                _btnGo.BorderN = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.40);
                _btnGo.Icon = Glyph.PauseBars; _btnGo.IconSize = 12; _btnGo.IconColor = Theme.Amber; _btnGo.IconPulse = false;
                _btnGo.GlowStrength = 0f;
            }
            else if (running && !held)
            {
                _btnGo.Text = "RUNNING"; _btnGo.SubText = "TAP TO PAUSE";
                _btnGo.BackN = Theme.Over(Theme.BgPanelDeep, Theme.RunGreen, 0.10);
                _btnGo.BackH = Theme.Over(Theme.BgPanelDeep, Theme.RunGreen, 0.16);
                _btnGo.TextN = Theme.RunGreenLight; _btnGo.TextH = Theme.RunGreenLight;
                _btnGo.BorderN = Theme.Over(Theme.BgPanelDeep, Theme.RunGreen, 0.40);
                _btnGo.Icon = Glyph.PauseBars; _btnGo.IconSize = 12; _btnGo.IconColor = Theme.RunGreenLight; _btnGo.IconPulse = true;
                _btnGo.GlowStrength = 0.25f;     // soft pulsing glow while running
            }
            else if (running)    // paused
            {
                _btnGo.Text = "PAUSED"; _btnGo.SubText = "TAP TO RESUME";
                _btnGo.BackN = Theme.RunGreen; _btnGo.BackH = Theme.RunGreen;
                _btnGo.TextN = Theme.OnGreen; _btnGo.TextH = Theme.OnGreen;
                _btnGo.BorderN = Theme.RunGreenLight; _btnGo.BorderH = Theme.RunGreenLight;
                _btnGo.Icon = Glyph.Play; _btnGo.IconSize = 15; _btnGo.IconColor = Theme.OnGreen; _btnGo.IconPulse = false;
                _btnGo.GlowStrength = 0.75f;     // bright steady filled GO + bright outer glow
            }
            else
            {
                _btnGo.Text = "CYCLE START"; _btnGo.SubText = "";
                _btnGo.BackN = Theme.RunGreen; _btnGo.BackH = Theme.RunGreen;
                _btnGo.TextN = Theme.OnGreen; _btnGo.TextH = Theme.OnGreen;
                _btnGo.BorderN = Theme.RunGreenLight; _btnGo.BorderH = Theme.RunGreenLight;
                _btnGo.Icon = Glyph.Play; _btnGo.IconSize = 15; _btnGo.IconColor = Theme.OnGreen; _btnGo.IconPulse = false;
                _btnGo.GlowStrength = 0.75f;     // bright steady filled GO + bright outer glow
            }
        }

        // ---- JOGGING ----

        private static bool AnyVel(double[] v)
        {
            // An empty array returns false, and so does an array of all zeros.
            foreach (double x in v) if (x != 0) return true;
            return false;
        }

        /// <summary>Sets the foreground colour of a label button, dirty-checked so a tick-driven
        /// caller skips redundant paints.</summary>
        private static void SetLabelColor(Controls.HelmButton b, Color c)
        {
            if (b.TextN == c) return;
            b.TextN = c; b.TextH = c; b.Invalidate();
        }

        /// <summary>Pushes the snapshot's work-offset origin, soft-limit box and home position into the
        /// viewer overlays.</summary>
        private void UpdateViewerOverlays(MachineSnapshot s)
        {
            _viewer.ShowSoftLimits = _cfg.ViewerShowLimits;
            _viewer.ShowOriginMarker = _cfg.ViewerShowOrigin;
            _viewer.ShowHomeMarker = _cfg.ViewerShowHome;
            _viewer.Perspective = _cfg.ViewerPerspective;
            SyncPerspSeg();
            // Work origin = MACHINE − WORK.
            double wx = s.MachPos[0] - s.Pos[0], wy = s.MachPos[1] - s.Pos[1], wz = s.MachPos[2] - s.Pos[2];
            _viewer.SetWorkOrigin(wx, wy, wz);

            // Soft-limit box: axes without a configured limit fall back to ±1 around the work
            // origin so the drawn box never has a degenerate 0-width plane.
            if (_cfg.AnySoftLimitSet)
            {
                double[] mn = new double[3], mx = new double[3];
                double[] offs = { wx, wy, wz };
                for (int a = 0; a < 3; a++)
                {
                    // An axis without its own limit gets a 2 mm span centred on the work origin,
                    // so the box is never flat on that axis.
                    if (_cfg.SoftLimitAxisSet(a)) { mn[a] = _cfg.SoftLimitMinMm[a]; mx[a] = _cfg.SoftLimitMaxMm[a]; }
                    else { mn[a] = offs[a] - 1.0; mx[a] = offs[a] + 1.0; }
                }
                _viewer.SoftLimitsLive = s.Connected && s.SoftLimitsArmed;
                _viewer.SetSoftLimitBox(mn, mx);
            }
            else _viewer.SetSoftLimitBox(null, null);

            // Home marker at the machine origin, shown only while connected.
            _viewer.SetHomePosition(0, 0, 0, s.Connected);
        }

        private string UnitIndText()
        {
            return "UNITS · " + (Units.Inch ? "IN" : "MM");
        }

        /// <summary>Units changed: refresh every units-dependent label (marshalled to the UI thread).</summary>
        private void OnUnitsChanged()
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                // BeginInvoke can throw if the window handle is already gone during shutdown. The
                // refresh is then simply dropped.
                try { BeginInvoke(new Action(OnUnitsChanged)); } catch { }
                return;
            }
            if (_unitsInd != null) _unitsInd.Text = UnitIndText();
            if (_viewer != null) _viewer.UnitsLabel = Units.Label;
            if (_stepSeg != null) { _stepSeg.Items = StepLabels(); _stepSeg.Invalidate(); }
            Invalidate(true);
        }

        internal string FmtDro(double mm)
        {
            return Units.Len(mm, 4, 3);
        }

        internal bool TryParseTarget(string text, out double mm)
        {
            return Units.TryLen(text, out mm);
        }

        private static string FmtClock(int secs)
        {
            // Negative seconds clamp to 0. Under an hour the format is mm:ss (125 → "02:05"); from
            // an hour up it is h:mm:ss (3725 → "1:02:05").
            if (secs < 0) secs = 0;
            if (secs >= 3600)
                return string.Format("{0}:{1:D2}:{2:D2}", secs / 3600, (secs / 60) % 60, secs % 60);
            return string.Format("{0:D2}:{1:D2}", secs / 60, secs % 60);
        }

        // ---- viewer/progress cache ----

        /// <summary>Puts the cached full program path back into the viewer if it was emptied.</summary>
        private void RestoreFullPathIfLost()
        {
            // The cache is only used when the viewer is empty, so a live path is never
            // overwritten.
            if (_viewer.SegmentCount > 0) return;
            if (_fullPathSegs == null || _fullPathSegs.Count == 0) return;
            _viewer.SetSegments(_fullPathSegs);
            if (!_viewFitDone && _fullPathSegs.Count > 50) { _viewer.ViewIso(); _viewFitDone = true; }
            StartupLog.Write("viewer: full program path restored from cache (segs=" + _fullPathSegs.Count + ")");
        }

        /// <summary>Caches the plan and its feed/rapid time totals, then resets the run progress.</summary>
        private void ResetProgressPlan(System.Collections.Generic.List<GCode.PathSeg> segs)
        {
            _planSegs = segs;
            // A null plan leaves both totals at zero and still resets the run progress.
            _planFeedTotal = _planRapidTotal = 0;
            if (segs != null)
                foreach (var seg in segs)
                {
                    // Segment time is split into rapid and feed totals so the ETA can scale each
                    // one separately.
                    if (seg.Rapid) _planRapidTotal += seg.Secs;
                    else _planFeedTotal += seg.Secs;
                }
            ResetProgressRun();
        }

        private void ResetProgressRun()
        {
            _etaSegPtr = 0;
            _etaDoneFeed = _etaDoneRapid = 0;
            // -1 means no line has been seen yet, so the first reported line, even line 0, counts
            // as a change.
            _etaLastLine = -1;
            _etaLineFeed = _etaLineRapid = 0;
            _etaLineElapsed = 0;
            _lastEtaTick = 0;
        }
    }
}
