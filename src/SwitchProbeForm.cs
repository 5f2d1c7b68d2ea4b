/*
 * A borderless diagnostic window that shows each probed axis's home-switch input live and lets the
 * operator record which level means "at sensor". The constructor gets the axis list from the
 * controller, maps each row to its configured home bit, builds the layout, starts the controller's
 * switch probe and then polls it every 150 ms with a UI timer. Each Sample takes one
 * SwitchProbeData snapshot, logs it when the board or host masks change, refreshes the row labels
 * and the first-read footer, and rebuilds the polarity verdict from the MARK clicks. Mask bits are
 * indexed by row position i, while Pos is indexed by axis number. Closing stops the timer, then
 * stops the probe, then logs the final verdict.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using TorveFen.Controls;
namespace TorveFen
{
    public class SwitchProbeForm : Form
    {
        readonly KflopController _k;
        readonly HelmSettings _cfg;
        readonly double _s;
        readonly Timer _timer;
        /// <summary>
        /// Per-row axis numbers and home-bit numbers. Row i shows axis _axis[i], and mask bit i
        /// belongs to that row.
        /// </summary>
        int[] _axis = new int[0];
        int[] _bit = new int[0];
        Label[] _lBoard, _lHost, _lPos, _lSeen, _lEdges, _lState;
        Label _lPre, _lPost, _lSettle, _lHb, _lVerdict, _lStale;
        FlatButton[] _mark;
        /// <summary>
        /// Set the first time a row's board reads 0 or 1. They are never cleared while the window
        /// is open, so "both" means the input has flipped at least once since opening.
        /// </summary>
        bool[] _seen0, _seen1;
        /// <summary>
        /// -1 means not marked. Otherwise it holds the board level (0 or 1) that was showing when
        /// MARK was pressed.
        /// </summary>
        int[] _markLevel;
        /// <summary>
        /// Empty when the probe started. Any other text makes every Sample show the error and skip
        /// reading.
        /// </summary>
        string _startErr;
        bool _loggedFirstRead;
        /// <summary>
        /// Start at -1 so the first successful sample counts as a change and is logged, as long as
        /// its masks are non-negative.
        /// </summary>
        int _lastLoggedBoard = -1, _lastLoggedHost = -1;
        /// <summary>
        /// Mouse position inside the pressed control at mouse-down. HeaderMove subtracts it so the
        /// grab point stays under the cursor.
        /// </summary>
        Point _dragOff;
        bool _dragging;
        public SwitchProbeForm(KflopController k, HelmSettings cfg, double scale)
        {
            // The scale is clamped to at least 0.5, so S() never shrinks the layout below half
            // size.
            _k = k; _cfg = cfg; _s = Math.Max(0.5, scale);
            var axes = k.ProbeAxes();
            _axis = axes.ToArray();
            int n = _axis.Length;
            _bit = new int[n];
            // cfg.HomeBit is indexed by axis number, not by row, which is why it goes through
            // _axis[i].
            for (int i = 0; i < n; i++) _bit[i] = cfg.HomeBit[_axis[i]];
            _seen0 = new bool[n]; _seen1 = new bool[n];
            _markLevel = new int[n];
            for (int i = 0; i < n; i++) _markLevel[i] = -1;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Page;
            ShowInTaskbar = false;
            // KeyPreview lets the form see Escape before a focused child control does.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            // Height follows the row count. For example, with 3 rows: RowY(3) = 270, plus 300
            // gives 570 units, then scaled by S.
            ClientSize = new Size(S(980), S(RowY(n) + 300));
            BuildChrome();
            BuildTable(n);
            BuildFooter(n);
            // The probe is started after the layout exists, and before LogStart so the log can
            // include a start error. The timer starts last, so the first Tick already sees
            // _startErr.
            _startErr = _k.StartSwitchProbe();
            LogStart();
            _timer = new Timer { Interval = 150 };
            _timer.Tick += (s, e) => Sample();
            _timer.Start();
        }
        /// <summary>
        /// Rounds to pixels. For example, with _s = 1.25, v = 150 gives 187.5, which Math.Round
        /// (round-half-to-even) turns into 188.
        /// </summary>
        int S(double v) { return (int)Math.Round(v * _s); }
        /// <summary>
        /// Rows start at 150 and step 40. BuildTable places its rows here, and BuildFooter and the
        /// heartbeat label sit below RowY(n).
        /// </summary>
        static double RowY(int n) { return 150 + n * 40; }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            // Draws a one-pixel frame, because the form has no system border, plus an amber accent
            // bar beside the title.
            using (var p = new Pen(Theme.FromHex("2A2D33"))) g.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            using (var b = new SolidBrush(Theme.Amber)) g.FillRectangle(b, S(24), S(20), S(4), S(20));
        }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The timer is stopped first, so no later Tick reads the probe after StopSwitchProbe.
            // The verdict's line breaks become " / " so it fits on one log line.
            _timer.Stop();
            _k.StopSwitchProbe();
            StartupLog.Write("probe CLOSE: " + Verdict(_axis.Length).Replace(Environment.NewLine, " / "));
            base.OnFormClosing(e);
        }
        void BuildChrome()
        {
            var title = Lab("HOME SWITCH PROBE", 40, 12, 500, 36, 22f, Theme.Text);
            // The title and the form background (below) share the drag handlers, since there is no
            // system title bar.
            title.MouseDown += HeaderDown;
            title.MouseMove += HeaderMove;
            title.MouseUp += HeaderUp;
            Lab("engineering diagnostic (DIAG) — not needed for everyday use; homing itself lives on the run bar", 40, 44, 720, 22, 11f, Theme.FromHex("8C93A0"));
            MouseDown += HeaderDown;
            MouseMove += HeaderMove;
            MouseUp += HeaderUp;
            var close = new FlatButton
            {
                Text = "CLOSE",
                TextColor = Theme.FromHex("C8CCD2"),
                BgColor = Theme.FromHex("1D2025"),
                PressedText = Theme.FromHex("E9EAEC"),
                PressedBg = Theme.FromHex("2C3138"),
                BorderColor = Theme.FromHex("2E3238"),
                BorderWidth = 1,
                TextPx = (float)(16 * _s),
                Bounds = new Rectangle(S(860), S(10), S(96), S(36))
            };
            close.Click += (s, e) => Close();
            Controls.Add(close);
            Lab("Jog each axis ONTO its switch with the normal jog controls (this window stays open) and watch BOARD flip. With the axis sitting\nON the switch press that row's MARK — that records which level means at-sensor. Nothing here commands motion.", 40, 58, 900, 44, 12f, Theme.TextMuted);
        }
        void BuildTable(int n)
        {
            Lab("AXIS", 40, 116, 60, 22, 12f, Theme.TextQuiet);
            Lab("BIT", 110, 116, 60, 22, 12f, Theme.TextQuiet);
            Lab("BOARD", 190, 116, 70, 22, 12f, Theme.TextQuiet);
            Lab("HOST", 280, 116, 70, 22, 12f, Theme.TextQuiet);
            Lab("POSITION", 370, 116, 110, 22, 12f, Theme.TextQuiet);
            Lab("LEVELS SEEN", 500, 116, 130, 22, 12f, Theme.TextQuiet);
            Lab("EDGES", 650, 116, 70, 22, 12f, Theme.TextQuiet);
            Lab("READS AS", 730, 116, 110, 22, 12f, Theme.TextQuiet);
            _lBoard = new Label[n]; _lHost = new Label[n]; _lPos = new Label[n];
            _lSeen = new Label[n]; _lEdges = new Label[n]; _lState = new Label[n];
            _mark = new FlatButton[n];
            for (int i = 0; i < n; i++)
            {
                // Row i sits at 150 + 40·i units, so row 0 is at 150 and row 1 at 190.
                double y = RowY(i);
                Lab(HelmSettings.AxisNames[_axis[i]], 40, y, 60, 26, 15f, Theme.Amber);
                Lab(_bit[i].ToString(CultureInfo.InvariantCulture), 110, y, 60, 26, 14f, Theme.TextBody);
                _lBoard[i] = Lab("—", 190, y, 70, 26, 15f, Theme.Text);
                _lHost[i] = Lab("—", 280, y, 70, 26, 15f, Theme.Text);
                _lPos[i] = Lab("—", 370, y, 110, 26, 14f, Theme.TextBody);
                _lSeen[i] = Lab("—", 500, y, 130, 26, 13f, Theme.TextMuted);
                _lEdges[i] = Lab("0", 650, y, 70, 26, 14f, Theme.TextBody);
                _lState[i] = Lab("—", 730, y, 110, 26, 14f, Theme.TextMuted);
                // Copies the loop index for the lambda. The for variable is shared, so capturing i
                // would make every button call MarkSlot(n), which is past the end of the arrays.
                int slot = i;
                var mark = new FlatButton
                {
                    Text = "MARK",
                    TextColor = Theme.FromHex("C8CCD2"),
                    BgColor = Theme.FromHex("1D2025"),
                    PressedText = Theme.Amber,
                    PressedBg = Theme.FromHex("3A2D10"),
                    BorderColor = Theme.FromHex("2E3238"),
                    BorderWidth = 1,
                    TextPx = (float)(13 * _s),
                    Bounds = new Rectangle(S(860), S(y - 2), S(80), S(30))
                };
                mark.Click += (s, e) => MarkSlot(slot);
                Controls.Add(mark);
                _mark[i] = mark;
            }
        }
        void BuildFooter(int n)
        {
            // The footer starts 16 units below the last row. The heartbeat label at RowY(n) + 260
            // still fits inside the client height of RowY(n) + 300.
            double y = RowY(n) + 16;
            Lab("FIRST-READ TEST  (are the reads right after a program load stale?)", 40, y, 700, 22, 12f, Theme.TextQuiet);
            _lPre = Lab("—", 40, y + 26, 900, 22, 13f, Theme.TextBody);
            _lPost = Lab("—", 40, y + 50, 900, 22, 13f, Theme.TextBody);
            _lSettle = Lab("—", 40, y + 74, 900, 22, 13f, Theme.TextBody);
            _lStale = Lab("", 40, y + 100, 900, 22, 13f, Theme.Blue);
            _lVerdict = Lab("", 40, y + 132, 900, 90, 13f, Theme.Text);
            _lHb = Lab("", 40, RowY(n) + 260, 900, 22, 12f, Theme.TextQuiet);
        }
        /// <summary>
        /// Positions, sizes and font size are all given in unscaled units and scaled here. Every
        /// label is added to Controls before it is returned.
        /// </summary>
        Label Lab(string text, double x, double y, double w, double h, float px, Color c)
        {
            var l = new Label
            {
                Text = text,
                AutoSize = false,
                BackColor = Theme.Page,
                ForeColor = c,
                Font = Theme.SairaPx((float)(px * _s), FontStyle.Bold),
                Bounds = new Rectangle(S(x), S(y), S(w), S(h)),
                TextAlign = ContentAlignment.TopLeft
            };
            Controls.Add(l);
            return l;
        }
        void HeaderDown(object s, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            _dragging = true;
            _dragOff = new Point(e.X, e.Y);
        }
        void HeaderMove(object s, MouseEventArgs e)
        {
            if (!_dragging) return;
            // Converts the cursor to screen coordinates and subtracts the grab offset, so the
            // window follows the pointer.
            var p = PointToScreen(new Point(e.X, e.Y));
            Location = new Point(p.X - _dragOff.X, p.Y - _dragOff.Y);
        }
        void HeaderUp(object s, MouseEventArgs e) { _dragging = false; }
        void MarkSlot(int slot)
        {
            // Reads the level from the BOARD label rather than from probe data. That label stays
            // "—" until the first successful sample, so MARK does nothing before then.
            string board = _lBoard[slot].Text;
            if (board != "0" && board != "1") return;
            // The recorded level stays until MARK is pressed again. Verdict treats 0 as active low
            // and 1 as active high.
            _markLevel[slot] = board == "1" ? 1 : 0;
            _mark[slot].TextColor = Theme.Amber;
            _mark[slot].Text = "MARKED " + _markLevel[slot];
            StartupLog.Write("probe MARK: " + HelmSettings.AxisNames[_axis[slot]] + " ON SWITCH, bit" + _bit[slot] + " reads " + _markLevel[slot]
                + " => ACTIVE " + (_markLevel[slot] == 0 ? "LOW" : "HIGH") + " | pos=" + _lPos[slot].Text);
        }
        void LogStart()
        {
            var sb = new StringBuilder("probe OPEN: ");
            for (int i = 0; i < _axis.Length; i++)
                sb.Append(HelmSettings.AxisNames[_axis[i]]).Append("=bit").Append(_bit[i]).Append(" ");
            // Logs the current polarity setting so the later MARK lines can be compared with it.
            sb.Append("| HomeSwitchActiveLow=").Append(_cfg.HomeSwitchActiveLow ? 1 : 0);
            if (_startErr.Length > 0) sb.Append(" | START FAILED: ").Append(_startErr);
            StartupLog.Write(sb.ToString());
        }
        void LogSample(SwitchProbeData d)
        {
            if (!d.Ok) return;
            // The first-read test is logged only once, and only after both SettledMask and Settle
            // are non-negative.
            if (!_loggedFirstRead && d.SettledMask >= 0 && d.Settle >= 0)
            {
                _loggedFirstRead = true;
                StartupLog.Write("probe first-read test: pre=" + MaskTxt(d.PreMask) + " | post(1 slice, what Seek trusts)=" + MaskTxt(d.PostMask)
                    + " | settled=" + MaskTxt(d.SettledMask) + " after " + d.Settle + " slices => " + StaleVerdict(d));
            }
            // Skips logging while both masks are unchanged, so the log gets a line only when some
            // bit changes.
            if (d.LiveMask == _lastLoggedBoard && d.HostMask == _lastLoggedHost) return;
            var sb = new StringBuilder("probe bits: ");
            for (int i = 0; i < _axis.Length; i++)
            {
                sb.Append(HelmSettings.AxisNames[_axis[i]]).Append(" bit").Append(_bit[i])
                  .Append(" board=").Append((d.LiveMask >> i) & 1)
                  .Append(" host=").Append((d.HostMask >> i) & 1)
                  .Append(" pos=").Append(d.Pos[_axis[i]].ToString("F1", CultureInfo.InvariantCulture)).Append("   ");
            }
            // Flags any sample where the board and host masks differ in any bit.
            if (d.LiveMask != d.HostMask) sb.Append("| BOARD/HOST DISAGREE");
            StartupLog.Write(sb.ToString());
            _lastLoggedBoard = d.LiveMask;
            _lastLoggedHost = d.HostMask;
        }
        void Sample()
        {
            // A failed start shows its error on every tick and never calls ReadSwitchProbe.
            if (_startErr.Length > 0)
            {
                _lVerdict.ForeColor = Theme.Red;
                _lVerdict.Text = "Probe could not start: " + _startErr;
                return;
            }
            var d = _k.ReadSwitchProbe();
            int n = _axis.Length;
            LogSample(d);
            for (int i = 0; i < n; i++)
            {
                // Board is read even when the sample failed, but it is used only when Ok is true.
                // On a failed read the rows keep their last values, while the EDGES column still
                // updates.
                bool board = d.Board(i);
                if (d.Ok)
                {
                    _lBoard[i].Text = board ? "1" : "0";
                    _lBoard[i].ForeColor = board ? Theme.Amber : Theme.TextMuted;
                    bool host = d.Host(i);
                    _lHost[i].Text = host ? "1" : "0";
                    // HOST turns red whenever it differs from BOARD. Otherwise it is amber for 1
                    // and muted for 0.
                    _lHost[i].ForeColor = host != board ? Theme.Red : host ? Theme.Amber : Theme.TextMuted;
                    if (board) _seen1[i] = true; else _seen0[i] = true;
                    bool both = _seen0[i] && _seen1[i];
                    _lSeen[i].Text = (_seen0[i] ? "0 " : "- ") + (_seen1[i] ? "1" : "-") + (both ? "   both" : "   ONE ONLY");
                    _lSeen[i].ForeColor = both ? Theme.Green : Theme.TextMuted;
                    _lPos[i].Text = d.Pos[_axis[i]].ToString("F1", CultureInfo.InvariantCulture);
                    // "AT SENSOR" uses the current HomeSwitchActiveLow setting, not the MARK. With
                    // the wrong setting, an axis on its switch shows "off".
                    bool atSensor = _cfg.HomeSwitchActiveLow ? !board : board;
                    _lState[i].Text = atSensor ? "AT SENSOR" : "off";
                    _lState[i].ForeColor = atSensor ? Theme.Amber : Theme.TextMuted;
                }
                _lEdges[i].Text = d.Flicker[i].ToString(CultureInfo.InvariantCulture);
            }
            _lPre.Text = "PRE   (before any WaitNextTimeSlice) : " + MaskTxt(d.PreMask);
            _lPost.Text = "POST  (after exactly ONE slice — what Seek() trusts) : " + MaskTxt(d.PostMask);
            _lSettle.Text = "SETTLED ON : " + MaskTxt(d.SettledMask)
                + (d.Settle >= 0 ? "   after " + d.Settle + " slices" : "   — never settled within 2000 slices");
            _lStale.Text = StaleVerdict(d);
            // Green only when the reading settled and both the pre and post reads equal the
            // settled mask. Otherwise red.
            _lStale.ForeColor = d.Settle >= 0 && d.PreMask == d.SettledMask && d.PostMask == d.SettledMask ? Theme.Green : Theme.Red;
            _lHb.Text = "probe heartbeat " + d.Heartbeat + (d.Ok ? "" : "   (no answer from the board)");
            _lVerdict.Text = Verdict(n);
        }
        string MaskTxt(int mask)
        {
            // A negative mask means no value yet and shows as a dash.
            if (mask < 0) return "—";
            var parts = new List<string>();
            for (int i = 0; i < _axis.Length; i++)
                parts.Add(HelmSettings.AxisNames[_axis[i]] + "=" + ((mask >> i) & 1));
            return string.Join("  ", parts.ToArray());
        }
        string StaleVerdict(SwitchProbeData d)
        {
            // Checks run in order: never settled, then post still wrong, then only pre wrong. So a
            // wrong post read wins over a wrong pre read.
            if (d.SettledMask < 0 || d.PreMask < 0) return "";
            if (d.Settle < 0) return "The reading NEVER settled — the home inputs are unstable on their own, with the machine standing still.";
            if (d.PostMask != d.SettledMask) return "STALE: even after one WaitNextTimeSlice the read was still wrong. Seek() trusts exactly this read — that is the bug.";
            if (d.PreMask != d.SettledMask) return "The very first read (before any WaitNextTimeSlice) was stale, but one slice was enough to fix it.";
            return "First reads were already correct — staleness is NOT the problem, so polarity is.";
        }
        string Verdict(int n)
        {
            var sb = new StringBuilder();
            // level takes the first marked row's value, and disagree is set when any later marked
            // row differs from it. Unmarked rows are skipped.
            int marked = 0, level = -1;
            bool disagree = false;
            for (int i = 0; i < n; i++)
            {
                if (_markLevel[i] < 0) continue;
                marked++;
                if (level < 0) level = _markLevel[i];
                else if (level != _markLevel[i]) disagree = true;
            }
            for (int i = 0; i < n; i++)
            {
                string name = HelmSettings.AxisNames[_axis[i]];
                if (_markLevel[i] < 0)
                    sb.AppendLine(name + ": not marked yet — sit the axis on its switch and press MARK.");
                else
                    sb.AppendLine(name + ": at-sensor level = " + _markLevel[i] + "  →  this switch is ACTIVE " + (_markLevel[i] == 0 ? "LOW" : "HIGH") + ".");
            }
            // With no marks, only the per-axis lines are returned.
            if (marked == 0) return sb.ToString();
            if (disagree)
            {
                sb.AppendLine("The axes DISAGREE. TorveFen has one global SWITCH ACTIVE LOW for all axes, so it cannot");
                sb.AppendLine("serve both — the sensors need to be wired/configured to match before homing can work.");
                return sb.ToString();
            }
            // For example, if every marked row recorded 0, the switches are active low. If
            // HomeSwitchActiveLow is already true, that is reported as a match.
            bool activeLow = level == 0;
            sb.AppendLine(activeLow ? "→ SWITCH ACTIVE LOW should be ON." : "→ SWITCH ACTIVE LOW should be OFF (active high).");
            sb.Append(activeLow == _cfg.HomeSwitchActiveLow
                ? "   That MATCHES the current setting — polarity is not the fault."
                : "   The current setting is the OPPOSITE — this is the fault. Set it on the HOMING tab and save.");
            return sb.ToString();
        }
    }
}
