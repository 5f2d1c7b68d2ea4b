/*
 * WordmarkControl draws a two-word wordmark with one shared forward slant. HLogo draws a
 * twelve-point logo polygon, either as its own control or, through the static DrawMark, into any
 * rectangle. WordmarkControl measures both words, centres their combined width and shears the
 * drawing about the block's vertical midline. HLogo keeps the 106 by 100 grid proportion when it
 * fits the mark into its client area.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>"HELM" + amber slanted "CNC", centred in the control.</summary>
    public class WordmarkControl : Control
    {
        public float TextPx = 20f;
        public float Ux = 1f;

        public WordmarkControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Force the grid-fitted antialiased renderer for crisp text
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            using (var f = Theme.OswaldPx(TextPx * Ux, 700, false))
            {
                // Both words use the same font and spacing, so the second word starts exactly at
                // the first word's measured width.
                SizeF mh = Tx.Measure(g, "HELM", f, 0.5f * Ux);
                SizeF mc = Tx.Measure(g, "CNC", f, 0.5f * Ux);
                float tw = mh.Width + mc.Width;
                // Vertical centring uses only the first word's measured height.
                float x = (Width - tw) / 2f, y = (Height - mh.Height) / 2f;
                // The whole block is one slanted run: skew it about its
                // vertical midline so CNC continues HELM's slant.
                var save = g.Save();
                const float sk = 0.21f; // tan 11.8°
                float yMid = y + mh.Height / 2f;
                // The transform is translate, shear, then translate back. The shear x' = x -
                // 0.21·y is zero at yMid, so the midline stays in place and points above it shift
                // right.
                g.TranslateTransform(0, yMid);
                var mx = new Matrix(1, 0, -sk, 1, sk * 0, 0);
                g.MultiplyTransform(mx);
                g.TranslateTransform(0, -yMid);
                Tx.Draw(g, "HELM", f, Theme.TextPrimary, x, y, 0.5f * Ux);
                Tx.Draw(g, "CNC", f, Theme.Amber, x + mh.Width, y, 0.5f * Ux);
                g.Restore(save);
            }
        }
    }

    /// <summary>Logo mark: a single twelve-point polygon on a 106x100 grid.</summary>
    public class HLogo : Control
    {
        /// <summary>
        /// Colour used only by OnPaint; DrawMark takes its colour as a parameter.
        /// </summary>
        public Color MarkColor = Theme.Amber;

        public HLogo()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>Draw the mark scaled into rc.</summary>
        public static void DrawMark(Graphics g, RectangleF rc, Color c)
        {
            // The x and y scales are separate, so a rectangle that is not in a 106:100 ratio
            // stretches the mark.
            float sx = rc.Width / 106f, sy = rc.Height / 100f;
            PointF P(float x, float y) => new PointF(rc.Left + x * sx, rc.Top + y * sy);
            var pts = new[]
            {
                P(7, 8), P(43, 2), P(43, 36), P(63, 36), P(63, 2), P(99, 8),
                P(99, 92), P(63, 98), P(63, 64), P(43, 64), P(43, 98), P(7, 92),
            };
            var sm = g.SmoothingMode;
            // Antialiasing is turned on only for this fill, and the caller's mode is restored
            // afterwards.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var b = new SolidBrush(c))
                g.FillPolygon(b, pts);
            g.SmoothingMode = sm;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            float w = Width, h = Height;
            // Picks the largest width whose 106:100 height still fits; a 200 × 100 control gives s
            // = 106, a 106 × 100 mark centred horizontally.
            float s = Math.Min(w, h * 1.06f);
            float mw = s, mh = s * 100f / 106f;
            DrawMark(e.Graphics, new RectangleF((w - mw) / 2, (h - mh) / 2, mw, mh), MarkColor);
        }
    }
}
