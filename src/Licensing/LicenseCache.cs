using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TorveFen.Licensing
{
    /// <summary>
    /// The local record of this copy's license-service activation (Data\license.dat): the board uid
    /// it belongs to, the install id and token the service issued, the key, the plan and the dates.
    /// The file is sealed with the Windows user's data protection, so only a record this program
    /// wrote for this user loads; a hand-made or copied file reads as no record. Nothing here
    /// throws: a record that cannot be read is no record, and a failed write is a false from Save.
    /// </summary>
    public sealed class LicenseCache
    {
        /// <summary>How long a successful validation holds before RevalidationDue asks again.</summary>
        public const int RevalidateEveryHours = 24;
        /// <summary>
        /// After RevalidationDue has said yes, it says no for this long. The service is then not
        /// asked on every 30-second refresh while it cannot be reached.
        /// </summary>
        public const int RetryMinutes = 60;
        private const string DateFmt = "yyyy-MM-dd'T'HH:mm:ss'Z'";
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TorveFen license.dat v1");

        private readonly string _path;
        private readonly Func<DateTime> _utcNow;
        private readonly object _lock = new object();
        private DateTime _lastDueUtc = DateTime.MinValue;

        /// <summary>One activation as the license service confirmed it.</summary>
        public sealed class Record
        {
            public string Uid = "";
            public string InstallId = "";
            public string InstallToken = "";
            public string LicenseKey = "";
            public string Plan = "";
            public string Expiration = "";
            public string LicenseCreatedUtc = "";
            public DateTime LastValidatedUtc = DateTime.MinValue;
        }

        public LicenseCache(string dataDir, string fileName, Func<DateTime> utcNow)
        {
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            // A data folder that cannot form a path leaves the cache without a file: every Load is
            // then null and every Save false.
            try { _path = string.IsNullOrEmpty(dataDir) ? null : Path.Combine(dataDir, fileName); }
            catch { _path = null; }
        }

        /// <summary>True when a genuine record exists, whichever board it is for.</summary>
        public bool LooksLikeRecord
        {
            get
            {
                var r = Read();
                return r != null && r.Uid.Length > 0;
            }
        }

        /// <summary>The record for this board uid, or null when there is none, it is for another
        /// uid, or the file is not one this program wrote for this user.</summary>
        public Record Load(string uid)
        {
            if (string.IsNullOrEmpty(uid)) return null;
            var r = Read();
            return r != null && string.Equals(r.Uid, uid, StringComparison.OrdinalIgnoreCase) ? r : null;
        }

        /// <summary>Writes the record, replacing any earlier one. False when it could not be written.</summary>
        public bool Save(Record r)
        {
            if (r == null || _path == null) return false;
            lock (_lock)
            {
                try
                {
                    var text = new StringBuilder();
                    text.Append("Uid=").Append(OneLine(r.Uid)).Append('\n');
                    text.Append("InstallId=").Append(OneLine(r.InstallId)).Append('\n');
                    text.Append("InstallToken=").Append(OneLine(r.InstallToken)).Append('\n');
                    text.Append("LicenseKey=").Append(OneLine(r.LicenseKey)).Append('\n');
                    text.Append("Plan=").Append(OneLine(r.Plan)).Append('\n');
                    text.Append("Expiration=").Append(OneLine(r.Expiration)).Append('\n');
                    text.Append("LicenseCreatedUtc=").Append(OneLine(r.LicenseCreatedUtc)).Append('\n');
                    text.Append("LastValidatedUtc=").Append(r.LastValidatedUtc.ToString(DateFmt, CultureInfo.InvariantCulture)).Append('\n');
                    byte[] sealedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(text.ToString()), Entropy, DataProtectionScope.CurrentUser);
                    Directory.CreateDirectory(Path.GetDirectoryName(_path));
                    // Written beside the record and moved over it, so a failed write never leaves
                    // half a record behind.
                    var tmp = _path + ".tmp";
                    File.WriteAllBytes(tmp, sealedBytes);
                    if (File.Exists(_path)) File.Delete(_path);
                    File.Move(tmp, _path);
                    return true;
                }
                catch { return false; }
            }
        }

        /// <summary>Removes the record (after the service released the activation, or revoked it).</summary>
        public void Delete()
        {
            lock (_lock)
            {
                try { if (_path != null && File.Exists(_path)) File.Delete(_path); }
                catch { }
                _lastDueUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// True when the record's last validation is older than RevalidateEveryHours, or lies ahead
        /// of the clock, and no re-validation was handed out in the last RetryMinutes.
        /// </summary>
        public bool RevalidationDue(Record r)
        {
            if (r == null) return false;
            var now = _utcNow();
            bool stale = r.LastValidatedUtc == DateTime.MinValue
                || now < r.LastValidatedUtc
                || now - r.LastValidatedUtc >= TimeSpan.FromHours(RevalidateEveryHours);
            if (!stale) return false;
            lock (_lock)
            {
                if (_lastDueUtc != DateTime.MinValue && now >= _lastDueUtc
                    && now - _lastDueUtc < TimeSpan.FromMinutes(RetryMinutes))
                    return false;
                _lastDueUtc = now;
                return true;
            }
        }

        /// <summary>Stamps the record for this uid as validated now, taking the dates the service
        /// sent when it sent any.</summary>
        public void TouchValidated(string uid, string expiration, string licenseCreatedUtc)
        {
            var r = Load(uid);
            if (r == null) return;
            r.LastValidatedUtc = _utcNow();
            if (!string.IsNullOrEmpty(expiration)) r.Expiration = expiration;
            if (!string.IsNullOrEmpty(licenseCreatedUtc)) r.LicenseCreatedUtc = licenseCreatedUtc;
            Save(r);
        }

        private Record Read()
        {
            if (_path == null) return null;
            lock (_lock)
            {
                try
                {
                    if (!File.Exists(_path)) return null;
                    // Unprotect throws for anything this user's protection did not seal.
                    var text = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser));
                    var r = new Record();
                    foreach (var line in text.Split('\n'))
                    {
                        var eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        var k = line.Substring(0, eq);
                        var v = line.Substring(eq + 1).Trim();
                        switch (k)
                        {
                            case "Uid": r.Uid = v; break;
                            case "InstallId": r.InstallId = v; break;
                            case "InstallToken": r.InstallToken = v; break;
                            case "LicenseKey": r.LicenseKey = v; break;
                            case "Plan": r.Plan = v; break;
                            case "Expiration": r.Expiration = v; break;
                            case "LicenseCreatedUtc": r.LicenseCreatedUtc = v; break;
                            case "LastValidatedUtc":
                                DateTime t;
                                if (DateTime.TryParseExact(v, DateFmt, CultureInfo.InvariantCulture,
                                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t))
                                    r.LastValidatedUtc = t;
                                break;
                        }
                    }
                    // A record without its uid or install id is of no use to any board.
                    return r.Uid.Length > 0 && r.InstallId.Length > 0 ? r : null;
                }
                catch { return null; }
            }
        }

        /// <summary>Null becomes empty and line breaks are dropped, so a value stays one line.</summary>
        private static string OneLine(string s)
        {
            return s == null ? "" : s.Replace("\r", "").Replace("\n", "");
        }
    }
}
