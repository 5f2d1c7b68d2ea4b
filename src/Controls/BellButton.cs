/*
 * Paints a centred bell glyph and, when Count is positive, a red count badge inset from the
 * top-right corner; hover only changes the background. SetCount repaints only when the number
 * actually changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    public class BellButton : Control
    {
        /// <summary>
        /// This is a public field, so writing to it directly skips the repaint that SetCount
        /// performs.
        /// </summary>
        public int Count;
        bool _hover;
        public float Ux = 1f;

        public BellButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public void SetCount(int n)
        {
            if (n != Count) { Count = n; Invalidate(); }
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (var bg = new SolidBrush(_hover ? Theme.FromHex("181B21") : Theme.BgElement))
                g.FillRectangle(bg, ClientRectangle);

            float bsize = 19 * Ux;
            var brc = new RectangleF(Width / 2f - bsize / 2f, Height / 2f - bsize / 2f, bsize, bsize);
            IconGlyphs.Draw(g, Glyph.Bell, brc, bsize, Theme.TextSecondary);

            // A count of zero or less draws no badge.
            if (Count > 0)
            {
                Tx.Prep(g);
                using (var bf = Theme.OswaldPx(10 * Ux, 600, false))
                {
                    // Counts above 9 are shown as "9+", so a count of 12 displays "9+".
                    string cs = Count > 9 ? "9+" : Count.ToString();
                    SizeF ms = Tx.Measure(g, cs, bf, 0);
                    // The badge is at least 16 × Ux wide and grows to the text width plus 6 × Ux,
                    // which keeps two characters inside it.
                    float badge = Math.Max(16 * Ux, ms.Width + 6 * Ux);
                    float badgeH = 16 * Ux;
                    // Inset by the same Ux-scaled margin (8 design px) on
                    // the right and top
                    using (var bb = new SolidBrush(Theme.Red))
                        g.FillRectangle(bb, Width - 8 * Ux - badge, 8 * Ux, badge, badgeH);
                    // The text is centred in both directions inside the badge rectangle.
                    Tx.Draw(g, cs, bf, Color.White,
                        Width - 8 * Ux - badge + (badge - ms.Width) / 2,
                        8 * Ux + (badgeH - ms.Height) / 2, 0);
                }
            }
        }
    }
}
