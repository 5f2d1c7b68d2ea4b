using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace TorveFen.Updating
{
    /// <summary>
    /// The self-update manifest: a small, SIGNED text file naming the newest installer, its URL,
    /// and its SHA-256. The installer is verified by that SHA-256 before it is ever run.
    /// </summary>
    public sealed class UpdateManifest
    {
        /// <summary>
        /// Prefixed to every payload before signing and verifying, so a signature made over this
        /// manifest format cannot be accepted for any other kind of signed text. The trailing
        /// newline is part of the prefix.
        /// </summary>
        private static readonly byte[] Domain = Encoding.ASCII.GetBytes("torvefen-update-manifest-v1\n");

        public string Version = "";
        public string Url = "";
        public string Sha256 = "";
        /// <summary>
        /// An empty value is left out of Serialize entirely, so a manifest without it signs the
        /// same bytes as before the field existed.
        /// </summary>
        public string MinVersion = "";   // optional: machines older than this are not offered it
        public string Notes = "";
        public string Date = "";

        public string Serialize()
        {
            StringBuilder b = new StringBuilder();
            b.Append("version=").Append(Version).Append('\n');
            b.Append("url=").Append(Url).Append('\n');
            b.Append("sha256=").Append(Sha256).Append('\n');
            if (MinVersion.Length > 0) b.Append("min_version=").Append(MinVersion).Append('\n');
            // Newlines in notes are flattened to spaces because each line is one key=value pair; a
            // raw newline would start a new key inside the signed payload.
            b.Append("notes=").Append((Notes ?? "").Replace("\r", " ").Replace("\n", " ")).Append('\n');
            b.Append("date=").Append(Date).Append('\n');
            return b.ToString();
        }

        /// <summary>
        /// Builds the exact byte sequence that Sign and Verify hash: the domain prefix followed by
        /// the payload bytes. Both sides must call this, or signatures never match.
        /// </summary>
        private static byte[] SigningBytes(byte[] payload)
        {
            byte[] toSign = new byte[Domain.Length + payload.Length];
            Buffer.BlockCopy(Domain, 0, toSign, 0, Domain.Length);
            Buffer.BlockCopy(payload, 0, toSign, Domain.Length, payload.Length);
            return toSign;
        }

        /// <summary>Sign a manifest with the PRIVATE key.
        /// Format: "&lt;base64 payload&gt;.&lt;base64 sig&gt;".</summary>
        public static string Sign(UpdateManifest m, RSAParameters privateKey)
        {
            // The signature covers these UTF-8 bytes, not the object, and the same bytes travel
            // base64-encoded, so the verifier checks exactly what it parses.
            var payload = Encoding.UTF8.GetBytes(m.Serialize());
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(privateKey);
                byte[] sig = rsa.SignData(SigningBytes(payload),
                                          CryptoConfig.MapNameToOID("SHA256"));
                // Base64 never contains '.', which is why a single dot can separate the payload
                // from the signature.
                return Convert.ToBase64String(payload) + "." + Convert.ToBase64String(sig);
            }
        }

        /// <summary>Verify a signed manifest against the given public key, then parse it. Returns
        /// null (with a reason in &lt;paramref name="error"/&gt;) for ANY malformed, tampered, or
        /// wrongly-keyed input — a bad manifest is simply "no update offered", never an exception
        /// out to its caller.</summary>
        public static UpdateManifest Verify(string signedText, RSAParameters publicKey, out string error)
        {
            error = null;
            try
            {
                if (string.IsNullOrEmpty(signedText)) { error = "empty manifest"; return null; }
                signedText = signedText.Trim();

                // The first dot is the separator. A dot at position 0 or as the last character
                // means one half is empty, which is rejected before decoding.
                int dot = signedText.IndexOf('.');
                if (dot <= 0 || dot >= signedText.Length - 1)
                { error = "malformed: missing '.' separator"; return null; }

                byte[] payload, sig;
                try
                {
                    payload = Convert.FromBase64String(signedText.Substring(0, dot));
                    sig     = Convert.FromBase64String(signedText.Substring(dot + 1));
                }
                catch (FormatException) { error = "malformed: not base64"; return null; }

                bool ok;
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(publicKey);
                    // The signature is checked over the raw payload bytes before any parsing, so
                    // unsigned text never reaches ParsePayload.
                    ok = rsa.VerifyData(SigningBytes(payload),
                                        CryptoConfig.MapNameToOID("SHA256"), sig);
                }
                if (!ok) { error = "signature mismatch"; return null; }

                return ParsePayload(Encoding.UTF8.GetString(payload), out error);
            }
            catch (Exception ex) { error = "verify errored: " + ex.GetType().Name; return null; }
        }

        private static UpdateManifest ParsePayload(string text, out string error)
        {
            error = null;
            UpdateManifest m = new UpdateManifest();
            foreach (string raw in text.Split('\n'))
            {
                int eq = raw.IndexOf('=');
                // Lines with no '=' or with an empty key are skipped. A repeated key keeps its
                // last value and unknown keys are ignored.
                if (eq <= 0) continue;
                string k = raw.Substring(0, eq).Trim().ToLowerInvariant();
                string v = raw.Substring(eq + 1).Trim();
                switch (k)
                {
                    case "version": m.Version = v; break;
                    case "url": m.Url = v; break;
                    // Lowercased so IsHex, which accepts only a-f, and the later hash comparison
                    // both see one form.
                    case "sha256": m.Sha256 = v.ToLowerInvariant(); break;
                    case "min_version": m.MinVersion = v; break;
                    case "notes": m.Notes = v; break;
                    case "date": m.Date = v; break;
                }
            }
            if (m.Version.Length == 0) { error = "manifest missing version"; return null; }
            if (m.Url.Length == 0) { error = "manifest missing url"; return null; }
            // A signed manifest may only point at an https URL. An http one is refused even though
            // the signature is valid.
            if (!m.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            { error = "manifest url is not https"; return null; }
            // 64 hex characters is 32 bytes, the size of a SHA-256 digest, the same form that
            // HashFile produces.
            if (m.Sha256.Length != 64 || !IsHex(m.Sha256))
            { error = "manifest sha256 is not a 64-char hex hash"; return null; }
            return m;
        }

        private static bool IsHex(string s)
        {
            foreach (char c in s)
            {
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
                if (!hex) return false;
            }
            return true;
        }

        /// <summary>SHA-256 of a file on disk, lowercase hex — the same form a manifest's
        /// sha256= line uses.</summary>
        public static string HashFile(string path)
        {
            // FileShare.Read lets other readers open the file while it is hashed but blocks
            // writers, so the bytes cannot change during the hash.
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                           FileShare.Read))
            {
                byte[] h = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(h.Length * 2);
                foreach (byte by in h)
                    sb.Append(by.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }
    }

    /// <summary>The result of an update check: whether an update is available, and if so
    /// which version, where to fetch it, and its expected hash.</summary>
    public sealed class UpdateInfo
    {
        public bool Available;
        public string Version = "";
        public string Url = "";
        public string Sha256 = "";
        public string Notes = "";
    }

    /// <summary>The update CHECK and verified download.
    ///
    /// Transport is injected (HttpGet/HttpDownload). Every outcome is a typed result the caller
    /// can log and display; nothing here throws into a caller.</summary>
    public sealed class UpdateService
    {
        public delegate string HttpGetText(string url);
        public delegate void HttpDownload(string url, string destPath);

        public const string DefaultManifestUrl = "https://torvefen.example/update/latest.txt";
        public const int CheckEveryHours = 12;

        private readonly string _manifestUrl;
        private readonly RSAParameters _publicKey;
        private readonly HttpGetText _get;
        private readonly HttpDownload _download;
        private readonly Action<string> _log;

        public UpdateService(string manifestUrl, RSAParameters publicKey,
                             HttpGetText get, HttpDownload download, Action<string> log = null)
        {
            // A null or empty URL falls back to the built-in default, so the service always has a
            // manifest to fetch.
            _manifestUrl = string.IsNullOrEmpty(manifestUrl) ? DefaultManifestUrl : manifestUrl;
            _publicKey = publicKey;
            _get = get;
            _download = download;
            // A no-op logger lets the rest of the class call _log without checking for null.
            _log = log ?? delegate { };
        }

        /// <summary>Fetch + verify the signed manifest and decide whether there is an update to offer.
        /// Never throws: an unreachable host, a tampered manifest, or a version that is not newer
        /// ALL collapse to "no update offered" and a log line.</summary>
        public UpdateInfo Check(string rollbackFloor = null)
        {
            UpdateInfo info = new UpdateInfo();
            string signed, error;
            // Any transport failure ends the check here with nothing offered. The exception
            // message is only logged.
            try { signed = _get(_manifestUrl); }
            catch (Exception ex)
            {
                // Expected on machines that are offline: log it, offer nothing.
                _log("update: check skipped (offline: " + ex.Message + ")");
                return info;
            }

            UpdateManifest m = UpdateManifest.Verify(signed, _publicKey, out error);
            if (m == null)
            {
                _log("update: manifest rejected (" + error + ")");
                return info;
            }
            // Compared with the running build first, so an older or equal manifest, even a validly
            // signed one, is never offered.
            if (!AppVersion.IsNewerThanCurrent(m.Version))
            {
                _log("update: up to date (have " + AppVersion.Current
                          + ", offered " + m.Version + ")");
                return info;
            }
            // anti-replay: a version at or below the floor already seen is never offered,
            // however validly signed.
            if (!string.IsNullOrEmpty(rollbackFloor)
                && AppVersion.Compare(m.Version, rollbackFloor) <= 0)
            {
                _log("update: REFUSED replay — offered " + m.Version
                          + " is not above the floor " + rollbackFloor);
                return info;
            }
            // A machine below min_version is not offered this version directly. It has to reach
            // min_version through a manifest that does not need it.
            if (!string.IsNullOrEmpty(m.MinVersion) && AppVersion.Compare(AppVersion.Current, m.MinVersion) < 0)
            {
                _log("update: " + m.Version + " needs at least " + m.MinVersion
                          + " first (have " + AppVersion.Current + ") — not offered");
                return info;
            }

            _log("update: version " + m.Version + " available");
            return new UpdateInfo { Available = true, Version = m.Version,
                                    Url = m.Url, Sha256 = m.Sha256, Notes = m.Notes };
        }

        /// <summary>The version high-water mark kept in &lt;data&gt;\update.hwm, as a floor for the
        /// next Check. It only ever moves UP (never below AppVersion.Current) and is written back
        /// on every call.</summary>
        public static string RollbackFloor(string dataDir)
        {
            // Starting at the current version means the stored mark can only rise. For example,
            // with a file holding 2.1 and a current version of 2.3, 2.3 is written back.
            string floor = AppVersion.Current;
            try
            {
                string p = Path.Combine(dataDir, "update.hwm");
                if (File.Exists(p))
                {
                    string seen = File.ReadAllText(p).Trim();
                    if (AppVersion.Compare(seen, floor) > 0) floor = seen;
                }
                // Written back even when unchanged, so the file exists after the first call. If
                // writing fails, the in-memory floor is still returned.
                File.WriteAllText(p, floor);
            }
            catch { }
            return floor;
        }

        /// <summary>Fetch the installer into destDir, then prove it whole and intact before
        /// returning a path. Null (with &lt;paramref name="error"/&gt; set) unless the downloaded
        /// bytes hash EXACTLY as the signed manifest says they should.</summary>
        public string DownloadVerified(UpdateInfo info, string destDir, out string error)
        {
            error = null;
            if (info == null || !info.Available) { error = "no update to download"; return null; }

            string dest = null;
            try
            {
                Directory.CreateDirectory(destDir);
                // The version is run through Safe because it comes from the manifest text. This
                // keeps path separators and ".." segments out of the file name.
                dest = Path.Combine(destDir, "TorveFen-Setup-" + Safe(info.Version) + ".exe");
                if (File.Exists(dest))
                {
                    // A stale file of the same name is removed first, so the checks below can only
                    // pass on bytes this call downloaded.
                    try { File.Delete(dest); } catch { }
                }

                _download(info.Url, dest);

                // A missing or zero-length file is treated as a failed download before hashing.
                if (!File.Exists(dest) || new FileInfo(dest).Length == 0)
                {
                    error = "the download did not complete";
                    SafeDelete(dest);
                    return null;
                }

                string actual = UpdateManifest.HashFile(dest);
                // The hash is compared case-insensitively, although both sides are normally
                // already lowercase. On any mismatch the file is deleted, so no unverified
                // installer is left on disk.
                if (!string.Equals(actual, info.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    _log("update: DOWNLOAD HASH MISMATCH — refusing (" + actual + " != "
                              + info.Sha256 + ")");
                    error = "the downloaded installer did not match the signed hash — it was discarded";
                    SafeDelete(dest);
                    return null;
                }

                _log("update: downloaded + verified " + info.Version + " -> " + dest);
                return dest;
            }
            catch (Exception ex)
            {
                _log("update: download failed (" + ex.Message + ")");
                error = "the update could not be downloaded (" + ex.Message + ") — the machine is unaffected";
                // dest may be null if the failure came before it was assigned. SafeDelete accepts
                // null.
                SafeDelete(dest);
                return null;
            }
        }

        private static string Safe(string s)
        {
            StringBuilder b = new StringBuilder();
            foreach (char c in s ?? "")
                if (char.IsLetterOrDigit(c) || c == '.' || c == '-') b.Append(c);
            // Only letters, digits, '.' and '-' are kept. If nothing survives, "update" is used,
            // giving "TorveFen-Setup-update.exe".
            return b.Length > 0 ? b.ToString() : "update";
        }

        private static void SafeDelete(string p)
        {
            try { if (p != null && File.Exists(p)) File.Delete(p); } catch { }
        }

        /// <summary>The manifest URL: a per-machine override at &lt;data&gt;\update.cfg
        /// (lines "manifest_url=https://..."), else the default.</summary>
        public static string ResolveManifestUrl(string dataDir)
        {
            try
            {
                if (string.IsNullOrEmpty(dataDir)) return DefaultManifestUrl;
                string p = Path.Combine(dataDir, "update.cfg");
                if (!File.Exists(p)) return DefaultManifestUrl;
                foreach (string line in File.ReadAllLines(p))
                {
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    if (line.Substring(0, eq).Trim().ToLowerInvariant() != "manifest_url")
                        continue;
                    string v = line.Substring(eq + 1).Trim();
                    // Only the first https override is used. A non-https value is ignored and the
                    // search continues, falling back to the default.
                    if (v.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        return v;
                }
            }
            catch { }
            return DefaultManifestUrl;
        }
    }

    /// <summary>The HTTP transport for updates, as delegates for UpdateService.
    /// Callers map exceptions to their own user-facing text.</summary>
    public static class UpdateHttp
    {
        private static bool _tlsReady;

        /// <summary>Add TLS 1.2 into whatever the process already negotiates (never REPLACE it).
        /// Leaves the OS default alone when the process uses it.</summary>
        internal static void EnsureTls()
        {
            // Runs once per process. After the first call a later change to SecurityProtocol is
            // not revisited.
            if (_tlsReady) return;
            try
            {
                SecurityProtocolType p = ServicePointManager.SecurityProtocol;
                // A value of 0 (SystemDefault) is left alone so the OS picks the protocol.
                // Otherwise TLS 1.2 is OR-ed in and existing protocols stay enabled.
                if (p != 0 && (p & SecurityProtocolType.Tls12) == 0)
                    ServicePointManager.SecurityProtocol = p | SecurityProtocolType.Tls12;
            }
            catch { }
            _tlsReady = true;
        }

        public const int ManifestTimeoutMs = 10000;
        public const int DownloadTimeoutMs = 120000;
        /// <summary>
        /// 200 MiB is 209,715,200 bytes. Exceeding it aborts the download mid-stream.
        /// </summary>
        public const long MaxDownloadBytes = 200L * 1024 * 1024;
        public const int MaxManifestBytes = 64 * 1024;

        /// <summary>GET the signed manifest (text). Small body, short timeout. The manifest's own
        /// RSA signature is the trust anchor.</summary>
        public static readonly UpdateService.HttpGetText GetText = delegate(string url)
        {
            EnsureTls();
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = UpdateHttp.ManifestTimeoutMs;
            req.ReadWriteTimeout = UpdateHttp.ManifestTimeoutMs;
            req.UserAgent = "TorveFen-Updater";
            req.KeepAlive = false;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream stm = resp.GetResponseStream())
            {
                if (stm == null) return "";
                // One byte larger than the cap, so a body of exactly the cap fits. Reading one
                // byte past the cap proves the body is too big without reading it all.
                byte[] buf = new byte[UpdateHttp.MaxManifestBytes + 1];
                int total = 0, read;
                while (total < buf.Length && (read = stm.Read(buf, total, buf.Length - total)) > 0)
                    total += read;
                // An oversize body throws. Check turns the exception into "offline" and offers
                // nothing.
                if (total > UpdateHttp.MaxManifestBytes) throw new IOException("manifest too large");
                return Encoding.UTF8.GetString(buf, 0, total);
            }
        };

        /// <summary>GET a file (the installer) to destPath, with a hard size cap.</summary>
        public static readonly UpdateService.HttpDownload Download = delegate(string url, string destPath)
        {
            EnsureTls();
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = UpdateHttp.DownloadTimeoutMs;
            req.ReadWriteTimeout = UpdateHttp.DownloadTimeoutMs;
            req.UserAgent = "TorveFen-Updater";
            req.KeepAlive = false;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream stm = resp.GetResponseStream())
            using (FileStream fs = new FileStream(destPath, FileMode.Create,
                                                  FileAccess.Write, FileShare.None))
            {
                if (stm == null) throw new IOException("no response stream");
                byte[] buf = new byte[81920];
                long total = 0;
                int read;
                while ((read = stm.Read(buf, 0, buf.Length)) > 0)
                {
                    total += read;
                    if (total > UpdateHttp.MaxDownloadBytes)
                        throw new IOException("download exceeded " + (UpdateHttp.MaxDownloadBytes >> 20)
                                              + " MB — aborted");
                    fs.Write(buf, 0, read);
                }
                // The content is flushed before the stream closes, so the length and hash checks
                // that follow see the complete file.
                fs.Flush();
            }
        };
    }
}
