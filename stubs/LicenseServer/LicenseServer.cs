// STAND-IN for TorveFen's license service (the Freemius license-activation API for apps), which
// cannot be had here. It speaks the wire format of src/Licensing/Freemius.cs on 127.0.0.1 only,
// checks each request as the service would, and ALWAYS refuses: it has no licenses and no
// installs, so every activation, license read and release is turned down with the service's error
// object. Point a data folder at it with Data\license.cfg: service_url=http://127.0.0.1:<port>/v1/products/1
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace TorveFen.Stubs.LicenseServer
{
    /// <summary>The refusing license service on 127.0.0.1:port.</summary>
    public sealed class LicenseServer : IDisposable
    {
        private static readonly Regex ActivatePath = new Regex(@"^/v1/products/([^/]+)/licenses/activate\.json$");
        private static readonly Regex DeactivatePath = new Regex(@"^/v1/products/([^/]+)/licenses/deactivate\.json$");
        private static readonly Regex LicensePath = new Regex(@"^/v1/products/([^/]+)/installs/([^/]+)/license\.json$");
        private static readonly Regex UidForm = new Regex("^[0-9a-fA-F]{32}$");

        private readonly HttpListener _http = new HttpListener();
        private readonly Action<string> _log;
        private Thread _thread;

        public LicenseServer(int port, Action<string> log)
        {
            _log = log ?? (_ => { });
            Port = port;
            _http.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
        }

        public int Port { get; private set; }

        public void Start()
        {
            _http.Start();
            _thread = new Thread(Loop) { IsBackground = true, Name = "license stand-in" };
            _thread.Start();
        }

        public void Dispose()
        {
            try { _http.Stop(); _http.Close(); } catch { }
        }

        private void Loop()
        {
            while (_http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _http.GetContext(); }
                catch { break; }
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        private void Serve(HttpListenerContext ctx)
        {
            try
            {
                string body;
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                string json;
                int code = Handle(ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath, ctx.Request.QueryString["uid"],
                                  ctx.Request.QueryString["license_key"], body, out json);
                _log(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " -> " + code + " " + json);
                byte[] data = Encoding.UTF8.GetBytes(json);
                ctx.Response.StatusCode = code;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = data.Length;
                ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.Close();
            }
            catch (Exception ex) { _log("request failed: " + ex.Message); try { ctx.Response.Abort(); } catch { } }
        }

        /// <summary>One request: its status code and JSON answer. Every route ends in a refusal.</summary>
        private static int Handle(string method, string path, string qUid, string qKey, string body, out string json)
        {
            Match m;
            // There are no licenses here, so a well-formed activation still ends in 404 after its
            // checks; the real service activates a key it knows instead of refusing every one.
            if ((m = ActivatePath.Match(path)).Success)
            {
                if (method != "POST") return Refuse(405, "method_not_allowed", "Activation is a POST.", out json);
                var o = ParseObject(body);
                if (o == null) return Refuse(400, "invalid_json", "The request body is not a JSON object.", out json);
                if (!UidForm.IsMatch(Str(o, "uid"))) return Refuse(400, "invalid_uid", "uid must be 32 hexadecimal characters.", out json);
                if (Str(o, "license_key").Length == 0) return Refuse(400, "missing_license_key", "license_key is required.", out json);
                return Refuse(404, "license_not_found", "No license with the key " + Mask(Str(o, "license_key"))
                    + " exists for product " + m.Groups[1].Value + ".", out json);
            }
            if ((m = LicensePath.Match(path)).Success)
            {
                if (method != "GET") return Refuse(405, "method_not_allowed", "A license is read with GET.", out json);
                if (!UidForm.IsMatch(qUid ?? "")) return Refuse(400, "invalid_uid", "uid must be 32 hexadecimal characters.", out json);
                if (string.IsNullOrEmpty(qKey)) return Refuse(400, "missing_license_key", "license_key is required.", out json);
                return Refuse(404, "install_not_found", "Install " + m.Groups[2].Value + " is not registered for product "
                    + m.Groups[1].Value + ".", out json);
            }
            if ((m = DeactivatePath.Match(path)).Success)
            {
                if (method != "POST") return Refuse(405, "method_not_allowed", "Deactivation is a POST.", out json);
                var o = ParseObject(body);
                if (o == null) return Refuse(400, "invalid_json", "The request body is not a JSON object.", out json);
                if (!UidForm.IsMatch(Str(o, "uid"))) return Refuse(400, "invalid_uid", "uid must be 32 hexadecimal characters.", out json);
                if (Str(o, "install_id").Length == 0) return Refuse(400, "missing_install_id", "install_id is required.", out json);
                return Refuse(404, "install_not_found", "Install " + Str(o, "install_id") + " is not registered for product "
                    + m.Groups[1].Value + ", so there is nothing to release.", out json);
            }
            return Refuse(404, "route_not_found", "No such endpoint: " + method + " " + path, out json);
        }

        private static int Refuse(int status, string code, string message, out string json)
        {
            json = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "error", new Dictionary<string, object> { { "type", "Refused" }, { "code", code }, { "message", message }, { "http", status } } }
            });
            return status;
        }

        private static Dictionary<string, object> ParseObject(string body)
        {
            try { return new JavaScriptSerializer().DeserializeObject(body ?? "") as Dictionary<string, object>; }
            catch { return null; }
        }

        private static string Str(Dictionary<string, object> o, string name)
        {
            object v;
            return o.TryGetValue(name, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture).Trim() : "";
        }

        /// <summary>The key as its first and last four characters, so the console never shows it whole.</summary>
        private static string Mask(string key)
        {
            return key.Length <= 8 ? new string('*', key.Length) : key.Substring(0, 4) + "…" + key.Substring(key.Length - 4);
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port;
            if (args.Length != 1 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535)
            {
                Console.Error.WriteLine("usage: LicenseServer.exe <port>   (listens on 127.0.0.1:<port>, refuses every license request)");
                return 2;
            }
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            using (var srv = new LicenseServer(port, line => Console.WriteLine("license stand-in: " + line)))
            {
                srv.Start();
                Console.WriteLine("license stand-in: listening on http://127.0.0.1:" + port + "/v1/products/<id>/ — every request is refused");
                stop.WaitOne();
            }
            return 0;
        }
    }
}
