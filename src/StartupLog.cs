using System;
using System.IO;
using System.Windows.Forms;

namespace TorveFen
{
    // Timestamped boot trace that survives a freeze.
    //
    // Why a file and not a debugger: a hang leaves no exit code, so the only
    // evidence is the last line written before it. Each line is written straight
    // to the file so it survives a hard kill. Written to Data\ beside the
    // executable.
    internal static class StartupLog
    {
        /// <summary>
        /// Not synchronised; written from a single thread during startup, the first caller wins the
        /// truncate.
        /// </summary>
        static bool _started;

        public static void Write(string stage)
        {
            try
            {
                // Any IO failure, including a read-only install folder, drops the line silently
                // rather than disturbing startup.
                string dir = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Data");
                Directory.CreateDirectory(dir);
                // Time of day only, to the millisecond; the gap between two lines is the stage's
                // cost.
                string line = DateTime.Now.ToString("HH:mm:ss.fff") + "  " + stage + Environment.NewLine;
                string path = Path.Combine(dir, "startup.log");

                // First write truncates: a boot log is one boot's evidence.
                if (!_started) { _started = true; File.WriteAllText(path, line); }
                else File.AppendAllText(path, line);
            }
            catch { }
        }
    }
}
