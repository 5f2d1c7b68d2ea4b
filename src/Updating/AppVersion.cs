using System;
using System.Globalization;
using System.Reflection;

// The program's version: what ABOUT shows and what the update check compares a manifest against.
[assembly: AssemblyVersion("1.0.0.0")]

namespace TorveFen.Updating
{
    /// <summary>The running build's version, and the ordering of version strings ("1.2.10" is
    /// newer than "1.2.9"; "1.2" equals "1.2.0"; a leading 'v' is ignored).</summary>
    public static class AppVersion
    {
        /// <summary>The running version as major.minor.build, e.g. "1.0.0".</summary>
        public static string Current
        {
            get { return typeof(AppVersion).Assembly.GetName().Version.ToString(3); }
        }

        /// <summary>The version as the operator sees it, e.g. "v1.0.0".</summary>
        public static string Display
        {
            get { return "v" + Current; }
        }

        public static bool IsNewerThanCurrent(string v)
        {
            return Compare(v, Current) > 0;
        }

        /// <summary>&lt;0, 0 or &gt;0 as a is older than, the same as or newer than b. Parts compare
        /// as numbers, missing parts count as 0, and a part's trailing text (as in "3-beta") is
        /// ignored, so text that is no version at all counts as 0.</summary>
        public static int Compare(string a, string b)
        {
            int[] x = Parts(a), y = Parts(b);
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int p = i < x.Length ? x[i] : 0, q = i < y.Length ? y[i] : 0;
                if (p != q) return p < q ? -1 : 1;
            }
            return 0;
        }

        private static int[] Parts(string v)
        {
            v = (v ?? "").Trim();
            if (v.StartsWith("v", StringComparison.OrdinalIgnoreCase)) v = v.Substring(1);
            string[] s = v.Split('.');
            int[] n = new int[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                int len = 0;
                while (len < s[i].Length && len < 9 && char.IsDigit(s[i][len]) && s[i][len] < 128) len++;
                n[i] = len > 0 ? int.Parse(s[i].Substring(0, len), CultureInfo.InvariantCulture) : 0;
            }
            return n;
        }
    }
}
