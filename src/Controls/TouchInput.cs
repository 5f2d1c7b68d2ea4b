using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// WM_TOUCH / WM_POINTER → mouse-stream bridge. Touch on a registered control is
    /// turned into synthetic mouse messages sent to that same control, so sliders and
    /// joysticks keep running on their ordinary mouse handlers. Controls implementing
    /// ITouchSurface receive every contact directly instead.
    /// </summary>
    public static class TouchInput
    {
        internal const int WM_TOUCH = 0x0240;
        internal const int WM_POINTERUPDATE = 0x0245;
        internal const int WM_POINTERDOWN = 0x0246;
        internal const int WM_POINTERUP = 0x0247;
        internal const int WM_POINTERLEAVE = 0x024A;
        internal const int WM_POINTERCAPTURECHANGED = 0x024C;
        internal const int WM_LBUTTONDOWN = 0x0201;
        internal const int WM_LBUTTONUP = 0x0202;
        internal const int WM_MOUSEMOVE = 0x0200;
        internal const int MK_LBUTTON = 0x0001;
        internal const int TOUCHEVENTF_MOVE = 0x0001;
        internal const int TOUCHEVENTF_DOWN = 0x0002;
        internal const int TOUCHEVENTF_UP = 0x0004;
        internal const int TOUCHEVENTF_PRIMARY = 0x0010;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterTouchWindow(IntPtr hWnd, uint ulFlags);
        private const uint TWF_WANTPALM = 0x00000002;

        [DllImport("user32.dll")] internal static extern bool IsTouchWindow(IntPtr hWnd, out uint flags);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool GetTouchInputInfo(IntPtr hTouchInput, int cInputs,
            [In, Out] TOUCHINPUT[] pInputs, int cbSize);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool CloseTouchInputHandle(IntPtr hTouchInput);

        [DllImport("user32.dll")] internal static extern IntPtr GetCapture();
        [DllImport("user32.dll")] internal static extern IntPtr SetCapture(IntPtr hWnd);
        [DllImport("user32.dll")] internal static extern bool ReleaseCapture();

        [StructLayout(LayoutKind.Sequential)]
        internal struct TOUCHINPUT
        {
            public int x, y;                 // 1/100th of a pixel, screen space
            public IntPtr hSource;
            public int dwID;
            public int dwFlags;
            public int dwMask, dwTime;
            public IntPtr dwExtraInfo;
            public int cxContact, cyContact;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct NativePoint { public int X; public int Y; }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetProp(IntPtr hWnd, IntPtr atom, IntPtr handle);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetProp(IntPtr hWnd, string lpString);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern ushort GlobalAddAtom(string lpString);

        [DllImport("user32.dll")] internal static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] internal static extern bool ClientToScreen(IntPtr hWnd, ref NativePoint pt);
        [DllImport("user32.dll")] internal static extern bool ScreenToClient(IntPtr hWnd, ref NativePoint pt);

        private static ushort _tabletAtom;

        internal static IntPtr MakeLParam(int lo, int hi)
        { return new IntPtr((hi << 16) | (lo & 0xFFFF)); }
        internal static Point PointFromLParam(IntPtr lParam)
        {
            // The lParam holds two signed 16-bit screen or client coordinates. Casting each half
            // to short keeps negative values, for example on monitors left of or above the primary
            // one.
            int v = (int)lParam.ToInt64();
            // sign-extend the low 16 bits
            return new Point((short)(v & 0xFFFF), (short)((v >> 16) & 0xFFFF));
        }

        private static void DisablePressAndHold(IntPtr hWnd)
        {
            if (_tabletAtom == 0)
                _tabletAtom = GlobalAddAtom("MICROSOFT_TABLETPENSERVICE_PROPERTY");
            if (_tabletAtom != 0 && hWnd != IntPtr.Zero)
                SetProp(hWnd, (IntPtr)_tabletAtom, (IntPtr)TABLET_DISABLE_FLAGS);
        }

        /// <summary>
        /// This is true only while Synthesize is sending, so receivers can tell bridged touch from
        /// real mouse input.
        /// </summary>
        public static bool InSynthesis { get { return _synthDepth > 0; } }

        /// <summary>
        /// Some slider/joystick release paths cannot know whether the capture change was
        /// synthetic; the guard preserves an unrelated modal owner across them.
        /// </summary>
        public static bool CaptureChangeIsSynthetic { get { return _captureGuard > 0; } }

        public static bool HasActiveContact(Control c)
        {
            TouchSubclasser ts;
            return c != null && _attached.TryGetValue(c, out ts) && ts.HasContact;
        }

        /// <summary>Cancels every tracked bridge contact (used by the emergency router
        /// before it fires).</summary>
        public static void CancelAllContacts()
        {
            var list = new List<TouchSubclasser>(_attached.Values);
            for (int i = 0; i < list.Count; i++) list[i].CancelContact();
        }

        /// <summary>Attaches a touch bridge to one control. Controls that NEED WM_POINTER
        /// input (the textboxes) must not be registered here.</summary>
        public static void Enable(Control c, bool wantMove)
        {
            // A control is attached at most once. The Disposed handler drops the entry, so dead
            // controls are not tracked.
            if (c == null || _attached.ContainsKey(c)) return;
            var sub = new TouchSubclasser(c, wantMove);
            _attached[c] = sub;
            c.Disposed += delegate { _attached.Remove(c); };
            if (c.IsHandleCreated) Hook(c, sub);
            // Hook runs again whenever the handle is recreated. ReleaseHandle inside Hook detaches
            // from the old handle before attaching to the new one.
            c.HandleCreated += delegate { Hook(c, sub); };
        }

        private static void Hook(Control c, TouchSubclasser sub)
        {
            try
            {
                sub.ReleaseHandle();
                // Press-and-hold and flicks are turned off, so a held jog touch is not turned into
                // a right-click or a gesture.
                DisablePressAndHold(c.Handle);
                RegisterTouchWindow(c.Handle, TWF_WANTPALM);
                // Attached only once the Win32 calls succeeded: without user32 (Mono on X11) a
                // foreign NativeWindow on a control's handle breaks Control.FromHandle.
                sub.AssignHandle(c.Handle);
            }
            catch { }
        }

        /// <summary>Enables a button/slider/joystick/checkbox subtree and leaves
        /// textboxes, combos and the lists untouched.</summary>
        public static void EnableTree(Control root)
        {
            if (root == null) return;
            Enable(root, false);
            EnableChildren(root);
        }

        private static void EnableChildren(Control root)
        {
            foreach (Control child in root.Controls)
            {
                // Editable controls keep native touch and pointer handling. The GCodeEditor
                // subtree is not entered at all.
                bool editable = child is TextBoxBase || child is ComboBox || child is ListControl
                    || child is GCodeEditor;
                if (!editable)
                {
                    // Only drag-type controls get move synthesis. Buttons and checkboxes get down
                    // and up only.
                    bool move = child is JogStickControl || child is FlatSlider
                        || child is ToolpathControl || child is ThemedScrollPanel;
                    Enable(child, move);
                }
                if (child.Controls.Count > 0 && !(child is GCodeEditor))
                    EnableChildren(child);
            }
        }

        internal static TOUCHINPUT[] DecodeTouch(ref Message m)
        {
            int inputs = (int)m.WParam.ToInt64() & 0xFFFF;
            // WM_TOUCH reports its input count in the low word of wParam. Counts outside 1..16 are
            // rejected before any array is allocated.
            if (inputs <= 0 || inputs > 16) return null;
            var arr = new TOUCHINPUT[inputs];
            if (!GetTouchInputInfo(m.LParam, inputs, arr, Marshal.SizeOf(typeof(TOUCHINPUT) )))
                return null;
            return arr;
        }

        private static readonly Dictionary<Control, TouchSubclasser> _attached = new Dictionary<Control, TouchSubclasser>();
        // press-and-hold, pen tap feedback and flicks disabled
        private const int TABLET_DISABLE_FLAGS = 0x00010009;
        // nesting counter, not a bool: overlapping synthesis must not unguard early
        private static int _synthDepth;
        // >0 while a synthesized capture change is in flight
        private static int _captureGuard;

        private sealed class TouchSubclasser : NativeWindow
        {
            private readonly Control _c;
            private readonly bool _wantMove;
            /// <summary>
            /// When set, the control implements ITouchSurface and receives raw contacts by id
            /// instead of synthetic mouse messages.
            /// </summary>
            private readonly ITouchSurface _surface;   // set → multi-contact surface mode
            // WM_TOUCH contact id
            private int _touchId = -1;
            // WM_POINTER contact id
            private int _pointerId = -1;
            private int _lastX, _lastY;                // client coords of active contact
            // surface mode: every active contact id reported by an ITouchSurface control
            private readonly HashSet<int> _surfaceIds = new HashSet<int>();

            public TouchSubclasser(Control c, bool wantMove) { _c = c; _wantMove = wantMove; _surface = c as ITouchSurface; }

            /// <summary>
            /// Any tracked WM_TOUCH, WM_POINTER or surface contact counts as active. SafetyCheck
            /// relies on this.
            /// </summary>
            public bool HasContact { get { return _touchId >= 0 || _pointerId >= 0
                                                       || _surfaceIds.Count > 0; } }

            /// <summary>Synthetically ends any tracked contact (emergency pre-empt).
            /// A plain control gets a synthetic LButtonUp at the last contact point;
            /// a surface control gets its cancel notification.</summary>
            public void CancelContact()
            {
                if (_surface != null)
                {
                    // surface controls must be told, or their drags stay armed after an
                    // emergency pre-empt or capture loss.
                    if (_surfaceIds.Count > 0)
                    {
                        _surfaceIds.Clear();
                        try { _surface.SurfaceTouchCancel(); } catch { }
                    }
                    // Surface controls never use the single-contact ids, so clearing them only
                    // keeps HasContact consistent.
                    _touchId = -1; _pointerId = -1;
                    return;
                }
                bool had = HasContact;
                _touchId = -1; _pointerId = -1;
                // The synthetic up is sent only if a contact was really tracked and the control
                // can still receive messages. It goes to the last known point.
                if (had && _c != null && _c.IsHandleCreated && !_c.IsDisposed)
                    Synthesize(WM_LBUTTONUP, 0, new Point(_lastX, _lastY));
            }

            protected override void WndProc(ref Message m)
            {
                switch (m.Msg)
                {
                    case WM_TOUCH:
                        if (HandleTouch(ref m)) { m.Result = IntPtr.Zero; return; }
                        break;
                    case WM_POINTERDOWN:
                    {
                        int id = (int)m.WParam.ToInt64() & 0xFFFF;
                        Point pc = ToClient(TouchInput.PointFromLParam(m.LParam));
                        if (_surface != null)
                        {
                            // every contact is tracked by id and forwarded to the surface
                            _surfaceIds.Add(id);
                            _surface.SurfaceTouchDown(id, pc);
                            m.Result = IntPtr.Zero;
                            return;
                        }
                        // Only one pointer drives a plain control. A second finger's down falls
                        // through to default handling.
                        if (_pointerId < 0 || id == _pointerId)
                    {
                        _pointerId = id;
                        _lastX = pc.X; _lastY = pc.Y;
                            Synthesize(WM_LBUTTONDOWN, MK_LBUTTON, pc);
                        m.Result = IntPtr.Zero; return;
                    }
                    }
                    break;
                    case WM_POINTERUPDATE:
                    {
                        int id = (int)m.WParam.ToInt64() & 0xFFFF;
                        if (_surface != null)
                        {
                            if (_surfaceIds.Contains(id))
                                { _surface.SurfaceTouchMove(id, ToClient(TouchInput.PointFromLParam(m.LParam)));
                                      m.Result = IntPtr.Zero; return; }
                            break;
                        }
                        // Moves are forwarded only for the tracked pointer, and only on controls
                        // that want drags.
                        if (id == _pointerId && _wantMove)
                    {
                        Point pc = ToClient(TouchInput.PointFromLParam(m.LParam));
                        _lastX = pc.X; _lastY = pc.Y;
                        Synthesize(WM_MOUSEMOVE, MK_LBUTTON, pc);
                        m.Result = IntPtr.Zero; return;
                            }
                            break;
                    }
                    case WM_POINTERUP:
                    {
                        int id = (int)m.WParam.ToInt64() & 0xFFFF;
                        if (_surface != null)
                        {
                            if (_surfaceIds.Remove(id))
                                { _surface.SurfaceTouchUp(id, ToClient(TouchInput.PointFromLParam(m.LParam)));
                                      m.Result = IntPtr.Zero; return; }
                            break;
                        }
                        if (id == _pointerId)
                    {
                        _pointerId = -1;
                        Point pc = ToClient(TouchInput.PointFromLParam(m.LParam));
                        Synthesize(WM_LBUTTONUP, 0, pc);
                        m.Result = IntPtr.Zero; return;
                            }
                            break;
                    }
                    case WM_POINTERLEAVE:
                    case WM_POINTERCAPTURECHANGED:
                    {
                        int id = (int)m.WParam.ToInt64() & 0xFFFF;
                        if (_surface != null)
                        {
                            if (_surfaceIds.Remove(id))
                                _surface.SurfaceTouchUp(id, new Point(_lastX, _lastY));
                            break;
                        }
                        // Leaving or losing pointer capture ends the drag with an up at the last
                        // known point, so the control never stays pressed.
                        if (_pointerId >= 0 && id == _pointerId) { _pointerId = -1; Synthesize(WM_LBUTTONUP, 0, new Point(_lastX, _lastY)); }
                        break;
                    }
                }
                base.WndProc(ref m);
            }

            private bool HandleTouch(ref Message m)
            {
                // same validated decode as the emergency router
                var inputs = DecodeTouch(ref m);
                if (inputs == null) return false;
                bool handled = false;
                for (int i = 0; i < inputs.Length; i++)
                {
                    Point pc = ToClient(new Point(inputs[i].x / 100, inputs[i].y / 100));
                    if (_surface != null)
                    {
                        int sid = inputs[i].dwID;
                        if ((inputs[i].dwFlags & TOUCHEVENTF_DOWN) != 0)
                            { _surfaceIds.Add(sid); _surface.SurfaceTouchDown(sid, pc); handled = true; }
                        else if ((inputs[i].dwFlags & TOUCHEVENTF_UP) != 0)
                        { if (_surfaceIds.Remove(sid)) { _surface.SurfaceTouchUp(sid, pc); handled = true; } }
                        else if ((inputs[i].dwFlags & TOUCHEVENTF_MOVE) != 0 && _surfaceIds.Contains(sid))
                            { _surface.SurfaceTouchMove(sid, pc); handled = true; }
                        continue;
                    }
                    // Inputs for other contacts are skipped. A new contact is adopted only on a
                    // down while none is being tracked.
                    if (inputs[i].dwID != _touchId && !(_touchId < 0 && (inputs[i].dwFlags & TOUCHEVENTF_DOWN) != 0))
                        continue;
                    if ((inputs[i].dwFlags & TOUCHEVENTF_DOWN) != 0)
                    {
                        _touchId = inputs[i].dwID;
                        _lastX = pc.X; _lastY = pc.Y;
                        Synthesize(WM_LBUTTONDOWN, MK_LBUTTON, pc);
                        handled = true;
                    }
                    else if ((inputs[i].dwFlags & TOUCHEVENTF_UP) != 0)
                    {
                        _touchId = -1;
                        Synthesize(WM_LBUTTONUP, 0, pc);
                        handled = true;
                    }
                    else if ((inputs[i].dwFlags & TOUCHEVENTF_MOVE) != 0 && _wantMove)
                    {
                        _lastX = pc.X; _lastY = pc.Y;
                        Synthesize(WM_MOUSEMOVE, MK_LBUTTON, pc);
                        handled = true;
                    }
                }
                // The handle is closed only when this code used the input. Unhandled input reaches
                // DefWindowProc, which then owns the handle.
                if (handled) CloseTouchInputHandle(m.LParam);
                return handled;
            }

            private Point ToClient(Point screen)
            {
                var np = new NativePoint { X = screen.X, Y = screen.Y };
                ScreenToClient(Handle, ref np);
                return new Point(np.X, np.Y);
            }

            // --------------------------------------------------------------------
            // Synthetic mouse messages to THIS control. The existing slider/joystick
            // code runs on its documented mouse stream unchanged.
            // --------------------------------------------------------------------
            private void Synthesize(int msg, int wParam, Point client)
            {
                // Synthetic mouse input goes under a nesting guard, so the device code
                // can tell it apart from real mouse input.
                _synthDepth++;
                try
                {
                    if (msg == WM_LBUTTONDOWN)
                    {
                        // For the synthetic press, remember whichever window really held
                        // capture before synthesis, and guard the capture change.
                        IntPtr preCapture = GetCapture();
                        // While this guard is raised, the joystick ignores the capture changes
                        // made below. The guard is a counter, so nested calls stay guarded until
                        // the outermost call finishes.
                        _captureGuard++;
                        try
                        {
                            SendMessage(Handle, msg, (IntPtr)wParam,
                                TouchInput.MakeLParam(client.X, client.Y));
                            // Only release what the synthetic DOWN acquired. A stationary
                            // touch contact may arrive after Windows has activated another
                            // visible window, so an unconditional ReleaseCapture() can tear
                            // that newly focused target's mouse sequence while its physical
                            // finger is still down. Preserve that owner instead.
                            if (GetCapture() == Handle)
                            {
                                // A pre-existing owner gets capture back. Otherwise the capture
                                // taken by the synthetic down is dropped.
                                if (preCapture != IntPtr.Zero && preCapture != Handle) SetCapture(preCapture);
                                else ReleaseCapture();
                            }
                        }
                        finally { _captureGuard--; }
                        return;
                    }
                    SendMessage(Handle, msg, (IntPtr)wParam,
                        TouchInput.MakeLParam(client.X, client.Y));
                }
                finally { _synthDepth--; }
            }
        }
    }
}
