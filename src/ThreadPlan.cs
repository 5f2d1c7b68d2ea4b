using System;
using System.Collections.Generic;

namespace TorveFen
{
    /// <summary>
    /// Decides which controller thread each TorveFen role uses, and reports when TorveFen must
    /// share one.
    ///
    /// TorveFen owns two roles:
    ///   watchdog — takes the highest free thread.
    ///   work     — the probe / homing readback. The next free thread.
    /// If only one free thread exists the two roles share it.
    /// </summary>
    public static class ThreadPlan
    {
        /// <summary>
        /// Allocate what TorveFen must write, given what the other programs already own.
        /// <paramref name="reserved"/> maps thread 1..7 to a description of who owns it.
        /// <paramref name="prevWatchdog"/>/<paramref name="prevWork"/> are TorveFen's previous
        /// choices — kept as long as they are still free.
        /// </summary>
        public static Result Allocate(IEnumerable<KeyValuePair<int, string>> reserved,
            int prevWatchdog, int prevWork)
        {
            var r = new Result();
            // The first description for a thread wins, numbers outside 1..7 are ignored, and a
            // null description becomes "reserved".
            if (reserved != null)
                foreach (var kv in reserved)
                    if (kv.Key >= 1 && kv.Key <= 7 && r.Owner[kv.Key] == null)
                        r.Owner[kv.Key] = kv.Value ?? "reserved";

            var free = new List<int>();
            // Scanning downward makes free[0] the highest free thread. With 7 and 6 reserved, free
            // is 5,4,3,2,1 and a new watchdog gets 5.
            for (int n = 7; n >= 1; n--)
                if (r.Owner[n] == null) free.Add(n);

            // With every thread reserved both roles stay -1 and Shared stays false.
            if (free.Count == 0)
                return r; // nothing free at all

            // A previous choice is kept while still free, so the threads do not move between runs
            // just because a higher one opened up.
            r.Watchdog = free.Contains(prevWatchdog) ? prevWatchdog : free[0];
            free.Remove(r.Watchdog);

            if (free.Count == 0)
            {
                // Shared is set only here, when the watchdog took the last free thread.
                r.Work = r.Watchdog; // one thread free: both roles share it
                r.Shared = true;
            }
            else
            {
                // The watchdog was already removed, so a prevWork equal to the watchdog is not
                // found and work falls back to the highest remaining thread.
                r.Work = free.Contains(prevWork) ? prevWork : free[0];
            }
            return r;
        }

        public sealed class Result
        {
            /// <summary>1..7 watchdog thread, or -1 if nothing is free.</summary>
            public int Watchdog = -1;
            /// <summary>1..7 work thread, or -1 if nothing is free.</summary>
            public int Work = -1;
            /// <summary>Index = thread number; null when the thread is free.</summary>
            public readonly string[] Owner = new string[8];
            public bool Shared;

            /// <summary>Human description of the allocation.</summary>
            public string Describe()
            {
                var sb = new System.Text.StringBuilder();
                for (int n = 1; n <= 7; n++)
                {
                    // The separator goes before every entry but the first.
                    if (sb.Length > 0) sb.Append(" · ");
                    sb.Append('T').Append(n).Append(' ');
                    if (n == Watchdog && n == Work) sb.Append("TorveFen watchdog+work (shared)");
                    else if (n == Watchdog) sb.Append("TorveFen watchdog");
                    else if (n == Work) sb.Append("TorveFen work (probe/homing)");
                    else sb.Append(Owner[n] ?? "free");
                }
                return sb.ToString();
            }
        }
    }
}
