/*
 * Paints an on/off tile with a centred label over a state caption, and hover changes the shading.
 * The On property and Set store the state and repaint only when something changes. GetGlow reports
 * an amber glow whose strength depends on the on state. The control has no click handling, so its
 * state changes only through On and Set.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>Labelled on/off toggle with a state caption beneath the label.</summary>
    public class AuxToggle : Control, IGlowSource
    {
        bool _on;
        public bool On
        {
            get { return _on; }
            set { if (_on != value) { _on = value; Invalidate(); } }
        }
        bool _hover;
        public string Label = "SPINDLE";
        public string StateText = "OFF";
        public float Ux = 1f;

        public AuxToggle()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public void Set(bool on, string state)
        {
            // Returns without a repaint when neither the flag nor the caption changes.
            if (on == _on && state == StateText) return;
            _on = on; StateText = state; Invalidate();
        }

        public void GetGlow(out Color color, out float strength, out int radius)
        {
            color = Theme.Amber;
            // Strength is 0.45 when on and zero when off; the radius is 14 × Ux rounded, so Ux 1.5
            // gives 21.
            strength = _on ? 0.45f : 0;
            radius = (int)(14 * Ux + 0.5f);
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Tx.Prep(g);
            Rectangle r = ClientRectangle;
            // When on, the Theme.Over weight is 0.20 under hover and 0.14 otherwise; when off, it
            // uses a fixed hover colour or BgElement.
            using (var bg = new SolidBrush(_on ? Theme.Over(Theme.BgPanelDeep, Theme.Amber, _hover ? 0.20 : 0.14) : (_hover ? Theme.FromHex("16181D") : Theme.BgElement)))
                g.FillRectangle(bg, r);
            // The outline is drawn only in the on state.
            if (_on)
                using (var p = new Pen(Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.55)))
                    g.DrawRectangle(p, 0, 0, r.Width - 1, r.Height - 1);

            Color lab = _on ? Theme.Amber : Theme.TextSecondary;
            Color state = _on ? Theme.AmberBright : Theme.TextMutedC;
            using (var f1 = Theme.BarlowPx(11 * Ux, 700))
            using (var f2 = Theme.BarlowPx(10 * Ux, 600))
            {
                SizeF ms = Tx.Measure(g, Label, f1, 1.5f * Ux);
                SizeF ss = Tx.Measure(g, StateText, f2, 1.0f * Ux);
                float gap = 3 * Ux;
                float blockH = ms.Height + gap + ss.Height;
                // Centres the two-line block vertically; each line is centred horizontally on its
                // own measured width.
                float y = (Height - blockH) / 2;
                Tx.Draw(g, Label, f1, lab, (Width - ms.Width) / 2, y, 1.5f * Ux);
                Tx.Draw(g, StateText, f2, state, (Width - ss.Width) / 2, y + ms.Height + gap, 1.0f * Ux);
            }
        }
    }
}
