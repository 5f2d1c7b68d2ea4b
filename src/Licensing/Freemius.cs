using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace TorveFen.Licensing
{
    /// <summary>
    /// The program's client for its license service (the Freemius license-activation API for apps).
    /// A license key is activated against a board uid, read back for its dates, and released again.
    ///
    /// Wire format, relative to the product's service address (Config):
    ///   POST licenses/activate.json    {"uid","license_key","title"}
    ///        → {"install_id","install_api_token","plan_title","expiration","created"}
    ///   GET  installs/{install_id}/license.json?uid=…&amp;license_key=…
    ///        → {"id","plan_title","expiration","created","is_cancelled"}
    ///   POST licenses/deactivate.json  {"uid","install_id","license_key"} → the released install
    /// A refusal is any answer holding {"error":{"code","message"}}. Dates are "yyyy-MM-dd HH:mm:ss"
    /// UTC, or null for none.
    /// </summary>
    public static class Freemius
    {
        /// <summary>The service's error code for a key whose activations are all in use.</summary>
        public const string LimitReachedCode = "license_utilized";

        /// <summary>POSTs a JSON body, returns the answer body. Throws when no answer came back.</summary>
        public delegate string HttpPostJson(string url, string json);

        /// <summary>GETs a URL, returns the answer body. Throws when no answer came back.</summary>
        public delegate string HttpGet(string url);

        /// <summary>
        /// Where the product's license service lives: read from Data\license.cfg, line
        /// "service_url=…", the product's address on the service (https, or plain http to this
        /// machine only, so a key never crosses a network in clear). No setting, no service.
        /// </summary>
        public sealed class Config
        {
            public const string FileName = "license.cfg";

            /// <summary>The product's service address without a trailing '/', or "" when not set.</summary>
            public readonly string ServiceUrl;
            /// <summary>Why there is no usable address, for the operator; "" when there is one.</summary>
            public readonly string Problem;

            private Config(string serviceUrl, string problem)
            {
                ServiceUrl = serviceUrl ?? "";
                Problem = problem ?? "";
            }

            public bool Configured { get { return ServiceUrl.Length > 0; } }

            /// <summary>The product's config from the data folder. Never throws.</summary>
            public static Config Product(string dataDir)
            {
                string path = null;
                try
                {
                    if (!string.IsNullOrEmpty(dataDir)) path = Path.Combine(dataDir, FileName);
                    if (path == null || !File.Exists(path))
                        return new Config("", "the license service address is not set (add service_url=… to " + (path ?? FileName) + ")");
                    foreach (var line in File.ReadAllLines(path))
                    {
                        var eq = line.IndexOf('=');
                        if (eq <= 0 || line.Substring(0, eq).Trim().ToLowerInvariant() != "service_url") continue;
                        var v = line.Substring(eq + 1).Trim().TrimEnd('/');
                        Uri u;
                        if (Uri.TryCreate(v, UriKind.Absolute, out u)
                            && (u.Scheme == Uri.UriSchemeHttps || (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback)))
                            return new Config(v, "");
                        return new Config("", "service_url in " + path + " must be https, or http to this machine");
                    }
                    return new Config("", "no service_url line in " + path);
                }
                catch (Exception ex)
                {
                    return new Config("", "the license setting could not be read (" + ex.Message + ")");
                }
            }
        }

        /// <summary>What an activation came back with.</summary>
        public sealed class ActivateResult
        {
            public bool Ok;
            /// <summary>No answer from the service (unreachable, or no service set up).</summary>
            public bool Offline;
            /// <summary>The key's activations are all in use on other boards.</summary>
            public bool LimitReached;
            public string Error = "";
            public string InstallId = "";
            public string InstallToken = "";
            public string Plan = "";
            public string Expiration = "";
            public string LicenseCreatedUtc = "";
        }

        /// <summary>What reading an install's license came back with.</summary>
        public sealed class ValidateResult
        {
            /// <summary>The service answered (with the license or with a refusal).</summary>
            public bool Reached;
            /// <summary>The service holds the license as active for this install.</summary>
            public bool Valid;
            public string Reason = "";
            public string Expiration = "";
            public string LicenseCreatedUtc = "";
        }

        /// <summary>The service's 32-character install uid for a board serial; null for no board.
        /// Case and surrounding blanks of the serial do not change it.</summary>
        public static string Uid(string boardSerial)
        {
            if (string.IsNullOrEmpty(boardSerial) || boardSerial.Trim().Length == 0) return null;
            try
            {
                using (var sha = SHA256.Create())
                {
                    var h = sha.ComputeHash(Encoding.UTF8.GetBytes("TorveFen board " + boardSerial.Trim().ToUpperInvariant()));
                    var sb = new StringBuilder(32);
                    for (int i = 0; i < 16; i++) sb.Append(h[i].ToString("x2", CultureInfo.InvariantCulture));
                    return sb.ToString();
                }
            }
            catch { return null; }
        }

        /// <summary>How the activation is named on the service: the board, and the PC it sits on.</summary>
        public static string DeviceTitle(string boardSerial)
        {
            string pc = "";
            try { pc = Environment.MachineName; } catch { }
            return "TorveFen — board " + (boardSerial ?? "?") + (pc.Length > 0 ? " on " + pc : "");
        }

        /// <summary>Activates a license key for a board uid.</summary>
        public static ActivateResult Activate(Config c, HttpPostJson post, string licenseKey, string uid, string title)
        {
            var r = new ActivateResult();
            var key = (licenseKey ?? "").Trim();
            if (key.Length == 0) { r.Error = "Enter the license key from your purchase e-mail."; return r; }
            if (c == null || !c.Configured) { r.Offline = true; r.Error = "No license service: " + (c == null ? "no configuration" : c.Problem) + "."; return r; }
            string body;
            try
            {
                body = post(c.ServiceUrl + "/licenses/activate.json", Json(new Dictionary<string, object>
                {
                    { "uid", uid }, { "license_key", key }, { "title", title ?? "" }
                }));
            }
            catch (Exception ex)
            {
                r.Offline = true;
                r.Error = "The license service could not be reached (" + ex.Message + "). Check the connection and try again.";
                return r;
            }
            var o = ParseObject(body);
            if (o == null) { r.Offline = true; r.Error = "The license service gave an answer that is not its own — try again later."; return r; }
            string code, message;
            if (TryError(o, out code, out message))
            {
                r.LimitReached = code == LimitReachedCode;
                r.Error = "The license service refused the key: " + message;
                return r;
            }
            r.InstallId = Str(o, "install_id");
            if (r.InstallId.Length == 0) { r.Error = "The license service answered without an install id — nothing was activated."; return r; }
            r.InstallToken = Str(o, "install_api_token");
            r.Plan = Str(o, "plan_title");
            r.Expiration = Str(o, "expiration");
            r.LicenseCreatedUtc = Str(o, "created");
            r.Ok = true;
            return r;
        }

        /// <summary>Reads the license of an install back from the service.</summary>
        public static ValidateResult Validate(Config c, HttpGet get, string installId, string uid, string licenseKey)
        {
            var r = new ValidateResult();
            if (c == null || !c.Configured) { r.Reason = "no license service: " + (c == null ? "no configuration" : c.Problem); return r; }
            string body;
            try
            {
                body = get(c.ServiceUrl + "/installs/" + Uri.EscapeDataString(installId ?? "") + "/license.json?uid="
                    + Uri.EscapeDataString(uid ?? "") + "&license_key=" + Uri.EscapeDataString(licenseKey ?? ""));
            }
            catch (Exception ex) { r.Reason = "unreachable: " + ex.Message; return r; }
            var o = ParseObject(body);
            // An answer that is not the service's JSON (a proxy page, a cut-off body) says nothing
            // about the license.
            if (o == null) { r.Reason = "unreadable answer"; return r; }
            r.Reached = true;
            string code, message;
            if (TryError(o, out code, out message)) { r.Reason = message; return r; }
            r.Expiration = Str(o, "expiration");
            r.LicenseCreatedUtc = Str(o, "created");
            if (Bool(o, "is_cancelled")) { r.Reason = "the license was cancelled"; return r; }
            r.Valid = true;
            r.Reason = "valid";
            return r;
        }

        /// <summary>Releases an install's activation on the service. True only when the service
        /// confirmed it; the message says what happened either way.</summary>
        public static bool Deactivate(Config c, HttpPostJson post, string licenseKey, string installId, string uid, out string message)
        {
            if (c == null || !c.Configured) { message = "no license service: " + (c == null ? "no configuration" : c.Problem); return false; }
            string body;
            try
            {
                body = post(c.ServiceUrl + "/licenses/deactivate.json", Json(new Dictionary<string, object>
                {
                    { "uid", uid }, { "install_id", installId }, { "license_key", licenseKey }
                }));
            }
            catch (Exception ex) { message = "the license service could not be reached: " + ex.Message; return false; }
            var o = ParseObject(body);
            if (o == null) { message = "the license service gave an unreadable answer"; return false; }
            string code;
            if (TryError(o, out code, out message)) return false;
            message = "released";
            return true;
        }

        /// <summary>Parses a service date stamp ("yyyy-MM-dd HH:mm:ss", UTC; ISO forms too).
        /// False for none ("", null, "null").</summary>
        public static bool TryParseStamp(string s, out DateTime t)
        {
            t = DateTime.MinValue;
            if (string.IsNullOrEmpty(s) || s.Trim() == "null") return false;
            const DateTimeStyles utc = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;
            return DateTime.TryParseExact(s.Trim(), new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd" },
                       CultureInfo.InvariantCulture, utc, out t)
                || DateTime.TryParse(s, CultureInfo.InvariantCulture, utc, out t);
        }

        private static string Json(Dictionary<string, object> o)
        {
            return new JavaScriptSerializer().Serialize(o);
        }

        private static Dictionary<string, object> ParseObject(string body)
        {
            if (string.IsNullOrEmpty(body)) return null;
            try { return new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>; }
            catch { return null; }
        }

        /// <summary>True when the answer is a refusal; its code and a message for the operator.</summary>
        private static bool TryError(Dictionary<string, object> o, out string code, out string message)
        {
            code = ""; message = "";
            object e;
            if (!o.TryGetValue("error", out e) || e == null) return false;
            var eo = e as Dictionary<string, object>;
            if (eo == null) { message = Convert.ToString(e, CultureInfo.InvariantCulture); return true; }
            code = Str(eo, "code");
            message = Str(eo, "message");
            if (message.Length == 0) message = code.Length > 0 ? code : "refused";
            return true;
        }

        /// <summary>A member as text: numbers in invariant form, "" when absent or null.</summary>
        private static string Str(Dictionary<string, object> o, string name)
        {
            object v;
            if (!o.TryGetValue(name, out v) || v == null || v is Dictionary<string, object> || v is object[]) return "";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        private static bool Bool(Dictionary<string, object> o, string name)
        {
            object v;
            return o.TryGetValue(name, out v) && v is bool && (bool)v;
        }
    }

    /// <summary>The HTTP transport for the license service, as delegates for Freemius.
    /// A 4xx answer is the service's own (a refusal with its error object) and comes back as the
    /// body; no answer, or a 5xx, throws.</summary>
    public static class FreemiusHttp
    {
        public const int TimeoutMs = 15000;
        public const int MaxBodyBytes = 64 * 1024;

        public static string PostJson(string url, string json)
        {
            return Send("POST", url, json ?? "{}");
        }

        public static string Get(string url)
        {
            return Send("GET", url, null);
        }

        private static string Send(string method, string url, string json)
        {
            Updating.UpdateHttp.EnsureTls();
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Timeout = TimeoutMs;
            req.ReadWriteTimeout = TimeoutMs;
            req.UserAgent = "TorveFen-Licensing";
            req.Accept = "application/json";
            req.KeepAlive = false;
            // A service on this machine is reached directly, never through a proxy.
            if (req.RequestUri.IsLoopback) req.Proxy = null;
            if (json != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(json);
                req.ContentType = "application/json";
                req.ContentLength = body.Length;
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    return ReadBody(resp);
            }
            catch (WebException ex) when (ex.Status == WebExceptionStatus.ProtocolError
                                          && ex.Response is HttpWebResponse
                                          && (int)((HttpWebResponse)ex.Response).StatusCode < 500)
            {
                using (HttpWebResponse resp = (HttpWebResponse)ex.Response)
                    return ReadBody(resp);
            }
        }

        private static string ReadBody(HttpWebResponse resp)
        {
            using (Stream stm = resp.GetResponseStream())
            {
                if (stm == null) return "";
                // One byte over the cap proves the body too big without reading it all.
                byte[] buf = new byte[MaxBodyBytes + 1];
                int total = 0, read;
                while (total < buf.Length && (read = stm.Read(buf, total, buf.Length - total)) > 0)
                    total += read;
                if (total > MaxBodyBytes) throw new IOException("license service answer too large");
                return Encoding.UTF8.GetString(buf, 0, total);
            }
        }
    }
}
