using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using TorveFen.Controls;
using TorveFen.Licensing;
using TorveFen.GCode;

namespace TorveFen
{
    public partial class MainForm : Form
    {
        // ---------------- whole-path preview plumbing ----------------

        void OnPathUpdated(List<PathSeg> segs, double planSecs)
        {
            // Runs before the frame verification so a path collected for a running job never
            // enters the verify or bbox logic.
            if (!JobPathGate.MayAdopt(_expectJobPathUpdate))
            {
                // A path for the already-running job must not replace the running job's plan.
                StartupLog.Write($"path updated: job tail collection ignored (segs={segs.Count})");
                return;
            }
            // Verification applies only to the preview that follows the re-preview request set
            // below; an empty result leaves the flag pending for the next one.
            if (_frameVerifyPending && segs.Count > 0)
            {
                // Verify the fresh preview against the kept bbox of the suspect one. Re-run a
                // bounded number of times while it disagrees; when retries run out, adopt it.
                _frameVerifyPending = false;
                double[] nb = SegsBbox(segs);
                bool match = true;
                // Compares all six bbox edges (X, Y, Z min and max) with a 1.0 tolerance in the
                // segment units.
                for (int k = 0; k < 6; k++)
                    if (System.Math.Abs(nb[k] - _frameKeptBb[k]) > 1.0) { match = false; break; }
                var ic = System.Globalization.CultureInfo.InvariantCulture;
                // At most two extra re-previews: with _frameRerunCount starting at 0, the third
                // disagreeing result is adopted.
                if (!match && _frameRerunCount < 2)
                {
                    _frameRerunCount++;
                    // Re-arm so the next result is checked again against the same kept bbox.
                    _frameVerifyPending = true;
                    StartupLog.Write("path: transition-pass collection DISCARDED (bbox X "
                        + nb[0].ToString("0.#", ic)+".."+nb[1].ToString("0.#", ic)
                        + " vs kept X "
                        + _frameKeptBb[0].ToString("0.#", ic)+".."+_frameKeptBb[1].ToString("0.#", ic)
                        + ") — re-previewing again");
                    RequestPreview();
                    return;
                }
                StartupLog.Write(match
                    ? "path: re-preview agrees with the kept RAW frame — verified"
                    : "path: re-preview still disagrees after retries — installing it and trusting the log");
            }
            int minLine = int.MaxValue, maxLine = -1;
            foreach (PathSeg s in segs)
            {
                // Negative line numbers are left out of the minimum but a line of -1 can still not
                // raise the maximum above -1, so maxLine stays -1 only when no segment has a line
                // >= 0.
                if (s.Line >= 0 && s.Line < minLine) minLine = s.Line;
                if (s.Line > maxLine) maxLine = s.Line;
            }
            // An empty collection leaves the viewer and the kept full path unchanged.
            if (segs.Count > 0)
            {
                // ALWAYS keep the RAW whole-program toolpath, even while a demo plan is showing.
                _fullPathSegs = segs;
                _viewer.SetSegments(segs);
                _viewer.SetPreviewError(null);
                // A fresh preview drives the DEFAULT view: ISO, with the 3D tab selected.
                _viewer.ViewIso();
                _viewSeg.SelectedIndex = 0;   // 3D
                _viewSeg.Invalidate();
                _viewFitDone = true;
                // This is the controller's path now: the tick's stream adoption must not bring it
                // back into a viewer that CLEAR or NEW emptied.
                double unusedSecs;
                _m.GetPathSnapshot(ref _pathRev, out unusedSecs);
            }
            // Parks the new plan while the demo shows, and leaves a running job's progress plan
            // untouched.
            if (_demoPlanActive)
            {
                // The demo plan is showing now — the real program's plan parks.
                _demoSavedPlan = segs;
            }
            else if (_m.ActiveRun != RunKind.Job)
                ResetProgressPlan(segs);

            // Remember the program bounds for the position display and the alarm test.
            TrackBounds(segs);
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            // Log origins off the latest snapshot.
            var os = _snap;
            StartupLog.Write($"path updated: segs={segs.Count} plan={(int)planSecs}s "
                           + (maxLine >= 0 ? $"lines={minLine}..{maxLine}" : "lines=none")
                           + (_hasBounds ? $" | work bbox X {_minX.ToString("0.#", ci)}..{_maxX.ToString("0.#", ci)} Y {_minY.ToString("0.#", ci)}..{_maxY.ToString("0.#", ci)} Z {_minZ.ToString("0.#", ci)}..{_maxZ.ToString("0.#", ci)} | origin ({(os.MachPos[0] - os.Pos[0]).ToString("0.#", ci)}, {(os.MachPos[1] - os.Pos[1]).ToString("0.#", ci)}, {(os.MachPos[2] - os.Pos[2]).ToString("0.#", ci)})" : ""));
            var kflop = _m as KflopController;
            // Only one re-preview per session: _frameRerunDone is never cleared here, so later
            // suspect frames are not re-checked.
            if (kflop != null && kflop.PreviewFrameSuspect && !_frameRerunDone && segs.Count > 0)
            {
                // The preview may have run on a frame from the interpreter's first init:
                // re-preview once and verify the fresh result against this one.
                _frameRerunDone = true;
                _frameVerifyPending = true;
                // Remember this preview's bbox for the verification.
                _frameKeptBb = SegsBbox(segs);
                StartupLog.Write("path: re-previewing once (frame straddled interpreter first-init)");
                RequestPreview();
            }
        }

        public static double[] SegsBbox(List<PathSeg> segs)
        {
            // Starts inverted so the first segment sets every edge; with no segments the result
            // stays MaxValue/MinValue.
            var b = new double[] { double.MaxValue, double.MinValue, double.MaxValue,
                                   double.MinValue, double.MaxValue, double.MinValue };
            foreach (PathSeg s in segs)
            {
                if (System.Math.Min(s.X0, s.X1) < b[0]) b[0] = System.Math.Min(s.X0, s.X1);
                if (System.Math.Max(s.X0, s.X1) > b[1]) b[1] = System.Math.Max(s.X0, s.X1);
                if (System.Math.Min(s.Y0, s.Y1) < b[2]) b[2] = System.Math.Min(s.Y0, s.Y1);
                if (System.Math.Max(s.Y0, s.Y1) > b[3]) b[3] = System.Math.Max(s.Y0, s.Y1);
                if (System.Math.Min(s.Z0, s.Z1) < b[4]) b[4] = System.Math.Min(s.Z0, s.Z1);
                if (System.Math.Max(s.Z0, s.Z1) > b[5]) b[5] = System.Math.Max(s.Z0, s.Z1);
            }
            return b;
        }

        // ---------------- external-edit hot reload ----------------

        /// <summary>Re-reads the program when it is edited on disk outside the app, once the new
        /// write time has been seen on two checks in a row. While a program runs, the change is
        /// only announced once.</summary>
        void CheckFileReload()
        {
            if (_file == null) return;
            // unchecked keeps the counter from throwing on wrap; the reset below keeps it small
            // anyway.
            _reloadTick = unchecked(_reloadTick + 1);
            // Reads the disk only on every 20th call.
            if (_reloadTick < 20) return;
            _reloadTick = 0;
            if (_m.IsExecuting)
            {
                // The RUNNING job keeps its old bytes — never hot-reloaded mid-cut.
                try
                {
                    // The 2 s margin ignores small timestamp jitter between the recorded load time
                    // and the file system.
                    if ((File.GetLastWriteTime(_file) - _fileMTime).TotalSeconds > 2.0
                        && !_midJobChangeNotified)
                    {
                        _midJobChangeNotified = true;
                        ShowAlarm("FILE CHANGED ON DISK",
                            "This program was re-saved by another app while it is running. The RUNNING copy"
                            + " is unchanged; the new version loads automatically once the job finishes."
                            + " Re-check before the next cycle.");
                    }
                }
                catch { }
                return;
            }
            // Cleared once idle so a later change during the next run is announced again.
            _midJobChangeNotified = false;
            try
            {
                DateTime w = File.GetLastWriteTime(_file);
                // must have stayed the same across two checks (write finished, not mid-write)
                if ((w - _fileMTime).TotalSeconds > 2.0)
                {
                    // Loads only when the same newer time is seen on two consecutive checks; a
                    // still-changing time just updates the pending value.
                    if (w == _pendingReloadMTime)
                        LoadFile(_file);
                    else
                        _pendingReloadMTime = w;
                }
            }
            catch { /* mid-write / locked — next tick */ }
        }

        // ---------------- overrides ----------------

        void ApplyFeedPercent(double frac)
        {
            double maxFrac = MaxFeedOverride(_m.GetProgrammedFeed(), SlowestAxisFeedMmMin(),
                                            _cfg.HardwareFRORange);
            _feedOvrPct = FeedOverridePct(System.Math.Min(frac, maxFrac));
            _m.SetFeedOverride(_feedOvrPct / 100.0);
        }

        /// <summary>The slowest X/Y/Z axis's max rate in mm/min; 0 when none is known.</summary>
        double SlowestAxisFeedMmMin()
        {
            double slowest = double.MaxValue;
            for (int i = 0; i < 3 && i < _cfg.MaxVel.Length; i++)
            {
                // MaxVel is taken in inches per second: 1 in/s becomes 25.4 * 60 = 1524 mm/min.
                double mm = _cfg.MaxVel[i] * Units.MmPerInch * 60.0;
                // Rates of 1 mm/min or less count as unknown and are skipped.
                if (mm > 1.0 && mm < slowest) slowest = mm;
            }
            return slowest == double.MaxValue ? 0 : slowest;
        }

        /// <summary>F changed (new program preview): lowers the applied override percent when it
        /// is now above the ceiling.</summary>
        void ReclampFeedOverride()
        {
            double maxFrac = MaxFeedOverride(_m.GetProgrammedFeed(), SlowestAxisFeedMmMin(),
                                            _cfg.HardwareFRORange);
            // Only ever lowers the override; a higher ceiling leaves the operator's lower setting
            // in place.
            int clamped = FeedOverridePct(System.Math.Min(_feedOvrPct / 100.0, maxFrac));
            if (clamped < _feedOvrPct)
            {
                _feedOvrPct = clamped;
                _m.SetFeedOverride(_feedOvrPct / 100.0);
            }
        }

        /// <summary>Fraction -> whole percent with STANDARD rounding and the 10..300 clamp.</summary>
        public static int FeedOverridePct(double frac)
        {
            // Clamped to 0.1..3.0 before scaling, then rounded half up: 1.234 gives 123, 0.05
            // gives 10.
            return (int)(System.Math.Max(0.1, System.Math.Min(3.0, frac)) * 100.0 + 0.5);
        }

        /// <summary>Override ceiling (as a fraction) for a pure-feed move: the slowest axis's rate
        /// over <paramref name="programmedFeedMmMin"/>, never below 1.0 and never above 3.0. With a
        /// hardware FRO range of 1 or less, or an unknown feed or axis rate, the full 3.0 stands.
        /// 2000 mm/min programmed with a 3000 mm/min slowest axis gives 1.5.</summary>
        public static double MaxFeedOverride(double programmedFeedMmMin,
                                             double slowestAxisFeedMmMin, double hardwareFroRange)
        {
            if (hardwareFroRange <= 1.0 || programmedFeedMmMin <= 1.0 || slowestAxisFeedMmMin <= 1.0)
                return 3.0;
            double maxFraction = slowestAxisFeedMmMin / programmedFeedMmMin;
            return System.Math.Max(1.0, System.Math.Min(3.0, maxFraction));
        }

        void ResetFeed()
        {
            _feedSlider.Value = 1.0;
            ApplyFeedPercent(1.0);
        }

        void ApplySpindleRpm(double rpm)
        {
            // Snaps to the nearest 100 RPM within 0..SpindleMaxRpm: 12345 becomes 12300.
            rpm = System.Math.Max(0, System.Math.Min(_cfg.SpindleMaxRpm,
                                                     System.Math.Round(rpm / 100.0) * 100.0));
            _m.SpindleCmdRpm = rpm;
            double prog = _m.GetProgrammedS();
            if (prog >= 1.0)
            {
                // Express the target RPM as a factor of the programmed S.
                double factor = System.Math.Round(rpm / prog * 100.0) / 100.0;
                _m.ApplySpindleOverride(factor, _snap.SpindleOn);
            }
        }

        void ResetSpindle()
        {
            // back to the running program value (else 12000 RPM nominal)
            double prog = _m.GetProgrammedS();
            double rpm = prog >= 1.0 ? prog : Math.Min(12000, _cfg.SpindleMaxRpm);
            _spindleSlider.Value = rpm;
            ApplySpindleRpm(rpm);
        }

        void DoSpindleToggle()
        {
            if (!_snap.Connected) { Beep(); return; }
            // Clamped to the configured range so a slider value outside it is not commanded.
            _m.SpindleCmdRpm = Math.Max(0, Math.Min(_cfg.SpindleMaxRpm, _spindleSlider.Value));
            _m.SpindleToggle(_snap.SpindleOn, _spindleCcwArmed);
        }

        /// <summary>Direction button: toggles the counter-clockwise arm for the next spindle start.
        /// Refused while the spindle runs or a program executes.</summary>
        void DoSpindleDirToggle()
        {
            if (!_snap.Connected) { Beep(); return; }
            if (_snap.SpindleOn || _m.IsExecuting) { Beep(); return; }
            _spindleCcwArmed = !_spindleCcwArmed;
        }

        // ---------------- MDI (manual data input) ----------------

        string MdiHistoryStore { get { return Path.Combine(_cfg.DataDir, "MdiHistory.txt"); } }

        void LoadMdiHistory()
        {
            try
            {
                if (!File.Exists(MdiHistoryStore)) return;
                foreach (string l in File.ReadAllLines(MdiHistoryStore))
                    if (l.Trim().Length > 0) _mdiHistory.Add(l.Trim());
                // Keeps only the newest 50 entries from the file.
                if (_mdiHistory.Count > 50)
                    _mdiHistory.RemoveRange(0, _mdiHistory.Count - 50);
            }
            catch { }
        }

        void SaveMdiHistory()
        {
            try { File.WriteAllLines(MdiHistoryStore, _mdiHistory.ToArray()); } catch { }
        }

        /// <summary>Stream one MDI line into the controller (GUI thread). Returns null on success,
        /// else the reason it was refused — the caller decides how to show it (keypad strip or the
        /// top-band message). Successful lines go into the session + saved history.</summary>
        string SubmitMdi(string line)
        {
            line = (line ?? "").Trim();
            if (line.Length == 0) return "Nothing to send.";
            if (!_snap.Connected)                return "Not connected to the machine.";
            if (_m.IsExecuting || _rflWaiting)   return "Blocked — a program or routine is running (STOP it first).";
            if (!_licGate.CanRunPrograms)
                return _licGate.LockReason.Length > 0
                    ? _licGate.LockReason
                    : "Locked — activate a licence to run G-code. Jogging stays available.";

            // Preflight: syntax refusals never reach the controller.
            string reason = GCodeValidator.Validate(line);
            if (reason != null) return reason;

            // Travel pre-check: refuse a line whose target would cross the armed travel limits.
            reason = MdiTravelRefusal(line);
            if (reason != null) return reason;

            if (!_m.RunGCodeLine(line))
                return string.IsNullOrEmpty(_m.LastError) ? "The controller refused the command." : _m.LastError;

            // A repeat of the last sent line is not added again, so history holds no consecutive
            // duplicates.
            if (_mdiHistory.Count == 0 || _mdiHistory[_mdiHistory.Count - 1] != line)
            {
                _mdiHistory.Add(line);
                // Drops the oldest so the list stays at 50, matching the load limit.
                if (_mdiHistory.Count > 50) _mdiHistory.RemoveAt(0);
                SaveMdiHistory();
            }
            // Resets recall so the next Up shows the line just sent.
            _mdiHistCursor = -1;
            return null;
        }

        /// <summary>SEND from the top-band MDI textbox: the result rides the band's own status
        /// line, and a successfully sent line clears the box.</summary>
        void DoMdiSendFromBox()
        {
            string typed = _mdiBox.Text;
            string reason = SubmitMdi(typed);
            if (reason != null) { MdiMessage(reason, true); Beep(); return; }
            MdiMessage("MDI sent:  " + typed.Trim(), false);
            _mdiBox.Text = "";                  // one send per line
        }

        // ---------------- MDI travel pre-check ----------------

        /// <summary>The pre-check for a typed/recalled MDI line: returns the refusal message, or
        /// null when the line may be queued. Runs only when the travel check is enabled and either
        /// the axes are homed with armed limits or the Z floor is armed (then only Z is checked).
        /// G10/G92/G28/G30/G43 lines are exempt.</summary>
        string MdiTravelRefusal(string line)
        {
            MachineSnapshot os = _snap;
            if (!_cfg.TravelCheckEnabled) return null;
            if (!HomedWithArmedLimits(os) && !ZFloorArmed(os)) return null;
            string up = StripMdiComments(line).ToUpperInvariant();
            if (HasGWord(up, 10) || HasGWord(up, 92) || HasGWord(up, 28) || HasGWord(up, 30)
                || HasGWord(up, 43))             // G10/G92 re-zero frames; G28/G30 home moves;
                                                 // G43 tool length — not checked
                return null;
            bool machineCoords = HasGWord(up, 53);
            // Without an explicit G90 or G91 the controller's current distance mode decides.
            bool incremental = HasGWord(up, 91) || (!_snap.AbsMode && !HasGWord(up, 90));
            // Axes not named in the line stay NaN.
            double[] target = new double[] { double.NaN, double.NaN, double.NaN };
            for (int i = 0; i < 3; i++)
            {
                double v;
                if (TryMdiWord(up, HelmSettings.AxisNames[i][0], out v))
                {
                    // Inch values are converted so they compare with machine positions in
                    // millimetres.
                    if (!_snap.MetricMode) v *= Units.MmPerInch;          // G20 inch words — compare in machine mm
                    if (machineCoords)    target[i] = v;
                    else if (incremental) target[i] = os.MachPos[i] + v;   // G91 from the CURRENT MPos
                    else                  target[i] = v + (os.MachPos[i] - os.Pos[i]);
                }
            }
            bool[] use;
            double[] lo, hi;
            EffectiveGateBounds(os, out use, out lo, out hi);
            // When only the Z floor is armed, X and Y are not checked even if they have bounds.
            if (!HomedWithArmedLimits(os)) { use[0] = false; use[1] = false; }   // Z-floor-only setups
            return TargetGateCheck(target, use, lo, hi);
        }

        /// <summary>True when the upper-case line (comments already stripped) carries the given
        /// G-code (the matched token must not continue into further digits or a decimal point —
        /// G43 must not catch G43.1, G92 not G92.1).</summary>
        public static bool HasGWord(string upperLine, int code)
        {
            string digits = code.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The bound stops one character short of the end, so a code that sits at the very end
            // of the line with nothing after it is not matched. For "G90" with code 90, i runs
            // only while i+2 <= 2, i.e. i = 0, and then the check needs "90" at positions 1..2,
            // which fit.
            for (int i = 0; i + digits.Length <= upperLine.Length - 1; i++)
            {
                if (upperLine[i] != 'G') continue;
                // A G preceded by a letter is part of another word (e.g. the tail of a name), so
                // it is skipped; this also keeps "G1" from matching inside "XG1". A digit before
                // it ends the previous word, as in the compact "N10G1X5".
                if (i > 0 && char.IsLetter(upperLine[i - 1])) continue;
                int p = i + 1;
                // Leading zeros (G01, G002) name the same code as G1 and G2.
                while (p + 1 < upperLine.Length && upperLine[p] == '0' && char.IsDigit(upperLine[p + 1])) p++;
                if (string.CompareOrdinal(upperLine, p, digits, 0, digits.Length) != 0) continue;
                int after = p + digits.Length;
                // Rejects G43.1 for code 43 and G921 for code 92; only the exact number followed
                // by a non-digit, non-point character counts.
                if (after < upperLine.Length && (char.IsDigit(upperLine[after]) || upperLine[after] == '.'))
                    continue;
                return true;
            }
            return false;
        }

        /// <summary>Removes parenthesized comments (nested parens included) and everything after a
        /// ';'. A stray ')' is dropped.</summary>
        static string StripMdiComments(string line)
        {
            var sb = new System.Text.StringBuilder(line.Length);
            int depth = 0;
            foreach (char ch in line)
            {
                if (ch == '(') { depth++; continue; }
                if (ch == ')') { if (depth > 0) depth--; continue; }
                if (ch == ';') break;
                if (depth == 0) sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>True when the upper-case line carries the given M-code — digit-exact so M4
        /// does not catch M40/M41/M42, and a decimal point after the number does not match.</summary>
        public static bool HasMWord(string upperLine, int code)
        {
            for (int i = 0; i < upperLine.Length; i++)
            {
                if (upperLine[i] != 'M') continue;
                // Reads the whole digit run after M, so M40 yields v=40 and never equals 4; M03
                // yields 3 and matches M3.
                int p = i + 1, v = 0, n = 0;
                while (p < upperLine.Length && upperLine[p] >= '0' && upperLine[p] <= '9')
                { v = v * 10 + (upperLine[p] - '0'); n++; p++; }
                // n > 0 excludes a bare "M"; the '.' test keeps M3.1 from matching 3.
                if (n > 0 && v == code && (p >= upperLine.Length || upperLine[p] != '.')) return true;
            }
            return false;
        }

        /// <summary>One pass over a program: does it issue cutting motion (G1/G2/G3), and does it
        /// ever command the spindle on (M3/M4)?</summary>
        public static void ProgramSpindleScan(string text, out bool hasCut, out bool hasSpindleStart)
        {
            hasCut = false;
            hasSpindleStart = false;
            if (string.IsNullOrEmpty(text)) return;
            using (System.IO.StringReader r = new System.IO.StringReader(text))
            {
                string raw;
                while ((raw = r.ReadLine()) != null)
                {
                    string up = StripMdiComments(raw).ToUpperInvariant();
                    if (up.Length == 0) continue;
                    if (!hasCut && (HasGWord(up, 1) || HasGWord(up, 2) || HasGWord(up, 3)))
                        hasCut = true;
                    if (!hasSpindleStart && (HasMWord(up, 3) || HasMWord(up, 4)))
                        hasSpindleStart = true;
                    if (hasCut && hasSpindleStart) return;
                }
            }
        }

        /// <summary>Refreshes the loaded file's spindle scan (cached by path and write time).
        /// Files over 4 MB, missing or unreadable files are presumed to start their spindle.</summary>
        void EnsureSpindleScan()
        {
            if (_file == null) { _fileHasCut = false; _fileHasSpindleStart = true; return; }
            try
            {
                FileInfo fi = new FileInfo(_file);
                if (!fi.Exists || fi.Length > 4L * 1024 * 1024) { _fileHasCut = false; _fileHasSpindleStart = true; return; }
                if (_spindleScanFile == _file && _spindleScanMTime == fi.LastWriteTime) return;
                string txt = File.ReadAllText(_file);
                bool cut, start;
                ProgramSpindleScan(txt, out cut, out start);
                _fileHasCut = cut;
                _fileHasSpindleStart = start;
                _spindleScanFile = _file;
                _spindleScanMTime = fi.LastWriteTime;
            }
            catch { _fileHasCut = false; _fileHasSpindleStart = true; }
        }

        /// <summary>Start gate: a program that cuts but never starts its spindle would run the
        /// whole cut with it off. One yes/no.</summary>
        bool SpindleGatePassed()
        {
            if (UiDemo || _snap.SpindleOn) return true;
            EnsureSpindleScan();
            if (!_fileHasCut || _fileHasSpindleStart) return true;
            bool ok = CautionConfirm(_snap, "Spindle never starts",
                "This program has cutting moves but never issues M3, and the spindle is OFF — it would "
                + "cut with a dead tool.\n\nStart the spindle first (SPINDLE button), or regenerate the "
                + "program — Quick-Parts and Engrave now emit spindle AUTO.");
            GateLog(ok ? "CAUTION accepted (no spindle start)" : "CAUTION declined (no spindle start)", _snap);
            return ok;
        }

        /// <summary>Finds the first whole-word value for the given letter. Works on the
        /// upper-cased line with comments already stripped.</summary>
        public static bool TryMdiWord(string upperLine, char letter, out double value)
        {
            value = 0;
            for (int i = 0; i < upperLine.Length; i++)
            {
                if (upperLine[i] != letter) continue;
                // Requiring a non-letter predecessor keeps the axis letter inside another word
                // from being read as an axis value; a digit before it, as in "G0X10", ends a word.
                if (i > 0 && char.IsLetter(upperLine[i - 1])) continue;
                int j = i + 1;
                // Sign and point characters are taken anywhere in the run, so "X-1.5" parses as
                // -1.5; a malformed run like "1-2" makes TryParse fail and the whole lookup
                // returns false rather than trying a later word.
                while (j < upperLine.Length && (char.IsDigit(upperLine[j]) || upperLine[j]=='.'
                       || upperLine[j]=='-' || upperLine[j]=='+')) j++;
                // A letter with no number after it (e.g. the X in a word like "EXIT" already
                // excluded above, or a lone "X") is skipped and the search continues.
                if (j == i + 1) continue;
                return double.TryParse(upperLine.Substring(i + 1, j - i - 1),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out value);
            }
            return false;
        }

        /// <summary>Show an MDI-line result on the top band for a number of status ticks, red on
        /// error and green on success.</summary>
        void MdiMessage(string text, bool error)
        {
            _lblFileInfo.Text = text;
            _lblFileInfo.TextN = error ? Theme.RedSoft : Theme.RunGreenLight;
            _lblFileInfo.TextH = _lblFileInfo.TextN;
            _lblFileInfo.Invalidate();
            _mdiMsgTicks = 50;
        }

        void OnMdiKey(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                DoMdiSendFromBox();
                e.Handled = true;
                e.SuppressKeyPress = true;      // no beep on the missing WinForms accept button
            }
            else if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
            {
                // shell-style recall: Up = older, Down = newer, past the end = empty line
                if (_mdiHistory.Count > 0)
                {
                    // Cursor runs from -1 (empty line) to Count-1 (oldest); 0 is the newest entry.
                    _mdiHistCursor = Math.Max(-1, Math.Min(_mdiHistory.Count - 1,
                        _mdiHistCursor + (e.KeyCode == Keys.Up ? 1 : -1)));
                    _mdiBox.Text = _mdiHistCursor < 0 ? "" : _mdiHistory[_mdiHistory.Count - 1 - _mdiHistCursor];
                }
                e.Handled = true;
            }
        }

        /// <summary>MDI button: open the typing keypad, seeded with the top-band textbox's text
        /// and the session history.</summary>
        void DoOpenMdiPad()
        {
            using (MdiKeypadForm mp = new MdiKeypadForm(this, SubmitMdi, _mdiHistory, _mdiBox.Text))
                mp.ShowDialog(this);
        }

        // ---------------- fixture selection (G54-G59) ----------------

        /// <summary>FIXTURE button: the library-backed selector — fixture switch, the offsets
        /// table, and loading a remembered program.</summary>
        void DoPickFixture()
        {
            if (_fixLib == null) _fixLib = new FixtureLibrary(_cfg.DataDir);
            bool busy = _m.IsExecuting || !_snap.Connected;
            // Falls back to fixture 1 when the controller reports none.
            int cur = _snap.FixtureIndex >= 1 ? _snap.FixtureIndex : 1;
            FixturePickResult pick = TorveFen.Controls.FixtureSelectorForm.Pick(this, cur,
                delegate(int f) { return _m.GetFixtureOffsetsMm(f); }, busy, _fixLib);
            if (pick == null) return;

            if (pick.EditOffsets)           // G54-G59 TABLE: the live editing form, non-modal
            {
                OpenOffsetsJog();
                return;
            }

            bool switched = false;
            if (pick.Fixture >= 1 && pick.Fixture != _snap.FixtureIndex && !busy)
                switched = SwitchFixtureChecked(pick.Fixture);
            string load = pick.LoadPath;
            // A load tied to a different fixture is dropped when that fixture was not actually
            // switched, so the program does not run against the wrong zero.
            if (load != null && pick.Fixture >= 1 && pick.Fixture != _snap.FixtureIndex && !switched) { Beep(); load = null; }

            // no explicit load choice, but a freshly switched fixture remembering a DIFFERENT
            // job asks to load it — NO = fixture switches only
            if (load == null && switched)
            {
                FixtureEntry e = _fixLib.Get(pick.Fixture);
                if (e != null && e.LastSelected.Length > 0 && File.Exists(e.LastSelected)
                    && !string.Equals(e.LastSelected, _file, StringComparison.OrdinalIgnoreCase))
                {
                    string lb = Path.GetFileName(e.LastSelected);
                    foreach (FixtureProgram fp in e.Programs)
                        if (string.Equals(fp.Path, e.LastSelected, StringComparison.OrdinalIgnoreCase))
                        { lb = fp.Label; break; }
                    if (HelmDialog.Confirm(this, "TORVEFEN — FIXTURE", "Load this fixture's G-code?",
                        FixtureName(pick.Fixture) + (e.Name.Length > 0 ? " · " + e.Name : "")
                            + " remembers \"" + lb + "\" (" + Path.GetFileName(e.LastSelected)
                            + "). Load it into the program panel now?", "LOAD", HelmDialog.Tone.Warn))
                        load = e.LastSelected;
                }
            }
            if (load != null && File.Exists(load) && !_m.IsExecuting) LoadFile(load);
        }

        /// <summary>Fixture switch with a warning when a job is loaded, since the program then cuts
        /// against a different zero. Blocked while a program runs. Returns false when canceled,
        /// blocked, or the hardware write failed.</summary>
        internal bool SwitchFixtureChecked(int fixture)
        {
            // Only 1..6 (G54..G59) are accepted; the current fixture is a no-op returning false.
            if (fixture < 1 || fixture > 6 || fixture == _snap.FixtureIndex) return false;
            if (_m.IsExecuting) { Beep(); return false; }
            if (_file != null)
            {
                FixtureEntry cur = _fixLib != null ? _fixLib.Get(_snap.FixtureIndex) : null;
                FixtureEntry nxt = _fixLib != null ? _fixLib.Get(fixture) : null;
                string curLbl = FixtureName(_snap.FixtureIndex) + (cur != null && cur.Name.Length > 0 ? " · " + cur.Name : "");
                string nxtLbl = FixtureName(fixture) + (nxt != null && nxt.Name.Length > 0 ? " · " + nxt.Name : "");
                if (!HelmDialog.Confirm(this, "TORVEFEN — FIXTURE", "Switch fixture?",
                    "The loaded job " + Path.GetFileName(_file) + " is on " + curLbl + ". Switching to "
                    + nxtLbl + " re-reads its origin from the " + FixtureName(fixture) + " zero — the "
                    + "program cuts in a different place. Nothing moves now; check the work zero "
                    + "before CYCLE START.", "SWITCH FIXTURE", HelmDialog.Tone.Warn))
                    return false;
            }
            if (!_m.SetActiveFixture(fixture))
            {
                AlertRun("Fixture change failed", _m.LastError);
                return false;
            }
            return true;
        }

        /// <summary>Shows the work offsets table form modally.</summary>
        internal void ShowOffsetsTable(System.Windows.Forms.IWin32Window owner)
        {
            using (Controls.WorkOffsetsForm f = new Controls.WorkOffsetsForm(
                       this, _m, _axes,
                       delegate() { return _snap.FixtureIndex >= 1 ? _snap.FixtureIndex : 1; }, _fixLib))
                f.ShowDialog(owner);
        }

        /// <summary>Opens (or focuses) the non-modal G54-G59 offsets + jog table.</summary>
        internal void OpenOffsetsJog()
        {
            if (_offsetsJog != null && !_offsetsJog.IsDisposed)
            {
                _offsetsJog.Show();
                _offsetsJog.BringToFront();
                return;
            }
            _offsetsJog = new Controls.OffsetsJogForm(this, _cfg, _fixLib, _axes,
                delegate() { return _snap; });
            // Clears the field on close so the next call builds a new form.
            _offsetsJog.FormClosed += delegate(object s, FormClosedEventArgs ev) { _offsetsJog = null; };
            // snap to the top-right corner of the app
            Rectangle sr = RectangleToScreen(ClientRectangle);
            _offsetsJog.Location = new Point(sr.Right - _offsetsJog.Width - (int)(24 * _s),
                                             sr.Top + (int)(110 * _s));
            _offsetsJog.Show(this);
        }

        // ---------------- run from line (editor) ----------------

        /// <summary>Starts the program at the editor's current line (after saving it).</summary>
        void DoRunFromLine()  // editor right-click menu
        {
            if (!_snap.Connected || _m.IsExecuting || _rflWaiting) { Beep(); return; }
            if (!EnsureFileSaved() || _file == null) { Beep(); return; }
            int ln = _editor.CurrentLine;
            // Editor lines count from 0; line 0 is the program start, which CYCLE START already
            // covers.
            if (ln <= 0)
            {
                AlertRun("Run from line", "Click the program line to start from first (line 1 is just CYCLE START).");
                return;
            }
            StartRunFromLine(ln, true);
        }

        /// <summary>Run-from-line: homed, travel and spindle gates, then asks the controller to
        /// rebuild the program state up to the line. Non-interactive starts skip the run-allowed
        /// check and stream silently.</summary>
        void StartRunFromLine(int line, bool interactive)
        {
            if (_snap.ToolChangeDue) { Beep(); return; }
            if (interactive && !ProgramRunAllowed()) return;
            // Only interactive starts reset the STOP REST baseline.
            if (interactive) _stopRestValid = false;   // fresh STOP REST baseline for THIS job start
            if (_cfg.HomeRequired && _m.HomingSupported && !AllAxesHomed(_snap) && !HelmDialog.Confirm(this, "TORVEFEN — START", "Machine is NOT homed",
                "Positions may not match the fixture. Continue anyway?", "CONTINUE", HelmDialog.Tone.Warn))
                return;
            // Prevents a second start from re-entering the gates while their dialogs are open.
            if (_gateBusy) { Beep(); return; }
            _gateBusy = true;
            try
            {
                if (!TravelGatePassed(true)) return;
                if (!SpindleGatePassed()) return;
            }
            finally { _gateBusy = false; }

            // The re-approach lifts Z to the program's own clearance height.
            double safeZLift;
            if (!TryProgramSafeZMachine(_snap, out safeZLift))
            {
                AlertRun("No program travel data", "The resume re-approach lifts Z to the program's own clearance height (its highest Z), but no preview travel exists for this file yet — load it (auto-preview) once first.");
                return;
            }
            // Armed before the request so the job's own path collection does not replace the
            // program's path; disarmed if the controller refuses.
            _expectJobPathUpdate = JobPathGate.Next(_expectJobPathUpdate, JobPathEvent.Arm);
            if (!_m.BeginRunFromLinePlan(_file, line, safeZLift))
            {
                _expectJobPathUpdate = JobPathGate.Next(_expectJobPathUpdate, JobPathEvent.Abort);
                AlertRun("Run from line", _m.LastError);
                return;
            }
            _rflSilent = !interactive;
            _rflWaiting = true;
            // Shown as line + 1 to match the editor's one-based numbering.
            _lblFileInfo.Text = "REBUILDING PROGRAM STATE FOR LINE " + (line + 1) + "…";
            _lblFileInfo.TextN = Theme.Amber;
            _lblFileInfo.TextH = Theme.Amber;
        }
    }
}
