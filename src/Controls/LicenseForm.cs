/*
 * Shows the license status in a borderless card centred on the content area and offers three
 * actions: activating a key, releasing this board's activation and installing a keyfile. Every
 * action and status check goes through Run. Run turns off the action buttons, shows a busy line,
 * calls LicenseManager and then Evaluate on a thread-pool thread, and posts the reply and the new
 * status back through BeginInvoke to Done. Done stores the status, turns the buttons back on and
 * refreshes the answer and the rows through ShowStatus. The message and answer are painted
 * directly in OnPaint, while headings and values are label-style HelmButtons laid out in unscaled
 * units that S() scales.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using TorveFen.Licensing;

namespace TorveFen.Controls
{
    /// <summary>
    /// HOME → LICENSE: the license status in full, and the three things an operator can do about it —
    /// activate a license key online for the connected board, release this board's activation, or
    /// install an offline keyfile. Each action runs off the UI thread and shows what LicenseManager
    /// answered; the status is evaluated again afterwards.
    /// </summary>
    public sealed class LicenseForm : Form
    {
        /// <summary>
        /// Scale factor for every pixel measure on this form, from the content height against 1080,
        /// enlarged by 1.25 and never below 0.6.
        /// </summary>
        readonly float _ux;
        /// <summary>
        /// Layout units before scaling: margin, card width and row pitch.
        /// </summary>
        const int Pad = 24, W = 620, RowH = 28;
        /// <summary>
        /// Row titles in order; _vals[i] holds the value for RowNames[i], and ShowStatus fills them
        /// by the same index.
        /// </summary>
        static readonly string[] RowNames = { "G-CODE", "PLAN", "KEY", "BOARD", "CONNECTED", "UPDATES", "FILES" };

        readonly LicenseManager _lm;
        /// <summary>
        /// Never null: a null log becomes a callback that does nothing.
        /// </summary>
        readonly Action<string> _log;
        /// <summary>
        /// The latest evaluated status; null until the first evaluation arrives.
        /// </summary>
        LicenseStatus _st;
        readonly HelmButton _state;
        readonly HelmButton[] _vals = new HelmButton[RowNames.Length];
        readonly DarkTextBox _key;
        readonly HelmButton _activate, _release, _keyfile, _close;
        /// <summary>The wrapped texts painted in OnPaint: the status message and the last answer.</summary>
        string _message = "", _answer = "";
        Color _answerCol = Theme.TextSecondary;
        Rectangle _messageRect, _answerRect;
        /// <summary>
        /// Set by Run and cleared in Done; while it is set, the actions return early and Escape
        /// does not close the card.
        /// </summary>
        bool _busy;

        public LicenseForm(LicenseManager lm, LicenseStatus st, Rectangle contentScreenBounds, Action<string> log)
        {
            _lm = lm;
            _st = st;
            _log = log ?? (_ => { });
            // Example: a content area 1080 px high gives 1.25, and one 480 px high gives 0.556,
            // raised to 0.6.
            _ux = Math.Max(0.6f, contentScreenBounds.Height / 1080f * 1.25f);

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Theme.BgPanel;
            DoubleBuffered = true;
            KeyPreview = true;
            // Escape closes the card unless an action is running.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape && !_busy) Close(); };

            // y counts unscaled units down the card; each control is placed at S(y).
            int y = 20;
            Controls.Add(Label("LICENSE", Pad, y, W - 2 * Pad, 22, 11, Theme.Amber, 700, 1.6f)); y += 34;
            _state = Label("", Pad, y, W - 2 * Pad, 28, 15, Theme.TextPrimary, 700, 0.8f);
            Controls.Add(_state); y += 32;
            // The status message is not a control; OnPaint draws it wrapped inside this rectangle.
            _messageRect = new Rectangle(S(Pad), S(y), S(W - 2 * Pad), S(54)); y += 62;

            for (int i = 0; i < RowNames.Length; i++)
            {
                Controls.Add(Label(RowNames[i], Pad, y + 3, 120, 20, 9, Theme.TextLabel, 700, 1.2f));
                // Values start 130 units in, to the right of the 120-unit titles.
                _vals[i] = Label("—", Pad + 130, y, W - 2 * Pad - 130, RowH - 2, 10.5f, Theme.TextPrimary, 500, 0.3f);
                Controls.Add(_vals[i]);
                y += RowH;
            }

            y += 12;
            Controls.Add(Label("LICENSE KEY", Pad, y, 240, 20, 9, Theme.TextLabel, 700, 1.2f)); y += 24;
            // The key box leaves 172 units on the right: 12 for a gap and 160 for the ACTIVATE
            // button.
            _key = new DarkTextBox { Ux = _ux, Bounds = new Rectangle(S(Pad), S(y), S(W - 2 * Pad - 172), S(44)) };
            _key.SetFontPx(15 * _ux);
            _key.TextAlign = HorizontalAlignment.Left;
            // Enter in the key box activates, and its key press is suppressed.
            _key.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DoActivate(); } };
            Controls.Add(_key);
            _activate = Button("ACTIVATE", W - Pad - 160, y, 160, 44, true);
            _activate.Click += (s, e) => DoActivate();
            y += 56;
            // Run and Done paint the busy text and the answer in this rectangle.
            _answerRect = new Rectangle(S(Pad), S(y), S(W - 2 * Pad), S(58)); y += 66;

            _release = Button("RELEASE THIS BOARD", Pad, y, 210, 42, false);
            _release.Click += (s, e) => DoRelease();
            _keyfile = Button("INSTALL KEYFILE…", Pad + 222, y, 190, 42, false);
            _keyfile.Click += (s, e) => DoInstallKeyfile();
            _close = Button("CLOSE", W - Pad - 120, y, 120, 42, false);
            _close.Click += (s, e) => Close();
            y += 42;

            // The height is the final y plus a 20-unit bottom margin.
            ClientSize = new Size(S(W), S(y) + S(20));
            // Centred on the content area, like the other cards.
            Location = new Point(
                contentScreenBounds.Left + (contentScreenBounds.Width - Width) / 2,
                contentScreenBounds.Top + (contentScreenBounds.Height - Height) / 2);

            // Fills the rows from the given status, or shows NOT CHECKED YET when it is null.
            ShowStatus();
            TouchInput.EnableTree(this);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // HOME may open the dialog before its own evaluation finished; the status is then
            // fetched here, once the window exists to receive it.
            if (_st == null) Run("Checking the license…", null);
        }

        /// <summary>The answer shown under the key box: what LicenseManager said to the last action.</summary>
        public string Answer { get { return _answer; } }

        /// <summary>True while an action or a status check runs.</summary>
        public bool Busy { get { return _busy; } }

        private void DoActivate()
        {
            if (_busy) return;
            // The key is read on the UI thread before the work moves to the pool.
            string key = _key.Text;
            Run("Contacting the license service…", delegate
            {
                // The online activation call runs on the pool thread, and its Ok and Message
                // become the reply.
                var o = _lm.ActivateFromFreemius(key);
                return new Reply(o.Ok, o.Message);
            });
        }

        private void DoRelease()
        {
            if (_busy) return;
            // Asks for confirmation first; declining leaves everything unchanged.
            if (!HelmDialog.Confirm(this, "TORVEFEN — LICENSE", "Release this board's activation?",
                    "The activation goes back to the license service, so the key can be activated on another board. " +
                    "This machine then runs on what else it has (a keyfile or the trial).", "RELEASE"))
                return;
            Run("Releasing the activation…", delegate
            {
                string msg;
                bool ok = _lm.DeactivateThisBoard(out msg);
                return new Reply(ok, msg);
            });
        }

        private void DoInstallKeyfile()
        {
            if (_busy) return;
            string path;
            // The file is picked on the UI thread, and a cancelled picker starts no work.
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "Install an offline license keyfile";
                dlg.Filter = "License keyfiles (*.token;*.lic;*.txt)|*.token;*.lic;*.txt|All files (*.*)|*.*";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                path = dlg.FileName;
            }
            Run("Checking the keyfile…", delegate
            {
                string text;
                // A read failure becomes a failed reply carrying the exception's message; the
                // status is still evaluated afterwards.
                try { text = File.ReadAllText(path); }
                catch (Exception ex) { return new Reply(false, "The keyfile could not be read (" + ex.Message + ")."); }
                string err;
                // InstallFallbackToken's error text goes into the refusal message.
                return _lm.InstallFallbackToken(text, out err)
                    ? new Reply(true, "Keyfile installed.")
                    : new Reply(false, "Keyfile refused: " + err + ".");
            });
        }

        /// <summary>
        /// The outcome of one action: a success flag and a text that is never null.
        /// </summary>
        private sealed class Reply
        {
            public readonly bool Ok;
            public readonly string Text;
            public Reply(bool ok, string text) { Ok = ok; Text = text ?? ""; }
        }

        /// <summary>
        /// Runs an action (or none) and a fresh evaluation on the thread pool, the buttons off
        /// meanwhile, then shows the answer and the new status on the UI thread.
        /// </summary>
        private void Run(string busyText, Func<Reply> action)
        {
            // The buttons are turned off and the busy text shown before any work is queued.
            _busy = true;
            SetButtons(false);
            SetAnswer(busyText, Theme.TextLabel);
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                Reply r = null;
                // st stays null if the action or Evaluate throws; Done then keeps the previous
                // status, and the reply reports the failure.
                LicenseStatus st = null;
                try
                {
                    // The action is null for a plain status check; the reply then stays null and
                    // Done shows an empty answer.
                    if (action != null) r = action();
                    st = _lm.Evaluate();
                }
                catch (Exception ex) { r = new Reply(false, "The license check failed (" + ex.Message + ")."); }
                // The log callback is called from the pool thread, not the UI thread.
                if (r != null) _log("license dialog: " + r.Text);
                // A dialog closed meanwhile has no window left to show the answer in.
                try
                {
                    // BeginInvoke hands Done to the UI thread; exceptions from a window closing in
                    // the meantime are ignored.
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(new Action(delegate { Done(r, st); }));
                }
                catch { }
            });
        }

        private void Done(Reply r, LicenseStatus st)
        {
            // _busy is cleared before the disposal check, so even a reply for a closed card leaves
            // the flag off.
            if (st != null) _st = st;
            _busy = false;
            if (IsDisposed) return;
            SetButtons(true);
            // The answer is green on success, amber on failure and neutral after a plain status
            // check.
            SetAnswer(r == null ? "" : r.Text, r == null ? Theme.TextSecondary : r.Ok ? Theme.RunGreenLight : Theme.Amber);
            ShowStatus();
        }

        private void SetButtons(bool on)
        {
            _activate.Enabled = on;
            _release.Enabled = on;
            _keyfile.Enabled = on;
        }

        private void SetAnswer(string text, Color col)
        {
            _answer = text ?? "";
            _answerCol = col;
            // Only the answer rectangle is repainted.
            Invalidate(_answerRect);
        }

        /// <summary>Fills the heading, the message and the detail rows from the current status.</summary>
        private void ShowStatus()
        {
            LicenseStatus s = _st;
            if (s == null)
            {
                SetVal(_state, "NOT CHECKED YET", Theme.TextLabel);
                _message = "";
                for (int i = 0; i < _vals.Length; i++) SetVal(_vals[i], "—", Theme.TextFaint);
                Invalidate();
                return;
            }
            string head; Color col;
            // The heading follows the state; any state not listed shows TRIAL ENDED.
            switch (s.State)
            {
                case LicenseState.Licensed: head = "LICENSED"; col = Theme.RunGreenLight; break;
                case LicenseState.UnlicensedTrial:
                    // Example: 1 day gives "TRIAL — 1 DAY LEFT", and 3 days give "TRIAL — 3 DAYS
                    // LEFT".
                    head = "TRIAL — " + s.TrialDaysRemaining.ToString(CultureInfo.InvariantCulture) + (s.TrialDaysRemaining == 1 ? " DAY LEFT" : " DAYS LEFT");
                    col = Theme.Amber; break;
                case LicenseState.LicensedWrongBoard: head = "LICENSED TO ANOTHER BOARD"; col = Theme.RedSoft; break;
                case LicenseState.Tampered: head = "LICENSE CHECK FAILED"; col = Theme.RedSoft; break;
                default: head = "TRIAL ENDED"; col = Theme.RedSoft; break;
            }
            SetVal(_state, head, col);
            _message = s.Message ?? "";

            // The G-CODE row follows LicenseGate; when programs cannot run, it says that jogging
            // stays available.
            LicenseGate gate = LicenseGate.FromStatus(s);
            SetVal(_vals[0], gate.CanRunPrograms ? "runs" : "locked — jogging stays available",
                gate.CanRunPrograms ? Theme.RunGreenLight : Theme.RedSoft);
            // The plan name falls back to the edition, and the suffix says whether activation was
            // online or by keyfile.
            string plan = s.Plan.Length > 0 ? s.Plan : s.Edition;
            SetVal(_vals[1], plan.Length > 0 ? plan + (s.FreemiusActivated ? "  ·  activated online" : "  ·  offline keyfile") : "—",
                plan.Length > 0 ? Theme.TextPrimary : Theme.TextFaint);
            SetVal(_vals[2], s.LicenseKeyMasked.Length > 0 ? s.LicenseKeyMasked : "—",
                s.LicenseKeyMasked.Length > 0 ? Theme.TextPrimary : Theme.TextFaint);
            SetVal(_vals[3], !string.IsNullOrEmpty(s.BoundBoardSerial) ? s.BoundBoardSerial : "not bound to a board",
                !string.IsNullOrEmpty(s.BoundBoardSerial) ? Theme.TextPrimary : Theme.TextFaint);
            // Connected boards are joined with commas; when there are none, the enumeration
            // reason, if given, is added in brackets.
            bool any = s.ConnectedBoardSerials != null && s.ConnectedBoardSerials.Count > 0;
            SetVal(_vals[4], any ? string.Join(", ", s.ConnectedBoardSerials.ToArray())
                    : "no board found" + (string.IsNullOrEmpty(s.BoardEnumReason) ? "" : " (" + s.BoardEnumReason + ")"),
                any ? Theme.TextPrimary : Theme.AmberBright);
            string upd;
            // An entitled license shows "included until" the expiry date or plain "included";
            // otherwise the row shows "ended" with the date or "not included". Dates print as
            // yyyy-MM-dd in the invariant culture.
            if (s.UpdatesEntitled)
                upd = s.UpdatesExpireUtc.HasValue ? "included until " + s.UpdatesExpireUtc.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "included";
            else
                upd = s.UpdatesExpireUtc.HasValue ? "ended " + s.UpdatesExpireUtc.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "not included";
            SetVal(_vals[5], upd, s.UpdatesEntitled ? Theme.TextPrimary : Theme.TextLabel);
            // The FILES row shows the integrity result with its detail after a dash, in red only
            // when the check failed.
            SetVal(_vals[6], s.Integrity + (string.IsNullOrEmpty(s.IntegrityDetail) ? "" : " — " + s.IntegrityDetail),
                s.Integrity == IntegrityResult.Failed ? Theme.RedSoft : Theme.TextLabel);
            Invalidate();
        }

        /// <summary>
        /// Normal and highlight text get the same colour, so a value never changes colour on hover.
        /// </summary>
        private static void SetVal(HelmButton b, string text, Color col)
        {
            b.Text = text;
            b.TextN = col;
            b.TextH = col;
            b.Invalidate();
        }

        /// <summary>
        /// Scales a layout unit to whole pixels. Example: with _ux 1.25, 24 becomes 30.
        /// </summary>
        int S(double v) { return (int)Math.Round(v * _ux); }

        /// <summary>A one-line label: a HelmButton with IsLabel set, as on the other cards.</summary>
        HelmButton Label(string text, double x, double y, double w, double h, float px, Color col, int weight, float sp)
        {
            return new HelmButton
            {
                Text = text, IsLabel = true, Align = HAlign.Left, Weight = weight,
                SpacingEm = sp, TextPx = px * _ux, Ux = _ux,
                TextN = col, TextH = col, BackN = Color.Empty, BackColor = Theme.BgPanel, BorderPx = 0,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h)),
            };
        }

        /// <summary>
        /// Primary buttons get a green tint and the others the standard control colours; Button
        /// adds the control to the form itself, whereas callers of Label add labels themselves.
        /// </summary>
        HelmButton Button(string text, double x, double y, double w, double h, bool primary)
        {
            var b = new HelmButton
            {
                Text = text, Weight = 700, SpacingEm = 1.2f, TextPx = 10.5f * _ux, Ux = _ux,
                BackColor = Theme.BgPanel,
                BackN = primary ? Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.14) : Theme.BgControl,
                BackH = primary ? Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.22) : Theme.BgControlHover,
                TextN = primary ? Theme.RunGreenLight : Theme.TextSecondary,
                TextH = primary ? Theme.RunGreenLight : Theme.TextPrimary,
                BorderN = primary ? Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.45) : Theme.BorderCol2,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h)),
            };
            Controls.Add(b);
            return b;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Tx.Prep(g);
            // The message and the answer wrap inside their rectangles, as the dialog body does.
            using (Font f = Theme.BarlowPx(11f * _ux, 400))
            {
                using (var b = new SolidBrush(Theme.TextSecondary))
                    g.DrawString(_message, f, b, _messageRect, Tx.Fmt);
                using (var b = new SolidBrush(_answerCol))
                    g.DrawString(_answer, f, b, _answerRect, Tx.Fmt);
            }
            // A half-strength amber outline marks the edge of the borderless card.
            using (var p = new Pen(Theme.Over(Theme.BgPanel, Theme.Amber, 0.5)))
                g.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }
}
