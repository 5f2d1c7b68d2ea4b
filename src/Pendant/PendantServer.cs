using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using TorveFen.Controls;

namespace TorveFen.Pendant
{
    /// <summary>Snapshot of everything the phone needs to draw itself. Fields are value copies so the
    /// server can build one without locking the whole panel.</summary>
    public class PendantStatus
    {
        public bool Demo;                      // UI demo mode
        public bool Connected;
        public int LatencyMs;                  // socket round-trip
        public bool HomingSupported;           // the loaded machine (soft-)defines the ops Home rides on
        public bool InitAvailable;
        public string State = "OFFLINE";       // RUN/HOLD/ALARM/IDLE/JOG/HOMING
        public string Wcs = "G54";
        public bool MetricDisplay = true;
        /// <summary>
        /// StatusJson reads indices 0–2 of these arrays, so MaxAxes must be at least 3.
        /// </summary>
        public double[] Pos = new double[HelmSettings.MaxAxes];
        public double[] MachPos = new double[HelmSettings.MaxAxes];
        public bool[] Homed = new bool[HelmSettings.MaxAxes];
        public bool[] En = new bool[HelmSettings.MaxAxes];
        public string File = "";
        public int Line;                       // which ops line the bar is on
        public double Progress;                // 0..1 over `ops`, same as the desktop counter
        public string Eta = "";
        public bool Running;
        public bool Held;
        public bool Alarm;
        public string AlarmText = "";
        public bool MotionLocked;              // the desktop is homing / initialising / closed-loop
        public double FeedOverride = 1.0;
        public double SpindleOverride = 1.0;
        public bool SpindleOn;
        public bool Vacuum;
        public bool Dust;
        public string MachineName = "";
        public string BoardId = "";
        /// <summary>
        /// StatusJson emits exactly the first four entries of each step list.
        /// </summary>
        public double[] StepSizesMm = { 0.01, 0.1, 1, 10 };
        public double[] StepDisp = { 0.01, 0.1, 1, 10 };   // same list in the panel's current unit (in = 0.0254)
        public int LeftSecs = -1;              // remaining seconds; -1 unknown
        public string FinishAt = "";           // projected end time; "" unknown
        public bool ToolChangeDue;             // a tool is waiting for an operator ack
        public string ToolChangeText = "";
    }

    /// <summary>The web pendant's backend: a tiny web server on the PC, served over the LAN, that the phone's
    /// browser talks to — the same pattern any shop pendant uses, with no app to install on the phone.
    ///
    /// It is deliberately small: plain HTTP/1.1, one POST/GET per request, answers computed from a
    /// <see cref="PendantStatus"/> snapshot and a few actions marshalled onto the UI thread by the caller.
    ///
    /// THREAD-SAFETY: requests arrive on ThreadPool threads. Building the status and running actions happen
    /// through the caller-supplied delegates, which are expected to post onto the UI thread and return a
    /// snapshot.</summary>
    public sealed class PendantServer : IDisposable, HelmDialog.IDialogMirror
    {
        // ───── modal-dialog mirroring ─────
        // A modal dialog otherwise blocks the UI thread with no pendant affordance at all. The UI thread
        // publishes the dialog it is blocked inside; /api/status carries the text + button labels;
        // POST /api/dialog answers it by closing it with the matching DialogResult.
        private readonly object _dlgLock = new object();
        private HelmDialog _dlg;
        private int _dlgId;                                   // generation: a stale reply can't close the next dialog
        private string _dlgTitle, _dlgHeading, _dlgBody, _dlgOk, _dlgCancel;

        public void Publish(HelmDialog dlg, string title, string heading, string body, string okLabel, string cancelLabel)
        {
            // Every publish bumps the generation, even for the same dialog object, so a reply
            // carrying the earlier id is rejected.
            lock (_dlgLock) { _dlg = dlg; _dlgId++; _dlgTitle = title; _dlgHeading = heading; _dlgBody = body; _dlgOk = okLabel; _dlgCancel = cancelLabel; }
        }
        /// <summary>Clear the mirror — but ONLY if it still describes THIS dialog. Two modals can overlap;
        /// the older one's delayed cleanup must not hide the newer one.</summary>
        public void Retire(HelmDialog dlg) { lock (_dlgLock) { if (ReferenceEquals(_dlg, dlg)) _dlg = null; } }

        /// <summary>Close the published modal with the phone's answer, marshalled onto the dialog's own
        /// thread. false = nothing (or a different dialog) is open any more — a stale reply must not "work".</summary>
        private bool AnswerDialog(int id, bool ok)
        {
            HelmDialog dlg;
            // Only the reference is taken under the lock; the wait and the invoke happen outside
            // it, so Publish/Retire on the UI thread never wait on this request. A missing id
            // parses as -1 and never matches, because ids start at 1.
            lock (_dlgLock) { if (_dlg == null || id != _dlgId) return false; dlg = _dlg; }
            // A dialog that never opened has no handle yet: wait a beat for one.
            for (int i = 0; i < 20 && !dlg.IsHandleCreated; i++) System.Threading.Thread.Sleep(50);
            try
            {
                if (!dlg.IsHandleCreated || dlg.IsDisposed) return false;
                // OK or Cancel, then close — on the dialog's own thread.
                dlg.BeginInvoke(new Action(() =>  // async: the server thread must NOT block on the dialog's host thread
                {
                    try
                    {
                        dlg.DialogResult = ok ? System.Windows.Forms.DialogResult.OK : System.Windows.Forms.DialogResult.Cancel;
                        dlg.Close();
                    }
                    catch { }
                }));
                StartupLog.Write("pendant: dialog answered from the phone: " + (ok ? "OK" : "CANCEL"));
                return true;
            }
            catch { return false; }
        }

        public int Port { get; private set; }

        // snapshot provider + actions (marshalled onto the UI thread by the caller)
        private readonly Func<PendantStatus> _status;
        private readonly IMotionController _m;
        private readonly HelmSettings _cfg;
        private readonly bool _uiDemo;
        private readonly Action _estop, _stop, _feedHold, _cycleStart, _toolChangeAck, _homeAll, _init;
        private readonly Action<double> _setFeedOvr;      // fraction
        private readonly Action<double> _setSpindleOvr;
        private readonly Action<string, bool> _setAux;   // spindle / vacuum / dust
        private readonly Action<int, int, double> _stepMove; // axis, dir(+1/-1), size in mm — a real, fenced move

        private TcpListener _listener;
        private Thread _acceptThread, _guardThread;
        private volatile bool _running;
        private int _lastAssertTick;
        public volatile bool DeadManTripped;

        // Holdable jogs: the last velocity the client asserted per axis.
        private readonly object _jogLock = new object();
        private readonly double[] _jogVel = new double[HelmSettings.MaxAxes];

        // Pairing — without it anything on the shop Wi-Fi can open the motion buttons. Enabled
        // only by requirePairing (default off).
        private readonly object _pairLock = new object();
        private readonly bool _requirePair;
        private readonly Action<string, string> _showPairing;
        private readonly Action _hidePairing;
        private readonly System.Collections.Generic.HashSet<string> _tokens =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        private string _pairCode;        // 6-digit one-time code shown on the panel
        private int _pairCodeTick;
        private int _pairAttempts;
        /// <summary>
        /// 120 000 ms = 2 minutes, counted from when the code was armed.
        /// </summary>
        private const int PairCodeLifeMs = 120000;   // stale codes get replaced by the next arm
        private const int PairMaxAttempts = 5;       // a 6-digit code has 10^6 values; the throttle window

        public PendantServer(int port, Func<PendantStatus> status, IMotionController m, HelmSettings cfg,
                             bool uiDemo, Action estop, Action stop, Action feedHold, Action cycleStart,
                             Action<double> setFeedOvr, Action<double> setSpindleOvr, Action<string, bool> setAux,
                             Action<int, int, double> stepMove,
                             Action toolChangeAck = null,
                             bool requirePairing = false,
                             Action<string, string> showPairing = null, Action hidePairing = null,
                             Action homeAll = null, Action init = null)  // null = home/init not wired yet (→ blocked)
        {
            Port = port; _status = status; _m = m; _cfg = cfg; _uiDemo = uiDemo;
            _estop = estop; _stop = stop; _feedHold = feedHold; _cycleStart = cycleStart;
            _setFeedOvr = setFeedOvr; _setSpindleOvr = setSpindleOvr; _setAux = setAux; _stepMove = stepMove;
            _toolChangeAck = toolChangeAck;
            _requirePair = requirePairing; _showPairing = showPairing; _hidePairing = hidePairing;
            _homeAll = homeAll; _init = init;
        }

        /// <summary>A request may act only if it proves it. Token travels per request (form field on POSTs,
        /// query on the status GET) so nothing depends on cookies surviving a suspended phone tab.</summary>
        private bool Authed(string body, string path)
        {
            // With pairing off every request counts as paired, and status reports paired:true.
            if (!_requirePair) return true;
            string tok = FormS(body ?? "", "tok", "");
            if (tok.Length == 0 && path != null)
            {
                int q = path.IndexOf("tok=", StringComparison.Ordinal);
                // Query fallback: the text after the first "tok=" up to the next '&', unescaped;
                // e.g. /api/status?tok=ab12&x=1 → "ab12".
                if (q >= 0) { tok = path.Substring(q + 4); int amp = tok.IndexOf('&'); if (amp >= 0) tok = tok.Substring(0, amp); tok = Uri.UnescapeDataString(tok); }
            }
            if (tok.Length == 0) return false;
            lock (_pairLock) return _tokens.Contains(tok);
        }
        /// <summary>Public: arm a fresh one-time code when the operator clicks "Pair phone" on the panel.
        /// Returns the code to show; the phone exchanges it at POST /api/pair for a session token.</summary>
        public string ArmPairingCode()
        {
            // null when pairing is off.
            if (!_requirePair) return null;
            lock (_pairLock)
            {
                // TickCount differences stay correct across its wrap under unchecked int
                // arithmetic while the gap is under about 24.8 days. A live code comes back
                // unchanged, keeping its attempt count. There is no lockout check here, so after a
                // code is burnt a panel click arms a new one at once.
                if (_pairCode == null || Environment.TickCount - _pairCodeTick > PairCodeLifeMs)
                {
                    var b = new byte[4];
                    using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(b);
                    // 4 random bytes mod 1,000,000 give 0..999999, zero-padded to six digits, e.g.
                    // 42 → "000042".
                    _pairCode = (BitConverter.ToUInt32(b, 0) % 1000000u).ToString("000000", CultureInfo.InvariantCulture);
                    _pairCodeTick = Environment.TickCount;
                    _pairAttempts = 0;
                }
                return _pairCode;
            }
        }
        /// <summary>Arm the pairing code from the PHONE's side: the phone asks → a code appears on the
        /// panel; the operator reads it and types it into the phone.</summary>
        private void RequestPairing(string remoteIp)
        {
            string code;
            lock (_pairLock)
            {
                // A code used up by wrong attempts is not re-armed from the phone until its
                // lifetime has passed.
                if (_pairCode == null && _pairAttempts >= PairMaxAttempts && Environment.TickCount - _pairCodeTick <= PairCodeLifeMs)
                {
                    StartupLog.Write("pendant: pairing request from " + remoteIp + " deferred — previous code invalidated");
                    return;
                }
                if (_pairCode == null || Environment.TickCount - _pairCodeTick > PairCodeLifeMs)
                {
                    var b = new byte[4];
                    using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(b);
                    _pairCode = (BitConverter.ToUInt32(b, 0) % 1000000u).ToString("000000", CultureInfo.InvariantCulture);
                    _pairCodeTick = Environment.TickCount;
                    _pairAttempts = 0;
                }
                code = _pairCode;
            }
            StartupLog.Write("pendant: pairing requested by " + remoteIp + " — code shown on the panel");
            var show = _showPairing;
            // Called outside _pairLock; its exceptions are dropped.
            if (show != null) { try { show(code, remoteIp); } catch { } }
        }

        /// <summary>Redeem a panel code for a long-lived session token. Throttled + one-time.</summary>
        private string TryPair(string code)
        {
            lock (_pairLock)
            {
                // An expired code fails without counting an attempt.
                if (_pairCode == null || Environment.TickCount - _pairCodeTick > PairCodeLifeMs) return null;
                if (!string.Equals(code, _pairCode, StringComparison.Ordinal))
                {
                    // The fifth wrong code deletes the live one. _pairAttempts stays at 5 so
                    // RequestPairing's lockout sees it until the next arm resets it.
                    if (++_pairAttempts >= PairMaxAttempts)
                    { _pairCode = null; StartupLog.Write("pendant: pairing code invalidated after " + PairMaxAttempts + " wrong attempts"); }
                    return null;
                }
                var b = new byte[16];
                using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(b);
                // 16 bytes → 32 lowercase hex chars. Tokens are only ever added, so each stays
                // valid for the life of this server object.
                string tok = BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
                _tokens.Add(tok);
                _pairCode = null;                      // code is strictly one use
                StartupLog.Write("pendant: phone paired (session token issued)");
                // Unlike the show callback in RequestPairing, this runs while _pairLock is held.
                var hide = _hidePairing; if (hide != null) { try { hide(); } catch { } }
                return tok;
            }
        }

        public void Start()
        {
            // Listens on every interface, so any host on the LAN can reach it.
            _listener = new TcpListener(IPAddress.Any, Port);
            _listener.Start();
            _running = true;
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "PendantAccept" };
            _acceptThread.Start();
            _guardThread = new Thread(GuardLoop) { IsBackground = true, Name = "PendantJogGuard" };
            _guardThread.Start();
            StartupLog.Write("pendant: serving on port " + Port + "  (http://<this-pc>:" + Port + "/)");
        }

        public void Dispose()
        {
            // _running is cleared first so both loops fall out. Stopping the listener then makes
            // AcceptTcpClient throw, which ends AcceptLoop.
            _running = false;
            // Never leave a jog coasting to the envelope if the server goes away mid-hold.
            try { StopAllJogs("shutdown"); } catch { }
            try { if (_listener != null) _listener.Stop(); } catch { }
        }

        public static string GuessLanAddress()
        {
            try
            {
                foreach (IPAddress ip in Dns.GetHostAddresses(Dns.GetHostName()))
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
                        return ip.ToString();
                }
            }
            catch { }
            // The first non-loopback IPv4 address wins. No match, or a DNS failure, gives
            // "localhost".
            return "localhost";
        }

        // No assertion within 0.45 s while a jog is held = the client can't be trusted: stop everything.

        /// <summary>Watchdog over the holdable jogs: the client asserts direction continuously, so
        /// silence while any axis is moving fences a lost network path.</summary>
        private void GuardLoop()
        {
            while (_running)
            {
                Thread.Sleep(100);
                bool any = false;
                lock (_jogLock) { for (int a = 0; a < HelmSettings.MaxAxes; a++) { if (_jogVel[a] != 0) { any = true; break; } } }
                // Polling every 100 ms against 450 ms trips roughly 450–550 ms after the last
                // /api/jog. Any /api/jog counts as an assertion, including v=0 and blocked ones.
                // Nothing in this class clears DeadManTripped.
                if (any && Environment.TickCount - _lastAssertTick > 450)
                {
                    DeadManTripped = true;
                    StopAllJogs("dead-man: client assertions stopped");
                }
            }
        }

        private void StopAllJogs(string why)
        {
            bool was = false;
            // All axes are zeroed under the lock. The controller is told only if something was
            // moving, so a second call after everything stopped neither reaches it nor logs again.
            lock (_jogLock) { for (int a = 0; a < HelmSettings.MaxAxes; a++) { if (_jogVel[a] != 0) was = true; _jogVel[a] = 0; } }
            if (was)
            {
                StartupLog.Write("pendant: jogs stopped (" + why + ")");
                if (!_uiDemo && _m != null) { try { _m.StopAllJogs(); } catch { } }
            }
        }

        private void AcceptLoop()
        {
            while (_running)
            {
                TcpClient c;
                try { c = _listener.AcceptTcpClient(); }
                catch { break; }
                // One pool work item per connection. Each answers exactly one request and closes.
                ThreadPool.QueueUserWorkItem(_ => ServeClient(c));
            }
        }

        // ─────────────────────── HTTP glue (headers + body, no third-party libs) ─────────────

        private void ServeClient(TcpClient c)
        {
            try
            {
                string ip = "?";
                try { var ep = c.Client.RemoteEndPoint as IPEndPoint; if (ep != null) ip = ep.Address.ToString(); } catch { }
                using (c)
                using (NetworkStream ns = c.GetStream())
                {
                    // 5 s per read. A stalled client throws, and the outer catch drops the
                    // connection without a reply.
                    ns.ReadTimeout = 5000;
                    var headers = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    using (var reader = new StreamReaderNoClose(ns))
                    {
                        string req = reader.ReadLine();
                        if (string.IsNullOrEmpty(req)) return;
                        string line;
                        while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                        {
                            int colon = line.IndexOf(':');
                            // Split at the first colon, so values may contain colons. A repeated
                            // header keeps the last value.
                            if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                        }
                        string body = "";
                        string clen;
                        int ln;
                        // A body is read only for a Content-Length of 1..65535; anything else, or
                        // an unparsable value, leaves it empty.
                        if (headers.TryGetValue("Content-Length", out clen) && int.TryParse(clen, out ln) && ln > 0 && ln < 65536)
                            body = reader.ReadBytes(ln);

                        // e.g. "POST /api/jog HTTP/1.1" → method "POST", path "/api/jog". The path
                        // keeps its query string, which Authed reads the token from.
                        string[] parts = req.Split(' ');
                        if (parts.Length < 2) return;
                        string method = parts[0], path = parts[1];

                        string resp, ctype;
                        int code = Handle(method, path, body, ip, out resp, out ctype);

                        byte[] data = Encoding.UTF8.GetBytes(resp ?? "");
                        // Every non-200 code goes out with the reason text ERR; the phone reads
                        // the JSON body.
                        string hdr = "HTTP/1.1 " + code + (code == 200 ? " OK" : " ERR") + "\r\n" +
                                     "Content-Type: " + ctype + "; charset=utf-8\r\n" +
                                     "Content-Length: " + data.Length + "\r\n" +
                                     "Cache-Control: no-store\r\nConnection: close\r\n\r\n";
                        byte[] hb = Encoding.ASCII.GetBytes(hdr);
                        ns.Write(hb, 0, hb.Length);
                        ns.Write(data, 0, data.Length);
                    }
                }
            }
            catch { /* a flaky phone connection must never take the server down */ }
        }

        private static double FormD(string body, string key, double def)
        {
            // First matching key wins; keys are compared raw and case-sensitively. A pair whose
            // value holds an unescaped '=' splits into three parts and is skipped, leaving the
            // default.
            foreach (var kv in body.Split('&'))
            {
                string[] p = kv.Split('=');
                double v;
                if (p.Length == 2 && p[0] == key && double.TryParse(Uri.UnescapeDataString(p[1]),
                                NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
            }
            return def;
        }

        private static string FormS(string body, string key, string def)
        {
            foreach (var kv in body.Split('&'))
            {
                string[] p = kv.Split('=');
                if (p.Length == 2 && p[0] == key) return Uri.UnescapeDataString(p[1]);
            }
            return def;
        }

        /// <summary>jog_speed in mm/s for this axis (falls back to a sane default).</summary>
        private double JogMaxMmS(int axis)
        {
            // A null config or an axis outside JogSpeed falls back to 10 mm/s. This factor is
            // undone at the SetAxisJog call, so the value handed over is clamped v ×
            // JogSpeed[axis]; e.g. v=0.5 with JogSpeed 2 sends 1.
            try { if (_cfg != null) return _cfg.JogSpeed[axis] * Units.MmPerInch; }
            catch { }
            return 10.0;
        }

        private int Handle(string method, string path, string body, string remoteIp, out string resp, out string ctype)
        {
            ctype = "application/json";
            try
            {
                // Any path starting with /index serves the page, query strings included.
                if (method == "GET" && (path == "/" || path.StartsWith("/index")))
                { ctype = "text/html"; resp = ClientHtml(); return 200; }

                // Served to everyone; the paired flag tells the page whether to offer controls.
                // Unpaired clients also see the mirrored dialog text.
                if (method == "GET" && path.StartsWith("/api/status"))
                { resp = StatusJson(Authed(null, path)); return 200; }

                if (method == "GET" && path.StartsWith("/api/ping"))
                { resp = "{\"ok\":true}"; return 200; }

                // These sit above the pairing gate, so stopping works from any phone. Jogs are
                // dropped before the stop action runs.
                if (method == "POST" && path.StartsWith("/api/estop"))
                { StopAllJogs("estop"); Safe(_estop); resp = "{\"ok\":true}"; return 200; }
                if (method == "POST" && path.StartsWith("/api/stop"))
                { StopAllJogs("stop"); Safe(_stop); resp = "{\"ok\":true}"; return 200; }
                if (method == "POST" && path.StartsWith("/api/feedhold"))
                { Safe(_feedHold); resp = "{\"ok\":true}"; return 200; }

                // Phone asking to be let in → a fresh code appears on the panel (operator shouts it up).
                // Token-less on purpose: the phone does not have one yet.
                if (method == "POST" && path.StartsWith("/api/pair/request"))
                {
                    if (!_requirePair) { resp = "{\"ok\":true,\"why\":\"pairing-off\"}"; return 200; }
                    RequestPairing(remoteIp);
                    resp = "{\"ok\":true}"; return 200;
                }
                // Pairing exchange — token-less by definition; everything below needs Authed().
                if (method == "POST" && path.StartsWith("/api/pair"))
                {
                    if (!_requirePair) { resp = "{\"ok\":true,\"why\":\"pairing-off\"}"; return 200; }
                    string t = TryPair(FormS(body, "code", ""));
                    resp = t != null ? "{\"ok\":true,\"token\":" + Quote(t) + "}" : "{\"ok\":false,\"why\":\"code\"}";
                    return 200;
                }

                // Only these prefixes are gated, and the method is not checked. Status, ping,
                // e-stop, stop and feed hold stay open to unpaired clients. A refusal still
                // answers 200 with ok:false so the page can read why.
                if (!Authed(body, path) && (
                    path.StartsWith("/api/cyclestart") || path.StartsWith("/api/toolchange") ||
                    path.StartsWith("/api/dialog") || path.StartsWith("/api/jog") || path.StartsWith("/api/stepjog") ||
                    path.StartsWith("/api/override") || path.StartsWith("/api/aux") || path.StartsWith("/api/home") || path.StartsWith("/api/init")))
                { resp = "{\"ok\":false,\"why\":\"unpaired\"}"; return 200; }   // E-STOP / stop are never gated

                if (method == "POST" && path.StartsWith("/api/home"))
                {
                    // _status() goes through the caller's delegate, so each action checks a fresh
                    // snapshot.
                    var ps = _status();
                    // Connected, idle, nothing locked, nothing still homing — and a home action wired at all.
                    if (_uiDemo || ps.Demo || !ps.Connected || ps.Running || ps.MotionLocked
                        || ps.State == "HOMING" || _homeAll == null)
                    { resp = "{\"ok\":false,\"why\":\"blocked\"}"; return 200; }
                    Safe(_homeAll);
                    resp = "{\"ok\":true}"; return 200;
                }
                if (method == "POST" && path.StartsWith("/api/init"))
                {
                    var ps = _status();
                    if (_uiDemo || ps.Demo || !ps.Connected || ps.Running || ps.MotionLocked || _init == null)
                    { resp = "{\"ok\":false,\"why\":\"blocked\"}"; return 200; }
                    Safe(_init);
                    resp = "{\"ok\":true}"; return 200;
                }

                if (method == "POST" && path.StartsWith("/api/cyclestart"))
                {
                    var ps = _status();
                    // Demo has no armed program to start — and no hardware to move.
                    if (_uiDemo || ps.Demo) { resp = "{\"ok\":false,\"why\":\"demo\"}"; return 200; }
                    bool blocked = !ps.Connected || ps.Alarm || ps.Running;
                    if (blocked) { resp = "{\"ok\":false,\"why\":\"blocked\"}"; return 200; }
                    Safe(_cycleStart); resp = "{\"ok\":true}"; return 200;
                }

                if (method == "POST" && path.StartsWith("/api/toolchange"))
                {
                    var ps = _status();
                    if (_uiDemo || ps.Demo || !ps.ToolChangeDue) { resp = "{\"ok\":false,\"why\":\"not-due\"}"; return 200; }
                    Safe(_toolChangeAck); resp = "{\"ok\":true}"; return 200;
                }

                if (method == "POST" && path.StartsWith("/api/dialog"))
                {
                    // ok counts only above 0.5, so an absent or 0 value means Cancel.
                    int id = (int)FormD(body, "id", -1);
                    bool ok = FormD(body, "ok", 0) > 0.5;
                    bool done = AnswerDialog(id, ok);
                    resp = done ? "{\"ok\":true}" : "{\"ok\":false,\"why\":\"stale\"}";
                    return 200;
                }

                if (method == "POST" && path.StartsWith("/api/jog"))
                {
                    int axis = (int)FormD(body, "axis", -1);
                    double v = FormD(body, "v", 0);
                    resp = "{\"ok\":true}";
                    // Axes 0..5 only. A missing or out-of-range axis answers ok:true, does nothing
                    // and doesn't refresh the dead-man tick.
                    if (axis < 0 || axis > 5) return 200;
                    var ps = _status();
                    // Don't move while the machine won't.
                    if (!ps.Connected || ps.Running || ps.MotionLocked || ps.State == "HOMING") v = 0;
                    // The latch keeps the raw v; only the value sent to the controller is clamped
                    // to -1..1.
                    lock (_jogLock) _jogVel[axis] = v; // holdable: latched, target → 0 = decel
                    _lastAssertTick = Environment.TickCount;
                    if (!_uiDemo && _m != null)
                    {
                        // v in -1..1 × this axis' jog speed in mm/s, handed over in inches/s.
                        double maxMmS = JogMaxMmS(axis);
                        try { _m.SetAxisJog(axis, Math.Max(-1, Math.Min(1, v)) * maxMmS / Units.MmPerInch, JogSource.Pendant); } catch { }
                    }
                    return 200;
                }

                if (method == "POST" && path.StartsWith("/api/stepjog"))
                {
                    int axis = (int)FormD(body, "axis", -1);
                    // A missing dir parses as 0 and counts as positive.
                    int dir = FormD(body, "dir", 0) >= 0 ? +1 : -1;
                    double size = FormD(body, "size", 0.1);          // mm — a REAL bounded move
                    resp = "{\"ok\":true}";
                    var ps = _status();
                    // Rejections answer ok:true just like success; the page learns the state from
                    // /api/status.
                    if (axis < 0 || axis > 5 || !ps.Connected || ps.Running || ps.MotionLocked || ps.State == "HOMING") return 200;
                    // In UI demo the move is skipped but still reported ok.
                    if (!_uiDemo) Safe(() => _stepMove(axis, dir, size));
                    return 200;
                }

                if (method == "POST" && path.StartsWith("/api/override"))
                {
                    // -1 marks "not sent". Any negative is ignored and 0 passes through. Values
                    // are fractions: 1.0 = 100%.
                    double feed = FormD(body, "feed", -1), spin = FormD(body, "spindle", -1);
                    if (feed >= 0 && _setFeedOvr != null) Safe(() => _setFeedOvr(feed));
                    if (spin >= 0 && _setSpindleOvr != null) Safe(() => _setSpindleOvr(spin));
                    resp = "{\"ok\":true}"; return 200;
                }

                if (method == "POST" && path.StartsWith("/api/aux"))
                {
                    string name = FormS(body, "name", "");
                    // Same rule: only a value above 0.5 turns it on.
                    bool on = FormD(body, "on", 0) > 0.5;
                    if (_setAux != null && name.Length > 0) Safe(() => _setAux(name, on));
                    resp = "{\"ok\":true}"; return 200;
                }

                resp = "{\"ok\":false,\"why\":\"no such endpoint\"}"; return 404;
            }
            catch (Exception ex)
            {
                resp = "{\"ok\":false,\"why\":" + Quote(ex.Message) + "}"; return 500;
            }
        }

        private static void Safe(Action a)
        {
            if (a == null) return;
            try { a(); } catch (Exception ex) { StartupLog.Write("pendant: action failed: " + ex.Message); }
        }

        // ─────────────────────── status JSON (hand-rolled, no JSON lib) ──────────────────────

        private static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char ch = t[i];
                // Escapes quote and backslash, and writes a newline as \n. Every other control
                // char below 0x20 (CR, tab …) is dropped, and null becomes an empty string.
                if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
                else if (ch == '\n') sb.Append("\\n");
                else if (ch >= 0x20) sb.Append(ch);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Up to three decimals, trailing zeros dropped, '.' as the separator: 12.34567 → "12.346",
        /// 10 → "10", 0.0004 → "0".
        /// </summary>
        private static string N(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        private string StatusJson(bool paired)
        {
            var s = _status();
            var sb = new StringBuilder(512);
            sb.Append("{");
            sb.Append("\"paired\":").Append(paired ? "true" : "false");
            sb.Append(",\"pairingRequired\":").Append(_requirePair ? "true" : "false");
            sb.Append(",\"demo\":").Append(s.Demo || _uiDemo ? "true" : "false");
            sb.Append(",\"connected\":").Append(s.Connected ? "true" : "false");
            sb.Append(",\"latency\":").Append(s.LatencyMs);
            sb.Append(",\"state\":").Append(Quote(s.State));
            sb.Append(",\"wcs\":").Append(Quote(s.Wcs));
            sb.Append(",\"metric\":").Append(s.MetricDisplay ? "true" : "false");
            // Only axes 0–2 are sent, though the arrays hold MaxAxes entries.
            sb.Append(",\"pos\":[").Append(N(s.Pos[0])).Append(',').Append(N(s.Pos[1])).Append(',').Append(N(s.Pos[2])).Append(']');
            sb.Append(",\"mach\":[").Append(N(s.MachPos[0])).Append(',').Append(N(s.MachPos[1])).Append(',').Append(N(s.MachPos[2])).Append(']');
            sb.Append(",\"file\":").Append(Quote(s.File));
            sb.Append(",\"line\":").Append(s.Line);
            sb.Append(",\"progress\":").Append(N(s.Progress));
            sb.Append(",\"eta\":").Append(Quote(s.Eta));
            sb.Append(",\"running\":").Append(s.Running ? "true" : "false");
            sb.Append(",\"held\":").Append(s.Held ? "true" : "false");
            sb.Append(",\"alarm\":").Append(s.Alarm ? "true" : "false");
            sb.Append(",\"alarmText\":").Append(Quote(s.AlarmText));
            sb.Append(",\"feedOvr\":").Append(N(s.FeedOverride));
            sb.Append(",\"spindleOvr\":").Append(N(s.SpindleOverride));
            sb.Append(",\"spindleOn\":").Append(s.SpindleOn ? "true" : "false");
            sb.Append(",\"vacuum\":").Append(s.Vacuum ? "true" : "false");
            sb.Append(",\"dust\":").Append(s.Dust ? "true" : "false");
            sb.Append(",\"machine\":").Append(Quote(s.MachineName));
            sb.Append(",\"board\":").Append(Quote(s.BoardId));
            // Exactly four step entries are read; a shorter list throws and the status GET becomes
            // a 500.
            sb.Append(",\"steps\":[").Append(N(s.StepSizesMm[0])).Append(',').Append(N(s.StepSizesMm[1])).Append(',').Append(N(s.StepSizesMm[2])).Append(',').Append(N(s.StepSizesMm[3])).Append(']');
            // The same list in the panel's current unit, so the buttons agree with the desktop's cycle.
            sb.Append(",\"stepDisp\":[").Append(N(s.StepDisp[0])).Append(',').Append(N(s.StepDisp[1])).Append(',').Append(N(s.StepDisp[2])).Append(',').Append(N(s.StepDisp[3])).Append(']');
            sb.Append(",\"leftSecs\":").Append(s.LeftSecs);
            sb.Append(",\"finish\":").Append(Quote(s.FinishAt));
            sb.Append(",\"toolChange\":").Append(s.ToolChangeDue ? "true" : "false");
            sb.Append(",\"toolChangeText\":").Append(Quote(s.ToolChangeText));
            sb.Append(",\"homed\":[").Append(s.Homed[0] ? "true" : "false").Append(',').Append(s.Homed[1] ? "true" : "false").Append(',').Append(s.Homed[2] ? "true" : "false").Append(']');
            sb.Append(",\"en\":[").Append(s.En[0] ? "true" : "false").Append(',').Append(s.En[1] ? "true" : "false").Append(',').Append(s.En[2] ? "true" : "false").Append(']');
            sb.Append(",\"homingSup\":").Append(s.HomingSupported ? "true" : "false");
            sb.Append(",\"initAvail\":").Append(s.InitAvailable ? "true" : "false");
            sb.Append(",\"motionLocked\":").Append(s.MotionLocked ? "true" : "false");
            // Id and texts are read under one lock, so the phone never gets one dialog's id with
            // another's text.
            lock (_dlgLock)
            {
                if (_dlg != null)
                    sb.Append(",\"dialog\":{\"id\":").Append(_dlgId)
                      .Append(",\"title\":").Append(Quote(_dlgTitle))
                      .Append(",\"heading\":").Append(Quote(_dlgHeading))
                      .Append(",\"body\":").Append(Quote(_dlgBody))
                      .Append(",\"ok\":").Append(Quote(_dlgOk))
                      .Append(",\"cancel\":").Append(_dlgCancel == null ? "null" : Quote(_dlgCancel))
                      .Append('}');
            }
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>Served from the embedded pendant.html resource of THIS build.</summary>
        private static string ClientHtml()
        {
            // The cache is static and shared by every instance. The error page is cached too, so a
            // missing resource isn't retried until the process restarts.
            if (_clientCache != null) return _clientCache;
            try
            {
                // A missing resource gives a null stream; the StreamReader constructor then throws
                // and lands in the catch.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("TorveFen.Pendant.pendant.html"))
                using (var r = new StreamReader(s, Encoding.UTF8))
                    _clientCache = r.ReadToEnd();
            }
            catch (Exception ex)
            {
                _clientCache = "<html><body style='background:#0a0b0d;color:#e7eaf0;font-family:sans-serif'><h3>TorveFen pendant client missing</h3><p>" + ex.Message + "</p></body></html>";
            }
            return _clientCache;
        }

        private static string _clientCache;

        /// <summary>Minimal body reader that doesn't take ownership of the stream, so one NetworkStream carries the headers.</summary>
        private sealed class StreamReaderNoClose : IDisposable
        {
            private readonly Stream _s;
            public StreamReaderNoClose(Stream s) { _s = s; }
            /// <summary>
            /// Empty so the using block in ServeClient doesn't close the NetworkStream before the
            /// response is written.
            /// </summary>
            public void Dispose() { }
            public string ReadLine()
            {
                var sb = new StringBuilder();
                int ch;
                while ((ch = _s.ReadByte()) >= 0)
                {
                    if (ch == '\n') break;
                    if (ch != '\r') sb.Append((char)ch);
                }
                // null only at end of stream with nothing read; a final line without '\n' is still
                // returned.
                if (ch < 0 && sb.Length == 0) return null;
                return sb.ToString();
            }
            public string ReadBytes(int n)
            {
                var b = new byte[n];
                int got = 0;
                while (got < n)
                {
                    int r = _s.Read(b, got, n - got);
                    // An early end of stream returns what arrived, so a body shorter than
                    // Content-Length comes back truncated.
                    if (r <= 0) break;
                    got += r;
                }
                return Encoding.UTF8.GetString(b, 0, got);
            }
        }
    }
}
