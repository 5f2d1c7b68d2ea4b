using System;
using System.Windows.Forms;

namespace TorveFen
{
    static class Program
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr GetCurrentProcess();
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)] static extern bool SetPriorityClass(IntPtr hProcess, uint priorityClass);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)] static extern bool SetProcessInformation(IntPtr hProcess, int infoClass, ref PROCESS_POWER_THROTTLING_STATE info, int size);
        [System.Runtime.InteropServices.DllImport("winmm.dll")] static extern uint timeBeginPeriod(uint ms);
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)] static extern bool SetForegroundWindow(IntPtr hWnd);

        // THE scan-only defense. The 2.5 muG truck vibration does not hurt a
        // read; it hurts the motion coordination when the scan thread loses
        // the CPU to the UI thread or to another process (field symptom
        // 2026-07-13: Port % goes nonlinear and readiness trips BUFFER UNDERFLOW
        // with the vibration level unchanged - a timing/thread change, not an
        // input change). AboveNormal keeps windowing starvation transient; the
        // throttle opt-out stops Win11 EcoQoS from demoting the idle process's
        // thread onto efficiency cores mid-scan.
        const uint ABOVE_NORMAL_PRIORITY_CLASS = 0x00008000;
        const int ProcessPowerThrottling = 4;
        const uint PROCESS_POWER_THROTTLING_CURRENT_VERSION = 1;
        const uint PROCESS_POWER_THROTTLING_EXECUTION_SPEED = 1;
        struct PROCESS_POWER_THROTTLING_STATE { public uint Version, ControlMask, StateMask; }

        static void HardenForBackgroundRunning()
        {
            try
            {
                // A failed call only logs FAILED; startup carries on at normal priority.
                bool prio = SetPriorityClass(GetCurrentProcess(), ABOVE_NORMAL_PRIORITY_CLASS);
                var st = new PROCESS_POWER_THROTTLING_STATE {
                    Version = PROCESS_POWER_THROTTLING_CURRENT_VERSION,
                    ControlMask = PROCESS_POWER_THROTTLING_EXECUTION_SPEED,
                    StateMask = 0 };
                // StateMask 0 with the execution-speed bit set in ControlMask opts this process
                // out of throttling rather than into it; a false return is logged as unsupported,
                // not failed.
                bool eco = SetProcessInformation(GetCurrentProcess(),
                    ProcessPowerThrottling, ref st, System.Runtime.InteropServices.Marshal.SizeOf(typeof(PROCESS_POWER_THROTTLING_STATE)));
                // timeBeginPeriod is never paired with timeEndPeriod here, so the 1 ms granularity
                // lasts until the process exits.
                timeBeginPeriod(1); // 1ms timer granularity while we run
                StartupLog.Write("background hardening: priority=" + (prio ? "above-normal" : "FAILED")
                    + " power-throttle-optout=" + (eco ? "ok" : "unsupported")
                    + " timer=1ms");
            }
            catch (Exception ex) { StartupLog.Write("background hardening failed: " + ex.Message); }
        }

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            StartupLog.Write("main");
            HardenForBackgroundRunning();
            // The font is bound and disposed at once; only the binding side effect is wanted.
            Theme.BarlowPx(10, 400).Dispose(); // pre-bind Barlow so the first dialog does not enumerate system fonts

            // The splash goes up BEFORE the settings load and the form build. Both
            // are trivial, but a fixed cost has no "after" to earn; whatever
            // occupies the Application.Run window afterwards is user-measurable.
            // 2026-08-11 operator sighting: a 9 s blank gap between build and form.
            var splash = new SplashScreen();
            // Refresh forces the first paint now, since no message pump runs until
            // Application.Run.
            splash.Show();
            splash.Refresh();
            int splashShownAt = Environment.TickCount;

            var settings = HelmSettings.Load();
            Units.Bind(settings);
            StartupLog.Write("settings loaded");
            var main = new MainForm(settings);
            StartupLog.Write("mainform built");

            // First idle after the form is built and the message pump is spinning.
            EventHandler onIdle = null;
            // Runs once: it unsubscribes itself first, so later idle events never show the form or
            // start another timer.
            onIdle = (a, b) =>
            {
                Application.Idle -= onIdle;
                // Materialise the window BEFORE closing the splash, or a slow first
                // paint becomes a blank gap with the old wait time attached to it.
                try { main.Show(); main.Refresh(); } catch { }
                Action closeSplash = () =>
                {
                    try { splash.Close(); } catch { }
                    StartupLog.Write("splash closed");
                    // A window shown during the MainForm constructor can park
                    // MainForm BEHIND the splash. SetForegroundWindow raises it
                    // for our own process.
                    try
                    {
                        // Reading Handle creates the window handle if it does not exist yet; any
                        // failure here is swallowed so startup is never blocked by focus handling.
                        SetForegroundWindow(main.Handle);
                        main.Activate();
                        main.BringToFront();
                    }
                    catch { }
                };
                // Hold for at least 1.5 s: it has to read as the program's
                // arrival, which an instant appearance does not.
                int left = 1500 - (Environment.TickCount - splashShownAt);
                // Example: if the form is ready 400 ms after the splash appeared, left is 1100 and
                // the splash stays up another 1.1 s; at 1500 ms or more it closes immediately.
                if (left > 0)
                {
                    // This is the Windows Forms timer, so Tick and closeSplash run on the UI
                    // thread; the timer stops and disposes itself on its first tick.
                    var t = new Timer { Interval = left };
                    t.Tick += (s, ev) => { t.Stop(); t.Dispose(); closeSplash(); };
                    t.Start();
                }
                else closeSplash();
            };
            Application.Idle += onIdle;
            // The splash is already showing, but the idle handler fires only once this pump
            // starts.
            Application.Run(main);
        }
    }
}
