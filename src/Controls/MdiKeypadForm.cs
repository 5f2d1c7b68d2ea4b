using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// MDI KEYPAD: an on-screen keyboard for composing one G-code line by touch. SEND hands the
    /// line to the submit callback (MainForm.SubmitMdi), which returns null when the controller
    /// took it or the reason it was refused. A refusal is shown in the status strip and the line
    /// stays for correction; a sent line is confirmed and cleared for the next one. ▲ / ▼ (or the
    /// Up / Down keys) recall the session history shell-style, newest first.
    /// </summary>
    public sealed class MdiKeypadForm : Form
    {
        private readonly float _ux;
        private readonly Func<string, string> _submit;
        private readonly List<string> _history;
        /// <summary>
        /// Recall position: -1 is the line being typed, 0 the newest history entry, Count-1 the
        /// oldest — the same walk as the top-band MDI box.
        /// </summary>
        private int _histCursor = -1;
        private DarkTextBox _line;
        private HelmButton _status;

        private const int W = 688, Pad = 18, KeyW = 64, KeyH = 56, Gap = 8, KeysY = 136;

        /// <summary>Letter keys, five per row: the words a single MDI line needs.</summary>
        private static readonly string[] Letters =
        {
            "G", "M", "X", "Y", "Z",
            "A", "B", "C", "F", "S",
            "T", "H", "D", "I", "J",
            "K", "R", "P", "Q", "L"
        };

        /// <summary>Number pad, three per row.</summary>
        private static readonly string[] Digits =
        {
            "7", "8", "9",
            "4", "5", "6",
            "1", "2", "3",
            "-", "0", "."
        };

        public MdiKeypadForm(Form owner, Func<string, string> submit, List<string> history, string seed)
        {
            _submit = submit;
            _history = history ?? new List<string>();
            // Same scale rule as the other cards: the owner's tighter ratio against 1920×1080,
            // enlarged by 1.25 for touch and floored at 0.6.
            _ux = owner != null
                ? Math.Max(0.6f, Math.Min(owner.ClientSize.Width / 1920f, owner.ClientSize.Height / 1080f) * 1.25f)
                : 1f;

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = Theme.BgPanel;
            DoubleBuffered = true;
            KeyPreview = true;
            ClientSize = new Size(S(W), S(KeysY + 4 * (KeyH + Gap) + 8 + 48 + Pad));
            KeyDown += OnKey;

            BuildUi();
            _line.Text = (seed ?? "").Trim();
            TouchInput.EnableTree(this);
        }

        private int S(double v) { return (int)Math.Round(v * _ux); }

        private void BuildUi()
        {
            int w = ClientSize.Width;
            Controls.Add(new HelmButton { Text = "MDI — ONE G-CODE LINE", IsLabel = true, Align = HAlign.Left, Weight = 700, SpacingEm = 2f,
                TextPx = 13 * _ux, Ux = _ux, TextN = Theme.TextPrimary, TextH = Theme.TextPrimary, BackN = Color.Empty,
                BackColor = Theme.BgPanel, BorderPx = 0, Bounds = new Rectangle(S(Pad), S(12), S(400), S(24)) });
            var close = new HelmButton { Text = "", Icon = Glyph.Close, IconSize = 14f, TextN = Theme.TextMutedC, TextH = Theme.TextPrimary,
                BackN = Color.Empty, BackH = Theme.BgControl, BackColor = Theme.BgPanel, Weight = 700, TextPx = 14 * _ux, Ux = _ux,
                BorderPx = 0, Bounds = new Rectangle(w - S(44), S(8), S(32), S(32)) };
            close.Click += (a, b) => Close();
            Controls.Add(close);

            _line = new DarkTextBox { Ux = _ux, TextAlign = HorizontalAlignment.Left };
            _line.SetFontPx(22 * _ux);
            _line.Bounds = new Rectangle(S(Pad), S(48), w - S(2 * Pad), S(48));
            Controls.Add(_line);

            _status = new HelmButton { Text = "Compose a line, then SEND. Enter sends, ▲ ▼ recall earlier lines.", IsLabel = true,
                Align = HAlign.Left, Weight = 500, SpacingEm = 0.3f, TextPx = 11 * _ux, Ux = _ux,
                TextN = Theme.TextMutedC, TextH = Theme.TextMutedC, BackN = Color.Empty, BackColor = Theme.BgPanel, BorderPx = 0,
                Bounds = new Rectangle(S(Pad), S(102), w - S(2 * Pad), S(26)) };
            Controls.Add(_status);

            for (int i = 0; i < Letters.Length; i++)
            {
                string k = Letters[i];
                var b = Key(k, Pad + (i % 5) * (KeyW + Gap), KeysY + (i / 5) * (KeyH + Gap), true);
                b.Click += (a, e) => Append(k);
            }
            int padX = Pad + 5 * (KeyW + Gap) + 12;
            for (int i = 0; i < Digits.Length; i++)
            {
                string k = Digits[i];
                var b = Key(k, padX + (i % 3) * (KeyW + Gap), KeysY + (i / 3) * (KeyH + Gap), false);
                b.Click += (a, e) => Append(k);
            }
            // The edit column right of the digits; SPACE is two keys tall.
            int editX = padX + 3 * (KeyW + Gap);
            var bs = Key("⌫", editX, KeysY, false);
            bs.BackN = Theme.BgElement;
            bs.Click += (a, e) => Backspace();
            var clr = Key("CLR", editX, KeysY + KeyH + Gap, false);
            clr.BackN = Theme.BgElement; clr.UseOswald = false; clr.Weight = 700; clr.SpacingEm = 1f; clr.TextPx = 10.5f * _ux;
            clr.Click += (a, e) => SetLine("");
            var sp = Key("SPACE", editX, KeysY + 2 * (KeyH + Gap), false);
            sp.BackN = Theme.BgElement; sp.UseOswald = false; sp.Weight = 700; sp.SpacingEm = 1f; sp.TextPx = 10.5f * _ux;
            sp.Height = S(2 * KeyH + Gap);
            sp.Click += (a, e) => Append(" ");

            int fy = KeysY + 4 * (KeyH + Gap) + 8;
            var older = Bar("▲  OLDER", Pad, fy, 130);
            older.Click += (a, e) => Recall(+1);
            var newer = Bar("▼  NEWER", Pad + 138, fy, 130);
            newer.Click += (a, e) => Recall(-1);
            var cls = Bar("CLOSE", W - Pad - 170 - 8 - 110, fy, 110);
            cls.Click += (a, e) => Close();
            var send = new HelmButton { Text = "SEND", Weight = 700, SpacingEm = 2f, TextPx = 13 * _ux, Ux = _ux,
                BackN = Theme.RunGreen, BackH = Theme.RunGreenLight, TextN = Theme.OnGreen, TextH = Theme.OnGreen, BackColor = Theme.BgPanel,
                Bounds = new Rectangle(S(W - Pad - 170), S(fy), S(170), S(48)) };
            send.Click += (a, e) => Send();
            Controls.Add(send);
        }

        private HelmButton Key(string text, int x, int y, bool letter)
        {
            var b = new HelmButton { Text = text, UseOswald = true, Weight = 600, SpacingEm = 0f, TextPx = 19 * _ux, Ux = _ux,
                BackColor = Theme.BgPanel, BackN = Theme.BgControl, BackH = Theme.BgControlHover,
                TextN = letter ? Theme.Amber : Theme.TextPrimary, TextH = letter ? Theme.AmberBright : Theme.TextPrimary,
                BorderN = Theme.BorderCol2, BorderH = Theme.BorderCol,
                Bounds = new Rectangle(S(x), S(y), S(KeyW), S(KeyH)) };
            Controls.Add(b);
            return b;
        }

        private HelmButton Bar(string text, int x, int y, int w)
        {
            var b = new HelmButton { Text = text, Weight = 700, SpacingEm = 1.5f, TextPx = 11 * _ux, Ux = _ux,
                BackN = Theme.BgControl, BackH = Theme.BgControlHover, TextN = Theme.TextSecondary, TextH = Theme.TextPrimary,
                BackColor = Theme.BgPanel, Bounds = new Rectangle(S(x), S(y), S(w), S(48)) };
            Controls.Add(b);
            return b;
        }

        /// <summary>Adds a key to the end of the line. A letter starts a new word, so a space is
        /// put in front of it when the line does not already end in one ("G0" + X → "G0 X").</summary>
        private void Append(string k)
        {
            string t = _line.Text;
            if (k.Length == 1 && char.IsLetter(k[0]) && t.Length > 0 && t[t.Length - 1] != ' ') t += " ";
            SetLine(t + k);
        }

        private void Backspace()
        {
            string t = _line.Text;
            if (t.Length > 0) SetLine(t.Substring(0, t.Length - 1));
        }

        private void SetLine(string t)
        {
            _line.Text = t;
            // Editing leaves history recall, so the next ▲ starts again from the newest entry.
            _histCursor = -1;
        }

        /// <summary>Shell-style recall: +1 = older, -1 = newer; past the newest gives an empty
        /// line. Does nothing while the history is empty.</summary>
        private void Recall(int dir)
        {
            if (_history.Count == 0) return;
            _histCursor = Math.Max(-1, Math.Min(_history.Count - 1, _histCursor + dir));
            _line.Text = _histCursor < 0 ? "" : _history[_history.Count - 1 - _histCursor];
        }

        /// <summary>SEND: the callback decides. A refusal stays on screen with the line untouched;
        /// an accepted line is confirmed in green and the line is cleared for the next one.</summary>
        private void Send()
        {
            string line = _line.Text.Trim();
            string reason = _submit != null ? _submit(line) : "Nothing can receive the line.";
            if (reason != null)
            {
                ShowStatus(reason, Theme.RedSoft);
                System.Media.SystemSounds.Beep.Play();
                return;
            }
            ShowStatus("Sent:  " + line, Theme.RunGreenLight);
            SetLine("");
        }

        private void ShowStatus(string text, Color col)
        {
            _status.Text = text;
            _status.TextN = col;
            _status.TextH = col;
            _status.Invalidate();
        }

        private void OnKey(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) { Close(); e.Handled = true; }
            else if (e.KeyCode == Keys.Return) { Send(); e.Handled = true; e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
            {
                Recall(e.KeyCode == Keys.Up ? 1 : -1);
                e.Handled = true;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(Theme.BorderCol))
                e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }
}
