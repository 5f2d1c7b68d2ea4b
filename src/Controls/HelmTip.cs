/*
 * Provides hover tooltips for any control through one shared tip window and one timer. Set records
 * a text callback and a font size for each control and hooks its mouse and dispose events once.
 * Entering a control starts a 100 ms poll; after 350 ms of hover the poll fetches the text, sizes
 * the tip and places it near the cursor. The tip hides after 8 seconds, when the cursor leaves the
 * control's client area, on a click, or on MouseLeave. All state is static, so only one tip shows
 * at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TorveFen.Controls {
    public static class HelmTip {
        private const int ShowDelayMs = 350;
        private const int AutoPopMs = 8000;
        private const int MaxWidthPx = 460;

        private static TipWindow _tip;
        private static Timer _timer;
        private static Control _hot;
        private static DateTime _enterAt;
        private static DateTime _shownAt;
        private static bool _showing;

        private sealed class Entry {
            /// <summary>
            /// The text is fetched each time the tip is shown, so it can reflect the current state.
            /// </summary>
            public Func<string> Text;
            public float Px;
        }

        private static readonly Dictionary<Control, Entry> _map = new Dictionary<Control, Entry>();

        public static void Set(Control c, Func<string> text, float px = 12f) {
            if (c == null || text == null) return;
            // Calling Set again replaces the entry but does not subscribe the handlers a second
            // time.
            bool fresh = !_map.ContainsKey(c);
            _map[c] = new Entry { Text = text, Px = px };
            if (!fresh) return;
            c.MouseEnter += OnEnter;
            c.MouseLeave += OnLeave;
            c.MouseDown += OnDown;
            c.Disposed += OnDisposed;
        }

        public static void Set(Control c, string text, float px = 12f) {
            Set(c, () => text, px);
        }

        public static void Clear(Control c) {
            if (c == null) return;
            // Unregistered controls are ignored. A registered one has its handlers removed, and
            // its tip is hidden if it was the hot control.
            if (!_map.Remove(c)) return;
            c.MouseEnter -= OnEnter;
            c.MouseLeave -= OnLeave;
            c.MouseDown -= OnDown;
            c.Disposed -= OnDisposed;
            if (ReferenceEquals(_hot, c)) HideNow();
        }

        private static void OnEnter(object s, EventArgs e) {
            Control c = (Control)s;
            if (!_map.ContainsKey(c)) return;
            // This restarts the hover delay for the new control and replaces any previous hot
            // control.
            _hot = c;
            _enterAt = DateTime.UtcNow;
            EnsureTimer();
            _timer.Start();
        }

        private static void OnLeave(object s, EventArgs e) {
            if (ReferenceEquals(s, _hot)) HideNow();
        }

        private static void OnDown(object s, EventArgs e) {
            if (ReferenceEquals(s, _hot)) HideNow();
        }

        private static void OnDisposed(object s, EventArgs e) {
            // Disposal unregisters the control, so the static map drops its reference.
            Clear((Control)s);
        }

        private static void EnsureTimer() {
            if (_timer != null) return;
            // The timer polls every 100 ms. The show delay and the auto-pop time are measured
            // against timestamps, not by counting ticks.
            _timer = new Timer { Interval = 100 };
            _timer.Tick += OnTick;
        }

        private static void OnTick(object s, EventArgs e) {
            Control c = _hot;
            // Hides the tip if the hot control was disposed, hidden or cleared.
            if (c == null || c.IsDisposed || !c.Visible || !_map.ContainsKey(c)) { HideNow(); return; }

            Point cur = Cursor.Position;
            // The cursor is checked against the control's client area in screen coordinates on
            // every tick, so the tip also hides when no MouseLeave arrives.
            Rectangle ownerScr = c.RectangleToScreen(c.ClientRectangle);
            if (!ownerScr.Contains(cur)) { HideNow(); return; }

            DateTime now = DateTime.UtcNow;
            if (!_showing) {
                if ((now - _enterAt).TotalMilliseconds >= ShowDelayMs) ShowFor(c);
            } else {
                if ((now - _shownAt).TotalMilliseconds >= AutoPopMs) HideNow();
            }
        }

        private static void ShowFor(Control c) {
            Entry e; if (!_map.TryGetValue(c, out e)) { HideNow(); return; }
            // A callback that throws, or that returns null or empty text, hides the tip instead of
            // showing it.
            string txt; try { txt = e.Text(); } catch { txt = null; }
            if (string.IsNullOrEmpty(txt)) { HideNow(); return; }
            if (_tip == null || _tip.IsDisposed) _tip = new TipWindow();
            _tip.SetContent(txt, e.Px);

            Point cur = Cursor.Position;
            Rectangle work = Screen.FromPoint(cur).WorkingArea;
            // The tip goes 14 px right of and 20 px below the cursor. If it would pass the work
            // area's right edge less 4, it is pulled left; if it would pass the bottom, it flips
            // above the cursor. Finally it is kept 4 px inside the left and top edges. With a
            // work-area right of 1920, a tip width of 300 and cursor x 1800, x becomes 1920 − 300
            // − 4 = 1616.
            int x = cur.X + 14;
            int y = cur.Y + 20;
            if (x + _tip.Width > work.Right - 4) x = work.Right - _tip.Width - 4;
            if (y + _tip.Height > work.Bottom - 4) y = cur.Y - _tip.Height - 8;
            _tip.Location = new Point(Math.Max(work.Left + 4, x), Math.Max(work.Top + 4, y));

            // If the tip is already visible, showing it again only moves and resizes it.
            if (!_tip.Visible) _tip.ShowNoActivate();
            _shownAt = DateTime.UtcNow;
            _showing = true;
        }

        /// <summary>
        /// Stops the timer and clears the hot control, so the next MouseEnter starts a fresh delay.
        /// </summary>
        private static void HideNow() {
            _showing = false;
            _hot = null;
            if (_timer != null) _timer.Stop();
            if (_tip != null && !_tip.IsDisposed && _tip.Visible) _tip.Hide();
        }

        /// <summary>
        /// These helpers show or hide the tip directly, without the timer or the cursor checks, and
        /// expose the tip's state and the number of registered controls.
        /// </summary>
        public static void DebugShowNow(Control c) { _hot = c; ShowFor(c); }
        public static void DebugHide() { HideNow(); }
        public static bool DebugVisible { get { return _tip != null && !_tip.IsDisposed && _tip.Visible; } }
        public static string DebugText { get { return _tip == null || _tip.IsDisposed ? null : _tip.TextContent; } }
        public static bool DebugHas(Control c) { return _map.ContainsKey(c); }
        public static int DebugCount { get { return _map.Count; } }

        /// <summary>
        /// A top-most, borderless tool window that never takes focus and lets mouse input pass
        /// through it, so the control underneath keeps the hover.
        /// </summary>
        private sealed class TipWindow : Form {
            private const int WsExTransparent = 0x20;
            private const int WsExToolWindow = 0x80;
            private const int WsExLayered = 0x80000;
            private const int WsExNoActivate = 0x8000000;
            private const uint LwaAlpha = 2;
            private const int SwShowNoActivate = 8;
            private const int InsetX = 9;
            private const int InsetY = 6;

            [DllImport("user32.dll", EntryPoint = "SetLayeredWindowAttributes")]
            private static extern bool SetLayeredWindowAttributes(IntPtr h, uint key, byte alpha, uint flags);
            [DllImport("user32.dll", EntryPoint = "ShowWindow")]
            private static extern bool ShowWindow(IntPtr h, int cmd);
            public string TextContent { get { return _text; } }

            private string _text = "";
            private float _px = 12f;

            public TipWindow() {
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                ShowInTaskbar = false;
                TopMost = true;
                BackColor = Theme.BgControl;
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override bool ShowWithoutActivation { get { return true; } }

            protected override CreateParams CreateParams {
                get {
                    CreateParams cp = base.CreateParams;
                    cp.ExStyle = cp.ExStyle | WsExToolWindow | WsExTransparent | WsExLayered | WsExNoActivate;
                    return cp;
                }
            }

            protected override void OnHandleCreated(EventArgs e) {
                base.OnHandleCreated(e);
                // A layered window shows nothing until its attributes are set; here it is made
                // fully opaque. Outside Windows there is no user32 and the tip stays as it is.
                try { SetLayeredWindowAttributes(Handle, 0, 255, LwaAlpha); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
            }

            /// <summary>
            /// Shows the window through the native no-activate command, then brings the WinForms
            /// Visible flag in line.
            /// </summary>
            public void ShowNoActivate() { NativeShow(Handle); Visible = true; }
            private static void NativeShow(IntPtr h) {
                try { ShowWindow(h, SwShowNoActivate); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
            }

            /// <summary>
            /// Wraps the text at 460 px, rounds the measured size up, and adds 9 px of inset at
            /// each side and 6 px at the top and bottom to get the window size.
            /// </summary>
            public void SetContent(string text, float px) {
                _text = text; _px = px;
                Size sz;
                using (Graphics g = CreateGraphics())
                using (Font f = Theme.BarlowPx(px, 500)) {
                    Tx.Prep(g);
                    SizeF m = g.MeasureString(text, f, MaxWidthPx);
                    sz = new Size((int)Math.Ceiling(m.Width), (int)Math.Ceiling(m.Height));
                }
                ClientSize = new Size(sz.Width + 2 * InsetX, sz.Height + 2 * InsetY);
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e) {
                Graphics g = e.Graphics;
                g.Clear(Theme.BgControl);
                using (Pen p = new Pen(Theme.BorderCol2)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
                Tx.Prep(g);
                using (Font f = Theme.BarlowPx(_px, 500))
                using (SolidBrush b = new SolidBrush(Theme.TextPrimary))
                    g.DrawString(_text, f, b, new RectangleF(InsetX, InsetY, MaxWidthPx, Height - 10));
            }
        }
    }
}
