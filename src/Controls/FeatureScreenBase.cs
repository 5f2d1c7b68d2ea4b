/*
 * Provides the shared frame for borderless in-app screens that the main form sizes, shows and
 * hides. The constructor derives a scale factor from the given bounds, makes Escape close the form
 * and optionally creates a timer. Each show calls the subclass's RefreshContent, then runs OnTick
 * once and starts the timer. Hiding the screen stops the timer, and closing it disposes the timer.
 * Derived screens lay out in design units through S, DW and DH, and build content with Lbl, Btn
 * and MakeListPanel. Exceptions from refresh and from timer ticks are written to the log callback
 * instead of propagating.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// Base for a themed, borderless in-app screen. The caller positions/sizes it and shows/hides it from
    /// the main form. Escape closes it; an optional timer ticks only while it is visible. Content is
    /// hand-drawn HelmButton labels/buttons.
    /// </summary>
    public abstract class FeatureScreenBase : Form
    {
        protected readonly float _ux;
        protected readonly Action<string> _log;
        private readonly Timer _tick;

        protected FeatureScreenBase(string title, string subtitle, Rectangle screenBounds, Action<string> log, int tickMs)
        {
            // A null log becomes a no-op delegate, so every later _log call can skip a null check.
            _log = log ?? delegate(string a) { };
            // Design units assume a 900-pixel-high screen: 1080 px gives 1.2, while 450 px would
            // give 0.5 and is clamped up to 0.6.
            _ux = Math.Max(0.6f, screenBounds.Height / 900f);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Theme.BgPanel;
            DoubleBuffered = true;
            // KeyPreview lets the form see Escape even while a child control has focus.
            KeyPreview = true;
            Bounds = screenBounds;
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };

            // With tickMs zero or negative, _tick stays null, and every later use checks for that.
            if (tickMs > 0)
            {
                _tick = new Timer { Interval = tickMs };
                // Exceptions from OnTick are logged here, so a failing tick does not escape the
                // timer event.
                _tick.Tick += delegate { try { OnTick(); } catch (Exception ex) { _log("feature tick: " + ex.Message); } };
            }
            VisibleChanged += delegate
            {
                if (Visible)
                {
                    try { RefreshContent(); } catch (Exception ex) { _log("feature refresh: " + ex.Message); }
                    // The immediate OnTick fills live values at once instead of one interval
                    // later; unlike the timer handler, its exceptions are swallowed without
                    // logging.
                    if (_tick != null) { try { OnTick(); } catch { } _tick.Start(); }
                }
                else if (_tick != null) _tick.Stop();
            };
            FormClosed += delegate { if (_tick != null) _tick.Dispose(); };

            // These labels are built in the base constructor, before any subclass constructor body
            // runs. For example, DW 1600 gives a subtitle 1370 units wide, and the width never
            // drops below 200.
            Lbl(title, 18, 12, 130, 28, 16, Theme.TextPrimary, 600, 3.0f, HAlign.Left, true);
            if (!string.IsNullOrEmpty(subtitle))
                Lbl(subtitle, 150, 17, Math.Max(200, DW - 230), 22, 11, Theme.TextMutedC, 400, 0.5f, HAlign.Left, false);
        }

        /// <summary>
        /// Runs on every show, so implementations must tolerate being called repeatedly.
        /// </summary>
        protected abstract void RefreshContent();
        protected virtual void OnTick() { }

        /// <summary>
        /// Converts design units to pixels; with _ux 1.2, S(18) = 21.6, which rounds to 22.
        /// </summary>
        protected int S(double v) { return (int)Math.Round(v * _ux); }
        /// <summary>
        /// DW and DH convert the client size back into design units, so layouts can be written
        /// against the fixed 900-unit height.
        /// </summary>
        protected double DW { get { return (double)ClientSize.Width / _ux; } }
        protected double DH { get { return (double)ClientSize.Height / _ux; } }

        /// <summary>A hand-drawn label.</summary>
        protected HelmButton Lbl(string text, double x, double y, double w, double h, float px,
            Color col, int weight = 400, float sp = 0.5f, HAlign align = HAlign.Left, bool oswald = false, Control parent = null)
        {
            // With no parent the label goes on the form itself, and it copies that container's
            // BackColor.
            Control p = parent ?? this;
            HelmButton l = new HelmButton
            {
                Text = text,
                IsLabel = true,
                Align = align,
                UseOswald = oswald,
                TextN = col,
                TextH = col,
                BackN = Color.Empty,
                BackColor = p.BackColor,
                Weight = weight,
                SpacingEm = sp,
                TextPx = px * _ux,
                Ux = _ux,
                BorderPx = 0,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            p.Controls.Add(l);
            return l;
        }

        /// <summary>A toned action button.</summary>
        protected HelmButton Btn(string text, double x, double y, double w, double h, float px, string tone, Control parent = null)
        {
            Control p = parent ?? this;
            Color back, hov, txt, border;
            // "amber" and "green" blend their accent over the panel colour: 12–14% at rest, 20–22%
            // on hover and 45% for the border. Any other string, including "grey", uses the
            // neutral control colours.
            switch (tone)
            {
                case "amber":
                    back = Theme.Over(Theme.BgPanel, Theme.Amber, 0.12); hov = Theme.Over(Theme.BgPanel, Theme.Amber, 0.20);
                    txt = Theme.Amber; border = Theme.Over(Theme.BgPanel, Theme.Amber, 0.45); break;
                case "green":
                    back = Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.14); hov = Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.22);
                    txt = Theme.RunGreenLight; border = Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.45); break;
                default:
                    back = Theme.BgControl; hov = Theme.BgControlHover;
                    txt = Theme.TextSecondary; border = Theme.BorderCol2; break;
            }
            // Only the "grey" tone brightens its text on hover; every other tone keeps the same
            // text colour.
            HelmButton b = new HelmButton
            {
                Text = text,
                Weight = 700,
                SpacingEm = 1f,
                TextPx = px * _ux,
                Ux = _ux,
                BackColor = p.BackColor,
                BackN = back, BackH = hov, TextN = txt,
                TextH = tone == "grey" ? Theme.TextPrimary : txt,
                BorderN = border, BorderH = border,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            p.Controls.Add(b);
            return b;
        }

        /// <summary>A dark scrollable list panel.</summary>
        protected Panel MakeListPanel(double x, double y, double w, double h)
        {
            Panel p = new Panel
            {
                AutoScroll = true,
                BackColor = Theme.BgPanelDeep,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            Controls.Add(p);
            return p;
        }

        /// <summary>
        /// Returns early when text and colour are unchanged, so calling this on every tick repaints
        /// only labels that actually differ.
        /// </summary>
        protected static void SetLabel(HelmButton l, string text, Color col)
        {
            if (l.Text == text && l.TextN == col) return;
            l.TextN = col; l.TextH = col; l.Text = text; l.Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The -1 keeps the one-pixel border's right and bottom edges inside the client area.
            using (Pen pen = new Pen(Theme.BorderCol))
                e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }
}
