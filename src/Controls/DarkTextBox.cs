/*
 * Wraps a borderless WinForms TextBox in a control that paints its own dark background and a
 * one-pixel frame, which turns amber while the inner box has focus. Text, alignment, focus, key
 * presses and text changes pass through to or from the inner box. The inner box is laid out again
 * whenever the font or the control size changes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorveFen.Controls {

    public class DarkTextBox : Control {
        private readonly TextBox _tb;
        public float Ux = 1f;

        public DarkTextBox() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // The wrapper is left out of the tab order, and OnGotFocus hands any focus it does get
            // to the inner box.
            TabStop = false;
            _tb = new TextBox { BorderStyle = BorderStyle.None, BackColor = Theme.BgPanelDeep, ForeColor = Theme.TextPrimary, TextAlign = HorizontalAlignment.Center };
            // Repainting on each focus change lets OnPaint choose between the amber and the normal
            // border colour.
            _tb.GotFocus += (a, b) => Invalidate();
            _tb.LostFocus += (a, b) => Invalidate();
            _tb.KeyDown += (s, e) => OnKeyDown(e);
            // Edits in the inner box are raised as this control's TextChanged, which is what the
            // forms subscribe to.
            _tb.TextChanged += (s, e) => OnTextChanged(e);
            Controls.Add(_tb);
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); _tb.Focus(); }
        public override string Text { get { return _tb.Text; } set { _tb.Text = value; } }
        public HorizontalAlignment TextAlign { get { return _tb.TextAlign; } set { _tb.TextAlign = value; } }

        public void SetFontPx(float px) {
            _tb.Font = Theme.OswaldPx(px, 500, false);
            // A new font changes PreferredHeight, so the inner box has to be laid out again.
            LayoutInner();
        }

        private void LayoutInner() {
            // Border width is Ux rounded to the nearest whole number, but at least 1, and the
            // padding adds it to 6·Ux; at Ux 1.5 that gives bw 2 and pad 11. The box is centred
            // vertically but never placed above bw, and it stays at least 4 pixels wide.
            int bw = Math.Max(1, (int)(1f * Ux + 0.5f));
            int pad = (int)(6f * Ux) + bw;
            int th = _tb.PreferredHeight;
            _tb.SetBounds(pad, Math.Max(bw, (Height - th) / 2), Math.Max(4, Width - 2 * pad), th);
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutInner(); }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            using (SolidBrush bg = new SolidBrush(Theme.BgPanelDeep)) g.FillRectangle(bg, ClientRectangle);
            using (Pen p = new Pen(_tb.Focused ? Theme.Amber : Theme.BorderCol))
                g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }
}
