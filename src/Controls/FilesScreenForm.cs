// TorveFen :: Controls/FilesScreenForm.cs
// The FILES dashboard: where G-code lives and load it. The left column is the
// storage location — the shared G-CODE FOLDER or one of the six fixture
// libraries. The right column lists what's there; LOAD TO CONTROL hands the
// choice to the load callback once the load gate allows it.

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>FILES screen.</summary>
    public sealed class FilesScreenForm : FeatureScreenBase
    {
        /// <summary>
        /// Extensions accepted by IsGcodeFile. They are compared against a lowercased extension
        /// that includes the dot, so entries must stay lowercase with the leading dot. The
        /// empty-folder hint in RebuildList lists the same set by hand.
        /// </summary>
        static readonly string[] GcodeExts = { ".ngc", ".nc", ".txt", ".tap", ".gcode" };

        readonly HelmSettings _cfg;
        readonly FixtureLibrary _fixLib;
        /// <summary>
        /// Read only through ActiveFixtureSafe, which clamps the result into 1..6 and falls back to
        /// 1 if the callback throws.
        /// </summary>
        readonly Func<int> _activeFixture;
        /// <summary>
        /// Receives the full path of the selected file. It is called only from DoLoad, after the
        /// gate has been checked again.
        /// </summary>
        readonly Action<string> _loadFile;
        /// <summary>
        /// The load gate is polled on every tick and again at click time. An exception from it
        /// counts as blocked.
        /// </summary>
        readonly Func<bool> _canLoad;

        /// <summary>0 = G-code folder, 1..6 = fixture libraries.</summary>
        int _loc;
        /// <summary>
        /// Full path of the selected row, or null. It is cleared on every location change and
        /// checked with File.Exists before any use, because the file can disappear between ticks.
        /// </summary>
        string _selPath;

        /// <summary>
        /// Scrolling host for the file rows. Its children are disposed and recreated on every
        /// RebuildList.
        /// </summary>
        Panel _listPanel;
        HelmButton _btnLoad;
        HelmButton _btnAdd;
        HelmButton _status;
        HelmButton _folderLbl;
        HelmButton _szCap;
        HelmButton _mdCap;
        /// <summary>
        /// Pixel left edges of the SIZE and MODIFIED captions as first laid out. Keeping them lets
        /// RebuildList shift the captions left by the scrollbar width and put them back when the
        /// list stops scrolling.
        /// </summary>
        int _szCapX, _mdCapX;
        /// <summary>
        /// Indexed like _loc: slot 0 is the G-code folder and slots 1..6 are the fixture libraries.
        /// </summary>
        readonly HelmButton[] _locBtns = new HelmButton[7];
        /// <summary>
        /// The rows currently on the list, in display order. SelectRow walks this list to move the
        /// highlight.
        /// </summary>
        readonly List<ListRow> _rows = new List<ListRow>();

        public FilesScreenForm(Form owner, HelmSettings cfg, FixtureLibrary fixLib,
            Func<int> activeFixture, Action<string> loadFile, Func<bool> canLoad,
            Rectangle screenBounds, Action<string> log)
            : base("FILES", "browse and load G-code — loading never starts motion",
                   screenBounds, log, 500)
        {
            _cfg = cfg;
            _fixLib = fixLib;
            _activeFixture = activeFixture;
            _loadFile = loadFile;
            _canLoad = canLoad;
            // The UI is built before the touch tree is enabled, so the controls it creates are
            // already present. File rows are added later, which is why RebuildList enables touch
            // on the list panel again.
            BuildUi();
            TouchInput.EnableTree(this);
        }

        // -- Build ------------------------------------------------------------

        void BuildUi()
        {
            // Layout is in design units. The content column starts at 18 + 250 + 14 = 282 and
            // stops 18 units from the right edge.
            const double LocW = 250, Gap = 14;
            double contentL = 18 + LocW + Gap;
            double contentW = DW - contentL - 18;
            // The footer baseline sits 70 units above the bottom. The list, folder label, status
            // and both buttons are placed relative to it.
            double bottomY = DH - 70;

            Lbl("LOCATIONS", 18, 60, LocW, 22, 11f, Theme.TextLabel, 700, 1.5f, HAlign.Left);
            for (int i = 0; i < 7; i++)
            {
                // A fresh copy of i on each pass, so every click handler captures its own location
                // index rather than the final loop value.
                int loc = i;
                HelmButton b = new HelmButton();
                b.Text = i == 0 ? "G-CODE FOLDER" : FixtureLibrary.GName(i);
                b.Weight = 700; b.SpacingEm = 1.0f; b.TextPx = 11 * _ux; b.Ux = _ux;
                b.Align = HAlign.Left;
                b.BackColor = Theme.BgPanel; b.BackN = Theme.BgControl; b.BackH = Theme.BgControlHover;
                b.TextN = Theme.TextSecondary; b.TextH = Theme.TextPrimary;
                b.BorderN = Theme.BorderCol2; b.BorderH = Theme.BorderCol;
                // The latched (selected) look blends amber over the panel colour at two strengths,
                // one for the fill and one for the border.
                b.LatchBack = Theme.Over(Theme.BgPanel, Theme.Amber, 0.14);
                b.LatchText = Theme.Amber; b.LatchBorder = Theme.Over(Theme.BgPanel, Theme.Amber, 0.45);
                // The fixture's own colour accent down the latch bar.
                if (i >= 1)
                {
                    // A fixture colour that fails to convert leaves the button without a side bar
                    // instead of aborting the screen build.
                    try { b.LeftBar = Theme.FromHex(_fixLib.ColorHexOf(i)); }
                    catch { }
                }
                // Buttons stack at a 54-unit pitch and are 46 units tall, so location 6 starts at
                // 88 + 6 × 54 = 412.
                b.Bounds = new Rectangle(S(18), S(88 + i * 54), S(LocW), S(46));
                b.Click += delegate { SelectLocation(loc); };
                Controls.Add(b);
                _locBtns[i] = b;
            }

            Lbl("NAME", contentL + 12, 62, 200, 20, 11f, Theme.TextLabel, 700, 1.2f, HAlign.Left);
            _szCap = Lbl("SIZE", 0, 62, 100, 20, 11f, Theme.TextLabel, 700, 1.2f,
                         HAlign.Right);
            // The SIZE caption ends exactly where MODIFIED begins: 10 units from the right, then
            // 150 for MODIFIED, then 100 for SIZE. These widths match Col1W and Col2W on the rows.
            _szCap.Bounds = new Rectangle(S(contentL + contentW - 10 - 150 - 100), S(62), S(100), S(20));
            _mdCap = Lbl("MODIFIED", 0, 62, 150, 20, 11f, Theme.TextLabel, 700, 1.2f,
                         HAlign.Right);
            _mdCap.Bounds = new Rectangle(S(contentL + contentW - 10 - 150), S(62), S(150), S(20));
            // Captured after both captions are placed, so these are the unshifted pixel positions.
            _szCapX = _szCap.Left;
            _mdCapX = _mdCap.Left;

            // The list runs from y = 88 to 34 units above the footer, which leaves room for the
            // folder label at bottomY − 30.
            _listPanel = MakeListPanel(contentL, 88, contentW, bottomY - 88 - 34);

            _folderLbl = Lbl("", contentL, bottomY - 30, contentW, 22, 11f, Theme.TextMutedC);

            // The status width leaves space for both footer buttons (260 + 250) plus their gaps.
            _status = Lbl("", 18, bottomY + 6, DW - 18 - 260 - 250 - 60, 40, 11f, Theme.TextMutedC);

            // This text is replaced by UpdateButtons on the first update, naming the active
            // fixture's library.
            _btnAdd = Btn("ADD TO FIXTURE…", DW - 18 - 260 - 250 - 14, bottomY, 250, 52, 11f, "amber");
            _btnAdd.Click += delegate { DoAddToFixture(); };

            _btnLoad = Btn("LOAD TO CONTROL", DW - 18 - 260, bottomY, 260, 52, 11f, "green");
            _btnLoad.Click += delegate { DoLoad(); };
        }

        // -- Refresh ----------------------------------------------------------

        protected override void RefreshContent()
        {
            // Fixture names may have changed.
            for (int i = 1; i <= 6; i++)
            {
                // Buttons 1..6 are relabelled with the library's short name, followed by the
                // fixture's user name when it is not empty.
                FixtureEntry f = _fixLib != null ? _fixLib.Get(i) : null;
                string name = f != null && f.Name.Length > 0 ? f.Name : "";
                _locBtns[i].Text = FixtureLibrary.GName(i) +
                                   (name.Length > 0 ? "  ·  " + name : "");
            }
            // Re-selecting the current location clears the selection and rebuilds the list from
            // disk, so files changed elsewhere show up.
            SelectLocation(_loc); // rebuild the list for the (re)loaded config
        }

        protected override void OnTick()
        {
            UpdateButtons(); // the load gate follows the machine state
        }

        // -- Selection --------------------------------------------------------

        void SelectLocation(int loc)
        {
            // _loc must be set before RebuildList, because LocationDir reads it. Clearing _selPath
            // stops a file from the previous location being loaded or added.
            _loc = loc;
            _selPath = null;
            for (int i = 0; i < 7; i++) _locBtns[i].Latched = i == loc;
            RebuildList();
            UpdateButtons();
        }

        string LocationDir()
        {
            if (_loc == 0) return _cfg.GCodeDir;
            // Null when there is no fixture library. RebuildList then shows the empty-library
            // message.
            return _fixLib == null ? null : _fixLib.FixtureDir(_loc);
        }

        static bool IsGcodeFile(string path)
        {
            // Lowercasing lets ".NGC" match. A file with no extension yields an empty string,
            // which matches nothing and is skipped.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            for (int i = 0; i < GcodeExts.Length; i++)
                if (ext == GcodeExts[i]) return true;
            return false;
        }

        // -- List -------------------------------------------------------------

        void RebuildList()
        {
            _rows.Clear();
            _listPanel.SuspendLayout();
            // Disposing a WinForms control removes it from its parent's collection. Walking from
            // the end keeps the remaining indexes valid, and Clear then empties whatever is left.
            for (int i = _listPanel.Controls.Count - 1; i >= 0; i--)
                _listPanel.Controls[i].Dispose();
            _listPanel.Controls.Clear();
            // Each rebuild starts scrolled to the top.
            _listPanel.AutoScrollPosition = new Point(0, 0);

            string dir = LocationDir();
            string emptyMsg = null;
            List<FileInfo> files = new List<FileInfo>();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                // A missing G-code folder reports its path, or "(not configured)" when none is
                // set. A missing fixture directory is shown as an empty library rather than an
                // error.
                emptyMsg = _loc == 0
                    ? "Folder not found:\n" + (dir ?? "(not configured)")
                    : "This fixture's library is empty —\nadd files with ADD TO FIXTURE… or the fixture card.";
            }
            else
            {
                try
                {
                    // Only the top level of the directory is listed; subfolders are not searched.
                    foreach (string p in Directory.GetFiles(dir))
                        if (IsGcodeFile(p)) files.Add(new FileInfo(p));
                }
                catch (Exception ex) { emptyMsg = "Could not read the folder:\n" + ex.Message; }
                // An error message takes priority over the "no files" hint.
                if (emptyMsg == null && files.Count == 0)
                    emptyMsg = "No G-code files here yet.\n(.ngc  .nc  .tap  .txt  .gcode)";
            }
            // Sorted newest first by last write time. E.g. a file saved a minute ago comes before
            // one from yesterday.
            files.Sort(delegate (FileInfo a, FileInfo b)
            {
                return b.LastWriteTime.CompareTo(a.LastWriteTime); // newest first
            });

            // User labels for this fixture, keyed on the full path.
            Dictionary<string, string> labelOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Labels exist only for fixture locations. Keys are compared without regard to case,
            // so a stored path with different casing still matches. If a path appears twice, the
            // later entry's label wins.
            if (_loc >= 1 && _fixLib != null)
            {
                FixtureEntry f = _fixLib.Get(_loc);
                if (f != null)
                    foreach (FixtureProgram fp in f.Programs)
                        labelOf[fp.Path] = fp.Label;
            }

            // Stays false in the message case, so the captions move back to their unshifted
            // positions below.
            bool scroll = false;
            if (emptyMsg != null)
            {
                HelmButton empty = new HelmButton();
                empty.Text = emptyMsg;
                empty.IsLabel = true; empty.Align = HAlign.Center;
                empty.TextN = Theme.TextMutedC; empty.TextH = Theme.TextMutedC;
                empty.BackN = Color.Empty; empty.BackColor = Theme.BgPanelDeep;
                empty.Weight = 500; empty.SpacingEm = 0.3f;
                empty.TextPx = 11 * _ux; empty.Ux = _ux; empty.BorderPx = 0;
                empty.Bounds = new Rectangle(0, S(20), _listPanel.ClientSize.Width, S(70));
                _listPanel.Controls.Add(empty);
            }
            else
            {
                int rowH = S(44);
                // The scrollbar is expected once the rows outgrow the panel. With 44-pixel rows
                // and a 400-pixel panel, 10 files need 440 pixels, so every row is narrowed by the
                // scrollbar width.
                scroll = files.Count * rowH > _listPanel.ClientSize.Height;
                int rowW = _listPanel.ClientSize.Width -
                           (scroll ? SystemInformation.VerticalScrollBarWidth : 0);
                for (int i = 0; i < files.Count; i++)
                {
                    FileInfo fi = files[i];
                    string lbl = "";
                    string l;
                    // The user label is shown as a sub-line only when it differs from the file
                    // name without its extension, ignoring case. E.g. part1.ngc labelled "PART1"
                    // shows no sub-line.
                    if (labelOf.TryGetValue(fi.FullName, out l) &&
                        !string.Equals(l, Path.GetFileNameWithoutExtension(fi.Name),
                                       StringComparison.OrdinalIgnoreCase))
                        lbl = l;
                    ListRow row = new ListRow();
                    row.Ux = _ux;
                    row.Primary = fi.Name;
                    row.Sub = lbl;
                    // Size is in KB with at most one decimal, always using a point. E.g. 1536
                    // bytes gives "1.5 KB", 1024 gives "1 KB" and 0 gives "0 KB".
                    row.Col1 = (fi.Length / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " KB";
                    row.Col2 = fi.LastWriteTime.ToString("yyyy-MM-dd  HH:mm");
                    // These widths match the caption widths set in BuildUi, so values sit under
                    // SIZE and MODIFIED.
                    row.Col1W = 100; row.Col2W = 150;
                    // Every odd row gets the alternate shading.
                    row.Alt = (i & 1) == 1;
                    row.Bounds = new Rectangle(0, i * rowH, rowW, rowH);
                    // The full path travels on the row's Tag, and SelectRow reads it back.
                    row.Tag = fi.FullName;
                    // row is declared inside the loop, so each handler selects its own row.
                    row.Click += delegate { SelectRow(row); };
                    _rows.Add(row);
                    _listPanel.Controls.Add(row);
                }
            }
            _listPanel.ResumeLayout();
            // The rows are new controls, so touch handling is enabled on them after every rebuild.
            TouchInput.EnableTree(_listPanel);

            int sbw = scroll ? SystemInformation.VerticalScrollBarWidth : 0;
            // Each caption shifts left by the scrollbar width while the list scrolls, keeping it
            // over the narrowed row columns. The positions are assigned only when they differ.
            if (_szCap.Left != _szCapX - sbw)
            {
                _szCap.Left = _szCapX - sbw;
                _mdCap.Left = _mdCapX - sbw;
            }
            // The footer reads e.g. "3 files · <folder>", or "1 file · <folder>". It is blank when
            // there is no directory at all.
            FeatureScreenBase.SetLabel(_folderLbl, dir == null ? "" :
                files.Count.ToString(CultureInfo.InvariantCulture) + " file" +
                (files.Count == 1 ? "" : "s") + "   ·   " + dir, Theme.TextMutedC);
        }

        void SelectRow(ListRow row)
        {
            _selPath = row.Tag as string;
            foreach (ListRow r in _rows)
            {
                // Matched by reference. Only rows whose selected state actually changes are
                // repainted.
                bool sel = object.ReferenceEquals(r, row);
                if (r.Selected != sel) { r.Selected = sel; r.Invalidate(); }
            }
            // Clears any earlier blocked or added message once a new file is picked.
            FeatureScreenBase.SetLabel(_status, "", Theme.TextMutedC);
            UpdateButtons();
        }

        // -- Buttons ----------------------------------------------------------

        void UpdateButtons()
        {
            // This runs on every tick, so a file deleted after being selected disables both
            // buttons.
            bool file = _selPath != null && File.Exists(_selPath);
            bool canLoad = false;
            try { canLoad = _canLoad(); } catch { }
            _btnLoad.Enabled = file && canLoad;

            int act = ActiveFixtureSafe();
            // The caption names the active fixture, which is where ADD sends the file, not the
            // library being browsed.
            _btnAdd.Text = "ADD TO " + FixtureLibrary.GName(act) + " LIBRARY";
            // Adding depends only on a selected file and a library; the load gate does not apply.
            _btnAdd.Enabled = file && _fixLib != null;
        }

        int ActiveFixtureSafe()
        {
            int a = 1;
            try { a = _activeFixture(); } catch { }
            // Clamped into 1..6. E.g. 0 becomes 1 and 9 becomes 6.
            return Math.Max(1, Math.Min(6, a));
        }

        void DoLoad()
        {
            // The gate is re-checked at click time, because the machine state can change after the
            // last tick enabled the button.
            if (_selPath == null || !File.Exists(_selPath)) return;
            bool canLoad = false;
            try { canLoad = _canLoad(); } catch { }
            if (!canLoad)
            {
                FeatureScreenBase.SetLabel(_status,
                    "Blocked — a program or routine is running. STOP it first.", Theme.RedSoft);
                return;
            }
            // Only the path is handed over here; nothing in this method starts motion.
            _loadFile(_selPath);
        }

        void DoAddToFixture()
        {
            if (_selPath == null || !File.Exists(_selPath) || _fixLib == null) return;
            int fx = ActiveFixtureSafe();
            string err;
            // A null result means failure, and err then carries the reason.
            FixtureProgram added = _fixLib.AddProgram(fx, _selPath, null, out err);
            if (added == null)
            {
                FeatureScreenBase.SetLabel(_status,
                    "Could not add: " + (err ?? "unknown error"), Theme.RedSoft);
                return;
            }
            // The message uses the file name from the returned entry.
            FeatureScreenBase.SetLabel(_status,
                Path.GetFileName(added.Path) + " added to the " +
                FixtureLibrary.GName(fx) + " library.", Theme.RunGreenLight);
            // The list is rebuilt only when the browsed library is the one that received the file,
            // so the new entry and its label appear.
            if (_loc == fx) RebuildList();
        }
    }
}
