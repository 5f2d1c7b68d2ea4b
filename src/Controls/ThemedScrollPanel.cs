using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// Vertical scrolling host with a thin themed bar. Rows go into <see cref="Content"/> at
    /// x 0 and <see cref="ContentWidth"/> wide; after (re)building them the owner calls
    /// <see cref="RefreshExtent"/>. Scrolls by wheel, by dragging the bar, and by dragging the
    /// empty panel (touch reaches it through TouchInput's move synthesis).
    /// </summary>
    public class ThemedScrollPanel : Control
    {
        private readonly Panel _content;
        private int _scroll;          // pixels scrolled down
        private int _extent;          // content height in pixels
        private float _ux = 1f;

        private bool _barDrag, _panDrag, _touchDriven;
        private int _dragStartY, _dragStartScroll;

        public ThemedScrollPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            BackColor = Theme.BgPanel;
            _content = new Panel { BackColor = Theme.BgPanel, Location = Point.Empty, TabStop = false };
            _content.MouseWheel += (s, e) => ScrollBy(-e.Delta);
            _content.MouseDown += (s, e) => BeginPan(e, true);
            _content.MouseMove += (s, e) => MovePan(e, true);
            _content.MouseUp += (s, e) => EndDrag();
            Controls.Add(_content);
            LayoutContent();
        }

        /// <summary>The panel the rows live in; it is moved up and down to scroll.</summary>
        public Panel Content => _content;

        /// <summary>Width the rows should take: the panel less the scroll bar lane.</summary>
        public int ContentWidth => Math.Max(0, Width - BarLane);

        /// <summary>Dpi factor (1.0 at 96 dpi).</summary>
        public float Ux { get => _ux; set { if (Math.Abs(_ux - value) > .001f) { _ux = value; LayoutContent(); Invalidate(); } } }

        private int BarLane => Math.Max(6, (int)(10 * _ux + 0.5f));
        private int MaxScroll => Math.Max(0, _extent - Height);

        /// <summary>Measures the rows again (lowest child bottom), keeps the scroll position
        /// inside the new range and repaints the bar.</summary>
        public void RefreshExtent()
        {
            int bottom = 0;
            foreach (Control c in _content.Controls) bottom = Math.Max(bottom, c.Bottom);
            _extent = bottom;
            _scroll = Math.Max(0, Math.Min(MaxScroll, _scroll));
            LayoutContent();
            Invalidate();
        }

        private void LayoutContent()
        {
            _content.SetBounds(0, -_scroll, ContentWidth, Math.Max(Height, _extent));
        }

        private void ScrollBy(int dy)
        {
            ScrollTo(_scroll + dy);
        }

        private void ScrollTo(int y)
        {
            int s = Math.Max(0, Math.Min(MaxScroll, y));
            if (s == _scroll) return;
            _scroll = s;
            _content.Top = -_scroll;
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            _scroll = Math.Max(0, Math.Min(MaxScroll, _scroll));
            LayoutContent();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            ScrollBy(-e.Delta);
        }

        // ---- drag: the bar moves the thumb, the empty panel moves the rows ----

        private Rectangle ThumbRect()
        {
            int lane = BarLane;
            if (_extent <= Height || Height <= 0) return Rectangle.Empty;
            int h = Math.Max((int)(24 * _ux), (int)((long)Height * Height / _extent));
            h = Math.Min(h, Height);
            int y = MaxScroll > 0 ? (int)((long)(Height - h) * _scroll / MaxScroll) : 0;
            return new Rectangle(Width - lane, y, lane, h);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            if (e.X >= Width - BarLane && _extent > Height)
            {
                var t = ThumbRect();
                // A press on the lane outside the thumb jumps the thumb centre there first.
                if (e.Y < t.Top || e.Y >= t.Bottom)
                    ScrollTo((int)((long)(e.Y - t.Height / 2) * MaxScroll / Math.Max(1, Height - t.Height)));
                _barDrag = true;
                StartDrag(e.Y);
                return;
            }
            BeginPan(e, false);
        }

        private void StartDrag(int y)
        {
            _dragStartY = y;
            _dragStartScroll = _scroll;
            _touchDriven = TouchInput.InSynthesis;
            if (!_touchDriven) Capture = true;
        }

        private void BeginPan(MouseEventArgs e, bool fromContent)
        {
            if (e.Button != MouseButtons.Left) return;
            _panDrag = true;
            StartDrag(fromContent ? e.Y - _scroll : e.Y);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_barDrag)
            {
                var t = ThumbRect();
                int room = Math.Max(1, Height - t.Height);
                ScrollTo(_dragStartScroll + (int)((long)(e.Y - _dragStartY) * MaxScroll / room));
            }
            else MovePan(e, false);
        }

        private void MovePan(MouseEventArgs e, bool fromContent)
        {
            if (!_panDrag) return;
            // Content coordinates move with the scroll, so they are turned back into panel ones.
            int y = fromContent ? e.Y - _scroll : e.Y;
            ScrollTo(_dragStartScroll - (y - _dragStartY));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            EndDrag();
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            if (TouchInput.CaptureChangeIsSynthetic || _touchDriven) return;
            if (!Capture) { _barDrag = false; _panDrag = false; }
        }

        private void EndDrag()
        {
            _barDrag = false; _panDrag = false; _touchDriven = false;
            if (Capture) Capture = false;
        }

        // ---- drawing ----

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            using (var bg = new SolidBrush(BackColor)) g.FillRectangle(bg, ClientRectangle);
            var t = ThumbRect();
            if (t.IsEmpty) return;
            int lane = BarLane;
            int w = Math.Max(3, (int)(4 * _ux + 0.5f));
            int x = Width - lane + (lane - w) / 2;
            using (var tb = new SolidBrush(Theme.BgPanelDeep)) g.FillRectangle(tb, x, 0, w, Height);
            using (var th = new SolidBrush(_barDrag ? Theme.TextMutedC : Theme.BorderCol))
                g.FillRectangle(th, x, t.Top, w, t.Height);
        }
    }
}
