/*
 * Full-screen borderless editor that turns imported or drawn outlines into bodies on the bed and
 * then into G-code programs, all held in one StudioProject in _proj. Design mode edits bodies
 * through the left panel and by tapping or dragging in the ToolpathControl. Manufacture mode edits
 * ordered setups and operations through a tree and a tabbed inspector whose editors are rebuilt
 * per tab and read back by string key. Every edit path marks the project dirty, clears the preview
 * flag and restarts the autosave debounce. SEND works only after a successful PREVIEW SETUP with
 * no edit since; it regenerates the program and stores it in the fixture library before handing
 * the stored path to the loader callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using TorveFen.GCode;
using static TorveFen.GCode.QuickParts;
using TorveFen.Studio;

namespace TorveFen.Controls
{
    /// <summary>
    /// TorveFen Studio — 3D bodies + ordered operations + generated programs.
    ///   DESIGN layer: import DXF / add shapes, rename, move/rotate/delete, EXTRUDE to a
    ///                 thickness. Bodies persist and are findable again.
    ///   MANUFACTURE layer: ordered setups holding ordered operations, each with its own
    ///                 tool, selected geometry, heights, passes, tabs and linking — and
    ///                 feedback: path preview, rough estimate, G-code preview, then SEND.
    /// Z0 = the bed.
    /// </summary>
    public sealed class StudioForm : Form
    {
        /// <summary>
        /// Settings source for the data and G-code folders, the default stock thickness and the
        /// layer-chip state; PushLayerChips writes the chip state back through SaveOverrides.
        /// </summary>
        private readonly HelmSettings _cfg;
        private readonly FixtureLibrary _lib;
        /// <summary>
        /// Asked only at SEND, and only when the setup targets the WCS active at send time; the
        /// answer is raised to at least 1 before use.
        /// </summary>
        private readonly Func<int> _activeFixture;
        /// <summary>
        /// Receives the path of the program entry the fixture library stored, after a confirmed
        /// SEND.
        /// </summary>
        private readonly Action<string> _loadFile;

        // ---- data & working state -------------------------------------------------
        private StudioProject _proj = new StudioProject();
        /// <summary>
        /// Pixel scale for all layout, which is written in design units for a 900-pixel-tall
        /// content area. A 1080-pixel area gives 1.2, and the floor is 0.6.
        /// </summary>
        private readonly float _ux;
        private int _mode;                    // 0 = design, 1 = manufacture
        /// <summary>
        /// Selection ids; an empty string means nothing is selected. For setups, SelSetup still
        /// falls back to the first setup when the id is empty or no longer matches.
        /// </summary>
        private string _selBody = "";
        private string _selSetup = "";
        private string _selOp = "";
        /// <summary>
        /// Setup ids whose operation rows are hidden in the tree. Clicking the header of a setup
        /// that is already selected toggles its entry here.
        /// </summary>
        private readonly HashSet<string> _collapsed = new HashSet<string>(); // collapsed setup ids
        private bool _pickArmed;              // SELECT GEOMETRY armed for the current op
        /// <summary>
        /// When set, a drag that starts on a body in design mode moves that body instead of
        /// reaching the viewer's own drag handling.
        /// </summary>
        private bool _moveLatch;
        private bool _dirty;                  // changes since the last autosave
        /// <summary>
        /// DoSend refuses while this is false. AfterEdit, AfterOpEdit, ApplyInspector,
        /// ApplySetupInspector, CommitBodyXY and OnDragEnd all clear it, so any change needs a
        /// fresh preview.
        /// </summary>
        private bool _previewValid;           // a program preview exists for the selected setup

        // ---- chrome ---------------------------------------------------------------
        private SegmentedToggle _modeSeg;
        private HelmButton _chipSolid, _chipVectors, _chipPaths, _chipArrows;
        private HelmButton _lblProject;
        private Panel _designPanel, _mfgPanel;
        private ThemedScrollPanel _bodyHost;
        private ThemedScrollPanel _treeHost;
        private DarkTextBox _rectW, _rectH, _circDia;
        private Panel _propsCard;
        private DarkTextBox _bodyX, _bodyY, _bodyThick;
        private HelmButton _btnMove;
        private HelmButton _lblBodyName, _lblRot;
        private ToolpathControl _viewer;
        private HelmButton _lblStats, _lblErr;
        private HelmButton _btnPreview, _btnSend;
        private HelmButton _lblHint;
        /// <summary>
        /// Result of the last GenerateSetup call. PREVIEW fills the stats line from it, and SEND
        /// replaces it with a fresh generation before writing.
        /// </summary>
        private StudioGenResult _lastGen;

        // operation / setup inspector
        private const int LeftW = 336, InspW = 356;
        /// <summary>
        /// Indexed directly by the OpHeights.Ref* constants in the heights tab, so the order of
        /// these names must match those constant values.
        /// </summary>
        private static readonly string[] HeightRefNames =
            { "STOCK TOP", "STOCK BOT", "MODEL TOP", "MODEL BOT", "SELECTED", "RETRACT", "TOP HEIGHT" };
        private Panel _insp;
        private HelmButton _inspTitle, _inspSub, _inspErr;
        private HelmButton[] _inspTabs;
        private ThemedScrollPanel _inspBody;
        /// <summary>
        /// Index of the open operation tab, 0 to 4 for TOOL, GEOM, HEIGHTS, PASSES and LINK. It is
        /// -1 while the inspector shows the setup page.
        /// </summary>
        private int _inspTab;
        /// <summary>
        /// Set while controls are filled from the model, so their change handlers do not write the
        /// half-built state back or restart the apply timer.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Editors of the current inspector page, keyed by names such as "tool.dia" or "h.br". It
        /// is cleared on each rebuild, and the Ed* readers fall back to the model value for any key
        /// that is absent.
        /// </summary>
        private readonly Dictionary<string, Control> _ed = new Dictionary<string, Control>();
        /// <summary>
        /// Debounce for inspector text boxes: each keystroke restarts it, and ApplyInspector runs
        /// 220 ms after the last one.
        /// </summary>
        private readonly Timer _applyTimer = new Timer { Interval = 220 };
        /// <summary>
        /// Autosave debounce: each edit restarts it, so the project is written 2.5 s after the last
        /// change rather than on every change.
        /// </summary>
        private readonly Timer _saveTimer = new Timer { Interval = 2500 };
        /// <summary>
        /// Recreated each time the GEOM tab is built. ArmPick updates whichever instance is current
        /// and skips it while it is null.
        /// </summary>
        private HelmButton _btnPickGeom;
        private List<ToolRow> _tools;
        /// <summary>
        /// Makes the automatic isometric fit in RefreshScene happen once per form, on the first
        /// scene that has bodies.
        /// </summary>
        private bool _sceneFit;
        /// <summary>
        /// Offset from the body origin to the point where a move drag grabbed it. It keeps the body
        /// from jumping so its origin sits under the finger.
        /// </summary>
        private double _grabDx, _grabDy;
        private StudioBody _dragBody;
        /// <summary>
        /// Running y position, in pixels, of the next inspector row. RowsBegin resets it and every
        /// Row* helper advances it by its own height.
        /// </summary>
        private int _rowY;

        /// <summary>
        /// Order matters here: tools load before the UI, the UI is built before the autosave
        /// restore (which fills the body list and the scene), and the layer chips and mode are
        /// applied last, on the restored project.
        /// </summary>
        public StudioForm(Form owner, HelmSettings cfg, FixtureLibrary lib, Func<int> activeFixture,
                          Action<string> loadFile, Rectangle contentScreenBounds)
        {
            _cfg = cfg; _lib = lib; _activeFixture = activeFixture; _loadFile = loadFile;
            // Scale taken from the height alone. A 720-pixel area gives 0.8, and a 500-pixel area
            // is held at the 0.6 floor instead of 0.56.
            _ux = Math.Max(0.6f, contentScreenBounds.Height / 900f);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Theme.BgPanel;
            DoubleBuffered = true;
            // Lets OnKey see Escape before any focused text box does.
            KeyPreview = true;
            Bounds = contentScreenBounds;
            KeyDown += OnKey;
            _tools = LoadTools();
            BuildUi();
            LoadAutosaveOrNew();
            ApplyLayerChips();
            SwitchMode(0);
            TouchInput.EnableTree(this);
            // Both timers are used one-shot: the tick stops the timer before doing its work, so it
            // fires again only after another restart.
            _applyTimer.Tick += (a, b) => { _applyTimer.Stop(); ApplyInspector(); };
            _saveTimer.Tick += (a, b) => { _saveTimer.Stop(); PersistAutosave(); };
            // Touch handling is reapplied each time the form is shown, with failures ignored.
            // Hiding the form flushes the autosave, as closing does.
            VisibleChanged += (a, b) => { if (Visible) { try { TouchInput.EnableTree(this); } catch { } } else PersistAutosave(); };
            FormClosed += (a, b) => PersistAutosave();
        }

        /// <summary>
        /// Escape first cancels an armed geometry pick and marks the key handled. It closes the
        /// form only when no pick is armed.
        /// </summary>
        private void OnKey(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                if (_pickArmed) { ArmPick(false); e.Handled = true; }   // ESC ends picking first
                else Close();
            }
        }

        // ---- small helpers ---------------------------------------------------------

        private int S(double v) { return (int)Math.Round(v * _ux); }

        /// <summary>
        /// One optional decimal in invariant culture: 12.34 gives "12.3" and 12.0 gives "12". The
        /// invariant culture matches the invariant TryParse in BoxVal and EdNum.
        /// </summary>
        private static string F1(double v)
        {
            return v.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Two optional decimals in invariant culture: 6.35 stays "6.35" and 6.0 gives "6".
        /// </summary>
        private static string F2(double v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads Tool.tbl from the data folder. A missing file or any read error gives an empty
        /// list, and then the tool tab offers only MANUAL and DoAddOp keeps the op's own tool.
        /// </summary>
        private List<ToolRow> LoadTools()
        {
            try
            {
                string p = Path.Combine(_cfg.DataDir, "Tool.tbl");
                if (File.Exists(p)) return ToolTableFile.Load(p);
            }
            catch { }
            return new List<ToolRow>();
        }

        /// <summary>
        /// Adds a non-interactive HelmButton used as a label. Position and size are given in design
        /// units and scaled through S, and the font size px is scaled by _ux.
        /// </summary>
        private HelmButton Lbl(Control parent, string text, double x, double y, double w, double h, float px,
            Color col, int weight = 400, float sp = 0.5f, HAlign align = HAlign.Left)
        {
            var l = new HelmButton
            {
                Text = text,
                IsLabel = true, Align = align, TextN = col, TextH = col,
                BackN = Color.Empty, BackColor = Theme.BgPanel,
                Weight = weight, SpacingEm = sp, TextPx = px * _ux,
                Ux = _ux, BorderPx = 0,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            parent.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Adds a themed push button. The tone picks tinted amber, green or red colours; any other
        /// tone, including "grey", uses the neutral control colours, and only "grey" brightens its
        /// text on hover.
        /// </summary>
        private HelmButton Btn(Control parent, string text, double x, double y, double w, double h, float px,
            string tone)
        {
            Color bg, bgH, fg, bd;
            switch (tone)
            {
                case "amber": bg = Theme.Over(Theme.BgPanel, Theme.Amber, 0.12); bgH = Theme.Over(Theme.BgPanel, Theme.Amber, 0.2); fg = Theme.Amber; bd = Theme.Over(Theme.BgPanel, Theme.Amber, 0.45); break;
                case "green": bg = Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.14); bgH = Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.22); fg = Theme.RunGreenLight; bd = Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.45); break;
                case "red": bg = Theme.Over(Theme.BgPanel, Theme.Red, 0.12); bgH = Theme.Over(Theme.BgPanel, Theme.Red, 0.2); fg = Theme.RedSoft; bd = Theme.Over(Theme.BgPanel, Theme.Red, 0.4); break;
                default: bg = Theme.BgControl; bgH = Theme.BgControlHover; fg = Theme.TextSecondary; bd = Theme.BorderCol2; break;
            }
            var b = new HelmButton
            {
                Text = text, Weight = 700, SpacingEm = 1f, TextPx = px * _ux, Ux = _ux, BackColor = Theme.BgPanel,
                BackN = bg, BackH = bgH, TextN = fg, TextH = tone == "grey" ? Theme.TextPrimary : fg,
                BorderN = bd, BorderH = bd,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            parent.Controls.Add(b);
            return b;
        }

        // ---- layout -----------------------------------------------------------------

        private void BuildUi()
        {
            // Everything below is placed in design units except the bottom-anchored rows, which
            // start from the pixel client size.
            int W = ClientSize.Width, H = ClientSize.Height;

            // editor head row (mode + layers + project actions)
            Lbl(this, "STUDIO", 18, 8, 160, 30, 17f, Theme.TextPrimary, 700, 2f, HAlign.Left);
            _lblProject = Lbl(this, "untitled", 18, 34, 300, 18, 9.5f, Theme.TextMutedC, 400, 1f, HAlign.Left);

            _modeSeg = new SegmentedToggle
            {
                Items = new[] { "DESIGN", "MANUFACTURE" },
                Bounds = new Rectangle(S(352), S(10), S(300), S(34)),
                Ux = _ux, SelectedIndex = 0, TextPx = 11f * _ux,
            };
            _modeSeg.ItemClicked += i => SwitchMode(i);
            Controls.Add(_modeSeg);

            var btnNew = Btn(this, "NEW", 672, 12, 64, 30, 9.5f, "grey");
            var btnOpen = Btn(this, "OPEN", 742, 12, 70, 30, 9.5f, "grey");
            var btnSave = Btn(this, "SAVE", 818, 12, 70, 30, 9.5f, "amber");
            btnNew.Click += (a, b) => DoNewProject();
            btnOpen.Click += (a, b) => DoOpenProject();
            btnSave.Click += (a, b) => DoSaveProject();

            // The four layer chips are laid out right to left from 18 units inside the right edge.
            // At _ux 1 and a width of 1920, ARROWS starts at 1816 and PATHS at 1724.
            const double chipW = 86, gap = 6;
            // The pixel edge is converted back to design units because LayerChip scales x through
            // S again.
            double chipR = ((W - S(18)) / (double)_ux);
            _chipArrows = LayerChip(chipR - chipW, "ARROWS");
            _chipPaths = LayerChip(chipR - chipW * 2 - gap, "PATHS");
            _chipVectors = LayerChip(chipR - chipW * 3 - gap * 2, "VECTORS");
            _chipSolid = LayerChip(chipR - chipW * 4 - gap * 3, "SOLID");

            // design panel (left) — occupies the editor body
            _designPanel = new Panel { Bounds = new Rectangle(S(12), S(56), S(324), H - S(56) - S(16)), BackColor = Theme.BgPanel };
            // The manufacture panel shares the design panel's bounds; SwitchMode shows exactly one
            // of the two.
            _mfgPanel = new Panel { Bounds = _designPanel.Bounds, BackColor = Theme.BgPanel, Visible = false };
            Controls.Add(_designPanel);
            Controls.Add(_mfgPanel);
            BuildDesignPanel();
            BuildMfgPanel();

            // feedback bar (bottom left) + viewer (right of it)
            _btnPreview = Btn(this, "◈  PREVIEW SETUP", 352, (H - S(50)) / (double)_ux, 186, 40, 10.5f, "amber");
            _btnPreview.Click += (a, b) => DoPreviewSetup();
            // Bottom-anchored y values are worked out in pixels and divided by _ux, because Btn
            // and Lbl multiply by _ux again. For example, H - S(50) at _ux 1.2 ends up 60 px above
            // the bottom.
            _btnSend = Btn(this, "SEND TO WORKSPACE", 546, (H - S(50)) / (double)_ux, 216, 40, 10.5f, "green");
            _btnSend.Click += (a, b) => DoSend();
            _lblHint = Lbl(this, "", 772, (H - S(44)) / (double)_ux, 330, 26, 9f, Theme.TextMutedC, 400, 0.5f, HAlign.Left);
            _lblStats = Lbl(this, "", 352, (H - S(86)) / (double)_ux, 900, 22, 10f, Theme.TextSecondary, 600, 1f, HAlign.Left);
            // Right-aligned error line that ends just left of the inspector column, so long
            // messages grow leftwards.
            _lblErr = Lbl(this, "", (W - S(356) - S(680)) / (double)_ux, (H - S(44)) / (double)_ux, 660, 26, 9.5f,
                Theme.RedSoft, 600, 0.5f, HAlign.Right);

            // Starting bounds only; SizeViewerForInspector resets them whenever the inspector
            // opens or closes.
            _viewer = new ToolpathControl
            {
                Bounds = new Rectangle(S(352), S(56), W - S(352) - S(18), H - S(56) - S(96)),
                Ux = _ux,
            };
            Controls.Add(_viewer);
            // Taps and drags in the viewer go first to these handlers. A true return from a tap or
            // drag-begin handler means the form used the event.
            _viewer.TapInterceptor = OnViewerTap;
            _viewer.DragInterceptBegin = OnDragBegin;
            _viewer.DragInterceptMove = OnDragMove;
            _viewer.DragInterceptEnd = OnDragEnd;

            // inspector panel (manufacture, occupies the right side while open)
            _insp = new Panel
            {
                Bounds = new Rectangle(W - S(368), S(56), S(356), H - S(56) - S(96)),
                BackColor = Theme.BgPanel, Visible = false,
            };
            Controls.Add(_insp);
            // Keeps the inspector above the viewer where their bounds overlap.
            _insp.BringToFront();
            BuildInspector();
        }

        /// <summary>
        /// Creates a latching layer chip. Clicking flips its latch and pushes all four chip states
        /// to the viewer, and saves them unless _loading is set.
        /// </summary>
        private HelmButton LayerChip(double x, string text)
        {
            var chip = new HelmButton
            {
                Text = text, Weight = 700, SpacingEm = 1.0f, TextPx = 8.5f * _ux, Ux = _ux,
                BackColor = Theme.BgPanel,
                BackN = Theme.BgControl, BackH = Theme.BgControlHover,
                TextN = Theme.TextMutedC, TextH = Theme.TextSecondary,
                LatchBack = Theme.Over(Theme.BgPanel, Theme.Amber, 0.16), LatchText = Theme.Amber,
                LatchBorder = Theme.Over(Theme.BgPanel, Theme.Amber, 0.4),
                BorderN = Theme.BorderCol2, BorderH = Theme.BorderCol2,
                Bounds = new Rectangle(S(x), S(12), S(80), S(30)),
            };
            // Latched is toggled by hand, so the chip acts as an on/off switch rather than a
            // momentary button.
            chip.Click += (a, b) => { chip.Latched = !chip.Latched; PushLayerChips(true); };
            Controls.Add(chip);
            return chip;
        }

        /// <summary>
        /// Restores chip latches from settings, where bit 1 is solids, bit 2 vectors and bit 4
        /// paths, and arrows have their own flag. It pushes to the viewer without saving.
        /// </summary>
        private void ApplyLayerChips()
        {
            _loading = true;
            _chipSolid.Latched = (_cfg.StudioLayers & 1) != 0;
            _chipVectors.Latched = (_cfg.StudioLayers & 2) != 0;
            _chipPaths.Latched = (_cfg.StudioLayers & 4) != 0;
            _chipArrows.Latched = _cfg.StudioArrows;
            _loading = false;
            PushLayerChips(false);
        }

        private void PushLayerChips(bool persist = true)
        {
            // The viewer always follows the chips; only the settings write below is conditional.
            _viewer.ShowSolids = _chipSolid.Latched;
            _viewer.ShowVectors = _chipVectors.Latched;
            _viewer.ShowPaths = _chipPaths.Latched;
            _viewer.ShowMoveArrows = _chipArrows.Latched;
            if (persist && !_loading)
            {
                // Packs the chips back into the bit mask, so solids with paths gives 1 | 4 = 5. A
                // failed settings save is ignored.
                _cfg.StudioLayers = (_chipSolid.Latched ? 1 : 0) | (_chipVectors.Latched ? 2 : 0) |
                                    (_chipPaths.Latched ? 4 : 0);
                _cfg.StudioArrows = _chipArrows.Latched;
                try { _cfg.SaveOverrides(); } catch { }
            }
        }

        // ============ DESIGN LAYER ================================================

        private void BuildDesignPanel()
        {
            // Builds the design panel: the DXF import and shape buttons at the top, the scrollable
            // body list in the middle and the properties card pinned to the bottom.
            var p = _designPanel;
            Lbl(p, "ADD GEOMETRY", 0, 0, 200, 18, 9f, Theme.TextLabel, 700, 1.4f);

            var btnDxf = Btn(p, "⬇  IMPORT DXF", 0, 22, 316, 40, 10.5f, "amber");
            btnDxf.Click += (a, b) => DoImportDxf();

            Lbl(p, "W", 0, 72, 20, 26, 9f, Theme.TextLabel, 700, 0.5f);
            // The size boxes start at 300 × 200 and a 120 diameter; the Add actions read them
            // through BoxVal, which keeps values within 1 to 5000.
            _rectW = MiniBox(p, 22, 68, 74, "300");
            Lbl(p, "H", 104, 72, 20, 26, 9f, Theme.TextLabel, 700, 0.5f);
            _rectH = MiniBox(p, 124, 68, 74, "200");
            var btnRect = Btn(p, "+ RECT", 206, 68, 110, 32, 9.5f, "grey");
            btnRect.Click += (a, b) => DoAddRect();

            Lbl(p, "Ø", 0, 110, 20, 26, 9f, Theme.TextLabel, 700, 0.5f);
            _circDia = MiniBox(p, 22, 106, 74, "120");
            var btnCirc = Btn(p, "+ CIRCLE", 206, 106, 110, 32, 9.5f, "grey");
            btnCirc.Click += (a, b) => DoAddCircle();

            Lbl(p, "BODIES", 0, 152, 200, 18, 9f, Theme.TextLabel, 700, 1.4f);
            _bodyHost = new ThemedScrollPanel
            {
                Bounds = new Rectangle(0, S(174), S(316), p.Height - S(174) - S(268)),
                Ux = _ux,
            };
            p.Controls.Add(_bodyHost);

            // The properties card takes the bottom 258 units, and the body list above is sized to
            // end just short of it.
            _propsCard = new Panel { Bounds = new Rectangle(0, p.Height - S(258), S(316), S(252)), BackColor = Theme.BgElement };
            p.Controls.Add(_propsCard);
            BuildPropsCard();
            RefreshDesignProps();
        }

        /// <summary>
        /// Right-aligned numeric entry box, 30 units tall, whose font is scaled by _ux.
        /// </summary>
        private DarkTextBox MiniBox(Control parent, double x, double y, double w, string init)
        {
            var b = new DarkTextBox { Ux = _ux, TextAlign = HorizontalAlignment.Right };
            b.SetFontPx(12.5f * _ux);
            b.Bounds = new Rectangle(S(x), S(y), S(w), S(30));
            b.Text = init;
            parent.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Builds the card for the selected body: name and rename, delete, duplicate, X/Y
        /// placement, rotate, extrude or flatten, and the move latch. RefreshDesignProps hides the
        /// card when no body is selected.
        /// </summary>
        private void BuildPropsCard()
        {
            var p = _propsCard;
            _lblBodyName = Lbl(p, "—", 12, 8, 220, 24, 11.5f, Theme.TextPrimary, 700, 0.8f);
            HelmTip.Set(_lblBodyName, "Click to rename the body", 12f);
            // Turns the name label into a clickable control so a tap opens the rename prompt.
            _lblBodyName.IsLabel = false; _lblBodyName.BackN = Color.Empty; _lblBodyName.BackH = Theme.BgControlHover;
            _lblBodyName.Click += (a, b) => DoRenameBody();
            var btnDel = Btn(p, "✕", 276, 8, 28, 24, 10f, "red");
            HelmTip.Set(btnDel, "Delete this body (its op selections go with it)", 12f);
            btnDel.Click += (a, b) => DoDeleteBody();
            var btnDup = Btn(p, "⧉", 242, 8, 28, 24, 10f, "grey");
            HelmTip.Set(btnDup, "Duplicate the body", 12f);
            btnDup.Click += (a, b) => DoDuplicateBody();

            Lbl(p, "X mm", 12, 44, 60, 18, 8.5f, Theme.TextLabel, 700, 0.5f);
            _bodyX = MiniBox(p, 12, 64, 88, "0");
            Lbl(p, "Y mm", 116, 44, 60, 18, 8.5f, Theme.TextLabel, 700, 0.5f);
            _bodyY = MiniBox(p, 116, 64, 88, "0");
            var btnRot = Btn(p, "⟳ 90°", 218, 64, 86, 30, 9.5f, "grey");
            HelmTip.Set(btnRot, "Rotate the outline 90° CCW (op selections follow)", 12f);
            btnRot.Click += (a, b) => DoRotateBody();

            _lblRot = Lbl(p, "", 222, 44, 80, 18, 8.5f, Theme.TextMutedC, 600, 0.5f);
            // X and Y are committed on every keystroke. RefreshDesignProps sets _loading while it
            // writes these boxes, so filling them does not commit.
            _bodyX.TextChanged += (a, b) => { if (!_loading) CommitBodyXY(); };
            _bodyY.TextChanged += (a, b) => { if (!_loading) CommitBodyXY(); };

            Lbl(p, "EXTRUDE — thickness becomes the STOCK height (Z0 = bed)", 12, 106, 300, 16, 8f, Theme.TextLabel, 600, 0.5f);
            // Starts with the configured stock thickness; RefreshDesignProps later swaps in the
            // selected body's own thickness.
            _bodyThick = MiniBox(p, 12, 126, 88, F1(_cfg.QuickStockThickMm));
            var btnEx = Btn(p, "⤒ EXTRUDE", 108, 126, 120, 30, 9.5f, "amber");
            btnEx.Click += (a, b) => DoExtrude();
            var btnFlat = Btn(p, "FLATTEN", 234, 126, 70, 30, 8.5f, "grey");
            HelmTip.Set(btnFlat, "Back to a flat drawing (thickness 0)", 12f);
            btnFlat.Click += (a, b) => DoFlatten();

            _btnMove = Btn(p, "✥  MOVE — drag bodies on the bed", 12, 168, 292, 34, 9.5f, "grey");
            // Toggles drag-to-move mode. SwitchMode clears it on entering manufacture, and
            // OnDragBegin ignores drags unless it is set.
            _btnMove.Click += (a, b) =>
            {
                _moveLatch = !_moveLatch;
                _btnMove.Latched = _moveLatch;
                _btnMove.LatchBack = Theme.Over(Theme.BgPanel, Theme.Amber, 0.16);
                _btnMove.LatchText = Theme.Amber;
            };
            Lbl(p, "or tap a body to select · X/Y boxes place exactly", 12, 206, 292, 16, 8f, Theme.TextMutedC, 400, 0.5f);
        }

        // ============ MANUFACTURE LAYER ===========================================

        private void BuildMfgPanel()
        {
            // Builds the manufacture panel: a new-setup button, a 4-column grid of operation
            // buttons and the scrollable setups tree.
            var p = _mfgPanel;
            var btnSetup = Btn(p, "+  NEW SETUP", 0, 0, 316, 38, 10.5f, "amber");
            btnSetup.Click += (a, b) => DoAddSetup();

            Lbl(p, "ADD OPERATION", 0, 50, 220, 16, 8.5f, Theme.TextLabel, 700, 1.4f);
            // Labels are matched to OpFactory.Kinds by position, so the two arrays must list the
            // kinds in the same order. Index 5 lands at column 1, row 1.
            string[] kinds = OpFactory.Kinds;
            string[] kindLabels = { "CONTOUR", "POCKET", "FACE", "BORE", "CIRCULAR", "DRILL", "TRACE", "CHAMFER" };
            for (int i = 0; i < kinds.Length; i++)
            {
                int col = i % 4, row = i / 4;
                var b = Btn(p, kindLabels[i], col * 80, 70 + row * 38, 76, 34, 8f, "grey");
                // Copied into a loop-local variable so each button's click handler adds its own
                // kind.
                string kind = kinds[i];
                HelmTip.Set(b, OpFactory.Title(kind), 12f);
                b.Click += (a, e) => DoAddOp(kind);
            }

            Lbl(p, "SETUPS", 0, 156, 200, 18, 9f, Theme.TextLabel, 700, 1.4f);
            _treeHost = new ThemedScrollPanel
            {
                Bounds = new Rectangle(0, S(178), S(316), p.Height - S(178) - S(6)),
                Ux = _ux,
            };
            p.Controls.Add(_treeHost);
        }

        // ============ MODE SWITCHING & SCENE ======================================

        private void SwitchMode(int mode)
        {
            // Switches mode and resets the state that belongs to the other mode before the scene
            // and body list are redrawn.
            _mode = mode;
            _modeSeg.SelectedIndex = mode;
            _designPanel.Visible = (mode == 0);
            _mfgPanel.Visible = (mode == 1);
            if (mode == 0)
            {
                // Leaving manufacture closes the inspector, ends picking and clears the op
                // overlays and any preview path, so design mode shows only bodies.
                HideInspector();
                ArmPick(false);
                _viewer.SetClassedOverlay(null);
                _viewer.SetSideMarkers(null);
                _viewer.SetSegments(new List<PathSeg>());
            }
            else
            {
                _moveLatch = false; _btnMove.Latched = false;
                // Entering manufacture with no setups creates one, so DoAddOp and the tree always
                // have a setup to work with.
                if (_proj.Setups.Count == 0) DoAddSetup();
                RebuildTree();
                RefreshOpFeedback();
            }
            RefreshScene();
            RebuildBodyList();
            // PREVIEW and SEND exist only in manufacture mode.
            _btnPreview.Visible = _btnSend.Visible = (mode == 1);
            _lblHint.Text = mode == 0
                ? "Import a DXF (or add a shape), then EXTRUDE to thickness"
                : "Pick an operation, select geometry in the viewer, PREVIEW";
            _lblHint.Invalidate();
        }

        /// <summary>
        /// Rebuilds every body as a viewer solid from Z0 (the bed) up to its thickness. A flat
        /// drawing gets a height of 0, and a negative thickness would be clamped to 0.
        /// </summary>
        private void RefreshScene()
        {
            var solids = new List<ToolpathControl.BodySolid>();
            foreach (var b in _proj.Bodies)
            {
                var bs = new ToolpathControl.BodySolid
                {
                    Z0 = 0, Z1 = Math.Max(0, b.ThicknessMm),
                    Selected = (b.Id == _selBody),
                    Tag = b.Id,
                };
                foreach (var lp in b.Outline.Loops)
                {
                    var ring = new List<Pt>(lp.Points.Count);
                    // Outline points are stored relative to the body, so the body's X/Y placement
                    // is added here to give bed coordinates.
                    foreach (var p in lp.Points) ring.Add(new Pt(p.X + b.X, p.Y + b.Y));
                    bs.Rings.Add(ring);
                }
                solids.Add(bs);
            }
            // Fits the view only when the viewer holds no program segments or trail, there is at
            // least one body, and no automatic fit has happened yet. Later scene refreshes keep
            // the user's camera.
            bool firstFit = _viewer.SegmentCount == 0 && _viewer.TrailSegments == 0 && solids.Count > 0 && !_sceneFit;
            _viewer.SetSolids(solids);
            if (firstFit) { _viewer.ViewIso(); _sceneFit = true; }
        }

        /// <summary>
        /// Returns an X just right of every body, with a 12 mm gap and never less than 10. A body
        /// at X 10 that is 300 wide gives 322.
        /// </summary>
        private double NextFreeX()
        {
            double x = 10;
            foreach (var b in _proj.Bodies) x = Math.Max(x, b.X + b.Outline.Width + 12);
            return x;
        }

        // ============ DESIGN ACTIONS ==============================================

        private void DoImportDxf()
        {
            using (var dlg = new OpenFileDialog
            {
                Filter = "DXF drawings|*.dxf|All files|*.*",
                Title = "Import DXF outline",
            })
            {
                // The dialog opens in the G-code folder only if that folder exists; otherwise it
                // uses its own default.
                if (Directory.Exists(_cfg.GCodeDir)) dlg.InitialDirectory = _cfg.GCodeDir;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                ImportDxfFile(dlg.FileName);
            }
        }

        /// <summary>Import a DXF outline as a new body — used by the file dialog and by callers
        /// handing in a file directly.</summary>
        public void ImportDxfFile(string path)
        {
            // When the parse gives no part, the user sees the parser's error and nothing is added
            // to the project.
            var r = ParseDxf(path, 5.0);
            if (r.Part == null)
            {
                HelmDialog.Alert(this, "IMPORT", "DXF not usable", r.Error ?? "unknown error", HelmDialog.Tone.Warn);
                return;
            }
            // A new body lands to the right of the existing ones at Y 10, so it never overlaps
            // them when first placed.
            double x = NextFreeX();
            var body = _proj.AddBody(r.Part, 0, path);
            body.X = x; body.Y = 10;
            _selBody = body.Id;
            // Lists what the parser skipped but still keeps the imported body.
            if (!string.IsNullOrEmpty(r.Skipped))
                HelmDialog.Alert(this, "IMPORT", "Imported with skips", r.Skipped, HelmDialog.Tone.Info);
            AfterEdit();
            _viewer.Fit();
        }

        /// <summary>
        /// Parses a box with invariant culture and clamps the result to [min, max]. Text that does
        /// not parse gives def unclamped, so "abc" gives the default, and 9000 with max 5000 gives
        /// 5000.
        /// </summary>
        private double BoxVal(DarkTextBox b, double def, double min, double max)
        {
            double v;
            if (!double.TryParse(b.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return def;
            return Math.Max(min, Math.Min(max, v));
        }

        private void DoAddRect()
        {
            double w = BoxVal(_rectW, 300, 1, 5000), h = BoxVal(_rectH, 200, 1, 5000);
            double nx = NextFreeX();
            var body = _proj.AddBody(Part.Rectangle(w, h), 0, "");
            body.Name = "rect " + F1(w) + "×" + F1(h);
            body.X = nx; body.Y = 10;
            _selBody = body.Id;
            AfterEdit();
            _viewer.Fit();
        }

        private void DoAddCircle()
        {
            double dia = BoxVal(_circDia, 120, 1, 5000);
            var part = new Part { Name = "circle Ø" + F1(dia) };
            var loop = new Loop();
            // A 90-segment polygon at 4° steps. The loop runs to i = N inclusive, so the last of
            // its 91 points repeats the first and closes the ring.
            const int N = 90;
            for (int i = 0; i <= N; i++)
            {
                double a = 2 * Math.PI * i / N;
                loop.Points.Add(new Pt(dia / 2 * Math.Cos(a), dia / 2 * Math.Sin(a)));
            }
            loop.ComputeBounds();
            // Bounds are computed on the loop before the part is normalized and placed like any
            // other new body.
            part.Loops.Add(loop); part.Normalize();
            double nx = NextFreeX();
            var body = _proj.AddBody(part, 0, "");
            body.X = nx; body.Y = 10;
            _selBody = body.Id;
            AfterEdit();
            _viewer.Fit();
        }

        /// <summary>
        /// Null when no body is selected or the id no longer exists. Every body action returns
        /// early in that case.
        /// </summary>
        private StudioBody SelBody() { return _proj.BodyById(_selBody); }

        private void DoRenameBody()
        {
            var b = SelBody();
            if (b == null) return;
            // A cancelled or empty prompt leaves the name unchanged.
            string n = TextPrompt.Show(this, _ux, "RENAME BODY", "Body name", b.Name);
            if (string.IsNullOrEmpty(n)) return;
            b.Name = n; AfterEdit();
        }

        private void DoDeleteBody()
        {
            var b = SelBody();
            if (b == null) return;
            if (!HelmDialog.Confirm(this, "DELETE BODY", "Delete " + b.Name + "?",
                    "Operations keep running on the other bodies; selections on this one are removed.",
                    "DELETE", HelmDialog.Tone.Danger)) return;
            // RemoveBody returns how many operation geometry references went with the body; the
            // hint reports that count with a singular or plural noun.
            int removed = _proj.RemoveBody(b.Id);
            _selBody = "";
            if (removed > 0) _lblHint.Text = removed + " op selection" + (removed == 1 ? "" : "s") + " removed with the body";
            AfterEdit();
        }

        private void DoDuplicateBody()
        {
            var b = SelBody();
            if (b == null) return;
            var nb = _proj.AddBody(b.Outline, b.ThicknessMm, b.SourcePath);
            nb.Name = b.Name + " copy";
            // The copy is placed right of the original with a 10 mm gap at the same Y, and it
            // becomes the selection.
            nb.X = b.X + b.Outline.Width + 10;
            nb.Y = b.Y;
            _selBody = nb.Id;
            AfterEdit();
        }

        private void DoRotateBody()
        {
            var b = SelBody();
            if (b == null) return;
            // Rotate returns a map of old to new loop indices. RemapBodyLoops applies it to every
            // op reference, so picked contours stay on the same edges after rotation.
            int[] map = b.Rotate(90);
            _proj.RemapBodyLoops(b.Id, map);
            AfterEdit();
        }

        /// <summary>
        /// Applies the typed X/Y to the selected body. Text that does not parse keeps the current
        /// value, and values are held within ±10000.
        /// </summary>
        private void CommitBodyXY()
        {
            var b = SelBody();
            if (b == null) return;
            b.X = BoxVal(_bodyX, b.X, -10000, 10000);
            b.Y = BoxVal(_bodyY, b.Y, -10000, 10000);
            _dirty = true; _previewValid = false;
            // Stop then Start restarts the autosave debounce. Only the scene is redrawn here, not
            // the body list.
            _saveTimer.Stop(); _saveTimer.Start();
            RefreshScene();
        }

        /// <summary>
        /// Sets the thickness, clamped to 0.1 to 500 mm with the configured stock thickness as the
        /// fallback, and rebuilds the solid. If no solid results, a warning is shown and AfterEdit
        /// is not called.
        /// </summary>
        private void DoExtrude()
        {
            var b = SelBody();
            if (b == null) return;
            double t = BoxVal(_bodyThick, _cfg.QuickStockThickMm, 0.1, 500);
            b.ThicknessMm = t;
            // Rebuild recreates Solid from the outline and the new thickness; DoExtrude checks
            // Solid right after it.
            b.Rebuild();
            if (b.Solid == null)
            {
                HelmDialog.Alert(this, "EXTRUDE", "Cannot extrude",
                    "The outline did not produce a body.", HelmDialog.Tone.Warn);
                return;
            }
            AfterEdit();
        }

        /// <summary>
        /// Thickness 0 turns the body back into a flat drawing. BodyAt then hit-tests it through
        /// its first loop instead of the solid.
        /// </summary>
        private void DoFlatten()
        {
            var b = SelBody();
            if (b == null) return;
            b.ThicknessMm = 0;
            b.Rebuild();
            AfterEdit();
        }

        /// <summary>
        /// Recreates all body rows from scratch. The selected one gets an amber tint, amber text
        /// and a left bar, and the subtitle shows the thickness, or "flat drawing" at 0.01 mm or
        /// less, and the position.
        /// </summary>
        private void RebuildBodyList()
        {
            if (_bodyHost == null) return;
            // Old rows are removed now but disposed later, because this can run from a row's own
            // click handler.
            ClearDisposing(_bodyHost.Content);
            int y = 0, rowW = _bodyHost.ContentWidth;
            foreach (var b in _proj.Bodies)
            {
                var row = new HelmButton
                {
                    Text = b.Name,
                    SubText = (b.ThicknessMm > 0.01 ? "extruded " + F1(b.ThicknessMm) + " mm" : "flat drawing") +
                              "  ·  at " + F1(b.X) + ", " + F1(b.Y),
                    Align = HAlign.Left, TextPx = 10.5f * _ux, SubPx = 8f * _ux,
                    Weight = 600, Ux = _ux,
                    BackColor = Theme.BgPanelDeep,
                    BackN = (b.Id == _selBody) ? Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.10) : Theme.BgPanelDeep,
                    BackH = Theme.BgControlHover,
                    TextN = (b.Id == _selBody) ? Theme.Amber : Theme.TextPrimary,
                    LeftBar = (b.Id == _selBody) ? Theme.Amber : Color.Empty,
                    Bounds = new Rectangle(0, y, rowW, S(46)),
                };
                // Copied per row so each click handler selects its own body.
                string id = b.Id;
                // A row click only reselects and redraws; it does not mark the project dirty.
                row.Click += (a, e) => { _selBody = id; RebuildBodyList(); RefreshDesignProps(); RefreshScene();  };
                // The tooltip shows the source file path for imported bodies and the name for
                // drawn shapes, whose SourcePath is empty.
                HelmTip.Set(row, b.SourcePath.Length > 0 ? b.SourcePath : b.Name, 12f);
                _bodyHost.Content.Controls.Add(row);
                // Rows are 46 units tall on a 48-unit pitch, leaving a 2-unit gap.
                y += S(48);
            }
            _bodyHost.RefreshExtent();
        }

        /// <summary>
        /// Fills the properties card from the selected body under _loading, so writing the X/Y
        /// boxes does not fire CommitBodyXY. The card is hidden when nothing is selected.
        /// </summary>
        private void RefreshDesignProps()
        {
            var b = SelBody();
            _loading = true;
            _propsCard.Visible = (b != null);
            if (b != null)
            {
                _lblBodyName.Text = b.Name;
                _bodyX.Text = F1(b.X);
                _bodyY.Text = F1(b.Y);
                // A flat body shows the configured stock thickness instead of 0, so pressing
                // EXTRUDE straight away gives a sensible height.
                _bodyThick.Text = b.ThicknessMm > 0.01 ? F1(b.ThicknessMm) : F1(_cfg.QuickStockThickMm);
                _lblRot.Text = b.RotDeg != 0 ? "rot " + b.RotDeg + "°" : "";
                _lblBodyName.Invalidate(); _lblRot.Invalidate();
            }
            _loading = false;
        }

        /// <summary>
        /// Common tail of every design or project edit. It marks the project dirty, invalidates the
        /// preview, restarts autosave and redraws the list, the card, the scene and, in manufacture
        /// mode, the tree and op feedback.
        /// </summary>
        private void AfterEdit()
        {
            _dirty = true; _previewValid = false;
            _saveTimer.Stop(); _saveTimer.Start();
            RebuildBodyList();
            RefreshDesignProps();
            if (_mode == 1) { RebuildTree(); RefreshOpFeedback(); }
            RefreshScene();
        }

        // ---- pick helpers: viewer taps → body/loop ---------------------------------

        private StudioPick.Projector ProjectorFor(StudioBody b)
        {
            // The projector is the same for every body; body offsets go to the pick routines
            // separately as X/Y.
            return (x, y, z) => _viewer.ProjectPoint(x, y, z, true);
        }

        /// <summary>
        /// Returns the first body in project order under the screen point. Extruded bodies are
        /// tested by face picking; flat ones by their first loop projected at Z0.
        /// </summary>
        private StudioBody BodyAt(Point p)
        {
            foreach (var b in _proj.Bodies)
            {
                if (b.Solid != null)
                {
                    string hit = StudioPick.PickFace(b.Solid, b.X, b.Y, ProjectorFor(b), p);
                    if (hit != null) return b;
                }
                else if (b.Outline.Loops.Count > 0)
                {
                    // Only loop 0 is tested for a flat body, so a tap inside one of its holes
                    // still counts as a hit when loop 0 is the outer boundary.
                    var lp = b.Outline.Loops[0];
                    var poly = new PointF[lp.Points.Count];
                    for (int i = 0; i < lp.Points.Count; i++)
                        poly[i] = _viewer.ProjectPoint(lp.Points[i].X + b.X, lp.Points[i].Y + b.Y, 0, true);
                    if (InPoly(poly, p)) return b;
                }
            }
            return null;
        }

        /// <summary>
        /// Even-odd ray casting: each polygon edge that crosses the horizontal line through p to
        /// the right of p flips inside. A point inside a square crosses one edge; one to its left
        /// crosses two.
        /// </summary>
        private static bool InPoly(PointF[] poly, Point p)
        {
            bool inside = false;
            int j = poly.Length - 1;
            // j trails i by one, starting at the last vertex, so the closing edge from the last
            // vertex back to the first is tested too.
            for (int i = 0; i < poly.Length; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
                    p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    inside = !inside;
            return inside;
        }

        /// <summary>
        /// In design mode a tap selects a body. In manufacture mode, while picking is armed, a tap
        /// toggles the nearest body edge in the selected op's geometry.
        /// </summary>
        private bool OnViewerTap(Point p)
        {
            if (_mode == 0)
            {
                var b = BodyAt(p);
                if (b == null) return false;
                _selBody = b.Id;
                RebuildBodyList(); RefreshDesignProps(); RefreshScene();
                return true;
            }
            // manufacture: geometry pick for the current operation
            if (!_pickArmed) return false;
            var op = SelOp();
            if (op == null) return false;
            // Edge-pick reach in pixels, growing with the UI scale but never below 10: it is 14.4
            // at _ux 1.2 and 10 at _ux 0.6.
            double reach = Math.Max(10, 12 * _ux);
            // Only bodies that belong to the selected setup can be picked, and the first body
            // whose edge is hit decides the tap.
            foreach (var b in _proj.SetupBodies(SelSetup()))
            {
                if (b.Solid == null) continue;
                string hit = StudioPick.PickEdge(b.Solid, b.X, b.Y, ProjectorFor(b), p, reach);
                if (hit == null) continue;
                // The pick result must split into exactly three colon-separated parts, with the
                // loop index in the last one; anything else is treated as a miss on that body.
                var parts = hit.Split(':');
                int li;
                if (parts.Length != 3 || !int.TryParse(parts[2], out li)) continue;
                // Any ring name other than "top" is stored as the bottom ring.
                string ring = parts[1] == "top" ? "top" : "bot";
                // Matching is by body and loop index only, so tapping either ring of an already
                // picked loop removes it instead of adding a second reference.
                for (int i = 0; i < op.Geometry.Count; i++)
                {
                    var gr = op.Geometry[i];
                    if (gr.BodyId == b.Id && gr.LoopIndex == li)
                    {
                        op.Geometry.RemoveAt(i);          // tap again removes
                        AfterOpEdit(op);
                        return true;
                    }
                }
                op.Geometry.Add(new GeomRef { BodyId = b.Id, LoopIndex = li, Ring = ring });
                AfterOpEdit(op);
                return true;
            }
            return true;  // an armed pick still consumes the tap on empty space
        }

        /// <summary>
        /// Starts a move drag only in design mode with the move latch on, over a body, and when the
        /// point projects onto the Z0 plane. Otherwise the viewer keeps the gesture.
        /// </summary>
        private bool OnDragBegin(Point p)
        {
            if (_mode != 0 || !_moveLatch) return false;
            var b = BodyAt(p);
            if (b == null) return false;
            double bx, by;
            if (!_viewer.UnprojectToZPlane(p, 0, true, out bx, out by)) return false;
            _dragBody = b;
            _selBody = b.Id;
            // Records where on the body the drag grabbed, relative to its origin, so OnDragMove
            // can keep that point under the finger.
            _grabDx = bx - b.X; _grabDy = by - b.Y;
            RebuildBodyList(); RefreshDesignProps();
            return true;
        }

        private void OnDragMove(Point p)
        {
            if (_dragBody == null) return;
            double bx, by;
            if (!_viewer.UnprojectToZPlane(p, 0, true, out bx, out by)) return;
            // Snaps the placement to a 0.5 mm grid: 12.3 becomes 24.6 after doubling, rounds to
            // 25, and halves to 12.5.
            _dragBody.X = Math.Round((bx - _grabDx) * 2) / 2;
            _dragBody.Y = Math.Round((by - _grabDy) * 2) / 2;
            RefreshScene();
        }

        /// <summary>
        /// The drag edits X/Y directly, so the dirty flag, preview invalidation and autosave
        /// restart are done once here at the end instead of on every move.
        /// </summary>
        private void OnDragEnd()
        {
            if (_dragBody == null) return;
            _dragBody = null;
            _dirty = true; _previewValid = false;
            _saveTimer.Stop(); _saveTimer.Start();
            RefreshDesignProps(); RebuildBodyList();
        }

        // ============ OPERATIONS TREE =============================================

        private StudioSetup SelSetup()
        {
            // Resolves _selSetup, or the first setup when no id matches. It returns null only when
            // the project has no setups.
            foreach (var s in _proj.Setups) if (s.Id == _selSetup) return s;
            return _proj.Setups.Count > 0 ? _proj.Setups[0] : null;
        }

        /// <summary>
        /// Looks only inside the resolved setup, so an op id left over from another setup resolves
        /// to null.
        /// </summary>
        private StudioOp SelOp()
        {
            var s = SelSetup();
            if (s == null) return null;
            foreach (var o in s.Ops) if (o.Id == _selOp) return o;
            return null;
        }

        /// <summary>
        /// Adds a setup, selects it with no op and opens the setup page of the inspector.
        /// </summary>
        private void DoAddSetup()
        {
            var s = _proj.AddSetup();
            _selSetup = s.Id; _selOp = "";
            RebuildTree(); ShowSetupInspector(s); AfterEdit();
        }

        /// <summary>
        /// Adds an operation of the given kind to the selected setup, creating a setup first if
        /// there is none, and selects it. Nothing changes if AddOp returns null.
        /// </summary>
        private void DoAddOp(string kind)
        {
            var s = SelSetup();
            if (s == null) { DoAddSetup(); s = SelSetup(); }
            var op = _proj.AddOp(s, kind);
            if (op == null) return;
            _selSetup = s.Id; _selOp = op.Id;
            // sensible tool default from the table when one exists
            if (_tools.Count > 0 && op.Tool.Slot < 0)
            {
                op.Tool.Slot = _tools[0].Slot;
                // Tool-table diameters are multiplied by Units.MmPerInch: 0.25 becomes 6.35 mm,
                // rounded to 2 places. The tool is taken from the first table row only when the
                // new op has no slot yet.
                op.Tool.DiameterMm = Math.Round(_tools[0].Diameter * Units.MmPerInch, 2);
                op.Tool.Label = _tools[0].Comment ?? "";
            }
            RebuildTree();
            // FACE opens on the TOOL tab and does not arm picking, since it covers the stock
            // without selections. Every other kind opens GEOM with picking armed.
            ShowOpInspector(op, kind == "FACE" ? 0 : 1);
            if (kind != "FACE") ArmPick(true);
            AfterEdit();
        }

        /// <summary>
        /// Recreates the whole setups tree. Each setup gets a header with a validation summary and
        /// a delete button; when it is expanded, each op gets a row with its summary or warning, an
        /// enable toggle and a delete button.
        /// </summary>
        private void RebuildTree()
        {
            if (_treeHost == null) return;
            ClearDisposing(_treeHost.Content);
            int y = 0, rowW = _treeHost.ContentWidth;
            // One OpContext per setup for this rebuild, so ops in the same setup share it instead
            // of building it once per row.
            var ctxCache = new Dictionary<string, OpContext>();

            foreach (var s in _proj.Setups)
            {
                bool expanded = !_collapsed.Contains(s.Id);
                // A null result means the setup validates; the header then shows "✓ ready" in
                // green, otherwise the first 34 characters of the warning in amber.
                string setupWarn = _proj.ValidateSetup(s);
                var head = new HelmButton
                {
                    Text = (expanded ? "▾  " : "▸  ") + s.Name,
                    SubText = s.WcsName + " · " + s.Ops.Count + " op" + (s.Ops.Count == 1 ? "" : "s") +
                              (setupWarn == null ? "  ·  ✓ ready" : "  ·  ⚠ " + Shorten(setupWarn, 34)),
                    SubColorN = setupWarn == null ? Theme.RunGreenLight : Theme.AmberBright,
                    Align = HAlign.Left, TextPx = 11f * _ux, SubPx = 8f * _ux, Weight = 700, Ux = _ux,
                    BackColor = Theme.BgPanelDeep,
                    BackN = (s.Id == _selSetup && _selOp == "") ? Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.10) : Theme.BgPanelDeep,
                    BackH = Theme.BgControlHover,
                    TextN = Theme.TextPrimary,
                    LeftBar = (s.Id == _selSetup && _selOp == "") ? Theme.Amber : Color.Empty,
                    Bounds = new Rectangle(0, y, rowW - S(30), S(48)),
                };
                string sid = s.Id;
                head.Click += (a, e) =>
                {
                    // A click on the header of the setup that is already selected, with no op
                    // selected, toggles collapse; the first click on a setup only selects it.
                    if (_selSetup == sid && _selOp == "") { if (_collapsed.Contains(sid)) _collapsed.Remove(sid); else _collapsed.Add(sid); }
                    _selSetup = sid; _selOp = "";
                    // Selecting a setup ends any armed pick and switches the inspector to the
                    // setup page.
                    ArmPick(false); RebuildTree(); ShowSetupInspector(SelSetup()); RefreshOpFeedback();
                };
                _treeHost.Content.Controls.Add(head);
                var del = new HelmButton
                {
                    Text = "✕", TextPx = 9f * _ux, Weight = 700, Ux = _ux,
                    BackColor = Theme.BgPanelDeep, BackN = Theme.BgPanelDeep,
                    BackH = Theme.Over(Theme.BgPanelDeep, Theme.Red, 0.2), TextN = Theme.TextMutedC, TextH = Theme.RedSoft,
                    Bounds = new Rectangle(rowW - S(28), y + S(10), S(26), S(26)),
                };
                del.Click += (a, e) => DoDeleteSetup(sid);
                _treeHost.Content.Controls.Add(del);
                y += S(50);

                if (expanded)
                {
                    foreach (var op in s.Ops)
                    {
                        string oid = op.Id;
                        var ctx = CtxOf(ctxCache, s);
                        // Suppressed ops skip validation and show "suppressed"; enabled ones show
                        // their summary, or the warning when Validate returns text.
                        string bad = op.Enabled ? op.Validate(ctx) : null;
                        var row = new HelmButton
                        {
                            Text = "[" + KindTag(op.KindName) + "]  " + op.Name,
                            SubText = op.Enabled ? (bad == null ? op.Summary(ctx) : "⚠ " + Shorten(bad, 36)) : "suppressed",
                            SubColorN = !op.Enabled ? Theme.TextFaint : (bad == null ? Theme.TextMutedC : Theme.AmberBright),
                            Align = HAlign.Left, TextPx = 9.5f * _ux, SubPx = 7.8f * _ux, Weight = 600, Ux = _ux,
                            BackColor = Theme.BgPanelDeep,
                            BackN = (oid == _selOp) ? Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.12) : Theme.BgPanelDeep,
                            BackH = Theme.BgControlHover,
                            TextN = op.Enabled ? ((oid == _selOp) ? Theme.Amber : Theme.TextPrimary) : Theme.TextFaint,
                            LeftBar = (oid == _selOp) ? Theme.Amber : Color.Empty,
                            Bounds = new Rectangle(S(26), y, rowW - S(26) - S(60), S(44)),
                        };
                        row.Click += (a, e) =>
                        {
                            _selSetup = sid; _selOp = oid;
                            RebuildTree(); ShowOpInspector(SelOp(), -1); RefreshOpFeedback();
                        };
                        _treeHost.Content.Controls.Add(row);
                        // Suppression keeps the op in the setup; flipping it goes through
                        // AfterOpEdit, so the preview is invalidated.
                        var en = new HelmButton
                        {
                            Text = op.Enabled ? "●" : "○", TextPx = 9f * _ux, Ux = _ux,
                            BackColor = Theme.BgPanelDeep, BackN = Theme.BgPanelDeep,
                            BackH = Theme.BgControlHover,
                            TextN = op.Enabled ? Theme.RunGreenLight : Theme.TextFaint,
                            Bounds = new Rectangle(rowW - S(58), y + S(9), S(26), S(26)),
                        };
                        HelmTip.Set(en, op.Enabled ? "Suppress (keep, don't generate)" : "Re-enable", 12f);
                        en.Click += (a, e) =>
                        {
                            // The op is looked up again by id at click time instead of using the
                            // op captured when the row was built.
                            var o2 = FindOp(oid);
                            if (o2 != null) { o2.Enabled = !o2.Enabled; AfterOpEdit(o2); RebuildTree(); }
                        };
                        _treeHost.Content.Controls.Add(en);
                        var d2 = new HelmButton
                        {
                            Text = "✕", TextPx = 9f * _ux, Weight = 700, Ux = _ux,
                            BackColor = Theme.BgPanelDeep, BackN = Theme.BgPanelDeep,
                            BackH = Theme.Over(Theme.BgPanelDeep, Theme.Red, 0.2), TextN = Theme.TextMutedC, TextH = Theme.RedSoft,
                            Bounds = new Rectangle(rowW - S(28), y + S(9), S(26), S(26)),
                        };
                        d2.Click += (a, e) => DoDeleteOp(oid);
                        _treeHost.Content.Controls.Add(d2);
                        y += S(46);
                    }
                }
            }
            _treeHost.RefreshExtent();
        }

        /// <summary>
        /// Returns the cached OpContext for the setup, building it with ContextFor on first use.
        /// </summary>
        private OpContext CtxOf(Dictionary<string, OpContext> cache, StudioSetup s)
        {
            OpContext c;
            if (!cache.TryGetValue(s.Id, out c)) { c = _proj.ContextFor(s); cache[s.Id] = c; }
            return c;
        }

        /// <summary>
        /// Two-letter tag shown in the tree; unknown kinds show "OP".
        /// </summary>
        private static string KindTag(string kind)
        {
            switch (kind)
            {
                case "CONTOUR": return "CT";
                case "POCKET": return "PK";
                case "FACE": return "FC";
                case "BORE": return "BR";
                case "CIRCULAR": return "CI";
                case "DRILL": return "DR";
                case "TRACE": return "TR";
                case "CHAMFER": return "CH";
            }
            return "OP";
        }

        /// <summary>
        /// Truncates to len characters including the ellipsis: "abcdef" at 4 gives "abc…". A null
        /// input gives an empty string.
        /// </summary>
        private static string Shorten(string s, int len)
        {
            if (s == null) return "";
            return s.Length > len ? s.Substring(0, len - 1) + "…" : s;
        }

        private StudioOp FindOp(string id)
        {
            foreach (var s in _proj.Setups)
                foreach (var o in s.Ops) if (o.Id == id) return o;
            return null;
        }

        /// <summary>
        /// Deletes a setup by id, asking for confirmation only when it still holds operations. The
        /// inspector is closed if the deleted setup was selected.
        /// </summary>
        private void DoDeleteSetup(string id)
        {
            StudioSetup target = null;
            foreach (var s in _proj.Setups) if (s.Id == id) target = s;
            if (target == null) return;
            if (target.Ops.Count > 0 &&
                !HelmDialog.Confirm(this, "DELETE SETUP", "Delete " + target.Name + "?",
                    "Its " + target.Ops.Count + " operation(s) go with it.", "DELETE", HelmDialog.Tone.Danger))
                return;
            _proj.Setups.Remove(target);
            if (_selSetup == id) { _selSetup = ""; _selOp = ""; HideInspector(); }
            AfterEdit();
        }

        /// <summary>
        /// Removes every op with this id from every setup. The loop walks backwards so RemoveAt
        /// does not skip the element that moves into the freed slot.
        /// </summary>
        private void DoDeleteOp(string id)
        {
            foreach (var s in _proj.Setups)
                for (int i = s.Ops.Count - 1; i >= 0; i--)
                    if (s.Ops[i].Id == id) s.Ops.RemoveAt(i);
            if (_selOp == id) { _selOp = ""; HideInspector(); }
            ArmPick(false);
            AfterEdit();
        }

        /// <summary>
        /// Common tail of an operation edit, including geometry picks. It marks the project dirty,
        /// invalidates the preview, restarts autosave and refreshes the overlays and the tree.
        /// </summary>
        private void AfterOpEdit(StudioOp op)
        {
            _dirty = true; _previewValid = false;
            _saveTimer.Stop(); _saveTimer.Start();
            RefreshOpFeedback();
            RebuildTree();
            // Other tabs are not rebuilt here, so their editors are not recreated during an edit.
            if (_inspTab == 1 && _insp.Visible) RebuildInspectorTab();   // geometry list refresh
        }

        // small feedback: picked edges glow + classed side markers + validation status
        private void RefreshOpFeedback()
        {
            // Draws the viewer feedback for the selected op: glowing picked loops, cut-direction
            // side markers for edge-following kinds, a plan overlay when the op is valid, and the
            // inspector's status line.
            var op = SelOp();
            var setup = SelSetup();
            if (_mode != 1 || op == null || setup == null)
            {
                _viewer.SetClassedOverlay(null);
                _viewer.SetSideMarkers(null);
                _viewer.SetPickHighlight(null);
                if (_inspErr != null) { _inspErr.Text = ""; _inspErr.Invalidate(); }
                return;
            }
            // Built fresh from the current project, so moved, rotated or deleted bodies are
            // reflected in the feedback.
            var ctx = _proj.ContextFor(setup);

            // selected geometry glows in the viewer
            var markers = new List<ToolpathControl.SideMarker>();
            var glows = new List<ToolpathControl.PickGlow>();
            foreach (var g in op.Geometry)
            {
                var body = ctx.BodyById(g.BodyId);
                // Skips references whose body or loop index no longer exists instead of failing on
                // them.
                if (body == null || g.LoopIndex >= body.Outline.Loops.Count) continue;
                var lp = body.Outline.Loops[g.LoopIndex];
                // A top-ring pick glows at the body's thickness; a bottom-ring pick glows at Z0.
                double ringZ = g.Ring == "top" ? body.ThicknessMm : 0;
                var pts = new List<Pt>(lp.Points.Count);
                foreach (var p in lp.Points) pts.Add(new Pt(p.X + body.X, p.Y + body.Y));
                // Pocket and circular picks are drawn filled, since those ops clear the inside of
                // the loop.
                glows.Add(new ToolpathControl.PickGlow { Ring = pts, Z = ringZ, Fill = op.KindName == "POCKET" || op.KindName == "CIRCULAR" });
                // Side markers are drawn only for contour, trace and chamfer ops, the kinds that
                // follow an edge on a chosen side.
                if (op.KindName == "CONTOUR" || op.KindName == "TRACE" || op.KindName == "CHAMFER")
                {
                    int side = SideOfRef(body, g, op);
                    double mx, my, mz, mdx, mdy, msx, msy; bool both;
                    if (PlanDraw.SideMarkerFor(lp.Points, side, body.ThicknessMm, body.X, body.Y,
                            out mx, out my, out mz, out mdx, out mdy, out msx, out msy, out both))
                    {
                        // arrow follows the cutting direction
                        bool loopCcw = SignedArea(lp.Points) >= 0;
                        bool runCcw = loopCcw;
                        // Contour: climbing on an inside cut (side 1) runs CCW, and climbing on
                        // the outside runs CW; conventional cutting reverses both. Trace runs CCW
                        // when not climbing.
                        if (op is ContourOp co) runCcw = co.Passes.Climb ? side == 1 : side != 1;
                        else if (op is TraceOp tro) runCcw = !tro.Passes.Climb;
                        else if (op is ChamferOp cho) runCcw = cho.Climb ? side == 1 : side != 1;
                        // The marker direction comes from the loop's stored order. When the cut
                        // runs the other way, the direction vector is negated so the arrow points
                        // along the cut.
                        if (runCcw != loopCcw) { mdx = -mdx; mdy = -mdy; }
                        markers.Add(new ToolpathControl.SideMarker { X = mx, Y = my, Z = mz, DX = mdx, DY = mdy, SX = msx, SY = msy, Both = both });
                    }
                }
            }
            _viewer.SetPickHighlight(glows);
            _viewer.SetSideMarkers(markers);

            // A suppressed op reports "suppressed" and draws no plan overlay.
            string err = op.Enabled ? op.Validate(ctx) : "suppressed";
            if (err == null)
            {
                string gerr;
                var plan = op.BuildPlan(ctx, out gerr);
                // A valid op is planned, and its plan is drawn as an overlay. If planning fails,
                // the plan error becomes the status text.
                if (plan != null) _viewer.SetClassedOverlay(PlanDraw.ToSegments(plan, 3));
                else { err = gerr; _viewer.SetClassedOverlay(null); }
            }
            else _viewer.SetClassedOverlay(null);

            if (_inspErr != null)
            {
                _inspErr.Text = err ?? "";
                // "suppressed" is shown muted; any other text is shown in amber.
                _inspErr.TextN = err == "suppressed" ? Theme.TextMutedC : Theme.AmberBright;
                _inspErr.Invalidate();
            }
        }

        /// <summary>
        /// Returns the tool side for one reference: 0 outside, 1 inside, 2 on the line. An explicit
        /// override wins; trace ops are always on the line; otherwise the outer loop is cut outside
        /// and every other loop inside.
        /// </summary>
        private static int SideOfRef(StudioBody b, GeomRef g, StudioOp op)
        {
            if (g.SideOverride >= 0) return g.SideOverride;
            if (op is TraceOp) return 2;
            int outer = QuickParts.OuterLoopIndex(b.Outline);
            return (g.LoopIndex == outer) ? 0 : 1;   // AUTO: outer→outside, hole→inside
        }

        /// <summary>
        /// Sets the picking state and keeps the current SELECT GEOMETRY button's latch and text in
        /// step with it.
        /// </summary>
        private void ArmPick(bool on)
        {
            _pickArmed = on;
            if (_btnPickGeom != null)
            {
                _btnPickGeom.Latched = on;
                _btnPickGeom.Text = on ? "◉  PICKING — tap contours (ESC ends)" : "◎  SELECT GEOMETRY IN VIEWER";
                _btnPickGeom.Invalidate();
            }
        }

        // ============ INSPECTOR =====================================================

        private void BuildInspector()
        {
            // Builds the fixed inspector frame: title, subtitle, close button, the five operation
            // tabs, the scrolling body that each tab refills, and the status line at the bottom.
            var p = _insp;
            _inspTitle = Lbl(p, "", 14, 8, 250, 24, 12.5f, Theme.TextPrimary, 700, 0.8f);
            _inspSub = Lbl(p, "", 14, 32, 250, 16, 8.5f, Theme.TextMutedC, 600, 1.0f);
            var close = Btn(p, "✕", 316, 8, 30, 26, 10f, "grey");
            close.Click += (a, e) => HideInspector();

            // Tab buttons are 62 units wide on a 66-unit pitch from x 12, so all five fit across
            // the 356-unit panel.
            _inspTabs = new HelmButton[5];
            string[] names = { "TOOL", "GEOM", "HEIGHTS", "PASSES", "LINK" };
            for (int i = 0; i < 5; i++)
            {
                int idx = i;
                _inspTabs[i] = new HelmButton
                {
                    Text = names[i], TextPx = 8.2f * _ux, Weight = 700, SpacingEm = 0.8f, Ux = _ux,
                    BackColor = Theme.BgPanel, BackN = Theme.BgControl, BackH = Theme.BgControlHover,
                    TextN = Theme.TextMutedC, TextH = Theme.TextSecondary,
                    LatchBack = Theme.Over(Theme.BgPanel, Theme.Amber, 0.16), LatchText = Theme.Amber,
                    LatchBorder = Theme.Over(Theme.BgPanel, Theme.Amber, 0.4),
                    BorderN = Theme.BorderCol2, BorderH = Theme.BorderCol2,
                    Bounds = new Rectangle(S(12 + i * 66), S(56), S(62), S(30)),
                };
                // Changing tabs rebuilds the body from the model; a text-box edit still waiting on
                // _applyTimer is read from the new tab's editors, or from the model when its key
                // is gone.
                _inspTabs[i].Click += (a, e) => { _inspTab = idx; RebuildInspectorTab(); };
                p.Controls.Add(_inspTabs[i]);
            }

            _inspBody = new ThemedScrollPanel
            {
                Bounds = new Rectangle(S(12), S(94), S(332), p.Height - S(94) - S(40)),
                Ux = _ux,
            };
            p.Controls.Add(_inspBody);
            // The status line sits 32 units above the panel bottom; RefreshOpFeedback writes op
            // validation and plan errors into it.
            _inspErr = Lbl(p, "", 14, (p.Height - S(32)) / (double)_ux, 328, 26, 8.5f, Theme.AmberBright, 600, 0.5f);
        }

        /// <summary>
        /// Opens the inspector on an op. A tab of -1 keeps the current tab, unless the setup page
        /// (-1) was showing, in which case it opens on TOOL.
        /// </summary>
        private void ShowOpInspector(StudioOp op, int tab)
        {
            if (op == null) return;
            _insp.Visible = true;
            SizeViewerForInspector(true);
            _inspTitle.Text = op.Name;
            _inspSub.Text = OpFactory.Title(op.KindName).ToUpperInvariant() + " · " + op.Id;
            _inspTitle.Invalidate(); _inspSub.Invalidate();
            if (tab >= 0) _inspTab = tab;
            else if (_inspTab < 0) _inspTab = 0;
            RebuildInspectorTab();
        }

        /// <summary>
        /// Opens the setup page; _inspTab -1 marks that no op tab is active.
        /// </summary>
        private void ShowSetupInspector(StudioSetup s)
        {
            if (s == null) return;
            _insp.Visible = true;
            SizeViewerForInspector(true);
            _inspTitle.Text = s.Name;
            _inspSub.Text = "SETUP · " + s.Id;
            _inspTitle.Invalidate(); _inspSub.Invalidate();
            _inspTab = -1;
            RebuildSetupInspector(s);
        }

        /// <summary>
        /// Closing the inspector also ends picking, since the pick button lives inside it, and
        /// gives the viewer its width back.
        /// </summary>
        private void HideInspector()
        {
            _insp.Visible = false;
            ArmPick(false);
            SizeViewerForInspector(false);
        }

        /// <summary>
        /// The viewer spans from x 352 (LeftW + 16) to 374 units from the right edge when the
        /// inspector is open, or 18 when it is closed. At _ux 1 and width 1920, that is 1194 or
        /// 1550 px wide.
        /// </summary>
        private void SizeViewerForInspector(bool open)
        {
            int W = ClientSize.Width, H = ClientSize.Height;
            int rightEdge = open ? S(InspW + 18) : S(18);
            _viewer.Bounds = new Rectangle(S(LeftW + 16), S(56), W - S(LeftW + 16) - rightEdge, H - S(56) - S(96));
        }

        // ---- inspector rows (tiny, theme controls; all content fits 356px) --------

        private void RowsBegin() { ClearDisposing(_inspBody.Content); _rowY = 0; }

        /// <summary>
        /// Lets the scroll panel pick up the content height reached by _rowY.
        /// </summary>
        private void RowsEnd() { _inspBody.RefreshExtent(); }

        /// <summary>
        /// Snapshots the children before clearing, so they can still be disposed after the
        /// collection is emptied.
        /// </summary>
        private void ClearDisposing(Control host)
        {
            var old = new Control[host.Controls.Count];
            host.Controls.CopyTo(old, 0);
            host.Controls.Clear();
            // Disposal waits until the current event has finished, since a removed row may be the
            // control raising it.
            if (IsHandleCreated) BeginInvoke((Action)(() => { foreach (var c in old) c.Dispose(); }));
            else foreach (var c in old) c.Dispose();
        }

        /// <summary>
        /// Section heading row; it takes 28 units of height with the label set 6 units down.
        /// </summary>
        private void RowSection(string text)
        {
            var l = new HelmButton
            {
                Text = text, IsLabel = true, Align = HAlign.Left,
                TextN = Theme.TextLabel, TextH = Theme.TextLabel,
                BackN = Color.Empty, BackColor = Theme.BgPanelDeep,
                Weight = 700, SpacingEm = 1.4f, TextPx = 8.2f * _ux, Ux = _ux,
                Bounds = new Rectangle(0, _rowY + S(6), _inspBody.ContentWidth, S(18)),
            };
            _inspBody.Content.Controls.Add(l);
            _rowY += S(28);
        }

        private void RowInfo(string text)
        {
            var l = new HelmButton
            {
                Text = text, IsLabel = true, Align = HAlign.Left,
                TextN = Theme.TextMutedC, TextH = Theme.TextMutedC,
                BackN = Color.Empty, BackColor = Theme.BgPanelDeep,
                Weight = 400, SpacingEm = 0.4f, TextPx = 8.2f * _ux, Ux = _ux,
                Bounds = new Rectangle(0, _rowY, _inspBody.ContentWidth, S(18)),
            };
            _inspBody.Content.Controls.Add(l);
            _rowY += S(20);
        }

        /// <summary>
        /// Label plus a right-aligned numeric box, 36 units tall. The initial value is formatted in
        /// invariant culture with fmt, so "0.##" shows 2.5 as "2.5".
        /// </summary>
        private DarkTextBox RowNum(string label, double value, string fmt)
        {
            int rw = _inspBody.ContentWidth;
            var l = new HelmButton
            {
                Text = label, IsLabel = true, Align = HAlign.Left,
                TextN = Theme.TextSecondary, TextH = Theme.TextSecondary,
                BackN = Color.Empty, BackColor = Theme.BgPanelDeep,
                Weight = 600, SpacingEm = 0.6f, TextPx = 9f * _ux, Ux = _ux,
                Bounds = new Rectangle(0, _rowY + S(6), rw - S(120), S(20)),
            };
            _inspBody.Content.Controls.Add(l);
            var tb = new DarkTextBox { Ux = _ux, TextAlign = HorizontalAlignment.Right };
            tb.SetFontPx(12f * _ux);
            tb.Bounds = new Rectangle(rw - S(112), _rowY, S(104), S(30));
            tb.Text = value.ToString(fmt, CultureInfo.InvariantCulture);
            // Typing only restarts the 220 ms debounce; ApplyInspector reads all boxes once the
            // typing pauses.
            tb.TextChanged += (a, e) => { if (!_loading) { _applyTimer.Stop(); _applyTimer.Start(); } };
            _inspBody.Content.Controls.Add(tb);
            _rowY += S(36);
            return tb;
        }

        /// <summary>
        /// Label plus an ON/OFF latch, 34 units tall. The click flips the latch and applies at once
        /// instead of going through the debounce.
        /// </summary>
        private HelmButton RowToggle(string label, bool on)
        {
            int rw = _inspBody.ContentWidth;
            var l = new HelmButton
            {
                Text = label, IsLabel = true, Align = HAlign.Left,
                TextN = Theme.TextSecondary, TextH = Theme.TextSecondary,
                BackN = Color.Empty, BackColor = Theme.BgPanelDeep,
                Weight = 600, SpacingEm = 0.6f, TextPx = 9f * _ux, Ux = _ux,
                Bounds = new Rectangle(0, _rowY + S(5), rw - S(96), S(20)),
            };
            _inspBody.Content.Controls.Add(l);
            var tog = new HelmButton
            {
                Text = on ? "ON" : "OFF", TextPx = 8.5f * _ux, Weight = 700, Ux = _ux,
                BackColor = Theme.BgPanelDeep, BackN = Theme.BgControl, BackH = Theme.BgControlHover,
                TextN = Theme.TextMutedC, LatchBack = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.18), LatchText = Theme.Amber,
                Latched = on, BorderN = Theme.BorderCol2, BorderH = Theme.BorderCol2,
                Bounds = new Rectangle(rw - S(88), _rowY, S(80), S(28)),
            };
            tog.Click += (a, e) => { tog.Latched = !tog.Latched; tog.Text = tog.Latched ? "ON" : "OFF"; if (!_loading) ApplyInspector(); };
            _inspBody.Content.Controls.Add(tog);
            _rowY += S(34);
            return tog;
        }

        /// <summary>
        /// Optional label row, then a segmented selector across the row. A negative sel is shown as
        /// the first item, and a click applies at once.
        /// </summary>
        private SegmentedToggle RowSeg(string label, string[] items, int sel)
        {
            int rw = _inspBody.ContentWidth;
            if (label.Length > 0)
            {
                var l = new HelmButton
                {
                    Text = label, IsLabel = true, Align = HAlign.Left,
                    TextN = Theme.TextSecondary, TextH = Theme.TextSecondary,
                    BackN = Color.Empty, BackColor = Theme.BgPanelDeep,
                    Weight = 600, SpacingEm = 0.6f, TextPx = 9f * _ux, Ux = _ux,
                    Bounds = new Rectangle(0, _rowY, rw, S(18)),
                };
                _inspBody.Content.Controls.Add(l);
                _rowY += S(20);
            }
            var seg = new SegmentedToggle
            {
                Items = items, SelectedIndex = Math.Max(0, sel), Ux = _ux, TextPx = 8.2f * _ux,
                Bounds = new Rectangle(0, _rowY, rw - S(8), S(30)),
            };
            seg.ItemClicked += i => { if (!_loading) ApplyInspector(); };
            _inspBody.Content.Controls.Add(seg);
            _rowY += S(36);
            return seg;
        }

        private HelmButton RowCycle(string label, string[] options, int sel)
        {
            // cycling single-select
            int rw = _inspBody.ContentWidth;
            var l = new HelmButton
            {
                Text = label, IsLabel = true, Align = HAlign.Left,
                TextN = Theme.TextSecondary, TextH = Theme.TextSecondary,
                BackN = Color.Empty, BackColor = Theme.BgPanelDeep,
                Weight = 600, SpacingEm = 0.6f, TextPx = 9f * _ux, Ux = _ux,
                Bounds = new Rectangle(0, _rowY + S(5), rw - S(190), S(20)),
            };
            _inspBody.Content.Controls.Add(l);
            var cy = new HelmButton
            {
                Text = options[Math.Max(0, Math.Min(options.Length - 1, sel))] + "  ▸",
                TextPx = 8.5f * _ux, Weight = 700, Ux = _ux, Align = HAlign.Left,
                BackColor = Theme.BgPanelDeep, BackN = Theme.BgControl, BackH = Theme.BgControlHover,
                TextN = Theme.TextPrimary, BorderN = Theme.BorderCol2, BorderH = Theme.BorderCol2,
                Bounds = new Rectangle(rw - S(182), _rowY, S(174), S(28)),
            };
            // The selected index lives in Tag, clamped to the option range; EdCyc reads it back
            // from there.
            cy.Tag = Math.Max(0, Math.Min(options.Length - 1, sel));
            cy.Click += (a, e) =>
            {
                int i = (int)cy.Tag;
                // Each click steps to the next option and wraps: with 3 options, index 2 goes back
                // to 0. The change applies at once.
                i = (i + 1) % options.Length;
                cy.Tag = i;
                cy.Text = options[i] + "  ▸";
                cy.Invalidate();
                if (!_loading) ApplyInspector();
            };
            _inspBody.Content.Controls.Add(cy);
            _rowY += S(34);
            return cy;
        }

        /// <summary>
        /// Num, Tog, Seg and Cyc build a row and register its editor under key, so ApplyInspector
        /// can read it back with the matching Ed* reader.
        /// </summary>
        private DarkTextBox Num(string key, string label, double v, string fmt)
        {
            var tb = RowNum(label, v, fmt);
            _ed[key] = tb;
            return tb;
        }

        private HelmButton Tog(string key, string label, bool v)
        {
            var t = RowToggle(label, v);
            _ed[key] = t;
            return t;
        }

        private SegmentedToggle Seg(string key, string label, string[] items, int sel)
        {
            var s = RowSeg(label, items, sel);
            _ed[key] = s;
            return s;
        }

        private HelmButton Cyc(string key, string label, string[] opts, int sel)
        {
            var c = RowCycle(label, opts, sel);
            _ed[key] = c;
            return c;
        }

        /// <summary>
        /// Reads a registered number box in invariant culture. A missing key or text that does not
        /// parse returns def, which callers pass as the model's current value, so that field is
        /// left unchanged.
        /// </summary>
        private double EdNum(string key, double def)
        {
            Control c;
            if (!_ed.TryGetValue(key, out c)) return def;
            double v;
            return double.TryParse(((DarkTextBox)c).Text, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        /// <summary>
        /// Casts by key type: the Ed* reader must match the helper that registered the key, or the
        /// cast fails.
        /// </summary>
        private bool EdTog(string key, bool def)
        {
            Control c;
            return _ed.TryGetValue(key, out c) ? ((HelmButton)c).Latched : def;
        }

        private int EdSeg(string key, int def)
        {
            Control c;
            return _ed.TryGetValue(key, out c) ? ((SegmentedToggle)c).SelectedIndex : def;
        }

        private int EdCyc(string key, int def)
        {
            Control c;
            return _ed.TryGetValue(key, out c) ? (int)((HelmButton)c).Tag : def;
        }

        /// <summary>
        /// Rebuilds the active op tab under _loading after clearing the editor map. With no op
        /// selected it shows the setup page instead. Any index outside 0 to 3 builds the LINK tab.
        /// </summary>
        private void RebuildInspectorTab()
        {
            var op = SelOp();
            if (op == null) { RebuildSetupInspector(SelSetup()); return; }
            // Only the active tab stays latched; the setup page hides all five, so they are shown
            // again here.
            for (int i = 0; i < 5; i++) _inspTabs[i].Latched = (i == _inspTab);
            foreach (var t in _inspTabs) { t.Visible = true; t.Invalidate(); }
            _loading = true;
            _ed.Clear();
            RowsBegin();
            switch (_inspTab)
            {
                case 0: BuildToolTab(op); break;
                case 1: BuildGeomTab(op); break;
                case 2: BuildHeightsTab(op); break;
                case 3: BuildPassesTab(op); break;
                default: BuildLinkTab(op); break;
            }
            RowsEnd();
            _loading = false;
        }

        /// <summary>
        /// Tool tab: a cycle over MANUAL plus every table tool, then diameter, tip angle (chamfer
        /// only), spindle speed and the feed rates.
        /// </summary>
        private void BuildToolTab(StudioOp op)
        {
            RowSection("TOOL");
            var names = new List<string> { "MANUAL" };
            int sel = 0;
            for (int i = 0; i < _tools.Count; i++)
            {
                var t = _tools[i];
                // Table tools are listed as slot and millimetre diameter: slot 3 at 0.125 in shows
                // as "T3 · Ø3.18" plus up to 12 comment characters.
                names.Add("T" + t.Slot + " · Ø" + F2(t.Diameter * Units.MmPerInch) + (string.IsNullOrEmpty(t.Comment) ? "" : " " + Shorten(t.Comment, 12)));
                // Preselects the table entry whose slot matches the op's tool, offset by one for
                // MANUAL; no match leaves MANUAL selected.
                if (t.Slot == op.Tool.Slot) sel = i + 1;
            }
            Cyc("tool.slot", "TOOL (table)", names.ToArray(), sel);
            Num("tool.dia", "DIAMETER mm", op.Tool.DiameterMm, "0.##");
            if (op is ChamferOp) Num("tool.tip", "TIP ANGLE °", op.Tool.TipAngleDeg, "0");
            Num("tool.rpm", "SPINDLE rpm", op.Tool.SpindleRpm, "0");
            RowSection("FEEDS mm/min");
            Num("tool.feed", "CUTTING", op.Tool.FeedMmMin, "0");
            Num("tool.plunge", "PLUNGE", op.Tool.PlungeMmMin, "0");
            Num("tool.ramp", "RAMP", op.Tool.RampMmMin, "0");
            Num("tool.lead", "LEAD (0 = cutting)", op.Tool.LeadMmMin, "0");
            Num("tool.finish", "FINISH (0 = cutting)", op.Tool.FinishMmMin, "0");
        }

        /// <summary>
        /// Geometry tab: the pick toggle, then one row per selected reference with a side cycle, a
        /// top/bottom ring toggle and a remove button. FACE also explains that picks are optional.
        /// </summary>
        private void BuildGeomTab(StudioOp op)
        {
            RowSection("GEOMETRY");
            if (op is FaceOp)
            {
                RowInfo("FACE covers the whole stock footprint.");
                RowInfo("Pick bodies to limit it (optional):");
            }
            // A new pick button is created with every rebuild and replaces the field, so ArmPick
            // always updates the instance currently on screen.
            _btnPickGeom = new HelmButton
            {
                Text = _pickArmed ? "◉  PICKING — tap contours (ESC ends)" : "◎  SELECT GEOMETRY IN VIEWER",
                TextPx = 9f * _ux, Weight = 700, Ux = _ux,
                BackColor = Theme.BgPanelDeep,
                BackN = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.1),
                BackH = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.18),
                TextN = Theme.Amber, Latched = _pickArmed, LatchBack = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.24),
                LatchText = Theme.AmberBright,
                BorderN = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.4),
                Bounds = new Rectangle(0, _rowY, _inspBody.ContentWidth - S(8), S(36)),
            };
            _btnPickGeom.Click += (a, e) => ArmPick(!_pickArmed);
            _inspBody.Content.Controls.Add(_btnPickGeom);
            _rowY += S(44);
            RowInfo("Tap an edge to add it · tap again to remove.");
            RowInfo("Bottom ring = through cut · top ring = surface ref.");

            // Body names and the outer-loop test come from a fresh context; a reference whose body
            // is gone is listed by its raw id.
            var s = SelSetup();
            var ctx = s != null ? _proj.ContextFor(s) : null;
            foreach (var g in op.Geometry)
            {
                // Copied per row so each row's handlers change their own reference.
                var gRef = g;
                var body = ctx != null ? ctx.BodyById(g.BodyId) : null;
                string bname = body != null ? body.Name : g.BodyId;
                // The outer loop is worked out now, so after a rotation a loop is labelled outer
                // or hole by the current outline.
                int outerNow = body != null ? QuickParts.OuterLoopIndex(body.Outline) : 0;
                string kind = g.LoopIndex == outerNow ? "outer" : "hole " + g.LoopIndex;
                int rw = _inspBody.ContentWidth;
                var row = new HelmButton
                {
                    Text = Shorten(bname, 10) + " · " + kind,
                    SubText = (g.Ring == "top" ? "TOP ring" : "BOTTOM ring") + " · " + SideName(g.SideOverride),
                    Align = HAlign.Left, TextPx = 9f * _ux, SubPx = 7.5f * _ux, Weight = 600, Ux = _ux,
                    BackColor = Theme.BgPanelDeep, BackN = Theme.BgElement, BackH = Theme.BgControlHover,
                    TextN = Theme.TextPrimary, BorderN = Theme.BorderCol2,
                    Bounds = new Rectangle(0, _rowY, rw - S(100), S(40)),
                };
                HelmTip.Set(row, "Click: cycle the tool side (AUTO → OUTSIDE → INSIDE → ON-LINE)", 12f);
                row.Click += (a, e) =>
                {
                    // Cycles the side override -1 → 0 → 1 → 2 → -1, shown as AUTO, OUTSIDE,
                    // INSIDE, ON-LINE; SideOfRef uses any value of 0 or more as-is.
                    gRef.SideOverride = (gRef.SideOverride >= 2) ? -1 : gRef.SideOverride + 1;
                    AfterOpEdit(op);
                };
                _inspBody.Content.Controls.Add(row);
                var top = new HelmButton
                {
                    Text = g.Ring == "top" ? "T" : "B", TextPx = 8.5f * _ux, Weight = 700, Ux = _ux,
                    BackColor = Theme.BgPanelDeep, BackN = Theme.BgControl, BackH = Theme.BgControlHover,
                    TextN = Theme.TextSecondary, BorderN = Theme.BorderCol2,
                    Bounds = new Rectangle(rw - S(94), _rowY + S(6), S(28), S(28)),
                };
                HelmTip.Set(top, "Toggle TOP/BOTTOM ring (drives SELECTED height)", 12f);
                // The ring also feeds the SELECTED height reference, as the tooltip says, so
                // flipping it can change the op's depths.
                top.Click += (a, e) => { gRef.Ring = (gRef.Ring == "top") ? "bot" : "top"; AfterOpEdit(op); };
                _inspBody.Content.Controls.Add(top);
                var rm = new HelmButton
                {
                    Text = "✕", TextPx = 9f * _ux, Weight = 700, Ux = _ux,
                    BackColor = Theme.BgPanelDeep, BackN = Theme.BgPanelDeep,
                    BackH = Theme.Over(Theme.BgPanelDeep, Theme.Red, 0.2), TextN = Theme.TextMutedC, TextH = Theme.RedSoft,
                    Bounds = new Rectangle(rw - S(60), _rowY + S(6), S(28), S(28)),
                };
                rm.Click += (a, e) => { op.Geometry.Remove(gRef); AfterOpEdit(op); };
                _inspBody.Content.Controls.Add(rm);
                _rowY += S(46);
            }
            // Shown only for kinds that need picks; FACE with no picks covers the whole stock.
            if (op.Geometry.Count == 0 && !(op is FaceOp)) RowInfo("Nothing selected yet.");
        }

        /// <summary>
        /// Label for a side override; -1 and any other value read as AUTO.
        /// </summary>
        private static string SideName(int over)
        {
            switch (over)
            {
                case 0: return "OUTSIDE";
                case 1: return "INSIDE";
                case 2: return "ON-LINE";
                default: return "AUTO side";
            }
        }

        /// <summary>
        /// Heights tab: for each of the five heights, a FROM cycle over only the references allowed
        /// for it, and an offset in mm.
        /// </summary>
        private void BuildHeightsTab(StudioOp op)
        {
            var hs = op.Heights;
            RowSection("CLEARANCE — safe travel between ops");
            // Stored references are mapped to cycle indices. A clearance stored as STOCK TOP shows
            // index 1 of RETRACT, STOCK TOP, MODEL TOP.
            Cyc("h.cr", "FROM", new[] { HeightRefNames[OpHeights.RefRetract], HeightRefNames[OpHeights.RefStockTop], HeightRefNames[OpHeights.RefModelTop] },
                RefToIdx(hs.ClearanceRef, OpHeights.RefRetract, OpHeights.RefStockTop, OpHeights.RefModelTop));
            Num("h.co", "OFFSET mm", hs.ClearanceOff, "0.##");
            RowSection("RETRACT — rapid plane inside the op");
            Cyc("h.rr", "FROM", new[] { HeightRefNames[OpHeights.RefStockTop], HeightRefNames[OpHeights.RefModelTop] },
                RefToIdx(hs.RetractRef, OpHeights.RefStockTop, OpHeights.RefModelTop));
            Num("h.ro", "OFFSET mm", hs.RetractOff, "0.##");
            RowSection("FEED — where plunging starts");
            Cyc("h.fr", "FROM", new[] { HeightRefNames[OpHeights.RefTopHeight], HeightRefNames[OpHeights.RefRetract] },
                RefToIdx(hs.FeedRef, OpHeights.RefTopHeight, OpHeights.RefRetract));
            Num("h.fo", "OFFSET mm", hs.FeedOff, "0.##");
            RowSection("TOP — where cutting starts");
            Cyc("h.tr", "FROM", new[] { HeightRefNames[OpHeights.RefStockTop], HeightRefNames[OpHeights.RefModelTop], HeightRefNames[OpHeights.RefSelected] },
                RefToIdx(hs.TopRef, OpHeights.RefStockTop, OpHeights.RefModelTop, OpHeights.RefSelected));
            Num("h.to", "OFFSET mm", hs.TopOff, "0.##");
            RowSection("BOTTOM — the final depth");
            Cyc("h.br", "FROM", new[] { HeightRefNames[OpHeights.RefSelected], HeightRefNames[OpHeights.RefStockBottom], HeightRefNames[OpHeights.RefModelBottom], HeightRefNames[OpHeights.RefModelTop], HeightRefNames[OpHeights.RefStockTop] },
                RefToIdx(hs.BottomRef, OpHeights.RefSelected, OpHeights.RefStockBottom, OpHeights.RefModelBottom, OpHeights.RefModelTop, OpHeights.RefStockTop));
            Num("h.bo", "OFFSET mm", hs.BottomOff, "0.##");
            RowInfo("Z0 = the BED (#25). A bottom below it is refused.");
        }

        /// <summary>
        /// Returns the position of reference in map, or 0 when it is not one of the allowed
        /// options, so an unlisted reference shows as the first option.
        /// </summary>
        private static int RefToIdx(int reference, params int[] map)
        {
            for (int i = 0; i < map.Length; i++) if (map[i] == reference) return i;
            return 0;
        }

        /// <summary>
        /// Reverse of RefToIdx with the index clamped into range; the same map must be passed as
        /// when the cycle was built.
        /// </summary>
        private static int IdxToRef(int idx, params int[] map)
        {
            return map[Math.Max(0, Math.Min(map.Length - 1, idx))];
        }

        /// <summary>
        /// Passes tab: only the fields of the selected op's kind are shown. Keys such as "p.climb"
        /// are reused across kinds with a segmented, toggle or other control, which matters because
        /// EdSeg and EdTog cast by type.
        /// </summary>
        private void BuildPassesTab(StudioOp op)
        {
            if (op is ContourOp c)
            {
                RowSection("DIRECTION");
                // Index 0 means climb; ApplyPasses turns the selected index back into the bool
                // with == 0.
                Seg("p.climb", "", new[] { "CLIMB", "CONVENTIONAL" }, c.Passes.Climb ? 0 : 1);
                RowSection("DEPTHS");
                Tog("p.multi", "MULTIPLE DEPTHS", c.Passes.MultipleDepths);
                Num("p.step", "MAX STEPDOWN mm", c.Passes.StepdownMm, "0.##");
                Num("p.finstep", "FINISH STEPDOWN mm (0 off)", c.Passes.FinishStepdownMm, "0.##");
                RowSection("SIDE FINISHING");
                Num("p.fpasses", "FINISH PASSES (0 off)", c.Passes.FinishPasses, "0");
                Num("p.fstepover", "FINISH STEPOVER mm", c.Passes.FinishStepoverMm, "0.##");
                Tog("p.frepeat", "REPEAT AT ALL DEPTHS", c.Passes.RepeatFinishAllDepths);
                RowSection("ROUGHING");
                Num("p.rpasses", "EXTRA ROUGH PASSES", c.Passes.RoughPasses, "0");
                Num("p.rstepover", "ROUGH STEPOVER mm", c.Passes.RoughStepoverMm, "0.##");
                RowSection("STOCK TO LEAVE");
                Num("p.rstock", "RADIAL (wall) mm", c.Passes.RadialStockMm, "0.##");
                Num("p.astock", "AXIAL (floor) mm", c.Passes.AxialStockMm, "0.##");
                Num("p.arctol", "ARC FIT TOL mm (0 = G1)", c.Passes.ArcFitTolMm, "0.###");
                RowSection("HOLDING TABS");
                Tog("t.on", "TABS", c.Tabs.Enabled);
                Seg("t.shape", "SHAPE", new[] { "RECTANGLE", "TRIANGLE" }, c.Tabs.Triangle ? 1 : 0);
                Num("t.w", "WIDTH mm", c.Tabs.WidthMm, "0.#");
                Num("t.h", "HEIGHT mm", c.Tabs.HeightMm, "0.##");
                Seg("t.mode", "PLACE BY", new[] { "COUNT", "DISTANCE" }, c.Tabs.ByDistance ? 1 : 0);
                Num("t.count", "COUNT", c.Tabs.Count, "0");
                Num("t.dist", "DISTANCE mm", c.Tabs.DistanceMm, "0");
                Tog("t.smart", "SMART (longest edges)", c.Tabs.Smart);
            }
            else if (op is PocketOp po)
            {
                Seg("p.climb", "DIRECTION", new[] { "CLIMB", "CONVENTIONAL" }, po.Passes.Climb ? 0 : 1);
                // Stepover is stored as a fraction and edited as a percentage: 0.4 is shown as 40.
                Num("p.stepover", "STEPOVER % of tool", po.StepoverFrac * 100, "0");
                Num("p.step", "MAX STEPDOWN mm", po.Passes.StepdownMm, "0.##");
                Num("p.fpasses", "WALL FINISH PASSES", po.Passes.FinishPasses, "0");
                Num("p.fstepover", "FINISH STEPOVER mm", po.Passes.FinishStepoverMm, "0.##");
                Num("p.rstock", "RADIAL STOCK mm", po.Passes.RadialStockMm, "0.##");
                Num("p.astock", "AXIAL STOCK mm", po.Passes.AxialStockMm, "0.##");
                Num("p.arctol", "ARC FIT TOL mm", po.Passes.ArcFitTolMm, "0.###");
            }
            else if (op is FaceOp f)
            {
                Num("p.stepover", "STEPOVER % of tool", f.StepoverFrac * 100, "0");
                Seg("p.dir", "PASSES RUN", new[] { "ALONG X", "ALONG Y" }, f.AlongY ? 1 : 0);
                Tog("p.both", "BOTH WAYS (serpentine)", f.BothWays);
                Num("p.step", "MAX STEPDOWN mm", f.Passes.StepdownMm, "0.##");
            }
            else if (op is BoreOp bo)
            {
                Num("p.pitch", "HELIX PITCH mm/rev", bo.PitchMm, "0.##");
                Tog("p.finbot", "FLAT FINISH LAP AT BOTTOM", bo.FinishBottom);
                Tog("p.climb", "CLIMB (CCW)", bo.Climb);
            }
            else if (op is CircularOp ci)
            {
                Num("p.dia", "TARGET Ø mm (0 = selected)", ci.DiameterMm, "0.##");
                Num("p.stepover", "STEPOVER % of tool", ci.StepoverFrac * 100, "0");
                Num("p.pitch", "HELIX PITCH mm/rev", ci.PitchMm, "0.##");
                Num("p.step", "MAX STEPDOWN mm", ci.Passes.StepdownMm, "0.##");
                Tog("p.climb", "CLIMB (CCW)", ci.Passes.Climb);
            }
            else if (op is DrillOp dr)
            {
                Num("p.peck", "PECK DEPTH mm (0 = single)", dr.PeckMm, "0.##");
                Seg("p.retr", "BETWEEN PECKS", new[] { "CHIP BREAK", "FULL RETRACT" }, dr.FullRetract ? 1 : 0);
                Num("p.dwell", "BOTTOM DWELL s", dr.DwellSec, "0.#");
            }
            else if (op is TraceOp tr)
            {
                Num("p.slotw", "SLOT WIDTH mm (0 = on-line)", tr.SlotWidthMm, "0.##");
                Num("p.step", "MAX STEPDOWN mm", tr.Passes.StepdownMm, "0.##");
                Tog("p.climb", "CLIMB", tr.Passes.Climb);
                Num("p.arctol", "ARC FIT TOL mm", tr.Passes.ArcFitTolMm, "0.###");
            }
            else if (op is ChamferOp ch)
            {
                Num("p.width", "CHAMFER WIDTH mm", ch.WidthMm, "0.##");
                Num("p.tipoff", "TIP OFFSET mm", ch.TipOffsetMm, "0.##");
                Tog("p.climb", "CLIMB", ch.Climb);
                RowInfo("Depth and side come from the V geometry.");
            }
        }

        /// <summary>
        /// Link tab for kinds that carry an OpLinking: entry style, lead-in and lead-out arcs and
        /// link behaviour; other kinds show an info line only.
        /// </summary>
        private void BuildLinkTab(StudioOp op)
        {
            var lk = LinkingOf(op);
            if (lk == null)
            {
                RowInfo("No linking options for this operation —");
                RowInfo("entries are built into its cycle.");
                return;
            }
            bool isCont = op is ContourOp;
            RowSection("ENTRY");
            // Entry is stored as the index itself: 0 plunge, 1 ramp, 2 spiral lap.
            Seg("l.entry", "", new[] { "PLUNGE", "RAMP", "SPIRAL LAP" }, lk.Entry);
            Num("l.rampang", "RAMP ANGLE °", lk.RampAngleDeg, "0.#");
            RowSection("LEAD-IN (arc off the wall)");
            Tog("l.lin", "LEAD-IN", lk.LeadIn);
            Num("l.lir", "RADIUS mm", lk.LeadInRadiusMm, "0.##");
            Num("l.lis", "SWEEP °", lk.LeadInSweepDeg, "0");
            Num("l.lie", "LINEAR EXT mm", lk.LeadInExtMm, "0.##");
            RowSection("LEAD-OUT");
            Tog("l.same", "SAME AS LEAD-IN", lk.LeadOutSame);
            Tog("l.lout", "LEAD-OUT", lk.LeadOut);
            Num("l.lor", "RADIUS mm", lk.LeadOutRadiusMm, "0.##");
            Num("l.los", "SWEEP °", lk.LeadOutSweepDeg, "0");
            Num("l.loe", "LINEAR EXT mm", lk.LeadOutExtMm, "0.##");
            RowSection("LINKS");
            Tog("l.keep", "KEEP TOOL DOWN (when safe)", lk.KeepToolDown);
            if (isCont) Tog("l.smart", "SMART START (longest edge)", ((ContourOp)op).SmartStart);
            RowInfo("RAMP without leads always retracts between");
            RowInfo("passes — the pass-transition gouge rule.");
        }

        /// <summary>
        /// Only contour, pocket, trace and chamfer ops have linking settings; every other kind
        /// returns null.
        /// </summary>
        private static OpLinking LinkingOf(StudioOp op)
        {
            if (op is ContourOp c) return c.Linking;
            if (op is PocketOp p) return p.Linking;
            if (op is TraceOp t) return t.Linking;
            if (op is ChamferOp ch) return ch.Linking;
            return null;
        }

        /// <summary>
        /// Writes the open tab's editors back into the selected op, clamping each value, then marks
        /// the project dirty and refreshes. With no op selected it applies the setup page instead.
        /// </summary>
        private void ApplyInspector()
        {
            var op = SelOp();
            if (op == null) { ApplySetupInspector(); return; }
            // There is no GEOM case: geometry rows change the op directly and call AfterOpEdit
            // themselves.
            switch (_inspTab)
            {
                case 0:   // tool
                    // Cycle index 0 is MANUAL and sets slot -1; index n selects the table tool at
                    // n - 1 and copies its slot, diameter and comment.
                    int ti = EdCyc("tool.slot", 0);
                    if (ti == 0) op.Tool.Slot = -1;
                    else if (ti - 1 < _tools.Count)
                    {
                        var t = _tools[ti - 1];
                        op.Tool.Slot = t.Slot;
                        op.Tool.DiameterMm = Math.Round(t.Diameter * Units.MmPerInch, 3);
                        op.Tool.Label = t.Comment ?? "";
                        Control dc;
                        // The table diameter is written into the box under _loading so the change
                        // does not restart the debounce. The line below then reads the box back,
                        // so the stored diameter is its 2-place text: 3.175 becomes 3.18.
                        if (_ed.TryGetValue("tool.dia", out dc)) { _loading = true; ((DarkTextBox)dc).Text = F2(op.Tool.DiameterMm); _loading = false; }
                    }
                    op.Tool.DiameterMm = Math.Max(0, EdNum("tool.dia", op.Tool.DiameterMm));
                    if (op is ChamferOp) op.Tool.TipAngleDeg = EdNum("tool.tip", op.Tool.TipAngleDeg);
                    op.Tool.SpindleRpm = Math.Max(0, EdNum("tool.rpm", op.Tool.SpindleRpm));
                    // Cutting, plunge and ramp feeds are held at 1 mm/min or more; lead and finish
                    // may be 0, which their labels describe as using the cutting feed.
                    op.Tool.FeedMmMin = Math.Max(1, EdNum("tool.feed", op.Tool.FeedMmMin));
                    op.Tool.PlungeMmMin = Math.Max(1, EdNum("tool.plunge", op.Tool.PlungeMmMin));
                    op.Tool.RampMmMin = Math.Max(1, EdNum("tool.ramp", op.Tool.RampMmMin));
                    op.Tool.LeadMmMin = Math.Max(0, EdNum("tool.lead", op.Tool.LeadMmMin));
                    op.Tool.FinishMmMin = Math.Max(0, EdNum("tool.finish", op.Tool.FinishMmMin));
                    break;
                case 2:   // heights
                    var hs = op.Heights;
                    // Each cycle index is mapped back through the same option list its row was
                    // built with in BuildHeightsTab.
                    hs.ClearanceRef = IdxToRef(EdCyc("h.cr", 0), OpHeights.RefRetract, OpHeights.RefStockTop, OpHeights.RefModelTop);
                    hs.ClearanceOff = EdNum("h.co", hs.ClearanceOff);
                    hs.RetractRef = IdxToRef(EdCyc("h.rr", 0), OpHeights.RefStockTop, OpHeights.RefModelTop);
                    hs.RetractOff = EdNum("h.ro", hs.RetractOff);
                    hs.FeedRef = IdxToRef(EdCyc("h.fr", 0), OpHeights.RefTopHeight, OpHeights.RefRetract);
                    hs.FeedOff = EdNum("h.fo", hs.FeedOff);
                    hs.TopRef = IdxToRef(EdCyc("h.tr", 0), OpHeights.RefStockTop, OpHeights.RefModelTop, OpHeights.RefSelected);
                    hs.TopOff = EdNum("h.to", hs.TopOff);
                    hs.BottomRef = IdxToRef(EdCyc("h.br", 0), OpHeights.RefSelected, OpHeights.RefStockBottom, OpHeights.RefModelBottom, OpHeights.RefModelTop, OpHeights.RefStockTop);
                    hs.BottomOff = EdNum("h.bo", hs.BottomOff);
                    break;
                case 3:   // passes
                    ApplyPasses(op);
                    break;
                case 4:   // link
                    var lk = LinkingOf(op);
                    if (lk != null)
                    {
                        lk.Entry = EdSeg("l.entry", lk.Entry);
                        // Ramp angle is clamped to 0.5 to 45°, lead sweeps to 5 to 180°, and lead
                        // radii to at least 0.1 mm.
                        lk.RampAngleDeg = Math.Max(0.5, Math.Min(45, EdNum("l.rampang", lk.RampAngleDeg)));
                        lk.LeadIn = EdTog("l.lin", lk.LeadIn);
                        lk.LeadInRadiusMm = Math.Max(0.1, EdNum("l.lir", lk.LeadInRadiusMm));
                        lk.LeadInSweepDeg = Math.Max(5, Math.Min(180, EdNum("l.lis", lk.LeadInSweepDeg)));
                        lk.LeadInExtMm = Math.Max(0, EdNum("l.lie", lk.LeadInExtMm));
                        lk.LeadOutSame = EdTog("l.same", lk.LeadOutSame);
                        lk.LeadOut = EdTog("l.lout", lk.LeadOut);
                        lk.LeadOutRadiusMm = Math.Max(0.1, EdNum("l.lor", lk.LeadOutRadiusMm));
                        lk.LeadOutSweepDeg = Math.Max(5, Math.Min(180, EdNum("l.los", lk.LeadOutSweepDeg)));
                        lk.LeadOutExtMm = Math.Max(0, EdNum("l.loe", lk.LeadOutExtMm));
                        lk.KeepToolDown = EdTog("l.keep", lk.KeepToolDown);
                        if (op is ContourOp cx) cx.SmartStart = EdTog("l.smart", cx.SmartStart);
                    }
                    break;
            }
            _dirty = true; _previewValid = false;
            _saveTimer.Stop(); _saveTimer.Start();
            RefreshOpFeedback(); RebuildTree();
        }

        /// <summary>
        /// Reads the passes editors for the op's kind and clamps them; each missing key keeps the
        /// current value.
        /// </summary>
        private void ApplyPasses(StudioOp op)
        {
            if (op is ContourOp c)
            {
                c.Passes.Climb = EdSeg("p.climb", c.Passes.Climb ? 0 : 1) == 0;
                c.Passes.MultipleDepths = EdTog("p.multi", c.Passes.MultipleDepths);
                c.Passes.StepdownMm = Math.Max(0.05, EdNum("p.step", c.Passes.StepdownMm));
                c.Passes.FinishStepdownMm = Math.Max(0, EdNum("p.finstep", c.Passes.FinishStepdownMm));
                // Counts are truncated to integers after clamping: 2.7 finish passes becomes 2.
                c.Passes.FinishPasses = (int)Math.Max(0, EdNum("p.fpasses", c.Passes.FinishPasses));
                c.Passes.FinishStepoverMm = Math.Max(0.05, EdNum("p.fstepover", c.Passes.FinishStepoverMm));
                c.Passes.RepeatFinishAllDepths = EdTog("p.frepeat", c.Passes.RepeatFinishAllDepths);
                c.Passes.RoughPasses = (int)Math.Max(0, EdNum("p.rpasses", c.Passes.RoughPasses));
                c.Passes.RoughStepoverMm = Math.Max(0.1, EdNum("p.rstepover", c.Passes.RoughStepoverMm));
                c.Passes.RadialStockMm = Math.Max(0, EdNum("p.rstock", c.Passes.RadialStockMm));
                c.Passes.AxialStockMm = Math.Max(0, EdNum("p.astock", c.Passes.AxialStockMm));
                c.Passes.ArcFitTolMm = Math.Max(0, EdNum("p.arctol", c.Passes.ArcFitTolMm));
                c.Tabs.Enabled = EdTog("t.on", c.Tabs.Enabled);
                c.Tabs.Triangle = EdSeg("t.shape", c.Tabs.Triangle ? 1 : 0) == 1;
                c.Tabs.WidthMm = Math.Max(1, EdNum("t.w", c.Tabs.WidthMm));
                c.Tabs.HeightMm = Math.Max(0.2, EdNum("t.h", c.Tabs.HeightMm));
                c.Tabs.ByDistance = EdSeg("t.mode", c.Tabs.ByDistance ? 1 : 0) == 1;
                // At least one tab, and tabs at least 10 mm apart when placed by distance.
                c.Tabs.Count = (int)Math.Max(1, EdNum("t.count", c.Tabs.Count));
                c.Tabs.DistanceMm = Math.Max(10, EdNum("t.dist", c.Tabs.DistanceMm));
                c.Tabs.Smart = EdTog("t.smart", c.Tabs.Smart);
            }
            else if (op is PocketOp po)
            {
                po.Passes.Climb = EdSeg("p.climb", po.Passes.Climb ? 0 : 1) == 0;
                // Percentage back to fraction, clamped to 5 to 95%: an entry of 120 stores 0.95,
                // and one of 2 stores 0.05.
                po.StepoverFrac = Math.Max(0.05, Math.Min(0.95, EdNum("p.stepover", po.StepoverFrac * 100) / 100));
                po.Passes.StepdownMm = Math.Max(0.05, EdNum("p.step", po.Passes.StepdownMm));
                po.Passes.FinishPasses = (int)Math.Max(0, EdNum("p.fpasses", po.Passes.FinishPasses));
                po.Passes.FinishStepoverMm = Math.Max(0.05, EdNum("p.fstepover", po.Passes.FinishStepoverMm));
                po.Passes.RadialStockMm = Math.Max(0, EdNum("p.rstock", po.Passes.RadialStockMm));
                po.Passes.AxialStockMm = Math.Max(0, EdNum("p.astock", po.Passes.AxialStockMm));
                po.Passes.ArcFitTolMm = Math.Max(0, EdNum("p.arctol", po.Passes.ArcFitTolMm));
            }
            else if (op is FaceOp f2)
            {
                // Facing uses a tighter floor than pocketing: stepover never drops below 10% of
                // the tool.
                f2.StepoverFrac = Math.Max(0.1, Math.Min(0.95, EdNum("p.stepover", f2.StepoverFrac * 100) / 100));
                f2.AlongY = EdSeg("p.dir", f2.AlongY ? 1 : 0) == 1;
                f2.BothWays = EdTog("p.both", f2.BothWays);
                f2.Passes.StepdownMm = Math.Max(0.05, EdNum("p.step", f2.Passes.StepdownMm));
            }
            else if (op is BoreOp bo)
            {
                bo.PitchMm = Math.Max(0.05, EdNum("p.pitch", bo.PitchMm));
                bo.FinishBottom = EdTog("p.finbot", bo.FinishBottom);
                bo.Climb = EdTog("p.climb", bo.Climb);
            }
            else if (op is CircularOp ci)
            {
                ci.DiameterMm = Math.Max(0, EdNum("p.dia", ci.DiameterMm));
                ci.StepoverFrac = Math.Max(0.05, Math.Min(0.95, EdNum("p.stepover", ci.StepoverFrac * 100) / 100));
                ci.PitchMm = Math.Max(0.05, EdNum("p.pitch", ci.PitchMm));
                ci.Passes.StepdownMm = Math.Max(0.05, EdNum("p.step", ci.Passes.StepdownMm));
                ci.Passes.Climb = EdTog("p.climb", ci.Passes.Climb);
            }
            else if (op is DrillOp dr)
            {
                dr.PeckMm = Math.Max(0, EdNum("p.peck", dr.PeckMm));
                dr.FullRetract = EdSeg("p.retr", dr.FullRetract ? 1 : 0) == 1;
                dr.DwellSec = Math.Max(0, EdNum("p.dwell", dr.DwellSec));
            }
            else if (op is TraceOp tr)
            {
                tr.SlotWidthMm = Math.Max(0, EdNum("p.slotw", tr.SlotWidthMm));
                tr.Passes.StepdownMm = Math.Max(0.05, EdNum("p.step", tr.Passes.StepdownMm));
                tr.Passes.Climb = EdTog("p.climb", tr.Passes.Climb);
                tr.Passes.ArcFitTolMm = Math.Max(0, EdNum("p.arctol", tr.Passes.ArcFitTolMm));
            }
            else if (op is ChamferOp ch)
            {
                ch.WidthMm = Math.Max(0.05, EdNum("p.width", ch.WidthMm));
                ch.TipOffsetMm = Math.Max(0, EdNum("p.tipoff", ch.TipOffsetMm));
                ch.Climb = EdTog("p.climb", ch.Climb);
            }
        }

        /// <summary>
        /// Setup page: rename, send-target WCS, stock thickness with the currently computed stock
        /// top, spindle mode and tool-change mode. It is built under _loading like the op tabs.
        /// </summary>
        private void RebuildSetupInspector(StudioSetup s)
        {
            if (s == null) { HideInspector(); return; }
            foreach (var t in _inspTabs) t.Visible = false;     // one page: the setup itself
            _loading = true;
            _ed.Clear();
            RowsBegin();
            RowSection("SETUP");
            var nameBtn = new HelmButton
            {
                Text = s.Name + "  ✎", TextPx = 10f * _ux, Weight = 700, Ux = _ux, Align = HAlign.Left,
                BackColor = Theme.BgPanelDeep, BackN = Theme.BgControl, BackH = Theme.BgControlHover,
                TextN = Theme.TextPrimary, BorderN = Theme.BorderCol2,
                Bounds = new Rectangle(0, _rowY, _inspBody.ContentWidth - S(8), S(32)),
            };
            nameBtn.Click += (a, e) =>
            {
                string n = TextPrompt.Show(this, _ux, "RENAME SETUP", "Setup name", s.Name);
                // A rename reopens the setup page so the title and name button show the new name.
                if (!string.IsNullOrEmpty(n)) { s.Name = n; AfterEdit(); ShowSetupInspector(s); }
            };
            _inspBody.Content.Controls.Add(nameBtn);
            _rowY += S(40);
            RowSection("WORK COORDINATE SYSTEM");
            // Index 0 leaves the WCS to the fixture active at send time; 1 to 6 pin G54 to G59,
            // the range DoSend checks.
            Cyc("s.wcs", "SEND TARGET", new[] { "ACTIVE AT SEND", "G54", "G55", "G56", "G57", "G58", "G59" }, s.WcsIndex);
            RowInfo("The program itself never switches WCS —");
            RowInfo("it lands in this fixture's library at SEND.");
            RowSection("STOCK");
            // Shows what StockTopOf computes for the setup right now, next to the stored
            // thickness.
            Num("s.stock", "THICKNESS mm (0 = tallest body)", s.StockThicknessMm, "0.##");
            RowInfo("Auto right now: " + F1(_proj.StockTopOf(s)) + " mm (Z0 = bed)");
            RowSection("SPINDLE");
            Seg("s.spindle", "", new[] { "AUTO (S · M3/M5)", "MANUAL (none)" }, s.SpindleAuto ? 0 : 1);
            Num("s.spinup", "SPIN-UP DWELL s", s.SpindleSpinupSec, "0.#");
            RowSection("TOOL CHANGE BETWEEN OPS");
            // Stored as the index itself: 0 M0 pause, 1 T + M6, 2 none.
            Seg("s.tc", "", new[] { "M0 PAUSE", "T + M6", "NONE" }, s.ToolChangeMode);
            RowInfo("M0 pauses for a hand change — tool length is");
            RowInfo("NOT auto-compensated; keep stickout equal.");
            RowsEnd();
            _loading = false;
        }

        /// <summary>
        /// Writes the setup page back. It does nothing while an op is selected, because the editor
        /// map then holds that op's keys.
        /// </summary>
        private void ApplySetupInspector()
        {
            var s = SelSetup();
            if (s == null || _selOp != "") return;
            s.WcsIndex = EdCyc("s.wcs", s.WcsIndex);
            s.StockThicknessMm = Math.Max(0, EdNum("s.stock", s.StockThicknessMm));
            s.SpindleAuto = EdSeg("s.spindle", s.SpindleAuto ? 0 : 1) == 0;
            s.SpindleSpinupSec = Math.Max(0, EdNum("s.spinup", s.SpindleSpinupSec));
            s.ToolChangeMode = EdSeg("s.tc", s.ToolChangeMode);
            _dirty = true; _previewValid = false;
            _saveTimer.Stop(); _saveTimer.Start();
            RebuildTree(); RefreshOpFeedback();
        }

        // ---- generate / preview / send -----------------------------------------

        private void DoPreviewSetup()
        {
            // Generates the selected setup. On error, the path is cleared and the error shown; on
            // success, the G-code is parsed into segments for the viewer and the stats line.
            var s = SelSetup();
            if (s == null) return;
            _lastGen = _proj.GenerateSetup(s);
            // A failed generation leaves _previewValid false, so SEND stays blocked until a
            // preview succeeds.
            if (_lastGen.Error != null)
            {
                _previewValid = false;
                _viewer.SetSegments(new List<PathSeg>());
                _viewer.SetPreviewError(_lastGen.Error);
                _lblErr.Text = _lastGen.Error;
                _lblErr.Invalidate();
                _lblHint.Text = "Resolve the error, then PREVIEW again";
                _lblHint.TextN = Theme.RedSoft; _lblHint.Invalidate();
                return;
            }
            string gErr;
            // A parser message is shown in the error line but does not block the preview; whatever
            // segments were parsed are still drawn and the preview counts as valid.
            var segs = GCodeParser.Parse(_lastGen.GCode, out gErr);
            _viewer.SetPreviewError(null);
            _viewer.SetClassedOverlay(null);
            _viewer.SetSegments(segs);
            // Turns the PATHS layer on if it was off, and saves that chip state, so the previewed
            // program is visible.
            if (!_chipPaths.Latched) { _chipPaths.Latched = true; PushLayerChips(); }
            _previewValid = true;
            _lblErr.Text = gErr ?? "";
            _lblErr.Invalidate();
            // Estimate is rounded with a floor of 1 minute, and cut length is shown in metres:
            // 12345 mm shows as "12.3 M".
            _lblStats.Text = s.Name.ToUpperInvariant() + "   ·   OPS " + _lastGen.Plans.Count + "   ·   EST " +
                Math.Max(1, (int)Math.Round(_lastGen.EstMinutes)) + " MIN   ·   CUT " +
                (_lastGen.CutLengthMm / 1000).ToString("0.0", CultureInfo.InvariantCulture) + " M   ·   STOCK TOP Z" +
                F1(_lastGen.StockTopZ) + "   ·   CLEAR Z" + F1(_lastGen.ClearZ);
            _lblStats.Invalidate();
            _lblHint.Text = "Program ready — review, then SEND";
            _lblHint.TextN = Theme.RunGreenLight; _lblHint.Invalidate();
        }

        /// <summary>
        /// Sends the selected setup's program to the fixture library after a confirmation that
        /// summarises it, then loads the stored entry.
        /// </summary>
        private void DoSend()
        {
            var s = SelSetup();
            if (s == null) return;
            if (!_previewValid)
            {
                HelmDialog.Alert(this, "STUDIO", "Preview first",
                    "PREVIEW SETUP builds and shows the exact program before it can be sent.", HelmDialog.Tone.Warn);
                return;
            }
            // The program is generated again rather than reused, so the file written is built from
            // the project as it is now.
            _lastGen = _proj.GenerateSetup(s);
            if (_lastGen.Error != null)
            {
                _previewValid = false;
                _lblErr.Text = _lastGen.Error; _lblErr.Invalidate();
                return;
            }
            // The setup's pinned WCS wins; otherwise the active fixture is used, raised to at
            // least 1.
            int target = (s.WcsIndex >= 1 && s.WcsIndex <= 6) ? s.WcsIndex : Math.Max(1, _activeFixture());
            int toolChanges = 0;
            int last = int.MinValue;
            // Counts slot changes between consecutive ops, never the first op: slots 3, 3, 5, 3
            // give 2 changes.
            for (int i = 0; i < _lastGen.Plans.Count; i++)
            {
                int slot = _lastGen.Plans[i].Key.Tool.Slot;
                if (i > 0 && slot != last) toolChanges++;
                last = slot;
            }
            var body = "Setup: " + s.Name + " (" + _lastGen.Plans.Count + " ops)" +
                       "\nFixture library: " + FixtureLibrary.GName(target) +
                       (s.WcsIndex >= 1 ? " (setup override)" : " (active)") +
                       "\nEstimated: " + Math.Max(1, (int)Math.Round(_lastGen.EstMinutes)) + " min · cut " +
                       (_lastGen.CutLengthMm / 1000).ToString("0.0", CultureInfo.InvariantCulture) + " m" +
                       "\nSpindle: " + (s.SpindleAuto ? "AUTO (S/M3/M5 in program)" : "MANUAL — start it yourself") +
                       (toolChanges > 0 ? "\nTool changes: " + toolChanges + " (M0 pause — equal stickout!)" : "") +
                       "\nZ0 = the BED · stock top Z" + F1(_lastGen.StockTopZ);
            if (!HelmDialog.Confirm(this, "SEND TO WORKSPACE", "Load this program?", body, "SEND", HelmDialog.Tone.Confirm))
                return;
            try
            {
                // The temp file name is built from sanitized project and setup names, so spaces
                // and other symbols become underscores.
                string tmpPath = Path.Combine(Path.GetTempPath(),
                    "studio-" + Sanitize(_proj.Name) + "-" + Sanitize(s.Name) + ".nc");
                File.WriteAllText(tmpPath, _lastGen.GCode);
                string err;
                // The library stores its own entry from the temp file; a null entry means it
                // refused, and its error is shown.
                var entry = _lib.AddProgram(target, tmpPath, "Studio · " + _proj.Name + " · " + s.Name, out err);
                if (entry == null)
                {
                    HelmDialog.Alert(this, "SEND", "Could not store the program", err ?? "unknown error", HelmDialog.Tone.Warn);
                    return;
                }
                // The loader gets the library entry's path, not the temp file.
                _loadFile(entry.Path);
            }
            catch (Exception ex)
            {
                HelmDialog.Alert(this, "SEND", "Send failed", ex.Message, HelmDialog.Tone.Warn);
            }
        }

        // ---- project & autosave --------------------------------------------------

        private string StudioDir { get { return Path.Combine(_cfg.DataDir, "Studio"); } }
        /// <summary>
        /// The autosave is a single fixed file in the Studio folder, overwritten by every save
        /// regardless of the project name.
        /// </summary>
        private string AutosavePath { get { return Path.Combine(StudioDir, "_autosave.helmstudio"); } }

        /// <summary>
        /// Restores the autosaved project if the file exists and loads. Any failure, thrown or
        /// reported, falls back to an empty project without telling the user.
        /// </summary>
        private void LoadAutosaveOrNew()
        {
            try
            {
                if (File.Exists(AutosavePath))
                {
                    string err;
                    var back = StudioProject.Load(AutosavePath, out err);
                    if (back != null)
                    {
                        _proj = back;
                        _lblProject.Text = _proj.Name + "  (auto-restored)";
                        _lblProject.Invalidate();
                        RebuildBodyList();
                        RefreshScene();
                        return;
                    }
                }
            }
            catch { }
            _proj = new StudioProject();
        }

        /// <summary>
        /// Writes the autosave only when there are unsaved changes. Save returns null on success,
        /// and only then is _dirty cleared, so a failed write is retried on the next trigger.
        /// </summary>
        private void PersistAutosave()
        {
            if (!_dirty) return;
            try { if (_proj.Save(AutosavePath) == null) _dirty = false; }
            catch { }
        }

        /// <summary>
        /// Starts an empty project, asking first only when the current one has changes, bodies or
        /// setups. The old state is autosaved before it is replaced.
        /// </summary>
        private void DoNewProject()
        {
            if (_dirty || _proj.Bodies.Count > 0 || _proj.Setups.Count > 0)
                if (!HelmDialog.Confirm(this, "NEW PROJECT", "Start fresh?",
                        "The current project stays in its file (and the autosave).", "NEW", HelmDialog.Tone.Warn))
                    return;
            PersistAutosave();
            _proj = new StudioProject();
            _selBody = _selSetup = _selOp = "";
            _lblProject.Text = _proj.Name; _lblProject.Invalidate();
            HideInspector();
            // Marked dirty so the empty project replaces the previous autosave on the next flush.
            _dirty = true;
            AfterEdit();
            SwitchMode(0);
        }

        /// <summary>
        /// Saves under a prompted name as &lt;sanitized name&gt;.helmstudio in the Studio folder;
        /// the name also becomes the project name, even if the save then fails.
        /// </summary>
        private void DoSaveProject()
        {
            string n = TextPrompt.Show(this, _ux, "SAVE PROJECT", "Project name", _proj.Name);
            if (string.IsNullOrEmpty(n)) return;
            _proj.Name = n;
            string path = Path.Combine(StudioDir, Sanitize(n) + ".helmstudio");
            string err = _proj.Save(path);
            if (err != null)
            {
                HelmDialog.Alert(this, "SAVE", "Could not save", err, HelmDialog.Tone.Warn);
                return;
            }
            // After a successful save the autosave is refreshed too, if there were unsaved
            // changes.
            PersistAutosave();
            _lblProject.Text = n; _lblProject.Invalidate();
            _lblHint.Text = "Saved: " + Path.GetFileName(path);
            _lblHint.TextN = Theme.RunGreenLight; _lblHint.Invalidate();
        }

        /// <summary>
        /// Opens a project file, autosaving the current project first. It then selects nothing,
        /// closes the inspector, and opens in manufacture mode when the project has setups,
        /// otherwise in design mode.
        /// </summary>
        private void DoOpenProject()
        {
            using (var dlg = new OpenFileDialog
            {
                Filter = "TorveFen Studio projects|*.helmstudio",
                Title = "Open Studio project",
            })
            {
                if (Directory.Exists(StudioDir)) dlg.InitialDirectory = StudioDir;
                else dlg.InitialDirectory = _cfg.DataDir;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string err;
                var loaded = StudioProject.Load(dlg.FileName, out err);
                if (loaded == null)
                {
                    HelmDialog.Alert(this, "OPEN", "Could not open", err, HelmDialog.Tone.Warn);
                    return;
                }
                PersistAutosave();
                _proj = loaded;
                _selBody = _selSetup = _selOp = "";
                _lblProject.Text = _proj.Name; _lblProject.Invalidate();
                HideInspector();
                _dirty = true;
                AfterEdit();
                // SwitchMode to manufacture creates a setup if there is none, so a project without
                // setups opens in design mode instead.
                SwitchMode(_proj.Setups.Count > 0 ? 1 : 0);
                _viewer.Fit();
            }
        }

        /// <summary>
        /// Keeps letters, digits, '-' and '_' and replaces every other character with '_': "my
        /// part.v2" becomes "my_part_v2". An empty input gives "untitled".
        /// </summary>
        private static string Sanitize(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s) sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            return sb.Length > 0 ? sb.ToString() : "untitled";
        }
    }
}
