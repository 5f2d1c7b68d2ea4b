/*
 * Paints a flat control that can act as a button or as a static label, depending on IsLabel. The
 * mouse handlers keep hover and pressed flags, and OnPaint reads them to pick one look: disabled,
 * pressed (held down or Latched), gradient, hover or plain. A border and the text are drawn over
 * that look. Text goes through DrawMultiLine, which splits on newlines and aligns each line, or is
 * drawn rotated when VerticalText is set. The font is cached in Fnt and rebuilt only when TextPx
 * changes. Setters for the look repaint only when the value actually changes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    public class FlatButton : Control
    {
        #region Appearance

        /// <summary>
        /// Used as the pressed fill and also averaged with BgColor to make the hover fill.
        /// </summary>
        public Color PressedBg = Theme.FromHex("3A2D10");
        public Color PressedText = Theme.Amber;

        Color _bgColor = Theme.MachineRowBg;
        /// <summary>Background when not pressed.</summary>
        public Color BgColor
        {
            get { return _bgColor; }
            // Comparing before assigning means a repeated set causes no extra repaint; the same
            // pattern is used in every setter here.
            set { if (_bgColor != value) { _bgColor = value; Invalidate(); } }
        }

        Color _textColor = Theme.Text;
        /// <summary>Text color when not pressed.</summary>
        public Color TextColor
        {
            get { return _textColor; }
            set { if (_textColor != value) { _textColor = value; Invalidate(); } }
        }

        Color _borderColor = Color.Empty;
        /// <summary>Border color</summary>
        public Color BorderColor
        {
            get { return _borderColor; }
            set { if (_borderColor != value) { _borderColor = value; Invalidate(); } }
        }

        int _borderWidth;
        /// <summary>Border width in pixels</summary>
        public int BorderWidth { get { return _borderWidth; } set { if (_borderWidth != value) { _borderWidth = value; Invalidate(); } } }

        public float TextPx = 15;
        public bool GradientBkgnd;
        public bool IsLabel;
        /// <summary>Text alignment. Default Center; Left/Right keep a
        /// 6px inset from the edge.</summary>
        public HAlign Align;
        /// <summary>Soft halo beneath the glyphs.</summary>
        public bool TextGlow;
        public Color TextGlowColor = Theme.Green;
        /// <summary>Draw the text rotated 90° counter-clockwise — reads
        /// bottom-to-top. The control's own Bounds stay put.</summary>
        public bool VerticalText;

        /// <summary>Latched pressed highlight. While latched, the button
        /// paints as pressed.</summary>
        bool _latched;
        public bool Latched
        {
            get { return _latched; }
            set { if (_latched != value) { _latched = value; Invalidate(); } }
        }

        #endregion

        bool _hover;
        bool _down;

        public FlatButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
        }

        /// <summary>
        /// Mixes the channels linearly with rounding; alpha is dropped, so the result is opaque.
        /// For example, red 0 to 255 at t 0.5 gives (int)(127.5 + 0.5) = 128.
        /// </summary>
        public static Color Blend(Color a, Color b, float t)
        {
            return Color.FromArgb(
                (int)(a.R + (b.R - a.R) * t + 0.5f),
                (int)(a.G + (b.G - a.G) * t + 0.5f),
                (int)(a.B + (b.B - a.B) * t + 0.5f));
        }

        Font _font;
        Font Fnt
        {
            get
            {
                // The font is rebuilt only when TextPx drifts more than 0.1 from the cached size,
                // and the old font is disposed before it is replaced.
                if (_font == null || Math.Abs(_font.Size - TextPx) > .1f)
                {
                    if (_font != null) _font.Dispose();
                    _font = Theme.SairaPx(TextPx, FontStyle.Bold);
                }
                return _font;
            }
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            if (!IsLabel) { _hover = true; Invalidate(); }
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Leaving the control clears both flags, so dragging off a held button drops its
            // pressed look.
            if (_hover || _down)
            {
                _hover = false;
                _down = false;
                Invalidate();
            }
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (!IsLabel && e.Button == MouseButtons.Left)
            {
                _down = true;
                Invalidate();
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Any button release clears _down, though only a left press sets it.
            if (_down)
            {
                _down = false;
                Invalidate();
            }
            base.OnMouseUp(e);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle rc = ClientRectangle;
            // Labels are never drawn pressed. Latched gives the pressed look without the mouse.
            bool pressed = (!IsLabel && (_down || Latched));
            Color text;

            // A disabled label skips this branch and keeps its normal colours; only a disabled
            // button is drawn recessed.
            if (!Enabled && !IsLabel)
            {
                // Disabled: dark recess, dim border, near-invisible legend.
                using (var bg = new SolidBrush(Theme.FromHex("16181B")))
                    g.FillRectangle(bg, rc);
                if (BorderWidth > 0 && !BorderColor.IsEmpty)
                {
                    using (var p = new Pen(Theme.FromHex("23262B")))
                        for (int i = 0; i < BorderWidth; i++)
                            g.DrawRectangle(p, rc.X + i, rc.Y + i, rc.Width - 1 - 2 * i, rc.Height - 1 - 2 * i);
                }
                if (!string.IsNullOrEmpty(Text))
                {
                    Tx.Prep(g);
                    DrawMultiLine(g, rc, Theme.FromHex("4A4F57"));
                }
                return;
            }

            // The branches are tried in order, so pressed wins over gradient, and gradient wins
            // over the plain hover fill.
            if (pressed)
            {
                using (var bg = new SolidBrush(PressedBg))
                    g.FillRectangle(bg, rc);
                text = PressedText;
            }
            else if (GradientBkgnd)
            {
                using (var bg = new SolidBrush(BgColor)) g.FillRectangle(bg, rc);
                // The whole face is filled flat first. The gradient is then drawn one row at a
                // time inside an inset of the border width, or one pixel when there is no border.
                int pt = BorderWidth > 0 ? BorderWidth : 1;
                var r = Rectangle.Inflate(rc, -pt, -pt);
                // Vertical gradient: full face at the top fading 20% darker at
                // the bottom, brightened on hover.
                double mul = _hover ? 1.12 : 1.0;
                for (int y = 0; y < r.Height; y++)
                {
                    double t = r.Height > 1 ? (double)y / (r.Height - 1) : 0;
                    // m runs from 1.0 at the top row to 0.8 at the bottom, times 1.12 on hover. A
                    // red of 200 hovered gives 224 at the top and 179 at the bottom; 240 × 1.12 is
                    // capped at 255.
                    double m = (1 - 0.20 * t) * mul;
                    using (var b = new SolidBrush(Color.FromArgb(
                        Math.Min(255, (int)(BgColor.R * m + 0.5)),
                        Math.Min(255, (int)(BgColor.G * m + 0.5)),
                        Math.Min(255, (int)(BgColor.B * m + 0.5)))))
                        g.FillRectangle(b, r.Left, r.Top + y, r.Width, 1);
                }
                text = TextColor;
            }
            else if (_hover)
            {
                // Hover fill is the integer average of BgColor and PressedBg per channel, always
                // opaque.
                Color bg = Color.FromArgb(
                    (BgColor.R + PressedBg.R) / 2,
                    (BgColor.G + PressedBg.G) / 2,
                    (BgColor.B + PressedBg.B) / 2);
                using (var b = new SolidBrush(bg))
                    g.FillRectangle(b, rc);
                text = TextColor;
            }
            else
            {
                using (var bg = new SolidBrush(BgColor))
                    g.FillRectangle(bg, rc);
                text = TextColor;
            }

            // Draws BorderWidth nested one-pixel rectangles moving inward. The −1 keeps the
            // outermost ring inside the client area.
            if (BorderWidth > 0 && !BorderColor.IsEmpty)
            {
                using (var p = new Pen(BorderColor))
                    for (int i = 0; i < BorderWidth; i++)
                        g.DrawRectangle(p, rc.X + i, rc.Y + i, rc.Width - 1 - 2 * i, rc.Height - 1 - 2 * i);
            }

            if (string.IsNullOrEmpty(Text)) return;
            Tx.Prep(g);

            if (VerticalText)
            {
                // The text is rotated about the centre and drawn centred on that point. Align,
                // TextGlow and the newline split do not apply here. Save and Restore undo the
                // transform for later drawing.
                var fmt = StringFormat.GenericTypographic;
                var sz = g.MeasureString(Text, Fnt, PointF.Empty, fmt);
                var state = g.Save();
                g.TranslateTransform(rc.Left + rc.Width / 2f, rc.Top + rc.Height / 2f);
                g.RotateTransform(-90);
                using (var b = new SolidBrush(text))
                    g.DrawString(Text, Fnt, b, -sz.Width / 2f, -sz.Height / 2f, fmt);
                g.Restore(state);
                return;
            }

            if (TextGlow)
            {
                var offs = new[] { new Point(2, 0), new Point(-2, 0), new Point(0, 2), new Point(0, -2),
                    new Point(1, 1), new Point(-1, 1), new Point(1, -1), new Point(-1, -1),
                    new Point(3, 0), new Point(-3, 0), new Point(0, 3), new Point(0, -3) };
                // The halo colour is blended toward TextGlowColor over the background, or over
                // Theme.Page when BgColor is empty, and drawn opaque rather than with alpha.
                Color under = BgColor.IsEmpty ? Theme.Page : BgColor;
                for (int i = 0; i < offs.Length; i++)
                {
                    // The first eight offsets, one or two pixels out, get 28% of the glow colour;
                    // the four offsets three pixels out get 14%. With a background red of 20 and a
                    // glow red of 120, the inner ones get 48.
                    double a = i < 8 ? 0.28 : 0.14;
                    Color halo = Color.FromArgb(
                        (int)(under.R + (TextGlowColor.R - under.R) * a + 0.5),
                        (int)(under.G + (TextGlowColor.G - under.G) * a + 0.5),
                        (int)(under.B + (TextGlowColor.B - under.B) * a + 0.5));
                    var r = rc; r.Offset(offs[i]);
                    DrawMultiLine(g, r, halo);
                }
            }

            DrawMultiLine(g, rc, text);
        }

        void DrawMultiLine(Graphics g, Rectangle rc, Color c)
        {
            var lines = Text.Split('\n');
            var fmt = StringFormat.GenericTypographic;
            float totalH = 0;
            var sizes = new SizeF[lines.Length];
            for (int i = 0; i < lines.Length; i++)
            {
                // An empty line is measured as a space, so a blank line still takes a full line
                // height.
                sizes[i] = g.MeasureString(lines[i].Length == 0 ? " " : lines[i], Fnt, PointF.Empty, fmt);
                totalH += sizes[i].Height;
            }
            // The block of lines is centred vertically using the sum of their measured heights.
            float y = rc.Top + (rc.Height - totalH) / 2f;
            using (var b = new SolidBrush(c))
                for (int i = 0; i < lines.Length; i++)
                {
                    // Left and Right keep a 6-pixel inset; Center uses each line's own width.
                    float x = Align == HAlign.Right ? rc.Right - sizes[i].Width - 6
                            : Align == HAlign.Left ? rc.Left + 6
                            : rc.Left + (rc.Width - sizes[i].Width) / 2f;
                    g.DrawString(lines[i], Fnt, b, x, y, fmt);
                    y += sizes[i].Height;
                }
        }
    }
}
