/*
 * Creates and lays out every control of the main window in a single pass: the nav rail, the top
 * status bar, the alarm banner, per-axis position rows, the jog panel, the toolpath viewer, the
 * program editor and MDI line, the override sliders and the run bar. Positions are fixed
 * design-space pixels passed to Place, HB and Lbl, except where the configured axis count, the
 * named run buttons or the light bit change the geometry. Click handlers are lambdas that call the
 * form's Do* methods or the controller _m, copying loop variables first so each button keeps its
 * own axis or action. The z-order fixes and the per-region background pass come last, because they
 * act on controls created earlier.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using TorveFen.Controls;

namespace TorveFen
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds the whole control tree and wires its events. Handlers may refer to fields
        /// assigned later in this method (the bell uses _banner), which works because they only run
        /// after construction has finished.
        /// </summary>
        void BuildControls()
        {
            // --- side nav rail ---
            _rail = new NavRail();
            _rail.Items.Add(new NavItem("HOME", Glyph.Home, true));
            _rail.Items.Add(new NavItem("CONTROL", Glyph.Control, true));
            _rail.Items.Add(new NavItem("FILES", Glyph.Files, true));
            _rail.Items.Add(new NavItem("PARTS", Glyph.Parts, true));
            _rail.Items.Add(new NavItem("STUDIO", Glyph.Studio, true));
            _rail.Items.Add(new NavItem("ENGRAVE", Glyph.Engrave, true));
            // VISION is the only item passed false and is also flagged Soon.
            _rail.Items.Add(new NavItem("VISION", Glyph.Vision, false) { Soon = true });
            _rail.Items.Add(new NavItem("SHEPHERD", Glyph.Shepherd, true));
            _rail.Items.Add(new NavItem("TOOLS", Glyph.Tools, true));
            _rail.Items.Add(new NavItem("MACROS", Glyph.Macros, true));
            // The DIAG item's flag is true only when the active controller is a KflopController.
            _rail.Items.Add(new NavItem("DIAG", Glyph.Diag, _m is KflopController));
            _rail.Items.Add(new NavItem("SETTINGS", Glyph.Settings, true));
            // The rail starts with CONTROL highlighted, and every item click is routed to
            // OnNavItem.
            _rail.ActiveLabel = "CONTROL";
            _rail.ItemClicked += OnNavItem;
            Place(_rail, 0, 0, RailW, DesignH);

            // --- top bar ---
            _wordmark = new WordmarkControl { TextPx = 26 };
            // Top-bar items sit left to right at fixed x offsets after the rail. Most are 44 or 48
            // px tall inside the BarH strip.
            Place(_wordmark, 104, 0, 196, BarH);
            _connChip = new ConnChip();
            Place(_connChip, 314, 10, 168, 44);
            _statePill = new StatePill();
            Place(_statePill, 492, 10, 152, 44);
            _wcsChip = new WcsChip();
            _wcsChip.Cursor = Cursors.Hand;
            // Clicking the WCS chip opens the same fixture picker as the program header's fixture
            // chip.
            _wcsChip.Click += (a, e) => DoPickFixture();
            Place(_wcsChip, 654, 10, 104, 44);
            // The units indicator is built from UnitIndText() and refreshed through Units.Changed.
            _unitsInd = Lbl(768, 13, 112, 38, 12, UnitIndText(), Theme.Amber, 600, 1, HAlign.Center, false);
            Units.Changed += OnUnitsChanged;
            // The handler is removed when the form closes, so later unit changes no longer call
            // OnUnitsChanged on a closed form.
            FormClosed += (a, e) => Units.Changed -= OnUnitsChanged;
            _modalStrip = new ModalStrip();
            Place(_modalStrip, 952, 8, 448, 48);
            _liveCluster = new LiveCluster();
            Place(_liveCluster, 1514, 8, 250, 48);
            _lblClock = Lbl(1772, 0, 66, BarH, 16, "00:00", Theme.TextSecondary, 400, 0, HAlign.Center, true);
            _bell = new BellButton();
            _bell.Click += (a, e) =>   // re-show the latest alert
            {
                // If an alarm is stored and the banner is hidden, the bell re-shows it. If the
                // banner is showing, the bell hides it. With no stored alarm and no banner, a
                // click does nothing.
                if (_alarmTitle != null && !_banner.Visible) _banner.ShowAlarm(_alarmTitle, _alarmHint);
                else if (_banner.Visible) _banner.Visible = false;
            };
            Place(_bell, 1856, 8, 48, 48);

            // --- banner ---
            _banner = new AlarmBanner();
            // Acknowledging clears the stored title and hint, so the bell has nothing left to
            // re-show.
            _banner.Acknowledged += () => { _alarmTitle = null; _alarmHint = null; };
            // The banner spans the full content width, from ContentX to the design's right edge,
            // and is 68 px tall.
            Place(_banner, ContentX, ContentY, DesignW - ContentX, 68);

            // --- position panel ---
            SectionHeader(112, 81, "POSITION", 200);
            _coordsToggle = new HelmButton
            {
                Text = "WORK · G54", UseOswald = true, Weight = 600, SpacingEm = 1.0f,
                BackN = Theme.BgControl, BackH = Theme.BgControlHover, TextN = Theme.Amber, TextH = Theme.Amber
            };
            // The toggle only flips _showMach. Its caption is not changed here.
            _coordsToggle.Click += (a, e) => _showMach = !_showMach;
            HB(_coordsToggle, 482, 77, 150, 36, 12);

            // Clamps the configured axis count to between 3 and HelmSettings.MaxAxes. For example,
            // ActiveAxes = 2 gives 3, and ActiveAxes = 9 gives MaxAxes. All four per-axis arrays
            // below are sized from this count.
            _axes = Math.Max(3, Math.Min(HelmSettings.MaxAxes, _cfg.ActiveAxes));    // 3 / 4 / 5 / 6 axes
            _dro = new HelmButton[_axes];
            _droSub = new HelmButton[_axes];
            _axisChip = new HelmButton[_axes];
            _target = new DarkTextBox[_axes];
            // Builds a bit mask with one bit per axis. For 4 axes, (1 << 4) - 1 = 15 = 0b1111,
            // which the ALL row's buttons pass on.
            int allMask = (1 << _axes) - 1;

            int rowsY = 121;
            // Divides the panel height left below the first row by the axis count, after reserving
            // the two combined rows (2 × 44) and a 14 px margin. Integer division drops any
            // remainder.
            int comboRowH = 44, axisRowH = (PosH - (rowsY - ContentY) - 2 * comboRowH - 14) / _axes;    // shared row height (capped at 58)
            axisRowH = Math.Min(58, axisRowH);
            // Fonts scale linearly from the 58 px reference row. A 58 px row gives a 36 px DRO and
            // an 18 px chip, while a 45 px row gives about 27.9 px and 14 px.
            float droPx = 36f * axisRowH / 58f, chipPx = 18f * axisRowH / 58f;     // DRO + axis chip scale with the rows, so 6 axes fit the panel
            for (int i = 0; i < _axes; i++)
            {
                int zy = rowsY + i * axisRowH;
                int axis = i;     // capture for lambdas
                _axisChip[i] = new HelmButton
                {
                    Text = HelmSettings.AxisNames[i], Weight = 700, SpacingEm = 0, IsLabel = !_m.AxisHomeSupported(i),
                    BackN = Theme.Over(Theme.BgPanel, Theme.Amber, 0.10), BackH = Theme.Over(Theme.BgPanel, Theme.Amber, _m.AxisHomeSupported(i) ? 0.20 : 0.10),
                    TextN = Theme.Amber, TextH = Theme.Amber
                };
                _axisChip[i].Click += (a, e) =>
                {
                    // Clicking a chip on an axis that cannot home only beeps and never reaches
                    // DoHomeAxis.
                    if (!_m.AxisHomeSupported(axis)) { Beep(); return; }
                    DoHomeAxis(axis);
                };
                // The chip is a square of side min(44, rowH − 12), centred in the row. For a 58 px
                // row the side is 44 and the top offset is (46 − 44) / 2 + 2 = 3.
                HB(_axisChip[i], 112, zy + (axisRowH - 12 - Math.Min(44, axisRowH - 12)) / 2 + 2, Math.Min(44, axisRowH - 12), Math.Min(44, axisRowH - 12), chipPx);
                // The DRO value fills the row except for the bottom 22 px. The secondary readout
                // below sits in a 16 px strip at rowH − 22.
                _dro[i] = Lbl(170, zy + 2, 142, axisRowH - 22, droPx, "0.000", Theme.TextDro, 600, 0, HAlign.Left, true);
                _droSub[i] = Lbl(170, zy + axisRowH - 22, 142, 16, 11, "", Theme.TextMutedC, 500, 0, HAlign.Left, true);
                // The Z row (index 2) starts with a target of 10.000 and every other axis starts
                // at 0.000.
                _target[i] = new DarkTextBox { Text = (i == 2) ? "10.000" : "0.000" };
                Place(_target[i], 318, zy + (axisRowH - 12 - 34) / 2 + 2, 86, 34, 15);
                // Each row's buttons act on a single-bit mask for that axis (Z → 1 << 2 = 4). ZERO
                // runs without a prompt and SET passes false.
                var z = HelmButton.AmberTint("ZERO"); z.Click += (a, e) => DoZeroConfirmless(1 << axis); HB(z, 410, zy + 4, 70, axisRowH - 14, 11);
                var s = HelmButton.Grey("SET"); s.Click += (a, e) => DoSetZero(1 << axis, false); HB(s, 486, zy + 4, 70, axisRowH - 14, 11);
                var g = HelmButton.Grey("GO"); g.Click += (a, e) => DoGoAxes(1 << axis); HB(g, 562, zy + 4, 70, axisRowH - 14, 11);
            }

            // The two combined rows start directly below the last axis row.
            int xyTop = rowsY + _axes * axisRowH;
            int allTop = xyTop + comboRowH;
            Lbl(150, xyTop, 240, comboRowH, 10, "XY   ·   COMBINED", Theme.TextFaint, 700, 2, HAlign.Right, false);
            // Mask 3 is bits 0 and 1, so these buttons act on X and Y together.
            var zXY = HelmButton.AmberTint("ZERO XY"); zXY.TextPx = 10; zXY.Click += (a, e) => DoZeroConfirmless(3); HB(zXY, 410, xyTop + 4, 70, comboRowH - 10, 10);
            var sXY = HelmButton.Grey("SET XY"); sXY.Click += (a, e) => DoSetZero(3, false); HB(sXY, 486, xyTop + 4, 70, comboRowH - 10, 10);
            var gXY = HelmButton.Grey("GO XY"); gXY.Click += (a, e) => DoGoAxes(3); HB(gXY, 562, xyTop + 4, 70, comboRowH - 10, 10);
            // With exactly three axes the last row is named XYZ. With more axes it reads ALL.
            var allName = _axes <= 3 ? "XYZ" : "ALL";
            Lbl(150, allTop, 240, comboRowH, 10, allName + "   ·   ALL AXES", Theme.TextFaint, 700, 2, HAlign.Right, false);
            var zAll = HelmButton.AmberOutline("ZERO " + allName);
            zAll.Click += (a, e) =>
            {
                // Unlike the per-axis ZERO, zeroing every axis asks first. Only on OK does it call
                // DoSetZero with the full mask and true.
                if (HelmDialog.Confirm(this, "TORVEFEN — ZERO", "Zero all axes?",
                    "The work offsets on every axis will be set so the current position reads 0.000. No axis moves.", "OK", HelmDialog.Tone.Warn))
                    DoSetZero(allMask, true);
            };
            HB(zAll, 410, allTop + 4, 70, comboRowH - 10, 10);
            var sAll = HelmButton.Grey("SET " + allName); sAll.Click += (a, e) => DoSetZero(allMask, false); HB(sAll, 486, allTop + 4, 70, comboRowH - 10, 10);
            var gAll = HelmButton.Grey("GO " + allName); gAll.Click += (a, e) => DoGoAxes(allMask); HB(gAll, 562, allTop + 4, 70, comboRowH - 10, 10);

            // --- workarea strip ---
            int workY = PosB + 1;

            // --- jog panel ---
            SectionHeader(112, workY + 14, "JOG", 120);
            Lbl(400, workY + 10, 120, 30, 11, "SPEED", Theme.TextMutedC, 500, 2, HAlign.Right, false);
            // The speed percentage and cap labels start empty. RecomputeJog fills them in.
            _lblJogPct = Lbl(526, workY + 4, 106, 40, 22, "", Theme.Amber, 600, 0, HAlign.Right, true);
            _lblJogCap = Lbl(246, workY + 12, 146, 26, 12, "", Theme.Amber, 600, 0.5f, HAlign.Right, true);

            _jogSlider = new FlatSlider { Accent = Theme.Amber };
            // The slider is configured before ValueChanged is subscribed, so any value set during
            // configuration does not trigger RecomputeJog.
            ConfigureJogSlider();
            _jogSlider.ValueChanged += (a, e) => RecomputeJog();
            Place(_jogSlider, 112, workY + 52, 520, 32);

            // step mode toggle + segmented step size
            _btnStepMode = new HelmButton
            {
                Text = "STEP · OFF", Weight = 700, SpacingEm = 1.0f,
                BackN = Theme.BgControl, BackH = Theme.BgControlHover,
                TextN = Theme.TextMutedC, TextH = Theme.TextSecondary,
                BorderN = Theme.BorderCol2, BorderH = Theme.BorderCol2,
                LatchBack = Theme.Over(Theme.BgPanel, Theme.Amber, 0.12), LatchText = Theme.Amber, LatchBorder = Theme.Over(Theme.BgPanel, Theme.Amber, 0.5)
            };
            // Switching between step and continuous mode releases every held jog before the
            // buttons are re-synced.
            _btnStepMode.Click += (a, e) => { _stepJogMode = !_stepJogMode; ReleaseAllJogs(); SyncStepButtons(); };
            HB(_btnStepMode, 112, workY + RunH, 120, 44, 11);
            _stepSeg = new SegmentedToggle
            {
                Items = StepLabels(), SelectedIndex = _stepIndex,
                UseOswald = true, TextPx = 12, Weight = 600, TrackColor = Theme.BgControl
            };
            // A segment click stores the chosen step index, then re-syncs the step buttons.
            _stepSeg.ItemClicked += i => { _stepIndex = i; SyncStepButtons(); };
            Place(_stepSeg, 240, workY + RunH, 392, 44);

            // jog pad (left) + Z stick stack (right of it)
            int padY = workY + 154;
            int noteY = 952;
            // The 198 px jog block (three 62 px rows at 68 px pitch: 2 × 68 + 62) is centred
            // between padY and 14 px above the note. For example, padY = 700 gives (952 − 14 − 700
            // − 198) / 2 = 20, so padTop = 720. When space is short, Max(0, …) pins the block to
            // padY.
            int padTop = padY + Math.Max(0, (noteY - 14 - padY - 198) / 2);
            // Eight pads form a 3 × 3 grid at 68 px pitch with the centre cell left open. The XY
            // stick is placed over that centre further down. The two trailing numbers are the X
            // and Y jog directions, and corner pads carry no caption.
            AddPad(112, padTop + 0 * 68, 62, 62, -1, +1, "");
            AddPad(180, padTop + 0 * 68, 62, 62, 0, +1, "Y+");
            AddPad(248, padTop + 0 * 68, 62, 62, +1, +1, "");
            AddPad(112, padTop + 1 * 68, 62, 62, -1, 0, "X-");
            AddPad(248, padTop + 1 * 68, 62, 62, +1, 0, "X+");
            AddPad(112, padTop + 2 * 68, 62, 62, -1, -1, "");
            AddPad(180, padTop + 2 * 68, 62, 62, 0, -1, "Y-");
            AddPad(248, padTop + 2 * 68, 62, 62, +1, -1, "");

            // axis sticks — the one Z column, or up to three Z/A/B columns
            int axisCols = Math.Min(3, 1 + Math.Max(0, _axes - 3));
            int stickX = 324;
            int stickSlot = axisCols == 1 ? 72 : 58;    // narrower when there are extra columns
            for (int k = 0; k < axisCols; k++)
            {
                // Columns are spaced one slot plus a 6 px gap apart.
                int sx = stickX + k * (stickSlot + 6);
                // The first column is Z (index 2); column k then drives axis 2 + k, so at most
                // Z, A and B get a column.
                int stickAxis = k == 0 ? 2 : 2 + k;   // the Z, else Z/A/B
                string stickName = HelmSettings.AxisNames[stickAxis];
                // Each column has a + pad at padTop and a − pad 102 px lower, both RunH tall.
                AddPadZ(sx, padTop, stickSlot, RunH, stickAxis, +1, stickName + "+");
                AddPadZ(sx, padTop + 102, stickSlot, RunH, stickAxis, -1, stickName + "-");
            }
            // The vertical stick sits 8 px past the last column. One 72 px column gives 324 + 78 +
            // 8 = 410, and three 58 px columns give 324 + 192 + 8 = 524.
            int stickZX = stickX + axisCols * (stickSlot + 6) + 8;
            _stickXY = new TorveFen.Controls.JogStickControl();
            _stickXY.DeflectionChanged += OnStickXY;
            Place(_stickXY, 147, padTop + 35, 128, 128);
            _stickZ = new TorveFen.Controls.JogStickControl { Vertical = true };
            _stickZ.DeflectionChanged += OnStickZ;
            Place(_stickZ, stickZX, padTop, 60, 198);
            // The touch-off and probe buttons start 14 px past the 60 px vertical stick. Their
            // width runs to x = 632, the left column's right edge, which matches the GO buttons
            // (562 + 70) and the jog slider (112 + 520).
            int controlX = stickZX + 74;
            _btnTouchOff = HelmButton.GreyOutline("Z TOUCH OFF");
            _btnTouchOff.SpacingEm = 1f;
            _btnTouchOff.LatchBack = Theme.Over(Theme.BgPanel, Theme.Amber, 0.16); _btnTouchOff.LatchText = Theme.Amber; _btnTouchOff.LatchBorder = Theme.Over(Theme.BgPanel, Theme.Amber, 0.55);
            _btnTouchOff.Click += (a, e) => DoZTouchOff();
            HB(_btnTouchOff, controlX, padTop, 632 - controlX, RunH, 11);
            var tp = HelmButton.GreyOutline("TOOL PROBE");
            tp.SpacingEm = 1f;
            // Probing needs an active tool slot above zero. Otherwise an alert is shown and
            // RunToolProbe is not called.
            tp.Click += (a, e) => { int slot = _snap.ToolSlot; if (slot <= 0) { AlertRun("Tool probe", "No tool slot is active — load/select the tool first (TOOLS screen)."); return; } RunToolProbe(slot); };
            HB(tp, controlX, padTop + 102, 632 - controlX, RunH, 11);

            // touch-safety note under the jog controls
            Lbl(112, noteY, 520, 18, 11,
                "Hold to jog — release stops motion. Continuous mode obeys the dead-man rule.",
                Theme.TextMutedC, 400, 0.5f, HAlign.Left, false);

            // --- toolpath viewer + view cube ---
            _viewer = new ToolpathControl();
            // The viewer fills the right column from ContentY down 513 px. Its header and view
            // buttons are drawn over its top edge.
            _viewer.ShowMoveArrows = false;
            Place(_viewer, ColRX, ContentY, ColRW, 513);
            var tpHead = SectionHeader(669, 79, "TOOLPATH", 140);
            // An empty back colour on the header lets the viewer show behind it.
            tpHead.BackN = Color.Empty;
            _viewSeg = new SegmentedToggle
            {
                Items = new[] { "ISO", "TOP", "FRONT", "SIDE", "FIT", "PERSP" }, SelectedIndex = 0,
                TextPx = 12, Weight = 600, TrackColor = Theme.Over(Theme.BgPanelDeep, Theme.BgElement, 0.9)
            };
            _viewSeg.ItemClicked += OnViewButton;
            Place(_viewSeg, 1384, 77, 362, 34);
            _btnViewOpts = HelmButton.Grey("VIEW");
            _btnViewOpts.Icon = Glyph.CaretDown; _btnViewOpts.IconSize = 10;
            _btnViewOpts.BackN = Theme.Over(Theme.BgPanelDeep, Theme.BgElement, 0.9);
            _btnViewOpts.BorderN = Theme.BorderCol2; _btnViewOpts.BorderH = Theme.BorderCol2;
            _btnViewOpts.Click += (a, e) => OpenViewOptions();
            HB(_btnViewOpts, 1752, 77, 66, 34, 11);
            _btnClearPath = HelmButton.Grey("CLEAR");
            _btnClearPath.BackN = Theme.Over(Theme.BgPanelDeep, Theme.BgElement, 0.9);
            _btnClearPath.BorderN = Theme.BorderCol2; _btnClearPath.BorderH = Theme.BorderCol2;
            // CLEAR only clears the path drawn in the viewer.
            _btnClearPath.Click += (a, e) => _viewer.ClearPath();
            HB(_btnClearPath, 1824, 77, 80, 34, 11);

            // run-state chip
            _runChip = new HelmButton
            {
                Text = "", IsLabel = true, UseOswald = true, Weight = 400, SpacingEm = 0, BackN = Theme.Over(Theme.BgPanelDeep, Theme.RunGreen, 0.12), TextN = Theme.RunGreenLight,
                Icon = Glyph.StopSquare, IconSize = 7, IconColor = Theme.RunGreen, IconPulse = true,
                Visible = false
            };
            // The run-state chip starts hidden and only displays content, since it is a label.
            HB(_runChip, 1560, 534, 344, 30, 12);

            // --- program area ---
            int prgY = 579;
            int prgHeadY = prgY + 12;
            SectionHeader(669, prgHeadY, "PROGRAM", 108);
            _lblFileInfo = Lbl(789, prgHeadY, 420, 22, 12, "no program loaded", Theme.TextMutedC, 400, 0, HAlign.Left, true);
            _fileFixChip = new HelmButton
            {
                UseOswald = true, Weight = 600, SpacingEm = 0.5f, BackN = Theme.BgElement, BackH = Theme.BgControlHover,
                TextN = Theme.TextSecondary, TextH = Theme.TextPrimary, Align = HAlign.Left, Visible = false
            };
            // The fixture chip starts hidden and, when clicked, opens the same picker as the WCS
            // chip.
            _fileFixChip.Click += (a, e) => DoPickFixture();
            HB(_fileFixChip, 1215, prgHeadY - 4, 150, 30, 11);
            var bNew = HelmButton.Grey("NEW"); bNew.Click += (a, e) => DoNew(); HB(bNew, 1372, prgHeadY - 6, 56, 34, 10);
            var bOpen = HelmButton.Grey("OPEN"); bOpen.Click += (a, e) => DoOpen(); HB(bOpen, 1434, prgHeadY - 6, 62, 34, 10);
            var bSave = HelmButton.Grey("SAVE"); bSave.Click += (a, e) => DoSave(false); HB(bSave, 1502, prgHeadY - 6, 62, 34, 10);
            var bReset = HelmButton.Grey("REWIND"); bReset.Click += (a, e) => DoRewind(); HB(bReset, 1570, prgHeadY - 6, 74, 34, 10);
            var bStep = HelmButton.Grey("STEP"); bStep.Click += (a, e) => DoSingleStep(); HB(bStep, 1650, prgHeadY - 6, 58, 34, 10);
            _btnRunFrom = new HelmButton
            {
                Text = "FROM LINE", Weight = 700, SpacingEm = 1.0f,
                BackN = Theme.Over(Theme.BgPanel, Theme.Amber, 0.10), BackH = Theme.Over(Theme.BgPanel, Theme.Amber, 0.18),
                TextN = Theme.Amber, TextH = Theme.Amber, BorderN = Theme.Over(Theme.BgPanel, Theme.Amber, 0.35), BorderH = Theme.Over(Theme.BgPanel, Theme.Amber, 0.50)
            };
            _btnRunFrom.Click += (a, e) => DoRunFromLine();
            HB(_btnRunFrom, 1812, prgHeadY - 6, 92, 34, 10);    // run-from-line at the right edge

            _editor = new GCodeEditor();
            // The editor fills from 46 px below the program header down to PrgB, minus 34 + 42 px
            // kept for the MDI row and the progress strip.
            Place(_editor, 659, prgY + 46, 1261, PrgB - (prgY + 46) - 34 - 42);

            // ============= MDI one-line box =============
            int mdiY = 847;
            Lbl(669, mdiY + 2, 44, 34, 12, "MDI", Theme.TextLabel, 700, 2, HAlign.Left, false);
            _mdiBox = new DarkTextBox { TextAlign = HorizontalAlignment.Left };
            _mdiBox.KeyDown += OnMdiKey;
            // Keys typed in the MDI box go to OnMdiKey.
            Place(_mdiBox, 717, mdiY, 632, 38, 15);
            _mdiSend = new HelmButton
            {
                Text = "SEND", Weight = 700, SpacingEm = 2.0f,
                BackN = Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.12), BackH = Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.20),
                TextN = Theme.RunGreenLight, TextH = Theme.RunGreenLight,
                BorderN = Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.35), BorderH = Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.50)
            };
            _mdiSend.Click += (a, e) => DoMdiSendFromBox();
            HB(_mdiSend, 1355, mdiY, 90, 38, 11);
            _mdiPad = HelmButton.Grey("KEYPAD");
            _mdiPad.Click += (a, e) => DoOpenMdiPad();
            HB(_mdiPad, 1451, mdiY, 90, 38, 11);
            Lbl(1555, mdiY + 2, 349, 34, 11, "MDI = one G-code line, runs now · ↑↓ history", Theme.TextMutedC, 400, 0.5f, HAlign.Left, false);

            // --- progress strip ---
            _progress = new ProgressStrip();
            Place(_progress, 669, 889, 1235, 30);

            // --- override cells — 421 px cells with 1px dividers ---
            int cellW = 421;
            // The three override cells are 421 px wide with 1 px gaps. The feed cell's reset
            // action is ResetFeed.
            BuildOverrideCell(ColRX, OvY, cellW, "FEED", "0 mm/min", Theme.FeedCyan,
                out _feedSlider, out _lblFeedVal, out _lblFeedActual, ResetFeed);
            _feedSlider.SetFlatLinear(0.1, 3.0, 0);
            // The feed override runs from 10 % to 300 % and starts at 100 %. Every value change is
            // applied at once through ApplyFeedPercent.
            _feedSlider.Value = 1.0;
            _feedSlider.TickValue = 1.0;    // 100% centre tick
            _feedSlider.ValueChanged += (a, e) => ApplyFeedPercent(_feedSlider.Value);

            BuildOverrideCell(ColRX + cellW + 1, OvY, cellW, "RAPID", "MAX 100%", Theme.RapidViolet,
                out _rapidSlider, out _lblRapidVal, () => { _rapidSlider.Value = 1.0; _m.SetRapidOverride(1.0); });
            _rapidSlider.SetFlatLinear(0.1, 1.0, 0);
            _rapidSlider.Value = 1.0;
            _rapidSlider.ValueChanged += (a, e) =>
            {
                // Each change is capped at the configured MaxRapidFRO and rounded to two decimals
                // before being sent. For example, 0.876 becomes 0.88, or 0.5 if MaxRapidFRO is
                // 0.5.
                _rapidSlider.Value = Math.Round(Math.Min(_rapidSlider.Value, _cfg.MaxRapidFRO) * 100) / 100.0;
                _m.SetRapidOverride(_rapidSlider.Value);
            };

            // The spindle cell takes whatever width remains up to the design's right edge.
            BuildOverrideCell(ColRX + 2 * (cellW + 1), OvY, DesignW - (ColRX + 2 * (cellW + 1)), "SPINDLE",
                "MAX " + _cfg.SpindleMaxRpm.ToString("N0", System.Globalization.CultureInfo.InvariantCulture), Theme.Amber,
                out _spindleSlider, out _lblSpindleVal, ResetSpindle);
            _spindleSlider.SetFlatLinear(0, _cfg.SpindleMaxRpm, 100);
            // The spindle slider starts at 12,000 rpm, or at the configured maximum if that is
            // lower.
            _spindleSlider.Value = Math.Min(12000, _cfg.SpindleMaxRpm);
            // Spindle rpm is applied on ValueCommitted, while feed and rapid are applied on every
            // ValueChanged.
            _spindleSlider.ValueCommitted += (a, e) => ApplySpindleRpm(_spindleSlider.Value);

            // --- run bar ---
            int runH = RunH;
            int runY = RunY;

            var userButtons = new List<KeyValuePair<string, Action>>();
            // HOME is always the first preset. If the controller reports no homing support, it
            // calls DoHomeUnconfigured instead of DoHomeAll.
            userButtons.Add(new KeyValuePair<string, Action>("HOME", _m.HomingSupported ? (Action)DoHomeAll : DoHomeUnconfigured));   // HOME = the homing cycle
            foreach (var mc in _cfg.NamedButtons())
            {
                // The button index is copied per iteration, so each lambda invokes its own
                // controller action.
                int idx = mc.Index;
                userButtons.Add(new KeyValuePair<string, Action>(mc.Name.ToUpperInvariant(),
                    () => _m.InvokeAction(idx)));
            }
            // Only the first seven presets are kept, HOME included, so at most six named buttons
            // appear.
            if (userButtons.Count > 7) userButtons.RemoveRange(7, userButtons.Count - 7);

            int runRight = 1662;      // the bar's right edge
            bool withLight = _cfg.BitLight >= 0;
            // With a light bit configured, each aux button is 88 px wide with 6 px gaps. Without
            // one, each is RunH square with 10 px gaps.
            int auxTogW = withLight ? 88 : runH, dirW = withLight ? 88 : runH, auxGap = withLight ? 6 : 10;
            // The group totals four buttons plus a fifth for the light. With the light that is 5 ×
            // 88 + 4 × 6 = 464 px, and without it 4 × RunH + 3 × 10.
            int sideTotal = auxTogW + auxGap + dirW + auxGap + auxTogW + auxGap + auxTogW + (withLight ? auxGap + auxTogW : 0);
            int strX = runRight - 10 - sideTotal;     // aux group anchors to the right edge
            _runSeamX = strX - 14;                  // the seam between the action row and the aux group
            int doneW = 224;                         // TOOL CHANGE — 14 to the seam's left
            // TOOL CHANGE ends 14 px left of the seam, and STOP ends 12 px left of TOOL CHANGE.
            int doneX = _runSeamX - 14 - doneW;
            int eW = 146, eX = doneX - 12 - eW;
            // The presets, the wind buttons and CYCLE START must fit between x = 110 and 12 px
            // left of STOP.
            int presetX = 110, presetAvail = eX - 12 - presetX;
            int n = userButtons.Count;
            int goW; int presetW; bool stackedPresets; int presetsPerRow;
            // PackRunBar picks the CYCLE START width, the preset width, and whether presets stack
            // in short rows (and how many per row).
            PackRunBar(n, presetAvail, out goW, out presetW, out stackedPresets, out presetsPerRow);
            for (int i = 0; i < n; i++)
            {
                var act = userButtons[i].Value;     // capture per iteration
                var b = HelmButton.GreyOutline(userButtons[i].Key);
                // Letter spacing tightens to 1 em when presets are stacked or narrower than RunH.
                b.SpacingEm = stackedPresets || presetW < runH ? 1 : 2;
                b.Click += (a, e) => act();
                if (stackedPresets)
                {
                    // Stacked presets fill a grid 28 px tall at 32 px row pitch, with
                    // presetsPerRow per row.
                    int col = i % presetsPerRow, row = i / presetsPerRow;
                    HB(b, presetX + col * (presetW + 10), runY + 18 + row * 32, presetW, 28, 10);
                }
                else
                {
                    // Unstacked presets sit in one 60 px row, using a smaller font when narrower
                    // than RunH.
                    HB(b, presetX + i * (presetW + 10), runY + 18, presetW, 60, presetW < runH ? 11 : 13);
                }
                _userRunButtons.Add(b);
            }
            // CYCLE START begins right after the last preset column. This is also the reference
            // for placing the wind pair.
            int wind0X = presetX + (stackedPresets ? presetsPerRow : n) * (presetW + 10);
            if (_m.WindSupported)
            {
                // rewind/ffwd: park against the STOP block when the row has room
                int windX;
                // The wind pair is 182 px wide (86 + 10 + 86). It goes just left of STOP if it
                // clears CYCLE START, otherwise just left of the presets if that stays right of x
                // = 110, and otherwise directly after CYCLE START.
                if (eX - 12 - 182 >= wind0X + goW + 12)
                    windX = eX - 12 - 182;           // right before the STOP block
                else if (wind0X - 12 - 182 >= presetX)
                    windX = wind0X - 12 - 182;       // shift left of the action row
                else
                    windX = wind0X + goW + 12;       // row truly full — right after the action button
                _btnWindBack = MakeWindButton("‹ WIND", -1);
                HB(_btnWindBack, windX, runY + 18, 86, 60, 12);
                _btnWindFwd = MakeWindButton("WIND ›", +1);
                HB(_btnWindFwd, windX + 86 + 10, runY + 18, 86, 60, 12);
            }

            _btnGo = new HelmButton
            {
                Text = "CYCLE START", Weight = 700, SpacingEm = 2.0f,
                BackN = Theme.RunGreen, BackH = Theme.RunGreen, TextN = Theme.OnGreen, TextH = Theme.OnGreen,
                BorderN = Theme.RunGreenLight, BorderH = Theme.RunGreenLight,
                Icon = TorveFen.Controls.Glyph.Play, IconSize = 15, IconColor = Theme.OnGreen,
                GlowColor = Theme.RunGreen, GlowStrength = 0.75f, GlowRadius = 26
            };
            _btnGo.Click += (a, e) => DoCycleStart();
            // CYCLE START is BarH tall at runY + 16, 2 px above its neighbours, and its font drops
            // to 14 px below 240 px width.
            HB(_btnGo, wind0X, runY + 16, goW, BarH, goW < 240 ? 14 : 16);    // CYCLE START — the one dominant action, shrinks in a packed bar
            // Both CYCLE START and TOOL CHANGE are kept in _glowButtons along with their glow
            // settings.
            _glowButtons.Add(_btnGo);
            _btnStop = new HelmButton
            {
                Text = "STOP", Weight = 700, SpacingEm = 2.0f,
                BackN = Theme.Over(Theme.BgPanelDeep, Theme.Red, 0.10),
                BackH = Theme.Over(Theme.BgPanelDeep, Theme.Red, 0.20),
                BorderN = Theme.Over(Theme.BgPanelDeep, Theme.Red, 0.40),
                BorderH = Theme.Over(Theme.BgPanelDeep, Theme.Red, 0.40),
                TextN = Theme.RedSoft, TextH = Theme.RedSoft,
                Icon = Glyph.StopSquare, IconSize = 12, IconColor = Theme.RedSoft,
            };
            _btnStop.Click += (a, e) => DoStop();
            HB(_btnStop, eX, runY + 18, eW, 60, 13);
            _btnToolChange = new HelmButton
            {
                Text = "TOOL CHANGE", Weight = 700, SpacingEm = 2.0f,
                // idle = plain pane, latched = amber wash
                BackN = Theme.BgElement, BackH = Theme.BgElement,
                TextN = Theme.FromHex("4A4F57"), TextH = Theme.FromHex("4A4F57"), BorderN = Theme.BorderCol2, BorderH = Theme.BorderCol2,
                LatchBack = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.14), LatchText = Theme.Amber, LatchBorder = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.55),
                GlowColor = Theme.Amber, GlowRadius = 18
            };
            _btnToolChange.Click += (a, e) => DoToolChangeAck();
            HB(_btnToolChange, doneX, runY + 18, doneW, 60, 13);
            _glowButtons.Add(_btnToolChange);

            // This x equals strX, so the aux group starts at the same anchor used to compute the
            // seam.
            int gx = runRight - 10 - sideTotal;    // aux group anchors to the right edge (level with the action row)
            _togSpindle = new AuxToggle { Label = "SPINDLE" };
            _togSpindle.Click += (a, e) => DoSpindleToggle();
            Place(_togSpindle, gx, runY + 18, auxTogW, 60);
            gx += auxTogW + auxGap;
            _dirChip = new HelmButton
            {
                Text = "CW", Weight = 700, SpacingEm = 0.5f, UseOswald = true,
                BackN = Theme.BgElement, BackH = Theme.BgControlHover, TextN = Theme.TextMutedC, TextH = Theme.TextSecondary,
                BorderN = Theme.BorderCol2, BorderH = Theme.BorderCol, LatchBack = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.16), LatchText = Theme.Amber, LatchBorder = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.55),
                SubText = "DIR", SubPx = 10
            };
            _dirChip.Click += (a, e) => DoSpindleDirToggle();
            HB(_dirChip, gx, runY + 18, dirW, 60, 13);    // spindle direction — CW / CCW
            gx += dirW + auxGap;
            _togVacuum = new AuxToggle { Label = "VACUUM" };
            // The vacuum and dust toggles write the inverse of the last known bit state, so each
            // click flips the output based on the most recent reading.
            _togVacuum.Click += (a, e) => _m.SetIoBit(_cfg.BitVacuum, !_lastVacuum);
            Place(_togVacuum, gx, runY + 18, auxTogW, 60);
            gx += auxTogW + auxGap;
            _togDust = new AuxToggle { Label = "DUST" };
            _togDust.Click += (a, e) => _m.SetIoBit(_cfg.BitDust, !_lastDust);
            Place(_togDust, gx, runY + 18, auxTogW, 60);
            gx += auxTogW + auxGap;
            // The LIGHT toggle only exists when BitLight is zero or higher. That same condition
            // sized the group above.
            if (withLight)
            {
                _togLight = new AuxToggle { Label = "LIGHT" };
                _togLight.Click += (a, e) => _m.SetIoBit(_cfg.BitLight, !_lastLight);
                Place(_togLight, gx, runY + 18, auxTogW, 60);
            }

            _btnEStop = new EStopControl();
            _btnEStop.Click += (a, e) => DoEStop();
            // The e-stop sits right of runRight, outside the aux group, at 250 × 92.
            Place(_btnEStop, runRight, runY + 2, 250, 92);

            // transient overlays stack above the grid
            tpHead.BringToFront();
            // These controls overlap the viewer or the grid, so they are raised after everything
            // is placed. The banner is raised last and ends up topmost.
            _viewSeg.BringToFront();
            _btnViewOpts.BringToFront();
            _btnClearPath.BringToFront();
            _runChip.BringToFront();
            _banner.BringToFront();

            // backdrop colour per region
            foreach (var lay in _layout)
            {
                // The rail, viewer, editor and banner keep their own back colours.
                if (lay.C == _rail || lay.C == _viewer || lay.C == _editor || lay.C == _banner) continue;
                // Colours are chosen by position. Anything above BarH gets the app colour. At or
                // below ContentB, or in the right column above TpB, it gets the deep panel colour.
                // Everything else gets the panel colour.
                Color bg = lay.R.Y < BarH ? Theme.BgApp
                    : lay.R.Y >= ContentB ? Theme.BgPanelDeep
                    : (lay.R.X >= ColRX && lay.R.Y < TpB) ? Theme.BgPanelDeep : Theme.BgPanel;
                lay.C.BackColor = bg;
            }
        }
    }
}
