/*
 * Paints a full-width alarm strip that slides down as time passes after ShowAlarm, and hides
 * itself when its ACKNOWLEDGE button is left-clicked. ShowAlarm records a start tick and shows the
 * control. OnPaint reads Anim to shift the whole drawing up by the part of the slide that has not
 * yet played, and it lays out the title, hint and button. OnPaint also stores the button rectangle
 * that the mouse handlers hit-test. The control schedules no repaints of its own; Animating
 * reports whether the slide is still in progress.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>Alarm banner: a red panel that slides down from the top edge
    /// over 250ms and is dismissed with its ACKNOWLEDGE button.</summary>
    public class AlarmBanner : Control
    {
        public string Title = "";
        public string Hint = "";
        public float Ux = 1f;
        /// <summary>
        /// Tick at which the slide began; -1 means no alarm has been shown yet, which Anim treats
        /// as fully slid in.
        /// </summary>
        int _animStart = -1;
        bool _btnHover;
        /// <summary>
        /// Assigned only in OnPaint, so before the first paint it is empty and no hover or click
        /// can hit it.
        /// </summary>
        Rectangle _btnRect;

        public event Action Acknowledged;

        public AlarmBanner()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Visible = false;
        }

        public void ShowAlarm(string title, string hint)
        {
            Title = title;
            Hint = hint;
            // Resetting the tick restarts the slide on every call, even while the banner is
            // already showing.
            _animStart = Environment.TickCount;
            Visible = true;
            BringToFront();
            Invalidate();
        }

        public double Anim
        {
            get
            {
                if (_animStart < 0) return 1;
                // Elapsed milliseconds divided by 250 and clamped to 0..1; 125 ms after ShowAlarm
                // this gives 0.5.
                double a = (Environment.TickCount - _animStart) / 250.0;
                return Math.Max(0, Math.Min(1, a));
            }
        }

        public bool Animating { get { return Visible && Anim < 1; } }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            bool h = _btnRect.Contains(e.Location);
            if (h != _btnHover) { _btnHover = h; Cursor = h ? Cursors.Hand : Cursors.Default; Invalidate(); }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left && _btnRect.Contains(e.Location))
            {
                // The banner is hidden before the event is raised, so a handler can call ShowAlarm
                // to reopen it.
                Visible = false;
                if (Acknowledged != null) Acknowledged();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Tx.Prep(g);
            Rectangle r = ClientRectangle;
            // Shifts the drawing up by the unplayed fraction of the height: with Anim 0.5 and a 60
            // px client area, slide is -30.
            int slide = (int)((1 - Anim) * -r.Height);
            var save = g.Save();
            g.TranslateTransform(0, slide);

            using (var bg = new SolidBrush(Theme.Over(Theme.BgApp, Theme.Red, 0.14)))
                g.FillRectangle(bg, r);
            // The bottom red rule is rounded from 2 × Ux and is at least 1 px thick.
            int bh = Math.Max(1, (int)(2 * Ux + 0.5f));
            using (var red = new SolidBrush(Theme.Red))
                g.FillRectangle(red, 0, r.Height - bh, r.Width, bh);

            // Warning glyph, 18 design px
            float hp = 18 * Ux, iconPx = 18 * Ux;
            var iconRc = new RectangleF(hp, r.Height / 2f - iconPx / 2, iconPx, iconPx);
            IconGlyphs.Draw(g, Glyph.Warning, iconRc, iconPx, Theme.RedSoft);

            using (var lf = Theme.BarlowPx(14 * Ux, 700))
            using (var sf = Theme.BarlowPx(12 * Ux, 400))
            {
                float tx = hp + iconPx + 14 * Ux;
                SizeF tm = Tx.Measure(g, Title, lf, 1.0f * Ux);
                SizeF hm = Tx.Measure(g, Hint, sf, 0.0f);
                float gap2 = 2 * Ux;
                float blockH = tm.Height + gap2 + hm.Height;
                // Centres the title-and-hint block in the height above the bottom rule.
                float ty = (r.Height - bh - blockH) / 2;
                Tx.Draw(g, Title, lf, Theme.RedSoft, tx, ty, 1.0f * Ux);
                Tx.Draw(g, Hint, sf, Theme.FromHex("C98A8D"), tx, ty + tm.Height + gap2, 0.0f);
            }

            using (var bf = Theme.BarlowPx(12 * Ux, 700))
            {
                SizeF am = Tx.Measure(g, "ACKNOWLEDGE", bf, 2.0f * Ux);
                int bwd = (int)(am.Width + 48 * Ux);
                int bhd = (int)(am.Height + 24 * Ux);
                // The button is hp in from the right edge and centred above the rule; its size is
                // the measured label plus 48 × Ux by 24 × Ux.
                _btnRect = new Rectangle((int)(r.Width - hp - bwd), (r.Height - bh - bhd) / 2, bwd, bhd);
                using (var bb = new SolidBrush(_btnHover ? Theme.FromHex("F25459") : Theme.Red))
                    g.FillRectangle(bb, _btnRect);
                Tx.DrawIn(g, "ACKNOWLEDGE", bf, Color.White, _btnRect, HAlign.Center, 2.0f * Ux, 0);
            }
            g.Restore(save);
        }
    }
}
