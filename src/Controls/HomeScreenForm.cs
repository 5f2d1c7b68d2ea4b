/*
 * Home screen: the constructor builds, once, a status card, a recent-programs list, a six-button
 * navigation grid and a license/about footer, all sized in design units. Each show runs
 * RefreshContent, which updates the status, rebuilds the recent list and, the first time only,
 * starts license evaluation. The 500 ms tick refreshes only the status values. Machine data, the
 * current file, loading and tab switching all arrive as delegates, so the screen reads state and
 * hands actions back to the owner. License work runs on thread-pool threads, shares _lm and _licSt
 * with the UI thread, and routes label updates back through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using TorveFen.Licensing;

namespace TorveFen.Controls
{
    /// <summary>
    /// The landing screen: machine status at a glance (no scrolling), a GO TO grid onto the other screens,
    /// and a recent-programs list with an explicit LOAD button. Status refreshes on a timer only while the
    /// screen is visible, so it costs nothing otherwise; the recent list builds when the screen is shown.
    /// Nothing here moves the machine.
    /// </summary>
    public sealed class HomeScreenForm : FeatureScreenBase
    {
        private readonly HelmSettings _cfg;
        private readonly FixtureLibrary _fixLib;
        private readonly Func<MachineSnapshot> _snap;
        private readonly Func<string> _currentFile;
        private readonly Action<string> _loadFile;
        private readonly Action<string> _openTab;

        /// <summary>
        /// These are the value labels in the status card; BuildUi assigns them and UpdateStatus
        /// rewrites them through SetLabel.
        /// </summary>
        private HelmButton _valConn, _valState, _valHomed, _valFixture, _valTool, _valProg, _licLbl;
        private Panel _recentPanel;

        /// <summary>
        /// This flag is read and set only on the UI thread, so license evaluation is queued at most
        /// once for the life of the form.
        /// </summary>
        private bool _licStarted;
        /// <summary>
        /// Volatile because worker threads write these fields while the UI thread reads them.
        /// </summary>
        private volatile LicenseManager _lm;
        private volatile LicenseStatus _licSt;

        public HomeScreenForm(Form owner, HelmSettings cfg, FixtureLibrary fixLib, Func<MachineSnapshot> snap,
                              Func<string> currentFile, Action<string> loadFile, Action<string> openTab,
                              Rectangle screenBounds, Action<string> log)
            : base("HOME", "machine overview — nothing on this screen moves the machine", screenBounds, log, 500)
        {
            _cfg = cfg; _fixLib = fixLib; _snap = snap; _currentFile = currentFile; _loadFile = loadFile; _openTab = openTab;
            BuildUi();
            // Runs after BuildUi, so every control created there is already in the tree it is
            // given.
            TouchInput.EnableTree(this);
        }

        private void BuildUi()
        {
            double gotoW = 240, statusW = 430, statusH = 384;
            // The status card sits on the left, the GO TO column on the right, and the recent list
            // fills the gap between them. Example with DW 1600 and DH 900: recentX = 464, recentW
            // = 1600 − 464 − 240 − 34 = 862, and recentH = 854.
            double recentX = 18 + statusW + 16, recentW = DW - recentX - gotoW - 34, recentH = DH - 46;

            // Machine status card.
            Panel card = new Panel { BackColor = Theme.BgPanelDeep, Bounds = new Rectangle(S(18), S(56), S(statusW), S(statusH)) };
            card.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Theme.Seam)) e.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1);
            };
            Controls.Add(card);
            Lbl("MACHINE STATUS", 16, 12, 240, 22, 11, Theme.TextLabel, 700, 1.5f, HAlign.Left, false, card);

            string[] rows = { "CONNECTION", "STATE", "HOMED", "FIXTURE", "TOOL", "PROGRAM" };
            HelmButton[] vals = new HelmButton[rows.Length];
            for (int i = 0; i < rows.Length; i++)
            {
                // Rows start at 46 and are spaced 54 units apart; the sixth value ends at 46 +
                // 5·54 + 36 = 352, inside the card's 384-unit height.
                double y = 46 + i * 54;
                Lbl(rows[i], 16, y + 8, 118, 20, 10, Theme.TextLabel, 700, 1.2f, HAlign.Left, false, card);
                vals[i] = Lbl("—", 140, y, statusW - 156, 36, 15, Theme.TextPrimary, 500, 0.5f, HAlign.Left, true, card);
            }
            // The order of the rows array decides which label each field receives.
            _valConn = vals[0]; _valState = vals[1]; _valHomed = vals[2]; _valFixture = vals[3]; _valTool = vals[4]; _valProg = vals[5];

            // Recent programs panel.
            Lbl("RECENT PROGRAMS", recentX, 60, 300, 22, 11, Theme.TextLabel, 700, 1.5f, HAlign.Left, false, null);
            // The list starts at y 88 and is recentH − 100 tall, so it ends 12 units above the
            // footer line drawn at recentH.
            _recentPanel = MakeListPanel(recentX, 88, recentW, recentH - 88 - 12);

            // GO TO grid.
            double gx = DW - gotoW - 18;
            Lbl("GO TO", gx, 60, gotoW, 22, 11, Theme.TextLabel, 700, 1.5f, HAlign.Left, false, null);
            string[] names = { "FILES", "PARTS", "TOOLS", "MACROS", "PENDANT", "SETTINGS" };
            Glyph[] icons = { Glyph.Files, Glyph.Parts, Glyph.Tools, Glyph.Macros, Glyph.Control, Glyph.Settings };
            for (int i = 0; i < names.Length; i++)
            {
                // Declared inside the loop body, so each click handler captures its own name
                // rather than the shared loop index.
                string label = names[i];
                HelmButton b = new HelmButton
                {
                    Text = label, Icon = icons[i], IconSize = 17f, IconColor = Theme.Amber,
                    Weight = 700, SpacingEm = 2f, TextPx = 12 * _ux, Ux = _ux,
                    BackColor = Theme.BgPanel, BackN = Theme.BgControl, BackH = Theme.BgControlHover,
                    TextN = Theme.TextSecondary, TextH = Theme.TextPrimary, BorderN = Theme.BorderCol2, BorderH = Theme.BorderCol,
                    Bounds = new Rectangle(S(gx), S(88 + i * 74), S(gotoW), S(64))
                };
                // The button text itself is passed as the tab name.
                b.Click += delegate { _openTab(label); };
                Controls.Add(b);
            }

            // License line with the LICENSE and ABOUT buttons along the bottom.
            _licLbl = Lbl("", 18, recentH, DW - 430, 26, 10, Theme.TextMutedC, 400, 0.5f, HAlign.Left);
            HelmButton licBtn = new HelmButton
            {
                Text = "LICENSE", Weight = 700, SpacingEm = 1.2f, TextPx = 10.5f * _ux, Ux = _ux,
                BackColor = BackColor, BackN = Theme.BgControl, BackH = Theme.BgControlHover,
                TextN = Theme.TextSecondary, TextH = Theme.TextPrimary, BorderN = Theme.BorderCol2, BorderH = Theme.BorderCol2,
                Bounds = new Rectangle(S(DW - 400), S(recentH - 6), S(150), S(34))
            };
            licBtn.Click += delegate { ShowLicense(); };
            Controls.Add(licBtn);

            HelmButton aboutBtn = new HelmButton
            {
                Text = "ABOUT · HELP", Weight = 700, SpacingEm = 1.2f, TextPx = 10.5f * _ux, Ux = _ux,
                BackColor = BackColor, BackN = Theme.BgControl, BackH = Theme.BgControlHover,
                TextN = Theme.TextSecondary, TextH = Theme.TextPrimary, BorderN = Theme.BorderCol2, BorderH = Theme.BorderCol2,
                Bounds = new Rectangle(S(DW - 230), S(recentH - 6), S(150), S(34))
            };
            aboutBtn.Click += delegate { ShowAbout(); };
            Controls.Add(aboutBtn);
        }

        private void ShowAbout()
        {
            HelmDialog.Alert(this, "TORVEFEN — ABOUT",
                "TorveFen " + Updating.AppVersion.Display + " — the helm of your machine",
                "Built on the Dynomotion KMotion libraries, redistributed and relied upon with the written permission of Alex Marlow / Dynomotion — thank you. " +
                "Runs on KFLOP and Kogna motion controllers.\n\n" +
                "Fonts: Barlow and Oswald (SIL Open Font License).\n" +
                "Community: the Dynomotion forum is the place for controller questions.\n\n" +
                "QUICK REFERENCE\n" +
                "· Jog: hold a pad arrow or deflect a stick — release stops motion (dead-man)\n" +
                "· Viewer: drag = orbit · right-drag = pan · wheel = zoom · tap = set pivot\n" +
                "  · double-tap = reset pivot · ViewCube faces/corners snap views\n" +
                "· E-STOP and STOP fire through ANY touch or open card\n" +
                "· MDI: one G-code line, ENTER runs it · ↑/↓ recall history\n" +
                "· Pendant: enable in the ini, open http://<this-pc>:8181 on the phone, pair with the panel code",
                HelmDialog.Tone.Confirm);
        }

        /// <summary>
        /// Status updates first, so the card is current when the screen appears; the license step
        /// only queues background work.
        /// </summary>
        protected override void RefreshContent()
        {
            UpdateStatus();
            RebuildRecent();
            EvaluateLicenseOnce();
        }

        /// <summary>
        /// The recent list is not rebuilt on ticks; it changes only when the screen is shown again.
        /// </summary>
        protected override void OnTick()
        {
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            MachineSnapshot snap = null;
            // A throwing snapshot delegate leaves snap null, which each section below treats as
            // offline or unknown.
            try { snap = _snap(); } catch { }
            bool connected = snap != null && snap.Connected;

            SetLabel(_valConn, connected ? "CONNECTED" : "OFFLINE", connected ? Theme.RunGreenLight : Theme.RedSoft);

            // STATE: the single most useful word for staff.
            string state; Color stateCol;
            // The first matching case wins; for example, homing while the spindle runs shows
            // HOMING.
            if (!connected) { state = "OFFLINE"; stateCol = Theme.RedSoft; }
            else if (snap.HomingActive) { state = "HOMING"; stateCol = Theme.AmberBright; }
            else if (snap.StopImmediateState > 0) { state = "FEED HOLD"; stateCol = Theme.AmberBright; }
            else if (snap.SpindleOn) { state = "SPINDLE ON"; stateCol = Theme.RunGreenLight; }
            else { state = "ON-LINE"; stateCol = Theme.TextPrimary; }
            SetLabel(_valState, state, stateCol);

            // HOMED: one word per configured axis; partial homing shows exactly which axes went.
            string homed; Color homedCol;
            // Without homing configured, a dash is shown whatever the snapshot says.
            if (!_cfg.HomingConfigured) { homed = "—"; homedCol = Theme.TextFaint; }
            else if (snap == null) { homed = "—"; homedCol = Theme.TextFaint; }
            else
            {
                string got = "";
                bool allOk = true;
                bool anyConfigured = false;
                // The loop is capped by both ActiveAxes and MaxAxes.
                for (int i = 0; i < _cfg.ActiveAxes && i < HelmSettings.MaxAxes; i++)
                {
                    if (!_cfg.AxisHomeConfigured(i)) continue;
                    anyConfigured = true;
                    // Example: axes 0 and 2 are configured and homed, and axis 1 is configured but
                    // not homed. The text lists the names of axes 0 and 2, separated by a space,
                    // and allOk false colours it amber.
                    if (snap.Homed[i]) got += (got.Length > 0 ? " " : "") + HelmSettings.AxisNames[i];
                    else allOk = false;
                }
                // A dash means no active axis has homing configured; NOT HOMED means configured
                // axes exist but none is homed.
                if (!anyConfigured) { homed = "—"; homedCol = Theme.TextFaint; }
                else if (got.Length == 0) { homed = "NOT HOMED"; homedCol = Theme.AmberBright; }
                else { homed = got; homedCol = allOk ? Theme.RunGreenLight : Theme.AmberBright; }
            }
            SetLabel(_valHomed, homed, homedCol);

            // FIXTURE: "G54  Main op" — the fixture name when the library has one for that slot.
            string fixText = "—"; Color fixCol = Theme.TextFaint;
            // Indices 1–6 use FixtureLibrary.GName, plus the library name when one is set. Higher
            // indices show as G59.n, so 8 becomes "G59.2". Zero or below leaves the dash.
            if (snap != null && snap.FixtureIndex >= 1)
            {
                if (snap.FixtureIndex <= 6)
                {
                    fixText = FixtureLibrary.GName(snap.FixtureIndex);
                    FixtureEntry fe = _fixLib != null ? _fixLib.Get(snap.FixtureIndex) : null;
                    if (fe != null && fe.Name.Length > 0) fixText += "  ·  " + fe.Name;
                }
                else fixText = "G59." + (snap.FixtureIndex - 6);
                fixCol = Theme.TextPrimary;
            }
            SetLabel(_valFixture, fixText, fixCol);

            // The slot is formatted with the invariant culture; zero or below shows a dash.
            SetLabel(_valTool, snap != null && snap.ToolSlot > 0 ? "T" + snap.ToolSlot.ToString(System.Globalization.CultureInfo.InvariantCulture) : "—",
                snap != null && snap.ToolSlot > 0 ? Theme.TextPrimary : Theme.TextFaint);

            string cur = null;
            try { cur = _currentFile(); } catch { }
            bool hasProg = !string.IsNullOrEmpty(cur);
            // Only the file name is shown, without its directory.
            SetLabel(_valProg, hasProg ? Path.GetFileName(cur) : "none loaded", hasProg ? Theme.TextPrimary : Theme.TextFaint);
        }

        private void RebuildRecent()
        {
            // Items are collected in priority order: the loaded file first, then for each fixture
            // 1–6 its last-selected program followed by its program list.
            List<RecentItem> items = new List<RecentItem>();
            // Keys are full paths compared case-insensitively. The same file reached by different
            // relative paths or casing appears once, with the label and location it had when first
            // added.
            Dictionary<string, bool> seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            Action<string, string, string, Color> add = delegate(string path, string label, string where, Color bar)
            {
                // Missing files are skipped silently, so the list reflects only files that exist
                // when the screen is shown.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
                string key;
                // GetFullPath can throw on a malformed path; in that case the raw string serves as
                // the key.
                try { key = Path.GetFullPath(path); } catch { key = path; }
                if (seen.ContainsKey(key)) return;
                seen[key] = true;
                items.Add(new RecentItem { Path = path, Label = label, Where = where, Bar = bar });
            };

            string cur = null;
            try { cur = _currentFile(); } catch { }
            if (!string.IsNullOrEmpty(cur)) add(cur, Path.GetFileNameWithoutExtension(cur), "LOADED NOW", Theme.RunGreen);

            if (_fixLib != null)
            {
                // One entry per (fixture, program). Each fixture's last selected program comes first, under
                // its library label when it has one; duplicates collapse to their first entry.
                for (int g = 1; g <= 6; g++)
                {
                    FixtureEntry fe = _fixLib.Get(g);
                    if (fe == null) continue;
                    // A colour hex that fails to parse falls back to amber.
                    Color bar; try { bar = Theme.FromHex(_fixLib.ColorHexOf(g)); } catch { bar = Theme.Amber; }
                    string where = FixtureLibrary.GName(g) + (fe.Name.Length > 0 ? " · " + fe.Name : "");
                    if (fe.LastSelected.Length > 0)
                    {
                        // The label is the matching program's label when LastSelected appears in
                        // Programs; otherwise it is the file name without its extension.
                        string shown = fe.LastSelected;
                        foreach (FixtureProgram up in fe.Programs)
                        {
                            if (string.Equals(up.Path, fe.LastSelected, StringComparison.OrdinalIgnoreCase)) { shown = up.Label; break; }
                        }
                        if (shown == fe.LastSelected) shown = Path.GetFileNameWithoutExtension(fe.LastSelected);
                        add(fe.LastSelected, shown, where, bar);
                    }
                    // If the last-selected file also appears in Programs, the seen check drops
                    // this second copy.
                    foreach (FixtureProgram p in fe.Programs) add(p.Path, p.Label, where, bar);
                }
            }

            // Only the first 40 items in priority order are kept.
            if (items.Count > 40) items.RemoveRange(40, items.Count - 40);

            _recentPanel.SuspendLayout();
            // Iterates in reverse because disposing a child control removes it from its parent's
            // Controls, which shifts the later indices.
            for (int n = _recentPanel.Controls.Count - 1; n >= 0; n--) _recentPanel.Controls[n].Dispose();
            _recentPanel.Controls.Clear();
            // Resets scrolling so the rebuilt list starts at the top.
            _recentPanel.AutoScrollPosition = new Point(0, 0);
            if (items.Count == 0)
            {
                HelmButton none = new HelmButton
                {
                    Text = "No recent programs yet — load a file from FILES\nor add programs to a fixture library.",
                    IsLabel = true, Align = HAlign.Center,
                    TextN = Theme.TextMutedC, TextH = Theme.TextMutedC, BackN = Color.Empty, BackColor = Theme.BgPanelDeep, Weight = 500, SpacingEm = 0.3f,
                    TextPx = 11 * _ux, Ux = _ux, BorderPx = 0, Bounds = new Rectangle(0, S(20), _recentPanel.ClientSize.Width, S(64))
                };
                _recentPanel.Controls.Add(none);
                _recentPanel.ResumeLayout();
                TouchInput.EnableTree(_recentPanel);
                return;
            }
            int rh = S(52);
            // Decided before any rows are added. At _ux 1.2, rh is 62, so 20 items need 1240 px;
            // on a 900-pixel panel the scrollbar width is subtracted so rows do not run under it.
            bool scrolls = items.Count * rh > _recentPanel.ClientSize.Height;
            int w = _recentPanel.ClientSize.Width - (scrolls ? SystemInformation.VerticalScrollBarWidth : 0);
            // LOAD sits 8 units inside the row's right edge and is centred vertically. RightPadPx
            // = btnW + S(10) keeps the row's text and columns to the left of it.
            int btnW = S(84), btnH = S(36);
            for (int i = 0; i < items.Count; i++)
            {
                RecentItem it = items[i];
                ListRow row = new ListRow
                {
                    Ux = _ux, Primary = it.Label, Sub = Path.GetFileName(it.Path), Col2 = it.Where, Col2W = 190,
                    BarColor = it.Bar, Alt = (i & 1) == 1, RightPadPx = btnW + S(10),
                    Bounds = new Rectangle(0, i * rh, w, rh)
                };
                HelmButton load = new HelmButton
                {
                    Text = "LOAD", Weight = 700, SpacingEm = 1f, TextPx = 10 * _ux, Ux = _ux,
                    BackColor = Theme.BgPanelDeep, BackN = Theme.Over(Theme.BgPanelDeep, Theme.RunGreen, 0.14),
                    BackH = Theme.Over(Theme.BgPanelDeep, Theme.RunGreen, 0.22), TextN = Theme.RunGreenLight, TextH = Theme.RunGreenLight,
                    BorderN = Theme.Over(Theme.BgPanelDeep, Theme.RunGreen, 0.45),
                    Bounds = new Rectangle(w - btnW - S(8), (rh - btnH) / 2, btnW, btnH)
                };
                // Copied to a per-iteration local, so each LOAD button loads its own file.
                string path = it.Path;
                load.Click += delegate { _loadFile(path); };
                row.Controls.Add(load);
                _recentPanel.Controls.Add(row);
            }
            _recentPanel.ResumeLayout();
            TouchInput.EnableTree(_recentPanel);
        }

        // --- Online license --------------------------------------------------
        // Evaluated once, on a worker thread, the first time the screen is shown.

        private void EvaluateLicenseOnce()
        {
            if (_licStarted) return;
            _licStarted = true;
            // The worker uses these captured copies instead of reading _log and _cfg from another
            // thread.
            Action<string> log = _log;
            string dataDir = _cfg.DataDir;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                try
                {
                    LicenseManager lm = new LicenseManager(dataDir, log);
                    // RevalidateIfDue runs before Evaluate, and _lm is published only when the
                    // constructor and the revalidation both succeed.
                    lm.RevalidateIfDue();
                    _lm = lm;
                    _licSt = lm.Evaluate();
                }
                catch (Exception ex) { log("home: license evaluate failed: " + ex.Message); }
                // Runs even after a failure; ShowLicenseLine returns early while _licSt is still
                // null.
                ShowLicenseLine();
            });
        }

        private void ShowLicenseLine()
        {
            // Reads the volatile field once, so the null check and the message use the same status
            // object.
            LicenseStatus st = _licSt;
            if (st == null || string.IsNullOrEmpty(st.Message)) return;
            try
            {
                // BeginInvoke needs a window handle, so the update is dropped if the form is
                // disposed or not yet created. Exceptions from disposal racing this call are
                // swallowed.
                if (!IsDisposed && IsHandleCreated)
                    BeginInvoke(new Action(delegate { SetLabel(_licLbl, st.Message, Theme.TextMutedC); }));
            }
            catch { }
        }

        private void ShowLicense()
        {
            try
            {
                // Reuses the manager from the background evaluation, or creates one here if that
                // has not finished. Storing it lets later evaluations share the same instance.
                LicenseManager lm = _lm;
                if (lm == null) lm = new LicenseManager(_cfg.DataDir, _log);
                _lm = lm;
                // _licSt may still be null here if the first evaluation is still running.
                using (LicenseForm dlg = new LicenseForm(lm, _licSt, Bounds, _log))
                    dlg.ShowDialog(this);
                // Refresh the footer line once the dialog has closed.
                System.Threading.ThreadPool.QueueUserWorkItem(delegate(object state)
                {
                    // Re-evaluates off the UI thread after the dialog closes, then updates the
                    // footer through ShowLicenseLine.
                    try { _licSt = lm.Evaluate(); }
                    catch (Exception ex) { _log("home: license refresh: " + ex.Message); }
                    ShowLicenseLine();
                });
            }
            catch (Exception ex)
            {
                _log("home: license dialog failed: " + ex.Message);
                // A dialog failure is logged and reported in a warning alert instead of
                // propagating.
                HelmDialog.Alert(this, "LICENSE", "The license dialog could not be opened",
                    "This does not affect the machine — everything keeps running. Details: " + ex.Message,
                    HelmDialog.Tone.Warn);
            }
        }

        /// <summary>
        /// Holds one collected entry until the rows are built.
        /// </summary>
        private sealed class RecentItem
        {
            public string Path, Label, Where;
            public Color Bar;
        }
    }
}
