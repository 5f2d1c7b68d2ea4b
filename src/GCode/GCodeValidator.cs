/*
 * Checks one MDI line before it goes to the controller, and also splits program lines into
 * letter/value words for GCodeParser. Validate calls Tokenize, which skips comments and a
 * block-delete slash. Tokenize reads each word's number through Number, or passes a # parameter or
 * [ ] expression through Value and records NaN for it. Validate then walks the words once,
 * checking G-codes against the modal-group table, M-codes against MGroup, repeated or negative
 * letters, and arcs with no centre or radius. Every check returns the first reason it finds, so a
 * line with several faults reports only the earliest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TorveFen.GCode
{
    /// <summary>
    /// The syntax preflight of one MDI line: what the controller's interpreter would refuse is
    /// refused here first, with a reason an operator can act on.
    /// </summary>
    public static class GCodeValidator
    {
        /// <summary>
        /// Used for the numbers in refusal messages, so they show a '.' decimal point whatever the
        /// machine's culture is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The word letters of RS274 G-code.</summary>
        private const string Letters = "ABCDFGHIJKLMNOPQRSTUVWXYZ";

        /// <summary>The RS274 G-codes by modal group (group 0: non-modal), for the conflict check.</summary>
        private static readonly Dictionary<double, int> GGroups = BuildGroups();

        private static Dictionary<double, int> BuildGroups()
        {
            // Keys are looked up with Math.Round(v, 1), so a word such as G59.1 matches the 59.1
            // literal here by exact double equality.
            var g = new Dictionary<double, int>();
            // Non-modal codes share group 0, so Validate also refuses two of them on one line, for
            // example G4 with G53.
            foreach (double c in new[] { 4, 10, 28, 28.1, 30, 30.1, 53, 92, 92.1, 92.2, 92.3 }) g[c] = 0;
            foreach (double c in new[] { 0, 1, 2, 3, 38.2, 73, 80, 81, 82, 83, 84, 85, 86, 87, 88, 89 }) g[c] = 1;
            foreach (double c in new[] { 17, 18, 19 }) g[c] = 2;
            foreach (double c in new[] { 90, 91 }) g[c] = 3;
            foreach (double c in new[] { 90.1, 91.1 }) g[c] = 4;
            foreach (double c in new[] { 93, 94 }) g[c] = 5;
            foreach (double c in new[] { 20, 21 }) g[c] = 6;
            foreach (double c in new[] { 40, 41, 42 }) g[c] = 7;
            foreach (double c in new[] { 43, 49 }) g[c] = 8;
            foreach (double c in new[] { 98, 99 }) g[c] = 10;
            foreach (double c in new[] { 54, 55, 56, 57, 58, 59, 59.1, 59.2, 59.3 }) g[c] = 12;
            foreach (double c in new[] { 61, 61.1, 64 }) g[c] = 13;
            return g;
        }

        /// <summary>M-codes that may not share a line with another of the same group.</summary>
        private static int MGroup(int m)
        {
            switch (m)
            {
                // M-codes in one returned group conflict with each other just as G-codes do.
                case 0: case 1: case 2: case 30: case 60: return 4;
                case 6: return 6;
                case 3: case 4: case 5: return 7;
                case 7: case 8: case 9: return 8;
                case 48: case 49: return 9;
                // Codes not listed here return -1 and never take part in the conflict check.
                default: return -1;
            }
        }

        /// <summary>Null when the line may go to the controller, else why it is refused.</summary>
        public static string Validate(string line)
        {
            var words = new List<KeyValuePair<char, double>>();
            bool expr;
            string err = Tokenize(line ?? "", words, out expr);
            if (err != null) return err;

            var seen = new HashSet<char>();
            var gUsed = new Dictionary<int, string>();
            var mUsed = new Dictionary<int, string>();
            string arc = null;
            bool arcData = false;
            foreach (var w in words)
            {
                char c = w.Key;
                double v = w.Value;
                if (c == 'G')
                {
                    if (double.IsNaN(v)) continue;   // a computed G-code: the interpreter decides
                    double code = Math.Round(v, 1);
                    // G-codes run 0–99 with at most one decimal; codes outside the table below
                    // are left to the interpreter, which may know more of them
                    if (Math.Abs(v - code) > 1e-9 || v < 0 || v >= 100)
                        return "G" + v.ToString("0.####", Inv) + " is not a G-code the controller knows.";
                    // The name is the rounded code, so G1.0 is reported as G1 and G59.10 as G59.1.
                    string name = "G" + code.ToString("0.#", Inv);
                    int grp;
                    string other;
                    if (GGroups.TryGetValue(code, out grp))
                    {
                        // For example, in "G0 G1" both codes map to group 1, so the second lookup
                        // finds G0 and the line is refused.
                        if (gUsed.TryGetValue(grp, out other))
                            return other + " and " + name + " cannot share a line (same modal group).";
                        gUsed[grp] = name;
                    }
                    // Only the last arc code is remembered; whether the line gives a centre or
                    // radius is checked after the loop.
                    if (code == 2 || code == 3) arc = name;
                }
                else if (c == 'M')
                {
                    if (double.IsNaN(v)) continue;
                    // A fractional value such as M3.5 is refused, while a computed M value (NaN)
                    // has already been skipped above.
                    if (v < 0 || Math.Abs(v - Math.Round(v)) > 1e-9)
                        return "M" + v.ToString("0.###", Inv) + " is not an M-code (M-codes are whole numbers).";
                    int m = (int)Math.Round(v);
                    int grp = MGroup(m);
                    string other;
                    if (grp >= 0 && mUsed.TryGetValue(grp, out other))
                        return other + " and M" + m + " cannot share a line (same modal group).";
                    if (grp >= 0) mUsed[grp] = "M" + m;
                }
                else
                {
                    // G and M may repeat in a line, but every other letter only once. An
                    // expression-valued word counts too, so "X#1 X2" is refused.
                    if (!seen.Add(c)) return c + " appears twice in the line.";
                    if (c == 'I' || c == 'J' || c == 'K' || c == 'R') arcData = true;
                    // A NaN value skips this check, because its sign is known only to the
                    // interpreter.
                    if (!double.IsNaN(v) && v < 0 && (c == 'F' || c == 'S' || c == 'T' || c == 'N'))
                        return c + " cannot be negative.";
                }
            }
            // The check waits until the whole line is read, because R, I, J or K may come before
            // or after the G2/G3 word.
            if (arc != null && !arcData)
                return arc + " needs its arc centre (I/J/K) or radius (R).";
            return null;
        }

        /// <summary>
        /// Splits one program line into its words (letter, value; the value is NaN where it is
        /// an expression or parameter) after dropping comments. <paramref name="expr"/> tells
        /// that some value needs the interpreter to evaluate it. Returns the syntax error, or null.
        /// </summary>
        internal static string Tokenize(string line, List<KeyValuePair<char, double>> words, out bool expr)
        {
            expr = false;
            int i = 0, n = line.Length;
            while (i < n && char.IsWhiteSpace(line[i])) i++;
            // The slash is stepped over and not recorded, so the rest of the line is checked as if
            // it were not there.
            if (i < n && line[i] == '/') i++;                   // block delete
            while (i < n)
            {
                char ch = line[i];
                if (char.IsWhiteSpace(ch)) { i++; continue; }
                // A ';' makes the rest of the line a comment, so nothing after it is read.
                if (ch == ';') break;
                if (ch == '(')
                {
                    // Comments do not nest: the first ')' after the '(' closes the comment.
                    int close = line.IndexOf(')', i + 1);
                    if (close < 0) return "Unclosed comment — a '(' has no ')'.";
                    i = close + 1;
                    continue;
                }
                if (ch == ')') return "A ')' has no '(' before it.";
                if (ch == '#')
                {
                    // parameter assignment: #<n> = <value>
                    expr = true;
                    string e = Value(line, ref i, "#");
                    if (e != null) return e;
                    while (i < n && char.IsWhiteSpace(line[i])) i++;
                    if (i >= n || line[i] != '=') return "A parameter (#) needs '=' and a value.";
                    i++;
                    e = Value(line, ref i, "#");
                    if (e != null) return e;
                    continue;
                }
                // Lowercase letters are accepted and stored uppercase, so "g1" gives the word
                // ('G', 1).
                char up = char.ToUpperInvariant(ch);
                if (up < 'A' || up > 'Z') return "Unexpected '" + ch + "' in the line.";
                if (Letters.IndexOf(up) < 0) return "'" + up + "' is not a G-code word.";
                i++;
                while (i < n && char.IsWhiteSpace(line[i])) i++;
                // Whitespace between a letter and its value is allowed, so "G 1" reads as G1.
                if (i < n && (line[i] == '#' || line[i] == '['))
                {
                    expr = true;
                    string e = Value(line, ref i, up.ToString());
                    if (e != null) return e;
                    words.Add(new KeyValuePair<char, double>(up, double.NaN));
                    continue;
                }
                double v;
                // A lone sign or dot, as in "X-" or "X.", has no digits and is refused here.
                if (!Number(line, ref i, out v)) return up + " has no number after it.";
                words.Add(new KeyValuePair<char, double>(up, v));
            }
            return null;
        }

        /// <summary>A number, a #parameter or a [bracketed expression] at i.</summary>
        private static string Value(string line, ref int i, string what)
        {
            int n = line.Length;
            while (i < n && char.IsWhiteSpace(line[i])) i++;
            // Nested parameters recurse, so "##2" and "#[1+2]" are both read as one value.
            if (i < n && line[i] == '#')
            {
                i++;
                return Value(line, ref i, what);
            }
            if (i < n && line[i] == '[')
            {
                // The depth count lets "[1+[2]]" be skipped whole, leaving i just past the outer
                // ']'. Reaching the end of the line first means the brackets are unbalanced.
                int depth = 0;
                for (; i < n; i++)
                {
                    if (line[i] == '[') depth++;
                    else if (line[i] == ']' && --depth == 0) { i++; return null; }
                }
                return "Unbalanced [ ] in the expression after " + what + ".";
            }
            double v;
            return Number(line, ref i, out v) ? null : what + " has no number after it.";
        }

        /// <summary>[+|-] digits [. digits] at i.</summary>
        private static bool Number(string line, ref int i, out double v)
        {
            v = 0;
            int n = line.Length, start = i;
            // One sign and one dot are taken. In "1.2.3" the scan stops at the second dot, and
            // Tokenize then refuses the '.' as unexpected.
            if (i < n && (line[i] == '+' || line[i] == '-')) i++;
            bool digits = false, dot = false;
            for (; i < n; i++)
            {
                char c = line[i];
                if (c >= '0' && c <= '9') digits = true;
                else if (c == '.' && !dot) dot = true;
                else break;
            }
            // Parsing uses the invariant culture, so in "X1,5" the scan stops at ',' and Tokenize
            // refuses it.
            return digits && double.TryParse(line.Substring(start, i - start), NumberStyles.Float, Inv, out v);
        }
    }
}
