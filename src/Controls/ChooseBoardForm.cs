/*
 * Shows a borderless picker with one button per id in `boards` and stores the clicked id in
 * SelectedBoardId. Every position and size is written in design units and turned into pixels by S,
 * using a scale taken from the height of `contentScreenBounds`. The constructor lays rows out top
 * to bottom with a running y cursor, then sizes the form to fit and centres it on that rectangle.
 * A board button sets DialogResult OK. "Decide later" sets Cancel, and Escape closes the form;
 * both leave the id at 0.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// Asks which board to control when more than one is connected.
    /// </summary>
    public sealed class ChooseBoardForm : Form
    {
        /// <summary>
        /// Scale from design units to pixels, fixed in the constructor and read by S, Label and
        /// every button's TextPx and Ux.
        /// </summary>
        readonly float _ux;
        const int Pad = 24, W = 420, RowH = 44, RowGap = 8;

        public int SelectedBoardId { get; private set; }

        public ChooseBoardForm(IList<int> boards, int current, Rectangle contentScreenBounds)
        {
            // A 1080-pixel-tall area gives 1.25, and 720 gives about 0.83. A 400-pixel area would
            // give 0.46, so it is raised to the 0.6 floor.
            _ux = Math.Max(0.6f, contentScreenBounds.Height / 1080f * 1.25f);
            SelectedBoardId = 0;

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Theme.BgPanel;
            KeyPreview = true;
            // KeyPreview lets the form see Escape even when a child button has focus. This handler
            // sets no DialogResult; it only resets the id and closes.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { SelectedBoardId = 0; Close(); } };

            int y = 20;
            Add(Label("CHOOSE THIS MACHINE", Pad, y, W - 2 * Pad, 22, 11, Theme.Amber, 700, 1.6f)); y += 34;
            Add(Label("More than one Dynomotion board is connected\nto this PC. Pick the one this copy of TorveFen\ncontrols — it is remembered from now on.",
                      Pad, y, W - 2 * Pad, 58, 10.5f, Theme.TextSecondary, 400, 0.2f)); y += 64;

            for (int i = 0; i < boards.Count; i++)
            {
                int b = boards[i];
                // The board that matches `current` is drawn amber with panel-coloured text. A
                // `current` of 0 highlights nothing.
                bool curBoard = (b == current && current != 0);
                var btn = new HelmButton
                {
                    Text = "MACHINE " + (i + 1) + "   ·   " + BoardSelection.Describe(b),
                    Weight = 700,
                    SpacingEm = 0.6f,
                    TextPx = 10.5f * _ux,
                    Ux = _ux,
                    Align = HAlign.Left,
                    BackColor = Theme.BgPanel,
                    BackN = curBoard ? Theme.Amber : Theme.BgControl,
                    BackH = curBoard ? Theme.Amber : Theme.BgControlHover,
                    TextN = curBoard ? Theme.BgPanel : Theme.TextPrimary,
                    TextH = curBoard ? Theme.BgPanel : Theme.TextPrimary,
                    BorderN = Theme.BorderCol2,
                    Bounds = new Rectangle(S(Pad), S(y), S(W - 2 * Pad), S(RowH)),
                };
                int captured = b;
                // Each handler captures its own copy of the id, so every button reports its own
                // board. DialogResult is set before Close.
                btn.Click += (s, e) => { SelectedBoardId = captured; DialogResult = DialogResult.OK; Close(); };
                Controls.Add(btn);
                // y stays in design units; S turns it into pixels only when Bounds is built.
                y += RowH + RowGap;
            }

            y += 6;
            Add(Label("Not sure? Unplug one board and the remaining\none is the machine you are standing at.",
                      Pad, y, W - 2 * Pad, 34, 9, Theme.TextMutedC, 400, 0.2f)); y += 42;

            var cancel = new HelmButton
            {
                Text = "DECIDE LATER",
                Weight = 700,
                SpacingEm = 1.5f,
                TextPx = 10 * _ux,
                Ux = _ux,
                BackColor = Theme.BgPanel,
                BackN = Theme.BgControl,
                BackH = Theme.BgControlHover,
                TextN = Theme.TextSecondary,
                TextH = Theme.TextPrimary,
                BorderN = Theme.BorderCol2,
                Bounds = new Rectangle(S(Pad), S(y), S(150), S(40)),
            };
            cancel.Click += (s, e) => { SelectedBoardId = 0; DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);

            // The height ends at the cancel button's bottom (y + 40) plus a 20-unit margin. Each
            // part is scaled on its own, so rounding is applied per term.
            ClientSize = new Size(S(W), S(y) + S(40) + S(20));
            // Width and Height are read after ClientSize is set, so centring uses the final size
            // inside `contentScreenBounds`.
            Location = new Point(
                contentScreenBounds.Left + (contentScreenBounds.Width - Width) / 2,
                contentScreenBounds.Top + (contentScreenBounds.Height - Height) / 2);
            TouchInput.EnableTree(this);
        }

        /// <summary>
        /// Rounds to the nearest pixel; with _ux at 1.25, Pad 24 becomes 30 and RowH 44 becomes 55.
        /// </summary>
        int S(double v) { return (int)Math.Round(v * _ux); }

        void Add(Control c) { Controls.Add(c); }

        /// <summary>
        /// Builds a HelmButton with IsLabel set, no background or border, left aligned, and its
        /// rectangle given in design units.
        /// </summary>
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

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The outline is inset by one pixel on the right and bottom so that all four edges
            // land inside the client area.
            using (var p = new Pen(Theme.Over(Theme.BgPanel, Theme.Amber, 0.5)))
                e.Graphics.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }
}
