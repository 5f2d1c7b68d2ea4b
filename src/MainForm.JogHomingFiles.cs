/*
 * Drives the operator panel's run-time behaviour from each machine snapshot (`_snap` / the
 * `MachineSnapshot` passed in), the machine facade `_m` and the settings `_cfg`. `UpdateEta` walks
 * the preview's plan segments forward line by line to show progress, remaining time and finish
 * clock. The tool-change button and glow halos are refreshed each frame. Jogging has two sources:
 * pad buttons write `_btnVel` and the sticks write `_stickVel`. `RecomputeJog` sums the two per
 * axis and sends the result, or zero while `JogBlocked`. Stop, feed hold, homing, GO, set-zero,
 * wind scrub, file load/save/restore and a background license refresh round out the panel's
 * commands.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using TorveFen.Controls;
using TorveFen.GCode;

namespace TorveFen
{
    public partial class MainForm : Form
    {
        // ----- day-to-day job display: progress + clocks + on-screen time estimate -----
        // ETA model: the preview's per-segment feed/rapid seconds are scaled by
        // the CURRENT overrides every poll — change the feed override and the
        // finish time moves.

        private void UpdateEta(bool running, MachineSnapshot s)
        {
            // In UI demo mode the running flag drives the estimate, otherwise the active job run.
            var runHot = UiDemo ? running : (_m.ActiveRun == RunKind.Job);
            // Total planned seconds at 100% overrides. With no plan, or under half a second of
            // motion, the display is cleared and `_etaLeftSecs` is set to -1 to mark "no
            // estimate".
            var total = _planFeedTotal + _planRapidTotal;
            if (_planSegs == null || total < 0.5)
            {
                _progress.Set(0, "");
                _runChip.Visible = false;
                _lastEtaTick = 0;
                _etaLeftSecs = -1;
                _etaFinish = "";
                return;
            }
            // Both overrides are floored at 0.05 so the divisions below cannot blow up; a feed
            // override of 0 is treated as 5%, i.e. 20 times the planned time. The rapid slider is
            // also capped at 1.0, so rapid time never drops below plan.
            var feedPct = Math.Max(0.05, UiDemo ? 1.0 : _m.GetFeedOverride());
            var rapidPct = Math.Max(0.05, Math.Min(1.0, _rapidSlider.Value));
            if (!runHot)
            {   // idle / editing: a static estimate at current overrides
                // Adding 0.5 before the int cast rounds to the nearest second. For example, 600 s
                // of feed at a 0.5 override plus 60 s of rapid at 1.0 gives 1200 + 60 = 1260 s.
                var est = (int)(_planFeedTotal / feedPct + _planRapidTotal / rapidPct + 0.5);
                _progress.Set(0, "EST " + FmtClock(est));
                _runChip.Visible = false;
                // Zeroing the tick means the first running poll adds no idle time to the line's
                // elapsed seconds.
                _lastEtaTick = 0;
                _etaLeftSecs = est;
                _etaFinish = "";
                return;
            }
            // New executed line: retire the passed-through segments, sum the
            // current line's. A backward move resets the progress accounting.
            if (_currentLine != _etaLastLine)
            {
                if (_currentLine < _etaLastLine) ResetProgressRun();
                _etaLastLine = _currentLine;
                // Elapsed time restarts with each new line, so the fraction below measures only
                // time spent on the current line.
                _etaLineElapsed = 0;
                // Segments are consumed in list order. Those with no source line (Line < 0) or an
                // earlier line are added to the done totals, and the pointer stops at the first
                // segment on the current or a later line.
                while (_etaSegPtr < _planSegs.Count &&
                       (_planSegs[_etaSegPtr].Line < 0 || _planSegs[_etaSegPtr].Line < _currentLine))
                {
                    var q = _planSegs[_etaSegPtr]; _etaSegPtr++;
                    if (q.Rapid) _etaDoneRapid += q.Secs; else _etaDoneFeed += q.Secs;
                }
                _etaLineFeed = _etaLineRapid = 0;
                // Sums the consecutive segments at the pointer that belong to the current line. If
                // the next segment is for a later line (the current line has no motion), both sums
                // stay 0 and the line counts as complete.
                for (var k = _etaSegPtr;
                     k < _planSegs.Count && _planSegs[k].Line == _currentLine; k++)
                {
                    if (_planSegs[k].Rapid) _etaLineRapid += _planSegs[k].Secs;
                    else _etaLineFeed += _planSegs[k].Secs;
                }
            }
            // While an immediate-stop state or a due tool change is active, no time is credited,
            // but `_lastEtaTick` still advances so the pause is not added on resume. The int
            // subtraction of `TickCount` stays correct across its wrap-around.
            var frozen = s.StopImmediateState > 0 || s.ToolChangeDue;
            var now = Environment.TickCount;
            if (_lastEtaTick != 0 && !frozen) _etaLineElapsed += (now - _lastEtaTick) / 1000.0;
            _lastEtaTick = now;
            var curSecs = _etaLineFeed / feedPct + _etaLineRapid / rapidPct;
            // Fraction of the current line done is elapsed time over its override-scaled duration,
            // capped at 1. For example, a line with 10 s of feed at a 0.5 override takes 20 s;
            // after 5 s frac is 0.25, crediting 2.5 planned seconds.
            var frac = curSecs > 1e-6 ? Math.Min(1, _etaLineElapsed / curSecs) : 1.0;
            // Clamped so rounding or a re-walk never credits more than the plan holds.
            var doneF = Math.Min(_planFeedTotal, _etaDoneFeed + _etaLineFeed * frac);
            var doneR = Math.Min(_planRapidTotal, _etaDoneRapid + _etaLineRapid * frac);
            var pct = Math.Max(0, Math.Min(1, (doneF + doneR) / total));
            // Remaining planned seconds are rescaled by the current overrides. For example, 300 s
            // of feed left at a 1.5 override shows 200 s.
            var left = (int)((_planFeedTotal - doneF) / feedPct +
                             (_planRapidTotal - doneR) / rapidPct + 0.5);
            _etaLeftSecs = left;
            // Finish time is local wall-clock time plus the remaining seconds, in 24-hour
            // hours:minutes.
            _etaFinish = DateTime.Now.AddSeconds(left).ToString("HH:mm");
            var line = "ETA " + FmtClock(left) + " · FIN " + _etaFinish;
            _progress.Set(pct, line);
            // The progress bar keeps updating during a stop or tool change, but the run chip is
            // hidden then.
            if (s.StopImmediateState == 0 && !s.ToolChangeDue)
            {
                _runChip.Visible = true;
                // The chip shows `_currentLine` plus one; `LoadFile` resets `_currentLine` to 0.
                _runChip.Text = "CUTTING · LINE " + (_currentLine + 1) + " · ETA " + FmtClock(left);
            }
            else _runChip.Visible = false;
        }

        // ====================== TOOL CHANGE HOLD ======================

        void UpdateToolChange(MachineSnapshot s)
        {
            // `_lastToolChangeDue` holds the previous armed state, so the block below runs only on
            // the rising edge, once per tool change.
            bool armed = ToolChangeArmed(s.ToolChangeDue, _m.ActiveRun);
            // Hold point captured ONCE on activation.
            if (armed && !_lastToolChangeDue)
            {
                ToolLengthState.MarkToolChanged();
                // Stores the work coordinates (`Pos`, not `MachPos`) of the first three axes as
                // the point to return to.
                _toolHoldWork = new double[]
                {
                    s.Pos[0], s.Pos[1], s.Pos[2],
                };
                // Invariant culture keeps '.' as the decimal point in the log regardless of the
                // system locale.
                StartupLog.Write("tool change: hold point (work) X"
                    + s.Pos[0].ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " Y"
                    + s.Pos[1].ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " Z"
                    + s.Pos[2].ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            }
            _lastToolChangeDue = armed;
            if (armed)
            {
                // The requested tool if one is staged, else the loaded one.
                int tn = (s.SelectedToolSlot > 0) ? s.SelectedToolSlot : s.ToolSlot;
                // Tool number 0 is never reported stale; otherwise staleness comes from
                // `ToolLengthState`, whose `MarkToolChanged` was called on activation.
                bool stale = tn > 0 && !ToolLengthState.IsFresh(tn);
                _btnToolChange.Latched = true;
                _btnToolChange.Text = "TOOL CHANGE";
                _btnToolChange.SubText = (stale && tn > 0)
                    ? ("T" + tn + " LENGTH STALE — PROBE") : "PRESS TO RESUME";
                _btnToolChange.SubColorL = stale ? Theme.RedSoft : Theme.AmberBright;
                // Pulse with an 1800 ms period: phase runs 0..1 and the raised cosine maps it to a
                // glow of 0.25 (phase 0) up to 0.70 (phase 0.5) and back.
                double phase = (Environment.TickCount % 1800) / 1800.0;
                _btnToolChange.GlowStrength = (float)(0.25 + 0.45 * (0.5 - 0.5 * Math.Cos(phase * 2 * Math.PI)));
            }
            else
            {
                // Every field set while armed is reset here, so the button returns to its plain
                // face.
                _btnToolChange.Latched = false;
                _btnToolChange.SubText = null;
                _btnToolChange.Text = "TOOL CHANGE";
                _btnToolChange.GlowStrength = 0;
            }
        }

        // Per-frame glow drive — only the halo around a control whose glow
        // changed is invalidated.
        void UpdateGlows()
        {
            // `TryGetValue` leaves prev at 0 for a control not yet seen, so a first frame repaints
            // only if its glow exceeds 0.02. Changes of 0.02 or less are ignored to avoid
            // repainting every frame.
            foreach (var b in _glowButtons)
            {
                Color gc; float go; int pd;
                b.GetGlow(out gc, out go, out pd);
                float prev;
                _lastGlow.TryGetValue(b, out prev);
                if (Math.Abs(go - prev) > 0.02f)
                {
                    _lastGlow[b] = go;
                    InvalidateHalo(b, 30);
                }
            }
            // Toggles that are null are skipped; the toggles use a halo margin of 18 versus 30 for
            // the glow buttons.
            foreach (var t in new[] { _togSpindle, _togVacuum, _togDust, _togLight })
            {
                if (t == null) continue;
                Color gc; float go; int pd;
                t.GetGlow(out gc, out go, out pd);
                float prev;
                _lastGlow.TryGetValue(t, out prev);
                if (Math.Abs(go - prev) > 0.02f)
                {
                    _lastGlow[t] = go;
                    InvalidateHalo(t, 18);
                }
            }
        }

        /// <summary>
        /// Mirrors the step state onto the segmented control and invalidates it only when a label,
        /// the selection or the dim flag actually changed. It assumes `StepLabels()` and
        /// `_stepSeg.Items` both hold at least four entries.
        /// </summary>
        void SyncStepButtons()
        {
            var labels = StepLabels();
            bool changed = false;
            for (int i = 0; i < 4; i++)
            {
                if (_stepSeg.Items[i] != labels[i]) { _stepSeg.Items[i] = labels[i]; changed = true; }
            }
            if (_stepSeg.SelectedIndex != _stepIndex) { _stepSeg.SelectedIndex = _stepIndex; changed = true; }
            if (_stepSeg.DimAll != !_stepJogMode) { _stepSeg.DimAll = !_stepJogMode; changed = true; }
            if (changed) _stepSeg.Invalidate();
            // `DimAll` above and this latch both follow `_stepJogMode`, so step sizes look
            // inactive whenever continuous jog is on.
            _btnStepMode.Latched = _stepJogMode;
            string modeText = _stepJogMode ? "STEP · ON" : "STEP · OFF";
            if (_btnStepMode.Text != modeText) _btnStepMode.Text = modeText;
            // Pad button faces mirror the mode (step jog vs continuous jog).
            foreach (var o in _padButtons)
                if (o.StepMode != _stepJogMode) { o.StepMode = _stepJogMode; o.Invalidate(); }
        }

        // Inches-per-second factor for the active jog speed unit.
        double JogUnitToInPerSec()
        {
            switch (_cfg.JogSpeedUnits)
            {
                // Returns in/s per slider unit: 1 in/s = 25.4 mm/s = 1524 mm/min. For example, a
                // slider at 3048 mm/min gives 2 in/s.
                case "mm/min": return 1.0 / 1524.0;   // 25.4 mm per inch * 60 s
                case "in/s":   return 1.0;
                // Any other unit string is treated as mm/s.
                default:       return 1.0 / Units.MmPerInch;     // mm/s
            }
        }

        /// <summary>
        /// Largest configured per-axis jog speed (in/s), floored at 0.10 in/s, converted to slider
        /// units. For example, a 2 in/s fastest axis with mm/min units gives 3048.
        /// </summary>
        double MaxJogAbs()
        {
            double max = 0.10;
            for (int j = 0; j < _axes; j++) max = Math.Max(max, _cfg.JogSpeed[j]);
            return max / JogUnitToInPerSec();
        }

        /// <summary>
        /// Slider step size per unit: 10 mm/min, 0.05 in/s, or 1 mm/s.
        /// </summary>
        double JogUnitSnap()
        {
            switch (_cfg.JogSpeedUnits)
            {
                case "mm/min": return 10.0;
                case "in/s":   return 0.05;
                default:       return 1.0;
            }
        }

        void ConfigureJogSlider()
        {
            // In ABSOLUTE mode the slider runs in the configured unit from 1% of the cap (at least
            // 0.01) up to the cap.
            if (_cfg.JogSpeedMode == "ABSOLUTE")
            {
                double cap = MaxJogAbs(), snap = JogUnitSnap();
                _jogSlider.SetFlatLinear(Math.Max(0.01, cap / 100.0), cap, snap);
                // `DefaultJogSpeed` is read in slider units; if unset, `JogSlowPercent` of the cap
                // is used. The result is rounded to the snap step and capped. For example, a 3048
                // mm/min cap at 25% gives 762, which snaps to 760.
                double def = _cfg.DefaultJogSpeed > 0 ? _cfg.DefaultJogSpeed
                                                      : _cfg.JogSlowPercent / 100.0 * cap;
                def = Math.Round(def / snap) * snap;
                _jogSlider.Value = Math.Min(cap, def);
            }
            else
            {
                // In percent mode the slider runs 1..100, and `DefaultJogSpeed` is taken as a
                // percent capped at 100.
                _jogSlider.SetFlatLinear(1, 100, 1);
                _jogSlider.Value = _cfg.DefaultJogSpeed > 0
                    ? Math.Min(100, _cfg.DefaultJogSpeed)
                    : _cfg.JogSlowPercent;
            }
        }

        /// <summary>
        /// Returns an axis speed in in/s. In ABSOLUTE mode the slider value is converted and
        /// limited to that axis's own `JogSpeed`, so a slider above a slow axis's max runs that
        /// axis at its max. In percent mode the fraction is clamped to 1%..100% of the axis speed.
        /// </summary>
        double JogAxisVel(int axis)
        {
            if (_cfg.JogSpeedMode == "ABSOLUTE")
                return Math.Min(_jogSlider.Value * JogUnitToInPerSec(), _cfg.JogSpeed[axis]);
            double f = Math.Max(0.01, Math.Min(1.0, _jogSlider.Value / 100.0));
            return _cfg.JogSpeed[axis] * f;
        }

        string JogSpeedReadout()
        {
            // Shown in display units (mm/s or in/s, per `Units.Inch`), whichever unit the slider
            // itself uses.
            if (_cfg.JogSpeedMode == "ABSOLUTE")
            {
                double ips = _jogSlider.Value * JogUnitToInPerSec();
                if (!Units.Inch) return (ips * Units.MmPerInch).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " mm/s";
                return ips.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " in/s";
            }
            // Percent mode shows the slider rounded to the nearest whole percent.
            return ((int)(_jogSlider.Value + 0.5)).ToString() + "%";
        }

        /// <summary>
        /// Lists, in display units, each configured axis whose own max speed the slider currently
        /// exceeds; these are the axes `JogAxisVel` is limiting.
        /// </summary>
        string JogCapReadout()
        {
            if (_cfg.JogSpeedMode != "ABSOLUTE") return "";
            string n = Units.Inch ? "0.00" : "0";
            string caps = "";
            for (int a = 0; a < _axes; a++)
            {
                if (_cfg.AxisChannel[a] < 0) continue;
                double capInSliderUnits = _cfg.JogSpeed[a] / JogUnitToInPerSec();
                // A 0.1% tolerance keeps a slider set exactly at an axis cap from being flagged by
                // floating-point rounding.
                if (_jogSlider.Value > capInSliderUnits * 1.001)
                {
                    double d = Units.Inch ? _cfg.JogSpeed[a] : _cfg.JogSpeed[a] * Units.MmPerInch;
                    caps += (caps.Length > 0 ? " · " : "") + HelmSettings.AxisNames[a] + " " +
                            d.ToString(n, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            return caps.Length > 0 ? "MAX " + caps : "";
        }

        bool AnyPadTouchHeld()
        {
            for (int i = 0; i < _padButtons.Count; i++)
                if (TouchInput.HasActiveContact(_padButtons[i])) return true;
            return false;
        }

        // True while jog is unavailable: no connection, head returning,
        // homing, or a program executing (a tool change pause still allows jog).
        bool JogBlocked
        {
            get
            {
                // Checks run in the same order as `JogBlockReason`, so the message matches the
                // first condition that blocks.
                if (!_snap.Connected) return true;
                if (_liftBusy || _ackBusy) return true;       // head returning to position
                if (_snap.HomingActive) return true;          // homing cycle
                // During a tool change pause the operator may jog.
                if (_m.IsExecuting && !_snap.ToolChangeDue) return true;
                return false;
            }
        }

        string JogBlockReason()
        {
            if (!_snap.Connected) return "No board connection — jog is unavailable.";
            if (_liftBusy || _ackBusy) return "The head is returning to position — wait for it to finish.";
            // Homing and program execution share this final message.
            return "A program, homing or probe is executing — jog is locked out.";
        }

        // Reason banner + alert tone; rate-limited so a held pad doesn't spam.
        void JogRefused(string reason)
        {
            // Every refused attempt beeps; the alarm banner appears at most once per 4000 ms. The
            // int tick subtraction stays correct across wrap-around.
            Beep();
            int now = Environment.TickCount;
            if (now - _jogNoticeTick < 4000) return;
            _jogNoticeTick = now;
            ShowAlarm("JOG BLOCKED", reason);
        }

        // Names of the given configured axes that are disabled, joined by "+"; empty if none.
        string DisabledAxisNames(params int[] axes)
        {
            // Negative or out-of-range indices are skipped, so callers pass -1 for an axis the
            // move does not use. Unconfigured axes (channel < 0) are never reported. For example,
            // a diagonal pad with X disabled yields "X".
            string names = "";
            foreach (var ax in axes)
                if (ax >= 0 && ax < HelmSettings.MaxAxes && _cfg.AxisChannel[ax] >= 0 && !_snap.En[ax])
                    names += (names.Length > 0 ? "+" : "") + HelmSettings.AxisNames[ax];
            return names;
        }

        static string AxisDisabledMsg(string dis)
        {
            return dis + " axis is DISABLED. Run INIT to re-enable it. " +
                   "If it disables again the instant you jog, it is on a limit " +
                   "switch — jog the OTHER direction to back off — or a gantry " +
                   "is racked: HOME to square it.";
        }

        void PadDown(JogPadButton b)
        {
            // Blocked state is checked before disabled axes, so a disconnected board gives the
            // connection message rather than a disabled-axis one.
            if (JogBlocked) { JogRefused(JogBlockReason()); return; }
            // A vertical pad checks only the axis from `VertAxisOf`; an XY pad checks only the
            // axes it moves, passing -1 for the other.
            string nd = b.IsZ ? DisabledAxisNames(VertAxisOf(b)) : DisabledAxisNames(b.DirX != 0 ? 0 : -1, b.DirY != 0 ? 1 : -1);
            if (nd.Length > 0) { JogRefused(AxisDisabledMsg(nd)); return; }
            if (_stepJogMode)
            {
                // Step magnitude comes from the active step sizes at `_stepIndex`. A diagonal pad
                // issues two separate `StepMove` calls, X then Y. Vertical pads use the sign of
                // `DirY` as direction.
                double mag = _cfg.StepSizesActiveMm()[_stepIndex];
                if (b.IsZ) { _m.StepMove(VertAxisOf(b), Math.Sign(b.DirY), mag); return; }
                if (b.DirX != 0) _m.StepMove(0, b.DirX, mag);
                if (b.DirY != 0) _m.StepMove(1, b.DirY, mag);
                return;
            }
            // Continuous jog sets only this pad's axes in `_btnVel`; stick velocities stay in
            // `_stickVel` and are added in `RecomputeJog`.
            if (b.IsZ) { int axis = VertAxisOf(b); _btnVel[axis] = JogAxisVel(axis) * Math.Sign(b.DirY); }
            else
            {
                if (b.DirX != 0) _btnVel[0] = JogAxisVel(0) * b.DirX;
                if (b.DirY != 0) _btnVel[1] = JogAxisVel(1) * b.DirY;
            }
            RecomputeJog();
        }

        void PadUp(JogPadButton b)
        {
            // Clears the same axes `PadDown` set. In step mode those entries are already 0, so
            // this only resends.
            if (b.IsZ) _btnVel[VertAxisOf(b)] = 0;
            else { if (b.DirX != 0) _btnVel[0] = 0; if (b.DirY != 0) _btnVel[1] = 0; }
            RecomputeJog();
        }

        void OnStickXY(double nx, double ny)
        {
            // When the window is neither active nor focused (without a window manager X reports
            // no active window), any deflection is treated as a stop, so a stick moved while
            // unfocused never drives the machine.
            if (ActiveForm == null && !ContainsFocus && (Math.Abs(nx) > 1e-9 || Math.Abs(ny) > 1e-9))
            {
                _stickVel[0] = _stickVel[1] = 0;
                RecomputeJog();
                return;
            }
            // The centred flag lets a refusal alarm fire only on the move from centred to
            // deflected, not on every stick update while held.
            bool centered = Math.Abs(nx) < 1e-9 && Math.Abs(ny) < 1e-9;
            if (JogBlocked)
            {
                _stickVel[0] = _stickVel[1] = 0;
                RecomputeJog();
                if (!centered && _stickWasCentered) JogRefused(JogBlockReason());
                _stickWasCentered = centered;
                return;
            }
            string nd = DisabledAxisNames(0, 1);
            if (nd.Length > 0)
            {
                _stickVel[0] = _stickVel[1] = 0;
                RecomputeJog();
                if (!centered && _stickWasCentered) JogRefused(AxisDisabledMsg(nd));
                _stickWasCentered = centered;
                return;
            }
            _stickWasCentered = centered;
            // Deflection is clamped to the unit circle. Squaring it gives fine control near
            // centre: half deflection yields 25% of the jog speed.
            double mag = Math.Sqrt(nx * nx + ny * ny);
            if (mag > 1.0) mag = 1.0;
            if (mag < 1e-9)
            {
                _stickVel[0] = _stickVel[1] = 0;
            }
            else
            {
                double speed = mag * mag;
                // An axis pinned at a declared soft limit yields to the free
                // one so a diagonal becomes an L.
                bool xPinned = AxisPinned(0, nx), yPinned = AxisPinned(1, ny);
                // A 0.05 deadzone applies to the free axis. For example, a stick pushed up-right
                // with Y pinned at its max moves X alone, at the full squared speed with only the
                // sign of nx.
                if (yPinned && !xPinned && Math.Abs(nx) > 0.05)
                {
                    _stickVel[0] = JogAxisVel(0) * speed * Math.Sign(nx);
                    _stickVel[1] = 0;
                }
                else if (xPinned && !yPinned && Math.Abs(ny) > 0.05)
                {
                    _stickVel[0] = 0;
                    _stickVel[1] = JogAxisVel(1) * speed * Math.Sign(ny);
                }
                else
                {
                    // Each axis scales its own `JogAxisVel` by the unit direction, so when axis
                    // speeds differ the travel angle differs from the stick angle.
                    _stickVel[0] = JogAxisVel(0) * speed * (nx / mag);
                    _stickVel[1] = JogAxisVel(1) * speed * (ny / mag);
                }
            }
            RecomputeJog();
        }

        void OnStickZ(double nx, double nz)
        {
            // Only nz is used. `nz * |nz|` applies the same squared response while keeping the
            // sign, and always targets axis 2.
            if (ActiveForm == null && !ContainsFocus && Math.Abs(nz) > 1e-9) { _stickVel[2] = 0; RecomputeJog(); return; }
            bool centered = Math.Abs(nz) < 1e-9;
            if (JogBlocked)
            {
                _stickVel[2] = 0;
                RecomputeJog();
                if (!centered && _stickZWasCentered) JogRefused(JogBlockReason());
                _stickZWasCentered = centered;
                return;
            }
            string nd = DisabledAxisNames(2);
            if (nd.Length > 0)
            {
                _stickVel[2] = 0;
                RecomputeJog();
                if (!centered && _stickZWasCentered) JogRefused(AxisDisabledMsg(nd));
                _stickZWasCentered = centered;
                return;
            }
            _stickZWasCentered = centered;
            _stickVel[2] = JogAxisVel(2) * nz * Math.Abs(nz);
            RecomputeJog();
        }

        // Pinned = deflected against a declared, armed soft limit within 1 mm.
        // Used only to make diagonal jogs slide along a limit.
        bool AxisPinned(int axis, double deflection)
        {
            // No deflection, no connected snapshot, unarmed soft limits or no limit set for the
            // axis all mean not pinned.
            if (Math.Abs(deflection) < 1e-9) return false;
            var s = _snap;
            if (s == null || !s.Connected || !s.SoftLimitsArmed) return false;
            if (!_cfg.SoftLimitAxisSet(axis)) return false;
            // Positive deflection compares against the max limit and negative against the min;
            // within 1.0 mm counts as pinned.
            double pos = s.MachPos[axis];
            return deflection > 0
                ? (_cfg.SoftLimitMaxMm[axis] - pos) < 1.0
                : (pos - _cfg.SoftLimitMinMm[axis]) < 1.0;
        }

        /// <summary>
        /// Sends every axis up to `MaxAxes` on each call, including zeros, so a released source
        /// explicitly stops its axis.
        /// </summary>
        void RecomputeJog()
        {
            bool blocked = JogBlocked;
            for (int a = 0; a < HelmSettings.MaxAxes; a++)
            {
                double v = _btnVel[a] + _stickVel[a];
                // While blocked, zero is sent, but the stored `_btnVel` entries are left as they
                // are; a later call after the block clears sends them again.
                if (blocked) v = 0;
                _m.SetAxisJog(a, v, JogSource.Panel);
            }
        }

        // ----- wind scrub: hold the FWD/BACK button while the program is
        // held → wind rate ±0.2. -----

        // Sizes the run-bar buttons into the available left width: the start
        // button shrinks first, then the user buttons, and with 2+ user
        // buttons that still don't fit they go to two rows.
        public static void PackRunBar(int n, int availLeft,
                                      out int startW, out int userW, out bool twoRows, out int perRow)
        {
            // Defaults: 272 px start button, 108 px user buttons, 10 px gap each. For example, n =
            // 4 in 450 px: start shrinks to 186 and user buttons to 68, but 4 × 78 + 186 = 498
            // still overflows. So two rows of 2 are used, and userW becomes min(108, 264 / 2 - 10
            // = 122) = 108.
            startW = 272; userW = 108;
            // A single row holds all n buttons; `Math.Max` keeps `perRow` at least 1 when n is 0.
            perRow = Math.Max(1, n);
            twoRows = false;
            if (n * (userW + 10) + startW > availLeft)
                startW = Math.Max(186, availLeft - n * (userW + 10));
            if (n > 0 && n * (userW + 10) + startW > availLeft)
                userW = Math.Max(68, (availLeft - startW) / n - 10);
            if (n >= 2 && n * (userW + 10) + startW > availLeft)
            {
                twoRows = true;
                perRow = (n + 1) / 2;
                userW = Math.Max(68, Math.Min(108, (availLeft - startW) / perRow - 10));
            }
        }

        HelmButton MakeWindButton(string label, int dir)
        {
            // Built hidden; `SyncWindControls` shows it only while the program is held.
            var bt = new HelmButton
            {
                Text = label, Weight = 700, SpacingEm = 1f,
                BackN = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.06),
                BackH = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.14),
                BorderN = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.35),
                BorderH = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.35),
                TextN = Theme.Amber, TextH = Theme.AmberBright,
                Visible = false,
            };
            // Only a left press starts winding. Release, leaving the button or losing capture all
            // stop it, so winding never continues without the button held.
            bt.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) StartWind(dir); };
            bt.MouseUp += (s, e) => StopWind();
            bt.MouseLeave += (s, e) => StopWind();
            bt.MouseCaptureChanged += (s, e) => StopWind();
            return bt;
        }

        void StartWind(int dir)
        {
            // Winding is allowed only during an immediate-stop state (> 0) of a job run. The rate
            // is `dir` × 0.2, and is reset locally if the machine rejects it so `StopWind` does
            // not resend.
            if (_snap.StopImmediateState <= 0 || _m.ActiveRun != RunKind.Job) { Beep(); return; }
            _windRate = dir * 0.2;
            if (!_m.SetWindRate(_windRate)) _windRate = 0;
        }

        void StopWind()
        {
            // Returns early when nothing is winding, since mouse-leave and capture events call
            // this repeatedly.
            if (_windRate == 0) return;
            _windRate = 0;
            // A failed exchange returns false — resend once.
            if (!_m.SetWindRate(0)) _m.SetWindRate(0);
        }

        // Show the wind pair only while the operator is HOLDING the program:
        // running + feed hold + the live job run.
        void SyncWindControls(bool running, bool held)
        {
            // Requires the wind buttons to exist; `_windShown` makes the visibility swap run only
            // when the wanted state changes.
            bool want = _btnWindBack != null && running && held && _m.ActiveRun == RunKind.Job;
            _viewer.WindScrub = want;
            if (want != _windShown)
            {
                _windShown = want;
                if (_btnWindBack != null)
                {
                    _btnWindBack.Visible = want;
                    _btnWindFwd.Visible = want;
                }
                // The wind pair REPLACES the user buttons on the same row.
                foreach (var ub in _userRunButtons) ub.Visible = !want;
                if (!want) StopWind();
            }
            if (!want && _windRate != 0) StopWind();   // program ended while held
        }

        void ReleaseAllJogs()
        {
            // Clearing both velocity arrays ensures a later `RecomputeJog` cannot restart motion.
            // Errors from `StopAllJogs` are ignored so the stop path always completes.
            System.Array.Clear(_btnVel, 0, _btnVel.Length);
            System.Array.Clear(_stickVel, 0, _stickVel.Length);
            try { _m.StopAllJogs(); }
            catch { /* best effort */ }
        }

        void DoStop()
        {
            // Cut any running head return so the machine does not move after STOP.
            _liftAbort = true;
            StopWind();   // never leave the scrub advancing after STOP
            _m.Halt();
            // The `ActionIndexM5` action is sent only when connected, and any exception is ignored
            // so jogs are still released afterwards.
            if (_snap.Connected) { try { _m.InvokeAction(HelmSettings.ActionIndexM5); } catch { } }
            ReleaseAllJogs();
        }

        void DoFeedHold()
        {
            // Feed hold is refused with a beep during homing or without a connection.
            if (_snap.HomingActive) { Beep(); return; }
            if (!_snap.Connected) { Beep(); return; }
            _m.FeedHoldToggle();
        }

        /// <summary>
        /// Needs a connection, no running program and the confirmation (if enabled). A failed start
        /// shows `_m.LastError`.
        /// </summary>
        void DoHomeAll()
        {
            if (!_snap.Connected) { Beep(); return; }
            if (_m.IsExecuting) { Beep(); return; }
            if (!ConfirmHoming("Home all axes?")) return;
            if (!_m.HomeAll()) AlertRun("Homing failed to start", _m.LastError);
        }

        // Explains that no homing is configured and offers to open the
        // homing page of the settings.
        void DoHomeUnconfigured()
        {
            if (!HelmDialog.Confirm(this, "TORVEFEN — HOMING", "No homing is configured yet",
                "Set up which axes home and their limit switches in SETTINGS → " +
                "HOMING (the KMotionCNC import doesn't carry homing). Open it now?",
                "OPEN SETTINGS", HelmDialog.Tone.Warn)) return;
            // The settings form opens at page index 5 and is disposed when closed.
            using (var dlg = new SetupForm(_cfg, _m, _s, 5))   // 5 = HOMING page
                dlg.ShowDialog(this);
            ConfigureJogSlider();   // settings may have changed
        }

        void DoHomeAxis(int axis)
        {
            if (!_snap.Connected) { Beep(); return; }
            if (_m.IsExecuting) { Beep(); return; }
            if (!ConfirmHoming("Home the " + HelmSettings.AxisNames[axis] + " axis?")) return;
            if (!_m.HomeAxis(axis)) AlertRun("Homing failed to start", _m.LastError);
        }

        bool ConfirmHoming(string what)
        {
            // With homing confirmation turned off in settings, homing proceeds without a dialog.
            if (!_cfg.ConfirmHoming) return true;
            return HelmDialog.Confirm(this, "TORVEFEN — HOMING", what,
                "Homing moves toward the limit switches. Make sure the Z axis is raised " +
                "and the table is clear before continuing.", "OK", HelmDialog.Tone.Warn);
        }

        // Every configured axis with homing declared reports homed.
        bool AllAxesHomed(MachineSnapshot s)
        {
            // Axes with no channel or no homing configured are ignored, so with none configured
            // this returns true.
            for (int a = 0; a < _axes; a++)
                if (_cfg.AxisChannel[a] >= 0 && _cfg.AxisHomeConfigured(a) && !s.Homed[a]) return false;
            return true;
        }

        /// <summary>
        /// Passing zero = true skips parsing the target fields; every masked axis is set to zero.
        /// </summary>
        void DoZeroConfirmless(int mask) { DoSetZero(mask, true); }

        /// <summary>
        /// Bit a of mask selects axis a. Any unparsable target beeps and aborts before any offset
        /// changes; unmasked entries stay 0.
        /// </summary>
        void DoSetZero(int mask, bool zero)
        {
            var targets = new double[HelmSettings.MaxAxes];
            if (!zero)
            {
                for (int a = 0; a < _axes; a++)
                {
                    if ((mask & (1 << a)) == 0) continue;
                    double v;
                    if (!TryParseTarget(_target[a].Text, out v)) { Beep(); return; }
                    targets[a] = v;
                }
            }
            DoSetZeroTargets(mask, targets, zero);
        }

        // Shared by the DRO SET ZERO and the WCS popup.
        internal void DoSetZeroTargets(int mask, double[] targetsMm, bool zero)
        {
            // The same entry point serves zeroing and setting to typed values, selected by the
            // zero flag.
            if (!_m.SetWorkOffsets(mask, targetsMm, zero)) AlertRun("Offset failed", _m.LastError);
        }

        /// <summary>
        /// Parses each masked target field the same way as `DoSetZero`; one bad field beeps and
        /// aborts the whole GO.
        /// </summary>
        void DoGoAxes(int mask)
        {
            var targets = new double[HelmSettings.MaxAxes];
            for (int a = 0; a < _axes; a++)
            {
                if ((mask & (1 << a)) == 0) continue;
                double v;
                if (!TryParseTarget(_target[a].Text, out v)) { Beep(); return; }
                targets[a] = v;
            }
            DoGoTargets(mask, targets);
        }

        internal void DoGoTargets(int mask, double[] targetsMm)
        {
            // GO needs a connection and no executing program.
            if (!_snap.Connected) { Beep(); return; }
            if (_m.IsExecuting) { Beep(); return; }
            // Travel check: XY only when homed with armed limits, Z also with an armed floor.
            if (_cfg.TravelCheckEnabled
                && (HomedWithArmedLimits(_snap) || ZFloorArmed(_snap)))
            {
                // One snapshot is captured so every axis uses the same position. Axes outside the
                // mask stay NaN, and only the first three axes are checked.
                var s0 = _snap;
                var targetMach = new double[3] { double.NaN, double.NaN, double.NaN };
                for (int a = 0; a < 3; a++)
                    if ((mask & (1 << a)) != 0)
                        targetMach[a] = targetsMm[a] + (s0.MachPos[a] - s0.Pos[a]);   // work→machine target
                bool[] applies; double[] lo; double[] hi;
                EffectiveGateBounds(s0, out applies, out lo, out hi);
                // Without homing and armed limits, X and Y are excluded so an armed Z floor alone
                // gates only Z.
                if (!HomedWithArmedLimits(s0)) { applies[0] = false; applies[1] = false; }
                string reason = TargetGateCheck(targetMach, applies, lo, hi);
                if (reason != null)
                {
                    AlertRun("GO refused — outside machine travel", reason);
                    return;
                }
            }
            // Metric, absolute, rapid move listing only masked axes, e.g. "G21 G90 G0 X10.0000
            // Z5.0000". Invariant culture keeps '.' as the decimal separator.
            string line = "G21 G90 G0";
            for (int a = 0; a < _axes; a++)
                if ((mask & (1 << a)) != 0)
                    line += " " + HelmSettings.AxisNames[a] + targetsMm[a].ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
            if (!_m.RunGCodeLine(line)) AlertRun("GO failed", _m.LastError);
        }

        // ====================== FILE OPERATIONS ======================

        string LastFileStore { get { return System.IO.Path.Combine(_cfg.DataDir, "LastFile.txt"); } }

        /// <summary>
        /// Tries `LastFile.txt` first, then the first existing path in KMotionCNC's file list.
        /// Paths of three characters or fewer are ignored, and any exception is swallowed so
        /// startup continues with no file.
        /// </summary>
        void RestoreLastFile()
        {
            try
            {
                if (System.IO.File.Exists(LastFileStore))
                {
                    string p = System.IO.File.ReadAllText(LastFileStore).Trim();
                    if (p.Length > 3 && System.IO.File.Exists(p)) { LoadFile(p); return; }
                }
                // Otherwise restore the first existing g-code file KMotionCNC listed.
                string gf = System.IO.Path.Combine(_cfg.KMotionDataDir, "GFilesCNC.txt");
                if (System.IO.File.Exists(gf))
                    foreach (string ln in System.IO.File.ReadAllLines(gf))
                    {
                        string p = ln.Trim();
                        if (p.Length > 3 && System.IO.File.Exists(p)) { LoadFile(p); return; }
                    }
            }
            catch { }
        }

        void UpdateFileInfo()
        {
            // Resets the label colours before setting text, so an earlier message colour does not
            // linger.
            _lblFileInfo.TextN = _lblFileInfo.TextH = Theme.TextMutedC;   // back from an MDI/rebuild message colour
            if (_file == null) { _lblFileInfo.Text = "no program loaded"; return; }
            // The line count is formatted with group separators, e.g. 12,345 lines.
            int n = _editor.LineCount;
            _lblFileInfo.Text = System.IO.Path.GetFileName(_file) + " · " +
                                n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " lines";
        }

        /// <summary>
        /// Refuses while a program executes. If the read throws, the alert fires before any state
        /// changes. Otherwise the path is recorded, every run, bounds and view flag is reset, the
        /// plan is cleared, and a preview is requested for the new text.
        /// </summary>
        void LoadFile(string path)
        {
            // Never replace the program while it is running; STOP first.
            if (_m.IsExecuting)
            {
                AlertRun("Load refused", "A program is running — STOP it before loading another file.");
                return;
            }
            try
            {
                _editor.ProgramText = System.IO.File.ReadAllText(path);
                // Failing to record the last file is ignored; loading continues.
                try { System.IO.File.WriteAllText(LastFileStore, path); } catch { }
                _file = path;
                _fileMTime = System.IO.File.GetLastWriteTime(path);
                _pendingReloadMTime = DateTime.MinValue;   // a manual load resolves any unactioned change
                _currentLine = 0;
                _resumeNeedsReapproach = false;
                _hasBounds = false;
                _boundsStale = false;
                _frameVerifyPending = false;
                _editor.ClearExecutionLine();
                _viewer.SetExecutedLine(-1);
                _viewer.LiveRun = false;
                UpdateFileInfo();
                ResetProgressPlan(null);
                _fullPathSegs = null;
                _viewFitDone = false;               // frame the fresh file's path
                RequestPreview();
            }
            catch (Exception ex) { AlertRun("Open failed", ex.Message); }
        }

        void DoOpen()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Filter = "G-code files (*.ngc;*.nc;*.tap;*.txt)|*.ngc;*.nc;*.tap;*.txt|All files (*.*)|*.*";
                // Starts in the current file's folder, otherwise in `GCodeDir`; an invalid
                // directory is ignored.
                try { dlg.InitialDirectory = (_file != null) ? System.IO.Path.GetDirectoryName(_file) : _cfg.GCodeDir; }
                catch { }
                if (dlg.ShowDialog(this) == DialogResult.OK) LoadFile(dlg.FileName);
            }
        }

        void DoNew()
        {
            // Asks only when the editor reports unsaved edits. `LastFileStore` is left untouched,
            // so the previous file is restored at next start.
            if (_editor.Modified)
                if (!HelmDialog.Confirm(this, "TORVEFEN — NEW PROGRAM", "Discard unsaved changes?",
                    "The current program has edits that have not been saved. They will be lost.",
                    "OK", HelmDialog.Tone.Warn))
                    return;
            _editor.ProgramText = "";
            _file = null;
            _lblFileInfo.Text = "(new)";
            _currentLine = 0;
            _viewer.ClearPath();
            ResetProgressPlan(null);
            _fullPathSegs = null;
        }

        bool DoSave(bool silent)
        {
            // An unnamed program prompts for a name; cancelling returns false with `_file` still
            // null.
            if (_file == null)
            {
                using (var dlg = new SaveFileDialog())
                {
                    dlg.Filter = "G-code files (*.ngc)|*.ngc|All files (*.*)|*.*";
                    try { dlg.InitialDirectory = _cfg.GCodeDir; } catch { }
                    if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                    _file = dlg.FileName;
                }
            }
            try
            {
                // On success the editor is marked saved, the stored modification time refreshed
                // and a preview requested; any write error alerts and returns false.
                System.IO.File.WriteAllText(_file, _editor.ProgramText);
                // A new name is the program reopened at the next start, as LoadFile records it.
                try { System.IO.File.WriteAllText(LastFileStore, _file); } catch { }
                _editor.MarkSaved();
                _fileMTime = System.IO.File.GetLastWriteTime(_file);
                UpdateFileInfo();
                if (_hasBounds) _boundsStale = true;   // file bbox no longer matches the last frame
                RequestPreview();
                return true;
            }
            catch (Exception ex) { AlertRun("Save failed", ex.Message); return false; }
        }

        /// <summary>
        /// True when the program is named and unmodified; otherwise saves (possibly prompting) and
        /// returns false if the user cancels or the save fails.
        /// </summary>
        bool EnsureFileSaved()
        {
            if (_file == null || _editor.Modified)
                if (!DoSave(true))
                    return false;
            return true;
        }

        // License re-check off the UI thread; a failed read keeps the
        // previous gate.
        private void RefreshLicenseAsync()
        {
            // The manager is copied to a local, so the worker uses the instance present when the
            // refresh was queued.
            var lm = _lm;
            if (lm == null) return;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    lm.RevalidateIfDue();
                    // `_licGate` is replaced from the pool thread only when both calls succeed;
                    // any exception leaves the existing gate in place.
                    _licGate = Licensing.LicenseGate.FromStatus(lm.Evaluate());
                }
                catch (Exception ex)
                {
                    StartupLog.Write("license refresh failed (gate unchanged): " + ex.Message);
                }
            });
        }
    }
}
