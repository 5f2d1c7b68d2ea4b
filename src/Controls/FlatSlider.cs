using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// Flat horizontal slider over a linear range: a thin track filled in the accent colour up to
    /// a square thumb, an optional tick mark, and a drag that snaps to a step. ValueChanged fires
    /// on every change (drag or code); ValueCommitted fires once when a drag that changed the
    /// value ends.
    /// </summary>
    public class FlatSlider : Control
    {
        private double _min, _max = 1, _snap, _value;
        private double _tick = double.NaN;
        private Color _accent = Theme.Amber;
        private float _ux = 1f;

        private bool _dragging, _touchDriven;
        private double _valueAtPress;

        public event EventHandler ValueChanged;
        public event EventHandler ValueCommitted;

        public FlatSlider()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.StandardDoubleClick, false);
            TabStop = false;
            BackColor = Theme.BgPanel;
        }

        /// <summary>Fill, thumb and tick colour.</summary>
        public Color Accent { get => _accent; set { if (_accent != value) { _accent = value; Invalidate(); } } }

        /// <summary>Dpi factor (1.0 at 96 dpi).</summary>
        public float Ux { get => _ux; set { if (Math.Abs(_ux - value) > .001f) { _ux = value; Invalidate(); } } }

        /// <summary>Value the tick mark stands at; NaN hides it.</summary>
        public double TickValue
        {
            get => _tick;
            set
            {
                // NaN never equals itself, so both-NaN is checked on its own.
                if (_tick == value || (double.IsNaN(_tick) && double.IsNaN(value))) return;
                _tick = value; Invalidate();
            }
        }

        /// <summary>Current value, kept inside the range. Setting it from code does not snap it.</summary>
        public double Value
        {
            get => _value;
            set
            {
                double v = Clamp(value);
                if (v == _value) return;
                _value = v;
                Invalidate();
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Sets the range and the drag step (0 = continuous). The current value is
        /// pulled inside the new range.</summary>
        public void SetFlatLinear(double min, double max, double snap)
        {
            if (max < min) { double t = min; min = max; max = t; }
            _min = min; _max = max; _snap = Math.Max(0, snap);
            Invalidate();
            Value = _value;
        }

        private double Clamp(double v)
        {
            if (double.IsNaN(v)) return _value;
            return Math.Max(_min, Math.Min(_max, v));
        }

        // ---- geometry ----

        private float ThumbW => Math.Max(10f, 18f * Ux);
        private float TrackLeft => ThumbW / 2f + 1;
        private float TrackRight => Width - ThumbW / 2f - 1;

        private float XOf(double v)
        {
            double span = _max - _min;
            double f = span > 0 ? (v - _min) / span : 0;
            return (float)(TrackLeft + f * (TrackRight - TrackLeft));
        }

        /// <summary>Value under a client x, snapped to the step and clamped to the range.</summary>
        private double ValueAt(int x)
        {
            float w = TrackRight - TrackLeft;
            double f = w > 0 ? (x - TrackLeft) / w : 0;
            f = Math.Max(0, Math.Min(1, f));
            double v = _min + f * (_max - _min);
            if (_snap > 0)
            {
                v = Math.Round(v / _snap) * _snap;
                // Rounding to the step's own decimals keeps 0.1-steps from reading 0.30000000000000004.
                int dec = Decimals(_snap);
                if (dec >= 0) v = Math.Round(v, dec);
            }
            return Clamp(v);
        }

        private static int Decimals(double step)
        {
            for (int d = 0; d <= 10; d++)
                if (Math.Abs(step * Math.Pow(10, d) - Math.Round(step * Math.Pow(10, d))) < 1e-9) return d;
            return -1;
        }

        // ---- input: mouse, and touch bridged to the mouse stream by TouchInput ----

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || !Enabled) return;
            _dragging = true;
            _valueAtPress = _value;
            // Touch presses skip Capture: the bridge restores or releases capture straight after
            // the synthetic down, and the touch up ends the drag.
            _touchDriven = TouchInput.InSynthesis;
            if (!_touchDriven) Capture = true;
            Value = ValueAt(e.X);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragging) Value = ValueAt(e.X);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!_dragging) return;
            Value = ValueAt(e.X);
            EndDrag();
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // A capture change made by the touch bridge must not end a touch drag.
            if (TouchInput.CaptureChangeIsSynthetic || _touchDriven) return;
            if (_dragging && !Capture) EndDrag();
        }

        private void EndDrag()
        {
            _dragging = false;
            _touchDriven = false;
            if (Capture) Capture = false;
            Invalidate();
            if (_value != _valueAtPress) ValueCommitted?.Invoke(this, EventArgs.Empty);
        }

        // ---- drawing ----

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            using (var bg = new SolidBrush(BackColor)) g.FillRectangle(bg, ClientRectangle);
            float cy = Height / 2f;
            float trackH = Math.Max(3f, 4f * Ux);
            float l = TrackLeft, r = TrackRight;
            if (r <= l) return;
            Color accent = Enabled ? _accent : Theme.TextFaint;

            using (var tb = new SolidBrush(Theme.BgControl))
                g.FillRectangle(tb, l, cy - trackH / 2f, r - l, trackH);
            using (var tp = new Pen(Theme.BorderCol2))
                g.DrawRectangle(tp, l, cy - trackH / 2f, r - l, trackH);

            float x = XOf(_value);
            using (var fb = new SolidBrush(Theme.Over(Theme.BgControl, accent, 0.75)))
                g.FillRectangle(fb, l, cy - trackH / 2f, x - l, trackH);

            if (!double.IsNaN(_tick) && _tick >= _min && _tick <= _max)
            {
                float tx = (float)Math.Round(XOf(_tick));
                float th = Math.Max(8f, Height * 0.62f);
                using (var p = new Pen(Theme.TextMutedC, Math.Max(1f, 2f * Ux)))
                    g.DrawLine(p, tx, cy - th / 2f, tx, cy + th / 2f);
            }

            float tw = ThumbW, thh = Math.Min(Height - 2, Math.Max(12f, 24f * Ux));
            var k = new RectangleF(x - tw / 2f, cy - thh / 2f, tw, thh);
            if (_dragging)
            {
                // soft halo while held
                int halo = Math.Max(2, (int)(6 * Ux + 0.5f));
                for (int i = 1; i <= halo; i++)
                {
                    double f = 1.0 - (double)i / (halo + 1);
                    using (var p = new Pen(Color.FromArgb((int)(70 * f * f), accent)))
                        g.DrawRectangle(p, k.X - i, k.Y - i, k.Width + 2 * i - 1, k.Height + 2 * i - 1);
                }
            }
            using (var lg = new LinearGradientBrush(new RectangleF(k.X, k.Y - 1, k.Width, k.Height + 2),
                       accent, Theme.Over(Theme.BgControl, accent, 0.7), 90f))
                g.FillRectangle(lg, k);
            using (var ring = new Pen(_dragging ? Color.White : Theme.Over(accent, Color.White, 0.3)))
                g.DrawRectangle(ring, k.X, k.Y, k.Width - 1, k.Height - 1);
        }
    }
}
