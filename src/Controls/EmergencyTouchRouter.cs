using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// Application-wide message filter for emergency controls. A mouse-down,
    /// pointer-down or touch-down whose screen point falls inside a registered,
    /// visible control fires that control's action before normal dispatch.
    /// This is a screen-rectangle hit test only; repeats within the debounce
    /// interval are consumed without firing again.
    /// </summary>
    public sealed class EmergencyTouchRouter : IMessageFilter
    {
        private static bool _installed;
        /// <summary>
        /// Installing again has no effect, so the filter is added only once per application.
        /// </summary>
        public static void Install() { if (_installed) return; _installed = true;
            Application.AddMessageFilter(Instance); }

        private const int DebounceMs = 350;

        private readonly List<Entry> _entries = new List<Entry>();
        public EmergencyTouchRouter() { }
        public static readonly EmergencyTouchRouter Instance = new EmergencyTouchRouter();

        public string LastFireRoute { get; private set; }

        /// <summary>Registers a control whose screen rectangle fires the given action.
        /// The entry is removed when the control is disposed.</summary>
        public static void Register(Control c, Action fire, string name)
        {
            Instance._entries.Add(new Entry { Control = c, Fire = fire, Name = name,
                LastFireTick = -100000 });
            c.Disposed += delegate { Instance._entries.RemoveAll(en => ReferenceEquals(en.Control, c)); };
        }
        public bool PreFilterMessage(ref Message m)
        {
            try
            {
                switch (m.Msg)
                {
                    case TouchInput.WM_LBUTTONDOWN:
                    {
                        var pt = TouchInput.PointFromLParam(m.LParam);
                        var np = new TouchInput.NativePoint { X = pt.X, Y = pt.Y };
                        // Mouse coordinates are relative to the client area of the target window,
                        // so they are turned into screen space to match the screen-rectangle test.
                        try { TouchInput.ClientToScreen(m.HWnd, ref np); }
                        catch (TypeLoadException)
                        {
                            // No user32 (Mono): the control behind the handle converts the point.
                            Control t = Control.FromHandle(m.HWnd);
                            if (t == null) return false;
                            Point sp = t.PointToScreen(pt);
                            np.X = sp.X;
                            np.Y = sp.Y;
                        }
                        return HitAndFire(new Point(np.X, np.Y), "mouse-down");
                    }
                    case TouchInput.WM_POINTERDOWN:
                    {
                        Point pt = TouchInput.PointFromLParam(m.LParam);
                        // A pointer message's lParam already holds screen coordinates.
                        return HitAndFire(pt, "pointer-down");
                    }
                    case TouchInput.WM_TOUCH:
                    {
                        var arr = TouchInput.DecodeTouch(ref m);
                        if (arr == null) return false;
                        for (int i = 0; i < arr.Length; i++)
                            if ((arr[i].dwFlags & TouchInput.TOUCHEVENTF_DOWN) != 0)
                            {
                                // raw screen point: screen-space fixed buttons only
                                var sp = new Point(arr[i].x / 100, arr[i].y / 100);
                                if (HitAndFire(sp, "raw-touch"))
                                {
                                    // A consumed WM_TOUCH never reaches a window procedure, so the
                                    // filter must close its handle here.
                                    TouchInput.CloseTouchInputHandle(m.LParam);
                                    return true;
                                }
                            }
                        return false;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>The first registered, visible entry whose screen rectangle contains
        /// the point fires. A point outside every entry is left to normal dispatch.</summary>
        public bool HitAndFire(Point screenPt, string route)
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                var en = _entries[i];
                var c = en.Control;
                if (c == null || !c.IsHandleCreated || !c.Visible || c.IsDisposed) continue;
                Rectangle r;
                // Bounds are in parent coordinates. A top-level control's Bounds are already in
                // screen space.
                try { r = c.Parent == null ? c.Bounds : c.Parent.RectangleToScreen(c.Bounds); }
                catch { continue; }
                if (!r.Contains(screenPt)) continue;

                int now = Environment.TickCount;
                // Unsigned subtraction keeps the interval correct when TickCount wraps. A repeat
                // is swallowed, so the pressed control underneath does not also act.
                if ((uint)(now - en.LastFireTick) < DebounceMs) return true;   // consumed, no repeat
                en.LastFireTick = now;

                // Capture and bridged contacts are released before firing, so no slider or
                // joystick keeps driving motion after the emergency action.
                try { if (TouchInput.GetCapture() != IntPtr.Zero) TouchInput.ReleaseCapture(); } catch (TypeLoadException) { }
                TouchInput.CancelAllContacts();   // keep the class bridge's state honest
                LastFireRoute = en.Name + " via " + route;
                StartupLog.Write("touch-router: " + LastFireRoute);
                // A failing action is logged, and the message is still consumed.
                try { en.Fire(); }
                catch (Exception ex) { StartupLog.Write("touch-router: action failed: " + ex.Message); }
                return true;
            }
            return false;
        }

        private sealed class Entry { public Control Control; public Action Fire;
            public string Name; public int LastFireTick; }
    }
}
