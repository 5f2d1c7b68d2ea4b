// TorveFen :: Controls/ToolsScreenForm.cs
// The TOOLS dashboard: the tool table (Tool.tbl) laid out as a spreadsheet, one
// row per pocket. The table is edited in SETTINGS → TOOL TABLE; here it's the
// "where is everything" view — slot, T number, diameter, length (metric), the
// comment, and the per-tool length state.
//
// Lengths and diameters are stored in inches; the grid shows mm.

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>TOOLS screen.</summary>
    public sealed class ToolsScreenForm : FeatureScreenBase
    {
        readonly HelmSettings _cfg;
        /// <summary>
        /// A null snapshot or a callback that throws makes CurrentSlot return −1.
        /// </summary>
        readonly Func<MachineSnapshot> _snap;
        /// <summary>
        /// Called with the pocket slot of the row whose PROBE button was pressed.
        /// </summary>
        readonly Action<int> _probeTool;
        readonly Func<bool> _canProbe;

        Panel _listPanel;
        HelmButton _countLbl;
        /// <summary>
        /// One entry per tool row drawn. OnTick restyles rows through these without rebuilding the
        /// grid.
        /// </summary>
        readonly List<ToolGridRow> _rows = new List<ToolGridRow>();

        /// <summary>
        /// Starts different from −1, the "unknown" value, so the first tick does not skip the
        /// update. RebuildRows then overwrites it with the painted value.
        /// </summary>
        int _lastCurrent = -2;   // so the first tick paints the current slot
        bool _lastCanProbe;

        /// <summary>
        /// Column offsets in design units, measured from the row's left edge. ColSlot also serves
        /// as the right-hand padding. The status and probe columns have fixed widths and are
        /// positioned from the right.
        /// </summary>
        const double ColSlot = 14, ColT = 92, ColDia = 170, ColLen = 320, ColComment = 470,
                     ColStatusW = 180, ColProbeW = 110;

        public ToolsScreenForm(Form owner, HelmSettings cfg, Func<MachineSnapshot> snap,
            Action<int> probeTool, Func<bool> canProbe, Rectangle screenBounds, Action<string> log)
            : base("TOOLS", "tool table — lengths are per-insertion, re-probe after every tool change",
                   screenBounds, log, 1000)
        {
            _cfg = cfg;
            _snap = snap;
            _probeTool = probeTool;
            _canProbe = canProbe;
            BuildUi();
            TouchInput.EnableTree(this);
        }

        // -- Build ------------------------------------------------------------

        void BuildUi()
        {
            // 18-unit margin on both sides of the grid.
            double l = 18, w = DW - 36;
            double bottomY = DH - 56;

            // Column headers.
            Lbl("SLOT", l + ColSlot, 62, 70, 20, 10f, Theme.TextLabel, 700, 1.2f, HAlign.Left);
            // Each header sits at l plus the same offset the row paints its cell at, because the
            // list panel also starts at l.
            Lbl("T#", l + ColT, 62, 60, 20, 10f, Theme.TextLabel, 700, 1.2f, HAlign.Left);
            Lbl("DIAMETER", l + ColDia, 62, 130, 20, 10f, Theme.TextLabel, 700, 1.2f, HAlign.Left);
            Lbl("LENGTH", l + ColLen, 62, 130, 20, 10f, Theme.TextLabel, 700, 1.2f, HAlign.Left);
            Lbl("COMMENT", l + ColComment, 62, 200, 20, 10f, Theme.TextLabel, 700, 1.2f, HAlign.Left);
            // Placed from the right edge, past the probe column and padding, so it lines up with
            // the state column that each row computes from its own width.
            Lbl("LENGTH STATUS", 0, 62, ColStatusW, 20, 10f, Theme.TextLabel, 700, 1.2f, HAlign.Left)
                .Bounds = new Rectangle(S(l + w - 12 - ColProbeW - ColSlot - ColStatusW), S(62),
                                        S(ColStatusW), S(20));

            // The list fills the space down to 10 units above the footer line.
            _listPanel = MakeListPanel(l, 88, w, bottomY - 88 - 10);

            _countLbl = Lbl("", l, bottomY + 2, 400, 22, 10.5f, Theme.TextFaint);
            // A right-aligned hint that shares the footer line with the tool count on the left.
            Lbl("Edit the table in SETTINGS → TOOL TABLE.   Lengths and diameters are stored in inches; shown here in mm.",
                l + ColLen, bottomY + 2, DW - l - 340, 22, 10f, Theme.TextMutedC, 400, 0.3f, HAlign.Right);
        }

        // -- Refresh ----------------------------------------------------------

        protected override void RefreshContent()
        {
            // Every refresh reloads the table from disk and rebuilds all the rows.
            RebuildRows();
        }

        protected override void OnTick()
        {
            // Rows are touched only when the current slot or the probe gate differs from the last
            // painted values; otherwise the tick returns at once.
            int cur = CurrentSlot();
            bool can = CanProbeSafe();
            if (cur == _lastCurrent && can == _lastCanProbe)
                return;
            _lastCurrent = cur;
            _lastCanProbe = can;
            foreach (ToolGridRow tr in _rows)
            {
                // The probe buttons on every row follow the single gate value.
                tr.Probe.Enabled = can;
                // The spindle's current pocket stays amber-latched on the grid.
                bool isCurrent = tr.Slot == cur;
                Color want = isCurrent ? Theme.Amber : Color.Empty;
                // Only rows entering or leaving the current slot repaint.
                if (tr.Row.BarColor != want)
                {
                    tr.Row.BarColor = want;
                    tr.Row.PrimaryColor = isCurrent ? Theme.AmberBright : Theme.TextPrimary;
                    tr.Row.Invalidate();
                }
            }
        }

        // -- Helpers ----------------------------------------------------------

        /// <summary>The slot the spindle is using right now, or -1 when unknown.</summary>
        int CurrentSlot()
        {
            try { MachineSnapshot s = _snap(); return s != null ? s.ToolSlot : -1; }
            catch { return -1; }
        }

        /// <summary>True when a tool probe may start right now.</summary>
        bool CanProbeSafe()
        {
            // A throwing gate counts as "cannot probe".
            try { return _canProbe(); }
            catch { return false; }
        }

        /// <summary>Inches → "12.7 mm"; zero shows as a dash.</summary>
        static string Mm(double inches)
        {
            // Values within 1e-9 of zero show a dash. Otherwise up to three decimals are shown,
            // trailing zeros dropped, with a point as the separator in any culture.
            if (Math.Abs(inches) < 1e-9) return "—";
            return (inches * Units.MmPerInch).ToString("0.###", CultureInfo.InvariantCulture) + " mm";
        }

        // -- List -------------------------------------------------------------

        void RebuildRows()
        {
            _rows.Clear();
            _listPanel.SuspendLayout();
            // The children are copied to an array and the collection is cleared before disposing
            // them, so disposal never walks a collection that is shrinking under it.
            Control[] old = new Control[_listPanel.Controls.Count];
            _listPanel.Controls.CopyTo(old, 0);
            _listPanel.Controls.Clear();
            foreach (Control c in old) c.Dispose();
            // Each rebuild starts scrolled to the top.
            _listPanel.AutoScrollPosition = new Point(0, 0);

            List<ToolRow> tools = null;
            string err = null;
            // The tool table is read from Tool.tbl in the data directory, again on every refresh.
            string path = System.IO.Path.Combine(_cfg.DataDir, "Tool.tbl");
            // Any exception from loading is shown in the list instead of rows.
            try { tools = ToolTableFile.Load(path); }
            catch (Exception ex) { err = ex.Message; }

            // A read error, a null result and an empty table all show one message. The footer
            // shows the path alone on error and "0 tools · path" otherwise.
            if (err != null || tools == null || tools.Count == 0)
            {
                HelmButton empty = new HelmButton();
                empty.Text = err != null ? "Could not read the tool table:\n" + err
                             : "The tool table is empty —\nadd tools in SETTINGS → TOOL TABLE.";
                empty.IsLabel = true; empty.Align = HAlign.Center;
                empty.TextN = Theme.TextMutedC; empty.TextH = Theme.TextMutedC;
                empty.BackN = Color.Empty; empty.BackColor = Theme.BgPanelDeep;
                empty.Weight = 500; empty.SpacingEm = 0.3f;
                empty.TextPx = 11 * _ux; empty.Ux = _ux; empty.BorderPx = 0;
                empty.Bounds = new Rectangle(0, S(20), _listPanel.ClientSize.Width, S(70));
                _listPanel.Controls.Add(empty);
                // _rows is already empty on this path, so OnTick has no rows to restyle.
                _listPanel.ResumeLayout();
                FeatureScreenBase.SetLabel(_countLbl, err != null ? path : "0 tools   ·   " + path, Theme.TextFaint);
                return;
            }

            // Seeds the tick cache with the values these rows are painted with, so the next tick
            // does not repeat the work.
            int current = CurrentSlot();
            bool canProbe = CanProbeSafe();
            _lastCurrent = current;
            _lastCanProbe = canProbe;

            int rowH = S(46);
            // Rows are narrowed by the scrollbar width once their total height exceeds the panel.
            bool scroll = tools.Count * rowH > _listPanel.ClientSize.Height;
            int rowW = _listPanel.ClientSize.Width - (scroll ? SystemInformation.VerticalScrollBarWidth : 0);

            // Column widths, for the row's own painting.
            int statusW = S(ColStatusW);
            int probeW = S(ColProbeW);
            // ColSlot doubles as the gap between the probe button and the row's right edge.
            int padRight = S(ColSlot);
            int btnH = S(34);

            for (int i = 0; i < tools.Count; i++)
            {
                ToolRow t = tools[i];

                // State text + colour.
                string st = ToolLengthState.Describe(t.Slot, t.Length);
                // The colour is chosen from the start of the state text: PROBED is green, STALE is
                // bright amber, and anything else is faint.
                Color sc;
                if (st.StartsWith("PROBED"))      sc = Theme.RunGreenLight;
                else if (st.StartsWith("STALE"))   sc = Theme.AmberBright;
                else                               sc = Theme.TextFaint;

                bool cur = t.Slot == current;

                ToolTableRowControl rw = new ToolTableRowControl();
                rw.Ux = _ux;
                rw.Alt = (i & 1) == 1;
                // "You are here" — the spindle's current pocket wears the amber
                // latch bar.
                rw.BarColor = cur ? Theme.Amber : Color.Empty;
                // The current pocket also gets a bright amber slot number. OnTick keeps this and
                // the bar in step afterwards.
                rw.PrimaryColor = cur ? Theme.AmberBright : Theme.TextPrimary;
                rw.Slot = t.Slot.ToString(CultureInfo.InvariantCulture);
                rw.TNo = "T" + t.Id.ToString(CultureInfo.InvariantCulture);
                rw.Dia = Mm(t.Diameter);
                rw.Len = Mm(t.Length);
                rw.Comment = t.Comment ?? "";
                rw.Status = st;
                rw.StatusColor = sc;
                rw.StatusWPx = statusW;
                // Reserves the probe button's width plus padding on the right, so the state column
                // ends before the button.
                rw.RightPadPx = probeW + padRight;
                rw.ColSlotPx = S(ColSlot);
                rw.ColTPx = S(ColT);
                rw.ColDiaPx = S(ColDia);
                rw.ColLenPx = S(ColLen);
                rw.ColCommentPx = S(ColComment);
                rw.Bounds = new Rectangle(0, i * rowH, rowW, rowH);

                HelmButton pb = new HelmButton();
                pb.Text = "PROBE";
                pb.Weight = 700; pb.SpacingEm = 1.0f;
                pb.TextPx = 10 * _ux; pb.Ux = _ux;
                pb.BackColor = Theme.BgPanelDeep;
                pb.BackN = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.12);
                pb.BackH = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.20);
                pb.TextN = Theme.Amber; pb.TextH = Theme.Amber;
                pb.BorderN = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.45);
                // Uses the same gate value just cached into _lastCanProbe.
                pb.Enabled = canProbe;
                // A copy per iteration, so each button probes its own slot.
                int slot = t.Slot;
                pb.Click += delegate { _probeTool(slot); };
                // The button is right-aligned, 10 units in from the row edge, and centred
                // vertically: (rowH − btnH) / 2.
                pb.Bounds = new Rectangle(rowW - probeW - S(10), (rowH - btnH) / 2,
                                          probeW, btnH);
                // The button is a child of the row, so it scrolls and is disposed with it.
                rw.Controls.Add(pb);

                _listPanel.Controls.Add(rw);
                _rows.Add(new ToolGridRow { Slot = slot, Row = rw, Probe = pb });
            }

            _listPanel.ResumeLayout();
            TouchInput.EnableTree(_listPanel);
            FeatureScreenBase.SetLabel(_countLbl,
                tools.Count.ToString(CultureInfo.InvariantCulture) + " tool" +
                (tools.Count == 1 ? "" : "s") + "   ·   " + path, Theme.TextFaint);
        }

        /// <summary>
        /// Links a slot number to its painted row and probe button, so OnTick can restyle both.
        /// </summary>
        sealed class ToolGridRow
        {
            public int Slot;
            public ListRow Row;
            public HelmButton Probe;
        }
    }

    /// <summary>
    /// A tool-table row. Paints its own cells, with the length state
    /// left-aligned in its own column and colour.
    /// </summary>
    internal sealed class ToolTableRowControl : ListRow
    {
        /// <summary>
        /// The cell strings arrive already formatted by the screen and are drawn as they are.
        /// </summary>
        public string Slot = "";
        public string TNo = "";
        public string Dia = "";
        public string Len = "";
        public string Comment = "";
        public string Status = "";
        public Color StatusColor = Theme.TextFaint;
        /// <summary>
        /// Pixel width of the state column. The screen replaces this default with its scaled value.
        /// </summary>
        public int StatusWPx = 140;

        /// <summary>
        /// Pixel left edges of each column. Each cell gets the gap to the next edge minus 6 pixels.
        /// </summary>
        public int ColSlotPx, ColTPx, ColDiaPx, ColLenPx, ColCommentPx;

        /// <summary>
        /// The fonts are created on first paint at the Ux in effect then and are kept afterwards; a
        /// later change to Ux does not rebuild them.
        /// </summary>
        Font _fCell, _fComment;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only fonts this row created are disposed, and only when disposing explicitly.
                if (_fCell != null) _fCell.Dispose();
                if (_fComment != null) _fComment.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            if (_fCell == null) _fCell = Theme.OswaldPx(13f * Ux, 500, false);
            if (_fComment == null) _fComment = Theme.BarlowPx(11f * Ux, 500);

            // The state column ends at Width − RightPadPx − 10·Ux. E.g. with Width 1000,
            // RightPadPx 124 and Ux 1, it spans from 686 to 866.
            int rightEdge = Width - RightPadPx - (int)(10 * Ux);
            RectangleF stateR = new RectangleF(rightEdge - StatusWPx, 0, StatusWPx, Height);

            // Each cell is clipped to the gap before the next, so a long comment
            // never runs under the state column or the probe button.
            Cell(g, Slot, ColSlotPx, ColTPx - ColSlotPx - 6, PrimaryColor, _fCell);
            Cell(g, TNo, ColTPx, ColDiaPx - ColTPx - 6, Theme.TextSecondary, _fCell);
            Cell(g, Dia, ColDiaPx, ColLenPx - ColDiaPx - 6, Theme.TextPrimary, _fCell);
            Cell(g, Len, ColLenPx, ColCommentPx - ColLenPx - 6, Theme.TextPrimary, _fCell);
            // The comment runs up to 12·Ux before the state column. With the figures above and a
            // comment edge of 470, its width is 686 − 470 − 12 = 204.
            Cell(g, Comment, ColCommentPx, (int)stateR.Left - ColCommentPx - (int)(12 * Ux),
                 Theme.TextSecondary, _fComment);

            // The state text is clipped to its own column; ResetClip then restores the full paint
            // area.
            g.SetClip(stateR);
            Tx.DrawIn(g, Status, _fComment, StatusColor, stateR, HAlign.Left,
                      0.3f * Ux, 0);
            g.ResetClip();
        }

        void Cell(Graphics g, string text, int x, int w, Color col, Font f)
        {
            // Empty text is skipped. So is a width of 4 pixels or less, which is what a narrow row
            // with crowded columns produces.
            if (string.IsNullOrEmpty(text) || w <= 4)
                return;
            RectangleF r = new RectangleF(x, 0, w, Height);
            // The clip is set per cell so an over-long value is cut at its column boundary, then
            // cleared so the next cell starts unclipped.
            g.SetClip(r);
            Tx.DrawIn(g, text, f, col, r, HAlign.Left, 0.3f * Ux, 0);
            g.ResetClip();
        }
    }
}
