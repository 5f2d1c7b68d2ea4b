using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// One hold-to-jog pad: an X/Y direction (DirX, DirY of −1/0/+1, diagonals included) or, with
    /// <see cref="IsZ"/>, up/down (DirY) on the vertical axis <see cref="Axis"/>. Pressed fires
    /// on press, Released on release; the face shows a double chevron for continuous jog and a
    /// single chevron against a stop bar in <see cref="StepMode"/>. Touch arrives through
    /// TouchInput as a synthetic press and release, like the jog stick.
    /// </summary>
    public class JogPadButton : Control
    {
        private bool _held, _touchDriven, _stepMode;
        private float _ux = 1f;

        public event EventHandler Pressed;
        public event EventHandler Released;

        public JogPadButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.StandardDoubleClick, false);
            TabStop = false;
            BackColor = Theme.BgPanel;
        }

        /// <summary>X direction, −1, 0 or +1.</summary>
        public int DirX { get; set; }
        /// <summary>Y direction (up/down for a vertical pad), −1, 0 or +1.</summary>
        public int DirY { get; set; }
        /// <summary>A vertical-axis pad (Z or a rotary on the vertical stick slot).</summary>
        public bool IsZ { get; set; }
        /// <summary>The axis a vertical pad drives (2 = Z).</summary>
        public int Axis { get; set; } = 2;
        /// <summary>Step jog face instead of continuous jog.</summary>
        public bool StepMode { get => _stepMode; set { if (_stepMode != value) { _stepMode = value; Invalidate(); } } }
        /// <summary>Dpi factor (1.0 at 96 dpi).</summary>
        public float Ux { get => _ux; set { if (Math.Abs(_ux - value) > .001f) { _ux = value; Invalidate(); } } }

        /// <summary>Releases the pad whatever started the press (safety net for a lost release).</summary>
        public void ForceRelease()
        {
            _touchDriven = false;
            Release();
        }

        private void Release()
        {
            if (!_held) return;
            _held = false;
            _touchDriven = false;
            if (Capture) Capture = false;
            Invalidate();
            Released?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || !Enabled || _held) return;
            _held = true;
            // As with the jog stick, a touch press skips Capture: the bridge drops capture right
            // after the synthetic down, and the touch up (or SafetyCheck) releases the pad.
            _touchDriven = TouchInput.InSynthesis;
            if (!_touchDriven) Capture = true;
            Invalidate();
            Pressed?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Release();
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            if (TouchInput.CaptureChangeIsSynthetic || _touchDriven) return;
            if (!Capture) Release();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            if (!Enabled) ForceRelease();
            Invalidate();
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Tx.Prep(g);
            var r = ClientRectangle;
            Color back = _held ? Theme.Over(Theme.BgPanel, Theme.Amber, 0.22) : Theme.BgControl;
            Color line = _held ? Theme.Amber : Theme.BorderCol2;
            Color ink = !Enabled ? Theme.TextFaint : _held ? Theme.AmberBright : Theme.TextSecondary;
            using (var b = new SolidBrush(BackColor)) g.FillRectangle(b, r);
            using (var b = new SolidBrush(back)) g.FillRectangle(b, r);
            using (var p = new Pen(line)) g.DrawRectangle(p, 0, 0, r.Width - 1, r.Height - 1);

            bool label = !string.IsNullOrEmpty(Text);
            float s = Math.Min(r.Width, r.Height) * (label ? 0.22f : 0.3f);
            float cx = r.Width / 2f, cy = label ? r.Height * 0.38f : r.Height / 2f;
            // screen direction: +Y is up
            float dx = DirX, dy = -DirY;
            if (IsZ) dx = 0;
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            if (len > 0)
            {
                dx /= len; dy /= len;
                var sm = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var pen = new Pen(ink, Math.Max(2f, 2.6f * _ux)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                {
                    if (_stepMode)
                    {
                        Chevron(g, pen, cx - dx * s * 0.25f, cy - dy * s * 0.25f, dx, dy, s);
                        // the stop bar across the tip: one step, then stop
                        float bx = cx + dx * s * 0.45f, by = cy + dy * s * 0.45f;
                        g.DrawLine(pen, bx - dy * s * 0.7f, by + dx * s * 0.7f, bx + dy * s * 0.7f, by - dx * s * 0.7f);
                    }
                    else
                    {
                        Chevron(g, pen, cx - dx * s * 0.3f, cy - dy * s * 0.3f, dx, dy, s);
                        Chevron(g, pen, cx + dx * s * 0.3f, cy + dy * s * 0.3f, dx, dy, s);
                    }
                }
                g.SmoothingMode = sm;
            }
            if (label)
                using (var f = Theme.OswaldPx(14f * _ux, 600))
                    Tx.DrawIn(g, Text, f, ink, new RectangleF(0, r.Height * 0.62f, r.Width, r.Height * 0.3f), HAlign.Center, 0.5f * _ux);
        }

        /// <summary>A "&gt;" pointing along (dx, dy) with its tip at (x, y) + half size.</summary>
        private static void Chevron(Graphics g, Pen pen, float x, float y, float dx, float dy, float s)
        {
            float h = s * 0.5f;
            var tip = new PointF(x + dx * h * 0.5f, y + dy * h * 0.5f);
            var a = new PointF(tip.X - dx * h - dy * h, tip.Y - dy * h + dx * h);
            var b = new PointF(tip.X - dx * h + dy * h, tip.Y - dy * h - dx * h);
            g.DrawLines(pen, new[] { a, tip, b });
        }
    }
}
