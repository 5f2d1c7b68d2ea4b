using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// CONNECT A PHONE: the modal card behind ShowConnectPhone. It shows the address the phone
    /// opens, a QR code of the pairing link (the address with #pair=CODE, so scanning also pairs)
    /// and the one-time pairing code to type by hand. With pairing switched off the code is null
    /// and the card says any phone on the network may connect. Centred in the content area.
    /// </summary>
    public sealed class ConnectPendantForm : Form
    {
        private readonly float _ux;
        private Bitmap _qr;                 // kept alive for the PictureBox image

        public ConnectPendantForm(Form owner, string pairUrl, string url, string code, string lan, int port, Rectangle contentScreenBounds)
        {
            // Same scale as the pairing card: content height against 1080, enlarged by 1.25,
            // floored at 0.6.
            _ux = Math.Max(0.6f, (contentScreenBounds.Height / 1080f) * 1.25f);

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Theme.BgPanel;
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Return) Close(); };

            // Dark modules on a white quiet zone of 4 modules; drawn once, not per repaint. A link
            // too long for the encoder leaves no QR, and the typed address is the fallback.
            var modules = QrCode.Encode(pairUrl ?? url);
            if (modules != null)
            {
                int m = modules.GetLength(0);
                int quiet = 4, cell = Math.Max(3, S(6));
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
            int textW = 400;
            int qrW = _qr != null ? 236 : 0;
            ClientSize = new Size(S(20 + textW + qrW + 20), S(330));
            Location = new Point(contentScreenBounds.Left + (contentScreenBounds.Width - Width) / 2,
                                 contentScreenBounds.Top + (contentScreenBounds.Height - Height) / 2);

            Add(Label("CONNECT A PHONE", 20, 14, 300, 22, 12f, Theme.Amber, 700, 2f));
            var close = new HelmButton { Text = "", Icon = Glyph.Close, IconSize = 14f, TextN = Theme.TextMutedC, TextH = Theme.TextPrimary,
                BackN = Color.Empty, BackH = Theme.BgControl, BackColor = Theme.BgPanel, Weight = 700, TextPx = 14 * _ux, Ux = _ux,
                BorderPx = 0, Bounds = new Rectangle(ClientSize.Width - S(44), S(8), S(32), S(32)) };
            close.Click += (a, b) => Close();
            Add(close);

            bool noLan = string.IsNullOrEmpty(lan) || lan == "localhost";
            Add(Label(noLan
                    ? "This PC has no network address yet. Join it to the shop Wi-Fi or\nEthernet first — the phone must reach it over the same network."
                    : "1.  Put the phone on the same network as this PC (" + lan + ").\n2.  Scan the code with the phone camera, or open this address:",
                20, 46, textW, 40, 10f, noLan ? Theme.Amber : Theme.TextSecondary, 400, 0.2f));
            Add(new HelmButton { Text = url, IsLabel = true, Align = HAlign.Left, UseOswald = true, Weight = 500, SpacingEm = 0.3f,
                TextPx = 17 * _ux, Ux = _ux, TextN = Theme.TextPrimary, TextH = Theme.TextPrimary, BackN = Theme.BgPanelDeep,
                BackColor = Theme.BgPanel, BorderPx = 0, Bounds = new Rectangle(S(20), S(94), S(textW), S(44)) });

            if (code != null)
            {
                Add(Label("PAIRING CODE", 20, 152, 200, 20, 10f, Theme.TextLabel, 700, 1.5f));
                // A 6-digit code reads as "123 456", like the pairing card.
                Add(new HelmButton { Text = code.Length == 6 ? code.Substring(0, 3) + " " + code.Substring(3) : code, IsLabel = true,
                    Align = HAlign.Center, UseOswald = true, Weight = 700, SpacingEm = 3f, TextPx = 30 * _ux, Ux = _ux,
                    TextN = Theme.TextPrimary, TextH = Theme.TextPrimary, BackN = Theme.BgPanelDeep, BackColor = Theme.BgPanel, BorderPx = 0,
                    Bounds = new Rectangle(S(20), S(174), S(220), S(56)) });
                Add(Label("Scanning pairs the phone by itself; otherwise\ntype the code on the phone. Valid 2 minutes, one use.",
                    20, 236, textW, 36, 9.5f, Theme.TextMutedC, 400, 0.2f));
            }
            else
            {
                Add(Label("PAIRING IS OFF", 20, 152, 200, 20, 10f, Theme.Amber, 700, 1.5f));
                Add(Label("Any phone that opens the address can drive this machine.\nSet PendantRequirePairing=1 in TorveFen.ini to require a code.",
                    20, 176, textW, 40, 9.5f, Theme.TextMutedC, 400, 0.2f));
            }
            Add(Label("No page? Allow TCP port " + port + " through the PC firewall.", 20, 284, textW - 110, 30, 9f, Theme.TextMutedC, 400, 0.2f));

            if (_qr != null)
            {
                Add(new PictureBox { Image = _qr, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White,
                    Bounds = new Rectangle(S(20 + textW + 16), S(46), S(220), S(220)) });
            }
            var done = new HelmButton { Text = "DONE", Weight = 700, SpacingEm = 2f, TextPx = 11 * _ux, Ux = _ux,
                BackN = Theme.BgControl, BackH = Theme.BgControlHover, TextN = Theme.TextSecondary, TextH = Theme.TextPrimary,
                BackColor = Theme.BgPanel, Bounds = new Rectangle(ClientSize.Width - S(20) - S(110), S(280), S(110), S(36)) };
            done.Click += (a, b) => Close();
            Add(done);

            TouchInput.EnableTree(this);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The PictureBox is gone with the form, so the bitmap it showed can go too.
            if (disposing && _qr != null) { _qr.Dispose(); _qr = null; }
        }

        private int S(double v) { return (int)Math.Round(v * _ux); }

        private void Add(Control c) { Controls.Add(c); }

        private HelmButton Label(string text, double x, double y, double w, double h, float px, Color col, int weight, float sp)
        {
            return new HelmButton { Text = text, IsLabel = true, Align = HAlign.Left, Weight = weight, SpacingEm = sp,
                TextPx = px * _ux, Ux = _ux, TextN = col, TextH = col, BackN = Color.Empty, BackColor = Theme.BgPanel, BorderPx = 0,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h)) };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(Theme.Over(Theme.BgPanel, Theme.Amber, 0.5)))
                e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }
}
