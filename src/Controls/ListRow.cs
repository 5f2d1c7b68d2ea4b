/*
 * Draws one list row entirely by hand. The background follows alternation, then selection or
 * hover, and an optional accent bar marks the left edge. Primary and secondary text are clipped to
 * a left region, and two right-aligned meta columns end just before RightPadPx. Callers set the
 * public fields and Bounds, and every size is scaled by Ux at paint time. Fonts are created on the
 * first paint and released in Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// One self-painted list row: a primary cell, a secondary cell, and two fixed right-aligned meta columns.
    /// The text cells are clipped so they never run into the meta columns.
    /// </summary>
    internal class ListRow : Control
    {
        /// <summary>
        /// Multiplies every font size, column width and padding used in painting.
        /// </summary>
        public float Ux = 1f;
        public int RightPadPx;                    // columns sit left of this (clears a row button)
        public string Primary = "", Sub = "", Col1 = "", Col2 = "";
        public float Col1W = 100f, Col2W = 150f;  // widths in Ux-units
        public bool Alt, Selected;
        public Color BarColor = Color.Empty;      // when not empty: a 4px accent bar on the left
        public Color PrimaryColor = Theme.TextPrimary;

        private bool _hover;
        private Font _fMain, _fSub, _fMeta;       // created on first paint, disposed with the row

        public ListRow()
        {
            // With UserPaint and double buffering, OnPaint draws everything flicker-free, and
            // ResizeRedraw repaints the row on every size change.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
        }

        /// <summary>
        /// The hover flag only tints the background; Invalidate triggers that repaint.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_fMain != null) _fMain.Dispose();
                if (_fSub != null) _fSub.Dispose();
                if (_fMeta != null) _fMeta.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Tx.Prep(g);
            // Fonts are built once at the Ux in effect on the first paint; changing Ux afterwards
            // does not resize them.
            if (_fMain == null) _fMain = Theme.OswaldPx(13f * Ux, 500, false);
            if (_fSub == null) _fSub = Theme.BarlowPx(11f * Ux, 500);
            if (_fMeta == null) _fMeta = Theme.OswaldPx(11f * Ux, 500, false);

            Color back = Alt ? Theme.BgPanel : Theme.BgPanelDeep;
            // Selection takes precedence over hover.
            if (Selected) back = Theme.Over(back, Theme.Amber, 0.10);
            else if (_hover) back = Theme.Over(back, Theme.TextPrimary, 0.03);
            using (SolidBrush bb = new SolidBrush(back)) g.FillRectangle(bb, ClientRectangle);
            if (Selected) using (Pen p = new Pen(Theme.Over(back, Theme.Amber, 0.5))) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);

            // Example at Ux 1: the text starts at 12 px, or at 16 px when a bar is drawn.
            int pad = (int)(12 * Ux);
            if (!BarColor.IsEmpty)
            {
                using (SolidBrush bb = new SolidBrush(BarColor))
                    g.FillRectangle(bb, 0, 0, Math.Max(2, (int)(4 * Ux)), Height);
                pad += (int)(4 * Ux);
            }

            int w2 = (int)(Col2W * Ux), w1 = (int)(Col1W * Ux);
            // Example: Width 600, RightPadPx 94, Ux 1 gives rightEdge 496, so Col2 spans 346–496
            // and Col1 spans 246–346.
            int rightEdge = Width - RightPadPx - (int)(10 * Ux);
            RectangleF c2 = new RectangleF(rightEdge - w2, 0, w2, Height);
            RectangleF c1 = new RectangleF(rightEdge - w2 - w1, 0, w1, Height);

            // When either meta column has text, the text region stops 8 units before Col1's left
            // edge; otherwise it runs all the way to rightEdge.
            float textRight = (Col1.Length > 0 || Col2.Length > 0) ? c1.Left - 8 * Ux : rightEdge;
            // The text region is kept at least 10 px wide.
            RectangleF tr = new RectangleF(pad, 0, Math.Max(10, textRight - pad), Height);
            // Clipping cuts off long primary or secondary text instead of letting it overlap the
            // meta columns.
            g.SetClip(tr);
            SizeF pm = Tx.Measure(g, Primary, _fMain, 0.5f * Ux);
            Tx.Draw(g, Primary, _fMain, PrimaryColor, tr.Left, (Height - pm.Height) / 2, 0.5f * Ux);
            if (Sub.Length > 0)
            {
                SizeF ss = Tx.Measure(g, Sub, _fSub, 0.3f * Ux);
                // The secondary text begins 12 units after the measured width of the primary text.
                Tx.Draw(g, Sub, _fSub, Theme.TextMutedC, tr.Left + pm.Width + 12 * Ux, (Height - ss.Height) / 2, 0.3f * Ux);
            }
            // The clip is reset because the meta columns lie outside the text region.
            g.ResetClip();

            if (Col1.Length > 0) Tx.DrawIn(g, Col1, _fMeta, Theme.TextSecondary, c1, HAlign.Right, 0.3f * Ux, 0);
            if (Col2.Length > 0) Tx.DrawIn(g, Col2, _fMeta, Theme.TextMutedC, c2, HAlign.Right, 0.3f * Ux, 0);

            using (Pen sp = new Pen(Theme.Seam)) g.DrawLine(sp, 0, Height - 1, Width, Height - 1);
        }
    }
}
