using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using TorveFen.Controls;

namespace TorveFen.Vision
{
    /// <summary>
    /// SHEPHERD — point-driven reference-puck pocket cut. Human-assisted manual flow for
    /// when no centring finder is in the collet.
    ///
    /// Flow (6 steps): introduction → prepare (4 mm bit, clear Z)
    ///   → position (jog tap-to-step; safe zone check) → confirm & cut (Machine
    ///   snapshot registered once, pocket program GENERATED and run as a loaded
    ///   file, NOT a macro) → cutting (progress, STOP) → done (install steps).
    ///
    /// This is literal "point and shoot" — the human places the spindle, the software
    /// handles profile, depth passes, feed and spindle speed. The resulting machine
    /// position is registered into the INI as PuckMachineX/PuckMachineY/PuckAngleDeg
    /// for vision alignment.
    /// </summary>
    public sealed class ShepherdPuckForm : Form
    {
        readonly float _ux;
        readonly HelmSettings _cfg;
        readonly Func<MachineSnapshot> _snap;
        readonly Action<int, int, double> _stepMove;
        readonly Func<string, string> _loadAndStart;
        readonly Action _stop;
        readonly Func<double> _progress;
        readonly Func<int, double> _toolDiaMm;
        readonly Action<string> _log;
        string _error;

        const double PocketDia = 25.0, PocketDepth = 5.0, BitDia = 4.0;
        const double FeedMmMin = 600, PlungeMmMin = 300, SpindleRpm = 12000;
        const int Passes = 3;
        const double SafeZ = 5.0;
        const double EdgeMarginMm = 30.0;
        static readonly double[] JogSteps = { 1.0, 10.0, 50.0 };
        static readonly string[][] StepDefs = new string[][]
        {
            new string[]{"Introduction","What this does"},
            new string[]{"Prepare","Insert 4 mm bit · clear Z"},
            new string[]{"Position","Jog to pocket location"},
            new string[]{"Confirm & cut","Machine cuts automatically"},
            new string[]{"Cutting","~2 minutes"},
            new string[]{"Done","Glue puck · resurface"},
        };

        HelmButton _btnBack, _btnNext;
        HelmButton _lblStage, _lblHint, _lblErr;
        HelmButton _btnErrAct;
        Panel _stage;
        HelmButton _live1, _live2, _live3;
        HelmButton _posHint, _btnToolConfirm;
        bool _toolConfirmed;
        readonly System.Windows.Forms.Timer _uiTimer;
        int _step = 1, _jogStepIdx = 1;

        // Machine position captured at the confirm step; shown to the operator
        // and registered as the puck location when the flow is finished.
        double _cutMachX, _cutMachY;
        bool _cutting;
        readonly List<HelmButton> _railRows = new List<HelmButton>();
        int _toolConfirmedSlot = -1;

        public ShepherdPuckForm(
            Form owner, HelmSettings cfg,
            Func<MachineSnapshot> snap,
            Action<int, int, double> stepMove,
            Func<string, string> loadAndStart,
            Action stop,
            Func<double> progress,
            Func<int, double> toolDiaMm,
            Rectangle contentScreenBounds,
            Action<string> log)
        {
            _cfg = cfg; _snap = snap; _stepMove = stepMove; _loadAndStart = loadAndStart;
            _stop = stop; _progress = progress; _toolDiaMm = toolDiaMm; _log = log;
            // Layout scale against a 900 px design height, never below 0.6. A 1080 px screen gives
            // 1.2; a 450 px screen would give 0.5 and is held at 0.6.
            _ux = Math.Max(0.6f, contentScreenBounds.Height / 900f);

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Theme.BgPanel;
            DoubleBuffered = true;
            KeyPreview = true;
            Bounds = contentScreenBounds;

            // Escape closes the wizard on every step except Cutting (5), so the form cannot be
            // dismissed while the pocket program is running.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape && _step != 5) Close(); };

            BuildUi();
            _uiTimer = new System.Windows.Forms.Timer { Interval = 150 };
            _uiTimer.Tick += (a, b) => SyncLive();
            _uiTimer.Start();
            // Stops the poll timer once the form is closed, so SyncLive no longer reads the
            // snapshot or touches controls.
            FormClosed += (a, b) => _uiTimer.Stop();
            SyncStep();
            TouchInput.EnableTree(this);
        }

        /// <summary>
        /// Converts design pixels to screen pixels with rounding. At a scale of 1.2, 280 becomes
        /// 336 and 46 becomes 55.
        /// </summary>
        int S(double v) { return (int)Math.Round(v * _ux); }

        HelmButton Lbl(Control host, string text, double x, double y, double w, double h,
                       float px, Color col, int weight = 400, float sp = 0.5f)
        {
            var l = new HelmButton
            {
                Text = text, IsLabel = true, Align = HAlign.Left,
                TextN = col, TextH = col,
                BackN = Color.Empty,
                BackColor = host is Panel ? ((Panel)host).BackColor : Theme.BgPanel,
                Weight = weight, SpacingEm = sp,
                TextPx = px * _ux, Ux = _ux, BorderPx = 0,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            host.Controls.Add(l);
            return l;
        }

        HelmButton Btn(Control host, string text, double x, double y, double w, double h,
                       float px, string tone)
        {
            Color bg, bgH, fg, border;
            switch (tone)
            {
                case "amber": bg = Theme.Over(Theme.BgPanel, Theme.Amber, 0.12); bgH = Theme.Over(Theme.BgPanel, Theme.Amber, 0.20); fg = Theme.Amber; border = Theme.Over(Theme.BgPanel, Theme.Amber, 0.45); break;
                case "green": bg = Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.14); bgH = Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.22); fg = Theme.RunGreenLight; border = Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.45); break;
                case "red": bg = Theme.Over(Theme.BgPanel, Theme.Red, 0.12); bgH = Theme.Over(Theme.BgPanel, Theme.Red, 0.20); fg = Theme.RedSoft; border = Theme.Over(Theme.BgPanel, Theme.Red, 0.40); break;
                default: bg = Theme.BgControl; bgH = Theme.BgControlHover; fg = Theme.TextSecondary; border = Theme.BorderCol2; break;
            }
            var b = new HelmButton
            {
                Text = text, Weight = 700, SpacingEm = 1.0f, TextPx = px * _ux, Ux = _ux,
                BackColor = Theme.BgPanel, BackN = bg, BackH = bgH, TextN = fg, TextH = fg,
                BorderN = border, BorderH = border,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            host.Controls.Add(b);
            return b;
        }

        // ---------------- build ----------------
        void BuildUi()
        {
            int railW = S(280);
            int fw = ClientSize.Width, fh = ClientSize.Height;

            var title = Lbl(this, "SHEPHERD — INSTALL REFERENCE PUCK", 18, 12, 480, 26, 14f,
                Theme.TextPrimary, 700, 2f);
            // Lbl and Btn multiply positions by _ux again. Screen-derived positions are therefore
            // divided by _ux first, so they land back on the real pixel value.
            var close = Btn(this, "✕", (double)(fw - S(46)) / _ux, 8, 34, 34, 13f, "grey");
            // As with Escape, the close button does nothing during the cut.
            close.Click += (s, e) => { if (_step != 5) Close(); };

            // Step rail
            for (int i = 0; i < 6; i++)
            {
                var row = new HelmButton
                {
                    Text = (i+1) + "   " + StepDefs[i][0],
                    SubText = StepDefs[i][1], Align = HAlign.Left,
                    Weight = 700, SpacingEm = 0.5f, TextPx = 12f * _ux, Ux = _ux, SubPx = 9f,
                    IsLabel = true, BackColor = Theme.BgPanel, BackN = Color.Empty,
                    TextN = Theme.TextMutedC, TextH = Theme.TextMutedC,
                    Bounds = new Rectangle(S(14), S(52 + i*58), railW - S(20), S(52))
                };
                Controls.Add(row);
                _railRows.Add(row);
            }

            // Stage
            _stage = new Panel { BackColor = Theme.BgPanelDeep,
                Bounds = new Rectangle(railW, S(48), fw - railW - S(14), fh - S(120)) };
            Controls.Add(_stage);

            // Footer chrome
            _lblErr = Lbl(this, "", (double)railW/_ux+8, (double)(fh - S(66))/_ux, 520, 26, 10f,
                Theme.RedSoft, 600, 0.5f);
            _btnErrAct = Btn(this, "OK", (double)(fw - S(400))/_ux, (double)(fh - S(70))/_ux, 90, 34,
                10f, "amber");
            // Dismissing the error rebuilds the step. On step 4 that rebuild also re-captures the
            // cut position.
            _btnErrAct.Click += (s, e) => { _error = null; SyncStep(); };
            _btnErrAct.Visible = false;

            _btnBack = Btn(this, "← BACK", 16, (double)(fh - S(70))/_ux, 110, 44,
                11f, "grey");
            _btnBack.Click += (s, e) => DoBack();
            _btnNext = Btn(this, "NEXT →", (double)(fw - S(280))/_ux, (double)(fh - S(70))/_ux, 250, 44,
                12f, "amber");
            _btnNext.Click += (s, e) => DoNext();
        }

        // ---------------- step content ----------------
        // Manual confirm, no scripted positioning.
        //   - If a 4 mm bit is in the spindle (tool table Ø = 4), the confirmation
        //     happens automatically through SyncLive.
        //   - If the tool table's desc is blank (no diameter on record), show a
        //     confirmation button so the machinist can say "this IS a 4 mm bit".
        //   - Never auto-command a tool inspection move, and never assume the
        //     spindle is near the target before the human has placed it.
        void DoManualToolConfirm()
        {
            if (!HelmDialog.Confirm(this, "SHEPHERD — TOOL CHECK",
                "Confirm the installed tool",
                "Confirm you have physically installed a 4 MM FLAT END MILL "
                + "and tightened the collet.\n\n"
                + "The pocket recipe (Ø25 × 5 mm, 3 passes, F600) assumes "
                + "exactly this bit — a larger bit oversizes the pocket; a "
                + "smaller one leaves the puck loose. The tool table entry for "
                + "this slot still shows its OWN diameter; this confirmation "
                + "applies to this routine only.",
                "IT'S A 4 MM BIT", HelmDialog.Tone.Warn)) return;
            _toolConfirmed = true;
            _toolConfirmedSlot = _snap().ToolSlot;
            _log("shepherd: operator confirmed a 4 mm bit manually (slot " + _toolConfirmedSlot + ")");
            SyncLive();
            SyncButtons();
        }

        void SyncStep()
        {
            // rail
            for (int i = 0; i < 6; i++)
            {
                bool cur = (i + 1) == _step, done = (i + 1) < _step;
                _railRows[i].TextN = cur ? Theme.Amber : (done ? Theme.TextSecondary : Theme.TextMutedC);
                _railRows[i].TextH = _railRows[i].TextN;
                _railRows[i].BackN = cur ? Theme.BgControl : Color.Empty;
                _railRows[i].Invalidate();
            }

            // Every step's content is rebuilt from scratch. The live-label fields are nulled so
            // SyncLive does not update labels from a previous step.
            _stage.Controls.Clear();
            _posHint = _live1 = _live2 = _live3 = null;
            var inv = CultureInfo.InvariantCulture;

            switch (_step)
            {
                case 1: // INTRO
                {
                    Lbl(_stage, "ONE PUCK. EVERY ALIGNMENT AFTER THIS IS A PHOTO.", 24, 24, 700, 26, 14f, Theme.TextPrimary, 700, 1.0f);
                    Lbl(_stage,
                        "This flow cuts a Ø25 mm, 5 mm deep pocket into the spoilboard and you glue\n" +
                        "the TorveFen reference puck into it. The puck's machine position is registered\n" +
                        "once; vision alignment then locks every photo to the machine through it —\n" +
                        "no camera calibration, handheld or mounted, forever (until you resurface\n" +
                        "past it and install a new one).\n\n" +
                        "The machine WILL CUT in step 5. STOP and E-STOP stay live in the run bar\n" +
                        "below this screen at all times.",
                        24, 62, 760, 220, 12f, Theme.TextSecondary);
                    break;
                }
                case 2: // PREPARE
                {
                    Lbl(_stage, "PREPARE", 24, 24, 300, 24, 13f, Theme.TextPrimary, 700, 2f);
                    Lbl(_stage,
                        "· Insert a 4 mm flat end mill and tighten the collet.\n" +
                        "· Vacuum the spot you plan to use — chips under the puck ruin the height.\n" +
                        "· Raise Z clear of the spoilboard.",
                        24, 60, 720, 110, 12f, Theme.TextSecondary);
                    // Tool status — auto-confirmed from the tool table OR
                    // manually confirmed by the operator (see DoManualToolConfirm).
                    _live1 = Lbl(_stage, "", 24, 180, 700, 28, 12f, Theme.TextSecondary, 600, 0.5f);
                    _live2 = Lbl(_stage, "", 24, 214, 700, 28, 12f, Theme.TextSecondary, 600, 0.5f);
                    _btnToolConfirm = Btn(_stage, "I'VE SWAPPED IT — CONFIRM 4 MM BIT", 24, 252, 340, 44,
                        11f, "amber");
                    _btnToolConfirm.Visible = false;
                    _btnToolConfirm.Click += (s, e) => DoManualToolConfirm();
                    break;
                }
                case 3: // POSITION (human-assisted, NO auto-command)
                {
                    Lbl(_stage, "POSITION THE SPINDLE OVER THE POCKET SPOT", 24, 24, 600, 24, 13f, Theme.TextPrimary, 700, 1f);
                    Lbl(_stage,
                        "Pick a corner of the bed you rarely cut, at least " + EdgeMarginMm.ToString("0", CultureInfo.InvariantCulture)
                        + " mm from every edge.\nTap-jog below (each tap is one step — nothing runs away).",
                        24, 58, 700, 60, 11f, Theme.TextSecondary);
                    _live1 = Lbl(_stage, "", 24, 130, 460, 30, 16f, Theme.TextPrimary, 600, 0.5f);
                    BuildJogPad(_stage, 24, 175);
                    _posHint = Lbl(_stage, "", 24, 420, 600, 28, 11f, Theme.TextSecondary, 700, 0.5f);
                    break;
                }
                case 4: // CONFIRM
                {
                    Lbl(_stage, "CONFIRM — THE MACHINE CUTS AUTOMATICALLY AFTER THIS", 24, 24, 700, 24, 13f, Theme.TextPrimary, 700, 1f);
                    var s = _snap();
                    // The cut position is re-read from the machine each time step 4 is built. That
                    // happens on first entry, on Back from Done, after an abort or a failed run,
                    // and when an error is dismissed. RegisterPuck saves whatever value was
                    // captured last.
                    _cutMachX = s.MachPos[0]; _cutMachY = s.MachPos[1];
                    var summary = new[]
                    {
                        new[]{"POCKET AT (MACHINE)", "X " + _cutMachX.ToString("0.0", inv) + " · Y " + _cutMachY.ToString("0.0", inv)},
                        new[]{"POCKET", "Ø " + PocketDia.ToString("0", inv) + " × " + PocketDepth.ToString("0", inv) + " mm"},
                        new[]{"BIT", BitDia.ToString("0", inv) + " mm flat"},
                        new[]{"SPINDLE", SpindleRpm.ToString("N0", inv) + " RPM"},
                        new[]{"FEED", FeedMmMin.ToString("0", inv) + " mm/min"},
                        new[]{"DEPTH PASSES", Passes + " × " + (PocketDepth / Passes).ToString("0.##", inv) + " mm"},
                    };
                    for (int i = 0; i < summary.Length; i++)
                    {
                        Lbl(_stage, summary[i][0], 24, 66 + i*34, 220, 26, 10f, Theme.TextLabel, 700, 1.2f);
                        Lbl(_stage, summary[i][1], 250, 64 + i*34, 400, 28, 13f, Theme.TextPrimary, 600, 0.5f);
                    }
                    Lbl(_stage, "Work offsets are untouched — the pocket program runs in MACHINE terms\nfrom the position above. STOP below aborts at any point.",
                        24, 66 + summary.Length * 34 + 8, 700, 50, 10f, Theme.TextMutedC);
                    var go = Btn(_stage, "▶  START CUT", 24, 66 + summary.Length * 34 + 70, 220, 48,
                        12f, "green");
                    go.Click += (a, b) => DoStartCut();
                    break;
                }
                case 5: // CUTTING
                {
                    Lbl(_stage, "CUTTING THE PUCK POCKET", 24, 24, 400, 24, 13f, Theme.RunGreenLight, 700, 2f);
                    _live1 = Lbl(_stage, "0%", 24, 60, 300, 54, 34f, Theme.RunGreenLight, 600, 0.5f);
                    _live2 = Lbl(_stage, "", 24, 124, 500, 26, 11f, Theme.TextSecondary, 600, 0.5f);
                    var stop = Btn(_stage, "■  STOP CUT", 24, 170, 180, 48,
                        12f, "red");
                    // STOP sends the stop command first and then returns the wizard to Confirm
                    // with the aborted message.
                    stop.Click += (s, e) => { _stop(); OnAborted(); };
                    Lbl(_stage, "The big STOP and E-STOP in the run bar below work too.",
                        24, 232, 500, 24, 10f, Theme.TextMutedC);
                    break;
                }
                case 6: // DONE
                {
                    Lbl(_stage, "POCKET CUT — FINISH THE INSTALL", 24, 24, 500, 24, 13f, Theme.TextPrimary, 700, 2f);
                    string[] tips = new string[]
                    {
                        "1  Let the bit cool — 30 seconds.",
                        "2  Glue the reference puck into the pocket with epoxy.",
                        "3  Rotate it so the marker's TOP EDGE faces machine Y+ (away from you\n    at the front of the machine) — vision assumes this orientation.",
                        "4  Let cure per the puck instructions (typically 24 hours).",
                        "5  Resurface the spoilboard so the puck sits flush."
                    };
                    for (int i = 0; i < tips.Length; i++)
                        Lbl(_stage, tips[i], 24, 64 + i*44, 720, 42, 12f, Theme.TextSecondary);
                    Lbl(_stage, "FINISH registers the puck at machine X " + _cutMachX.ToString("0.0", inv) +
                        " · Y " + _cutMachY.ToString("0.0", inv) + " for the VISION screen.",
                        24, 64 + tips.Length*44 + 10, 720, 30, 11f, Theme.Amber, 600, 0.5f);
                    // The coordinates shown here are the ones captured at step 4, not the live
                    // position.
                    break;
                }
            }
            SyncButtons();
            SyncLive();
        }

        void BuildJogPad(Panel host, double x, double y)
        {
            int[][] arrows = new int[][]
            {
                new[]{-1, 1}, new[]{0, 1}, new[]{1, 1},
                new[]{-1, 0}, null,        new[]{1, 0},
                new[]{-1,-1}, new[]{0,-1}, new[]{1,-1},
            };
            string[] glyph = new string[]
            { "◤","▲","◥", "◀","✛","▶", "◣","▼","◢" };
            for (int i = 0; i < 9; i++)
            {
                int col = i % 3, row = i / 3;
                if (arrows[i] == null)
                {
                    Lbl(host, "✛", x + col*76 + 26, y + row*76 + 22, 40, 30, 14f, Theme.Amber, 700, 0.5f);
                    continue;
                }
                var d = arrows[i];
                var b = Btn(host, glyph[i], x + col*76, y + row*76, 70, 70, 16f, "grey");
                b.Click += (s, e) =>
                {
                    // The step size is read when the button is clicked, not when the pad is built,
                    // so it follows the currently selected 1, 10 or 50 mm.
                    double steps = JogSteps[_jogStepIdx];
                    // A diagonal arrow issues two separate single-axis moves, X first and then Y,
                    // each of the full step length.
                    if (d[0] != 0) _stepMove(0, d[0], steps);
                    if (d[1] != 0) _stepMove(1, d[1], steps);
                };
            }
            for (int i = 0; i < 3; i++)
            {
                int idx = i;
                string label = JogSteps[i].ToString("0", CultureInfo.InvariantCulture) + " mm";
                var b = Btn(host, label, x + 250, y + i*52, 90, 44, 11f, "grey");
                // Rebuilding the step is the way the newly selected size button gets its amber
                // highlight.
                b.Click += (s, e) => { _jogStepIdx = idx; SyncStep(); };
                if (i == _jogStepIdx)
                {
                    // Only the selected size is highlighted. The other two keep the grey tone.
                    b.BackN = Theme.Amber; b.TextN = Theme.OnAmber; b.TextH = Theme.OnAmber;
                }
            }
            Lbl(host, "Z stays where you left it — the program plunges from safe height.", x + 250, y + 170, 320, 60, 10f, Theme.TextMutedC);
        }

        // ---------------- per-poll live state ----------------
        void SyncLive()
        {
            if (IsDisposed) return;
            var inv = CultureInfo.InvariantCulture;
            var s = _snap();

            if (_step == 2 && _live1 != null)
            {
                // Manual confirmation only. No scripted position command,
                // no fake idle state, no assumption the spindle is near the target.
                //
                // The operator physically places the spindle over the preferred
                // pocket location, confirms the bit size, then starts the cut.
                // If the tool diameter is confirmed Ø ≈ 4, we enable the next
                // button automatically. If the table lacks a diameter, we use
                // the button below so the machinist can confirm manually.
                if (_toolConfirmed && s.ToolSlot != _toolConfirmedSlot) _toolConfirmed = false;
                double dia = _toolDiaMm(s.ToolSlot);
                string t = _toolConfirmed
                    ? "✓ 4 MM BIT CONFIRMED BY OPERATOR"
                      + (dia > 0 ? " (tool table still lists Ø " + dia.ToString("0.##", inv) + " mm)" : "")
                    : dia <= 0
                        ? "◦ TOOL Ø UNKNOWN — confirm a 4 mm bit is in the collet (tool table has no diameter)"
                        : Math.Abs(dia - BitDia) <= 0.35
                            ? "✓ TOOL Ø " + dia.ToString("0.##", inv) + " MM — good"
                            : "✗ TOOL Ø " + dia.ToString("0.##", inv) + " MM — this routine needs a " + BitDia.ToString("0", inv) + " mm bit";
                if (_live1.Text != t)
                {
                    _live1.Text = t;
                    // The label colour and the error state are keyed on the first character of the
                    // status text (✓, ✗ or ◦). The status strings must keep those leading symbols.
                    _live1.TextN = t[0] == '✓' ? Theme.RunGreenLight
                                 : t[0] == '✗' ? Theme.RedSoft : Theme.Amber;
                    _live1.Invalidate();
                    // The "bit" error is raised and cleared only when the status text changes. Any
                    // other error that is active is left in place. Next follows the tool check.
                    if (t[0] == '✗') _error = "bit";
                    else if (_error == "bit") _error = null;
                    SyncButtons();
                }
                // The manual-confirm button shows for both the unknown and the wrong-diameter
                // cases. It hides once the check passes, either automatically or by confirmation.
                bool needConfirm = !_toolConfirmed && !(t[0] == '✓');
                if (_btnToolConfirm != null && !_btnToolConfirm.IsDisposed && _btnToolConfirm.Visible != needConfirm)
                    _btnToolConfirm.Visible = needConfirm;
                // Z hint.
                bool zs = s.MachPos[2] > -10;
                string z = zs ? "✓ Z CLEAR — machine Z " + s.MachPos[2].ToString("0.0", inv)
                              : "▲ RAISE Z NEAR THE TOP — machine Z " + s.MachPos[2].ToString("0.0", inv)
                                + " (jog up on the Control screen before continuing)";
                // SyncButtons runs only when the Z text changes, which keeps the Next button in
                // step with the Z state without repainting every poll.
                if (_live2.Text != z)
                {
                    _live2.Text = z;
                    _live2.TextN = zs ? Theme.RunGreenLight : Theme.Amber;
                    _live2.Invalidate();
                    SyncButtons();
                }
            }

            if (_step == 3 && _live1 != null)
            {
                string m = "MACHINE   X " + s.MachPos[0].ToString("0.0", inv) +
                           "    Y " + s.MachPos[1].ToString("0.0", inv);
                if (_live1.Text != m) { _live1.Text = m; _live1.Invalidate(); }

                // The same PosSafe check gates the Next button in SyncButtons, and it is checked
                // again in DoStartCut just before cutting.
                bool ok_pos = PosSafe(s, out string why);
                string hint = ok_pos ? "✓ SAFE LOCATION" : "▲ " + why;
                if (_posHint.Text != hint)
                {
                    _posHint.Text = hint;
                    _posHint.TextN = ok_pos ? Theme.RunGreenLight : Theme.Amber;
                    _posHint.Invalidate(); SyncButtons();
                }
            }

            if (_step == 5 && _live1 != null)
            {
                double p = _progress();
                // Progress is truncated, not rounded, so 0.999 shows as 99%. The value reaches
                // 100% only when progress returns exactly 1.
                string pct = ((int)(p * 100)).ToString() + "%";
                if (_live1.Text != pct) { _live1.Text = pct; _live1.Invalidate(); }
                // The phase names are inferred from the progress fraction alone. Below 0.2 is the
                // plunge, below 0.7 the spiral, and the rest the finish. They are not read from
                // the program line that is executing.
                string phase = p < 0.2 ? "PLUNGE · PASS 1/" + Passes
                             : p < 0.7 ? "SPIRAL CLEAR"
                             : "FINISH PASS";
                if (_live2.Text != phase) { _live2.Text = phase; _live2.Invalidate(); }
            }
        }

        // ---------------- safety ----------------
        bool PosSafe(MachineSnapshot s, out string why)
        {
            why = "";
            // The whole pocket circumference plus the edge margin must fit
            // inside the soft limits.
            double m = EdgeMarginMm + PocketDia / 2;
            // An axis whose max is not above its min is treated as having no limits configured,
            // and its edge check is skipped.
            if (_cfg.SoftLimitMaxMm[0] > _cfg.SoftLimitMinMm[0])
                if (s.MachPos[0] < _cfg.SoftLimitMinMm[0] + m || s.MachPos[0] > _cfg.SoftLimitMaxMm[0] - m)
                { why = "TOO CLOSE TO AN X EDGE — keep " + m + " mm clear"; return false; }
            if (_cfg.SoftLimitMaxMm[1] > _cfg.SoftLimitMinMm[1])
                if (s.MachPos[1] < _cfg.SoftLimitMinMm[1] + m || s.MachPos[1] > _cfg.SoftLimitMaxMm[1] - m)
                { why = "TOO CLOSE TO A Y EDGE — keep " + m + " mm clear"; return false; }
            // The connection is checked after the limits, so a position near an edge reports the
            // edge message even while disconnected.
            if (!s.Connected) { why = "NOT CONNECTED"; return false; }
            return true;
        }

        void SyncButtons()
        {
            var s = _snap();
            bool enabled;
            string text;
            switch (_step)
            {
                case 1: enabled = true; text = "NEXT →"; break;
                case 2:
                {
                    // Next requires: tool check passed (manual or auto) AND Z clear.
                    bool zs = s.MachPos[2] > -10;
                    // Only the "bit" error blocks step 2. Other error codes do not block it here.
                    bool bitOk = _error != "bit";
                    double dia = _toolDiaMm(s.ToolSlot);
                    bool toolOk = _toolConfirmed || (dia > 0 && Math.Abs(dia - BitDia) <= 0.35);
                    enabled = zs && bitOk && toolOk;
                    text = !bitOk ? "SWAP TO A 4 MM BIT"
                         : !toolOk ? "CONFIRM THE 4 MM BIT"
                         : zs ? "READY, CONTINUE →"
                         : "RAISE Z FIRST";
                    break;
                }
                case 3:
                    // On step 3, any pending error blocks Next, not just a position problem.
                    enabled = PosSafe(s, out _) && _error == null;
                    text = enabled ? "LOCATION LOOKS GOOD →" : "MOVE TO A SAFE SPOT";
                    break;
                // Steps 4 and 5 are left only through the START CUT flow and the run-ended
                // callbacks, never through Next.
                case 4: enabled = false; text = "USE START CUT ABOVE"; break;
                case 5: enabled = false; text = "CUTTING…"; break;
                default: enabled = true; text = "FINISH · REGISTER PUCK"; break;
            }
            _btnNext.Enabled = enabled;
            if (_btnNext.Text != text) { _btnNext.Text = text; _btnNext.Invalidate(); }
            _btnBack.Enabled = _step > 1 && _step != 5;
            string e = ErrorDef(_error);
            _lblErr.Text = e ?? "";
            _lblErr.Invalidate();
            // The OK button is hidden for the bit error because SyncLive clears that error itself
            // once the tool check passes.
            _btnErrAct.Visible = e != null && _error != "bit";
        }

        static string ErrorDef(string e)
        {
            switch (e)
            {
                case "bit": return "Wrong bit — this routine needs a 4 mm bit. "
                    + "Swap it; if the tool table still lists another size, press "
                    + "\"I'VE SWAPPED IT\" to confirm the physical tool.";
                case "limits": return "Position outside safe zone. Jog at least 30 mm away from the edges.";
                case "servo": return "Cut failed — servo fault mid-cut. Check for a jam, then retry from Confirm.";
                case "aborted": return "Cut aborted. The pocket is incomplete — you can re-run from the same spot.";
                default: return null;
            }
        }

        // ---------------- navigation ----------------
        void DoBack()
        {
            if (_step <= 1 || _step == 5) return;
            // Back from Done skips the Cutting step and lands on Confirm, which re-captures the
            // position.
            _step = _step == 6 ? 4 : _step - 1;   // step 6 → back past the cut
            _error = null; SyncStep();
        }
        void DoNext()
        {
            if (_step == 6) { RegisterPuck(); return; }
            // Steps 4 and 5 ignore Next. Step 6 registers the puck instead of advancing.
            if (_step < 6 && _step != 4 && _step != 5) { _step++; SyncStep(); }
        }

        // ---------------- cut + done ----------------
        void DoStartCut()
        {
            var inv = CultureInfo.InvariantCulture;
            var s = _snap();
            _cutMachX = s.MachPos[0]; _cutMachY = s.MachPos[1];
            // The safety check is repeated at the moment of cutting, because the machine may have
            // moved since the step was shown.
            if (!PosSafe(s, out string why)) { _error = "limits"; SyncButtons(); return; }
            if (!HelmDialog.Confirm(this, "TORVEFEN — SHEPHERD",
                "Cut the puck pocket HERE?",
                "The machine will spin up to " + SpindleRpm.ToString("N0", inv) + " RPM and "
                + "cut a Ø" + PocketDia.ToString("0", inv) + " mm pocket "
                + PocketDepth.ToString("0", inv) + " mm deep at machine X "
                + _cutMachX.ToString("0.0", inv) + " · Y " + _cutMachY.ToString("0.0", inv) + ", "
                + "plunging from " + SafeZ.ToString("0", inv) + " mm above work Z0 (the spoilboard). "
                + "About 2 minutes. STOP and E-STOP stay live.",
                "START CUT", HelmDialog.Tone.Warn)) return;

            // The program is written to a fixed name under DataDir\Shepherd, so each cut
            // overwrites the previous file.
            string file;
            try
            {
                string dir = Path.Combine(_cfg.DataDir, "Shepherd");
                Directory.CreateDirectory(dir);
                file = Path.Combine(dir, "puck_pocket.ngc");
                File.WriteAllText(file, BuildPocketGCode());
            }
            catch (Exception ex)
            {
                HelmDialog.Alert(this, "TORVEFEN — SHEPHERD", "Could not write the program", ex.Message, HelmDialog.Tone.Warn);
                return;
            }
            // A null return means the program was loaded and started. Any string is shown to the
            // operator as the reason, and the wizard stays on Confirm.
            string failure = _loadAndStart(file);
            if (failure != null)
            {
                HelmDialog.Alert(this, "TORVEFEN — SHEPHERD", "Cut did not start", failure, HelmDialog.Tone.Warn);
                return;
            }
            // _cutting is set only after a successful start. OnRunEnded and OnAborted ignore
            // events while it is false.
            _cutting = true;
            _step = 5;
            _log("shepherd: puck pocket cut started at X" + _cutMachX.ToString("0.0", inv) + " Y" + _cutMachY.ToString("0.0", inv));
            SyncStep();
        }

        /// <summary>Called by the controller's per-poll sync while this form is open.</summary>
        public void OnRunEnded(int status, string error)
        {
            // Run-ended notifications that arrive outside a cut started here are ignored. A status
            // of 0 means success and moves to Done. Any other status returns to Confirm with the
            // servo message.
            if (!_cutting) return;
            _cutting = false;
            if (status == 0) { _step = 6; _error = null; }
            else { _step = 4; _error = "servo"; }
            SyncStep();
        }

        void OnAborted()
        {
            // The guard also stops a second handling of the same cut if the run-ended callback
            // arrives after STOP.
            if (!_cutting) return;
            _cutting = false;
            _step = 4; _error = "aborted";
            SyncStep();
        }

        string BuildPocketGCode()
        {
            var s = _snap();
            // The program centre comes from the work position (Pos) read when the file is written,
            // not from the machine coordinates captured at step 4. The surface is work Z0, the
            // spoilboard top that touch-off sets; the spindle itself hangs raised clear of it.
            return BuildPocketGCode(s.Pos[0], s.Pos[1], 0);
        }

        /// <summary>
        /// The pocket program around the given work-space centre and surface height.
        /// METRIC / absolute G-code. Each depth pass spirals out to the bit-compensated
        /// pocket radius, then runs one full circle at the puck footprint.
        /// </summary>
        public static string BuildPocketGCode(double cx, double cy, double zTop)
        {
            double rBit = BitDia / 2.0, rPocket = PocketDia / 2.0;
            // With a 4 mm bit and a 25 mm pocket, the tool-centre radius is 12.5 − 2 = 10.5 mm and
            // the step-over is 1.6 mm.
            double rClear = rPocket - rBit, stepOver = rBit * 0.8;
            var sb = new System.Text.StringBuilder();

            sb.AppendLine("%");
            sb.AppendLine("(TorveFen SHEPHERD - reference puck pocket)");
            sb.AppendLine("(center work X" + F(cx) + " Y" + F(cy) + " · surface at work Z" + F(zTop) + ")");
            sb.AppendLine("G21 G90 G94");
            sb.AppendLine("M3 S" + F(SpindleRpm));
            // Dwell after starting the spindle so it is up to speed before any motion.
            sb.AppendLine("G4 P2");
            // Rapid to 5 mm above the surface before moving in XY, so the traverse happens clear
            // of the work.
            sb.AppendLine("G0 Z" + F(zTop + SafeZ));
            sb.AppendLine("G0 X" + F(cx) + " Y" + F(cy));
            // Plunge per depth pass, then spiral out and circle the pocket wall.
            for (int pass = 1; pass <= Passes; pass++)
            {
                // Each pass goes one third deeper. With zTop = 0 the depths are −1.667, −3.333 and
                // −5.
                double depth = zTop - PocketDepth * pass / Passes;
                sb.AppendLine("G1 Z" + F(depth) + " F" + F(PlungeMmMin));
                sb.AppendLine("F" + F(FeedMmMin));
                // turns = 10.5 / 1.6 = 6.5625, and steps = (int)(6.5625 × 36) + 1 = 237 segments.
                // That is about ten degrees per segment of the Archimedean spiral out to rClear.
                double turns = rClear / stepOver;
                // The +1 guarantees at least one segment even if the turn count rounds down to
                // zero.
                int steps = (int)(turns * 36) + 1;
                for (int i = 1; i <= steps; i++)
                {
                    double frac = (double)i / steps;
                    double rr = rClear * frac;
                    double th = 2.0 * Math.PI * turns * frac;
                    sb.AppendLine("G1 X" + F(cx + rr * Math.Cos(th)) + " Y" + F(cy + rr * Math.Sin(th)));
                }
                // This loop emits 37 points. The first and last are the same point, so the wall
                // circle closes.
                for (int i = 0; i <= 36; i++)
                {
                    double th = 2.0 * Math.PI * i / 36.0;
                    sb.AppendLine("G1 X" + F(cx + rClear * Math.Cos(th)) + " Y" + F(cy + rClear * Math.Sin(th)));
                }
                // The tool returns to the centre so the next pass plunges at the same spot as the
                // first.
                sb.AppendLine("G1 X" + F(cx) + " Y" + F(cy));
            }
            // Retract to safe height before stopping the spindle.
            sb.AppendLine("G0 Z" + F(zTop + SafeZ));
            sb.AppendLine("M5");
            sb.AppendLine("M2");
            sb.AppendLine("%");
            return sb.ToString();
        }

        /// <summary>
        /// Uses invariant culture with up to three decimals and no trailing zeros, so 10.5 becomes
        /// "10.5" and 1.66666 becomes "1.667". This keeps the decimal separator a dot on any system
        /// locale.
        /// </summary>
        static string F(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        void RegisterPuck()
        {
            var inv = CultureInfo.InvariantCulture;
            _cfg.PuckMachineX = _cutMachX;
            _cfg.PuckMachineY = _cutMachY;
            // The angle is always registered as 0. This matches the Done-step instruction to face
            // the marker's top edge toward machine Y+.
            _cfg.PuckAngleDeg = 0;
            try
            {
                // The settings fields are assigned before the save. If SaveOverrides throws, the
                // in-memory values already hold the new position even though the file was not
                // written.
                _cfg.SaveOverrides();
                _log("shepherd: puck registered at machine X" + _cutMachX.ToString("0.0", inv) + " Y" + _cutMachY.ToString("0.0", inv) + " angle 0");
                HelmDialog.Alert(this, "TORVEFEN — SHEPHERD", "Reference puck registered",
                    "Machine X " + _cutMachX.ToString("0.0", inv) + " · Y " + _cutMachY.ToString("0.0", inv) +
                    " is now the vision anchor. After the epoxy cures and the spoilboard is resurfaced, "
                    + "the VISION screen is ready to use.",
                    HelmDialog.Tone.Warn);
                // The form closes only after a successful save. On failure it stays on Done so
                // FINISH can be pressed again.
                Close();
            }
            catch (Exception ex)
            {
                HelmDialog.Alert(this, "TORVEFEN — SHEPHERD", "Could not save the registration",
                    ex.Message + "\nThe ini was not updated — run the flow again or add PuckMachineX/PuckMachineY by hand.",
                    HelmDialog.Tone.Warn);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Draws a one-pixel border inside the client area. The −1 keeps the right and bottom
            // edges visible.
            using (var p = new Pen(Theme.BorderCol))
                e.Graphics.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }
}
