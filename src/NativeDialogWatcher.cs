using System;

namespace TorveFen
{
    // The KMotion server can show blocking "KMotion"/"KMotionServer" message boxes.
    // This finds such visible dialogs in our own process, reports each one once,
    // and closes the ones known to be harmless so an operator never has to.
    internal static class NativeDialogWatcher
    {
        delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder sb, int max);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder sb, int max);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool EnumChildWindows(IntPtr hWnd, EnumWindowsProc cb, IntPtr lParam);
        const int WM_CLOSE = 0x10;
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        static int _pid;
        // Handles already reported, so each dialog becomes one event. A handle is
        // unique for the dialog's lifetime.
        static readonly System.Collections.Generic.HashSet<long> _seen = new System.Collections.Generic.HashSet<long>();

        public static void Scan(Action<string, string, bool> report)
        {
            // Cached on first use; a process id of 0 is never valid, so zero marks it unset.
            if (_pid == 0) _pid = System.Diagnostics.Process.GetCurrentProcess().Id;
            var found = new System.Collections.Generic.List<IntPtr>();
            try
            {
                EnumWindows((h, lp) =>
                {
                    uint pid; GetWindowThreadProcessId(h, out pid);
                    // Returning true keeps enumeration going; a false return would stop the scan
                    // at the first foreign window.
                    if (pid != (uint)_pid || !IsWindowVisible(h)) return true;
                    var cls = new System.Text.StringBuilder(32); GetClassName(h, cls, 32);
                    if (cls.ToString() != "#32770") return true;
                    // #32770 is the Win32 dialog class; the title check below keeps
                    // every other dialog of this process out.
                    var tb = new System.Text.StringBuilder(128); GetWindowText(h, tb, 128);
                    string t = tb.ToString();
                    // Exact titles plus a "KMotion " prefix; a title like "KMotionX" does not
                    // match.
                    if (t == "KMotion" || t == "KMotionServer" || t.StartsWith("KMotion "))
                        found.Add(h);
                    return true;
                }, IntPtr.Zero);
            }
            catch { return; }

            foreach (var h in found)
            {
                // Handles are keyed as 64-bit values so the same dialog is reported and closed
                // only once, even across scans.
                if (_seen.Contains(h.ToInt64())) continue;
                _seen.Add(h.ToInt64());
                string body = ReadDialogText(h);
                bool benign = IsKnownHarmless(body);
                // Only bodies naming a buffer underflow are closed; every other matched dialog is
                // still reported and left open.
                if (benign)
                {
                    // WM_CLOSE it ourselves now, so an operator never has to.
                    PostMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                }
                // The title is read after PostMessage; WM_CLOSE is queued, not processed, so the
                // window normally still answers.
                var tb = new System.Text.StringBuilder(128); GetWindowText(h, tb, 128);
                try { report(tb.ToString(), body, benign); } catch { }
            }
            // Clearing past 64 handles means a dialog still open at that moment could be reported
            // again on a later scan.
            if (_seen.Count > 64) _seen.Clear(); // dialogs close; the set need not survive one
        }

        // KMotionServer body texts that are safe to close on the operator's behalf.
        static bool IsKnownHarmless(string body)
        {
            // ReadDialogText never returns null, so this guard only protects other callers.
            if (body == null) return false;
            return body.IndexOf("Buffer Underflow", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static string ReadDialogText(IntPtr dlg)
        {
            var sb = new System.Text.StringBuilder(512);
            try
            {
                EnumChildWindows(dlg, (c, lp) =>
                {
                    var cls = new System.Text.StringBuilder(32); GetClassName(c, cls, 32);
                    if (cls.ToString() != "Static") return true;
                    var tb = new System.Text.StringBuilder(512); GetWindowText(c, tb, 512);
                    // Static texts are joined with two spaces, in child enumeration order; empty
                    // labels add nothing.
                    if (tb.Length > 0) { if (sb.Length > 0) sb.Append("  "); sb.Append(tb); }
                    return true;
                }, IntPtr.Zero);
            }
            catch { }
            return sb.ToString();
        }
    }
}
