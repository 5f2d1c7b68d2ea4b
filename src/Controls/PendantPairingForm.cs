/*
 * Builds a borderless, topmost pairing panel whose sizes all scale from the content area's height,
 * and centres it inside that area. When a pairing URL is given, its QR modules are drawn once into
 * a bitmap, and the panel widens to fit a QR column beside the code. A one-second timer counts
 * down from 125 seconds and rewrites the remaining-time label on each tick. The panel closes when
 * the count reaches zero or when DISMISS is pressed, and closing stops and disposes the timer.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>Shows the pairing code and, when a pairing URL is given, a scannable QR code in a borderless topmost
    /// panel centred inside the content area. The panel closes itself when the countdown runs out.</summary>
    public sealed class PendantPairingForm : Form
    {
        private readonly float _ux;
        private HelmButton _lblLeft;
        private Bitmap _qr;                 // kept alive for the PictureBox image
        private readonly Timer _ttl = new Timer { Interval = 1000 };
        /// <summary>
        /// Seconds left before the panel closes itself; 125 seconds is the "valid 2:05" that the
        /// label starts with.
        /// </summary>
        private int _left = 125;

        public PendantPairingForm(Form owner, string code, string remoteIp, Rectangle contentScreenBounds, string pairUrl = null)
        {
            // Scale factor for every pixel size: a 1080-pixel-high content area gives 1.25, while
            // a 432-pixel one gives 0.5, which is raised to the 0.6 floor.
            _ux = Math.Max(0.6f, (contentScreenBounds.Height / 1080f) * 1.25f);

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Theme.BgPanel;

            // pre-rendered once (not per-repaint): dark pixels = set modules on a white quiet zone (scan contrast)
            var modules = (pairUrl != null) ? QrCode.Encode(pairUrl) : null;
            if (modules != null)
            {
                int m = modules.GetLength(0);
                // Four module widths of white margin on each side, and each module at least 3
                // pixels; with 21 modules and _ux 1.25, cell is S(4)=5 and the bitmap is (21+8)*5
                // = 145 pixels square.
                int quiet = 4, cell = Math.Max(3, S(4));
                _qr = new Bitmap((m + 2 * quiet) * cell, (m + 2 * quiet) * cell);
                using (var g = Graphics.FromImage(_qr))
                {
                    g.Clear(Color.White);
                    using (var brush = new SolidBrush(Color.Black))
                        for (int r = 0; r < m; r++)
                            for (int c = 0; c < m; c++)
                                if (modules[r, c]) g.FillRectangle(brush, (quiet + c) * cell, (quiet + r) * cell, cell, cell);
                }
            }
            // The panel widens by this much only when a QR bitmap exists; otherwise the layout is
            // the 360-unit text column alone.
            int qrW = (_qr != null) ? S(170) : 0;
            ClientSize = new Size(S(360) + qrW, S(206));
            // Reads Width after ClientSize has been set; with no border the two match, so the
            // panel is centred within the content bounds.
            Location = new Point(contentScreenBounds.Left + (contentScreenBounds.Width - Width) / 2,
                                 contentScreenBounds.Top + (contentScreenBounds.Height - Height) / 2);

            var hdr = new HelmButton { Text = "PENDANT PAIRING", IsLabel = true, Align = HAlign.Left, Weight = 700, SpacingEm = 2f, TextPx = 11 * _ux, Ux = _ux,
                TextN = Theme.Amber, TextH = Theme.Amber, BackN = Color.Empty, BackColor = Theme.BgPanel, BorderPx = 0, Bounds = new Rectangle(S(16), S(12), S(240), S(22)) };
            Controls.Add(hdr);
            // A six-character code is split into two groups of three, so "123456" shows as "123
            // 456"; a code of any other length is shown unchanged.
            var codeBtn = new HelmButton { Text = code.Length == 6 ? code.Substring(0, 3) + " " + code.Substring(3) : code, IsLabel = true, Align = HAlign.Center,
                Weight = 700, SpacingEm = 3.0f, TextPx = 34 * _ux, Ux = _ux, UseOswald = true,
                TextN = Theme.TextPrimary, TextH = Theme.TextPrimary, BackN = Theme.BgPanelDeep, BackColor = Theme.BgPanel, BorderPx = 0,
                Bounds = new Rectangle(S(16), S(42), S(360) - S(32), S(64)) };
            Controls.Add(codeBtn);
            if (_qr != null)
            {
                // Zoom fits the bitmap into the 154-unit square without distortion, and the white
                // back colour blends with the white margin around the modules.
                var pb = new PictureBox { Image = _qr, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White,
                    Bounds = new Rectangle(S(360), S(16), S(154), S(154)) };
                Controls.Add(pb);
                var cap = new HelmButton { Text = "or SCAN with the phone camera", IsLabel = true, Align = HAlign.Center,
                    Weight = 600, SpacingEm = 0.5f, TextPx = 8.5f * _ux, Ux = _ux, TextN = Theme.TextMutedC, TextH = Theme.TextMutedC,
                    BackN = Color.Empty, BackColor = Theme.BgPanel, BorderPx = 0, Bounds = new Rectangle(S(352), S(172), S(170), S(20)) };
                Controls.Add(cap);
            }
            var info = new HelmButton { Text = "requested by " + remoteIp + " — type this code on the phone.\nPanel-only: the code is never sent over the network.",
                IsLabel = true, Align = HAlign.Left, Weight = 400, SpacingEm = 0.3f, TextPx = 9.5f * _ux, Ux = _ux,
                TextN = Theme.TextMutedC, TextH = Theme.TextMutedC, BackN = Color.Empty, BackColor = Theme.BgPanel, BorderPx = 0,
                Bounds = new Rectangle(S(16), S(112), S(360) - S(32), S(36)) };
            Controls.Add(info);
            _lblLeft = new HelmButton { Text = "valid 2:05", IsLabel = true, Align = HAlign.Left, Weight = 600, SpacingEm = 1f, TextPx = 9.5f * _ux, Ux = _ux,
                TextN = Theme.TextLabel, TextH = Theme.TextLabel, BackN = Color.Empty, BackColor = Theme.BgPanel, BorderPx = 0, Bounds = new Rectangle(S(16), S(158), S(140), S(24)) };
            Controls.Add(_lblLeft);
            var dismiss = new HelmButton { Text = "DISMISS", Weight = 700, SpacingEm = 1.5f, TextPx = 10 * _ux, Ux = _ux,
                BackN = Theme.BgControl, BackH = Theme.BgControlHover, TextN = Theme.TextSecondary, TextH = Theme.TextPrimary, BackColor = Theme.BgPanel,
                Bounds = new Rectangle(S(360) - S(16) - S(110), S(154), S(110), S(34)) };
            dismiss.Click += (a, b) => Close();
            Controls.Add(dismiss);

            // The count is decremented before the check, so the first tick shows "valid 2:04" and
            // the form closes on the tick that reaches 0; 60 seconds left formats as "1:00".
            _ttl.Tick += (a, b) => { if (--_left <= 0) { Close(); } else { _lblLeft.Text = "valid " + (_left / 60) + ":" + (_left % 60).ToString("00"); _lblLeft.Invalidate(); } };
            _ttl.Start();
            FormClosed += (a, b) => { _ttl.Stop(); _ttl.Dispose(); };
            TouchInput.EnableTree(this);
        }

        /// <summary>No activation: the pairing panel must never steal focus from the main window or an open dialog.</summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        /// <summary>
        /// Rounds a design-unit size to pixels at the current scale; at _ux 1.25, S(360) is 450.
        /// </summary>
        private int S(double v) { return (int)Math.Round(v * _ux); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The outline rectangle stops one pixel short of each edge so that its right and
            // bottom lines stay inside the client area.
            using (var pen = new Pen(Theme.Over(Theme.BgPanel, Theme.Amber, 0.5)))
                e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }
}
