/*
 * Runs the license and update checks against injected state. Each LicenseManager gets a temp data
 * folder, the settable clock in _now, a one-board list, a shared log and a per-test registry key,
 * so every Manager() call acts like a fresh program start that reads what earlier ones stored.
 * Trial, tamper and signature tests move the clock or change files between evaluations. Activation
 * tests point the service setting at a free loopback port and either run a local LicenseServer
 * there or leave the port closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using TorveFen.Controls;
using TorveFen.Licensing;
using TorveFen.Updating;
using Xunit;

namespace TorveFen.Tests
{
    /// <summary>The license check as MainForm and HomeScreenForm run it: a LicenseManager over a
    /// data folder, with its own clock, board list and trial registry key.</summary>
    public sealed class LicensingTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "tf-lic-" + Guid.NewGuid().ToString("N"));
        private readonly string _data;
        /// <summary>
        /// A unique key per test keeps one test's first-run record from being seen by another.
        /// </summary>
        private readonly string _regKey = @"Software\TorveFen.Tests\" + Guid.NewGuid().ToString("N");
        private readonly List<string> _boards = new List<string> { "KF-0042" };
        private readonly List<string> _log = new List<string>();
        /// <summary>
        /// A fixed UTC start that tests move forward or back to simulate elapsed time.
        /// </summary>
        private DateTime _now = new DateTime(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);

        public LicensingTests()
        {
            _data = Path.Combine(_root, "Data");
            Directory.CreateDirectory(_data);
        }

        public void Dispose()
        {
            try { Registry.CurrentUser.DeleteSubKeyTree(_regKey, false); } catch { }
            // The parent goes too once no other test's key is left under it.
            try { Registry.CurrentUser.DeleteSubKey(@"Software\TorveFen.Tests", false); } catch { }
            try { Directory.Delete(_root, true); } catch { }
        }

        private LicenseManager Manager()
        {
            // Every call builds a new manager over the same folder, clock, board list and registry
            // key.
            return new LicenseManager(_data, s => { lock (_log) _log.Add(s); }, () => _boards, () => _now, _regKey);
        }

        [Fact]
        public void FreshDataFolderRunsTheFullTrial()
        {
            // A first evaluation in an empty folder starts the trial with all TrialDays left, and
            // the gate still allows programs.
            var st = Manager().Evaluate();
            Assert.Equal(LicenseState.UnlicensedTrial, st.State);
            Assert.Equal(LicenseManager.TrialDays, st.TrialDaysRemaining);
            Assert.False(st.Licensed);
            Assert.True(LicenseGate.FromStatus(st).CanRunPrograms);
        }

        [Fact]
        public void PastFourteenDaysTheTrialEndsAndTheGateRefusesPrograms()
        {
            Manager().Evaluate();
            // 13.5 days is still inside the trial; one more day, 14.5 in all, ends it.
            _now = _now.AddDays(13.5);
            Assert.Equal(LicenseState.UnlicensedTrial, Manager().Evaluate().State);
            _now = _now.AddDays(1);
            var st = Manager().Evaluate();
            Assert.Equal(LicenseState.TrialExpired, st.State);
            Assert.False(st.FullFeaturesEnabled);
            var gate = LicenseGate.FromStatus(st);
            Assert.False(gate.CanRunPrograms);
            Assert.Contains("trial has ended", gate.LockReason);
            // Deleting the trial file does not restart the trial: the registry keeps the first run.
            File.Delete(Path.Combine(_data, LicenseManager.TrialFileName));
            // Deleting the trial file leaves the state expired.
            Assert.Equal(LicenseState.TrialExpired, Manager().Evaluate().State);
        }

        [Fact]
        public void ClockSetBackMoreThanADayIsTampered()
        {
            Manager().Evaluate();
            // The latest run is now at day 5; going back 23 h is tolerated, and a further 2 h, 25
            // h in all, counts as tampering.
            _now = _now.AddDays(5);
            Manager().Evaluate();
            _now = _now.AddHours(-23);
            Assert.Equal(LicenseState.UnlicensedTrial, Manager().Evaluate().State);
            _now = _now.AddHours(-2);
            var st = Manager().Evaluate();
            Assert.Equal(LicenseState.Tampered, st.State);
            Assert.False(LicenseGate.FromStatus(st).CanRunPrograms);
        }

        [Fact]
        public void ActivationThroughTheStandInIsRefusedAndWritesNoRecord()
        {
            int port = ServiceOnFreePort();
            var lm = Manager();
            using (var srv = new Stubs.LicenseServer.LicenseServer(port, null))
            {
                srv.Start();
                // The service refuses this padded key with an answer that is neither offline nor
                // LimitReached.
                var o = lm.ActivateFromFreemius("  ABCD-EFGH-IJKL-MNOP ");
                Assert.False(o.Ok);
                Assert.False(o.Offline);
                Assert.False(o.LimitReached);
            }
            // A refused activation leaves no license file, and the trial keeps running.
            Assert.False(File.Exists(lm.LicenseFilePath));
            Assert.Equal(LicenseState.UnlicensedTrial, lm.Evaluate().State);
            // With the service gone the answer is "offline", and still nothing is written.
            var off = lm.ActivateFromFreemius("ABCD-EFGH-IJKL-MNOP");
            Assert.False(off.Ok);
            Assert.True(off.Offline);
            Assert.False(File.Exists(lm.LicenseFilePath));
        }

        [Fact]
        public void LicenseDialogShowsWhatTheStandInAnswersToAKey()
        {
            int port = ServiceOnFreePort();
            var lm = Manager();
            using (var srv = new Stubs.LicenseServer.LicenseServer(port, null))
            using (var dlg = new LicenseForm(lm, lm.Evaluate(), new Rectangle(0, 0, 1280, 720), s => { lock (_log) _log.Add(s); }))
            {
                srv.Start();
                dlg.Show();
                // Child looks only at direct children, so the text box and the ACTIVATE button
                // must sit directly on the dialog.
                Child<DarkTextBox>(dlg, null).Text = "ABCD-EFGH-IJKL-MNOP";
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(Child<HelmButton>(dlg, "ACTIVATE"), new object[] { EventArgs.Empty });
                // Activation runs while Busy is set; the loop pumps messages for up to 20 s so the
                // answer can reach the dialog.
                var until = DateTime.UtcNow.AddSeconds(20);
                while (dlg.Busy && DateTime.UtcNow < until) { Application.DoEvents(); System.Threading.Thread.Sleep(5); }
                Assert.Contains("No license with the key ABCD", dlg.Answer);
            }
            Assert.False(File.Exists(lm.LicenseFilePath));
        }

        [Fact]
        public void KeyfileWithABadSignatureIsRefused()
        {
            var payload = new LicensePayload { LicenseKey = "ABCD-EFGH-IJKL-MNOP", BoardSerial = "KF-0042", ExpiresUtc = _now.AddYears(5) };
            // A token is a base64 payload, a dot and a base64 signature; here the signature is 256
            // arbitrary bytes that fail verification.
            string token = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Serialize())) + "." + Convert.ToBase64String(new byte[256]);
            var lm = Manager();
            string error;
            Assert.False(lm.InstallFallbackToken(token, out error));
            Assert.Equal("signature mismatch", error);
            // A refused install writes nothing to the data folder.
            Assert.False(File.Exists(lm.FallbackTokenPath));
            // The same file dropped into the data folder by hand counts as tampering.
            File.WriteAllText(lm.FallbackTokenPath, token);
            var st = lm.Evaluate();
            Assert.Equal(LicenseState.Tampered, st.State);
            Assert.False(LicenseGate.FromStatus(st).CanRunPrograms);
        }

        [Fact]
        public void UpdateCheckRefusesAnUnsignedOrNonHttpsManifest()
        {
            var log = new List<string>();
            string unsigned = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                    "version=99.0.0\nurl=https://127.0.0.1/TorveFen-Setup.exe\nsha256=" + new string('a', 64) + "\n"))
                + "." + Convert.ToBase64String(new byte[256]);
            // The fetch returns the bad manifest, and the download callback throws, so any attempt
            // to download would fail the test.
            var svc = new UpdateService(UpdateService.ResolveManifestUrl(_data), LicenseManager.EmbeddedPublicKey,
                url => unsigned, (url, dest) => { throw new InvalidOperationException("nothing may be downloaded"); }, log.Add);
            Assert.False(svc.Check().Available);
            // The rejection reason reaches the log.
            Assert.Contains("update: manifest rejected (signature mismatch)", log);

            // A plain-http manifest setting is not used: the check stays on the https address.
            File.WriteAllText(Path.Combine(_data, "update.cfg"), "manifest_url=http://127.0.0.1:9/latest.txt\n");
            string asked = null;
            // The fetch records the address it was asked for, then throws as an unreachable server
            // would.
            svc = new UpdateService(UpdateService.ResolveManifestUrl(_data), LicenseManager.EmbeddedPublicKey,
                url => { asked = url; throw new WebException("unreachable"); }, (url, dest) => { }, log.Add);
            Assert.False(svc.Check().Available);
            // The http manifest_url was ignored, and the default address was asked.
            Assert.Equal(UpdateService.DefaultManifestUrl, asked);
        }

        /// <summary>A free loopback port, with the data folder's license setting pointing at it.</summary>
        private int ServiceOnFreePort()
        {
            // Port 0 lets the system choose a free port, which is read back and released for the
            // service to bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // The service_url in the data folder's license config points activation at that port.
            File.WriteAllText(Path.Combine(_data, Freemius.Config.FileName),
                "service_url=http://127.0.0.1:" + port + "/v1/products/1\n");
            return port;
        }

        private static T Child<T>(Control parent, string text) where T : Control
        {
            foreach (Control c in parent.Controls)
                if (c is T && (text == null || c.Text == text)) return (T)c;
            // Names the type and text when no direct child matches.
            throw new InvalidOperationException("no " + typeof(T).Name + " " + text);
        }
    }
}
