using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TorveFen.Controls;
using Xunit;

namespace TorveFen.Tests
{
    /// <summary>The cards MainForm opens: MDI keypad, E-STOP recovery, connect-a-phone, offsets.</summary>
    public class FormsTests
    {
        private static readonly MethodInfo OnClick =
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);

        private static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        private static HelmButton Button(Form f, string text)
        {
            return All(f).OfType<HelmButton>().First(b => !b.IsLabel && b.Text == text);
        }

        private static void Tap(Form f, string text) { OnClick.Invoke(Button(f, text), new object[] { EventArgs.Empty }); }

        private static bool Shows(Form f, Func<string, bool> match)
        {
            return All(f).OfType<HelmButton>().Any(b => b.IsLabel && b.Text != null && match(b.Text));
        }

        [Fact]
        public void MdiKeypadComposesSendsAndRecallsALine()
        {
            var history = new List<string> { "G0 Z5" };
            var sent = new List<string>();
            // accepts like MainForm.SubmitMdi: the sent line joins the history
            Func<string, string> submit = l => { sent.Add(l); history.Add(l); return null; };
            using (var pad = new MdiKeypadForm(null, submit, history, "  "))
            {
                var line = All(pad).OfType<DarkTextBox>().Single();
                foreach (string k in new[] { "G", "0", "X", "1", "2", ".", "5", "⌫", "SPACE", "Y", "-", "3" }) Tap(pad, k);
                Assert.Equal("G0 X12. Y-3", line.Text);
                Tap(pad, "SEND");
                Assert.Equal(new[] { "G0 X12. Y-3" }, sent);
                Assert.Equal("", line.Text);
                Assert.True(Shows(pad, t => t.Contains("G0 X12. Y-3")));

                Tap(pad, "▲  OLDER");
                Assert.Equal("G0 X12. Y-3", line.Text);
                Tap(pad, "▲  OLDER");
                Assert.Equal("G0 Z5", line.Text);
                Tap(pad, "▲  OLDER");                  // stops at the oldest
                Assert.Equal("G0 Z5", line.Text);
                Tap(pad, "▼  NEWER");
                Tap(pad, "▼  NEWER");
                Assert.Equal("", line.Text);           // past the newest: an empty line
                Assert.False(pad.IsDisposed);
            }
        }

        [Fact]
        public void MdiKeypadRefusalShowsTheReasonAndKeepsTheLine()
        {
            var history = new List<string>();
            Func<string, string> submit = l => "Not connected to the machine.";
            using (var pad = new MdiKeypadForm(null, submit, history, "G1 X5 F300"))
            {
                var line = All(pad).OfType<DarkTextBox>().Single();
                Tap(pad, "SEND");
                Assert.True(Shows(pad, t => t == "Not connected to the machine."));
                Assert.Equal("G1 X5 F300", line.Text);
                Assert.Empty(history);
                Tap(pad, "CLR");
                Assert.Equal("", line.Text);
            }
        }

        private static HelmSettings LimitsCfg()
        {
            var cfg = new HelmSettings();
            cfg.AxisChannel = new[] { 2, 0, 3, -1, -1, -1 };
            cfg.SoftLimitMinMm = new double[] { 0, 0, -100, 0, 0, 0 };
            cfg.SoftLimitMaxMm = new double[] { 500, 400, 0, 0, 0, 0 };
            return cfg;
        }

        private static MachineSnapshot Snap(double x, bool xEnabled)
        {
            var s = new MachineSnapshot { Connected = true };
            s.MachPos = new double[] { x, 200, -50, 0, 0, 0 };
            s.En = new[] { xEnabled, true, true, false, false, false };
            s.Homed = new[] { true, true, true, false, false, false };
            return s;
        }

        [Fact]
        public void EStopCardOffersTheSoftLimitRecoveryAndHandsOverThePlan()
        {
            var plans = new List<SlrPlan>();
            int inits = 0;
            var cfg = LimitsCfg();
            using (var card = new EStopRecoveryForm(new Rectangle(0, 0, 1280, 720), 3, () => inits++, () => { }, p => plans.Add(p)))
            {
                card.Show();
                // X stopped 0.3 mm past its +500 limit, drives back on
                card.UpdateStatus(Snap(500.3, true), cfg);
                var move = Button(card, "MOVE INSIDE");
                Assert.True(move.Visible && move.Enabled);
                Assert.False(Button(card, "INIT").Visible);
                Tap(card, "MOVE INSIDE");
                var plan = Assert.Single(plans);
                Assert.Equal(SlrKind.Recover, plan.Kind);
                var mv = Assert.Single(plan.Moves);
                Assert.Equal(0, mv.Axis);
                Assert.Equal(499.0, mv.TargetMm, 6);
                Assert.True(Shows(card, t => t.Contains("1 STEP LEFT")));

                // drive still off: INIT first, no move offered
                card.UpdateStatus(Snap(500.3, false), cfg);
                Assert.False(move.Visible);
                Assert.True(Button(card, "INIT").Visible);
                Tap(card, "INIT");
                Assert.Equal(1, inits);
                Assert.True(Shows(card, t => t.Contains("drive is off")));

                // 30 mm out is beyond automatic recovery
                card.UpdateStatus(Snap(530, true), cfg);
                Assert.False(move.Visible);
                Assert.True(Shows(card, t => t.StartsWith("X is 30.0 mm past its limit")));

                // back inside: every line done
                card.UpdateStatus(Snap(499, true), cfg);
                Assert.True(Shows(card, t => t.StartsWith("READY")));
                Assert.Single(plans);
                card.Close();
            }
        }

        [Fact]
        public void ConnectPhoneCardShowsAScannableQrOfThePairingLink()
        {
            const string url = "http://127.0.0.1:8181/";
            const string pairUrl = url + "#pair=042917";
            using (var dlg = new ConnectPendantForm(null, pairUrl, url, "042917", "127.0.0.1", 8181, new Rectangle(0, 0, 1280, 720)))
            {
                var pic = All(dlg).OfType<PictureBox>().Single();
                var reader = new ZXing.BarcodeReader();
                reader.Options.PossibleFormats = new List<ZXing.BarcodeFormat> { ZXing.BarcodeFormat.QR_CODE };
                var result = reader.Decode((Bitmap)pic.Image);
                Assert.NotNull(result);
                Assert.Equal(pairUrl, result.Text);
                Assert.True(Shows(dlg, t => t == "042 917"));
                Assert.True(Shows(dlg, t => t == url));
            }
            // pairing off: no code, the plain address in the QR
            using (var dlg = new ConnectPendantForm(null, url, url, null, "127.0.0.1", 8181, new Rectangle(0, 0, 1280, 720)))
            {
                Assert.True(Shows(dlg, t => t == "PAIRING IS OFF"));
                var pic = All(dlg).OfType<PictureBox>().Single();
                Assert.Equal(url, new ZXing.BarcodeReader().Decode((Bitmap)pic.Image).Text);
            }
        }
    }
}
