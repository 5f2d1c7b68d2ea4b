using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// Work Offsets editor — the six fixture origins (G54…G59).
    ///
    /// The ZERO semantics, stated once:
    ///  * Each fixture's origin is stored as an OFFSET FROM THE TABLE HOME, in machine mm.
    ///  * ZERO (the main screen's button) goes through the controller's GLOBAL G92 layer, and those values are
    ///    ADDED ON TOP of the active fixture. So the number a "work zero" displays is ALWAYS  fixture offset + G92 —
    ///    this table shows exactly that sum (fixture + live G92 layer).
    ///  * APPLY writes each fixture's value MINUS the current G92 layer, so every row's effective origin equals the
    ///    number displayed.
    ///
    /// Grid: one row per fixture (G54…G59), the per-axis columns X Y Z [A] [B] [C].
    /// Type the absolute work-zero position per fixture and axis and press APPLY. Every cell is validated before
    /// the first write (an unparsable value stops the apply with an error); then all six fixtures are written.
    /// </summary>
    public sealed class WorkOffsetsForm : Form
    {
        private readonly float _ux;
        private readonly IMotionController _m;
        private readonly int _axes;
        private readonly Func<int> _activeGetter;
        private int _active;                          // active fixture displayed with (ACTIVE) after it
        private readonly FixtureLibrary _lib;         // library source for the row-label names
        private DataGridView _grid;
        private HelmButton _msg;
        private string[][] _shown;                    // last values written into the cells (for change detection)
        private readonly Timer _live = new Timer { Interval = 300 };
        private DarkTextBox[] _deltaBoxes;            // SHIFT ALL BY Δ — per-axis shift boxes (mm)
        private HelmButton _btnShift, _btnFold;       // SHIFT ALL FIXTURES… / FOLD G92 → FIXTURES…
        private double[] _g92;                        // global G92 layer (mm, per axis)

        public WorkOffsetsForm(Form owner, IMotionController m, int axes, Func<int> activeFixture, FixtureLibrary lib)
        {
            _m = m;
            // The axis count is clamped to 3..6, so 2 becomes 3 and 8 becomes 6. Every per-axis
            // loop below relies on this bound, as do the 6-wide offset arrays.
            _axes = Math.Max(3, Math.Min(HelmSettings.MaxAxes, axes));
            _activeGetter = activeFixture;
            _active = activeFixture != null ? activeFixture() : 1;
            _lib = lib;
            float ySpan = owner?.ClientSize.Height ?? 1080;
            float xSpan = owner?.ClientSize.Width ?? 1920;             // horizontal room too (two shift buttons)
            // The UI scale follows the tighter of the owner's width and height ratios against a
            // 1920×1080 reference, then is enlarged by 1.25 for touch. A 1920×1080 owner gives
            // 1.25 and a 1280×720 owner gives about 0.83; the floor is 0.6.
            _ux = owner != null ? Math.Max(0.6f, Math.Min(xSpan / 1920f, ySpan / 1080f) * 1.25f) : 1f;

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = Theme.BgPanel;
            DoubleBuffered = true;
            KeyPreview = true;
            // The width grows by 110 units per axis. With 3 axes that is 210 + 330 + 36 = 576
            // units before scaling.
            ClientSize = new Size(S(210 + _axes * 110 + 36), S(516));
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            BuildUi();
            LoadValues();
            TouchInput.EnableTree(this);

            _live.Tick += (a, b) => RefreshLive();
            _live.Start();
            // The timer is stopped and disposed with the form, so no refresh tick fires against a
            // closed grid.
            FormClosed += (a, b) => { _live.Stop(); _live.Dispose(); };
        }

        /// <summary>
        /// This converts layout units to pixels at the current scale. For example, S(100) at _ux
        /// 1.25 gives 125.
        /// </summary>
        private int S(double v) => (int)Math.Round(v * _ux);

        private void BuildUi()
        {
            int w = ClientSize.Width;
            var title = new HelmButton { Text = "WORK OFFSETS — G54…G59", IsLabel = true, Align = HAlign.Left, Weight = 700, SpacingEm = 2f, TextPx = 13 * _ux, Ux = _ux,
                TextN = Theme.TextPrimary, TextH = Theme.TextPrimary, BackN = Color.Empty, BackColor = Theme.BgPanel, BorderPx = 0, Bounds = new Rectangle(S(18), S(12), S(400), S(24)) };
            Controls.Add(title);
            var close = new HelmButton { Text = "", Icon = Glyph.Close, IconSize = 14f, TextN = Theme.TextMutedC, TextH = Theme.TextPrimary,
                BackN = Color.Empty, BackH = Theme.BgControl, BackColor = Theme.BgPanel, Weight = 700, TextPx = 14 * _ux, Ux = _ux, BorderPx = 0, Bounds = new Rectangle(w - S(44), S(8), S(32), S(32)) };
            close.Click += (a, b) => Close();
            Controls.Add(close);

            _grid = new DataGridView
            {
                Bounds = new Rectangle(S(18), S(46), w - S(36), S(262)),
                BackgroundColor = Theme.FromHex("0A0B0C"), BorderStyle = BorderStyle.FixedSingle, GridColor = Theme.FromHex("23262B"),
                EnableHeadersVisualStyles = false, RowHeadersVisible = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, AllowUserToResizeColumns = false, SelectionMode = DataGridViewSelectionMode.CellSelect,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing, ColumnHeadersHeight = S(34),
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None, RowTemplate = { Height = S(34) },
                Font = Theme.OswaldPx(13 * _ux, 500), ScrollBars = ScrollBars.None
            };
            _grid.ColumnHeadersDefaultCellStyle.BackColor = Theme.FromHex("121418");
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.TextLabel;
            _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Theme.FromHex("121418");
            _grid.ColumnHeadersDefaultCellStyle.Font = Theme.BarlowPx(11 * _ux, 700);
            _grid.DefaultCellStyle.BackColor = Theme.BgPanelDeep;
            _grid.DefaultCellStyle.ForeColor = Theme.TextPrimary;
            _grid.DefaultCellStyle.SelectionBackColor = Theme.FromHex("1E2128");
            _grid.DefaultCellStyle.SelectionForeColor = Theme.TextPrimary;
            _grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            var colF = new DataGridViewTextBoxColumn { HeaderText = "FIXTURE", Width = S(180), ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable };
            colF.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            colF.DefaultCellStyle.ForeColor = Theme.Amber;
            _grid.Columns.Add(colF);
            for (int a = 0; a < _axes; a++)
                _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = HelmSettings.AxisNames[a] + "  mm", Width = S(108), SortMode = DataGridViewColumnSortMode.NotSortable });
            // This swallows the grid's own format errors; bad text stays in the cell and is
            // reported by DoApply instead.
            _grid.DataError += (a, b) => { }; // numeric parse happens at apply time with a message
            Controls.Add(_grid);

            _msg = new HelmButton
            {
                Text = "Each fixture's WORK ZERO in machine mm FROM HOME (stored fixture origin + the global G92 zero —\nthe layer the main screen's ZERO writes). APPLY adjusts the fixture origins to hit the values you typed.",
                IsLabel = true, Align = HAlign.Left, Weight = 400, SpacingEm = 0.3f, TextPx = 11 * _ux, Ux = _ux,
                TextN = Theme.TextMutedC, TextH = Theme.TextMutedC, BackN = Color.Empty, BackColor = Theme.BgPanel, BorderPx = 0,
                Bounds = new Rectangle(S(18), S(316), w - S(36), S(40))
            };
            Controls.Add(_msg);

            // SHIFT ALL BY Δ — per-axis delta boxes + two explicitly-confirmed operations spanning all fixtures.
            var shiftLabel = new HelmButton { Text = "SHIFT ALL BY Δ", IsLabel = true, Align = HAlign.Left, Weight = 700, SpacingEm = 1.2f, TextPx = 10 * _ux, Ux = _ux,
                TextN = Theme.TextLabel, TextH = Theme.TextLabel, BackN = Color.Empty, BackColor = Theme.BgPanel, BorderPx = 0, Bounds = new Rectangle(S(18), S(372), S(176), S(30)) };
            Controls.Add(shiftLabel);
            _deltaBoxes = new DarkTextBox[_axes];
            for (int a = 0; a < _axes; a++)
            {
                var box = new DarkTextBox { Ux = _ux, TextAlign = HorizontalAlignment.Right };
                box.SetFontPx(12 * _ux);
                box.Bounds = new Rectangle(S(200) + S(108) * a, S(368), S(104), S(30));
                box.Text = "0";
                _deltaBoxes[a] = box;
                Controls.Add(box);
            }
            _btnShift = new HelmButton { Text = "SHIFT ALL FIXTURES…", Weight = 700, SpacingEm = 1.0f, TextPx = 10.5f * _ux, Ux = _ux,
                BackColor = Theme.BgPanel, BackN = Theme.Over(Theme.BgPanel, Theme.Amber, 0.12), BackH = Theme.Over(Theme.BgPanel, Theme.Amber, 0.20),
                TextN = Theme.Amber, TextH = Theme.Amber, BorderN = Theme.Over(Theme.BgPanel, Theme.Amber, 0.40), BorderH = Theme.Over(Theme.BgPanel, Theme.Amber, 0.40),
                Bounds = new Rectangle(S(18), S(410), S(214), S(38)) };
            _btnShift.Click += (a, b) => DoShiftAll();
            Controls.Add(_btnShift);
            _btnFold = new HelmButton { Text = "FOLD G92 → FIXTURES…", Weight = 700, SpacingEm = 1.0f, TextPx = 10.5f * _ux, Ux = _ux,
                BackColor = Theme.BgPanel, BackN = Theme.BgControl, BackH = Theme.BgControlHover,
                TextN = Theme.TextSecondary, TextH = Theme.TextPrimary, BorderN = Theme.BorderCol2, BorderH = Theme.BorderCol2,
                Bounds = new Rectangle(S(240), S(410), S(228), S(38)) };
            _btnFold.Click += (a, b) => DoFoldG92();
            Controls.Add(_btnFold);

            int fy = ClientSize.Height - S(54);
            var apply = new HelmButton { Text = "APPLY", Weight = 700, SpacingEm = 2f, TextPx = 12 * _ux, Ux = _ux,
                BackN = Theme.Amber, BackH = Theme.AmberBright, TextN = Theme.OnAmber, TextH = Theme.OnAmber, BackColor = Theme.BgPanel,
                Bounds = new Rectangle(w - S(18) - S(120) - S(96), fy, S(120), S(40)) };
            apply.Click += (a, b) => DoApply();
            Controls.Add(apply);
            var cancel = new HelmButton { Text = "CLOSE", Weight = 700, SpacingEm = 2f, TextPx = 12 * _ux, Ux = _ux,
                BackN = Theme.BgControl, BackH = Theme.BgControlHover, TextN = Theme.TextSecondary, TextH = Theme.TextPrimary, BackColor = Theme.BgPanel,
                Bounds = new Rectangle(w - S(18) - S(88), fy, S(88), S(40)) };
            cancel.Click += (a, b) => Close();
            Controls.Add(cancel);
        }

        /// <summary>Row label. Library rows show their NAME when one is set (e.g. "G55  ·  Vise").</summary>
        private string RowLabel(int f)
        {
            // With no library entry or an empty name, the label is just the G-code name plus the
            // ACTIVE marker.
            string dn = "";
            if (_lib != null) { var e = _lib.Get(f); if (e != null && e.Name.Length > 0) dn = "  ·  " + e.Name; }
            return FixtureLibrary.GName(f) + dn + (f == _active ? "  (ACTIVE)" : "");
        }

        private void LoadValues()
        {
            // If the G92 read throws or returns null, the display assumes a zero layer. A 6-wide
            // array keeps every axis index valid.
            try { _g92 = _m.GetAxisOffsetsMm(); } catch { _g92 = null; }
            if (_g92 == null) _g92 = new double[HelmSettings.MaxAxes];
            _shown = new string[6][];
            _grid.Rows.Clear();
            for (int f = 1; f <= 6; f++)
            {
                _shown[f - 1] = new string[_axes];
                var row = new string[1 + _axes];
                row[0] = RowLabel(f);
                // A failed fixture read leaves v null, so that row shows blank cells on every axis.
                double[] v = null; try { v = _m.GetFixtureOffsetsMm(f); } catch { }
                for (int a = 0; a < _axes; a++)
                {
                    // work-zero position from HOME = stored fixture offset + live G92 layer (what ZERO sits on top of)
                    row[1 + a] = v != null ? (v[a] + _g92[a]).ToString("0.###", CultureInfo.InvariantCulture) : "";
                    // This remembers the exact text put in each cell. RefreshLive compares against
                    // it to tell a user edit apart from a stale value.
                    _shown[f - 1][a] = row[1 + a];
                }
                _grid.Rows.Add(row);
            }
        }

        /// <summary>Keep the ACTIVE row + label current and pick up an active-fixture change (e.g. a program's G55).</summary>
        private void RefreshLive()
        {
            // On a failed or empty G92 read, the whole refresh is skipped, including the
            // active-fixture check, until the next tick.
            double[] g; try { g = _m.GetAxisOffsetsMm(); } catch { return; }
            if (g == null) return; // no reading — keep last values
            _g92 = g;
            int act = _activeGetter != null ? _activeGetter() : _active;
            // Values outside 1..6 from the getter are ignored, and the last valid active fixture
            // stays marked.
            if (act >= 1 && act <= 6 && act != _active)
            {
                _active = act;
                // Every label is rebuilt so the old row loses its ACTIVE tag and the new one gains
                // it.
                for (int f = 1; f <= 6; f++) _grid.Rows[f - 1].Cells[0].Value = RowLabel(f);
            }
            for (int f = 1; f <= 6; f++)
            {
                double[] v = null; try { v = _m.GetFixtureOffsetsMm(f); } catch { }
                if (v == null) continue;
                for (int a = 0; a < _axes; a++)
                {
                    var cell = _grid.Rows[f - 1].Cells[1 + a];
                    if (_grid.IsCurrentCellInEditMode && _grid.CurrentCell == cell) continue; // never clobber an in-flight edit
                    string cur = Convert.ToString(cell.Value) ?? "";
                    if (cur != _shown[f - 1][a]) continue; // user edited this cell (not yet applied) — keep it
                    // This uses the same format string as LoadValues, so equal values produce
                    // equal text. Only real changes rewrite a cell.
                    string txt = (v[a] + _g92[a]).ToString("0.###", CultureInfo.InvariantCulture);
                    if (txt != cur) { cell.Value = txt; _shown[f - 1][a] = txt; }
                }
            }
        }

        /// <summary>Display → machine offsets: offset_fixture = typed_work_zero − current G92 layer, so each row's
        /// effective work zero lands on the typed value. Every cell is validated before the first write; then all six
        /// fixtures are written in order, stopping at the first write failure.</summary>
        private void DoApply()
        {
            // This commits an in-progress cell edit first; otherwise its typed text would not yet
            // be in Cell.Value.
            _grid.EndEdit();
            var off = new double[6][];
            for (int f = 1; f <= 6; f++)
            {
                // The written arrays are always 6 wide. Axes beyond _axes are sent as 0.
                off[f - 1] = new double[HelmSettings.MaxAxes];
                for (int a = 0; a < _axes; a++)
                {
                    // A null cell counts as 0, and a comma is accepted as the decimal separator,
                    // so "1,5" parses as 1.5. A blank cell, as a failed read leaves it, is not a
                    // number and stops the write.
                    var txt = (_grid.Rows[f - 1].Cells[1 + a].Value ?? "0").ToString().Trim().Replace(',', '.');
                    double work;
                    if (!double.TryParse(txt, NumberStyles.Float, CultureInfo.InvariantCulture, out work))
                    {
                        HelmDialog.Alert(this, "TORVEFEN — WORK OFFSETS", "Invalid value",
                            FixtureLibrary.GName(f) + " " + HelmSettings.AxisNames[a] + " is not a number (\"" + txt + "\"). Nothing was written.", HelmDialog.Tone.Warn);
                        return;
                    }
                    // For example, typing 100 with G92 at 2.5 stores 97.5, so fixture + G92 shows
                    // 100 again.
                    off[f - 1][a] = work - _g92[a]; // old (pre-apply) layer — every fixture uses the same one
                }
            }
            // Writes run G54 first and stop at the first failure. Fixtures written before it keep
            // their new values; nothing here restores them.
            for (int f = 1; f <= 6; f++) if (!_m.SetFixtureOffsetsMm(f, off[f - 1]))
            { HelmDialog.Alert(this, "TORVEFEN — WORK OFFSETS", "Write failed at " + FixtureLibrary.GName(f), _m.LastError, HelmDialog.Tone.Warn); return; }
            HelmDialog.Alert(this, "TORVEFEN — WORK OFFSETS", "Offsets written",
                "All six fixtures were written and persisted. The DRO re-reads the active fixture immediately.", HelmDialog.Tone.Confirm);
            Close();
        }

        // ------------------------------------------------------------------ mass shift (SHIFT ALL BY Δ) +
        // ------------------------------------------------------------------ G92 → fixture fold (FOLD G92 → FIXTURES)

        /// <summary>SHIFT ALL FIXTURES… — applies the typed deltas to ALL SIX stored origins, rolling back on any
        /// write failure (every already-written fixture put back as read). G92 kept.</summary>
        private void DoShiftAll()
        {
            var d = new double[HelmSettings.MaxAxes];
            bool any = false;
            for (int a = 0; a < _axes; a++)
            {
                // A null or blank delta box is read as 0, and commas are accepted as decimals, as
                // in DoApply.
                var txt = (_deltaBoxes[a].Text ?? "").Trim().Replace(',', '.');
                if (txt.Length == 0) txt = "0";
                double v;
                if (!double.TryParse(txt, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                {
                    HelmDialog.Alert(this, "TORVEFEN — WORK OFFSETS", "Invalid delta", "Δ " + HelmSettings.AxisNames[a] + " is not a number (\"" + txt + "\"). Nothing was written.", HelmDialog.Tone.Warn);
                    return;
                }
                d[a] = v;
                // A delta counts only if its magnitude exceeds 1e-9. An all-zero shift never
                // reaches the confirm dialog.
                if (Math.Abs(v) > 1e-9) any = true;
            }
            if (!any)
            {
                HelmDialog.Alert(this, "TORVEFEN — WORK OFFSETS", "No delta typed", "Type the shift in the Δ boxes first — e.g. after skimming 1.2 mm off the spoilboard, Δ Z = -1.2.", HelmDialog.Tone.Warn);
                return;
            }
            string desc = "";
            for (int a = 0; a < _axes; a++) if (Math.Abs(d[a]) > 1e-9) desc += (desc.Length > 0 ? "   " : "") + "Δ" + HelmSettings.AxisNames[a] + " " + (d[a] > 0 ? "+" : "") + d[a].ToString("0.###", CultureInfo.InvariantCulture) + " mm";
            if (!HelmDialog.Confirm(this, "TORVEFEN — WORK OFFSETS", "Shift ALL SIX fixture origins?",
                    desc + "\n\nEvery fixture's work zero moves by this delta TOGETHER — differences between fixtures are preserved, and the DRO re-reads the active one immediately.\nTypical use: after resurfacing the spoilboard, shift Z by minus the amount removed.",
                    "SHIFT ALL", HelmDialog.Tone.Warn)) return;

            // The stored origins are captured before any write, so a rollback can restore exactly
            // what was read.
            var old = new double[6][];
            for (int f = 1; f <= 6; f++) old[f - 1] = _m.GetFixtureOffsetsMm(f);
            var newOff = FixtureOps.ShiftAll(old, d);
            for (int f = 1; f <= 6; f++)
            {
                if (!_m.SetFixtureOffsetsMm(f, newOff[f - 1]))
                {
                    string err = _m.LastError;
                    bool rolled = true;
                    // Only fixtures 1..f-1 were changed, so only those are restored; fixture f's
                    // write already failed.
                    for (int g = 1; g < f; g++) if (!_m.SetFixtureOffsetsMm(g, old[g - 1])) rolled = false; // restore every stored value exactly as read
                    // The table is reloaded from the controller so it shows live values even after
                    // a partial rollback.
                    LoadValues();
                    HelmDialog.Alert(this, "TORVEFEN — WORK OFFSETS", "Write failed at " + FixtureLibrary.GName(f),
                        err + "\n" + (rolled ? "All fixtures were ROLLED BACK — nothing changed. Fix the cause and retry."
                                             : "Rollback ALSO failed — the table shows the live values. Check every row before running a program: some fixtures are shifted, some are not."), HelmDialog.Tone.Warn);
                    return;
                }
            }
            // The Δ boxes are cleared after success so a second click cannot apply the same shift
            // again.
            for (int a = 0; a < _axes; a++) _deltaBoxes[a].Text = "0";
            LoadValues();
            HelmDialog.Alert(this, "TORVEFEN — WORK OFFSETS", "All fixtures shifted", desc + " applied to all six fixture origins and persisted.", HelmDialog.Tone.Confirm);
        }

        /// <summary>FOLD G92 → FIXTURES… — bakes the live G92 layer into all six stored origins, then zeroes G92.
        /// The origins are written first (a failure rolls back the already-written ones; G92 stays untouched), then G92
        /// is cleared (a failure restores every origin exactly as read). Effective origins are identical before and after.</summary>
        private void DoFoldG92()
        {
            double[] g92 = null; try { g92 = _m.GetAxisOffsetsMm(); } catch { }
            bool any = false;
            // G92 counts as non-zero only above 5e-4 mm per axis. A null reading falls through to
            // the "already zero" message.
            if (g92 != null) for (int a = 0; a < _axes; a++) if (Math.Abs(g92[a]) > 5e-4) any = true;
            if (!any)
            {
                HelmDialog.Alert(this, "TORVEFEN — WORK OFFSETS", "G92 is already zero", "There is no global G92 offset to fold — the fixture origins already carry the full work zero.", HelmDialog.Tone.Warn);
                return;
            }
            string desc = "";
            for (int a = 0; a < _axes; a++) if (Math.Abs(g92[a]) > 5e-4) desc += (desc.Length > 0 ? "   " : "") + HelmSettings.AxisNames[a] + " " + g92[a].ToString("0.###", CultureInfo.InvariantCulture) + " mm";
            if (!HelmDialog.Confirm(this, "TORVEFEN — WORK OFFSETS", "Fold the global G92 zero into the fixtures?",
                    "Current G92 layer:  " + desc + "\n\nThis bakes those values into ALL SIX stored fixture origins and clears G92 to zero. Every EFFECTIVE work zero stays exactly where it is — nothing moves, no DRO value changes. Use it once when migrating a G92-zeroing machine to per-fixture zeroing (SETUP → OPTIONS → ZERO USES FIXTURE OFFSETS).",
                    "FOLD G92", HelmDialog.Tone.Warn)) return;

            // Origins are read before anything changes; both rollback paths below restore these
            // values.
            var old = new double[6][];
            for (int f = 1; f <= 6; f++) old[f - 1] = _m.GetFixtureOffsetsMm(f);
            var newOff = FixtureOps.FoldG92(old, g92);
            for (int f = 1; f <= 6; f++)
            {
                if (!_m.SetFixtureOffsetsMm(f, newOff[f - 1]))
                {
                    string err = _m.LastError;
                    bool rolled = true; for (int g = 1; g < f; g++) if (!_m.SetFixtureOffsetsMm(g, old[g - 1])) rolled = false;
                    LoadValues();
                    HelmDialog.Alert(this, "TORVEFEN — WORK OFFSETS", "Write failed at " + FixtureLibrary.GName(f),
                        err + "\n" + (rolled ? "All fixtures were ROLLED BACK and G92 is untouched — nothing changed." : "Rollback ALSO failed — do not run a program until the table is checked: some origins already include G92 while G92 itself is still active."), HelmDialog.Tone.Warn);
                    return;
                }
            }
            // G92 is cleared only after all six origins are written, so a failure in the fixture
            // loop leaves G92 untouched. Each effective zero (origin + G92) then stays the same.
            var zero = new double[HelmSettings.MaxAxes];
            if (!_m.SetAxisOffsetsMm(zero))
            {
                string err = _m.LastError;
                // Here all six fixtures were written, so all six are restored.
                bool rolled = true; for (int f = 1; f <= 6; f++) if (!_m.SetFixtureOffsetsMm(f, old[f - 1])) rolled = false; // origins back to exactly as read
                LoadValues();
                HelmDialog.Alert(this, "TORVEFEN — WORK OFFSETS", "G92 clear failed",
                    err + "\n" + (rolled ? "The fixture origins were ROLLED BACK — everything is exactly as before; nothing changed."
                                         : "Rollback ALSO failed — do not run a program: the live table may include G92 twice on some rows. Correct the rows by hand (the header math is fixture + G92)."), HelmDialog.Tone.Warn);
                return;
            }
            LoadValues();
            HelmDialog.Alert(this, "TORVEFEN — WORK OFFSETS", "G92 folded into the fixtures", "The G92 layer now reads zero and every fixture origin carries its full work zero. Effective origins are IDENTICAL to before — nothing moved.", HelmDialog.Tone.Confirm);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(Theme.BorderCol))
                e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }
}
