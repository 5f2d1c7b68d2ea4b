using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// EDIT OFFSETS: the modeless G54…G59 card opened from the fixture selector. It stays beside
    /// the jog panel, so the operator jogs with the main screen and sets the active fixture's work
    /// zero here, axis by axis: ZERO (here is 0), SET (here is the typed value) or GO (rapid to
    /// the typed work position). The six fixture chips switch the active fixture, and ALL SIX
    /// FIXTURES… opens the full numeric table (WorkOffsetsForm). Every write goes through the
    /// owning MainForm — the same calls as the main screen's ZERO / SET / GO and fixture switch,
    /// so the travel gate and the confirmations apply here too. Values follow the display units.
    /// </summary>
    public sealed class OffsetsJogForm : Form
    {
        private readonly float _ux;
        private readonly MainForm _main;
        private readonly HelmSettings _cfg;
        private readonly FixtureLibrary _lib;
        private readonly int _axes;
        private readonly Func<MachineSnapshot> _snap;
        private readonly Timer _live = new Timer { Interval = 200 };
        private HelmButton _title;
        private readonly HelmButton[] _chips = new HelmButton[6];
        private HelmButton[] _pos, _zeroAt;
        private DarkTextBox[] _box;
        private HelmButton[] _btnSet, _btnZero, _btnGo;
        private int _shownFixture = -1;

        private const int W = 580, RowY = 122, RowH = 52, RowGap = 6;

        public OffsetsJogForm(Form owner, HelmSettings cfg, FixtureLibrary lib, int axes, Func<MachineSnapshot> snap)
        {
            _main = owner as MainForm;
            _cfg = cfg;
            _lib = lib;
            _axes = Math.Max(3, Math.Min(HelmSettings.MaxAxes, axes));
            _snap = snap;
            // Same scale rule as WorkOffsetsForm: the owner's tighter ratio against 1920×1080,
            // enlarged by 1.25 for touch, floored at 0.6.
            _ux = owner != null
                ? Math.Max(0.6f, Math.Min(owner.ClientSize.Width / 1920f, owner.ClientSize.Height / 1080f) * 1.25f)
                : 1f;

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Theme.BgPanel;
            DoubleBuffered = true;
            KeyPreview = true;
            ClientSize = new Size(S(W), S(RowY + _axes * (RowH + RowGap) + 8 + 40 + 18));
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            BuildUi();
            RefreshLive();
            TouchInput.EnableTree(this);

            _live.Tick += (a, b) => RefreshLive();
            _live.Start();
            // Stopped with the form, so no tick reads a disposed row.
            FormClosed += (a, b) => { _live.Stop(); _live.Dispose(); };
        }

        private int S(double v) { return (int)Math.Round(v * _ux); }

        private HelmButton Lbl(string text, double x, double y, double w, double h, float px, Color col, int weight, float sp)
        {
            var l = new HelmButton { Text = text, IsLabel = true, Align = HAlign.Left, Weight = weight, SpacingEm = sp,
                TextPx = px * _ux, Ux = _ux, TextN = col, TextH = col, BackN = Color.Empty, BackColor = Theme.BgPanel, BorderPx = 0,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h)) };
            Controls.Add(l);
            return l;
        }

        private HelmButton Btn(string text, double x, double y, double w, double h, bool amber)
        {
            var b = new HelmButton { Text = text, Weight = 700, SpacingEm = 1f, TextPx = 10.5f * _ux, Ux = _ux, BackColor = Theme.BgPanel,
                BackN = amber ? Theme.Over(Theme.BgPanel, Theme.Amber, 0.12) : Theme.BgControl,
                BackH = amber ? Theme.Over(Theme.BgPanel, Theme.Amber, 0.20) : Theme.BgControlHover,
                TextN = amber ? Theme.Amber : Theme.TextSecondary, TextH = amber ? Theme.Amber : Theme.TextPrimary,
                BorderN = amber ? Theme.Over(Theme.BgPanel, Theme.Amber, 0.45) : Theme.BorderCol2,
                BorderH = amber ? Theme.Over(Theme.BgPanel, Theme.Amber, 0.55) : Theme.BorderCol,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h)) };
            Controls.Add(b);
            return b;
        }

        private void BuildUi()
        {
            _title = Lbl("WORK OFFSETS", 18, 12, 480, 24, 13f, Theme.TextPrimary, 700, 2f);
            var close = new HelmButton { Text = "", Icon = Glyph.Close, IconSize = 14f, TextN = Theme.TextMutedC, TextH = Theme.TextPrimary,
                BackN = Color.Empty, BackH = Theme.BgControl, BackColor = Theme.BgPanel, Weight = 700, TextPx = 14 * _ux, Ux = _ux,
                BorderPx = 0, Bounds = new Rectangle(ClientSize.Width - S(44), S(8), S(32), S(32)) };
            close.Click += (a, b) => Close();
            Controls.Add(close);

            // The fixture chips: tap one to make it the active fixture (nothing moves).
            for (int f = 1; f <= 6; f++)
            {
                int fi = f;
                var c = new HelmButton { Text = FixtureLibrary.GName(f), UseOswald = true, Weight = 600, SpacingEm = 0.5f, TextPx = 15 * _ux, Ux = _ux,
                    BackColor = Theme.BgPanel, Bounds = new Rectangle(S(18 + (f - 1) * 91), S(46), S(87), S(40)) };
                c.Click += (a, b) => Switch(fi);
                Controls.Add(c);
                _chips[f - 1] = c;
            }
            Lbl("Jog with the main screen, then ZERO or SET each axis of the active fixture.", 18, 92, W - 36, 22, 10f, Theme.TextMutedC, 400, 0.3f);

            _pos = new HelmButton[_axes];
            _zeroAt = new HelmButton[_axes];
            _box = new DarkTextBox[_axes];
            _btnSet = new HelmButton[_axes];
            _btnZero = new HelmButton[_axes];
            _btnGo = new HelmButton[_axes];
            for (int a = 0; a < _axes; a++)
            {
                int ai = a;
                int y = RowY + a * (RowH + RowGap);
                var letter = Lbl(HelmSettings.AxisNames[a], 18, y, 40, RowH, 20f, Theme.Amber, 600, 0f);
                letter.UseOswald = true;
                letter.Align = HAlign.Center;
                letter.BackN = Theme.BgPanelDeep;
                _pos[a] = Lbl("", 64, y, 160, 32, 20f, Theme.TextDro, 500, 0.3f);
                _pos[a].UseOswald = true;
                _pos[a].Align = HAlign.Right;
                _zeroAt[a] = Lbl("", 64, y + 32, 160, 18, 9f, Theme.TextMutedC, 600, 0.5f);
                _zeroAt[a].Align = HAlign.Right;

                var box = new DarkTextBox { Ux = _ux, TextAlign = HorizontalAlignment.Right };
                box.SetFontPx(15 * _ux);
                box.Bounds = new Rectangle(S(234), S(y + 6), S(106), S(40));
                Controls.Add(box);
                _box[a] = box;
                _btnSet[a] = Btn("SET", 346, y + 6, 68, 40, false);
                _btnSet[a].Click += (s, e) => DoSet(ai);
                _btnZero[a] = Btn("ZERO", 420, y + 6, 68, 40, true);
                _btnZero[a].Click += (s, e) => DoZero(ai);
                _btnGo[a] = Btn("GO", 494, y + 6, 68, 40, false);
                _btnGo[a].Click += (s, e) => DoGo(ai);
            }

            int fy = RowY + _axes * (RowH + RowGap) + 8;
            var table = Btn("ALL SIX FIXTURES…", 18, fy, 200, 40, false);
            table.Click += (a, b) => { if (_main != null) _main.ShowOffsetsTable(this); };
            var done = Btn("CLOSE", W - 18 - 100, fy, 100, 40, false);
            done.SpacingEm = 2f;
            done.Click += (a, b) => Close();
        }

        /// <summary>ZERO: the current position becomes 0 on this axis of the active fixture.</summary>
        private void DoZero(int axis)
        {
            if (_main == null) return;
            _main.DoSetZeroTargets(1 << axis, new double[HelmSettings.MaxAxes], true);
            RefreshLive();
        }

        /// <summary>SET: the current position reads the typed value (display units) on this axis.
        /// A box that does not parse beeps and writes nothing.</summary>
        private void DoSet(int axis)
        {
            if (_main == null) return;
            var t = new double[HelmSettings.MaxAxes];
            if (!_main.TryParseTarget(_box[axis].Text, out t[axis])) { System.Media.SystemSounds.Beep.Play(); return; }
            _main.DoSetZeroTargets(1 << axis, t, false);
            RefreshLive();
        }

        /// <summary>GO: rapid this axis to the typed work position, through the main screen's GO
        /// (travel gate and refusals included).</summary>
        private void DoGo(int axis)
        {
            if (_main == null) return;
            var t = new double[HelmSettings.MaxAxes];
            if (!_main.TryParseTarget(_box[axis].Text, out t[axis])) { System.Media.SystemSounds.Beep.Play(); return; }
            _main.DoGoTargets(1 << axis, t);
        }

        private void Switch(int fixture)
        {
            if (_main == null) return;
            if (_main.SwitchFixtureChecked(fixture)) RefreshLive();
        }

        /// <summary>Re-reads the snapshot: the active fixture (title and chips), each axis's work
        /// position and where its work zero sits in machine coordinates. Offline, the values
        /// blank out and the buttons grey.</summary>
        private void RefreshLive()
        {
            MachineSnapshot s = _snap != null ? _snap() : null;
            bool on = s != null && s.Connected;
            int fx = s != null && s.FixtureIndex >= 1 && s.FixtureIndex <= 6 ? s.FixtureIndex : 1;
            if (fx != _shownFixture)
            {
                _shownFixture = fx;
                FixtureEntry e = _lib != null ? _lib.Get(fx) : null;
                _title.Text = "WORK OFFSETS — " + FixtureLibrary.GName(fx) + (e != null && e.Name.Length > 0 ? "  ·  " + e.Name : "");
                for (int f = 1; f <= 6; f++) PaintChip(f, f == fx);
            }
            for (int a = 0; a < _axes; a++)
            {
                bool axisOn = on && _cfg.AxisChannel[a] >= 0;
                string pos = axisOn ? Units.Len(s.Pos[a]) : "—";
                string at = axisOn ? "ZERO @ MACH " + Units.Len(s.MachPos[a] - s.Pos[a]) : "";
                if (_pos[a].Text != pos) _pos[a].Text = pos;
                if (_zeroAt[a].Text != at) _zeroAt[a].Text = at;
                if (_btnSet[a].Enabled != axisOn) { _btnSet[a].Enabled = axisOn; _btnZero[a].Enabled = axisOn; _btnGo[a].Enabled = axisOn; }
            }
            for (int f = 0; f < 6; f++) if (_chips[f].Enabled != on) _chips[f].Enabled = on;
        }

        /// <summary>Active chip amber, the others grey; each carries its fixture colour as a left bar.</summary>
        private void PaintChip(int f, bool active)
        {
            HelmButton c = _chips[f - 1];
            if (_lib != null)
            {
                // A hand-edited Color= that is not hex must not break the card.
                try { c.LeftBar = Theme.FromHex(_lib.ColorHexOf(f)); } catch { c.LeftBar = Color.Empty; }
            }
            c.BackN = active ? Theme.Over(Theme.BgPanel, Theme.Amber, 0.16) : Theme.BgControl;
            c.BackH = active ? Theme.Over(Theme.BgPanel, Theme.Amber, 0.22) : Theme.BgControlHover;
            c.TextN = active ? Theme.Amber : Theme.TextSecondary;
            c.TextH = active ? Theme.Amber : Theme.TextPrimary;
            c.BorderN = c.BorderH = active ? Theme.Amber : Theme.BorderCol2;
            c.Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(Theme.BorderCol))
                e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }
}
