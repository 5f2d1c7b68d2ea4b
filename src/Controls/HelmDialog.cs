/*
 * Shows a borderless, self-painted modal message box with a tone icon, a heading, a wrapped body
 * and one or two buttons, and returns OK or Cancel. Run takes its scale from the outermost owner
 * window, lays a translucent scrim over the owner while the dialog is open, and tells an optional
 * static mirror when the dialog appears and when it goes away. OnPaint draws the dialog and also
 * stores the button and close hit rectangles that the mouse handlers test, so clicks only register
 * after a paint. MeasureHeight repeats the paint layout's vertical sums so the window is tall
 * enough for the body.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorveFen.Controls {
    public sealed class HelmDialog : Form {
        public enum Tone { Warn, Danger, Confirm, Info }

        /// <summary>
        /// Receives each dialog just before it is shown and again after it closes; Run swallows any
        /// exception thrown by either call.
        /// </summary>
        public interface IDialogMirror {
            void Publish(HelmDialog dlg, string title, string heading, string body, string okLabel, string cancelLabel);
            void Retire(HelmDialog dlg);
        }

        private readonly string _title;
        private readonly string _heading;
        private readonly string _body;
        private readonly string _okLabel;
        private readonly string _cancelLabel;
        private readonly Tone _tone;
        private Rectangle _okRect;
        private Rectangle _cancelRect;
        private Rectangle _closeRect;
        /// <summary>
        /// Hovered part: 0 none, 1 OK, 2 cancel, 3 close. OnMove sets it and OnPaint reads it.
        /// </summary>
        private int _hot;
        private readonly float _ux;

        /// <summary>
        /// A static hook shared by all dialogs. Run reads it once per dialog, so replacing it while
        /// a dialog is open only affects later dialogs.
        /// </summary>
        public static IDialogMirror Mirror;

        private HelmDialog(string title, string heading, string body, Tone tone,
                           string okLabel, string cancelLabel, float ux) {
            _title = title;
            _heading = heading;
            _body = body;
            _tone = tone;
            _okLabel = okLabel;
            _cancelLabel = cancelLabel;
            // The scale never drops below 0.6, whatever the caller passes.
            _ux = Math.Max(0.6f, ux);

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            Text = title + " · " + heading;
            BackColor = Theme.BgPanel;
            DoubleBuffered = true;
            // KeyPreview lets the form's KeyDown see Escape and Return before any child control
            // does.
            KeyPreview = true;

            // The width is fixed at 440 scaled; the height follows from the body text wrapped to
            // that width.
            int dw = (int)(440 * _ux);
            int dh = MeasureHeight(dw);
            ClientSize = new Size(dw, dh);

            KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
                if (e.KeyCode == Keys.Return) { DialogResult = DialogResult.OK; Close(); }
            };
            MouseMove += OnMove;
            MouseDown += OnDown;

            TouchInput.EnableTree(this);
        }

        /// <summary>
        /// Adds the same vertical pieces OnPaint uses, each times the scale: a 46 title bar, a 20
        /// gap, the taller of the icon and 22 plus the wrapped body, a 16 gap, a 38 button row and
        /// the bottom padding. The text width is w minus two paddings, the icon and a 16 gap, which
        /// equals the body width OnPaint uses, so the measured wrap matches the drawn one. Any
        /// change to either layout has to be made in both.
        /// </summary>
        private int MeasureHeight(int w) {
            using (Bitmap bmp = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(bmp))
            using (Font bodyF = Theme.BarlowPx(13f * _ux, 400)) {
                int pad = (int)(18 * _ux);
                int iconSize = (int)(36 * _ux);
                int textW = w - pad * 2 - iconSize - (int)(16 * _ux);
                SizeF bsz = g.MeasureString(_body, bodyF, textW);
                int bodyH = Math.Max(iconSize, (int)(22 * _ux + bsz.Height));
                return (int)(46 * _ux) + (int)(20 * _ux) + bodyH + (int)(16 * _ux) + (int)(38 * _ux) + pad;
            }
        }

        private void OnMove(object s, MouseEventArgs e) {
            // If rectangles overlap, OK takes precedence over cancel and close. Only a change of
            // the hovered part causes a repaint.
            int h = _okRect.Contains(e.Location) ? 1 : _cancelRect.Contains(e.Location) ? 2 : _closeRect.Contains(e.Location) ? 3 : 0;
            if (h != _hot) {
                _hot = h;
                Cursor = h > 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        private void OnDown(object s, MouseEventArgs e) {
            if (e.Button != MouseButtons.Left) return;
            // These are the rectangles stored by the last paint. In an alert the cancel rectangle
            // is empty and never contains the point, so the close box is the only way to cancel
            // with the mouse.
            if (_okRect.Contains(e.Location)) { DialogResult = DialogResult.OK; Close(); }
            else if (_cancelRect.Contains(e.Location) || _closeRect.Contains(e.Location)) { DialogResult = DialogResult.Cancel; Close(); }
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Tx.Prep(g);
            Rectangle r = ClientRectangle;
            float ux = _ux;

            using (SolidBrush bg = new SolidBrush(Theme.BgPanel)) g.FillRectangle(bg, r);
            using (Pen bd = new Pen(Theme.BorderCol)) g.DrawRectangle(bd, 0, 0, r.Width - 1, r.Height - 1);

            int pad = (int)(18 * ux);
            int titleH = (int)(46 * ux);
            using (Font tf = Theme.BarlowPx(13f * ux, 700)) {
                const float titleTrack = 2f;
                SizeF ts = Tx.Measure(g, _title, tf, titleTrack * ux);
                Tx.Draw(g, _title, tf, Theme.TextPrimary, pad, titleH / 2f - ts.Height / 2f, titleTrack * ux);
            }
            using (SolidBrush sep = new SolidBrush(Theme.Seam)) g.FillRectangle(sep, 0, titleH - 1, r.Width, 1);

            // The close box is a square inset 6·ux inside the right end of the title bar, stored
            // here for the mouse handlers.
            _closeRect = new Rectangle(r.Width - titleH + (int)(6 * ux), (int)(6 * ux), titleH - (int)(12 * ux), titleH - (int)(12 * ux));
            using (Pen xp = new Pen(_hot == 3 ? Theme.TextPrimary : Theme.TextMutedC, Math.Max(1.4f, 1.6f * ux))) {
                float cx = _closeRect.X + _closeRect.Width / 2f, cy = _closeRect.Y + _closeRect.Height / 2f, o = 5.5f * ux;
                // Antialiasing is switched on only for the two X strokes and then switched off
                // again, so the remaining rectangles draw with hard edges.
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.DrawLine(xp, cx - o, cy - o, cx + o, cy + o);
                g.DrawLine(xp, cx - o, cy + o, cx + o, cy - o);
                g.SmoothingMode = SmoothingMode.None;
            }

            int iconSize = (int)(36 * ux);
            Rectangle ib = new Rectangle(pad, titleH + (int)(20 * ux), iconSize, iconSize);
            // Danger is red, Confirm is green, and Warn and Info are both amber.
            Color tc = _tone == Tone.Danger ? Theme.Red : _tone == Tone.Confirm ? Theme.RunGreen : Theme.Amber;
            using (SolidBrush ifl = new SolidBrush(Theme.Over(Theme.BgPanel, tc, 0.12))) g.FillRectangle(ifl, ib);
            using (Pen ipn = new Pen(Theme.Over(Theme.BgPanel, tc, 0.5))) g.DrawRectangle(ipn, ib.X, ib.Y, ib.Width - 1, ib.Height - 1);
            using (Font gf = Theme.BarlowPx(20f * ux, 700)) {
                string glyph = _tone == Tone.Danger ? "!" : _tone == Tone.Confirm ? "?" : "!";
                Tx.DrawIn(g, glyph, gf, tc, ib, HAlign.Center);
            }

            int tx = ib.Right + (int)(16 * ux);
            int tw = r.Width - tx - pad;
            using (Font hf = Theme.BarlowPx(15f * ux, 700))
            using (Font bf = Theme.BarlowPx(13f * ux, 400))
            using (SolidBrush kb = new SolidBrush(Theme.TextLabel)) {
                Tx.Draw(g, _heading, hf, Theme.TextPrimary, tx, ib.Top, 0f);
                g.DrawString(_body, bf, kb, new RectangleF(tx, ib.Top + 22 * ux, tw, r.Height), Tx.Fmt);
            }

            using (Font afb = Theme.BarlowPx(12f * ux, 700)) {
                const float okTrack = 2f;
                SizeF okm = Tx.Measure(g, _okLabel, afb, okTrack * ux);
                SizeF cam = _cancelLabel == null ? SizeF.Empty : Tx.Measure(g, _cancelLabel, afb, okTrack * ux);
                int bh = (int)(38 * ux);
                // Button sizes come from the measured labels. At ux 1 and width 440, a 60-px
                // cancel label gives cw 104 and oxMax 318; a 20-px OK label gives ow 72, so OK
                // starts at 318 − 8 − 72 = 238. Both buttons sit flush right with an 8-px gap
                // between them.
                int ow = (int)(okm.Width + 52 * ux);
                int cw = _cancelLabel == null ? 0 : (int)(cam.Width + 44 * ux);
                int ay = r.Height - pad - bh;
                int oxMax = r.Width - pad - cw;
                int ox = oxMax - (_cancelLabel == null ? 0 : (int)(8 * ux)) - ow;
                if (_cancelLabel == null) ox = r.Width - pad - ow;
                _okRect = new Rectangle(ox, ay, ow, bh);
                Color okC = _tone == Tone.Danger ? Theme.Red : Theme.RunGreen;
                Color okFg = _tone == Tone.Danger ? Color.White : Theme.OnGreen;
                GlowPainter.DrawHalo(g, _okRect, okC, _hot == 1 ? 0.55f : 0.4f, (int)(9 * ux));
                using (SolidBrush ob = new SolidBrush(_hot == 1 ? ControlPaint.Light(okC, 0.08f) : okC)) g.FillRectangle(ob, _okRect);
                Tx.DrawIn(g, _okLabel, afb, okFg, _okRect, HAlign.Center, okTrack * ux);

                if (_cancelLabel != null) {
                    _cancelRect = new Rectangle(oxMax, ay, cw, bh);
                    using (SolidBrush cb = new SolidBrush(_hot == 2 ? Theme.BgControlHover : Theme.BgControl)) g.FillRectangle(cb, _cancelRect);
                    Tx.DrawIn(g, _cancelLabel, afb, _hot == 2 ? Theme.TextPrimary : Theme.TextSecondary, _cancelRect, HAlign.Center, okTrack * ux);
                } else {
                    // Clearing the rectangle means no stale area can be hit when there is no
                    // cancel button.
                    _cancelRect = Rectangle.Empty;
                }
            }
        }

        private static DialogResult Run(IWin32Window owner, string title, string heading, string body,
                                        Tone tone, string okLabel, string cancelLabel) {
            // The scale comes from the outermost form in the Owner chain: min(width/1920,
            // height/1080)·1.25, at least 0.6. A 1280×800 client gives min(0.667, 0.741)·1.25 ≈
            // 0.83. An owner that is not a Form leaves the scale at 1.
            Form ownerForm = owner as Form;
            float scrimUx = 1f;
            Form top = ownerForm;
            while (top != null && top.Owner != null) top = top.Owner;
            if (top != null)
                scrimUx = Math.Max(0.6f, Math.Min(top.ClientSize.Width / 1920f, top.ClientSize.Height / 1080f) * 1.25f);
            Scrim scrim = null;
            try {
                // The scrim appears only over a visible Form owner. It copies the owner's bounds
                // once, in its constructor.
                if (ownerForm != null && ownerForm.Visible) {
                    scrim = new Scrim(ownerForm);
                    scrim.Show(ownerForm);
                }
                using (HelmDialog dlg = new HelmDialog(title, heading, body, tone, okLabel, cancelLabel, scrimUx)) {
                    IDialogMirror mirror = Mirror;
                    // Publish happens before ShowDialog blocks. Retire runs in a finally, so it
                    // follows every Publish even if ShowDialog throws.
                    if (mirror != null) { try { mirror.Publish(dlg, title, heading, body, okLabel, cancelLabel); } catch { } }
                    try { return dlg.ShowDialog(owner); }
                    finally { if (mirror != null) { try { mirror.Retire(dlg); } catch { } } }
                }
            } finally {
                // The outer finally removes the scrim after the dialog and the mirror's Retire,
                // including when an exception is thrown.
                if (scrim != null) { scrim.Close(); scrim.Dispose(); }
            }
        }

        /// <summary>
        /// A dark translucent form placed exactly over the owner. It is shown without activation,
        /// so it doesn't take focus before the dialog opens.
        /// </summary>
        private sealed class Scrim : Form {
            public Scrim(Form owner) {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                BackColor = Color.FromArgb(0x04, 0x05, 0x07);
                Opacity = 0.70;
                Bounds = owner.Bounds;
                Text = "TORVEFEN — dialog scrim";
            }
            protected override bool ShowWithoutActivation { get { return true; } }
        }

        /// <summary>
        /// Returns true only for OK; Escape, the close box and the cancel button all give false.
        /// </summary>
        public static bool Confirm(IWin32Window owner, string title, string heading, string body, string okLabel = "OK", Tone tone = Tone.Warn) {
            return Run(owner, title, heading, body, tone, okLabel, "CANCEL") == DialogResult.OK;
        }
        /// <summary>
        /// Passing a null cancel label means only an OK button is drawn; Escape and the close box
        /// still close the dialog.
        /// </summary>
        public static void Alert(IWin32Window owner, string title, string heading, string body, Tone tone = Tone.Warn) {
            Run(owner, title, heading, body, tone, "OK", null);
        }
    }
}
