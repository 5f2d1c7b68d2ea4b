/*
 * Offers static text helpers that share one typographic StringFormat per thread, which also
 * measures trailing spaces. When spacing is above 0.01, Measure and Draw treat text as single
 * characters, each measured alone, with the spacing added between them. Draw rounds each character
 * to a whole pixel but advances an unrounded cursor. DrawIn and DrawGlow take an aligned origin
 * from Measure and then call Draw. GlowPainter draws fading rectangular rings around a rectangle.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace TorveFen.Controls
{
    /// <summary>Text rendering helpers built on Graphics.DrawString with a
    /// typographic string format.</summary>
    public static class Tx
    {
        /// <summary>
        /// ThreadStatic gives each thread its own field, so the format is built lazily in the
        /// getter rather than in a field initializer, which would run on one thread only.
        /// </summary>
        [ThreadStatic]
        static StringFormat _fmt;

        /// <summary>GenericTypographic with MeasureTrailingSpaces added.</summary>
        public static StringFormat Fmt
        {
            get
            {
                if (_fmt == null)
                {
                    // A clone is changed, so adding MeasureTrailingSpaces affects only this cached
                    // copy.
                    _fmt = (StringFormat)StringFormat.GenericTypographic.Clone();
                    _fmt.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                }
                return _fmt;
            }
        }

        public static void Prep(Graphics g)
        {
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        }

        public static SizeF Measure(Graphics g, string s, Font f, float spacing = 0f)
        {
            if (string.IsNullOrEmpty(s)) return SizeF.Empty;
            // Spacing at or below 0.01 counts as none, and the whole string is measured at once.
            if (spacing <= 0.01f) return g.MeasureString(s, f, PointF.Empty, Fmt);
            float w = 0, h = 0;
            foreach (char ch in s)
            {
                var sz = g.MeasureString(ch.ToString(), f, PointF.Empty, Fmt);
                w += sz.Width + spacing;
                h = Math.Max(h, sz.Height);
            }
            // The spacing added after the last character is taken back off. Widths of 10 and 12
            // with spacing 2 give 10 + 2 + 12 + 2 − 2 = 26; the height is the tallest character's.
            return new SizeF(w - spacing, h);
        }

        /// <summary>Draw at an exact top-left. Each char lands at an integer
        /// pixel; x-step is measured from an unrounded cursor so tracking
        /// noise does not accumulate.</summary>
        public static void Draw(Graphics g, string s, Font f, Color col, float x, float y, float spacing = 0f)
        {
            if (string.IsNullOrEmpty(s)) return;
            // y is rounded once, so every character shares one baseline.
            float yy = (float)Math.Round(y);
            using (var b = new SolidBrush(col))
            {
                if (spacing <= 0.01f)
                {
                    g.DrawString(s, f, b, (float)Math.Round(x), yy, Fmt);
                    return;
                }
                float cx = x;
                foreach (char ch in s)
                {
                    string cs = ch.ToString();
                    g.DrawString(cs, f, b, (float)Math.Round(cx), yy, Fmt);
                    // The cursor advances unrounded. With x at 10.4, a width of 7.3 and spacing 1,
                    // the characters land at 10 and then 19 (18.7 rounded), so rounding errors
                    // never add up.
                    cx += g.MeasureString(cs, f, PointF.Empty, Fmt).Width + spacing;
                }
            }
        }

        /// <summary>Horizontal align inside a rectangle, vertically centered.
        /// Returns the measured size.</summary>
        public static SizeF DrawIn(Graphics g, string s, Font f, Color col, RectangleF rc, HAlign align = HAlign.Center, float spacing = 0f, float dy = 0f)
        {
            var sz = Measure(g, s, f, spacing);
            float x;
            switch (align)
            {
                case HAlign.Right: x = rc.Right - sz.Width; break;
                case HAlign.Left: x = rc.Left; break;
                default: x = rc.Left + (rc.Width - sz.Width) / 2f; break;
            }
            // dy shifts the text after vertical centring.
            float y = rc.Top + (rc.Height - sz.Height) / 2f + dy;
            Draw(g, s, f, col, x, y, spacing);
            return sz;
        }

        /// <summary>Soft text glow — faint offset passes of the glow color
        /// under the real glyphs.</summary>
        public static void DrawGlow(Graphics g, string s, Font f, Color col, Color glow,
            RectangleF rc, HAlign align, float spacing, float radius)
        {
            var sz = Measure(g, s, f, spacing);
            float x;
            switch (align)
            {
                case HAlign.Right: x = rc.Right - sz.Width; break;
                case HAlign.Left: x = rc.Left; break;
                default: x = rc.Left + (rc.Width - sz.Width) / 2f; break;
            }
            float y = rc.Top + (rc.Height - sz.Height) / 2f;
            x = (float)Math.Round(x); y = (float)Math.Round(y);
            // Passes run from the outermost to the innermost, so the stronger inner passes are
            // drawn over the fainter outer ones.
            for (int pass = 3; pass >= 1; pass--)
            {
                // For radius 6 the offsets are 6, 4 and 2, never less than 1. Alpha is 30 ×
                // falloff², which gives 3, 13 and 30.
                float r = Math.Max(1, radius * pass / 3f);
                double falloff = 1.0 - (pass - 1) / 3.0;
                int a = (int)(30 * falloff * falloff);
                if (a <= 0) continue;
                var c = Color.FromArgb(a, glow);
                // Diagonal steps use r × 0.7071 on each axis, so their distance also equals r.
                float d = r * 0.7071f;
                Draw(g, s, f, c, x - r, y, spacing); Draw(g, s, f, c, x + r, y, spacing);
                Draw(g, s, f, c, x, y - r, spacing); Draw(g, s, f, c, x, y + r, spacing);
                Draw(g, s, f, c, x - d, y - d, spacing); Draw(g, s, f, c, x + d, y - d, spacing);
                Draw(g, s, f, c, x - d, y + d, spacing); Draw(g, s, f, c, x + d, y + d, spacing);
            }
            Draw(g, s, f, col, x, y, spacing);
        }
    }

    public static class GlowPainter
    {
        /// <summary>Halo around a button: rectangular rings outside its
        /// bounds, fading with distance. strength is 0..1.</summary>
        public static void DrawHalo(Graphics g, Rectangle r, Color c, float strength, int radius)
        {
            // Strength near zero or a radius under 2 draws nothing.
            if (strength <= .01f || radius < 2) return;
            var smooth = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.None;   // integer-aligned pixel rings
            for (int i = 1; i <= radius; i++)
            {
                // The fade is quadratic and reaches zero at the last ring, which is skipped. With
                // radius 4 and strength 1, rings 1 to 3 get alpha 61, 27 and 6.
                double t = 1.0 - (double)i / radius;
                int a = (int)(strength * 110 * t * t);
                if (a <= 0) continue;
                using (var p = new Pen(Color.FromArgb(a, c)))
                    g.DrawRectangle(p, r.X - i, r.Y - i, r.Width + 2 * i - 1, r.Height + 2 * i - 1);
            }
            // The caller's smoothing mode is put back after the rings are drawn.
            g.SmoothingMode = smooth;
        }
    }
}
