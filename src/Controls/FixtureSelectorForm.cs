/*
 * A borderless modal dialog for choosing one of six work-coordinate fixtures. In it the operator
 * can name the fixture, manage the G-code programs stored for it, and then switch to it, load a
 * program or ask to edit offsets. Pick sizes the dialog from the owner window, shows it modally
 * and returns the FixturePickResult that a button fills in before closing. _selected is the shared
 * state: SelectFixture commits the previous name, repaints the tiles and reloads the name box and
 * program list, and every library call acts on it. TextPrompt is a separate one-line modal input
 * used to label programs.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// Work-coordinate-system selector.  Holds the six G54-G59 fixtures (each
    /// with its own X/Y/Z offsets) plus each one's stored G-code programs.
    /// </summary>
    public sealed class FixtureSelectorForm : Form
    {
        /// <summary>
        /// Store of per-fixture names, programs, last-picked paths and tile colours. The state
        /// methods tolerate null here, and then show empty names and only the placeholder program.
        /// </summary>
        private readonly FixtureLibrary _lib;
        /// <summary>
        /// Scale factor, at least 0.6. S multiplies every design-unit coordinate by it.
        /// </summary>
        private readonly float _ux;
        /// <summary>
        /// True while a program runs. It disables switching and loading, and it picks the amber
        /// footer note.
        /// </summary>
        private readonly bool _locked;
        /// <summary>
        /// Kept unclamped, so an out-of-range value leaves no tile marked ACTIVE and keeps SWITCH
        /// enabled for every tile.
        /// </summary>
        private readonly int _active;              // fixture currently enabled
        /// <summary>
        /// Returns a fixture's X/Y/Z offsets in millimetres. PaintTile reads indexes 0 to 2 and
        /// swallows anything this throws.
        /// </summary>
        private readonly Func<int, double[]> _offsetsMm;

        /// <summary>
        /// Clamped to 1..6, because _tiles is indexed by fixture minus one.
        /// </summary>
        private int _selected;                    // fixture 1..6 being edited

        private readonly HelmButton[] _tiles = new HelmButton[6];
        private DarkTextBox _nameBox;
        private ComboBox _progCombo;
        private HelmButton _btnSwitch, _btnLoad, _lblCount;

        /// <summary>
        /// Filled just before closing. Switch sets Fixture, load sets Fixture and LoadPath, and the
        /// offsets button sets EditOffsets. Any other close leaves it as constructed.
        /// </summary>
        public readonly FixturePickResult Result = new FixturePickResult();

        /// <summary>
        /// BuildUi must run before SelectFixture, because SelectFixture writes into the controls it
        /// creates. _selected is set first so that SelectFixture(_selected) sees no change and
        /// skips CommitName; otherwise the still-empty name box would overwrite the stored name.
        /// </summary>
        private FixtureSelectorForm(int current, Func<int, double[]> offsetsMm, bool locked, FixtureLibrary lib, float ux)
        {
            _ux = Math.Max(0.6f, ux);
            _locked = locked;
            _active = current;
            _offsetsMm = offsetsMm;
            _lib = lib;
            // For example, current 0 edits fixture 1 and current 9 edits fixture 6.
            _selected = Math.Max(1, Math.Min(6, current));

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = Theme.BgPanel;
            DoubleBuffered = true;
            KeyPreview = true;
            // The layout is 640 by 492 design units; at ux 1.25 this becomes 800 by 615 pixels.
            ClientSize = new Size(S(640), S(492));
            // KeyPreview lets the form see Escape even while the name box or combo has focus.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            // Committing on close saves a name that was typed but never left the box.
            FormClosing += (s, e) => CommitName();

            BuildUi();
            SelectFixture(_selected);
            TouchInput.EnableTree(this);
        }

        /// <summary>
        /// Math.Round rounds halves to even, so 18 at ux 1.25 gives 22.5, which becomes 22. Each
        /// coordinate is rounded on its own, so adjacent edges can drift by a pixel.
        /// </summary>
        private int S(double v) { return (int)Math.Round(v * _ux); }

        // ---- UI construction --------------------------------------------

        private HelmButton Lbl(string text, double x, double y, double w, double h, float px, Color col, int weight, float sp)
        {
            // A HelmButton used as a static label. Its normal and hover text colours match, so
            // hovering shows no change.
            var l = new HelmButton
            {
                Text = text, IsLabel = true, Align = HAlign.Left,
                TextN = col, TextH = col, BackN = Color.Empty, BackColor = Theme.BgPanel,
                Weight = weight, SpacingEm = sp, TextPx = px * _ux, Ux = _ux, BorderPx = 0,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            Controls.Add(l);
            return l;
        }

        private void BuildUi()
        {
            // This is already scaled, so the close button sits S(44) in from the right edge at any
            // scale.
            int W = ClientSize.Width;

            // Header
            Lbl("WORK COORDINATE SYSTEM", 18, 12, 380, 24, 13f, Theme.TextPrimary, 700, 2f);

            var btnClose = new HelmButton
            {
                Text = "", Icon = Glyph.Close, IconSize = 14f,
                TextN = Theme.TextMutedC, TextH = Theme.TextPrimary,
                BackN = Color.Empty, BackH = Theme.BgControl, BackColor = Theme.BgPanel,
                Weight = 700, SpacingEm = 0f, TextPx = 14f * _ux, Ux = _ux, BorderPx = 0,
                Bounds = new Rectangle(W - S(44), S(8), S(32), S(32))
            };
            btnClose.Click += delegate { Close(); };
            Controls.Add(btnClose);

            // Fixture tiles — a 3+3 grid.
            int tileW = S(194), tileH = S(84), gap = S(8), left = S(18), top = S(48);
            // Fixtures 1 to 3 fill the top row and 4 to 6 the bottom. Fixture 5 gives col 1, row
            // 1, at design x 18 + 202 = 220 and y 48 + 92 = 140. The grid ends at design y 224,
            // above the name row at 238.
            for (int f = 1; f <= 6; f++)
            {
                // The for variable is one variable shared across iterations. Capturing it would
                // make every tile select 7, so each click handler captures this per-iteration
                // copy.
                int fi = f;
                int col = (f - 1) % 3, row = (f - 1) / 3;
                var t = new HelmButton
                {
                    UseOswald = true, Weight = 600, SpacingEm = 0.5f,
                    TextPx = 17f * _ux, Ux = _ux, SubPx = 10f,
                    BackColor = Theme.BgPanel,
                    Bounds = new Rectangle(left + col * (tileW + gap), top + row * (tileH + gap), tileW, tileH)
                };
                t.Click += delegate { SelectFixture(fi); };
                Controls.Add(t);
                _tiles[f - 1] = t;
            }

            // The selected fixture's editable name.
            int nameRowY = 238;                                // below the tile grid
            Lbl("FIXTURE NAME", 18, nameRowY + 6, 110, 24, 11f, Theme.TextLabel, 700, 1.5f);
            _nameBox = new DarkTextBox { Ux = _ux, TextAlign = HorizontalAlignment.Left };
            _nameBox.SetFontPx(14f * _ux);
            _nameBox.Bounds = new Rectangle(S(136), nameRowY > 0 ? S(nameRowY) : 0, S(266), S(36));
            // Leaving the box saves the name at once, so the tile subtitle updates without
            // closing.
            _nameBox.Leave += delegate { CommitName(); };
            Controls.Add(_nameBox);
            Lbl("shown on the tile — e.g. \"Sign blanks\"", 412, nameRowY + 6, 210, 24, 10f, Theme.TextMutedC, 400, 0.3f);

            // G-code programs stored for the selected fixture.
            int progRowY = nameRowY + 46;
            Lbl("G-CODE", 18, progRowY + 8, 110, 24, 11f, Theme.TextLabel, 700, 1.5f);
            _progCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Theme.BgPanelDeep, ForeColor = Theme.TextPrimary,
                Font = Theme.OswaldPx(13f * _ux, 500, false),
                DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = S(26),
                Bounds = new Rectangle(S(136), S(progRowY), S(266), S(36))
            };
            _progCombo.DrawItem += DrawComboItem;
            // This also fires when RefreshPrograms sets SelectedIndex, which just re-stores the
            // same path. The placeholder item has no program, so nothing is recorded for it.
            _progCombo.SelectedIndexChanged += delegate
            {
                ProgItem pi = _progCombo.SelectedItem as ProgItem;
                if (pi != null && pi.P != null)
                {
                    // Remember the pick per fixture so reopening this dialog
                    // preselects it.
                    _lib.SetLastSelected(_selected, pi.P.Path);
                }
                UpdateButtons();
            };
            Controls.Add(_progCombo);

            // Add, rename and delete all act on the fixture in _selected and on the current combo
            // item.
            var btnAdd = Btn("ADD FILE…", 412, progRowY, 100, 36, false);
            btnAdd.Click += delegate { DoAddFile(); };
            var btnRen = Btn("RENAME", 518, progRowY, 50, 36, false);
            btnRen.TextPx = 9f * _ux;
            btnRen.Click += delegate { DoRename(); };
            var btnDel = Btn("", 574, progRowY, 48, 36, false);
            btnDel.Icon = Glyph.Close; btnDel.IconSize = 14f; btnDel.TextN = Theme.RedSoft;
            btnDel.Click += delegate { DoRemove(); };

            int progBtnRowY = progRowY + 46;
            // Its enabled state is set only by UpdateButtons, which needs a real program and an
            // unlocked machine.
            _btnLoad = Btn("LOAD TO CONTROL", 136, progBtnRowY, 266, 36, false);
            _btnLoad.BackN = Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.14);
            _btnLoad.BackH = Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.22);
            _btnLoad.TextN = Theme.RunGreenLight; _btnLoad.TextH = Theme.RunGreenLight;
            _btnLoad.BorderN = Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.45);
            _btnLoad.BorderH = Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.6);
            _btnLoad.Click += delegate { DoLoad(); };
            var btnOffsets = Btn("EDIT OFFSETS…", 412, progBtnRowY, 210, 36, false);
            // Only EditOffsets is set here, so the caller decides what to open and Fixture stays
            // as constructed.
            btnOffsets.Click += delegate { Result.EditOffsets = true; Close(); };

            int countRowY = progBtnRowY + 44;
            // An empty label that RefreshPrograms fills with the program count or a hint.
            _lblCount = Lbl("", 18, countRowY, 590, 20, 10f, Theme.TextMutedC, 400, 0.3f);

            // Footer with the fixture switch.
            int footerY = ClientSize.Height - S(54);
            // The wording and colour depend on _locked, which is fixed for the dialog's lifetime.
            var note = Lbl(_locked ? "Locked while a program is running." : "Switching moves NOTHING —\nthe DRO re-reads the stored origin.",
                18, 0, 290, 40, 10f, _locked ? Theme.Amber : Theme.TextMutedC, 400, 0.3f);
            note.Bounds = new Rectangle(S(18), footerY, S(290), S(40));

            // SWITCH sits right-aligned beside CLOSE. In design units it starts at 640 - 18 - 200
            // - 96 = 326 and ends at 526, leaving an 8-unit gap before CLOSE at 534.
            _btnSwitch = new HelmButton
            {
                Text = "SWITCH", Weight = 700, SpacingEm = 2f,
                TextPx = 12f * _ux, Ux = _ux,
                BackN = Theme.Amber, BackH = Theme.AmberBright,
                TextN = Theme.OnAmber, TextH = Theme.OnAmber, BackColor = Theme.BgPanel,
                Bounds = new Rectangle(ClientSize.Width - S(18) - S(200) - S(96), footerY, S(200), S(40))
            };
            _btnSwitch.Click += delegate { DoSwitch(); };
            Controls.Add(_btnSwitch);

            var btnClose2 = new HelmButton
            {
                Text = "CLOSE", Weight = 700, SpacingEm = 2f, TextPx = 12f * _ux, Ux = _ux,
                BackN = Theme.BgControl, BackH = Theme.BgControlHover,
                TextN = Theme.TextSecondary, TextH = Theme.TextPrimary, BackColor = Theme.BgPanel,
                Bounds = new Rectangle(ClientSize.Width - S(18) - S(88), footerY, S(88), S(40))
            };
            btnClose2.Click += delegate { Close(); };
            Controls.Add(btnClose2);
        }

        /// <summary>
        /// Builds a scaled action button. amber picks a tinted amber look instead of the neutral
        /// control colours; every caller here passes false.
        /// </summary>
        private HelmButton Btn(string text, double x, double y, double w, double h, bool amber)
        {
            var b = new HelmButton
            {
                Text = text, Weight = 700, SpacingEm = 1f, TextPx = 10f * _ux, Ux = _ux,
                BackColor = Theme.BgPanel,
                BackN = amber ? Theme.Over(Theme.BgPanel, Theme.Amber, 0.12) : Theme.BgControl,
                BackH = amber ? Theme.Over(Theme.BgPanel, Theme.Amber, 0.20) : Theme.BgControlHover,
                TextN = amber ? Theme.Amber : Theme.TextSecondary,
                TextH = amber ? Theme.Amber : Theme.TextPrimary,
                BorderN = amber ? Theme.Over(Theme.BgPanel, Theme.Amber, 0.45) : Theme.BorderCol2,
                BorderH = amber ? Theme.Over(Theme.BgPanel, Theme.Amber, 0.55) : Theme.BorderCol,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Owner-draws each combo row. The background is painted even for index -1, the empty edit
        /// area, before returning without text. Long labels end in an ellipsis.
        /// </summary>
        private void DrawComboItem(object sender, DrawItemEventArgs e)
        {
            bool sel = (e.State & DrawItemState.Selected) != 0;
            using (var bg = new SolidBrush(sel ? Theme.BgControlHover : Theme.BgPanelDeep))
                e.Graphics.FillRectangle(bg, e.Bounds);
            if (e.Index < 0) return;
            TextRenderer.DrawText(e.Graphics, _progCombo.Items[e.Index].ToString(), _progCombo.Font,
                new Rectangle(e.Bounds.X + S(6), e.Bounds.Y, e.Bounds.Width - S(8), e.Bounds.Height),
                sel ? Theme.TextPrimary : Theme.TextSecondary,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }

        // ---- State ------------------------------------------------------

        /// <summary>Saves the name the user typed for the selected fixture.</summary>
        private void CommitName()
        {
            // Stores the box text as it stands, even when empty, and repaints only that fixture's
            // tile.
            if (_lib == null) return;
            _lib.SetName(_selected, _nameBox.Text);
            PaintTile(_selected);
        }

        private void SelectFixture(int f)
        {
            if (_selected != f) CommitName();   // keep any pending edit before switching
            _selected = f;
            // All tiles are repainted because the amber selection border moves from the old tile
            // to the new one.
            for (int i = 1; i <= 6; i++) PaintTile(i);

            FixtureEntry e = _lib != null ? _lib.Get(f) : null;
            _nameBox.Text = e != null ? e.Name : "";
            RefreshPrograms();

            // The caption names the target fixture; UpdateButtons then disables it when that
            // fixture is already active.
            _btnSwitch.Text = "SWITCH TO " + FixtureLibrary.GName(f);
            UpdateButtons();
        }

        /// <summary>
        /// Tile content: fixture name, or the fixture's stored X/Y/Z offsets
        /// when it has no name.
        /// </summary>
        private void PaintTile(int f)
        {
            HelmButton t = _tiles[f - 1];
            bool isActive = (f == _active), isSel = (f == _selected);
            FixtureEntry e = _lib != null ? _lib.Get(f) : null;
            string name = e != null ? e.Name : "";

            double[] pos = null;
            // A failing offsets lookup leaves the coordinates blank instead of breaking the
            // dialog.
            try { pos = _offsetsMm(f); } catch { }
            // The invariant culture keeps '.' as the decimal mark. Offsets {12.345, -3, 0.06} show
            // as "X12.3  Y-3  Z0.1".
            string coords = pos == null ? "" : string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "X{0:0.#}  Y{1:0.#}  Z{2:0.#}", pos[0], pos[1], pos[2]);

            t.Text = FixtureLibrary.GName(f) + (isActive ? "  · ACTIVE" : "");
            // Falls back to a single space when there is neither a name nor coordinates.
            t.SubText = name.Length > 0 ? name : (coords.Length > 0 ? coords : " ");
            if (_lib != null) t.LeftBar = Theme.FromHex(_lib.ColorHexOf(f));
            // The active fixture gets an amber tint and amber text. The selected fixture gets a
            // full amber border, and an active tile that is not selected gets a dimmer amber
            // border.
            t.BackN = isActive ? Theme.Over(Theme.BgPanel, Theme.Amber, 0.16) : Theme.BgControl;
            t.BackH = isActive ? Theme.Over(Theme.BgPanel, Theme.Amber, 0.20) : Theme.BgControlHover;
            t.TextN = isActive ? Theme.Amber : Theme.TextSecondary;
            t.TextH = isActive ? Theme.Amber : Theme.TextPrimary;
            t.BorderN = isSel ? Theme.Amber : (isActive ? Theme.Over(Theme.BgPanel, Theme.Amber, 0.55) : Theme.BorderCol2);
            t.BorderH = t.BorderN;
            t.Invalidate();
        }

        /// <summary>
        /// Rebuilds the dropdown for _selected and preselects the program whose path matches the
        /// remembered one, ignoring case. If several match, the last one wins; if none match, the
        /// first row is chosen.
        /// </summary>
        private void RefreshPrograms()
        {
            _progCombo.Items.Clear();
            FixtureEntry e = _lib != null ? _lib.Get(_selected) : null;
            int pick = -1;
            if (e != null)
            {
                for (int i = 0; i < e.Programs.Count; i++)
                {
                    _progCombo.Items.Add(new ProgItem { P = e.Programs[i] });
                    if (string.Equals(e.Programs[i].Path, e.LastSelected, StringComparison.OrdinalIgnoreCase)) pick = i;
                }
            }
            // The placeholder keeps the list non-empty, so SelectedIndex 0 below is always valid.
            if (_progCombo.Items.Count == 0) _progCombo.Items.Add(new ProgItem());
            _progCombo.SelectedIndex = pick >= 0 ? pick : 0;
            _lblCount.Text = (e == null || e.Programs.Count == 0)
                ? "No G-code stored for this fixture yet — ADD FILE copies a program into Data\\Fixtures\\" + FixtureLibrary.GName(_selected)
                : (e.Programs.Count + " program(s) in Data\\Fixtures\\" + FixtureLibrary.GName(_selected)
                    + " — the dropdown pick is remembered per fixture");
            _lblCount.Invalidate();
        }

        /// <summary>
        /// Wraps one stored program for the dropdown. A null P marks the "no G-code stored"
        /// placeholder row.
        /// </summary>
        private sealed class ProgItem
        {
            public FixtureProgram P;
            public override string ToString()
            {
                return P != null
                    ? (P.Label + "   ·   " + Path.GetFileName(P.Path))
                    : "— no G-code stored —";
            }
        }

        /// <summary>
        /// Returns null for the placeholder, so rename, remove and load all skip it.
        /// </summary>
        private ProgItem SelectedProgram()
        {
            ProgItem pi = _progCombo.SelectedItem as ProgItem;
            if (pi == null || pi.P == null) return null;
            return pi;
        }

        private void UpdateButtons()
        {
            // Switching is offered only when unlocked and the edited fixture is not already
            // active.
            bool canSwitch = !_locked && _selected != _active;
            _btnSwitch.Enabled = canSwitch;
            _btnLoad.Enabled = !_locked && SelectedProgram() != null;
        }

        /// <summary>
        /// The steps are: choose a file, name it (pre-filled with the file name without its
        /// extension), then ask the library to add it. Cancelling either dialog stops without
        /// changes.
        /// </summary>
        private void DoAddFile()
        {
            if (_lib == null) return;
            using (var dlg = new OpenFileDialog())
            {
                dlg.Filter = "G-code files (*.ngc;*.nc;*.tap;*.txt)|*.ngc;*.nc;*.tap;*.txt|All files (*.*)|*.*";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                string label = TextPrompt.Show(this, _ux, "PROGRAM NAME",
                    "Friendly name for this program (shown in the dropdown):",
                    Path.GetFileNameWithoutExtension(dlg.FileName));
                if (label == null) return;                       // cancelled

                string err;
                _lib.AddProgram(_selected, dlg.FileName, label, out err);
                // The library reports failure through err. The list is refreshed either way, so it
                // shows whatever was actually stored.
                if (err != null)
                    HelmDialog.Alert(this, "TORVEFEN — FIXTURE G-CODE", "Upload failed", err, HelmDialog.Tone.Warn);
                RefreshPrograms();
            }
        }

        private void DoRename()
        {
            ProgItem sel = SelectedProgram();
            if (sel == null || _lib == null) return;
            string label = TextPrompt.Show(this, _ux, "PROGRAM NAME", "New name for \"" + sel.P.Label + "\":", sel.P.Label);
            // A blank or whitespace-only name is ignored, which keeps the old label.
            if (label == null || label.Trim().Length == 0) return;
            _lib.RenameProgram(sel.P, label);
            RefreshPrograms();
        }

        private void DoRemove()
        {
            ProgItem sel = SelectedProgram();
            if (sel == null || _lib == null) return;
            // The operator must confirm first. The confirmation text states that the file itself
            // is deleted from this fixture's folder.
            if (!HelmDialog.Confirm(this, "TORVEFEN — FIXTURE G-CODE", "Remove \"" + sel.P.Label + "\"?",
                    "The file " + Path.GetFileName(sel.P.Path) + " is deleted from this fixture's folder.", "REMOVE", HelmDialog.Tone.Warn))
                return;
            _lib.RemoveProgram(_selected, sel.P, true);
            RefreshPrograms();
        }

        private void DoLoad()
        {
            ProgItem sel = SelectedProgram();
            if (sel == null) return;
            // Loading also reports the fixture, so the caller receives both the fixture and the
            // program path.
            Result.Fixture = _selected;
            Result.LoadPath = sel.P.Path;
            Close();
        }

        private void DoSwitch()
        {
            // Repeats the UpdateButtons check in case the handler runs while the button state
            // allows it.
            if (_locked || _selected == _active) return;
            Result.Fixture = _selected;
            Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Drawing to Width - 1 and Height - 1 keeps the right and bottom edges of the
            // one-pixel border inside the client area.
            using (var pen = new Pen(Theme.BorderCol))
                e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        /// <summary>
        /// Shows the dialog modally and returns the result.
        /// </summary>
        public static FixturePickResult Pick(Form owner, int current, Func<int, double[]> offsetsMm, bool locked, FixtureLibrary lib)
        {
            // Scale follows the owner size relative to 1920 by 1080, boosted by 1.25. A 1920 by
            // 1080 owner gives 1.25 and a 1280 by 1024 owner gives 0.833. An 800 by 600 owner
            // works out to 0.52, which is raised to 0.6. With no owner the scale is 1.
            float ux = 1f;
            if (owner != null)
                ux = Math.Max(0.6f, Math.Min(owner.ClientSize.Width / 1920f, owner.ClientSize.Height / 1080f) * 1.25f);
            using (var dlg = new FixtureSelectorForm(current, offsetsMm, locked, lib, ux))
            {
                dlg.ShowDialog(owner);
                // Result is a plain field object, so it stays readable after the using block
                // disposes the form.
                return dlg.Result;
            }
        }
    }

    // ---------------------------------------------------------------------
    //  Themed one-line input prompt (used for naming a G-code program).
    // ---------------------------------------------------------------------
    public static class TextPrompt
    {
        /// <summary>Returns the typed text, or null if cancelled.</summary>
        public static string Show(Form owner, float ux, string title, string caption, string initial)
        {
            // Same floor and rounding as the dialog's own S helper.
            ux = Math.Max(0.6f, ux);
            Func<double, int> S = v => (int)Math.Round(v * ux);
            // Stays null unless OK or Return sets it, so Cancel, Escape or any other close returns
            // null.
            string result = null;

            using (var f = new Form())
            {
                f.FormBorderStyle = FormBorderStyle.None;
                f.StartPosition = FormStartPosition.CenterParent;
                f.ShowInTaskbar = false;
                f.BackColor = Theme.BgPanel;
                f.ClientSize = new Size(S(420), S(150));
                f.KeyPreview = true;

                var lblTitle = new HelmButton
                {
                    Text = title, IsLabel = true, Align = HAlign.Left, Weight = 700, SpacingEm = 2f,
                    TextPx = 12f * ux, Ux = ux, TextN = Theme.TextPrimary, TextH = Theme.TextPrimary,
                    BackN = Color.Empty, BackColor = Theme.BgPanel, BorderPx = 0,
                    Bounds = new Rectangle(S(16), S(10), S(380), S(22))
                };
                f.Controls.Add(lblTitle);

                var lblCap = new HelmButton
                {
                    Text = caption, IsLabel = true, Align = HAlign.Left, Weight = 400, SpacingEm = 0.3f,
                    TextPx = 11f * ux, Ux = ux, TextN = Theme.TextSecondary, TextH = Theme.TextSecondary,
                    BackN = Color.Empty, BackColor = Theme.BgPanel, BorderPx = 0,
                    Bounds = new Rectangle(S(16), S(36), S(388), S(20))
                };
                f.Controls.Add(lblCap);

                var box = new DarkTextBox { Ux = ux, TextAlign = HorizontalAlignment.Left };
                box.SetFontPx(14f * ux);
                box.Bounds = new Rectangle(S(16), S(60), S(388), S(36));
                box.Text = initial ?? "";
                f.Controls.Add(box);

                var btnOk = new HelmButton
                {
                    Text = "OK", Weight = 700, SpacingEm = 2f, TextPx = 11f * ux, Ux = ux,
                    BackN = Theme.Amber, BackH = Theme.AmberBright, TextN = Theme.OnAmber, TextH = Theme.OnAmber,
                    BackColor = Theme.BgPanel, Bounds = new Rectangle(S(218), S(104), S(90), S(34))
                };
                // OK returns the text as typed, even if empty; callers decide what to reject.
                btnOk.Click += (s, e) => { result = box.Text; f.Close(); };
                f.Controls.Add(btnOk);

                var btnCancel = new HelmButton
                {
                    Text = "CANCEL", Weight = 700, SpacingEm = 1f, TextPx = 11f * ux, Ux = ux,
                    BackN = Theme.BgControl, BackH = Theme.BgControlHover,
                    TextN = Theme.TextSecondary, TextH = Theme.TextPrimary, BackColor = Theme.BgPanel,
                    Bounds = new Rectangle(S(314), S(104), S(90), S(34))
                };
                btnCancel.Click += (s, e) => f.Close();
                f.Controls.Add(btnCancel);

                f.KeyDown += (s, e) =>
                {
                    // KeyPreview routes keys here before the text box. SuppressKeyPress stops the
                    // Return from also reaching the box.
                    if (e.KeyCode == Keys.Return) { result = box.Text; f.Close(); e.SuppressKeyPress = true; }
                    else if (e.KeyCode == Keys.Escape) f.Close();
                };
                f.Paint += (s, pe) =>
                {
                    using (var pen = new Pen(Theme.BorderCol))
                        pe.Graphics.DrawRectangle(pen, 0, 0, f.ClientSize.Width - 1, f.ClientSize.Height - 1);
                };

                // Blocks until the prompt closes; the captured result is read after the form is
                // disposed.
                f.ShowDialog(owner);
            }
            return result;
        }
    }
}
