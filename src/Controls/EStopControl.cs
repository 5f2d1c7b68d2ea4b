/*
 * Paints the emergency-stop face. A pulsing outline is drawn outside an inset panel with a red
 * border, and then a gradient badge and the E-STOP label are centred as one group. The pulse phase
 * is read from Environment.TickCount on each paint, so the ring moves only when something repaints
 * the control, such as a call to AnimateTick. Hover only deepens the panel tint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>Emergency stop button with a ring that pulses outward
    /// every 2.4 seconds.</summary>
    public class EStopControl : Control
    {
        bool _hover;
        public float Ux = 1f;
        /// <summary>
        /// Design-pixel inset, multiplied by Ux, that leaves room for the pulse rings outside the
        /// panel.
        /// </summary>
        public const int RingPad = 12;

        public EStopControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>Repaints; the pulse phase is taken from
        /// Environment.TickCount on each paint.</summary>
        public void AnimateTick() { Invalidate(); }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Tx.Prep(g);
            using (var bg = new SolidBrush(Theme.BgPanelDeep)) g.FillRectangle(bg, ClientRectangle);

            int pad = (int)(RingPad * Ux + 0.5f);
            Rectangle outer = Rectangle.Inflate(ClientRectangle, -pad, -pad);

            // Phase runs from 0 to 1 over each 2400 ms; the ring grows to 10 × Ux px while its
            // opacity falls from 0.4 to 0.
            double tb = (Environment.TickCount % 2400) / 2400.0;
            double ring = tb * 10 * Ux;
            double op = 0.4 * (1 - tb);
            // Nothing is drawn while the ring is under one pixel out; for Ux 1 that is the first
            // 240 ms of each cycle.
            if (ring >= 1)
            {
                var sm = g.SmoothingMode;
                // Antialiasing is switched off so the one-pixel rings land on whole pixels, and
                // the previous mode is restored afterwards.
                g.SmoothingMode = SmoothingMode.None;
                for (int i = 0; i < 3; i++)
                {
                    int off = (int)(ring + 0.5) + i;
                    // There are three rings, each one pixel further out and fainter; at phase 0.5
                    // their alphas are 30, 20 and 10.
                    int a = (int)(op * 255 * (1 - i / 3.0) * 0.6);
                    if (a <= 0) continue;
                    using (var p = new Pen(Color.FromArgb(a, Theme.FromHex("FF5C5C"))))
                        g.DrawRectangle(p, outer.X - off, outer.Y - off, outer.Width + 2 * off - 1, outer.Height + 2 * off - 1);
                }
                g.SmoothingMode = sm;
            }

            using (var tint = new SolidBrush(Theme.Over(Theme.BgPanelDeep, Theme.Red, _hover ? 0.20 : 0.08)))
                g.FillRectangle(tint, outer);
            // The border is drawn as nested one-pixel rectangles, at least 2 deep, to get its
            // thickness.
            int bw = Math.Max(2, (int)(3 * Ux + 0.5f));
            using (var p = new Pen(Theme.Red))
                for (int i = 0; i < bw; i++)
                    g.DrawRectangle(p, outer.X + i, outer.Y + i, outer.Width - 1 - 2 * i, outer.Height - 1 - 2 * i);

            float badgeW = 34 * Ux;
            using (var lf = Theme.BarlowPx(16 * Ux, 700))
            {
                SizeF tm = Tx.Measure(g, "E-STOP", lf, 2.0f * Ux);
                float gap = 14 * Ux;
                float blockW = badgeW + gap + tm.Width;
                // The badge, the gap and the label are centred together as one group inside the
                // panel.
                float groupX = outer.X + (outer.Width - blockW) / 2;
                float badgeY = outer.Y + (outer.Height - badgeW) / 2;
                var r = new RectangleF(groupX, badgeY, badgeW, badgeW);
                using (var badge = new GraphicsPath())
                {
                    badge.AddRectangle(r);
                    using (var pg = new PathGradientBrush(badge))
                    {
                        // The gradient's bright centre is placed above and left of the badge's
                        // middle.
                        pg.CenterPoint = new PointF(groupX + badgeW * 0.35f, badgeY + badgeW * 0.30f);
                        pg.CenterColor = Theme.FromHex("FF7A7E");
                        pg.SurroundColors = new[] { Theme.FromHex("D93036") };
                        g.FillPath(pg, badge);
                    }
                }
                Tx.Draw(g, "E-STOP", lf, Theme.RedSoft, groupX + badgeW + gap, outer.Y + (outer.Height - tm.Height) / 2, 2.0f * Ux);
            }
        }
    }
}
