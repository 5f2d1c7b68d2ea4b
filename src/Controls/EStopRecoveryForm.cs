using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// E-STOP RECOVERY: the modeless card raised after an emergency stop. It lists what stands
    /// between the machine and its next run — the board link, the drives (re-enabled by INIT),
    /// any axis left at or past its soft limit, and homing (the E-STOP drops the homed state) —
    /// and refreshes each line from the status snapshot (UpdateStatus, every main tick). A line
    /// turns green once done; its button offers the step: INIT, MOVE INSIDE (the soft-limit
    /// recovery planned by SoftLimitRecovery.Plan, carried out by the owner) or HOME ALL.
    /// </summary>
    public sealed class EStopRecoveryForm : Form
    {
        private readonly float _ux;
        private readonly int _axes;
        private readonly Action _init, _homeAll;
        private readonly Action<SlrPlan> _recover;
        private SlrPlan _plan;                          // the last plan shown (what MOVE INSIDE runs)
        private readonly Row _link, _drives, _limits, _homing;
        private HelmButton _summary, _done;

        private const int W = 560, RowY = 92, RowH = 64, RowGap = 8;

        /// <summary>One checklist line: a state icon, a title over a detail line, and an optional action.</summary>
        private sealed class Row
        {
            public HelmButton Icon, Title, Detail, Action;
        }

        /// <param name="contentScreenBounds">The content area on screen; the card sits in its top-right corner.</param>
        /// <param name="axes">Axis count shown (clamped to 3..6).</param>
        /// <param name="init">Re-enables the drives (the M11 INIT action); null hides the button.</param>
        /// <param name="homeAll">Starts HOME ALL; null hides the button.</param>
        /// <param name="recover">Runs the given soft-limit recovery plan (moves each listed axis to its
        /// target); null hides the button.</param>
        public EStopRecoveryForm(Rectangle contentScreenBounds, int axes, Action init, Action homeAll, Action<SlrPlan> recover)
        {
            _ux = Math.Max(0.6f, (contentScreenBounds.Height / 1080f) * 1.25f);
            _axes = Math.Max(3, Math.Min(HelmSettings.MaxAxes, axes));
            _init = init;
            _homeAll = homeAll;
            _recover = recover;

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Theme.BgPanel;
            DoubleBuffered = true;
            ClientSize = new Size(S(W), S(RowY + 4 * (RowH + RowGap) + 8 + 40 + 18));
            Location = new Point(contentScreenBounds.Right - Width - S(24), contentScreenBounds.Top + S(24));

            Controls.Add(Label("E-STOP  ·  RECOVERY", 18, 12, 360, 24, 13f, Theme.RedSoft, 700, 2f));
            var close = new HelmButton { Text = "", Icon = Glyph.Close, IconSize = 14f, TextN = Theme.TextMutedC, TextH = Theme.TextPrimary,
                BackN = Color.Empty, BackH = Theme.BgControl, BackColor = Theme.BgPanel, Weight = 700, TextPx = 14 * _ux, Ux = _ux,
                BorderPx = 0, Bounds = new Rectangle(ClientSize.Width - S(44), S(8), S(32), S(32)) };
            close.Click += (a, b) => Close();
            Controls.Add(close);
            Controls.Add(Label("All motion stopped, user threads were killed and the drives are disabled.\nClear the cause, then work down the list — each line turns green when done.",
                18, 42, W - 36, 40, 10f, Theme.TextSecondary, 400, 0.2f));

            _link = AddRow(0, "BOARD LINK", null);
            _drives = AddRow(1, "DRIVES", _init != null ? "INIT" : null);
            if (_drives.Action != null) _drives.Action.Click += (a, b) => _init();
            _limits = AddRow(2, "SOFT LIMITS", _recover != null ? "MOVE INSIDE" : null);
            if (_limits.Action != null) _limits.Action.Click += (a, b) => { if (_plan != null && _plan.Kind == SlrKind.Recover) _recover(_plan); };
            _homing = AddRow(3, "HOMING", _homeAll != null ? "HOME ALL" : null);
            if (_homing.Action != null) _homing.Action.Click += (a, b) => _homeAll();

            int fy = RowY + 4 * (RowH + RowGap) + 8;
            _summary = Label("", 18, fy, W - 36 - 130, 40, 11f, Theme.Amber, 700, 1f);
            Controls.Add(_summary);
            _done = new HelmButton { Text = "DONE", Weight = 700, SpacingEm = 2f, TextPx = 11 * _ux, Ux = _ux,
                BackN = Theme.BgControl, BackH = Theme.BgControlHover, TextN = Theme.TextSecondary, TextH = Theme.TextPrimary,
                BackColor = Theme.BgPanel, Bounds = new Rectangle(S(W - 18 - 120), S(fy), S(120), S(40)) };
            _done.Click += (a, b) => Close();
            Controls.Add(_done);
            TouchInput.EnableTree(this);
        }

        /// <summary>No activation: the card must not take the keyboard from the main window (Esc, hotkeys).</summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        private int S(double v) { return (int)Math.Round(v * _ux); }

        private HelmButton Label(string text, double x, double y, double w, double h, float px, Color col, int weight, float sp)
        {
            return new HelmButton { Text = text, IsLabel = true, Align = HAlign.Left, Weight = weight, SpacingEm = sp,
                TextPx = px * _ux, Ux = _ux, TextN = col, TextH = col, BackN = Color.Empty, BackColor = Theme.BgPanel, BorderPx = 0,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h)) };
        }

        private Row AddRow(int i, string title, string action)
        {
            int y = RowY + i * (RowH + RowGap);
            var r = new Row();
            var bg = new HelmButton { Text = "", IsLabel = true, BackN = Theme.BgPanelDeep, BackColor = Theme.BgPanel, BorderPx = 0, Ux = _ux,
                Bounds = new Rectangle(S(18), S(y), S(W - 36), S(RowH)) };
            r.Icon = new HelmButton { Text = "", IsLabel = true, Icon = Glyph.Warning, IconSize = 18f, Ux = _ux, TextN = Theme.Amber, TextH = Theme.Amber,
                BackN = Color.Empty, BackColor = Theme.BgPanelDeep, BorderPx = 0, Bounds = new Rectangle(S(10), S(14), S(36), S(36)) };
            r.Title = new HelmButton { Text = title, IsLabel = true, Align = HAlign.Left, Weight = 700, SpacingEm = 1.5f, TextPx = 11 * _ux, Ux = _ux,
                TextN = Theme.TextPrimary, TextH = Theme.TextPrimary, BackN = Color.Empty, BackColor = Theme.BgPanelDeep, BorderPx = 0,
                Bounds = new Rectangle(S(54), S(6), S(action != null ? 330 : 460), S(20)) };
            r.Detail = new HelmButton { Text = "", IsLabel = true, Align = HAlign.Left, Weight = 400, SpacingEm = 0.2f, TextPx = 9.5f * _ux, Ux = _ux,
                TextN = Theme.TextMutedC, TextH = Theme.TextMutedC, BackN = Color.Empty, BackColor = Theme.BgPanelDeep, BorderPx = 0,
                Bounds = new Rectangle(S(54), S(26), S(action != null ? 330 : 460), S(34)) };
            bg.Controls.Add(r.Icon);
            bg.Controls.Add(r.Title);
            bg.Controls.Add(r.Detail);
            if (action != null)
            {
                r.Action = new HelmButton { Text = action, Weight = 700, SpacingEm = 1f, TextPx = 10.5f * _ux, Ux = _ux,
                    BackColor = Theme.BgPanelDeep, BackN = Theme.Over(Theme.BgPanel, Theme.Amber, 0.14), BackH = Theme.Over(Theme.BgPanel, Theme.Amber, 0.24),
                    TextN = Theme.Amber, TextH = Theme.AmberBright, BorderN = Theme.Over(Theme.BgPanel, Theme.Amber, 0.45),
                    BorderH = Theme.Over(Theme.BgPanel, Theme.Amber, 0.6), Visible = false,
                    Bounds = new Rectangle(S(W - 36 - 12 - 118), S(12), S(118), S(40)) };
                bg.Controls.Add(r.Action);
            }
            Controls.Add(bg);
            return r;
        }

        /// <summary>Refreshes every line from the latest status snapshot.</summary>
        public void UpdateStatus(MachineSnapshot s, HelmSettings cfg)
        {
            if (s == null || cfg == null || IsDisposed) return;
            bool link = s.Connected;
            Set(_link, link, link ? "The board answers." : "No link to the board —\ncheck its power and cable.", false, false);

            // Drives: every configured axis must report enabled again.
            string off = "";
            for (int a = 0; a < _axes; a++)
                if (cfg.AxisChannel[a] >= 0 && !s.En[a]) off += (off.Length > 0 ? " " : "") + HelmSettings.AxisNames[a];
            bool drives = link && off.Length == 0;
            Set(_drives, drives, drives ? "All drives are enabled."
                : off.Length > 0 ? "Disabled: " + off + "\nINIT re-enables them once the cause is cleared."
                : "Waiting for the board.", !drives, link);

            // Soft limits: an axis left within the trip margin of (or past) its limit blocks the
            // next move; SoftLimitRecovery.Plan decides whether it may be backed inside.
            _plan = SoftLimitRecovery.Plan(_axes, cfg.SoftLimitAxisSet, a => s.En[a], s.MachPos, cfg.SoftLimitMinMm, cfg.SoftLimitMaxMm);
            bool limits = _plan.Kind == SlrKind.None;
            string ld;
            switch (_plan.Kind)
            {
                case SlrKind.Recover:
                    string names = "";
                    foreach (SlrAxisMove mv in _plan.Moves) names += (names.Length > 0 ? " " : "") + HelmSettings.AxisNames[mv.Axis];
                    ld = names + " at the limit.\nMOVE INSIDE backs " + (_plan.Moves.Count > 1 ? "them " : "it ")
                        + Units.LenU(SoftLimitRecovery.InsideMm) + " inside.";
                    break;
                case SlrKind.Refuse:
                    ld = HelmSettings.AxisNames[_plan.BadAxis] + " is " + Units.LenU(_plan.OverMm, 3, 1) + " past its limit (over "
                        + Units.LenU(SoftLimitRecovery.MaxRecoverMm, 3, 0) + ").\nIt is not moved here — check the machine and the limits.";
                    break;
                case SlrKind.NotEnabled:
                    ld = HelmSettings.AxisNames[_plan.BadAxis] + " is at its limit but its drive is off.\nINIT first.";
                    break;
                default:
                    ld = cfg.AnySoftLimitSet ? "Every axis is inside its soft limits." : "No soft limits are set.";
                    break;
            }
            Set(_limits, limits, ld, _plan.Kind == SlrKind.Recover, link && !s.HomingActive);

            // Homing: the E-STOP drops the homed state of every axis that homes.
            string unhomed = "";
            for (int a = 0; a < _axes; a++)
                if (cfg.AxisChannel[a] >= 0 && cfg.AxisHomeConfigured(a) && !s.Homed[a])
                    unhomed += (unhomed.Length > 0 ? " " : "") + HelmSettings.AxisNames[a];
            bool homed = unhomed.Length == 0;
            Set(_homing, homed,
                s.HomingActive ? "Homing…"
                : !homed ? "Not homed: " + unhomed + "\nHOME ALL before running a program."
                : cfg.HomingConfigured ? "All axes are homed." : "No homing is configured —\ncheck the work zero before running.",
                !homed && !s.HomingActive, link && drives && limits);

            int left = (link ? 0 : 1) + (drives ? 0 : 1) + (limits ? 0 : 1) + (homed ? 0 : 1);
            _summary.Text = left == 0 ? "READY — the machine can run again." : left + (left == 1 ? " STEP" : " STEPS") + " LEFT";
            _summary.TextN = _summary.TextH = left == 0 ? Theme.RunGreenLight : Theme.Amber;
            _summary.Invalidate();
            _done.BackN = left == 0 ? Theme.RunGreen : Theme.BgControl;
            _done.BackH = left == 0 ? Theme.RunGreenLight : Theme.BgControlHover;
            _done.TextN = _done.TextH = left == 0 ? Theme.OnGreen : Theme.TextSecondary;
        }

        /// <summary>Paints one line: green check when done, amber warning otherwise; the action
        /// shows only while its step is open and is enabled when it can be taken now.</summary>
        private static void Set(Row r, bool ok, string detail, bool offerAction, bool actionAllowed)
        {
            r.Icon.Icon = ok ? Glyph.Check : Glyph.Warning;
            r.Icon.TextN = r.Icon.TextH = ok ? Theme.RunGreenLight : Theme.Amber;
            if (r.Detail.Text != detail) r.Detail.Text = detail;
            if (r.Action != null)
            {
                if (r.Action.Visible != offerAction) r.Action.Visible = offerAction;
                if (r.Action.Enabled != actionAllowed) r.Action.Enabled = actionAllowed;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(Theme.Over(Theme.BgPanel, Theme.Red, 0.6)))
                e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }
}
