using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using TorveFen.Controls;

namespace TorveFen
{
    // Setup — the machine's parameters in one place: the tool table (Tool.tbl), the machine
    // motion/planner settings, display and jog options, the M-code / button actions, the
    // channel and I/O wiring, homing, and the probe / soft-limit / Z-floor settings.
    public class SetupForm : Form
    {
        readonly HelmSettings _cfg;
        readonly IMotionController _m;
        readonly double _s;

        public SetupForm(HelmSettings cfg, IMotionController m, double scale, int initialTab = 0)
        {
            _initialTab = initialTab;
            _cfg = cfg; _m = m;
            _s = Math.Max(0.5, scale);                      // the caller's scale, floored so things stay usable
            // Keep the dialog inside the working area on smaller screens.
            try
            {
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                // Shrinks the scale so the 1100×880 layout, plus margin, fits the primary screen's
                // working area. A 720-pixel-high working area gives 720/900 = 0.8, so every S()
                // value is scaled by 0.8 unless the width is tighter.
                _s = Math.Min(_s, Math.Min(wa.Height / 900.0, wa.Width / 1120.0));
                // Reapplies the 0.5 floor after the screen clamp, so even a very small screen
                // never drives the scale below half size.
                _s = Math.Max(0.5, _s);
            }
            catch { /* keep the caller's scale*/ }
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Page; ClientSize = new Size(S(1100), S(880)); ShowInTaskbar = false;
            KeyPreview = true; KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) CloseWithPrompt(); };

            // While _loading is true the Mark*Dirty calls do nothing. Filling text boxes and grids
            // raises TextChanged and CellValueChanged, and without this flag the dialog would open
            // already dirty.
            _loading = true;
            BuildHeader();
            BuildTabs();
            BuildToolPage();
            BuildMachinePage();
            BuildOptionsPage();
            BuildMcodePage();
            BuildWiringPage();
            BuildHomingPage();
            BuildProbeLimitsPage();
            BuildActionButtons();
            // An initial tab outside 0–6 falls back to the tool table instead of leaving every
            // page hidden.
            SelectTab(_initialTab >= 0 && _initialTab < _tabs.Length ? _initialTab : 0);
            _loading = false;
            // Runs after _loading is cleared so APPLY and SAVE & CLOSE start disabled.
            UpdateDirtyButtons();
        }

        /// <summary>
        /// Converts a layout value at 1100-wide design size to pixels. With a scale of 0.8, S(150)
        /// is 120.
        /// </summary>
        int S(double v) { return (int)Math.Round(v * _s); }

        // ---------------- dirty tracking: nothing applies until you press APPLY ----------------

        bool _toolsDirty, _machineDirty, _optionsDirty, _mcodesDirty, _wiringDirty, _homingDirty, _probeDirty, _loading;
        /// <summary>
        /// Each page keeps its own flag so Commit validates and pushes only the pages that were
        /// touched.
        /// </summary>
        void MarkToolsDirty()   { if (!_loading) { _toolsDirty = true;   UpdateDirtyButtons(); } }
        void MarkMachineDirty() { if (!_loading) { _machineDirty = true; UpdateDirtyButtons(); } }
        void MarkOptionsDirty() { if (!_loading) { _optionsDirty = true; UpdateDirtyButtons(); } }
        void MarkMcodesDirty()  { if (!_loading) { _mcodesDirty = true;  UpdateDirtyButtons(); } }
        void MarkWiringDirty()  { if (!_loading) { _wiringDirty = true;  UpdateDirtyButtons(); } }
        void MarkHomingDirty()  { if (!_loading) { _homingDirty = true;  UpdateDirtyButtons(); } }
        void MarkProbeDirty()   { if (!_loading) { _probeDirty = true;   UpdateDirtyButtons(); } }
        bool AnyDirty { get { return _toolsDirty || _machineDirty || _optionsDirty || _mcodesDirty || _wiringDirty || _homingDirty || _probeDirty; } }

        // ---------------- drag + chrome ----------------

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(Theme.BorderCol)) e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        void BuildHeader()
        {
            var title = MakeLabel(this, "MACHINE SETUP", 64, 12, 400, 36, 17f, "E7EAF0");
            title.Weight = 700; title.SpacingEm = 2;
            title.MouseDown += HeaderDown; title.MouseMove += HeaderMove; title.MouseUp += HeaderUp;

            var bar = new Panel { BackColor = Theme.Page, Bounds = new Rectangle(0, 0, S(1100), S(56)) };
            bar.MouseDown += HeaderDown; bar.MouseMove += HeaderMove; bar.MouseUp += HeaderUp;
            bar.Paint += (s, e) =>
            {
                // the logo mark
                TorveFen.Controls.HLogo.DrawMark(e.Graphics, new RectangleF(S(24), S(15), S(29), S(27)), Theme.Amber);
            };
            Controls.Add(bar); bar.SendToBack();

            MakeButton(this, "CLOSE", 980, 10, 96, 36, 12, "AAB1BD", "0A0B0D", "E7EAF0", "16181D", "2A2F38", bw: 1)
                .Click += (s, e) => CloseWithPrompt();

            var rule = new Panel { BackColor = Theme.Seam, Bounds = new Rectangle(0, S(56), S(1100), 1) };
            Controls.Add(rule);
        }

        bool _dragging; Point _dragOff;
        void HeaderDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            _dragging = true;
            var c = sender as Control;
            // The title label sits inside the form, so its mouse point is shifted by its own
            // offset into form coordinates. Both the label and the full-width bar then drag from
            // the same reference point.
            _dragOff = c != null && c != this ? new Point(e.X + c.Left, e.Y + c.Top) : e.Location;
        }
        void HeaderMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            var c = sender as Control;
            var pt = c != null && c != this ? new Point(e.X + c.Left, e.Y + c.Top) : e.Location;
            // Moves the form by how far the cursor travelled since the press, so the grab point
            // stays under the cursor.
            Location = new Point(Location.X + pt.X - _dragOff.X, Location.Y + pt.Y - _dragOff.Y);
        }
        void HeaderUp(object sender, MouseEventArgs e) { _dragging = false; }

        // ---------------- tabs ----------------

        readonly HelmButton[] _tabs = new HelmButton[7];
        readonly Panel[] _pages = new Panel[7];
        static readonly string[] TabNames = { "TOOL TABLE", "MACHINE", "OPTIONS", "M-CODES", "WIRING", "HOMING", "PROBE · LIMITS" };
        /// <summary>Open on this tab.</summary>
        readonly int _initialTab;

        void BuildTabs()
        {
            for (int i = 0; i < _tabs.Length; i++)
            {
                int idx = i;
                _tabs[i] = MakeButton(this, TabNames[i], 24 + i * 152, 70, 150, 40, 11, "8A919E", "121418", "141414", "FFB224", "121418", bw: 0);
                _tabs[i].SpacingEm = 1;
                _tabs[i].Click += (s, e) => SelectTab(idx);
            }
        }
        void SelectTab(int i)
        {
            // Pages are created after the tabs, so a tab can exist before its page; the null check
            // covers that window.
            for (int k = 0; k < _tabs.Length; k++) { _tabs[k].Latched = k == i; if (_pages[k] != null) _pages[k].Visible = k == i; }
        }

        HelmButton MakeButton(Control host, string text, double x, double y, double w, double h,
                              float px, string tx, string bg, string ptx, string pbg, string border, int bw)
        {
            Color bgC = Theme.FromHex(bg), pbgC = Theme.FromHex(pbg);
            var b = new HelmButton
            {
                Text = text, TextN = Theme.FromHex(tx), TextH = Theme.FromHex(ptx),
                BackN = bgC, BackH = TorveFen.Controls.FlatButton.Blend(bgC, pbgC, 0.5f),
                LatchBack = pbgC, LatchText = Theme.FromHex(ptx),
                LatchBorder = bw > 0 ? Theme.FromHex(border) : Color.Empty,
                BorderN = bw > 0 ? Theme.FromHex(border) : Color.Empty, BorderPx = Math.Max(1, bw),
                Weight = 700, SpacingEm = 2, TextPx = (float)(px * _s), Ux = (float)_s, BackColor = Theme.Page,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            host.Controls.Add(b);
            // Controls added straight to the form are raised above the header bar, which was sent
            // to the back.
            if (host == this) b.BringToFront();
            return b;
        }

        HelmButton MakeLabel(Control host, string text, double x, double y, double w, double h, float px, string color)
        {
            var b = new HelmButton
            {
                Text = text, IsLabel = true, TextN = Theme.FromHex(color), TextH = Theme.FromHex(color),
                BackN = Color.Empty, BackColor = Theme.Page, Weight = 600, SpacingEm = 1,
                TextPx = (float)(px * _s), Ux = (float)_s, Align = TorveFen.Controls.HAlign.Left, BorderPx = 0,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            host.Controls.Add(b);
            if (host == this) b.BringToFront();
            return b;
        }

        // Section heading (amber label).
        HelmButton Section(Panel host, string text, double x, double y, double w = 380)
        {
            var b = MakeLabel(host, text, x, y, w, 28, 13, "FFB224");
            b.Weight = 700; b.SpacingEm = 2;
            return b;
        }

        // Numeric text box on a panel.
        TextBox NumBox(Panel host, double x, double y, string text, double w = 100, Action onChange = null)
        {
            var tb = new TextBox { Text = text, BackColor = Theme.BgPanelDeep, ForeColor = Theme.TextPrimary, BorderStyle = BorderStyle.FixedSingle,
                                   TextAlign = HorizontalAlignment.Center, Font = Theme.OswaldPx((float)(14 * _s), 500, false), Bounds = new Rectangle(S(x), S(y), S(w), S(32)) };
            if (onChange != null) tb.TextChanged += (s, e) => onChange();
            host.Controls.Add(tb);
            return tb;
        }

        // ON/OFF toggle.
        HelmButton Toggle(Panel host, double x, double y, bool state, Action onChange)
        {
            var b = new HelmButton
            {
                Text = state ? "ON" : "OFF", Weight = 700, SpacingEm = 1f, TextPx = (float)(12 * _s), Ux = (float)_s,
                BackN = Theme.BgControl, BackH = Theme.BgControlHover, TextN = Theme.TextMutedC, TextH = Theme.TextSecondary,
                BackColor = Theme.Page, LatchBack = Theme.Over(Theme.Page, Theme.Amber, 0.14), LatchText = Theme.Amber,
                LatchBorder = Theme.Over(Theme.Page, Theme.Amber, 0.55),
                Bounds = new Rectangle(S(x), S(y), S(100), S(32))
            };
            b.Latched = state;
            b.Click += (s, e) => { b.Latched = !b.Latched; b.Text = b.Latched ? "ON" : "OFF"; onChange(); };
            host.Controls.Add(b); return b;
        }

        Panel NewPage(int index)
        {
            var p = new Panel { BackColor = Theme.Page, AutoScroll = true, Bounds = new Rectangle(S(24), S(126), S(1052), S(670)) };
            Controls.Add(p); _pages[index] = p; return p;
        }

        // ================= TOOL page =================
        DataGridView _grid;

        void BuildToolPage()
        {
            var page = NewPage(0);
            _grid = new DataGridView
            {
                Bounds = new Rectangle(0, 0, S(1052), S(420)),
                BackgroundColor = Theme.FromHex("0A0B0C"), BorderStyle = BorderStyle.FixedSingle,
                GridColor = Theme.FromHex("23262B"), EnableHeadersVisualStyles = false,
                RowHeadersVisible = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, SelectionMode = DataGridViewSelectionMode.CellSelect,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = S(34), RowTemplate = { Height = S(30) },
                Font = Theme.OswaldPx((float)(13 * _s), 500, false)
            };
            StyleGrid(_grid);
            var toolUnits = _cfg.DisplayInch ? "inch" : "mm";
            AddCol(_grid, "SLOT", 64);
            AddCol(_grid, "ID", 70);
            AddCol(_grid, "LENGTH " + toolUnits, 128);
            AddCol(_grid, "DIAMETER " + toolUnits, 128);
            AddCol(_grid, "X OFFSET " + toolUnits, 120);
            AddCol(_grid, "Y OFFSET " + toolUnits, 120);
            AddCol(_grid, "COMMENT", 176);

            // PROBE button per row
            _grid.Columns.Add(new DataGridViewButtonColumn { HeaderText = "", Text = "PROBE", UseColumnTextForButtonValue = true,
                Width = S(84), SortMode = DataGridViewColumnSortMode.NotSortable, FlatStyle = FlatStyle.Flat });
            // live length status (read-only)
            var statusCol = new DataGridViewTextBoxColumn { HeaderText = "LENGTH STATUS", Width = S(158),
                ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable };
            _grid.Columns.Add(statusCol);
            _grid.CellContentClick += OnToolGridClick;
            page.Controls.Add(_grid);

            MakeButton(page, "ADD TOOL", 0, 440, 140, 44, 12, "AAB1BD", "16181D", "E7EAF0", "1E2128", "16181D", 0)
                .Click += (s, e) => {
                    // The new slot is one past the highest numeric slot already present; an empty
                    // grid starts at 1. Cells that don't parse as a number are ignored.
                    int next = 1;
                    foreach (DataGridViewRow r in _grid.Rows)
                        if (int.TryParse(Convert.ToString(r.Cells[0].Value), out int sl) && sl >= next) next = sl + 1;
                    // Supplies one value for each of the nine columns. The ID defaults to 1000 +
                    // slot, so slot 4 gets 1004.
                    _grid.Rows.Add(next.ToString(), (1000 + next).ToString(), "0.000", "0.000", "0.000", "0.000", "", "PROBE", "—");
                    MarkToolsDirty();
                    };
            MakeButton(page, "REMOVE", 148, 440, 140, 44, 12, "FFB224", "221B0F", "FFB224", "3B2C11", "785617", bw: 1)
                .Click += (s, e) => { if (_grid.CurrentRow != null && !_grid.CurrentRow.IsNewRow) { _grid.Rows.Remove(_grid.CurrentRow); MarkToolsDirty(); } };

            _grid.CellValueChanged += (s, e) => MarkToolsDirty();
            // Commits check box and combo edits as soon as they change, so CellValueChanged, and
            // with it the dirty flag, fires without leaving the cell.
            _grid.CurrentCellDirtyStateChanged += (s, e) => { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };

            MakeLabel(page, "File: " + Path.Combine(_cfg.DataDir, "Tool.tbl") + "   ·   lengths are applied via the tool table (M6 / tool-length offset)", 0, 494, 1052, 26, 12, "8A8F98");

            LoadTools();
        }

        void AddCol(DataGridView g, string name, double w)
        { g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = name, Width = S(w), SortMode = DataGridViewColumnSortMode.NotSortable }); }

        void StyleGrid(DataGridView g)
        {
            g.ColumnHeadersDefaultCellStyle.BackColor = Theme.BgElement;
            g.ColumnHeadersDefaultCellStyle.ForeColor = Theme.TextLabel;
            g.ColumnHeadersDefaultCellStyle.SelectionBackColor = Theme.BgElement;
            g.ColumnHeadersDefaultCellStyle.Font = Theme.BarlowPx((float)(12 * _s), 700);
            g.DefaultCellStyle.BackColor = Theme.BgApp;
            g.DefaultCellStyle.ForeColor = Theme.TextPrimary;
            g.DefaultCellStyle.SelectionBackColor = Theme.Over(Theme.BgApp, Theme.Amber, 0.12);
            g.DefaultCellStyle.SelectionForeColor = Theme.AmberBright;
            g.BackgroundColor = Theme.BgApp;
            g.GridColor = Theme.BgControl;
            // paint cells without the focus rectangle
            g.CellPainting += (s2, e) => {
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                // Paints every part except the focus rectangle and marks the cell handled so the
                // grid doesn't paint it again.
                e.Paint(e.ClipBounds, e.PaintParts & ~DataGridViewPaintParts.Focus);
                e.Handled = true;
            };
        }

        /// <summary>
        /// Settings are stored per inch. In mm display, speeds are multiplied by 25.4 and counts
        /// per unit are divided by it: 10 in/s shows as 254 mm/s, and 2000 counts/in shows as 78.74
        /// counts/mm. ValidateMachine applies the inverse.
        /// </summary>
        double DisplayFactor { get { return _cfg.DisplayInch ? 1.0 : Units.MmPerInch; } }   // per-inch → per-display-unit

        void LoadTools()
        {
            var tools = ToolTableFile.Load(Path.Combine(_cfg.DataDir, "Tool.tbl"));
            _grid.Rows.Clear();
            foreach (var t in tools)
            {
                string status = ToolLengthState.Describe(t.Slot, t.Length);
                var row = new object[] { t.Slot.ToString(CultureInfo.InvariantCulture),
                    t.Id.ToString(CultureInfo.InvariantCulture),
                    LenStr(t.Length), LenStr(t.Diameter), LenStr(t.XOffset), LenStr(t.YOffset), t.Comment, "PROBE", status };
                int ri = _grid.Rows.Add(row);
                // The loaded ToolRow is kept on the row so that ValidateTools can copy FeedTime,
                // FeedDist and Image, which this grid doesn't show.
                _grid.Rows[ri].Tag = t;                     // feed values carried through save untouched
                // Column 8 is LENGTH STATUS. It is green when the slot's length is fresh, amber
                // when the description starts with STALE, and muted otherwise.
                _grid.Rows[ri].Cells[8].Style.ForeColor = ToolLengthState.IsFresh(t.Slot) ? Theme.RunGreenLight
                    : status.StartsWith("STALE") ? Theme.Amber : Theme.TextMutedC;
            }
        }

        void OnToolGridClick(object sender, DataGridViewCellEventArgs e)
        {
            // Only clicks on the PROBE button column act; clicks on headers (row index −1) are
            // ignored.
            if (e.RowIndex < 0 || e.ColumnIndex != 7) return;      // PROBE column
            int slot; if (!int.TryParse(CellS(_grid.Rows[e.RowIndex], 0), out slot)) return;
            // Probing is refused while any page is dirty, so the probe never runs against settings
            // that differ from what is on screen.
            if (AnyDirty) { HelmDialog.Alert(this, "TORVEFEN — TOOL PROBE", "Apply first",
                "There are unsaved Setup edits. Press APPLY first — the probe uses the saved tool table and probe settings.", HelmDialog.Tone.Warn); return; }
            // A tool probe needs both a probe input bit (not −1) and a tool-probe position marked
            // as set.
            if (!_cfg.ToolProbeSet || _cfg.ProbeBit < 0) { HelmDialog.Alert(this, "TORVEFEN — TOOL PROBE", "Probe not configured",
                "Set the probe input bit and the tool-probe position on the PROBE · LIMITS tab first (and mark POSITION SET on).", HelmDialog.Tone.Warn); return; }
            // The requested slot is handed to the caller through this field and the dialog closes;
            // the caller reads it afterwards. −1 means no request.
            ToolProbeSlotRequested = slot;
            Close();
        }

        public int ToolProbeSlotRequested = -1;

        // Format an inch value into the display unit.
        string LenStr(double inches) { return Units.LenFromInch(inches, "0.####", "0.####"); }
        // Parse a display-unit string back to inches.
        bool TryLen(string s, out double inches) { return Units.TryLenToInch(s, out inches); }

        bool ValidateTools(out List<ToolRow> outRows)
        {
            outRows = new List<ToolRow>();
            foreach (DataGridViewRow r in _grid.Rows)
            {
                if (r.IsNewRow) continue;
                // Rows added with ADD TOOL have no Tag, so their feed values start at 0 and their
                // image is empty.
                var prev = r.Tag as ToolRow;            // keep the fields this page doesn't edit
                var t = new ToolRow { FeedTime = prev != null ? prev.FeedTime : 0.0, FeedDist = prev != null ? prev.FeedDist : 0.0, Image = prev != null ? prev.Image : "" };
                int slot, id; double len, dia, xo, yo;
                if (!int.TryParse(CellS(r, 0), out slot) || !int.TryParse(CellS(r, 1), out id)
                    || !TryLen(CellS(r, 2), out len) || !TryLen(CellS(r, 3), out dia)
                    || !TryLen(CellS(r, 4), out xo) || !TryLen(CellS(r, 5), out yo))
                { HelmDialog.Alert(this, "TORVEFEN — SETUP", "Invalid tool value", "Row " + (r.Index + 1) + " of the tool table has a value"
                        + " that is not a number. Nothing was saved.", HelmDialog.Tone.Warn); outRows = null; return false; }
                t.Slot = slot; t.Id = id; t.Length = len; t.Diameter = dia; t.XOffset = xo; t.YOffset = yo; t.Comment = CellS(r, 6);
                outRows.Add(t);
            }
            return true;
        }

        /// <summary>
        /// An empty cell yields "" instead of null, so the parse calls see a blank string.
        /// </summary>
        static string CellS(DataGridViewRow r, int i) { return (Convert.ToString(r.Cells[i].Value) ?? "").Trim(); }

        // ================= MACHINE page =================
        readonly TextBox[] _counts = new TextBox[HelmSettings.MaxAxes], _vel = new TextBox[HelmSettings.MaxAxes], _acc = new TextBox[HelmSettings.MaxAxes], _jog = new TextBox[HelmSettings.MaxAxes];
        readonly HelmButton[] _degrees = new HelmButton[3];
        readonly TextBox[] _radius = new TextBox[3];
        TextBox _breakAngle, _lookahead, _collinear, _corner, _facet, _maxRpm, _maxRapidFro, _hwFro;

        void BuildMachinePage()
        {
            var page = NewPage(1);
            double uf = DisplayFactor;
            Section(page, "AXIS", 0, 0, 200);
            for (int i = 0; i < HelmSettings.MaxAxes; i++)
                MakeLabel(page, HelmSettings.AxisNames[i], AxisX(i) + 52, 0, 60, 28, 13, "8A919E");
            MachineRow(page, "SCALE  counts/" + Units.Label, 40, _counts, i => _cfg.CountsPerInch[i] / uf, "0.####");
            MachineRow(page, "MAX VELOCITY  " + Units.Label + "/s", 86, _vel, i => _cfg.MaxVel[i] * uf, "0.###");
            MachineRow(page, "MAX ACCEL  " + Units.Label + "/s²", 132, _acc, i => _cfg.MaxAccel[i] * uf, "0.###");
            MachineRow(page, "JOG SPEED  " + Units.Label + "/s", 178, _jog, i => _cfg.JogSpeed[i] * uf, "0.###");

            MakeLabel(page, "ROTARY  (A/B/C)  DEGREES", 0, 230, 240, 28, 14, "C8CCD2");
            for (int i = 0; i < 3; i++)
                _degrees[i] = Toggle(page, AxisX(3 + i), 224, _cfg.DegreesAxis[i], MarkMachineDirty);
            MakeLabel(page, "ROTARY RADIUS  " + Units.Label, 0, 274, 240, 28, 14, "C8CCD2");
            for (int i = 0; i < 3; i++)
                _radius[i] = NumBox(page, AxisX(3 + i), 268, (_cfg.RadiusABC[i] * uf).ToString("0.###", CultureInfo.InvariantCulture), 100, MarkMachineDirty);

            Section(page, "PLANNER", 0, 322);
            _breakAngle = PlannerRow(page, "BREAK ANGLE  °", 0, 362, _cfg.BreakAngle, "0.###");
            _lookahead = PlannerRow(page, "LOOKAHEAD  s", 0, 406, _cfg.TPLookahead, "0.###");
            _collinear = PlannerRow(page, "COLLINEAR TOL  " + Units.Label, 0, 450, _cfg.CollinearTol * uf, "0.#####");
            _corner = PlannerRow(page, "CORNER TOL  " + Units.Label, 0, 494, _cfg.CornerTol * uf, "0.#####");

            Section(page, "LIMITS", 560, 322);
            _facet = PlannerRow(page, "FACET ANGLE  °", 560, 362, _cfg.FacetAngle, "0.###");
            _maxRpm = PlannerRow(page, "SPINDLE MAX  RPM", 560, 406, _cfg.SpindleMaxRpm, "0");
            _maxRapidFro = PlannerRow(page, "MAX RAPID FRO  ×", 560, 450, _cfg.MaxRapidFRO, "0.###");
            _hwFro = PlannerRow(page, "HW FRO RANGE  ×", 560, 494, _cfg.HardwareFRORange, "0.###");
        }

        static double AxisX(int i) { return 250 + i * 134; }

        void MachineRow(Panel page, string label, double y, TextBox[] boxes, Func<int, double> get, string fmt)
        {
            MakeLabel(page, label, 0, y + 4, 240, 28, 14, "C8CCD2");
            for (int i = 0; i < HelmSettings.MaxAxes; i++)
                boxes[i] = NumBox(page, AxisX(i), y, get(i).ToString(fmt, CultureInfo.InvariantCulture), 124, MarkMachineDirty);
        }

        TextBox PlannerRow(Panel page, string label, double x, double y, double val, string fmt)
        {
            MakeLabel(page, label, x, y + 4, 230, 28, 14, "C8CCD2");
            return NumBox(page, x + 240, y, val.ToString(fmt, CultureInfo.InvariantCulture), 120, MarkMachineDirty);
        }

        bool ValidateMachine()
        {
            double uf = DisplayFactor;
            double[] counts = new double[HelmSettings.MaxAxes], vel = new double[HelmSettings.MaxAxes], acc = new double[HelmSettings.MaxAxes], jog = new double[HelmSettings.MaxAxes], radius = new double[3];
            double breakAngle, lookahead, collinear, corner, facet, maxRpm, maxRapidFro, hwFro;
            // Every field on the page is parsed before any setting is written, so a bad entry
            // leaves the settings untouched. P1 also rejects zero and negative values.
            for (int i = 0; i < HelmSettings.MaxAxes; i++)
                if (!DblPos(_counts[i], out counts[i]) || !DblPos(_vel[i], out vel[i]) || !DblPos(_acc[i], out acc[i]) || !DblPos(_jog[i], out jog[i])) { MErr(); return false; }
            for (int i = 0; i < 3; i++)
                if (!DblPos(_radius[i], out radius[i])) { MErr(); return false; }
            if (!DblPos(_breakAngle, out breakAngle) || !DblPos(_lookahead, out lookahead) || !DblPos(_collinear, out collinear) || !DblPos(_corner, out corner)
                || !DblPos(_facet, out facet) || !DblPos(_maxRpm, out maxRpm) || !DblPos(_maxRapidFro, out maxRapidFro) || !DblPos(_hwFro, out hwFro))
            { MErr(); return false; }

            for (int i = 0; i < HelmSettings.MaxAxes; i++)
            {
                // Converts back to per-inch storage: 78.74 counts/mm × 25.4 ≈ 2000 counts/in, and
                // 254 mm/s ÷ 25.4 = 10 in/s.
                _cfg.CountsPerInch[i] = counts[i] * uf;
                _cfg.MaxVel[i] = vel[i] / uf;
                _cfg.MaxAccel[i] = acc[i] / uf;
                _cfg.JogSpeed[i] = jog[i] / uf;
            }
            for (int i = 0; i < 3; i++)
            {
                _cfg.DegreesAxis[i] = _degrees[i].Latched;
                _cfg.RadiusABC[i] = radius[i] / uf;
            }
            // Angles, lookahead time, RPM and override factors have no length unit, so they are
            // stored as entered.
            _cfg.BreakAngle = breakAngle;
            _cfg.TPLookahead = lookahead;
            _cfg.CollinearTol = collinear / uf;
            _cfg.CornerTol = corner / uf;
            _cfg.FacetAngle = facet;
            _cfg.SpindleMaxRpm = maxRpm;
            _cfg.MaxRapidFRO = maxRapidFro;
            // The hardware feed-override range is capped at 1.0; an entry of 1.5 is stored as 1.0.
            _cfg.HardwareFRORange = Math.Min(hwFro, MainForm.SafeHardwareFroRangeMax);
            return true;
        }

        void MErr()
        {
            HelmDialog.Alert(this, "TORVEFEN — SETUP", "Invalid machine value",
                "One of the machine values is not a valid positive number. Nothing was saved.", HelmDialog.Tone.Warn);
        }

        // ================= OPTIONS page =================
        HelmButton _unitMm, _unitInch;
        bool _unitChangedPending;
        readonly TextBox[] _stepBox = new TextBox[4];
        HelmButton _optArcsSegs, _optRapidsFeeds, _optToolLen, _optM6Table, _optConfirmExit, _optZeroFixture, _optWarnLimits;
        HelmButton _jogModePct, _jogModeAbs, _jogDefLabel;
        readonly HelmButton[] _jogUnitBtn = new HelmButton[3];
        FlatSlider _jogDefSlider;
        TextBox _jogDefBox;
        string _jogMode, _jogUnits;
        bool _syncingJogRow;

        void BuildOptionsPage()
        {
            var page = NewPage(2);
            Section(page, "DISPLAY UNITS", 0, 0);
            _unitMm = MakeButton(page, "MM", 250, 40, 100, 34, 12, "8A919E", "121418", "141414", "FFB224", "121418", 0);
            _unitInch = MakeButton(page, "INCH", 358, 40, 100, 34, 12, "8A919E", "121418", "141414", "FFB224", "121418", 0);
            _unitMm.Latched = !_cfg.DisplayInch;
            _unitInch.Latched = _cfg.DisplayInch;
            // The two unit buttons act as a pair; the change only takes effect through the
            // confirmation in ValidateOptions.
            _unitMm.Click += (s, e) => { _unitMm.Latched = true; _unitInch.Latched = false; MarkOptionsDirty(); };
            _unitInch.Click += (s, e) => { _unitInch.Latched = true; _unitMm.Latched = false; MarkOptionsDirty(); };
            MakeLabel(page, "the unit for EVERY screen, readout and input — display + input only, motion is unaffected. Usually set once at install; APPLY asks to confirm.", 470, 38, 560, 40, 12, "8A8F98");

            Section(page, "STEP JOG SIZES  " + Units.Label, 0, 96);
            // Step sizes are shown in the current display unit, and ValidateOptions writes them
            // back to that unit's own array.
            double[] steps = _cfg.StepSizesDisplay();
            for (int i = 0; i < 4; i++)
                _stepBox[i] = NumBox(page, 250 + i * 134, 134, steps[i].ToString("0.####", CultureInfo.InvariantCulture), 124, MarkOptionsDirty);

            Section(page, "BEHAVIOR", 0, 196);
            _optArcsSegs = OptionRow(page, "ARCS AS SEGMENTS", 236, _cfg.ArcsToSegs, "trajectory planner converts arcs to line segments");
            _optRapidsFeeds = OptionRow(page, "RAPIDS AS FEEDS", 270, _cfg.RapidsAsFeeds, "run G0 rapids at feed rate (feed override applies)");
            _optToolLen = OptionRow(page, "TOOL LENGTH IMMEDIATELY", 304, _cfg.ToolLengthImmediately, "apply tool length offset as soon as a tool is selected");
            _optM6Table = OptionRow(page, "M6 APPLIES TOOL TABLE", 338, _cfg.ToolTableDoM6, "tool changes (M6) apply the tool-table offsets");
            _optConfirmExit = OptionRow(page, "CONFIRM ON EXIT", 372, _cfg.ConfirmExit, "ask before closing TorveFen");
            _optZeroFixture = OptionRow(page, "ZERO USES FIXTURE OFFSETS", 406, _cfg.ZeroUsingFixtures, "SET/ZERO writes the active fixture (G54…) instead of G92 — the default when homing is configured (homed origins persist); G92 mode suits un-homed / one-clamp / shift-all use");
            _optWarnLimits = OptionRow(page, "WARN IF LIMITS NOT ARMED", 440, _cfg.WarnIfLimitsUnset, "OFF: machines without homing/limit switches start programs with no travel-check warning (the not-homed warning is HOMING → REQUIRE HOMING)");

            Section(page, "JOG SPEED", 0, 478, 240);
            _jogModePct = MakeButton(page, "PERCENTAGE", 250, 486, 128, 34, 11, "8A919E", "121418", "141414", "FFB224", "121418", 0);
            _jogModeAbs = MakeButton(page, "ABSOLUTE", 384, 486, 106, 34, 11, "8A919E", "121418", "141414", "FFB224", "121418", 0);
            var units = new[] { "mm/s", "mm/min", "in/s" };
            for (int i = 0; i < 3; i++)
            {
                _jogUnitBtn[i] = MakeButton(page, units[i], 508 + i * 70, 486, 66, 34, 10, "8A919E", "121418", "141414", "FFB224", "121418", 0);
                int idx = i;
                _jogUnitBtn[i].Click += (s, e) => SetJogUnits(units[idx]);
            }
            _jogDefSlider = new FlatSlider { Accent = Theme.Amber, Ux = (float)_s, BackColor = Theme.Page };
            _jogDefSlider.Bounds = new Rectangle(S(740), S(486), S(200), S(34));
            // Slider moves update only the text and label (a partial sync), not the mode and unit
            // buttons.
            _jogDefSlider.ValueChanged += (s, e) => { SyncJogSpeedRow(false); MarkOptionsDirty(); };
            page.Controls.Add(_jogDefSlider);
            // Typing a number moves the slider. _syncingJogRow stops the text that SyncJogSpeedRow
            // writes from feeding back into the slider. Text that doesn't parse is ignored until
            // it does.
            _jogDefBox = NumBox(page, 948, 487, "", 64, () =>
            {
                if (_syncingJogRow) return;
                double v;
                if (!double.TryParse(_jogDefBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return;
                _syncingJogRow = true;
                _jogDefSlider.Value = v;
                _syncingJogRow = false;
                MarkOptionsDirty();
            });
            _jogDefLabel = MakeLabel(page, "", 1020, 490, 80, 26, 13, "FFB224");
            _jogModePct.Click += (s, e) => SetJogMode("PERCENTAGE");
            _jogModeAbs.Click += (s, e) => SetJogMode("ABSOLUTE");

            _jogMode = _cfg.JogSpeedMode;
            _jogUnits = _cfg.JogSpeedUnits;
            // Sets the slider range and value from the stored mode before the unit fix-ups below,
            // which may rescale it.
            ConfigureJogDefaultSlider();
            if (_cfg.DisplayInch)
            {
                // Inch display allows only in/s. In absolute mode the value is converted through
                // SetJogUnits; in percentage mode only the unit name changes, because a percentage
                // has no unit.
                if (_jogMode == "ABSOLUTE" && _jogUnits != "in/s") SetJogUnits("in/s");
                else _jogUnits = "in/s";
                _jogUnitBtn[0].Visible = false;
                _jogUnitBtn[1].Visible = false;
                _jogUnitBtn[2].Visible = true;
            }
            else
            {
                // Metric display hides in/s. A stored in/s unit is swapped for mm/s in the same
                // way.
                if (_jogUnits == "in/s")
                {
                    if (_jogMode == "ABSOLUTE") SetJogUnits("mm/s");
                    else _jogUnits = "mm/s";
                }
                _jogUnitBtn[0].Visible = true;
                _jogUnitBtn[1].Visible = true;
                _jogUnitBtn[2].Visible = false;
            }
            SyncJogSpeedRow(true);
        }

        /// <summary>
        /// Inches per second in one of the given unit. 1 mm/min = 1/(25.4 × 60) = 1/1524 in/s. Any
        /// name not listed counts as mm/s.
        /// </summary>
        double JogUnitInPerSec(string u)
        {
            if (u == "mm/min") return 1.0 / 1524.0;
            if (u == "in/s") return 1.0;
            return 1.0 / Units.MmPerInch;
        }

        /// <summary>
        /// Slider step for each unit: 10 mm/min, 0.05 in/s or 1 mm/s.
        /// </summary>
        double JogUnitSnap(string u)
        {
            if (u == "mm/min") return 10.0;
            if (u == "in/s") return 0.05;
            return 1.0;
        }

        /// <summary>
        /// The absolute slider's top value is the fastest per-axis jog speed, in the given unit,
        /// over the first 3–6 axes, with a floor of 0.1 in/s. Jog speeds of 2, 2 and 1 in/s give 2
        /// in/s, which is 50.8 mm/s or 3048 mm/min.
        /// </summary>
        double MaxJogAbs(string u)
        {
            double max = 0.1;
            for (int i = 0; i < Math.Max(3, Math.Min(HelmSettings.MaxAxes, _cfg.ActiveAxes)); i++) max = Math.Max(max, _cfg.JogSpeed[i]);
            return max / JogUnitInPerSec(u);
        }

        void SetJogMode(string mode)
        {
            if (_jogMode == mode) return;
            _jogMode = mode;
            ConfigureJogDefaultSlider();
            MarkOptionsDirty();
        }

        void SetJogUnits(string u)
        {
            // Unit changes apply only in absolute mode; the same unit again does nothing.
            if (_jogMode != "ABSOLUTE" || _jogUnits == u) return;
            // The physical speed is captured in in/s before the unit changes, so the same speed is
            // shown in the new unit. For example, 20 mm/s becomes 1200 mm/min, snapped to 10 and
            // capped at the new maximum.
            double inPerSec = _jogDefSlider.Value * JogUnitInPerSec(_jogUnits);
            _jogUnits = u;
            double max = MaxJogAbs(u);
            double snap = JogUnitSnap(u);
            // The slider minimum is 1% of the maximum, but never below 0.01.
            _jogDefSlider.SetFlatLinear(Math.Max(0.01, max / 100), max, snap);
            _jogDefSlider.Value = Math.Min(max, Math.Round(inPerSec / JogUnitInPerSec(u) / snap) * snap);
            SyncJogSpeedRow(true);
            MarkOptionsDirty();
        }

        void ConfigureJogDefaultSlider()
        {
            if (_jogMode == "ABSOLUTE")
            {
                double max = MaxJogAbs(_jogUnits);
                double snap = JogUnitSnap(_jogUnits);
                _jogDefSlider.SetFlatLinear(Math.Max(0.01, max / 100), max, snap);
                // The stored default is reused only if it was saved in this same mode. Otherwise
                // the slider starts at the slow-jog percent of the maximum, for example 25% of
                // 50.8 gives 12.7, which snaps to 13 mm/s.
                double v = _cfg.DefaultJogSpeed > 0 && _cfg.JogSpeedMode == "ABSOLUTE" ? _cfg.DefaultJogSpeed : _cfg.JogSlowPercent / 100.0 * max;
                _jogDefSlider.Value = Math.Min(max, Math.Round(v / snap) * snap);
            }
            else
            {
                _jogDefSlider.SetFlatLinear(1, 100, 1);
                // In percentage mode the slider covers 1–100. A stored percentage is capped at
                // 100.
                _jogDefSlider.Value = _cfg.DefaultJogSpeed > 0 && _cfg.JogSpeedMode == "PERCENTAGE" ? Math.Min(100, _cfg.DefaultJogSpeed) : _cfg.JogSlowPercent;
            }
            SyncJogSpeedRow(true);
        }

        void SyncJogSpeedRow(bool full)
        {
            bool abs = _jogMode == "ABSOLUTE";
            if (full)
            {
                _jogModePct.Latched = !abs;
                _jogModeAbs.Latched = abs;
                var names = new[] { "mm/s", "mm/min", "in/s" };
                for (int i = 0; i < 3; i++)
                {
                    _jogUnitBtn[i].Latched = abs && _jogUnits == names[i];
                    _jogUnitBtn[i].Enabled = abs;
                }
            }
            // A percentage is shown as a rounded whole number. Absolute speeds show two decimals
            // in in/s and whole numbers otherwise.
            string text = !abs
                ? ((int)(_jogDefSlider.Value + 0.5)).ToString(CultureInfo.InvariantCulture)
                : _jogDefSlider.Value.ToString(_jogUnits == "in/s" ? "0.00" : "0", CultureInfo.InvariantCulture);
            // The box isn't rewritten while the user is typing in it, so the caret and any partial
            // entry are kept.
            if (_jogDefBox.Text != text && !_jogDefBox.Focused)
            {
                _syncingJogRow = true;
                _jogDefBox.Text = text;
                _syncingJogRow = false;
            }
            _jogDefLabel.Text = abs ? _jogUnits : "%";
        }

        HelmButton OptionRow(Panel page, string label, double y, bool state, string hint)
        {
            MakeLabel(page, label, 0, y + 4, 240, 28, 14, "C8CCD2");
            var t = Toggle(page, 250, y, state, MarkOptionsDirty);
            MakeLabel(page, hint, 370, y + 4, 660, 26, 12, "8A8F98");
            return t;
        }

        bool ValidateOptions()
        {
            var steps = new double[4];
            for (int i = 0; i < 4; i++)
                if (!DblPos(_stepBox[i], out steps[i]))
                {
                    // Returns before any option is written, so a bad step size leaves every option
                    // unchanged.
                    HelmDialog.Alert(this, "TORVEFEN — SETUP", "Invalid step size", "Step sizes must be positive numbers (mm). Nothing was saved.", HelmDialog.Tone.Warn);
                    return false;
                }
            // Step sizes are stored for the unit they were entered in, before any unit switch
            // below takes effect.
            if (_cfg.DisplayInch) _cfg.StepSizesInch = steps;
            else _cfg.StepSizesMm = steps;

            bool wantInch = _unitInch.Latched;
            // If the switch is refused or cancelled, the buttons revert to the stored unit and the
            // remaining options on this page are still saved.
            if (wantInch != _cfg.DisplayInch && !ConfirmUnitSwitch(wantInch))
            {
                _unitMm.Latched = !_cfg.DisplayInch;
                _unitInch.Latched = _cfg.DisplayInch;
                wantInch = _cfg.DisplayInch;
            }
            _cfg.DisplayInch = wantInch;
            _cfg.ArcsToSegs = _optArcsSegs.Latched;
            _cfg.RapidsAsFeeds = _optRapidsFeeds.Latched;
            _cfg.ToolLengthImmediately = _optToolLen.Latched;
            _cfg.ToolTableDoM6 = _optM6Table.Latched;
            _cfg.ConfirmExit = _optConfirmExit.Latched;
            _cfg.ZeroUsingFixtures = _optZeroFixture.Latched;
            _cfg.WarnIfLimitsUnset = _optWarnLimits.Latched;
            _cfg.JogSpeedMode = _jogMode;
            _cfg.JogSpeedUnits = _jogUnits;
            // The slider value is saved as the default in whichever mode is active. In percentage
            // mode it also becomes the slow-jog percent.
            _cfg.DefaultJogSpeed = _jogDefSlider.Value;
            if (_jogMode == "PERCENTAGE") _cfg.JogSlowPercent = _jogDefSlider.Value;
            return true;
        }

        bool ConfirmUnitSwitch(bool wantInch)
        {
            // The unit can't be switched while a job or MDI move is running.
            if (_m.ActiveRun == RunKind.Job || _m.ActiveRun == RunKind.Mdi)
            {
                HelmDialog.Alert(this, "TORVEFEN — DISPLAY UNITS", "Not while running",
                    "Display units can't be changed while a program or MDI move is running. Stop the job first — nothing else on this page was saved.", HelmDialog.Tone.Warn);
                return false;
            }
            // A unit switch is refused while HOMING or PROBE · LIMITS edits are pending, because
            // those boxes were typed in the old unit and are converted to mm using the current
            // one.
            if (_homingDirty || _probeDirty)
            {
                HelmDialog.Alert(this, "TORVEFEN — DISPLAY UNITS", "Apply other edits first",
                    "You have unsaved HOMING or PROBE·LIMITS changes. APPLY those first, then change the display unit on its own — this keeps machine-limit values exact.", HelmDialog.Tone.Warn);
                return false;
            }
            bool ok = HelmDialog.Confirm(this, "TORVEFEN — DISPLAY UNITS",
                wantInch ? "Switch all displays to inches?" : "Switch all displays to millimetres?",
                "Every screen, readout and input across TorveFen will show and accept " + (wantInch ? "INCHES" : "MILLIMETRES")
                + " from now on. This changes DISPLAY and INPUT only — machine motion, stored work offsets and loaded G-code are unaffected.",
                "OK", HelmDialog.Tone.Warn);
            // The changed event is raised only after Commit has saved everything; see Commit.
            if (ok) _unitChangedPending = true;
            return ok;
        }

        // ================= M-CODES page =================
        DataGridView _mgrid;

        void BuildMcodePage()
        {
            var page = NewPage(3);
            _mgrid = new DataGridView
            {
                Bounds = new Rectangle(0, 0, S(1052), S(470)),
                BackgroundColor = Theme.FromHex("0A0B0C"), BorderStyle = BorderStyle.FixedSingle,
                GridColor = Theme.FromHex("23262B"), EnableHeadersVisualStyles = false,
                RowHeadersVisible = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, SelectionMode = DataGridViewSelectionMode.CellSelect,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = S(34), RowTemplate = { Height = S(26) },
                Font = Theme.OswaldPx((float)(12 * _s), 500, false)
            };
            StyleGrid(_mgrid);
            _mgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "CODE", Width = S(62), ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
            _mgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "LABEL", Width = S(104), SortMode = DataGridViewColumnSortMode.NotSortable });
            var actionCol = new DataGridViewComboBoxColumn { HeaderText = "ACTION", Width = S(160), FlatStyle = FlatStyle.Flat, SortMode = DataGridViewColumnSortMode.NotSortable };
            actionCol.Items.AddRange(McodeAction.TypeNames);
            _mgrid.Columns.Add(actionCol);
            _mgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "THREAD / BIT", Width = S(92), SortMode = DataGridViewColumnSortMode.NotSortable });
            _mgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "VAR", Width = S(70), SortMode = DataGridViewColumnSortMode.NotSortable });
            _mgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "P2", Width = S(56), SortMode = DataGridViewColumnSortMode.NotSortable });
            _mgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "P3", Width = S(56), SortMode = DataGridViewColumnSortMode.NotSortable });
            _mgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "P4", Width = S(56), SortMode = DataGridViewColumnSortMode.NotSortable });
            _mgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "KEY", Width = S(56), SortMode = DataGridViewColumnSortMode.NotSortable });
            _mgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "C PROGRAM FILE  (relative to \"C Programs\")", Width = S(330), SortMode = DataGridViewColumnSortMode.NotSortable });
            page.Controls.Add(_mgrid);
            _mgrid.CellValueChanged += (s, e) => MarkMcodesDirty();
            _mgrid.CurrentCellDirtyStateChanged += (s, e) => { if (_mgrid.IsCurrentCellDirty) _mgrid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            // Swallowing DataError keeps an action name that isn't in the combo's list from
            // raising the grid's default error dialog.
            _mgrid.DataError += (s, e) => { };
            MakeLabel(page, "BTN rows are user buttons: give one a LABEL and it appears on the machine row next to CYCLE START (START shrinks to fit; up to 4 buttons). KEY = hotkey virtual-key code (120 = F9). Program actions run a KFLOP C program on THREAD passing the value in persist VAR — change with care.", 0, 482, 1052, 44, 12, "8A8F98");
            LoadMcodes();
        }

        void LoadMcodes()
        {
            _mgrid.Rows.Clear();
            foreach (var a in _cfg.Mcodes)
            {
                // Button entries are numbered from 11, so an entry with Index 11 shows as BTN1.
                // Other entries show their own name.
                string code = a.IsButton ? "BTN" + (a.Index - 10) : a.Name;
                string label = a.IsButton ? a.Name : "";
                string key = a.IsButton && a.Hotkey > 0 ? a.Hotkey.ToString(CultureInfo.InvariantCulture) : "";
                int ri = _mgrid.Rows.Add(code, label, McodeAction.TypeName(a.ActionType), NumS(a.P0), NumS(a.P1), NumS(a.P2), NumS(a.P3), NumS(a.P4), key, a.File);
                _mgrid.Rows[ri].Tag = a;
                if (!a.IsButton)
                {
                    // Only button rows have an editable label and hotkey. M-code rows keep their
                    // name.
                    _mgrid.Rows[ri].Cells[1].ReadOnly = true;
                    _mgrid.Rows[ri].Cells[8].ReadOnly = true;
                }
            }
        }

        static string NumS(double v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }

        bool ValidateMcodes()
        {
            foreach (DataGridViewRow r in _mgrid.Rows)
            {
                var a = r.Tag as McodeAction;
                // Rows without a McodeAction tag are skipped.
                if (a == null) continue;
                double p0, p1, p2, p3, p4;
                // Values are written into each action as its row passes. A bad row stops the loop;
                // Commit then puts back the rows before it.
                if (!NumOK(r, 3, out p0) || !NumOK(r, 4, out p1) || !NumOK(r, 5, out p2) || !NumOK(r, 6, out p3) || !NumOK(r, 7, out p4))
                {
                    HelmDialog.Alert(this, "TORVEFEN — SETUP", "Invalid M-code value", "The " + Convert.ToString(r.Cells[0].Value)
                        + " row has a value that is not a number. Nothing was saved.", HelmDialog.Tone.Warn);
                    return false;
                }
                a.ActionType = McodeAction.TypeFromName(Convert.ToString(r.Cells[2].Value));
                a.P0 = p0; a.P1 = p1; a.P2 = p2; a.P3 = p3; a.P4 = p4;
                a.File = (Convert.ToString(r.Cells[9].Value) ?? "").Trim();
                if (a.IsButton)
                {
                    a.Name = (Convert.ToString(r.Cells[1].Value) ?? "").Trim();
                    int k;
                    string key = (Convert.ToString(r.Cells[8].Value) ?? "").Trim();
                    // A blank or non-numeric key is stored as −1, meaning no hotkey.
                    a.Hotkey = key.Length > 0 && int.TryParse(key, out k) ? k : -1;
                }
            }
            return true;
        }

        static bool NumOK(DataGridViewRow r, int col, out double v)
        {
            string s = (Convert.ToString(r.Cells[col].Value) ?? "").Trim();
            // An empty parameter cell counts as 0 rather than an error.
            if (s.Length == 0) { v = 0; return true; }
            return double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        // ================= WIRING page =================
        readonly TextBox[] _chan = new TextBox[HelmSettings.MaxAxes];
        TextBox _servo, _bitSpOn, _bitSpDir, _bitVac, _bitDust, _bitAck, _tcThread, _installDir, _gcodeDir;

        void BuildWiringPage()
        {
            var page = NewPage(4);
            // The title gives the channel rules that ValidateWiring enforces.
            Section(page, "AXIS → KFLOP CHANNEL   (0–7, -1 = axis not installed)", 0, 0, 540);
            for (int i = 0; i < HelmSettings.MaxAxes; i++)
            {
                MakeLabel(page, HelmSettings.AxisNames[i] + " CHANNEL", 0, 40 + i * 42 + 4, 200, 28, 14, "C8CCD2");
                _chan[i] = NumBox(page, 200, 40 + i * 42, _cfg.AxisChannel[i].ToString(CultureInfo.InvariantCulture), 120, MarkWiringDirty);
            }
            MakeLabel(page, "STOP / E-STOP CHANNELS", 0, 296, 200, 28, 14, "C8CCD2");
            _servo = NumBox(page, 200, 292, string.Join(",", Array.ConvertAll(_cfg.ServoChannels, x => x.ToString(CultureInfo.InvariantCulture))), 160, MarkWiringDirty);
            _servo.TextAlign = HorizontalAlignment.Left;

            Section(page, "IO / SPINDLE BITS", 560, 0);
            _bitSpOn = WireBit(page, "SPINDLE ON  bit", 40, _cfg.BitSpindleOn);
            _bitSpDir = WireBit(page, "SPINDLE DIR  bit", 84, _cfg.BitSpindleDir);
            _bitVac = WireBit(page, "VACUUM  bit", 128, _cfg.BitVacuum);
            _bitDust = WireBit(page, "DUST EXTRACT  bit", 172, _cfg.BitDust);
            _bitAck = WireBit(page, "TOOL-CHANGE ACK  bit", 216, _cfg.BitToolChangeAck);
            _tcThread = WireBit(page, "TOOL-CHANGE  thread", 260, _cfg.ToolChangeThread);

            Section(page, "PATHS", 560, 322);
            MakeLabel(page, "KMOTION INSTALL", 560, 366, 200, 28, 14, "C8CCD2");
            _installDir = NumBox(page, 560, 396, _cfg.KMotionInstallDir, 380, MarkWiringDirty);
            _installDir.TextAlign = HorizontalAlignment.Left;
            MakeButton(page, "…", 948, 396, 40, 32, 15, "C8CCD2", "1D2025", "E9EAEC", "2C3138", "2E3238", 1)
                .Click += (s, e) => { var p = PickFolder(_installDir.Text); if (p != null) _installDir.Text = p; };
            MakeLabel(page, "G-CODE FOLDER", 560, 440, 200, 28, 14, "C8CCD2");
            _gcodeDir = NumBox(page, 560, 470, _cfg.GCodeDir, 380, MarkWiringDirty);
            _gcodeDir.TextAlign = HorizontalAlignment.Left;
            MakeButton(page, "…", 948, 470, 40, 32, 15, "C8CCD2", "1D2025", "E9EAEC", "2C3138", "2E3238", 1)
                .Click += (s, e) => { var p = PickFolder(_gcodeDir.Text); if (p != null) _gcodeDir.Text = p; };
            MakeButton(page, "IMPORT FROM KMOTIONCNC…", 560, 522, 428, 40, 14, "FFB224", "1D2025", "FFD37A", "2C3138", "6A5210", 1)
                .Click += (s, e) => RunKMotionImport();

            MakeLabel(page, "The KFLOP has 8 servo channels (0–7); a channel is a motor output, an axis is a\nG-code letter. Up to 6 axes (X…C — the KMotion .NET interpreter limit) can each\nuse any channel. Channels that are not axes (gantry slaves, closed-loop spindle)\nstill exist: list every channel that STOP / E-STOP / enable must act on above —\non this machine 0,1,2,3 includes the Y-gantry slave ch1, which follows ch0.\nIO bits are Kanalog outputs (144–167). Channel-map and path changes need a restart.", 0, 340, 540, 170, 12, "8A8F98");
        }

        TextBox WireBit(Panel page, string label, double y, int val)
        {
            MakeLabel(page, label, 560, y + 4, 220, 28, 14, "C8CCD2");
            return NumBox(page, 790, y, val.ToString(CultureInfo.InvariantCulture), 100, MarkWiringDirty);
        }

        string PickFolder(string start)
        {
            using (var dlg = new FolderBrowserDialog())
            {
                try { if (Directory.Exists(start)) dlg.SelectedPath = start; } catch { }
                return dlg.ShowDialog(this) == DialogResult.OK ? dlg.SelectedPath : null;
            }
        }

        void RunKMotionImport()
        {
            string install = _installDir.Text.Trim();
            if (install.Length == 0 || KMotionImport.FindConfig(install) == null)
            {
                var found = KMotionImport.FindInstalls();
                if (found.Count == 0)
                {
                    HelmDialog.Alert(this, "TORVEFEN — IMPORT", "No KMotionCNC setup found",
                        "No KMotion install with a KMotion\\Data\\GCodeConfigCNC.txt was found on this PC.\nSet the KMOTION INSTALL path above to the install you use and try again.", HelmDialog.Tone.Warn);
                    return;
                }
                // With no usable path typed in, the first install found is used, and the user is
                // told which one when there are several.
                install = found[0];
                if (found.Count > 1)
                    HelmDialog.Alert(this, "TORVEFEN — IMPORT", found.Count + " KMotion installs found",
                        "Importing from:  " + install + "\n\nTo use another, set the KMOTION INSTALL path above to it first and press IMPORT again.", HelmDialog.Tone.Warn);
            }
            var result = KMotionImport.Parse(install);
            if (result == null)
            {
                HelmDialog.Alert(this, "TORVEFEN — IMPORT", "Could not read the setup", install + " has no readable GCodeConfigCNC.txt.", HelmDialog.Tone.Warn);
                return;
            }
            if (!HelmDialog.Confirm(this, "TORVEFEN — IMPORT", "Import the KMotionCNC machine setup?",
                    "From:  " + result.ConfigPath + "\n\nThis imports axis counts / velocities / accelerations, trajectory-planner parameters, the full M-code & button action table, the axis→channel map and gantry slaves (from the INIT program), the tool table and the work offsets (emc.var). Matching TorveFen settings are OVERWRITTEN; replaced data files are backed up under Data\\import-backup-…  Soft limits you have already set are never touched.",
                    "IMPORT", HelmDialog.Tone.Warn)) return;
            string summary;
            // Import writes into the settings directly and saves them at once, without going
            // through the page dirty flags or APPLY. The open pages still show the values from
            // before the import.
            try { summary = KMotionImport.Apply(result, _cfg, _cfg.DataDir); }
            catch (Exception ex) { HelmDialog.Alert(this, "TORVEFEN — IMPORT", "Import failed", ex.Message, HelmDialog.Tone.Danger); return; }
            _cfg.SaveOverrides();
            // Errors while pushing to the controller are swallowed; the closing message tells the
            // user to restart.
            try { _m.ReapplyWiring(); _m.ApplyLiveConfig(); } catch { }
            StartupLog.Write("import: KMotionCNC setup imported from " + install);
            HelmDialog.Alert(this, "TORVEFEN — IMPORT", "KMotionCNC setup imported",
                summary + "\n\nRESTART TorveFen now — axis-map and offset changes load at startup.", HelmDialog.Tone.Confirm);
            Close();
        }

        bool ValidateWiring()
        {
            var chan = new int[HelmSettings.MaxAxes];
            for (int i = 0; i < HelmSettings.MaxAxes; i++)
                if (!int.TryParse(_chan[i].Text.Trim(), out chan[i]) || (i < 3 && chan[i] < 0 || chan[i] < -1)) { WErr(); return false; }
            var servo = new List<int>();
            // Empty entries are skipped, so "0,,1," gives 0 and 1. At least one channel must
            // remain.
            foreach (var part in _servo.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int ch;
                if (!int.TryParse(part.Trim(), out ch) || ch < 0) { WErr(); return false; }
                servo.Add(ch);
            }
            if (servo.Count == 0) { WErr(); return false; }
            int spOn, spDir, vac, dust, ack, tcThread;
            if (!Bit(_bitSpOn, out spOn) || !Bit(_bitSpDir, out spDir) || !Bit(_bitVac, out vac) || !Bit(_bitDust, out dust)
                || !Bit(_bitAck, out ack) || !int.TryParse(_tcThread.Text.Trim(), out tcThread) || tcThread < 0)
            { WErr(); return false; }

            _cfg.AxisChannel = chan;
            _cfg.ServoChannels = servo.ToArray();
            _cfg.BitSpindleOn = spOn;
            _cfg.BitSpindleDir = spDir;
            _cfg.BitVacuum = vac;
            _cfg.BitDust = dust;
            _cfg.BitToolChangeAck = ack;
            _cfg.ToolChangeThread = tcThread;
            // A blank path keeps the stored one instead of clearing it.
            if (_installDir.Text.Trim().Length > 0) _cfg.KMotionInstallDir = _installDir.Text.Trim();
            if (_gcodeDir.Text.Trim().Length > 0) _cfg.GCodeDir = _gcodeDir.Text.Trim();
            return true;
        }

        /// <summary>
        /// I/O bit numbers must be within 0–1055.
        /// </summary>
        static bool Bit(TextBox t, out int v) { return int.TryParse(t.Text.Trim(), out v) && v >= 0 && v <= 1055; }

        void WErr()
        {
            HelmDialog.Alert(this, "TORVEFEN — SETUP", "Invalid wiring value",
                "One of the wiring values is invalid (X/Y/Z channels must be ≥ 0; A/B/C may be -1). Nothing was saved.", HelmDialog.Tone.Warn);
        }

        // ================= HOMING page =================
        DataGridView _hgrid;
        TextBox _homeThread, _homedVar, _wdThread, _wdVar, _homeFast, _homeSlow, _homeBackoff, _homePark;
        HelmButton _wdAdvanced, _wdThreadLbl, _wdVarLbl;
        HelmButton _homeRequired, _wdOn, _homeActiveLow, _confirmHoming, _zeroOnHome;

        void BuildHomingPage()
        {
            var page = NewPage(5);
            Section(page, "HOMING — PER AXIS   (enable an axis and describe its switch)", 0, 0, 820);
            BuildHomeGrid(page);

            Section(page, "APPROACH", 0, 284);
            MakeLabel(page, "SWITCH ACTIVE LOW", 0, 328, 200, 24, 13, "C8CCD2");
            _homeActiveLow = Toggle(page, 210, 324, _cfg.HomeSwitchActiveLow, MarkHomingDirty);
            _homeFast = NumSpeed(page, "FAST", 330, 320, 110, _cfg.HomeFastMmSec, false);
            _homeSlow = NumSpeed(page, "SLOW", 452, 320, 110, _cfg.HomeSlowMmSec, false);
            _homeBackoff = NumLen(page, "BACK-OFF", 574, 320, 110, _cfg.HomeBackoffMm);
            _homePark = NumLen(page, "PARK", 696, 320, 110, _cfg.HomeParkMm);
            MakeLabel(page, "Built-in homing does a fast then slow two-stage approach, parks off the switch and sets machine zero.\nThe HOME button homes all enabled axes SIMULTANEOUSLY (any that fault or time out stop them all).\nA gantry: enable the master axis and set its SLAVE CH (the slave follows and is zeroed with it).\nCUSTOM PROGRAM overrides the built-in for that axis (your own KFLOP homing .c, rel to \"C Programs\").", 0, 370, 820, 90, 11, "8A8F98");
            MakeLabel(page, "Commissioning a new machine? The live home-switch read-out (polarity, stale-read test)\nis under DIAG on the nav rail — it commands no motion.", 0, 484, 820, 44, 11, "8A8F98");

            Section(page, "OPTIONS", 828, 0, 224);
            _homeThread = HomeNum(page, "HOME THREAD 1–7", 40, _cfg.HomeThread);
            _homedVar = HomeNum(page, "HOMED VAR (-1=auto)", 110, _cfg.HomedVar);
            _homeRequired = OptToggle(page, "REQUIRE HOMING", 182, _cfg.HomeRequired);
            _confirmHoming = OptToggle(page, "CONFIRM HOMING", 224, _cfg.ConfirmHoming);
            _zeroOnHome = OptToggle(page, "ZERO DRO ON HOME", 266, _cfg.ZeroWorkOffsetOnHome);

            Section(page, "JOG DEAD-MAN WATCHDOG", 828, 314, 224);
            _wdOn = OptToggle(page, "WATCHDOG", 356, _cfg.JogWatchdog);
            _wdAdvanced = MakeButton(page, "ADVANCED…", 828, 398, 150, 30, 10, "8A919E", "121418", "141414", "FFB224", "121418", 0);
            _wdThreadLbl = MakeLabel(page, "WD THREAD 1–7", 828, 398, 220, 22, 12, "9AA0A8");
            _wdThread = NumBox(page, 828, 422, _cfg.JogWatchdogThread.ToString(CultureInfo.InvariantCulture), 150, MarkHomingDirty);
            _wdVarLbl = MakeLabel(page, "HEARTBEAT VAR 0–199", 828, 468, 220, 22, 12, "9AA0A8");
            _wdVar = NumBox(page, 828, 492, _cfg.JogWatchdogVar.ToString(CultureInfo.InvariantCulture), 150, MarkHomingDirty);
            _wdThreadLbl.Visible = _wdThread.Visible = _wdVarLbl.Visible = _wdVar.Visible = false;
            _wdAdvanced.Click += (s, e) =>
            {
                _wdAdvanced.Visible = false;
                _wdThreadLbl.Visible = _wdThread.Visible = _wdVarLbl.Visible = _wdVar.Visible = true;
            };
        }

        HelmButton OptToggle(Panel page, string label, double y, bool state)
        {
            MakeLabel(page, label, 828, y + 6, 122, 24, 11, "AAB1BD").SpacingEm = 0.5f;
            return Toggle(page, 952, y, state, MarkHomingDirty);
        }

        void BuildHomeGrid(Panel page)
        {
            _hgrid = new DataGridView
            {
                Bounds = new Rectangle(0, S(34), S(810), S(240)), ScrollBars = ScrollBars.None,
                BackgroundColor = Theme.FromHex("0A0B0C"), BorderStyle = BorderStyle.FixedSingle,
                GridColor = Theme.FromHex("23262B"), EnableHeadersVisualStyles = false,
                RowHeadersVisible = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, SelectionMode = DataGridViewSelectionMode.CellSelect,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = S(34), RowTemplate = { Height = S(34) },
                Font = Theme.OswaldPx((float)(12 * _s), 500, false)
            };
            StyleGrid(_hgrid);
            _hgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "AXIS", Width = S(70), ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
            _hgrid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "HOME", Width = S(70), SortMode = DataGridViewColumnSortMode.NotSortable });
            _hgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "SWITCH BIT", Width = S(120), SortMode = DataGridViewColumnSortMode.NotSortable });
            var dirCol = new DataGridViewComboBoxColumn { HeaderText = "SEEK DIR", Width = S(110), SortMode = DataGridViewColumnSortMode.NotSortable,
                FlatStyle = FlatStyle.Flat, DisplayStyle = DataGridViewComboBoxDisplayStyle.Nothing };
            dirCol.Items.Add("DRO + (up)");
            dirCol.Items.Add("DRO - (down)");
            _hgrid.Columns.Add(dirCol);
            _hgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "SLAVE CH (-1 none)", Width = S(150), SortMode = DataGridViewColumnSortMode.NotSortable });
            _hgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "CUSTOM PROGRAM  (optional — overrides built-in)", Width = S(288), SortMode = DataGridViewColumnSortMode.NotSortable });
            page.Controls.Add(_hgrid);

            for (int i = 0; i < HelmSettings.MaxAxes; i++)
            {
                // The switch-bit cell is left blank when no bit is set (−1). A seek direction ≥ 0
                // shows as "+".
                int ri = _hgrid.Rows.Add(HelmSettings.AxisNames[i], _cfg.HomeAxisEnabled[i],
                    _cfg.HomeBit[i] >= 0 ? _cfg.HomeBit[i].ToString(CultureInfo.InvariantCulture) : "",
                    _cfg.HomeDir[i] >= 0 ? "DRO + (up)" : "DRO - (down)",
                    _cfg.HomeSlaveCh[i].ToString(CultureInfo.InvariantCulture), _cfg.HomeProgram[i] ?? "");
                // Axes with no channel are greyed out. ValidateHoming refuses to enable them.
                bool installed = _cfg.AxisChannel[i] >= 0;
                _hgrid.Rows[ri].Cells[0].Style.ForeColor = installed ? Theme.Amber : Theme.FromHex("5A6270");
                if (!installed) _hgrid.Rows[ri].DefaultCellStyle.ForeColor = Theme.FromHex("5A6270");
            }

            _hgrid.CellPainting += (s2, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.Graphics == null) return;
                if (e.ColumnIndex == 1)
                {
                    // flat check box
                    using (var bg = new SolidBrush((e.State & DataGridViewElementStates.Selected) != 0 ? e.CellStyle.SelectionBackColor : e.CellStyle.BackColor))
                        e.Graphics.FillRectangle(bg, e.CellBounds);
                    e.Paint(e.ClipBounds, DataGridViewPaintParts.Border);
                    int size = S(16);
                    var box = new Rectangle(e.CellBounds.X + (e.CellBounds.Width - size) / 2, e.CellBounds.Y + (e.CellBounds.Height - size) / 2, size, size);
                    using (var pen = new Pen(Theme.BorderCol)) e.Graphics.DrawRectangle(pen, box);
                    // The check value may arrive as a bool or as the string "True", depending on
                    // how it was set.
                    bool on = e.Value is bool ? (bool)e.Value : Convert.ToString(e.Value) == "True";
                    if (on)
                        using (var fill = new SolidBrush(Theme.Amber)) e.Graphics.FillRectangle(fill, Rectangle.Inflate(box, -S(4), -S(4)));
                    e.Handled = true;
                    return;
                }
                // This column only gets the arrow drawn on top; the default painting from
                // StyleGrid still runs first.
                if (e.ColumnIndex == 3)
                {
                    // drop-down arrow
                    int cy = e.CellBounds.Top + e.CellBounds.Height / 2;
                    int rx = e.CellBounds.Right - S(10);
                    var tri = new[] { new Point(rx - S(8), cy - S(2)), new Point(rx, cy - S(2)), new Point(rx - S(4), cy + S(3)) };
                    using (var br = new SolidBrush(Theme.TextMutedC)) e.Graphics.FillPolygon(br, tri);
                }
            };
            _hgrid.CellValueChanged += (s, e) => MarkHomingDirty();
            _hgrid.CurrentCellDirtyStateChanged += (s, e) => { if (_hgrid.IsCurrentCellDirty) _hgrid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            _hgrid.DataError += (s, e) => { };
        }

        TextBox NumAt(Panel page, string label, double x, double y, double w, string val, Action markDirty = null)
        {
            MakeLabel(page, label, x, y, w + 10, 22, 12, "9AA0A8");
            return NumBox(page, x, y + 24, val, w, markDirty ?? new Action(MarkHomingDirty));
        }

        /// <summary>
        /// Display values are converted to mm for storage: 2 in becomes 50.8 mm. Values already in
        /// mm pass through unchanged.
        /// </summary>
        static double ToMmU(double disp) { return Units.Inch ? disp * Units.MmPerInch : disp; }

        TextBox NumLen(Panel page, string baseLabel, double x, double y, double w, double mmVal, Action dirty = null)
        {
            // Stored mm values are shown in the display unit: 25.4 mm shows as 1 in.
            return NumAt(page, baseLabel + "  " + Units.Label, x, y, w, Fmt(Units.Inch ? mmVal / Units.MmPerInch : mmVal), dirty);
        }

        TextBox NumSpeed(Panel page, string baseLabel, double x, double y, double w, double mmSpeed, bool perMin, Action dirty = null)
        {
            string unit = Units.Inch ? (perMin ? "in/min" : "in/s") : (perMin ? "mm/min" : "mm/s");
            return NumAt(page, baseLabel + "  " + unit, x, y, w, Fmt(Units.Inch ? mmSpeed / Units.MmPerInch : mmSpeed), dirty);
        }

        TextBox HomeNum(Panel page, string label, double y, int val)
        {
            MakeLabel(page, label, 828, y, 220, 22, 12, "9AA0A8");
            return NumBox(page, 828, y + 24, val.ToString(CultureInfo.InvariantCulture), 150, MarkHomingDirty);
        }

        static string Fmt(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        bool ValidateHoming()
        {
            int homeThread, homedVar, wdThread, wdVar;
            // Homing and watchdog threads must be 1–7. The homed var may be −1 (auto) up to 199;
            // the heartbeat var must be 0–199.
            if (!int.TryParse(_homeThread.Text.Trim(), out homeThread) || homeThread < 1 || homeThread > 7
                || !int.TryParse(_homedVar.Text.Trim(), out homedVar) || homedVar < -1 || homedVar > 199
                || !int.TryParse(_wdThread.Text.Trim(), out wdThread) || wdThread < 1 || wdThread > 7
                || !int.TryParse(_wdVar.Text.Trim(), out wdVar) || wdVar < 0 || wdVar > 199)
            { HErr("Threads must be 1–7, homed var -1–199, heartbeat var 0–199."); return false; }
            // The threads only have to differ while the watchdog is on.
            if (_wdOn.Latched && wdThread == homeThread) { HErr("The jog watchdog and homing must use DIFFERENT KFLOP threads."); return false; }
            // A homed var of −1 (auto) is exempt from the clash check.
            if (homedVar >= 0 && homedVar == wdVar) { HErr("The homed var and the watchdog heartbeat var must differ."); return false; }

            double fast, slow, backoff, park;
            if (!DblPos(_homeFast, out fast) || !DblPos(_homeSlow, out slow) || !DblPos(_homeBackoff, out backoff) || !DblPos(_homePark, out park))
            { HErr("Approach speeds and distances must be positive numbers (mm/s and mm)."); return false; }
            // From here on, speeds and distances are in mm and mm/s.
            fast = ToMmU(fast); slow = ToMmU(slow); backoff = ToMmU(backoff); park = ToMmU(park);

            var enabled = new bool[HelmSettings.MaxAxes];
            var bit = new int[HelmSettings.MaxAxes];
            var dir = new int[HelmSettings.MaxAxes];
            var slave = new int[HelmSettings.MaxAxes];
            var prog = new string[HelmSettings.MaxAxes];
            for (int i = 0; i < HelmSettings.MaxAxes; i++)
            {
                var r = _hgrid.Rows[i];
                // Reads the check box in either its string or its bool form.
                enabled[i] = Convert.ToString(r.Cells[1].Value) == "True" || r.Cells[1].Value is bool && (bool)r.Cells[1].Value;
                prog[i] = (Convert.ToString(r.Cells[5].Value) ?? "").Trim();
                string bitS = (Convert.ToString(r.Cells[2].Value) ?? "").Trim();
                string dirS = (Convert.ToString(r.Cells[3].Value) ?? "").Trim();
                string slaveS = (Convert.ToString(r.Cells[4].Value) ?? "").Trim();
                // The direction is taken from the "-" in the combo text. A blank cell counts as +.
                dir[i] = dirS.Contains("-") ? -1 : 1;
                slave[i] = -1;
                if (slaveS.Length > 0 && !int.TryParse(slaveS, out slave[i]))
                { HErr(HelmSettings.AxisNames[i] + ": SLAVE CH must be an integer (-1 for none)."); return false; }
                bit[i] = -1;
                // A blank switch bit means none (−1). Whether a blank is allowed depends on the
                // enable check below.
                if (bitS.Length > 0 && (!int.TryParse(bitS, out bit[i]) || bit[i] < 0))
                { HErr(HelmSettings.AxisNames[i] + ": SWITCH BIT must be a non-negative integer."); return false; }
                if (enabled[i] && prog[i].Length == 0 && bit[i] < 0)
                { HErr(HelmSettings.AxisNames[i] + ": enable needs a SWITCH BIT (or a CUSTOM PROGRAM)."); return false; }
                if (enabled[i] && _cfg.AxisChannel[i] < 0)
                { HErr(HelmSettings.AxisNames[i] + " has no channel (WIRING tab) — can't home it."); return false; }
            }

            // The homing speed limit is the slowest MaxVel among enabled axes that use built-in
            // homing, converted from in/s to mm/s: 4 in/s gives 101.6 mm/s. Axes with a custom
            // program are not counted. With no such axis there is no limit.
            double maxMmSec = double.MaxValue;
            for (int i = 0; i < HelmSettings.MaxAxes; i++)
                if (enabled[i] && prog[i].Length == 0 && _cfg.MaxVel[i] > 0) maxMmSec = Math.Min(maxMmSec, _cfg.MaxVel[i] * Units.MmPerInch);
            if (maxMmSec < double.MaxValue && (fast > maxMmSec || slow > maxMmSec))
            {
                HErr("FAST/SLOW are in mm per SECOND (not mm/min). The maximum here is " + maxMmSec.ToString("0", CultureInfo.InvariantCulture)
                    + " mm/s — the slowest homing axis's MAX VELOCITY (MACHINE tab).");
                return false;
            }
            // Speeds equal to each other are allowed.
            if (slow > fast) { HErr("SLOW must not exceed FAST — SLOW is the careful final approach, FAST the long travel."); return false; }

            for (int i = 0; i < HelmSettings.MaxAxes; i++)
            {
                _cfg.HomeAxisEnabled[i] = enabled[i];
                _cfg.HomeBit[i] = bit[i];
                _cfg.HomeDir[i] = dir[i];
                _cfg.HomeSlaveCh[i] = slave[i];
                _cfg.HomeProgram[i] = prog[i];
            }
            _cfg.HomeSwitchActiveLow = _homeActiveLow.Latched;
            _cfg.HomeFastMmSec = fast;
            _cfg.HomeSlowMmSec = slow;
            _cfg.HomeBackoffMm = backoff;
            _cfg.HomeParkMm = park;
            _cfg.HomeThread = homeThread;
            _cfg.HomedVar = homedVar;
            _cfg.HomeRequired = _homeRequired.Latched;
            _cfg.ConfirmHoming = _confirmHoming.Latched;
            _cfg.ZeroWorkOffsetOnHome = _zeroOnHome.Latched;
            _cfg.JogWatchdog = _wdOn.Latched;
            _cfg.JogWatchdogThread = wdThread;
            _cfg.JogWatchdogVar = wdVar;
            return true;
        }

        // ================= PROBE · LIMITS page =================
        readonly TextBox[] _slMin = new TextBox[HelmSettings.MaxAxes], _slMax = new TextBox[HelmSettings.MaxAxes];
        TextBox _prBit, _prFeed, _prMaxDist, _prRetract, _prPlate, _prSafeZ, _prPlunge, _tpX, _tpY, _tpZ, _zFloorVal, _zFloorPct;
        HelmButton _prActiveLow, _tpSet, _prTravelCheck, _zFloorOn;

        void BuildProbeLimitsPage()
        {
            var page = NewPage(6);
            Section(page, "SOFT LIMITS   (machine " + Units.Label + " — set slightly INSIDE true mechanical travel)", 0, 0, 700);
            MakeLabel(page, "Pushed to the KFLOP on connect. Axes that home arm only once HOMED (the machine frame only exists then). MAX must exceed MIN; leave 0 / 0 = no limit for that axis.", 0, 30, 1052, 26, 11, "8A8F98");
            MakeLabel(page, "AXIS", 0, 60, 60, 24, 12, "8A919E");
            MakeLabel(page, "MIN " + Units.Label, 250, 60, 100, 24, 12, "8A919E");
            MakeLabel(page, "MAX " + Units.Label, 384, 60, 100, 24, 12, "8A919E");
            MakeLabel(page, "AXIS", 540, 60, 60, 24, 12, "8A919E");
            MakeLabel(page, "MIN " + Units.Label, 750, 60, 100, 24, 12, "8A919E");
            MakeLabel(page, "MAX " + Units.Label, 884, 60, 100, 24, 12, "8A919E");
            for (int i = 0; i < HelmSettings.MaxAxes; i++)
            {
                // Axes 0–2 go in the left column and 3–5 in the right, three rows each.
                double x = i / 3 == 0 ? 0 : 540;
                double y = 88 + (i % 3) * 36;
                bool installed = _cfg.AxisChannel[i] >= 0;
                MakeLabel(page, HelmSettings.AxisNames[i] + (installed ? "" : "  (not installed)"), x, y + 4, 240, 28, 13, installed ? "C8CCD2" : "5A6270");
                _slMin[i] = NumBox(page, x + 250, y, Fmt(Units.Inch ? _cfg.SoftLimitMinMm[i] / Units.MmPerInch : _cfg.SoftLimitMinMm[i]), 118, MarkProbeDirty);
                _slMax[i] = NumBox(page, x + 384, y, Fmt(Units.Inch ? _cfg.SoftLimitMaxMm[i] / Units.MmPerInch : _cfg.SoftLimitMaxMm[i]), 118, MarkProbeDirty);
                // Limits for an uninstalled axis can't be edited and are not checked for MIN ≤
                // MAX.
                if (!installed) { _slMin[i].Enabled = false; _slMax[i].Enabled = false; }
            }
            MakeLabel(page, "SAFE-TRAVEL GATE (ALL STARTS)", 0, 204, 330, 24, 13, "C8CCD2");
            _prTravelCheck = Toggle(page, 344, 200, _cfg.TravelCheckEnabled, MarkProbeDirty);
            MakeLabel(page, "REFUSES out-of-travel jobs and gates STEP / resume / MDI / GO\nagainst these limits — OFF disables all of it", 460, 196, 592, 40, 11, "8A8F98");

            Section(page, "Z PROBE / TOUCH-OFF", 0, 236);
            MakeLabel(page, "PROBE INPUT BIT (-1 = off)", 0, 280, 240, 24, 13, "C8CCD2");
            _prBit = NumBox(page, 250, 276, _cfg.ProbeBit.ToString(CultureInfo.InvariantCulture), 100, MarkProbeDirty);
            MakeLabel(page, "CONTACT READS LOW", 384, 280, 190, 24, 13, "C8CCD2");
            _prActiveLow = Toggle(page, 578, 276, _cfg.ProbeActiveLow, MarkProbeDirty);
            _prFeed = NumSpeed(page, "PROBE FEED", 0, 320, 110, _cfg.ProbeFeedMmMin, true, MarkProbeDirty);
            _prMaxDist = NumLen(page, "MAX SEARCH", 134, 320, 110, _cfg.ProbeMaxDistMm, MarkProbeDirty);
            _prRetract = NumLen(page, "RETRACT", 268, 320, 110, _cfg.ProbeRetractMm, MarkProbeDirty);
            _prPlate = NumLen(page, "PLATE THICKNESS", 402, 320, 130, _cfg.ProbePlateThickMm, MarkProbeDirty);
            _prSafeZ = NumLen(page, "SAFE Z mach", 556, 320, 120, _cfg.SafeZMachineMm, MarkProbeDirty);
            _prPlunge = NumSpeed(page, "RESUME PLUNGE", 700, 320, 160, _cfg.ReapproachPlungeFeedMmMin, true, MarkProbeDirty);
            MakeLabel(page, "Touch-off: plate ON the spoilboard → probe down → work Z0 = contact − plate (Z0 at BED height by design: a wrong stock thickness costs a shallow cut, never a trenched bed). SAFE Z is the machine-frame height every re-approach retracts to first.", 0, 372, 1052, 40, 11, "8A8F98");

            Section(page, "TOOL-LENGTH PROBE   (fixed plate position, machine " + Units.Label + ")", 0, 424, 640);
            _tpX = NumLen(page, "PROBE X", 0, 464, 110, _cfg.ToolProbeXMm, MarkProbeDirty);
            _tpY = NumLen(page, "PROBE Y", 134, 464, 110, _cfg.ToolProbeYMm, MarkProbeDirty);
            _tpZ = NumLen(page, "SEARCH START Z", 268, 464, 120, _cfg.ToolProbeStartZMm, MarkProbeDirty);
            MakeLabel(page, "POSITION SET", 412, 464, 120, 22, 12, "9AA0A8");
            _tpSet = Toggle(page, 412, 488, _cfg.ToolProbeSet, MarkProbeDirty);
            MakeLabel(page, "Per-tool PROBE buttons (tool table) use this: insert tool →\nZ to SAFE Z → rapid to PROBE X/Y → down to START Z → probe →\nLENGTH = contact (machine frame) → back to SAFE Z.\nRequires homing — lengths need a repeatable machine frame.", 540, 448, 500, 82, 11, "8A8F98");

            Section(page, "Z FLOOR — BED GUARD   (work " + Units.Label + ", relative to YOUR Z zero)", 0, 544, 700);
            MakeLabel(page, "ENABLED", 0, 588, 110, 24, 13, "C8CCD2");
            _zFloorOn = Toggle(page, 120, 584, _cfg.ZFloorEnabled, MarkProbeDirty);
            _zFloorVal = NumLen(page, "FLOOR work", 240, 584, 130, _cfg.ZFloorWorkMm, MarkProbeDirty);
            _zFloorPct = NumAt(page, "BELOW-FLOOR JOG %", 400, 584, 130, Fmt(_cfg.ZFloorCrossPercent), MarkProbeDirty);
            MakeLabel(page, "Jogging glides to a stop AT this work-Z (usually 0 or -0.04);\nMDI/GO/programs below it are refused. Arms once Z is zeroed —\nre-zero after tool swaps. BELOW-FLOOR JOG: release, then press\nDOWN again to descend below at this % of the Z jog speed.", 560, 578, 492, 88, 11, "8A8F98");
        }

        bool ValidateProbeLimits()
        {
            var min = new double[HelmSettings.MaxAxes];
            var max = new double[HelmSettings.MaxAxes];
            for (int i = 0; i < HelmSettings.MaxAxes; i++)
            {
                if (!Dbl(_slMin[i], out min[i]) || !Dbl(_slMax[i], out max[i]))
                { PErr(HelmSettings.AxisNames[i] + " soft limits must be numbers (machine mm)."); return false; }
                min[i] = ToMmU(min[i]);
                max[i] = ToMmU(max[i]);
                // MIN equal to MAX is allowed; 0 / 0 means no limit for that axis.
                if (_cfg.AxisChannel[i] >= 0 && max[i] < min[i])
                { PErr(HelmSettings.AxisNames[i] + ": soft limit MAX must not be below MIN."); return false; }
            }
            int probeBit;
            if (!int.TryParse(_prBit.Text.Trim(), out probeBit) || probeBit < -1 || probeBit > 1055)
            { PErr("PROBE INPUT BIT must be a bit number (or -1 for none)."); return false; }
            double feed, maxDist, retract, plate, safeZ, plunge, tpX, tpY, tpZ, floor, floorPct;
            if (!DblPos(_prFeed, out feed) || !DblPos(_prMaxDist, out maxDist) || !DblPos(_prRetract, out retract) || !DblPos(_prPlunge, out plunge))
            { PErr("Probe feed, max search, retract and plunge feed must be positive numbers."); return false; }
            feed = ToMmU(feed); maxDist = ToMmU(maxDist); retract = ToMmU(retract); plunge = ToMmU(plunge);
            // Plate thickness may be zero, unlike the feeds and distances above.
            if (!Dbl(_prPlate, out plate) || plate < 0) { PErr("Plate thickness must be zero or positive (mm)."); return false; }
            plate = ToMmU(plate);
            if (!Dbl(_prSafeZ, out safeZ) || !Dbl(_tpX, out tpX) || !Dbl(_tpY, out tpY) || !Dbl(_tpZ, out tpZ))
            { PErr("Safe Z and the tool-probe position must be numbers (machine mm)."); return false; }
            safeZ = ToMmU(safeZ); tpX = ToMmU(tpX); tpY = ToMmU(tpY); tpZ = ToMmU(tpZ);
            // The start-height check applies only once the probe position is marked as set.
            if (_tpSet.Latched && tpZ > safeZ)
            { PErr("SEARCH START Z is above SAFE Z — the search must start at or below the safe height."); return false; }
            if (!Dbl(_zFloorVal, out floor))
            { PErr("Z FLOOR must be a number (work mm — usually 0 or slightly negative, e.g. -0.04)."); return false; }
            floor = ToMmU(floor);
            // The range check runs after the conversion to mm, so it is always −50 to 5 mm. An
            // inch entry of 0.25 becomes 6.35 mm and is rejected.
            if (_zFloorOn.Latched && (floor > 5 || floor < -50))
            { PErr("Z FLOOR " + Fmt(floor) + " looks wrong — it is WORK mm around your Z zero (e.g. -0.04)."); return false; }
            // The below-floor jog percent must be 1–100, even when the floor is disabled.
            if (!Dbl(_zFloorPct, out floorPct) || floorPct < 1 || floorPct > 100)
            { PErr("BELOW-FLOOR JOG must be a percent of the Z jog speed, 1–100 (e.g. 10)."); return false; }

            for (int i = 0; i < HelmSettings.MaxAxes; i++)
            {
                _cfg.SoftLimitMinMm[i] = min[i];
                _cfg.SoftLimitMaxMm[i] = max[i];
            }
            _cfg.ZFloorEnabled = _zFloorOn.Latched;
            _cfg.ZFloorWorkMm = floor;
            _cfg.ZFloorCrossPercent = floorPct;
            _cfg.ProbeBit = probeBit;
            _cfg.ProbeActiveLow = _prActiveLow.Latched;
            _cfg.ProbeFeedMmMin = feed;
            _cfg.ProbeMaxDistMm = maxDist;
            _cfg.ProbeRetractMm = retract;
            _cfg.ProbePlateThickMm = plate;
            _cfg.SafeZMachineMm = safeZ;
            _cfg.TravelCheckEnabled = _prTravelCheck.Latched;
            _cfg.ReapproachPlungeFeedMmMin = plunge;
            _cfg.ToolProbeXMm = tpX;
            _cfg.ToolProbeYMm = tpY;
            _cfg.ToolProbeStartZMm = tpZ;
            _cfg.ToolProbeSet = _tpSet.Latched;
            return true;
        }

        void PErr(string msg)
        {
            HelmDialog.Alert(this, "TORVEFEN — SETUP", "Check the probe / limit settings", msg, HelmDialog.Tone.Warn);
        }

        static bool Dbl(TextBox t, out double v)
        {
            return double.TryParse(t.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        public bool ProbeRequested { get; private set; }

        void OpenProbe()
        {
            // Switch probing needs the KFLOP controller and saved settings. The request is handed
            // to the caller through ProbeRequested.
            if (!(_m is KflopController)) { HErr("The switch probe needs the KFLOP controller."); return; }
            if (AnyDirty) { HErr("Press APPLY first — the probe watches the saved settings."); return; }
            ProbeRequested = true;
            Close();
        }

        void HErr(string msg)
        {
            HelmDialog.Alert(this, "TORVEFEN — SETUP", "Check the homing settings", msg, HelmDialog.Tone.Warn);
        }

        static bool DblPos(TextBox t, out double v)
        {
            // A comma is turned into a point so "1,5" reads as 1.5. The value must be strictly
            // positive.
            return double.TryParse(t.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0;
        }

        // ---------------- actions ----------------

        HelmButton _btnApply, _btnSaveClose;

        void BuildActionButtons()
        {
            Controls.Add(new Panel { BackColor = Theme.Seam, Bounds = new Rectangle(0, S(812), S(1100), 1) });
            _btnApply = MakeButton(this, "APPLY", 724, 812, 150, 46, 12, "AAB1BD", "16181D", "E7EAF0", "1E2128", "16181D", 0);
            _btnApply.Click += (s, e) => { if (Commit()) UpdateDirtyButtons(); };
            _btnSaveClose = MakeButton(this, "SAVE & CLOSE", 886, 812, 190, 46, 12, "FFB224", "221B0F", "FFB224", "3B2C11", "785617", 1);
            _btnSaveClose.Click += (s, e) => { if (Commit()) Close(); };
        }

        bool Commit()
        {
            // With nothing dirty, succeeds without writing or pushing anything.
            if (!AnyDirty) return true;
            List<ToolRow> tools = null;
            // Pages are validated in tab order, and the first failure opens its tab. The machine,
            // options, M-code, wiring, homing and probe validators write into the settings as they
            // pass, so a failure puts back what the pages before it wrote: a refused APPLY leaves
            // nothing in memory that a later save could write.
            var undo = SettingsUndo();
            if (_toolsDirty && !ValidateTools(out tools)) { SelectTab(0); return false; }
            if (_machineDirty && !ValidateMachine()) { SelectTab(1); return Undo(undo); }
            if (_optionsDirty && !ValidateOptions()) { SelectTab(2); return Undo(undo); }
            if (_mcodesDirty && !ValidateMcodes()) { SelectTab(3); return Undo(undo); }
            if (_wiringDirty && !ValidateWiring()) { SelectTab(4); return Undo(undo); }
            if (_homingDirty && !ValidateHoming()) { SelectTab(5); return Undo(undo); }
            if (_probeDirty && !ValidateProbeLimits()) { SelectTab(6); return Undo(undo); }
            // Tool edits alone go to Tool.tbl and the controller, not to the saved settings.
            bool reapply = _machineDirty || _optionsDirty || _mcodesDirty || _wiringDirty || _homingDirty || _probeDirty;
            try
            {
                if (_toolsDirty)
                {
                    // Tools are saved to file before being pushed, so the file holds the table
                    // even if the push throws.
                    ToolTableFile.Save(Path.Combine(_cfg.DataDir, "Tool.tbl"), tools);
                    _m.PushToolTable(tools);
                }
                if (reapply) _cfg.SaveOverrides();
                // Only the live config, wiring or soft limits affected by the dirty pages are
                // pushed.
                if (_machineDirty || _optionsDirty) _m.ApplyLiveConfig();
                if (_mcodesDirty || _wiringDirty || _homingDirty) _m.ReapplyWiring();
                if (_probeDirty) _m.PushSoftLimits();
            }
            catch (Exception ex) { HelmDialog.Alert(this, "TORVEFEN — SETUP", "Save failed", ex.Message, HelmDialog.Tone.Warn); return false; }

            // The flags are cleared only after every write and push succeeded. A failure keeps
            // them set, so APPLY can be retried.
            _toolsDirty = _machineDirty = _optionsDirty = _mcodesDirty = _wiringDirty = _homingDirty = _probeDirty = false;
            // Listeners hear of a unit change only after the new unit has been saved.
            if (_unitChangedPending) { _unitChangedPending = false; Units.RaiseChanged(); Close(); return true; }
            // Reloading the grids under _loading keeps their change events from marking the pages
            // dirty again.
            _loading = true;
            LoadTools();
            LoadMcodes();
            _loading = false;
            UpdateDirtyButtons();   // SAVE & CLOSE must not look live after a successful apply
            return true;
        }

        // What the validators may write, to be put back when a later page refuses the APPLY: every
        // public field of the settings and of each M-code action (an array also by its contents),
        // and the unit switch a confirmed OPTIONS page left pending.
        List<Action> SettingsUndo()
        {
            var undo = new List<Action> { () => _unitChangedPending = false };
            foreach (object o in new List<object>(_cfg.Mcodes) { _cfg })
                foreach (var f in o.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    object v = f.GetValue(o);
                    var a = v as Array;
                    var copy = a != null ? (Array)a.Clone() : null;
                    undo.Add(() => { f.SetValue(o, v); if (a != null) Array.Copy(copy, a, a.Length); });
                }
            return undo;
        }

        // Puts the settings back and answers false, so a refused page's line stays one return.
        static bool Undo(List<Action> undo) { undo.ForEach(u => u()); return false; }

        // Shared by CLOSE and ESC.
        void CloseWithPrompt()
        {
            // Closing with pending edits asks first. Declining keeps the dialog open with the
            // edits intact.
            if (AnyDirty && !HelmDialog.Confirm(this, "TORVEFEN — SETUP", "Discard unsaved changes?",
                    "There are edits that have not been applied. Closing now throws them away.", "DISCARD", HelmDialog.Tone.Warn)) return;
            Close();
        }

        void UpdateDirtyButtons()
        {
            if (_btnApply != null) _btnApply.Enabled = AnyDirty;
            if (_btnSaveClose != null) _btnSaveClose.Enabled = AnyDirty;
        }
    }
}
