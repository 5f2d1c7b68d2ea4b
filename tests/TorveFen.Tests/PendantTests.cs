/*
 * These tests start a PendantServer on a free loopback port and drive it with hand-written
 * HTTP/1.1 requests. The server's callbacks either append strings to _calls or forward to a
 * RecordingController, so each test checks what reached the machine side. Pairing runs through the
 * show callback: it captures the six-digit code in _shownCode, and posting that code back returns
 * the token that later requests carry. The status lambda reads _st on every request, so a test can
 * swap or change the snapshot mid-test. xUnit makes a new instance per test and calls Dispose
 * afterwards, so each test gets its own server, port and recorder. The last two tests run a real
 * modal dialog and a message filter, so they need a desktop session.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using TorveFen.Controls;
using TorveFen.GCode;
using TorveFen.Pendant;
using Xunit;

namespace TorveFen.Tests
{
    /// <summary>The phone pendant, driven over loopback HTTP through PendantServer the way MainForm wires it.</summary>
    public class PendantTests : IDisposable
    {
        /// <summary>
        /// Stepjog and E-STOP reach this recorder directly; the other actions only show up as
        /// strings in _calls.
        /// </summary>
        private readonly RecordingController _m = new RecordingController();
        private readonly HelmSettings _cfg = new HelmSettings();
        private readonly List<string> _calls = new List<string>();
        /// <summary>
        /// This is read through the lambda passed at construction, not copied, so replacing it or
        /// setting Running later changes what the server reports and what it gates.
        /// </summary>
        private PendantStatus _st = new PendantStatus { Connected = true, State = "IDLE" };
        /// <summary>
        /// This is set by the show callback when a pairing request is made; Pair and the pairing
        /// tests post it back.
        /// </summary>
        private string _shownCode;
        /// <summary>
        /// This counts calls to the hide callback; a successful pairing is expected to raise it
        /// exactly once.
        /// </summary>
        private int _hidden;
        private readonly PendantServer _srv;
        private readonly int _port;

        public PendantTests()
        {
            // Binding port 0 lets the OS pick a free port; the probe is stopped once the port is
            // read, so the server can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The E-STOP callback both logs and calls _m.EStop, so tests can check it either
            // through _calls or through the EStops count. The feed and spindle values are
            // formatted with the invariant culture so the logged text is "0.8" in any locale.
            _srv = new PendantServer(_port, () => _st, _m, _cfg, false,
                () => { Log("estop"); _m.EStop(); }, () => Log("stop"), () => Log("feedhold"), () => Log("cyclestart"),
                f => Log("feed " + f.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                f => Log("spindle " + f.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                (name, on) => Log("aux " + name + " " + on),
                (axis, dir, size) => _m.StepMove(axis, dir, size),
                () => Log("toolack"), true,
                (code, ip) => { _shownCode = code; Log("show " + ip); }, () => _hidden++,
                () => Log("home"), () => Log("init"));
            _srv.Start();
        }

        /// <summary>
        /// This stops the server after each test so its port and threads are released.
        /// </summary>
        public void Dispose() { _srv.Dispose(); }

        /// <summary>
        /// The lock keeps adds from server callbacks from racing each other while a test also reads
        /// the list.
        /// </summary>
        private void Log(string s) { lock (_calls) _calls.Add(s); }

        /// <summary>
        /// This sends one request and reads until the server closes the connection, so it only
        /// returns once the response is complete. The 5 s read timeout makes a server that never
        /// closes fail the test instead of hanging it.
        /// </summary>
        private string Http(string method, string path, string body = "")
        {
            using (var c = new TcpClient())
            {
                c.Connect(IPAddress.Loopback, _port);
                var ns = c.GetStream();
                ns.ReadTimeout = 5000;
                byte[] b = Encoding.UTF8.GetBytes(body);
                // Content-Length is the UTF-8 byte count of the body, not its character count; an
                // empty body sends 0.
                byte[] h = Encoding.ASCII.GetBytes(method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: " + b.Length + "\r\n\r\n");
                ns.Write(h, 0, h.Length);
                ns.Write(b, 0, b.Length);
                var all = new System.IO.MemoryStream();
                ns.CopyTo(all);
                string resp = Encoding.UTF8.GetString(all.ToArray());
                // This drops the status line and headers, returning only the body after the first
                // blank line.
                return resp.Substring(resp.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4);
            }
        }

        /// <summary>
        /// This runs the full pairing flow and returns the 32-hex-character token, or "" if the
        /// response carries none, because a failed Match yields an empty group value.
        /// </summary>
        private string Pair()
        {
            Http("POST", "/api/pair/request");
            string r = Http("POST", "/api/pair", "code=" + _shownCode);
            return Regex.Match(r, "\"token\":\"([0-9a-f]{32})\"").Groups[1].Value;
        }

        [Fact]
        public void PageIsTheEmbeddedClient()
        {
            // The root page should be the embedded client that calls the pairing and status
            // endpoints, not a placeholder.
            string html = Http("GET", "/");
            Assert.Contains("/api/pair/request", html);
            Assert.Contains("/api/status?tok=", html);
            Assert.DoesNotContain("client missing", html);
        }

        [Fact]
        public void PanelCodeBuysATokenOnce()
        {
            // Before any pairing, a status request with no token reports unpaired.
            Assert.Contains("\"paired\":false", Http("GET", "/api/status"));
            Assert.Contains("\"ok\":true", Http("POST", "/api/pair/request"));
            // The code shown on the panel is six digits, and the show callback receives the
            // requester's loopback address.
            Assert.Matches("^[0-9]{6}$", _shownCode);
            Assert.Contains("show 127.0.0.1", _calls);

            string r = Http("POST", "/api/pair", "code=" + _shownCode);
            string tok = Regex.Match(r, "\"token\":\"([0-9a-f]{32})\"").Groups[1].Value;
            Assert.Equal(32, tok.Length);
            // A successful pairing should hide the panel code once.
            Assert.Equal(1, _hidden);
            Assert.Contains("\"paired\":true", Http("GET", "/api/status?tok=" + tok));
            // The code was one use.
            Assert.Contains("\"why\":\"code\"", Http("POST", "/api/pair", "code=" + _shownCode));
        }

        [Fact]
        public void WrongCodesAreRefusedAndFiveBurnTheCode()
        {
            Http("POST", "/api/pair/request");
            // The wrong code is chosen so it can never equal the real one: if the real code is
            // "000000", "000001" is used instead.
            string good = _shownCode, bad = good == "000000" ? "000001" : "000000";
            for (int i = 0; i < 5; i++)
                Assert.Equal("{\"ok\":false,\"why\":\"code\"}", Http("POST", "/api/pair", "code=" + bad));
            // After five failures, even the correct code is refused.
            Assert.Contains("\"why\":\"code\"", Http("POST", "/api/pair", "code=" + good));
            // A token of the right shape that was never issued still counts as unpaired.
            Assert.Contains("\"paired\":false", Http("GET", "/api/status?tok=" + new string('0', 32)));
            // Unpaired: motion is refused, but E-STOP is never gated.
            Assert.Contains("unpaired", Http("POST", "/api/stepjog", "axis=0&dir=1&size=1"));
            // A token that does not match is treated like no token.
            Assert.Contains("unpaired", Http("POST", "/api/jog", "tok=bogus&axis=0&v=1"));
            // E-STOP is posted with no token at all and is still expected to reach _m.EStop.
            Http("POST", "/api/estop");
            Assert.Empty(_m.Steps);
            Assert.Empty(_m.Jogs);
            Assert.Equal(1, _m.EStops);
        }

        [Fact]
        public void StatusReportsTheSnapshot()
        {
            // The new object is picked up on the next status request because the server reads _st
            // through the lambda.
            _st = new PendantStatus
            {
                Connected = true, State = "RUNNING", Running = true, File = "lid \"v2\".ngc", Line = 42, Progress = 0.5,
                FeedOverride = 1.25, Vacuum = true, ToolChangeDue = true, ToolChangeText = "T3 6mm"
            };
            _st.Pos[0] = 12.3456; _st.MachPos[2] = -7.5; _st.Homed[1] = true;
            string tok = Pair();
            string s = Http("GET", "/api/status?tok=" + tok);
            Assert.Contains("\"state\":\"RUNNING\"", s);
            // Positions are expected rounded to three decimals (12.3456 gives 12.346), with zero
            // written as 0.
            Assert.Contains("\"pos\":[12.346,0,0]", s);
            Assert.Contains("\"mach\":[0,0,-7.5]", s);
            // Quotes in the file name must come back JSON-escaped.
            Assert.Contains("\"file\":\"lid \\\"v2\\\".ngc\"", s);
            Assert.Contains("\"progress\":0.5", s);
            Assert.Contains("\"feedOvr\":1.25", s);
            Assert.Contains("\"vacuum\":true", s);
            Assert.Contains("\"homed\":[false,true,false]", s);
            Assert.Contains("\"toolChangeText\":\"T3 6mm\"", s);
            // With no desktop dialog mirrored, the status has no dialog key.
            Assert.DoesNotContain("\"dialog\"", s);
        }

        [Fact]
        public void PairedActionsReachTheController()
        {
            string tok = Pair();
            Http("POST", "/api/stepjog", "tok=" + tok + "&axis=2&dir=-1&size=0.1");
            // The step is recorded as "axis dir size" in invariant format, so 0.1 stays "0.1".
            Assert.Equal("2 -1 0.1", Assert.Single(_m.Steps));

            Http("POST", "/api/jog", "tok=" + tok + "&axis=0&v=0.5");
            var jog = Assert.Single(_m.Jogs);
            Assert.Equal(0, jog.Item1);
            // The phone sends a fraction (v=0.5), and the controller is expected to get that
            // fraction times the configured jog speed of axis 0, compared to 6 decimal places.
            Assert.Equal(0.5 * _cfg.JogSpeed[0], jog.Item2, 6);
            Assert.Equal(JogSource.Pendant, jog.Item3);

            Http("POST", "/api/estop", "tok=" + tok);
            // E-STOP is expected to stop all jogs once as well as call EStop.
            Assert.Equal(1, _m.StopAll);
            Assert.Equal(1, _m.EStops);

            Http("POST", "/api/override", "tok=" + tok + "&feed=0.8");
            Http("POST", "/api/aux", "tok=" + tok + "&name=vacuum&on=1");
            Http("POST", "/api/cyclestart", "tok=" + tok);
            // The order is pairing's show entry, then each posted action in turn; stepjog and jog
            // add nothing here because they go to the controller.
            Assert.Equal(new[] { "show 127.0.0.1", "estop", "feed 0.8", "aux vacuum True", "cyclestart" }, _calls.ToArray());

            // Nothing moves while a program runs.
            _st.Running = true;
            // Setting Running on the shared snapshot should make the server refuse cycle start and
            // homing.
            Assert.Contains("blocked", Http("POST", "/api/cyclestart", "tok=" + tok));
            Assert.Contains("blocked", Http("POST", "/api/home", "tok=" + tok));
            Http("POST", "/api/stepjog", "tok=" + tok + "&axis=0&dir=1&size=1");
            // Single still passing proves the stepjog sent while running added no step.
            Assert.Single(_m.Steps);
        }

        [Fact]
        public void AHeldJogStopsWhenThePhoneFallsSilent()
        {
            string tok = Pair();
            // Four jogs 150 ms apart keep resending before the server's silence timeout, so no
            // stop is expected yet.
            for (int i = 0; i < 4; i++) { Http("POST", "/api/jog", "tok=" + tok + "&axis=1&v=-1"); Thread.Sleep(150); }
            Assert.Equal(0, _m.StopAll);          // resent in time: the jog goes on
            // This polls for up to 10 s until silence makes the server stop the jog.
            for (int waited = 0; _m.StopAll == 0 && waited < 10000; waited += 50) Thread.Sleep(50);
            Thread.Sleep(300);                    // once, and only once
            Assert.Equal(1, _m.StopAll);
            // The server exposes the silence trip as a flag as well as calling StopAllJogs.
            Assert.True(_srv.DeadManTripped);
        }

        [Fact]
        public void PhoneAnswersTheDesktopDialog()
        {
            string tok = Pair();
            // Mirror is static, so the old value is saved and restored in the finally block to
            // keep it from leaking into other tests.
            var before = HelmDialog.Mirror;
            HelmDialog.Mirror = _srv;
            string seen = null, stale = null;
            // The phone thread polls status every 50 ms, up to 100 times (about 5 s), until the
            // mirrored dialog appears.
            var phone = new Thread(() =>
            {
                for (int i = 0; i < 100 && seen == null; i++)
                {
                    string s = Http("GET", "/api/status?tok=" + tok);
                    if (s.Contains("\"dialog\":")) seen = s; else Thread.Sleep(50);
                }
                if (seen == null) return;
                int id = int.Parse(Regex.Match(seen, "\"dialog\":\\{\"id\":(\\d+)").Groups[1].Value);
                // It answers first with id + 1, which must be refused as stale, and then with the
                // real id.
                stale = Http("POST", "/api/dialog", "tok=" + tok + "&id=" + (id + 1) + "&ok=1");
                Http("POST", "/api/dialog", "tok=" + tok + "&id=" + id + "&ok=1");
            });
            bool answer;
            // A WinForms timer ticks on the message loop that the modal Confirm pumps, so it can
            // close the dialog from that same thread.
            using (var guard = new System.Windows.Forms.Timer { Interval = 8000 })
            {
                // Never leave the modal waiting: close whatever is still open after 8 s.
                guard.Tick += (a, e) => { guard.Stop(); foreach (Form f in Application.OpenForms) if (f is HelmDialog) f.Close(); };
                guard.Start();
                phone.Start();
                // Confirm blocks in a modal loop until the dialog closes; the phone's answer is
                // what is expected to close it with true.
                try { answer = HelmDialog.Confirm(null, "TORVEFEN — HOMING", "Home all axes?", "The machine will move.", "HOME"); }
                finally { HelmDialog.Mirror = before; }
            }
            // Joining ensures seen and stale have been written before they are asserted.
            phone.Join();
            // The mirrored dialog carries the heading, body and OK label that were passed in, plus
            // a CANCEL label that was not passed.
            Assert.Contains("\"heading\":\"Home all axes?\",\"body\":\"The machine will move.\",\"ok\":\"HOME\",\"cancel\":\"CANCEL\"", seen);
            Assert.Contains("stale", stale);
            Assert.True(answer);
            // Once the dialog is answered, it is gone from the status.
            Assert.DoesNotContain("\"dialog\"", Http("GET", "/api/status?tok=" + tok));
        }

        [Fact]
        public void EStopFiresThroughAnOpenCard()
        {
            // The borderless card is shown owned by main and covers the E-STOP control, so a click
            // on that spot lands on the card, not the control.
            using (var main = new Form { StartPosition = FormStartPosition.Manual, Bounds = new System.Drawing.Rectangle(0, 0, 600, 400) })
            using (var card = new Form { StartPosition = FormStartPosition.Manual, FormBorderStyle = FormBorderStyle.None, Bounds = new System.Drawing.Rectangle(50, 50, 400, 300) })
            {
                var estop = new EStopControl { Bounds = new System.Drawing.Rectangle(100, 100, 200, 80) };
                main.Controls.Add(estop);
                main.Show();
                card.Show(main);
                int fired = 0;
                EmergencyTouchRouter.Install();
                EmergencyTouchRouter.Register(estop, () => fired++, "E-STOP");
                // The centre of the 200×80 control (100,40) is turned into screen coordinates and
                // then into the card's client coordinates, because the message is addressed to the
                // card.
                System.Drawing.Point onEstop = card.PointToClient(estop.PointToScreen(new System.Drawing.Point(100, 40)));
                // lParam packs the point as Y in the high word and X in the low word.
                Message down = Message.Create(card.Handle, 0x0201, IntPtr.Zero, (IntPtr)((onEstop.Y << 16) | onEstop.X));
                // Under the IMessageFilter contract, true means the router consumed the message,
                // so the card never sees it.
                Assert.True(EmergencyTouchRouter.Instance.PreFilterMessage(ref down));
                Assert.Equal(1, fired);
                // A bounce is swallowed without firing again; a touch elsewhere passes through.
                Assert.True(EmergencyTouchRouter.Instance.PreFilterMessage(ref down));
                // Point (5,5) on the card falls outside the E-STOP's area.
                Message elsewhere = Message.Create(card.Handle, 0x0201, IntPtr.Zero, (IntPtr)((5 << 16) | 5));
                Assert.False(EmergencyTouchRouter.Instance.PreFilterMessage(ref elsewhere));
                Assert.Equal(1, fired);
            }
        }
    }
}
