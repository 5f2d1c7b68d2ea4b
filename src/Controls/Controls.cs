/*
 * Custom-painted WinForms controls for a dark themed machine screen: a configurable button, a
 * segmented selector, and several top-bar chips that show connection, state, WCS and live
 * readouts. Each control turns on user painting with optimized double buffering and keeps what it
 * shows in fields. Property setters and the Set methods compare the new value with the stored one
 * and call Invalidate only on a change, so the next OnPaint redraws from those fields. Sizes are
 * written in design pixels and multiplied by the Ux field at paint time. HelmButton,
 * SegmentedToggle, ConnChip and StatePill cache their fonts and rebuild them only when the size
 * changes, while WcsChip and LiveCluster create and dispose fonts on every paint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    // ---------------- HelmButton -----------------------------------------------
    public class HelmButton : Control, IGlowSource
    {
        /// <summary>
        /// _backN and _textN are used when the pointer is not over the button, _backH and _textH
        /// while it hovers over a button that is not a label.
        /// </summary>
        private Color _backN = Theme.BgControl, _backH = Theme.BgControlHover;
        private Color _textN = Theme.TextSecondary, _textH = Theme.TextPrimary;
        /// <summary>
        /// Color.Empty means no outline in that state; OnPaint falls back to BorderN on hover when
        /// BorderH is empty.
        /// </summary>
        private Color _borderN = Color.Empty, _borderH = Color.Empty;
        /// <summary>
        /// Latch colours only apply when LatchBack is set, because OnPaint ignores Latched while
        /// LatchBack is empty.
        /// </summary>
        private Color _latchBack = Color.Empty, _latchText = Color.Empty, _latchBorder = Color.Empty;
        /// <summary>
        /// Outline thickness in design pixels; OnPaint multiplies it by Ux and draws at least one
        /// ring.
        /// </summary>
        private int _borderPx = 1;
        /// <summary>
        /// Unlike SubPx, this size goes to Fnt without being multiplied by Ux.
        /// </summary>
        private float _textPx = 13f;
        private int _weight = 700;
        /// <summary>
        /// Multiplied by Ux in OnPaint and passed as the last argument to the Tx calls for the main
        /// label.
        /// </summary>
        private float _spacingEm = 2f;
        private bool _useOswald;
        private bool _isLabel;
        private HAlign _align;
        private Glyph _icon;
        private float _iconSize = 12f;
        private Color _iconColor = Color.Empty;
        private bool _iconPulse;
        private string _subText;
        /// <summary>
        /// _subColorN colours the sub-line normally and _subColorL while the button is latched.
        /// </summary>
        private Color _subColorN = Theme.TextMutedC, _subColorL = Theme.AmberBright;
        private float _subDesignPx = 10f;
        private Color _leftBar = Color.Empty;
        /// <summary>
        /// Scale factor applied to borders, bars, gaps, icon size, sub-line size and glow radius.
        /// </summary>
        private float _ux = 1f;

        /// <summary>
        /// Each setter stores and repaints only when the value really differs, so assigning the
        /// same value every refresh costs no repaint.
        /// </summary>
        public Color BackN { get => _backN; set { if (_backN != value) { _backN = value; Invalidate(); } } }
        public Color BackH { get => _backH; set { if (_backH != value) { _backH = value; Invalidate(); } } }
        public Color TextN { get => _textN; set { if (_textN != value) { _textN = value; Invalidate(); } } }
        public Color TextH { get => _textH; set { if (_textH != value) { _textH = value; Invalidate(); } } }
        public Color BorderN { get => _borderN; set { if (_borderN != value) { _borderN = value; Invalidate(); } } }
        public Color BorderH { get => _borderH; set { if (_borderH != value) { _borderH = value; Invalidate(); } } }
        public Color LatchBack { get => _latchBack; set { if (_latchBack != value) { _latchBack = value; Invalidate(); } } }
        public Color LatchText { get => _latchText; set { if (_latchText != value) { _latchText = value; Invalidate(); } } }
        public Color LatchBorder { get => _latchBorder; set { if (_latchBorder != value) { _latchBorder = value; Invalidate(); } } }
        public int BorderPx { get => _borderPx; set { if (_borderPx != value) { _borderPx = value; Invalidate(); } } }
        /// <summary>
        /// Float properties compare with a small tolerance, so a difference below .01 is ignored
        /// and the old value stays.
        /// </summary>
        public float TextPx { get => _textPx; set { if (Math.Abs(_textPx - value) > .01f) { _textPx = value; Invalidate(); } } }
        public int Weight { get => _weight; set { if (_weight != value) { _weight = value; Invalidate(); } } }
        public float SpacingEm { get => _spacingEm; set { if (Math.Abs(_spacingEm - value) > .001f) { _spacingEm = value; Invalidate(); } } }
        public bool UseOswald { get => _useOswald; set { if (_useOswald != value) { _useOswald = value; Invalidate(); } } }
        public bool IsLabel { get => _isLabel; set { if (_isLabel != value) { _isLabel = value; Invalidate(); } } }
        public HAlign Align { get => _align; set { if (_align != value) { _align = value; Invalidate(); } } }
        /// <summary>Optional vector symbol left of the label.</summary>
        public Glyph Icon { get => _icon; set { if (_icon != value) { _icon = value; Invalidate(); } } }
        public float IconSize { get => _iconSize; set { if (Math.Abs(_iconSize - value) > .01f) { _iconSize = value; Invalidate(); } } }
        /// <summary>Defaults to the text colour when empty.</summary>
        public Color IconColor { get => _iconColor; set { if (_iconColor != value) { _iconColor = value; Invalidate(); } } }
        /// <summary>Slow opacity pulse on the symbol (e-stop armed etc.).</summary>
        public bool IconPulse { get => _iconPulse; set { if (_iconPulse != value) { _iconPulse = value; Invalidate(); } } }
        /// <summary>Optional secondary line (T06 · 03:42 style).</summary>
        public string SubText { get => _subText; set { if (_subText != value) { _subText = value; Invalidate(); } } }
        public Color SubColorN { get => _subColorN; set { if (_subColorN != value) { _subColorN = value; Invalidate(); } } }
        public Color SubColorL { get => _subColorL; set { if (_subColorL != value) { _subColorL = value; Invalidate(); } } }
        public float SubPx { get => _subDesignPx; set { if (Math.Abs(_subDesignPx - value) > .01f) { _subDesignPx = value; Invalidate(); } } }
        /// <summary>
        /// The glow settings are plain fields: assigning them does not repaint. They are read back
        /// through GetGlow.
        /// </summary>
        public Color GlowColor = Color.Empty;
        public float GlowStrength;
        public int GlowRadius = 20;
        /// <summary>Left accent bar (panel header strip).</summary>
        public Color LeftBar { get => _leftBar; set { if (_leftBar != value) { _leftBar = value; Invalidate(); } } }
        public float Ux { get => _ux; set { if (Math.Abs(_ux - value) > .001f) { _ux = value; Invalidate(); } } }

        /// <summary>
        /// _latched comes from the Latched property; _hover and _down are set only by the mouse
        /// handlers below.
        /// </summary>
        private bool _latched, _hover, _down;
        private Font _font, _subFont;
        /// <summary>
        /// The -1 values can never match a real size or weight, so the first read of Fnt or SubFnt
        /// always builds a font.
        /// </summary>
        private float _fontPx = -1, _subPx = -1;
        private int _fontW = -1;
        /// <summary>
        /// Fraction of the pulse cycle, set by AnimateTick and read by OnPaint.
        /// </summary>
        private double _pulsePhase;

        public HelmButton()
        {
            // User painting with double buffering and ResizeRedraw means every resize repaints the
            // whole control from OnPaint.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // With StandardDoubleClick off, a quick second press is not turned into a
            // double-click.
            SetStyle(ControlStyles.StandardDoubleClick, false);
            TabStop = false;
        }

        public void GetGlow(out Color color, out float strength, out int radius)
        {
            color = GlowColor; strength = GlowStrength;
            // Radius is scaled by Ux and rounded to nearest; for example GlowRadius 20 at Ux 1.5
            // gives 30.
            radius = (int)(GlowRadius * Ux + 0.5f);
        }

        /// <summary>Slow symbol pulse; repaints only while pulsing.</summary>
        public bool AnimateTick()
        {
            // Returns false without repainting when the icon is not pulsing.
            if (!IconPulse) return false;
            // The remainder of TickCount by 1200 gives a cycle of 1.2 seconds; a tick of 1500
            // gives 300/1200 = 0.25. A negative TickCount yields a negative phase, which the
            // cosine in OnPaint treats the same as the positive one.
            _pulsePhase = (Environment.TickCount % 1200) / 1200.0;
            Invalidate();
            return true;
        }

        /// <summary>
        /// Rebuilds the label font when the size moves by more than 0.1 or the weight changes,
        /// disposing the old font first so only one is held.
        /// </summary>
        private Font Fnt
        {
            get
            {
                float px = TextPx;
                if (_font == null || Math.Abs(_fontPx - px) > .1f || _fontW != Weight)
                {
                    _font?.Dispose();
                    _font = UseOswald ? Theme.OswaldPx(px, Weight) : Theme.BarlowPx(px, Weight);
                    _fontPx = px; _fontW = Weight;
                }
                return _font;
            }
        }
        private Font SubFnt
        {
            get
            {
                // The sub-line font is scaled by Ux and always uses weight 600.
                float px = SubPx * Ux;
                if (_subFont == null || Math.Abs(_subPx - px) > .1f)
                {
                    _subFont?.Dispose();
                    _subFont = Theme.BarlowPx(px, 600);
                    _subPx = px;
                }
                return _subFont;
            }
        }

        /// <summary>
        /// Labels never show hover.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { if (!IsLabel) { _hover = true; Invalidate(); } base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving clears both hover and pressed, so a press dragged off the button does not stay
        /// darkened.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { if (_hover || _down) { _hover = false; _down = false; Invalidate(); } base.OnMouseLeave(e); }
        /// <summary>
        /// Only a left-button press on a non-label darkens the button.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { if (!IsLabel && e.Button == MouseButtons.Left) { _down = true; Invalidate(); } base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { if (_down) { _down = false; Invalidate(); } base.OnMouseUp(e); }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

        public bool Latched { get => _latched; set { if (_latched != value) { _latched = value; Invalidate(); } } }

        /// <summary>
        /// The background, border and left bar are drawn first. Then exactly one text layout runs,
        /// in this order of precedence: sub-line stack, icon with label, multi-line text, single
        /// line.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            var b = ClientRectangle;
            Tx.Prep(g);
            // A latched button with no LatchBack paints exactly like an unlatched one.
            bool latched = _latched && !LatchBack.IsEmpty;
            Color back = latched ? LatchBack : (_hover && !IsLabel ? BackH : BackN);
            Color txt = latched ? LatchText : (_hover && !IsLabel ? TextH : TextN);
            Color line = latched ? LatchBorder : (_hover && !IsLabel && !BorderH.IsEmpty ? BorderH : BorderN);
            // The disabled look overrides latch and hover, and it removes the border.
            if (!Enabled)
            {
                back = Theme.BgControl; txt = Theme.TextFaint; line = Color.Empty;
            }
            // A press darkens the background to 90%: (200,100,50) becomes (180,90,45).
            if (_down) back = Darken(back, .9);

            // Color.Empty has alpha 0, so an empty background fills nothing and the parent shows
            // through.
            if (back.A > 0) using (var sb = new SolidBrush(back)) g.FillRectangle(sb, b);
            if (!line.IsEmpty && BorderPx > 0)
            {
                // For example, BorderPx 1 at Ux 1.5 gives (int)2.0 = 2 rings. Each ring is inset
                // by k; the -1 keeps the rectangle's right and bottom edges inside the client
                // area.
                int px = Math.Max(1, (int)(BorderPx * Ux + 0.5f));
                using (var pen = new Pen(line))
                    for (int k = 0; k < px; k++)
                        g.DrawRectangle(pen, b.X + k, b.Y + k, b.Width - 1 - 2 * k, b.Height - 1 - 2 * k);
            }
            if (!LeftBar.IsEmpty)
            {
                // The bar is 4*Ux wide, at least 2. The content rectangle then moves right by the
                // bar plus 4*Ux (8 px at Ux 1), so all text and icon layout below sits beside the
                // bar.
                int barW = Math.Max(2, (int)(4 * Ux + 0.5f));
                using (var sb = new SolidBrush(Enabled ? LeftBar : Theme.TextFaint))
                    g.FillRectangle(sb, b.X, b.Y, barW, b.Height);
                int pad = barW + (int)(4 * Ux + 0.5f);
                b.X += pad; b.Width -= pad;
            }

            float sp = SpacingEm * Ux;
            float icoPx = IconSize * Ux;
            float gap = 10f * Ux;                       // icon ↔ label
            // When IconColor is set it is used in every state; when it is empty the icon follows
            // the current text colour.
            Color iconCol = IconColor.IsEmpty ? txt
                : (latched || IsLabel || !_hover ? IconColor : IconColor);
            if (!Enabled) iconCol = txt;
            bool hasIcon = Icon != Glyph.None;

            // Sub-line present: stack label over "Hold 3s · 03:42".
            if (!string.IsNullOrEmpty(SubText))
            {
                // With a sub-line, the icon and Align are ignored. Both lines are centred
                // horizontally and stacked with a 3*Ux gap.
                var main = Tx.Measure(g, Text, Fnt, sp);
                var sub = Tx.Measure(g, SubText, SubFnt, 1f * Ux);
                float total = main.Height + 3f * Ux + sub.Height;
                // The stack is centred vertically: a 60 px area holding a 40 px stack starts 10 px
                // below the top.
                float y0 = b.Top + (b.Height - total) / 2f;
                Tx.Draw(g, Text, Fnt, txt, b.Left + (b.Width - main.Width) / 2f, y0, sp);
                Color sc = latched ? SubColorL : SubColorN;
                if (!Enabled) sc = txt;
                Tx.Draw(g, SubText, SubFnt, sc, b.Left + (b.Width - sub.Width) / 2f,
                        y0 + main.Height + 3f * Ux, 1f * Ux);
                return;
            }

            if (hasIcon)
            {
                var tm = Tx.Measure(g, Text, Fnt, sp);
                // Without text the content is the icon alone. Icon 12, gap 10 and text 50 give 72.
                float contentW = icoPx + (tm.Width > 0 ? gap + tm.Width : 0);
                // Only HAlign.Left is honoured here, with a 6*Ux inset; every other value centres
                // the content.
                float x0 = Align == HAlign.Left ? b.Left + 6 * Ux
                         : b.Left + (b.Width - contentW) / 2f;
                var ir = new RectangleF(x0, b.Top + (b.Height - icoPx) / 2f, icoPx, icoPx);
                float alpha = 1f;
                if (IconPulse)
                    alpha = (float)(0.35 + 0.65 * (0.5 + 0.5 * Math.Cos(_pulsePhase * Math.PI * 2)));
                // The scaled alpha replaces iconCol's own alpha.
                IconGlyphs.Draw(g, Icon, ir, icoPx, Color.FromArgb((int)(255 * alpha), iconCol));
                if (tm.Width > 0)
                    Tx.Draw(g, Text, Fnt, txt, x0 + icoPx + gap,
                            b.Top + (b.Height - tm.Height) / 2f, sp);
                return;
            }
            // Multi-line labels.
            if (Text != null && Text.IndexOf('\n') >= 0)
            {
                var lines = Text.Split('\n');
                // Line pitch is 1.45 times the font height, and the whole block is centred
                // vertically.
                float lh = Fnt.Height * 1.45f;
                float total = lh * lines.Length;
                float y = b.Top + (b.Height - total) / 2f;
                foreach (var ln in lines)
                {
                    var lm = Tx.Measure(g, ln, Fnt, sp);
                    // Each line is placed on its own by Align: right-aligned, left-aligned or
                    // centred.
                    float lx = Align == HAlign.Right ? b.Right - lm.Width
                             : Align == HAlign.Left ? b.Left
                             : b.Left + (b.Width - lm.Width) / 2f;
                    Tx.Draw(g, ln, Fnt, txt, lx, y, sp);
                    y += lh;
                }
                return;
            }
            Tx.DrawIn(g, Text, Fnt, txt, b, Align, sp);
        }

        /// <summary>
        /// Scales RGB and keeps alpha; a fully transparent colour is returned unchanged.
        /// </summary>
        private static Color Darken(Color c, double f) =>
            c.A == 0 ? c : Color.FromArgb(c.A, (int)(c.R * f), (int)(c.G * f), (int)(c.B * f));

        // ---- factories for the recurring button families ----
        /// <summary>Grey inactive button (palette B/C).</summary>
        public static HelmButton Grey(string text) => new HelmButton
        {
            Text = text, BackN = Theme.BgControl, BackH = Theme.BgControlHover,
            TextN = Theme.TextSecondary, TextH = Theme.TextPrimary, Weight = 600, SpacingEm = 1f, TextPx = 11
        };

        /// <summary>Amber-tinted utility button (palette B "amber outline/tint").</summary>
        public static HelmButton AmberTint(string text) => new HelmButton
        {
            Text = text,
            BackN = Theme.Over(Theme.BgPanel, Theme.Amber, .10),
            BackH = Theme.Over(Theme.BgPanel, Theme.Amber, .20),
            TextN = Theme.Amber, TextH = Theme.Amber, Weight = 700, SpacingEm = 1f, TextPx = 11
        };

        /// <summary>Amber outline on dark (palette B "amber outline").</summary>
        public static HelmButton AmberOutline(string text) => new HelmButton
        {
            Text = text, BackN = Color.Empty, BackH = Theme.Over(Theme.BgPanel, Theme.Amber, .08),
            BorderN = Theme.Over(Theme.BgPanel, Theme.Amber, .4), BorderH = Theme.Over(Theme.BgPanel, Theme.Amber, .4),
            TextN = Theme.Amber, TextH = Theme.Amber, Weight = 700, SpacingEm = 2f, TextPx = 11
        };

        /// <summary>STOP / SETUP: grey outline, widened tracking (palette C).</summary>
        public static HelmButton GreyOutline(string text) => new HelmButton
        {
            Text = text, BackN = Color.Empty, BackH = Color.Empty,
            BorderN = Theme.BorderCol, BorderH = Theme.TextFaint,
            TextN = Theme.TextSecondary, TextH = Theme.TextPrimary, Weight = 600, SpacingEm = 2f, TextPx = 11
        };
    }

    // ---------------- SegmentedToggle ------------------------------------------
    public class SegmentedToggle : Control
    {
        /// <summary>
        /// These are plain fields: assigning them does not repaint, and nothing checks
        /// SelectedIndex against Items.
        /// </summary>
        public string[] Items = new string[0];
        /// <summary>
        /// An index outside Items leaves no segment highlighted.
        /// </summary>
        public int SelectedIndex;
        public float TextPx = 12;
        public int Weight = 600;
        public float PadX = 14f, PadY = 10f;
        public bool Flex = true;
        public bool UseOswald;
        public Color TrackColor = Theme.BgElement;
        public Color ActiveBack = Theme.Amber;
        public Color ActiveText = Theme.OnAmber;
        public Color InactiveText = Theme.TextLabel;
        public float Ux = 1f;
        public bool DimAll;                 // dims every segment and ignores clicks

        /// <summary>
        /// Raised after SelectedIndex is updated, including when the already selected segment is
        /// clicked again.
        /// </summary>
        public event Action<int> ItemClicked;

        /// <summary>
        /// -1 means no segment is hovered.
        /// </summary>
        private int _hover = -1;
        private Font _font;
        private float _fpx = -1;

        public SegmentedToggle()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
        }

        private Font Fnt
        {
            get
            {
                // Here the font size is multiplied by Ux, unlike HelmButton.TextPx.
                float px = TextPx * Ux;
                if (_font == null || Math.Abs(_fpx - px) > .1f)
                {
                    _font?.Dispose();
                    _font = UseOswald ? Theme.OswaldPx(px, Weight) : Theme.BarlowPx(px, Weight);
                    _fpx = px;
                }
                return _font;
            }
        }

        private Rectangle SegRect(int i)
        {
            // Gaps and inset scale with Ux, at least 1 px.
            int gap = Math.Max(1, (int)(3 * Ux + .5f));
            int inset = Math.Max(1, (int)(2 * Ux + .5f));
            // Items is empty, so the division below is never reached with n = 0.
            int n = Items.Length;
            if (n == 0) return Rectangle.Empty;
            // Width 300 at Ux 1 gives gap 3 and inset 2, so with 3 items segW = (300-6-4)/3 = 96
            // and the segments start at x = 3, 101 and 199.
            int segW = (Width - 2 * gap - inset * (n - 1)) / n;
            int x = gap + i * (segW + inset);
            // The last segment takes the rounding remainder and stops gap pixels from the right
            // edge; in the example its width is 300-3-199 = 98.
            if (i == n - 1) segW = Width - gap - x;
            return new Rectangle(x, gap, segW, Height - 2 * gap);
        }

        private int HitSeg(Point p)
        {
            // A point in a gap or the outer margin matches no segment and returns -1.
            for (int i = 0; i < Items.Length; i++) if (SegRect(i).Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // While DimAll is set, hover is cleared on the next mouse move.
            int h = DimAll ? -1 : HitSeg(e.Location);
            if (h != _hover) { _hover = h; Invalidate(); }
        }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (_hover >= 0) { _hover = -1; Invalidate(); } }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (DimAll || e.Button != MouseButtons.Left) return;
            int h = HitSeg(e.Location);
            // The selection is stored and a repaint queued before listeners run, so a handler sees
            // the new SelectedIndex.
            if (h >= 0) { SelectedIndex = h; Invalidate(); ItemClicked?.Invoke(h); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Tx.Prep(g);
            using (var tk = new SolidBrush(TrackColor)) g.FillRectangle(tk, ClientRectangle);
            double dim = DimAll ? 0.3 : 1.0;
            for (int i = 0; i < Items.Length; i++)
            {
                var r = SegRect(i);
                // DimAll hides the selection highlight as well as dimming the text.
                bool sel = (i == SelectedIndex && !DimAll);
                if (sel) using (var ab = new SolidBrush(ActiveBack)) g.FillRectangle(ab, r);
                Color c = sel ? ActiveText : (i == _hover ? Theme.TextPrimary : InactiveText);
                // Dimming sets alpha to (int)(255*0.3) = 76.
                if (dim < 1) c = Color.FromArgb((int)(255 * dim), c);
                Tx.DrawIn(g, Items[i], Fnt, c, r, HAlign.Center, .5f * Ux);
            }
        }
    }

    // ---------------- Topbar pills ---------------------------------------------
    /// <summary>Green/red dot + CONNECTED + latency.</summary>
    public class ConnChip : Control
    {
        /// <summary>
        /// Public fields do not repaint on assignment; Set is the path that stores and invalidates.
        /// </summary>
        public bool Connected;
        public string Latency = "";
        public float Ux = 1f;
        private Font _f1, _f2;
        private float _px = -1;

        public ConnChip()
        { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }

        public void Set(bool connected, string latency)
        {
            // Unchanged values return early without a repaint.
            if (connected == Connected && latency == Latency) return;
            Connected = connected; Latency = latency; Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Tx.Prep(g);
            using (var bg = new SolidBrush(Theme.BgElement)) g.FillRectangle(bg, ClientRectangle);
            // Both fonts are rebuilt together when Ux changes by more than .01.
            if (_f1 == null || Math.Abs(_px - Ux) > .01f)
            {
                _f1?.Dispose(); _f2?.Dispose();
                _f1 = Theme.BarlowPx(11 * Ux, 700);
                _f2 = Theme.OswaldPx(11 * Ux, 400);
                _px = Ux;
            }
            // At Ux 1 the 10 px status square starts at x = 14, and the text starts at 14+10+8 =
            // 32.
            float dot = 14 * Ux, dotD = 10 * Ux, gap = 8 * Ux;
            Color dc = Connected ? Theme.RunGreen : Theme.Red;
            using (var sb = new SolidBrush(dc)) g.FillRectangle(sb, dot, Height / 2f - dotD / 2, dotD, dotD);
            // Only the connected state gets a halo around the square.
            if (Connected) GlowPainter.DrawHalo(g, new Rectangle((int)dot, (int)(Height / 2f - dotD / 2), (int)dotD, (int)dotD), dc, .5f, (int)(5 * Ux));
            float tx = dot + dotD + gap;
            var sz = Tx.Measure(g, Connected ? "CONNECTED" : "OFFLINE", _f1, 1f * Ux);
            var ls = Tx.Measure(g, Latency, _f2);
            // The latency line is drawn 5% of the first line's height higher than a plain stack,
            // tightening the two lines.
            float blockH = sz.Height + ls.Height * .95f;
            float y = Height / 2f - blockH / 2;
            Tx.Draw(g, Connected ? "CONNECTED" : "OFFLINE", _f1, Theme.TextSecondary, tx, y, 1f * Ux);
            Tx.Draw(g, Latency, _f2, Theme.TextMutedC, tx, y + sz.Height * .95f);
        }
    }

    /// <summary>State icon + label, centred.</summary>
    public class StatePill : Control
    {
        /// <summary>
        /// Until Set is called, the pill shows IDLE with a diamond in the label colour.
        /// </summary>
        private string _label = "IDLE";
        private Glyph _icon = Glyph.Diamond;
        private Color _fg = Theme.TextLabel, _bg = Theme.BgElement;
        public float Ux = 1f;
        private Font _f;
        private float _px = -1;

        public StatePill()
        { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }

        public void Set(string label, Glyph icon, Color fg, Color bg)
        {
            // A call with the same label, icon and colours causes no repaint.
            if (label == _label && icon == _icon && fg == _fg && bg == _bg) return;
            _label = label; _icon = icon; _fg = fg; _bg = bg; Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Tx.Prep(g);
            using (var bg = new SolidBrush(_bg)) g.FillRectangle(bg, ClientRectangle);
            // The font is rebuilt only when Ux has changed since the last build.
            if (_f == null || Math.Abs(_px - Ux) > .01f) { _f?.Dispose(); _f = Theme.BarlowPx(13 * Ux, 700); _px = Ux; }
            float icoD = 15 * Ux, gap = 9 * Ux;
            var sz = Tx.Measure(g, _label, _f, 2 * Ux);
            var totalW = icoD + gap + sz.Width;
            // Icon, gap and label are centred together; Width 200 at Ux 1 with a 60 px label gives
            // 15+9+60 = 84 and x = 58.
            var x = (Width - totalW) / 2;
            IconGlyphs.Draw(g, _icon, new RectangleF(x, Height / 2f - icoD / 2, icoD, icoD), icoD, _fg);
            Tx.Draw(g, _label, _f, _fg, x + icoD + gap, Height / 2f - sz.Height / 2, 2 * Ux);
        }
    }

    /// <summary>
    /// "WCS" caption, the fixture's colour square and the active WCS code,
    /// followed by the fixture's name when it fits.
    /// </summary>
    public class WcsChip : Control
    {
        /// <summary>
        /// Public fields; SetFixture is the path that stores and repaints.
        /// </summary>
        public string Wcs = "G54";
        public float Ux = 1f;
        public Color FixtureColor = Color.Empty;
        public string FixtureName = "";

        public WcsChip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public void SetFixture(string wcs, Color color, string name)
        {
            // Unchanged values skip the repaint.
            if (Wcs == wcs && FixtureColor == color && FixtureName == name) return;
            Wcs = wcs; FixtureColor = color; FixtureName = name; Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Tx.Prep(g);
            using (var bg = new SolidBrush(Theme.BgElement)) g.FillRectangle(bg, ClientRectangle);
            // No fixture colour -> amber; the name is dropped when the row overflows.
            Color col = FixtureColor.IsEmpty ? Theme.Amber : FixtureColor;
            // A null name is treated as empty, so no name is measured or drawn.
            string name = FixtureName ?? "";
            // These fonts are created and disposed on every paint rather than cached.
            using (var lf = Theme.BarlowPx(11 * Ux, 700))
            using (var cf = Theme.OswaldPx(15 * Ux, 600))
            using (var nf = Theme.BarlowPx(11 * Ux, 600))
            {
                var ls = Tx.Measure(g, "WCS", lf, 1f * Ux);
                var cs = Tx.Measure(g, Wcs, cf);
                float sq = 8 * Ux, gap = 6 * Ux;
                var ns = name.Length > 0 ? Tx.Measure(g, name, nf, .5f * Ux) : SizeF.Empty;
                float nameW = name.Length > 0 ? gap + ns.Width : 0;
                // The row is caption, gap, square, 5*Ux, code and then the optional name.
                float totalW = ls.Width + gap + sq + 5 * Ux + cs.Width + nameW;
                // The name is dropped when the row is wider than Width less 8*Ux. If the row is
                // still wider without it, x below goes negative and the row is cut off at both
                // sides.
                if (totalW > Width - 8 * Ux && name.Length > 0)
                {
                    nameW = 0;
                    totalW -= gap + ns.Width;
                }
                float x = (Width - totalW) / 2f;
                Tx.Draw(g, "WCS", lf, Theme.TextMutedC, x, Height / 2f - ls.Height / 2, 1f * Ux);
                float sx = x + ls.Width + gap;
                using (var sb = new SolidBrush(col))
                    g.FillRectangle(sb, sx, Height / 2f - sq / 2, sq, sq);
                float cx = sx + sq + 5 * Ux;
                // The WCS code is drawn in the same colour as the square.
                Tx.Draw(g, Wcs, cf, col, cx, Height / 2f - cs.Height / 2);
                if (nameW > 0)
                    Tx.Draw(g, name, nf, Theme.TextSecondary, cx + cs.Width + gap,
                            Height / 2f - ns.Height / 2, .5f * Ux);
            }
        }
    }

    /// <summary>SPINDLE and ACTUAL feed readouts, separated by a hairline.</summary>
    public class LiveCluster : Control
    {
        /// <summary>
        /// Public fields; Set stores all three values and repaints only when one of them differs.
        /// </summary>
        public bool SpindleOn;
        public string SpindleVal = "OFF", FeedVal = "0 mm/min";
        public float Ux = 1f;

        public LiveCluster()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public void Set(string spindle, bool spindleOn, string feed)
        {
            if (spindle == SpindleVal && spindleOn == SpindleOn && feed == FeedVal) return;
            SpindleVal = spindle; SpindleOn = spindleOn; FeedVal = feed; Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Tx.Prep(g);
            using (var bg = new SolidBrush(Theme.BgElement)) g.FillRectangle(bg, ClientRectangle);
            using (var lab = Theme.BarlowPx(11 * Ux, 700))
            using (var val = Theme.OswaldPx(15 * Ux, 600))
            using (var sep = new SolidBrush(Theme.Seam))
            {
                // Two fixed columns, each a caption above its value.
                var items = new[] { ("SPINDLE", SpindleVal), ("ACTUAL", FeedVal) };
                // The spindle value is amber while on; the feed value is always in the feed
                // colour.
                var vc = new[] { SpindleOn ? Theme.Amber : Theme.TextMutedC, Theme.FeedCyan };
                float x = 16 * Ux, gap = 14 * Ux;
                for (int i = 0; i < items.Length; i++)
                {
                    var lb = Tx.Measure(g, items[i].Item1, lab, 1 * Ux);
                    var valSize = Tx.Measure(g, items[i].Item2, val);
                    // Each column is as wide as the wider of its caption and its value, so the
                    // next column starts after both.
                    float w = Math.Max(lb.Width, valSize.Width);
                    // The value overlaps the caption by 8% of its height, and the pair is centred
                    // vertically.
                    float th = lb.Height + valSize.Height * .92f;
                    float y = Height / 2f - th / 2;
                    Tx.Draw(g, items[i].Item1, lab, Theme.TextMutedC, x, y, 1 * Ux);
                    Tx.Draw(g, items[i].Item2, val, vc[i], x, y + lb.Height * .92f);
                    x += w + gap;
                    if (i < items.Length - 1)
                    {
                        // The separator goes only between columns: 26*Ux tall, centred, at least 1
                        // px wide, followed by another gap.
                        g.FillRectangle(sep, x, Height / 2f - 13 * Ux, Math.Max(1, 1 * Ux), 26 * Ux);
                        x += Math.Max(1, 1 * Ux) + gap;
                    }
                }
            }
        }
    }
}
