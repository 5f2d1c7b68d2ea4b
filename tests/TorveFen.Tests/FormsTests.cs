/*
 * Drives the touch cards through their buttons: a tap calls the protected Control.OnClick through
 * reflection, and checks read labels, which are HelmButtons with IsLabel set. FormsTests builds
 * each card on its own, with callbacks that record what the card hands over. CardsOnTheWindowTests
 * uses the shared MainFormHost instead; there every tap runs on the window's UI thread, and
 * results are awaited through machine snapshots.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TorveFen.Controls;
using Xunit;

namespace TorveFen.Tests
{
    /// <summary>The cards MainForm opens: MDI keypad, E-STOP recovery, connect-a-phone, offsets.</summary>
    public class FormsTests
    {
        /// <summary>
        /// OnClick is protected on Control, so it is looked up once through reflection and used to
        /// fire a click the way a tap would.
        /// </summary>
        private static readonly MethodInfo OnClick =
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Depth-first walk over every nested control, each parent before its children.
        /// </summary>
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
            // Labels are HelmButtons too, so IsLabel excludes them; First throws when no button
            // carries the text, and the test fails at that point.
            return All(f).OfType<HelmButton>().First(b => !b.IsLabel && b.Text == text);
        }

        private static void Tap(Form f, string text) { OnClick.Invoke(Button(f, text), new object[] { EventArgs.Empty }); }

        private static bool Shows(Form f, Func<string, bool> match)
        {
            // True when any label's text matches; this is how messages shown on a card are
            // checked.
            return All(f).OfType<HelmButton>().Any(b => b.IsLabel && b.Text != null && match(b.Text));
        }

        [Fact]
        public void MdiKeypadComposesALineRecallsTheHistoryAndKeepsARefusedLine()
        {
            var history = new List<string> { "G0 Z5", "G1 X2 F300" };
            var sent = new List<string>();
            // The send callback refuses any line ending in "Y-3", giving a reason, and records
            // every other line; null means accepted.
            using (var pad = new MdiKeypadForm(null, l => { if (l.EndsWith("Y-3")) return "Y-3 is out of reach"; sent.Add(l); return null; }, history, "  "))
            {
                var line = All(pad).OfType<DarkTextBox>().Single();
                // a letter starts a new word; ⌫ takes the last key back
                foreach (string k in new[] { "G", "0", "X", "1", "2", ".", "5", "⌫", "SPACE", "Y", "-", "3" }) Tap(pad, k);
                // ⌫ took back the 5, and SPACE followed by a letter left a single space before Y.
                Assert.Equal("G0 X12. Y-3", line.Text);
                Tap(pad, "SEND");                      // refused: the line and the reason stay
                Assert.Equal("G0 X12. Y-3", line.Text);
                Assert.True(Shows(pad, t => t == "Y-3 is out of reach"));

                // OLDER starts from the end of the history list, so the first press recalls its
                // last entry.
                Tap(pad, "▲  OLDER");
                Assert.Equal("G1 X2 F300", line.Text);
                Tap(pad, "▲  OLDER");
                Assert.Equal("G0 Z5", line.Text);
                Tap(pad, "▲  OLDER");                  // stops at the oldest
                Assert.Equal("G0 Z5", line.Text);
                Tap(pad, "▼  NEWER");
                Tap(pad, "▼  NEWER");
                // Two NEWER presses from the oldest entry step past the newest to a blank line.
                Assert.Equal("", line.Text);           // past the newest: an empty line
                Tap(pad, "▲  OLDER");
                // One OLDER from the blank line recalled "G1 X2 F300", and that is the line sent
                // here.
                Tap(pad, "SEND");                      // accepted: the line clears for the next one
                Assert.Equal(new[] { "G1 X2 F300" }, sent);
                Assert.Equal("", line.Text);
                Tap(pad, "G");
                Tap(pad, "CLR");
                Assert.Equal("", line.Text);
            }
        }

        private static HelmSettings LimitsCfg()
        {
            var cfg = new HelmSettings();
            // X drives channel 2, Y channel 0, Z channel 3; -1 leaves the last three axes without
            // a channel.
            cfg.AxisChannel = new[] { 2, 0, 3, -1, -1, -1 };
            cfg.SoftLimitMinMm = new double[] { 0, 0, -100, 0, 0, 0 };
            // Together with the minimums: X 0…500, Y 0…400, Z -100…0 mm.
            cfg.SoftLimitMaxMm = new double[] { 500, 400, 0, 0, 0, 0 };
            return cfg;
        }

        private static MachineSnapshot Snap(double x, bool xEnabled)
        {
            var s = new MachineSnapshot { Connected = true };
            // Only X varies; Y at 200 and Z at -50 sit inside their limits, and all three are
            // homed.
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
            // Each handed-over plan goes into plans, and inits counts INIT taps.
            using (var card = new EStopRecoveryForm(new Rectangle(0, 0, 1280, 720), 3, () => inits++, () => { }, p => plans.Add(p)))
            {
                card.Show();
                // X stopped 0.3 mm past its +500 limit, drives back on
                card.UpdateStatus(Snap(500.3, true), cfg);
                var move = Button(card, "MOVE INSIDE");
                // While the drive is on and the overshoot is small, MOVE INSIDE is offered and
                // INIT is hidden.
                Assert.True(move.Visible && move.Enabled);
                Assert.False(Button(card, "INIT").Visible);
                Tap(card, "MOVE INSIDE");
                var plan = Assert.Single(plans);
                Assert.Equal(SlrKind.Recover, plan.Kind);
                var mv = Assert.Single(plan.Moves);
                Assert.Equal(0, mv.Axis);
                // The target lies 1 mm inside the +500 limit, so 500.3 moves to 499.0.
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
                // 530 − 500 gives the 30.0 mm in the message.
                Assert.True(Shows(card, t => t.StartsWith("X is 30.0 mm past its limit")));

                // back inside: every line done
                card.UpdateStatus(Snap(499, true), cfg);
                Assert.True(Shows(card, t => t.StartsWith("READY")));
                // Coming back inside created no second plan.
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
                // The QR is the card's only PictureBox; ZXing reads it back to prove the image
                // actually scans to the pairing link.
                var pic = All(dlg).OfType<PictureBox>().Single();
                var reader = new ZXing.BarcodeReader();
                reader.Options.PossibleFormats = new List<ZXing.BarcodeFormat> { ZXing.BarcodeFormat.QR_CODE };
                var result = reader.Decode((Bitmap)pic.Image);
                Assert.NotNull(result);
                Assert.Equal(pairUrl, result.Text);
                // The six-digit code is shown in two groups of three.
                Assert.True(Shows(dlg, t => t == "042 917"));
                Assert.True(Shows(dlg, t => t == url));
            }
            // pairing off: no code, the plain address in the QR
            using (var dlg = new ConnectPendantForm(null, url, url, null, "127.0.0.1", 8181, new Rectangle(0, 0, 1280, 720)))
            {
                Assert.True(Shows(dlg, t => t == "PAIRING IS OFF"));
                var pic = All(dlg).OfType<PictureBox>().Single();
                // With pairing off, the QR holds the plain address.
                Assert.Equal(url, new ZXing.BarcodeReader().Decode((Bitmap)pic.Image).Text);
            }
        }
    }

    /// <summary>
    /// The cards on the control window and the board stand-in. They join the window tests'
    /// collection and share its one window, so no second window, timer or dialog mirror is
    /// ever alive beside it.
    /// </summary>
    [Collection("MainForm")]
    public class CardsOnTheWindowTests
    {
        private readonly MainFormHost _h;

        /// <summary>
        /// Calling Idle on each construction returns the shared window to its rest state before a
        /// test starts tapping.
        /// </summary>
        public CardsOnTheWindowTests(MainFormHost h)
        {
            _h = h;
            _h.Idle();
        }

        /// <summary>
        /// The tap runs through the host on the window's UI thread, which owns the controls.
        /// </summary>
        private void Tap(HelmButton b) { _h.Ui(() => OnClickOf(b)); }

        private static void OnClickOf(HelmButton b)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(b, new object[] { EventArgs.Empty });
        }

        /// <summary>
        /// Collects every nested T depth-first; the test depends on this order to take the second
        /// and third text boxes as Y and Z.
        /// </summary>
        private static List<T> Of<T>(Control root) where T : Control
        {
            var list = new List<T>();
            foreach (Control c in root.Controls)
            {
                if (c is T) list.Add((T)c);
                list.AddRange(Of<T>(c));
            }
            return list;
        }

        [Fact]
        public void EditOffsetsZeroesSetsSwitchesAndOpensTheFullTable()
        {
            // Clears the window's _file field before the card opens.
            _h.Set("_file", null);
            _h.Call("OpenOffsetsJog");
            var card = _h.Get<OffsetsJogForm>("_offsetsJog");
            Assert.NotNull(card);
            // Read once on the UI thread and reused for the later taps.
            var buttons = _h.Ui(() => Of<HelmButton>(card));
            var zero = buttons.Where(b => b.Text == "ZERO").ToList();   // one per axis, X first
            var set = buttons.Where(b => b.Text == "SET").ToList();
            Assert.Equal(3, zero.Count);

            // X: here becomes 0 on the active fixture
            Tap(zero[0]);
            // WaitFor polls for up to 10 s, since the new position shows up in a later snapshot,
            // not at once.
            Assert.True(_h.WaitFor(() => Math.Abs(_h.Snap().Pos[0]) < 0.001, 10000), "X reads zero");
            // Y: here reads the typed value
            _h.Ui(() => Of<DarkTextBox>(card)[1].Text = "12.5");
            Tap(set[1]);
            Assert.True(_h.WaitFor(() => Math.Abs(_h.Snap().Pos[1] - 12.5) < 0.001, 10000), "Y reads 12.5");
            Assert.True(_h.WaitFor(() => Of<HelmButton>(card).Any(b => b.IsLabel && b.Text == "12.500"), 10000), "the card shows it");
            // an unparsable box writes nothing
            _h.Ui(() => Of<DarkTextBox>(card)[2].Text = "abc");
            double z = _h.Snap().Pos[2];
            Tap(set[2]);
            // There is nothing to wait for when nothing should change, so a fixed pause gives any
            // write time to show before Z is compared.
            Thread.Sleep(300);
            Assert.Equal(z, _h.Snap().Pos[2], 3);

            // the G55 chip makes G55 active, and back
            int other = _h.Snap().FixtureIndex == 2 ? 3 : 2;
            // other is 2 unless 2 is already active, then 3, so this tap always switches fixture;
            // G54 is index 1, as the return check below shows.
            Tap(buttons.First(b => b.Text == FixtureLibrary.GName(other)));
            // The failure message carries the machine's LastError to show why a switch did not
            // happen.
            Assert.True(_h.WaitFor(() => _h.Snap().FixtureIndex == other, 10000), FixtureLibrary.GName(other) + " active: " + _h.M.LastError);
            Assert.True(_h.WaitFor(() => Of<HelmButton>(card).Any(b => b.Text.StartsWith("WORK OFFSETS — " + FixtureLibrary.GName(other))), 10000));
            // kept for the next start: the active fixture and the X zero written to emc.var
            string[] vars = File.ReadAllLines(Path.Combine(_h.Cfg.DataDir, "emc.var"));
            // In emc.var, 5220 holds the active fixture index and 5211 the X offset, matching
            // GetAxisOffsetsMm()[0] to six decimals.
            Assert.Contains("5220\t" + other + ".000000", vars);
            Assert.Contains("5211\t" + _h.M.GetAxisOffsetsMm()[0].ToString("F6", System.Globalization.CultureInfo.InvariantCulture), vars);
            Tap(buttons.First(b => b.Text == "G54"));
            Assert.True(_h.WaitFor(() => _h.Snap().FixtureIndex == 1, 10000), "back to G54");

            // ALL SIX FIXTURES… opens the full table over the card (closed again here)
            bool tableSeen = false;
            // A UI-thread timer checks the open forms every 100 ms, records whether the table's
            // owner is the card, and closes it, so the tap that opens it can come back.
            var closer = _h.Ui(() =>
            {
                var t = new System.Windows.Forms.Timer { Interval = 100 };
                t.Tick += (a, e) =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                        if (f is WorkOffsetsForm) { tableSeen = f.Owner == card; f.Close(); }
                };
                t.Start();
                return t;
            });
            // The timer is stopped and disposed on the UI thread even if the tap throws.
            try { Tap(buttons.First(b => b.Text == "ALL SIX FIXTURES…")); }
            finally { _h.Ui(() => { closer.Stop(); closer.Dispose(); }); }
            Assert.True(tableSeen, "the G54…G59 table opened");
            _h.Ui(() => card.Close());
            // Closing the card clears the window's _offsetsJog reference.
            Assert.Null(_h.Get<OffsetsJogForm>("_offsetsJog"));
        }
    }
}
