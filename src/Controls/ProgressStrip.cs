/*
 * Clamps and stores a progress fraction and an ETA string, then paints three parts. A percentage
 * is right-aligned in a fixed left column, the ETA sits flush right, and a bar fills the space
 * between them. Set skips repaints for changes smaller than 0.0005 when the text is unchanged. The
 * bar's length depends on the measured ETA width, so a longer ETA shortens the bar.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>File-progress strip: glowing green percentage at the left,
    /// ETA at the right and a progress bar between them.</summary>
    public class ProgressStrip : Control
    {
        double _progress; // 0..1
        string _eta = "";
        public float Ux = 1f;

        /// <summary>Last set values.</summary>
        public double LastProgress { get { return _progress; } }
        public string LastEta { get { return _eta; } }

        public ProgressStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public void Set(double progress01, string eta)
        {
            // Out-of-range input is clamped, so -0.2 is stored as 0 and 1.3 is stored as 1.
            progress01 = Math.Max(0, Math.Min(1, progress01));
            // A change under 0.0005 with the same ETA is ignored, which is less than a tenth of
            // one displayed percent.
            if (Math.Abs(progress01 - _progress) < 0.0005 && eta == _eta) return;
            _progress = progress01; _eta = eta;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Tx.Prep(g);
            using (var bg = new SolidBrush(Theme.BgPanel)) g.FillRectangle(bg, ClientRectangle);

            using (var fp = Theme.OswaldPx(17 * Ux, 600, false))
            using (var fe = Theme.OswaldPx(12 * Ux, 400, false))
            {
                // Rounds to the nearest whole percent, so 0.456 becomes "46%".
                string pct = ((int)(_progress * 100 + 0.5)).ToString() + "%";
                float pctW = 58 * Ux;
                var prc = new RectangleF(0, 0, pctW, Height);
                Tx.DrawGlow(g, pct, fp, Theme.RunGreen, Theme.RunGreen, prc, HAlign.Right, 0, 6 * Ux);
                SizeF em = Tx.Measure(g, _eta, fe, 0);
                // The ETA's right edge touches the control's right edge.
                float ex = Width - em.Width;
                Tx.Draw(g, _eta, fe, Theme.TextMutedC, ex, Height / 2f - em.Height / 2, 0);
                float barX = pctW + 12 * Ux;
                float barEnd = ex - 12 * Ux;
                // The bar runs from 12 × Ux after the percentage column to 12 × Ux before the ETA
                // text.
                float barW = barEnd - barX;
                float barH = Math.Max(2f, 4 * Ux);
                float barY = Height / 2f - barH / 2f;
                using (var track = new SolidBrush(Theme.BgControl)) g.FillRectangle(track, barX, barY, barW, barH);
                float fillW = (float)(barW * _progress);
                // A fill narrower than 1 px is skipped, so progress 0 draws only the track.
                if (fillW > 1)
                {
                    var fr = new Rectangle((int)barX, (int)barY, (int)fillW, (int)barH);
                    // The halo is drawn first so the solid bar is painted on top of it.
                    GlowPainter.DrawHalo(g, fr, Theme.RunGreen, 0.7f, (int)(8 * Ux));
                    using (var fill = new SolidBrush(Theme.RunGreen)) g.FillRectangle(fill, fr);
                }
            }
        }
    }
}
