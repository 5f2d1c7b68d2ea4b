/*
 * Paints a tall toggle tile with a status square near the top and a fixed label rotated to read
 * from bottom to top. The On property repaints only when it changes, and hover lightens the
 * shading. There is no click handling, so only On changes the state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    public class ProbeToggle : Control
    {
        bool _on, _hover;
        public bool On
        {
            get { return _on; }
            set { if (_on != value) { _on = value; Invalidate(); } }
        }
        public float Ux = 1f;

        public ProbeToggle()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            Rectangle r = ClientRectangle;

            // When on, the Theme.Over weight is 0.18 under hover and 0.12 otherwise; when off, the
            // tile uses fixed colours.
            Color bg = _on ? Theme.Over(Theme.BgPanel, Theme.Amber, _hover ? 0.18 : 0.12)
                : (_hover ? Theme.FromHex("14171C") : Theme.FromHex("111318"));
            Color border = _on ? Theme.Over(Theme.BgPanel, Theme.Amber, 0.50) : Theme.BorderCol2;
            Color color = _on ? Theme.Amber : Theme.TextMutedC;

            using (var b = new SolidBrush(bg)) g.FillRectangle(b, r);
            using (var p = new Pen(border)) g.DrawRectangle(p, 0, 0, r.Width - 1, r.Height - 1);

            float dot = 8 * Ux;
            using (var db = new SolidBrush(_on ? Theme.Amber : Theme.TextFaint))
                g.FillRectangle(db, (r.Width - dot) / 2, 12 * Ux, dot, dot);

            using (var lf = Theme.OswaldPx(11 * Ux, 400, false))
            {
                string txt = "Z TOUCH OFF · PROBE";
                var st = g.Save();
                // Rotate the label about a point 9 design px below the centre;
                // tighten the letter spacing if it does not fit the height
                g.TranslateTransform(r.Width / 2f, r.Height / 2f + 9 * Ux);
                // Rotating by -90 makes the text run upward, so the drawing x axis now runs along
                // the control's height.
                g.RotateTransform(-90);
                float ls = 1.5f * Ux;
                SizeF tm = Tx.Measure(g, txt, lf, ls);
                // The space available is the height minus 34 × Ux; at Ux 1, a 200 px tall tile
                // allows 166 px.
                float maxExtent = r.Height - 34 * Ux;
                // Only one tighter spacing is tried; if the text is still too long it is drawn at
                // that width anyway.
                if (tm.Width > maxExtent) { ls = 0.5f * Ux; tm = Tx.Measure(g, txt, lf, ls); }
                // The text is centred on the rotated origin.
                Tx.Draw(g, txt, lf, color, -tm.Width / 2, -tm.Height / 2, ls);
                // Restoring the saved state keeps the rotation from affecting later drawing on
                // this Graphics.
                g.Restore(st);
            }
        }
    }
}
