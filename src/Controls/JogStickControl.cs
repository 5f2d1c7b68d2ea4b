/*
 * Turns a pointer position into a jog deflection and reports it through DeflectionChanged. Mouse
 * handlers set _active and call UpdateFromPoint, which stores a clamped raw position for painting
 * and a dead-zone-rescaled deflection for listeners. Release springs both back to zero and reports
 * (0, 0). Presses synthesized by TouchInput are marked touch-driven and skip Capture, so ending
 * them depends on the bridge's synthetic button-up or on an outside caller polling SafetyCheck.
 * OnPaint branches on Vertical exactly like UpdateFromPoint, so the knob drawn always matches the
 * last computed position.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// Jog joystick drawn as a square knob in an inset well. In X/Y mode the knob
    /// moves freely within a circle; with <see cref="Vertical"/> set it moves only
    /// up and down (Z). Deflection past the dead zone is reported through
    /// <see cref="DeflectionChanged"/>.
    /// </summary>
    public class JogStickControl : Control
    {
        /// <summary>
        /// In vertical mode the X deflection is always 0 and only the Y axis moves, both in input
        /// handling and in painting.
        /// </summary>
        public bool Vertical;
        public event Action<double, double> DeflectionChanged;

        /// <summary>
        /// Worked values: magnitude 0.10 reports 0, magnitude 0.56 reports (0.56-0.12)/0.88 = 0.5,
        /// and magnitude 1 reports 1, so output still spans the full 0..1 range.
        /// </summary>
        private const double Dead = 0.12;     // deflection normalised to the usable radius

        private bool _active;
        /// <summary>
        /// Raw values are the knob position clamped to the unit circle (or to -1..1 in Z) and are
        /// used only for drawing; the deflection values are what listeners receive.
        /// </summary>
        private double _rawX, _rawY;
        private double _defX, _defY;

        public JogStickControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.BgPanel;
        }

        // knob geometry scales off the control size
        private int KnobXY => (int)(Math.Min(Width, Height) * 0.469 + 0.5);
        /// <summary>
        /// For a 100x100 control, KnobXY = (int)(46.9+0.5) = 47, so travel = 50 - 23.5 - 2 = 24.5
        /// px; the floor of 6 keeps the divisor in UpdateFromPoint away from zero on tiny controls.
        /// </summary>
        private double TravelXY => Math.Max(6, Math.Min(Width, Height) / 2.0 - KnobXY / 2.0 - 2);
        private int KnobZW => (int)(Width * 0.767 + 0.5);
        private int KnobZH => (int)(Width * 0.733 + 0.5);
        /// <summary>
        /// For Width 60, Height 200 and Ux 1: KnobZH = 44, so travel = 100 - 22 - 9 = 69 px.
        /// </summary>
        private double TravelZ => Math.Max(6, Height / 2.0 - KnobZH / 2.0 - 9 * Ux);

        /// <summary>Dpi factor (1.0 at 96 dpi). All fixed-pixel geometry scales by this.</summary>
        public float Ux = 1f;

        // -------------------- input: mouse and touch (WM_TOUCH) --------------------
        // Touch is bridged to the documented mouse stream, with an owner-preserving
        // guard so a synthetic release cannot close an unrelated control's modal capture.

        private bool _touchDriven;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            _active = true;
            // Touch presses skip Capture because the bridge restores or releases capture itself
            // straight after its synthetic button-down.
            _touchDriven = TouchInput.InSynthesis;
            if (!_touchDriven)
                Capture = true;
            UpdateFromPoint(e.Location);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_active) UpdateFromPoint(e.Location);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Release();
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // Capture changes made while the bridge is synthesizing, or on a touch-driven stick,
            // are ignored; for real mouse use, losing capture springs the stick back.
            if (TouchInput.CaptureChangeIsSynthetic || _touchDriven) return;
            if (!Capture) Release();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            // A touch-driven stick survives focus loss; SafetyCheck ends it once the bridge
            // reports no contact.
            if (_touchDriven) return;
            Release();
        }

        /// <summary>Polled safety net: a touch-driven joystick must spring back the
        /// moment its contact is really gone, even when WM_TOUCHUP / capture-loss never
        /// arrives (OS gesture cancellation, handle teardown).</summary>
        public void SafetyCheck()
        {
            if (!_active) return;
            if (_touchDriven ? !TouchInput.HasActiveContact(this) : !Capture) Release();
        }

        /// <summary>
        /// Unconditional spring-back for outside callers, whatever kind of input is active.
        /// </summary>
        public void ForceRelease()
        {
            _touchDriven = false;
            Release();
        }

        /// <summary>Springs back to centre.</summary>
        private void Release()
        {
            // Returns early when already centred and idle, so repeated calls do not raise
            // duplicate (0, 0) events; a leftover nonzero deflection is still cleared.
            if (!_active && _defX == 0 && _defY == 0) return;
            _active = false;
            _touchDriven = false;
            _rawX = _rawY = _defX = _defY = 0;
            Invalidate();
            var h = DeflectionChanged;
            if (h != null) h(0, 0);
        }

        private void UpdateFromPoint(Point pt)
        {
            if (Vertical)
            {
                double t = TravelZ;
                // Screen Y grows downward, so it is inverted to make up positive: with Height 200
                // and travel 69, pt.Y = 31 gives 1.0 and pt.Y = 100 gives 0.
                double rz = (Height / 2.0 - pt.Y) / t;
                rz = Math.Max(-1, Math.Min(1, rz));
                _rawX = 0; _rawY = rz;
                double az = Math.Abs(rz);
                _defX = 0;
                _defY = az < Dead ? 0 : Math.Sign(rz) * (az - Dead) / (1 - Dead);
            }
            else
            {
                double t = TravelXY;
                double cx = Width / 2.0, cy = Height / 2.0;
                double rx = (pt.X - cx) / t, ry = (cy - pt.Y) / t;
                double mag = Math.Sqrt(rx * rx + ry * ry);
                // Scaling back onto the unit circle keeps the direction: a point at (2, 0) becomes
                // (1, 0).
                if (mag > 1) { rx /= mag; ry /= mag; mag = 1; }
                _rawX = rx; _rawY = ry;
                if (mag < Dead) { _defX = _defY = 0; }
                else
                {
                    // Only the magnitude is rescaled, and the unit direction is kept: direction
                    // (0.6, 0.8) at magnitude 0.56 reports (0.3, 0.4).
                    double m = (mag - Dead) / (1 - Dead);
                    _defX = rx / mag * m;
                    _defY = ry / mag * m;
                }
            }
            Invalidate();
            var h = DeflectionChanged;
            // The event is raised on every update, even when the deflection has not changed, for
            // example within the dead zone.
            if (h != null) h(_defX, _defY);
        }

        // -------------------- drawing --------------------

        private void DrawWell(Graphics g, Rectangle sq)
        {
            using (var fb = new SolidBrush(Theme.BgPanelDeep)) g.FillRectangle(fb, sq);

            // inset well shadow: darker along the top edge, lighter on the other three
            int depth = Math.Max(4, (int)(10 * Ux + 0.5f));
            // The alpha fades quadratically inward: with depth 10, row 0 uses 120 and row 5 uses
            // 30; the side and bottom lines only cover the first half of the rows.
            for (int i = 0; i < depth; i++)
            {
                double f = 1.0 - (double)i / depth;
                int a = (int)(120 * f * f);
                int a2 = (int)(45 * f * f);
                using (var p = new Pen(Color.FromArgb(a, Color.Black)))
                    g.DrawLine(p, sq.Left + 1, sq.Top + 1 + i, sq.Right - 2, sq.Top + 1 + i);
                if (i < depth / 2)
                {
                    using (var p = new Pen(Color.FromArgb(a2, Color.Black)))
                    {
                        g.DrawLine(p, sq.Left + 1 + i, sq.Top + 1, sq.Left + 1 + i, sq.Bottom - 2);
                        g.DrawLine(p, sq.Right - 2 - i, sq.Top + 1, sq.Right - 2 - i, sq.Bottom - 2);
                        g.DrawLine(p, sq.Left + 1, sq.Bottom - 2 - i, sq.Right - 2, sq.Bottom - 2 - i);
                    }
                }
            }
            using (var p = new Pen(Theme.BorderCol)) g.DrawRectangle(p, sq.Left, sq.Top, sq.Width - 1, sq.Height - 1);
        }

        private void DrawKnob(Graphics g, RectangleF k)
        {
            var r = new Rectangle((int)Math.Round(k.X), (int)Math.Round(k.Y),
                (int)Math.Round(k.Width), (int)Math.Round(k.Height));

            // amber halo
            int halo = Math.Max(3, (int)(9 * Ux + 0.5f));
            // The rings grow outward by one pixel each; integer truncation can give alpha 0 on the
            // outer rings, and those are skipped.
            for (int i = 1; i <= halo; i++)
            {
                double f = 1.0 - (double)i / (halo + 1);
                int a = (int)(70 * f * f);
                if (a <= 0) continue;
                using (var p = new Pen(Color.FromArgb(a, Theme.Amber)))
                    g.DrawRectangle(p, r.X - i, r.Y - i, r.Width + 2 * i - 1, r.Height + 2 * i - 1);
            }

            // The gradient rectangle reaches one pixel above and below the knob so the filled area
            // lies inside the gradient's span.
            using (var lg = new LinearGradientBrush(new Rectangle(r.X, r.Y - 1, r.Width, r.Height + 2),
                Theme.Amber, Theme.AmberDeep, 90f))
                g.FillRectangle(lg, r);
            using (var edge = new Pen(Color.FromArgb(90, Color.White)))
                g.DrawLine(edge, r.X + 1, r.Y + 1, r.Right - 2, r.Y + 1);
            // A white outline while _active shows that the knob is being held.
            using (var ring = new Pen(_active ? Color.White : Theme.AmberBright))
                g.DrawRectangle(ring, r.X, r.Y, r.Width - 1, r.Height - 1);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            using (var bg = new SolidBrush(BackColor)) g.FillRectangle(bg, ClientRectangle);
            if (Vertical) PaintZ(g);
            else PaintXY(g);
        }

        private void PaintXY(Graphics g)
        {
            var cr = ClientRectangle;
            int side = Math.Min(cr.Width, cr.Height);
            int cx = cr.Left + cr.Width / 2, cy = cr.Top + cr.Height / 2;
            // The well is the largest centred square, and in a non-square control the leftover
            // strips keep BackColor.
            var sq = new Rectangle(cx - side / 2, cy - side / 2, side, side);
            DrawWell(g, sq);

            // dashed inner border
            int bore = (int)(side * 0.086 + 0.5);
            using (var p = new Pen(Theme.BorderCol, 1f) { DashStyle = DashStyle.Dash })
                g.DrawRectangle(p, sq.Left + bore, sq.Top + bore, sq.Width - 2 * bore - 1, sq.Height - 2 * bore - 1);

            double travel = TravelXY;
            int kd = KnobXY;
            // The knob follows the raw position, so it still moves inside the dead zone even
            // though it reports zero there; Y is subtracted because raw Y is up-positive.
            float kx = (float)(cx + _rawX * travel) - kd / 2f;
            float ky = (float)(cy - _rawY * travel) - kd / 2f;
            DrawKnob(g, new RectangleF(kx, ky, kd, kd));
        }

        private void PaintZ(Graphics g)
        {
            var cr = ClientRectangle;
            // In Z mode the well fills the whole client rectangle rather than a square.
            DrawWell(g, cr);
            int cx = cr.Left + cr.Width / 2;

            // short guide marks top and bottom
            float tw = 15 * Ux, th = Math.Max(1.5f, 2 * Ux), hy = 9 * Ux;
            using (var hb = new SolidBrush(Theme.TextFaint))
            {
                g.FillRectangle(hb, cx - tw / 2, cr.Top + hy, tw, th);
                g.FillRectangle(hb, cx - tw / 2, cr.Bottom - hy - th, tw, th);
            }

            int kw = KnobZW, kh = KnobZH;
            double travel = TravelZ;
            // The knob centre is at mid-height offset by raw Y times travel, so at raw ±1 it stops
            // 9*Ux from the edge, matching TravelZ.
            float ky = (float)(cr.Top + cr.Height / 2.0 - _rawY * travel) - kh / 2f;
            DrawKnob(g, new RectangleF(cx - kw / 2f, ky, kw, kh));
        }
    }
}
