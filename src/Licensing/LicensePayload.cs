/*
 * Turns license fields into newline-separated key=value text and back. Serialize writes every
 * field in a fixed order, with UTC dates in one invariant format. Parse reads keys in any order
 * and any case. LicenseToken.Sign signs the UTF-8 bytes of Serialize's output, and Verify calls
 * Parse only after the signature over those bytes checks out, so this text form must stay stable
 * for already issued tokens to verify.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TorveFen.Licensing
{
    /// <summary>
    /// The data that gets signed inside a license token: which key, which
    /// board it's valid for, its issue/expiry dates, its edition and
    /// its activation id.
    ///
    /// Serialization is plain key=value lines.
    /// </summary>
    public sealed class LicensePayload
    {
        public string LicenseKey = "";
        public string BoardSerial = "";
        /// <summary>
        /// MinValue marks a date as unset; Parse rejects a payload whose ExpiresUtc is still
        /// MinValue but accepts one with no IssuedUtc.
        /// </summary>
        public DateTime IssuedUtc = DateTime.MinValue;
        public DateTime ExpiresUtc = DateTime.MinValue;
        public string Edition = "Standard";
        public string ActivationId = "";         // may be blank

        public string Serialize()
        {
            StringBuilder b = new StringBuilder();
            // OneLine drops CR and LF from each value, so a value like "A\nEdition=Pro" cannot
            // turn into an extra line that Parse would read as its own key.
            b.Append("LicenseKey=").Append(OneLine(LicenseKey)).Append('\n');
            b.Append("BoardSerial=").Append(OneLine(BoardSerial)).Append('\n');
            // Always UTC, fixed invariant format, so a license parses
            // identically regardless of the client's own locale.
            b.Append("IssuedUtc=").Append(IssuedUtc.ToUniversalTime().ToString(DateFmt, CultureInfo.InvariantCulture)).Append('\n');
            b.Append("ExpiresUtc=").Append(ExpiresUtc.ToUniversalTime().ToString(DateFmt, CultureInfo.InvariantCulture)).Append('\n');
            b.Append("Edition=").Append(OneLine(Edition)).Append('\n');
            b.Append("ActivationId=").Append(OneLine(ActivationId)).Append('\n');
            return b.ToString();
        }

        private const string DateFmt = "yyyy-MM-dd'T'HH:mm:ss'Z'";

        private static string OneLine(string s)
        {
            if (s == null) return "";
            return s.Replace("\r", "").Replace("\n", "");
        }

        /// <summary>Parse a payload previously produced by Serialize().</summary>
        public static LicensePayload Parse(string text, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(text)) { error = "empty payload"; return null; }
            LicensePayload p = new LicensePayload();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Splitting on both CR and LF with empty entries removed handles LF and CRLF text
            // alike and skips blank lines.
            string[] lines = text.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string raw in lines)
            {
                int eq = raw.IndexOf('=');
                // Lines without '=' or starting with '=' are skipped; only the first '=' splits
                // the line, so values may themselves contain '='.
                if (eq <= 0) continue;
                string key = raw.Substring(0, eq).Trim();
                string val = raw.Substring(eq + 1).Trim();
                seen.Add(key);
                // Keys match case-insensitively, unknown keys are ignored, and a repeated key
                // overwrites the earlier value.
                switch (key.ToUpperInvariant())
                {
                    case "LICENSEKEY": p.LicenseKey = val; break;
                    case "BOARDSERIAL": p.BoardSerial = val; break;
                    case "EDITION": p.Edition = val; break;
                    case "ACTIVATIONID": p.ActivationId = val; break;
                    case "ISSUEDUTC":
                        if (!TryParseUtc(val, out p.IssuedUtc)) { error = "bad IssuedUtc: " + val; return null; }
                        break;
                    case "EXPIRESUTC":
                        if (!TryParseUtc(val, out p.ExpiresUtc)) { error = "bad ExpiresUtc: " + val; return null; }
                        break;
                }
            }
            // When absent, Edition keeps "Standard" and ActivationId stays empty, since neither is
            // checked here.
            if (p.LicenseKey.Length == 0) { error = "missing LicenseKey"; return null; }
            if (p.BoardSerial.Length == 0) { error = "missing BoardSerial"; return null; }
            if (p.ExpiresUtc == DateTime.MinValue) { error = "missing ExpiresUtc"; return null; }
            return p;
        }

        private static bool TryParseUtc(string s, out DateTime utc)
        {
            if (DateTime.TryParseExact(s, DateFmt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out utc))
                return true;
            // The fallback accepts other invariant date forms; with AssumeUniversal and
            // AdjustToUniversal, "2030-01-01" with no offset yields midnight UTC with Kind Utc.
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out utc);
        }
    }
}
