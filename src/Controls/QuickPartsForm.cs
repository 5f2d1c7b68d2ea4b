/*
 * Builds the PARTS screen. The left column collects a part, which is either a parsed DXF or a
 * generated rectangle. It also takes the stock size, a tool-table cutter, a pass count and the
 * spindle mode. The right side hosts a 3-D viewer of the stock, the part and the toolpath. Every
 * edit to a field, the part or the tool calls InvalidatePreview, which drops the last generation.
 * DoPreview runs Generate and keeps the result only on success, and DoSend works only while that
 * result is still held. RefreshScene and Generate both size and centre the stock through
 * StockSize. The persisted settings are written back after a stored send, or on close when one of
 * them was changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using TorveFen.Engrave;
using TorveFen.GCode;
using TorveFen.Studio;

namespace TorveFen.Controls
{
    /// <summary>
    /// PARTS workspace mode — cut one part out of a sheet. A DXF outline (or a plain rectangle)
    /// sits centred on a W × H × T stock; its holes and then its outline are cut through the
    /// stock thickness in LAYERS equal passes with a tool from the tool table. The program comes
    /// from the Studio engine (one CONTOUR op in one setup) and loads to the Control workspace
    /// only — CYCLE START never fires from here. Work zero is the stock's lower-left corner,
    /// Z0 the bed. SEND is refused until the current settings have generated a preview.
    /// </summary>
    public sealed class QuickPartsForm : Form
    {
        /// <summary>
        /// Scale from design units to pixels; every layout number in BuildUi goes through S().
        /// </summary>
        private readonly float _ux;
        private readonly HelmSettings _cfg;
        private readonly FixtureLibrary _lib;
        /// <summary>
        /// Read at send time to choose the fixture slot the program is stored under.
        /// </summary>
        private readonly Func<int> _activeFixture;
        /// <summary>
        /// Receives the path the fixture library returns for the stored program.
        /// </summary>
        private readonly Action<string> _loadFile;
        private readonly ToolMeta _meta;

        /// <summary>
        /// Null until a DXF or rectangle is set; Generate refuses to run and RefreshScene draws
        /// nothing while it is null.
        /// </summary>
        private QuickParts.Part _part;
        /// <summary>
        /// Empty for a rectangle part; otherwise the DXF path, handed to the Studio body.
        /// </summary>
        private string _partSource = "";
        private ToolRow _tool;                // the cutter picked from the tool table
        /// <summary>
        /// Set together with _previewValid by DoPreview, and cleared together by InvalidatePreview;
        /// DoSend needs both.
        /// </summary>
        private StudioGenResult _lastGen;
        private bool _previewValid;
        /// <summary>
        /// Set only by edits to persisted settings; it makes FormClosed call SaveSettings.
        /// </summary>
        private bool _settingsDirty;
        /// <summary>
        /// True while BuildUi fills the boxes, because assigning Text fires TextChanged and would
        /// otherwise mark the settings dirty.
        /// </summary>
        private bool _loading;

        private HelmButton _lblPart, _lblPart2, _btnTool, _lblStats, _lblError, _chipArrows;
        private SegmentedToggle _spindleSeg;
        private DarkTextBox _rectW, _rectH, _stockW, _stockH, _stockT, _layersBox, _rpmBox;
        private ToolpathControl _viewer;
        private HelmButton _btnPreview, _btnSend;

        /// <summary>Margin (mm) around the part when the stock size is left at 0 (automatic).</summary>
        private const double AutoMarginMm = 5.0;

        /// <summary>
        /// Rounds design units times _ux to whole pixels; at _ux 1.2, S(96) = 115.2, which rounds
        /// to 115.
        /// </summary>
        private int S(double v) { return (int)Math.Round(v * _ux); }
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// One decimal at most, with trailing zeros dropped: 100.0 gives "100" and 12.34 gives
        /// "12.3", always with a '.' separator.
        /// </summary>
        private static string F1(double v) { return v.ToString("0.#", Inv); }
        /// <summary>
        /// Two decimals at most, used for tool diameters and pass depths; 6.35 stays "6.35".
        /// </summary>
        private static string F2(double v) { return v.ToString("0.##", Inv); }

        public QuickPartsForm(Form owner, HelmSettings cfg, FixtureLibrary lib, Func<int> activeFixture,
            Action<string> loadFile, Rectangle contentScreenBounds)
        {
            _cfg = cfg;
            _lib = lib;
            _activeFixture = activeFixture;
            _loadFile = loadFile;
            // Same 900-unit design height as the other workspace modes, never below 0.6.
            _ux = Math.Max(0.6f, contentScreenBounds.Height / 900f);
            _meta = new ToolMeta(cfg.DataDir);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Theme.BgPanel;
            // Bounds must be set before BuildUi, which places the bottom buttons and the viewer
            // from ClientSize.
            Bounds = contentScreenBounds;
            _loading = true;
            BuildUi();
            _loading = false;
            // The first row of the table becomes the default cutter; with an empty or unreadable
            // table _tool stays null.
            List<ToolRow> tools = LoadTools();
            if (tools.Count > 0) ApplyTool(tools[0].Slot);
            TouchInput.EnableTree(this);
            // Edited settings are kept when the screen closes without a send.
            FormClosed += delegate { if (_settingsDirty) SaveSettings(); };
        }

        // ---- building -------------------------------------------------------------

        private HelmButton Lbl(string text, double x, double y, double w, double h, float px, Color col,
            int weight = 400, float sp = 0.5f)
        {
            // A non-clickable text line on the panel background, positioned in design units.
            var l = new HelmButton
            {
                Text = text, IsLabel = true, Align = HAlign.Left, Weight = weight, SpacingEm = sp,
                TextPx = px * _ux, Ux = _ux, TextN = col, TextH = col,
                BackN = Color.Empty, BackColor = Theme.BgPanel, BorderPx = 0,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            Controls.Add(l);
            return l;
        }

        private HelmButton Btn(string text, double x, double y, double w, double h, float px, string tone)
        {
            Color back, hover, fore, border;
            // Only "green" and "amber" have their own palettes; any other tone string gets the
            // grey control colours.
            switch (tone)
            {
                case "green":
                    back = Theme.RunGreen; hover = Theme.RunGreen;
                    fore = Color.FromArgb(10, 26, 8); border = Color.Empty; break;
                case "amber":
                    back = Theme.Over(Theme.BgPanel, Theme.Amber, 0.12);
                    hover = Theme.Over(Theme.BgPanel, Theme.Amber, 0.20);
                    fore = Theme.Amber; border = Theme.Over(Theme.BgPanel, Theme.Amber, 0.40); break;
                default:
                    back = Theme.BgControl; hover = Theme.BgControlHover;
                    fore = Theme.TextSecondary; border = Theme.BorderCol2; break;
            }
            // Only the grey tone brightens its text on hover; the coloured tones keep the same
            // text colour.
            var b = new HelmButton
            {
                Text = text, Weight = 700, SpacingEm = 1f, TextPx = px * _ux, Ux = _ux,
                BackColor = Theme.BgPanel, BackN = back, BackH = hover, TextN = fore,
                TextH = tone == "grey" ? Theme.TextPrimary : fore, BorderN = border, BorderH = border,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            Controls.Add(b);
            return b;
        }

        /// <summary>A captioned number box. Editing a setting drops the preview and marks the
        /// settings for saving.</summary>
        private DarkTextBox Field(string label, double x, double y, string init, bool setting)
        {
            // The caption sits at y and the box 20 units below it, so each field takes about 48
            // units of height.
            Lbl(label, x, y, 110, 18, 9.5f, Theme.TextLabel, 700, 1.2f);
            var t = new DarkTextBox();
            t.Ux = _ux;
            t.TextAlign = HorizontalAlignment.Right;
            t.SetFontPx(12.5f * _ux);
            t.Bounds = new Rectangle(S(x), S(y + 20), S(96), S(28));
            t.Text = init;
            // Any edit, including to the rectangle boxes (setting = false), voids the preview;
            // only persisted fields mark the settings dirty.
            t.TextChanged += delegate
            {
                InvalidatePreview();
                if (setting && !_loading) _settingsDirty = true;
            };
            Controls.Add(t);
            return t;
        }

        private void BuildUi()
        {
            Lbl("PARTS", 20, 16, 124, 26, 14f, Theme.TextPrimary, 700, 2f);
            Lbl("cut a part out of a sheet — generates and loads only, CYCLE START stays on Control",
                150, 21, 700, 20, 8.5f, Theme.TextMutedC);

            // PART
            Lbl("PART", 20, 56, 120, 18, 9.5f, Theme.TextLabel, 700, 1.5f);
            Btn("LOAD DXF…", 20, 78, 120, 32, 9.5f, "amber").Click += delegate { DoLoad(); };
            Btn("RECTANGLE", 146, 78, 120, 32, 9.5f, "grey").Click += delegate { DoRectangle(); };
            // The rectangle size is not persisted and only takes effect when RECTANGLE is pressed.
            _rectW = Field("RECT W mm", 20, 118, "100", false);
            _rectH = Field("RECT H mm", 196, 118, "60", false);
            _lblPart = Lbl("no part loaded", 20, 170, 340, 18, 9.5f, Theme.TextSecondary, 600);
            _lblPart2 = Lbl("", 20, 190, 340, 18, 8.5f, Theme.TextMutedC);

            // STOCK
            Lbl("STOCK (0 = part + margin)", 20, 218, 300, 18, 9.5f, Theme.TextLabel, 700, 1.5f);
            // A value of 0 asks StockSize to derive the size from the part, tool and margin.
            _stockW = Field("WIDTH mm", 20, 240, F1(_cfg.QuickStockWmm), true);
            _stockH = Field("HEIGHT mm", 136, 240, F1(_cfg.QuickStockHmm), true);
            _stockT = Field("THICK mm", 252, 240, F1(_cfg.QuickStockThickMm), true);

            // TOOL + PASSES
            Lbl("TOOL", 20, 296, 120, 18, 9.5f, Theme.TextLabel, 700, 1.5f);
            _btnTool = Btn("no tool in the tool table", 20, 318, 340, 32, 9.5f, "grey");
            _btnTool.Click += delegate { PickTool(); };
            // The saved pass count is raised to at least 1 for display; Layers clamps again when
            // read.
            _layersBox = Field("LAYERS", 20, 358, Math.Max(1, _cfg.QuickPartsLayers).ToString(Inv), true);

            // SPINDLE
            Lbl("SPINDLE", 20, 414, 120, 18, 9.5f, Theme.TextLabel, 700, 1.5f);
            _spindleSeg = new SegmentedToggle();
            _spindleSeg.Items = new[] { "AUTO", "MANUAL" };
            // Index 0 is AUTO and index 1 is MANUAL; SpindleAuto tests for index 0.
            _spindleSeg.SelectedIndex = _cfg.QuickSpindleAuto ? 0 : 1;
            _spindleSeg.TextPx = 8.5f * _ux;
            _spindleSeg.Weight = 700;
            _spindleSeg.Ux = _ux;
            _spindleSeg.TrackColor = Theme.BgControl;
            _spindleSeg.Bounds = new Rectangle(S(20), S(436), S(200), S(32));
            _spindleSeg.ItemClicked += (i) => { _settingsDirty = true; InvalidatePreview(); };
            Controls.Add(_spindleSeg);
            _rpmBox = Field("RPM", 236, 414, _cfg.QuickSpindleRpm.ToString("0", Inv), true);

            // VIEW
            _chipArrows = Btn("ARROWS", 20, 484, 100, 30, 8.5f, "grey");
            _chipArrows.LatchBack = Theme.Over(Theme.BgPanel, Theme.Amber, 0.16);
            _chipArrows.LatchText = Theme.Amber;
            _chipArrows.LatchBorder = Theme.Over(Theme.BgPanel, Theme.Amber, 0.4);
            _chipArrows.Latched = _cfg.QuickPartsArrows;
            // The chip only toggles the viewer's move arrows; it leaves the preview valid because
            // the program does not change.
            _chipArrows.Click += delegate
            {
                _chipArrows.Latched = !_chipArrows.Latched;
                _viewer.ShowMoveArrows = _chipArrows.Latched;
                _settingsDirty = true;
            };

            _lblError = Lbl("", 20, 526, 350, 54, 9f, Theme.RedSoft, 600);

            // ACTIONS
            _lblStats = Lbl("", 20, ClientSize.Height / _ux - 180, 350, 40, 8.5f, Theme.TextSecondary);
            // Dividing the pixel height by _ux turns it back into design units, so the stats line,
            // PREVIEW, SEND and the hint keep 180, 132, 84 and 74 units from the bottom edge.
            _btnPreview = Btn("PREVIEW TOOLPATH", 20, ClientSize.Height / _ux - 132, 200, 40, 10.5f, "amber");
            _btnPreview.Click += delegate { DoPreview(); };
            _btnSend = Btn("SEND TO WORKSPACE", 20, ClientSize.Height / _ux - 84, 200, 40, 10.5f, "green");
            _btnSend.Click += delegate { DoSend(); };
            Lbl("Preview before sending", 232, ClientSize.Height / _ux - 74, 136, 18, 8.5f, Theme.TextMutedC);

            // Right: the shared 3-D viewer, the stock with the part on it.
            _viewer = new ToolpathControl();
            _viewer.Ux = _ux;
            // The viewer starts at x 380, right of the separator drawn in OnPaint, and leaves 16
            // units at the right and bottom.
            _viewer.Bounds = new Rectangle(S(380), S(56), ClientSize.Width - S(396), ClientSize.Height - S(72));
            _viewer.ShowMoveArrows = _cfg.QuickPartsArrows;
            Controls.Add(_viewer);
        }

        // ---- part -----------------------------------------------------------------

        private void DoLoad()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Filter = "DXF drawings (*.dxf)|*.dxf";
                d.Title = "Load DXF part";
                // The dialog opens in the G-code folder only when that folder exists; otherwise
                // the default folder is used.
                if (Directory.Exists(_cfg.GCodeDir)) d.InitialDirectory = _cfg.GCodeDir;
                if (d.ShowDialog(this) != DialogResult.OK) return;
                LoadPartFile(d.FileName);
            }
        }

        /// <summary>Load a DXF part outline — used by the file dialog and by callers handing in a
        /// file directly.</summary>
        public void LoadPartFile(string path)
        {
            QuickParts.DxfResult r = QuickParts.ParseDxf(path, 5.0);
            // A null Part means the parse failed; the screen keeps the previous part and shows the
            // returned error, or "unknown error" if there is none.
            if (r.Part == null)
            {
                HelmDialog.Alert(this, "TORVEFEN — PARTS", "DXF not usable", r.Error ?? "unknown error", HelmDialog.Tone.Warn);
                return;
            }
            // A DXF without its own name takes the file name: "bracket.dxf" becomes "bracket".
            if (string.IsNullOrEmpty(r.Part.Name)) r.Part.Name = Path.GetFileNameWithoutExtension(path);
            SetPart(r.Part, path, r.Skipped);
        }

        private void DoRectangle()
        {
            // Unparsable text gives 100 × 60, and values are clamped to 1–5000 mm.
            double w = Num(_rectW, 100, 1, 5000), h = Num(_rectH, 60, 1, 5000);
            QuickParts.Part p = QuickParts.Part.Rectangle(w, h);
            // For example, 100 × 60 yields the name "rect 100 × 60".
            p.Name = "rect " + F1(w) + " × " + F1(h);
            SetPart(p, "", null);
        }

        private void SetPart(QuickParts.Part p, string source, string skipped)
        {
            // Normalize runs before Width, Height and Loops are read for the labels, the scene and
            // Generate.
            p.Normalize();
            _part = p;
            _partSource = source ?? "";
            // Every loop but one is counted as a hole, so 3 loops give 2 holes; with no loops, Max
            // keeps the count at 0.
            int holes = Math.Max(0, p.Loops.Count - 1);
            _lblPart.Text = p.Name + " · " + F1(p.Width) + " × " + F1(p.Height) + " mm";
            _lblPart.Invalidate();
            _lblPart2.Text = holes + " hole(s)" + (!string.IsNullOrEmpty(skipped) ? " · " + skipped : "");
            _lblPart2.Invalidate();
            InvalidatePreview();
            RefreshScene();
            // The camera is reset to the iso view and fitted so the new part fills the viewer.
            _viewer.ViewIso();
            _viewer.Fit();
        }

        // ---- tool -----------------------------------------------------------------

        private List<ToolRow> LoadTools()
        {
            // A missing or unreadable table gives an empty list, which callers treat as "no
            // tools".
            try { return ToolTableFile.Load(Path.Combine(_cfg.DataDir, "Tool.tbl")); }
            catch { return new List<ToolRow>(); }
        }

        private void PickTool()
        {
            // The table is read again on each open, so edits made in SETTINGS appear without
            // reopening PARTS.
            List<ToolRow> tools = LoadTools();
            if (tools.Count == 0)
            {
                HelmDialog.Alert(this, "TORVEFEN — PARTS", "No tools",
                    "The tool table is empty — add the cutter in SETTINGS → TOOL TABLE.", HelmDialog.Tone.Warn);
                return;
            }
            // The height is 16 units of padding plus 40 per row; for example, 3 tools give 136
            // units.
            Form pop = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                ShowInTaskbar = false,
                BackColor = Theme.BgPanelDeep,
                ClientSize = new Size(S(360), S(16 + tools.Count * 40))
            };
            // The popup is a top-level form, so the button's corner is converted to screen
            // coordinates and the list opens 4 units below it.
            pop.Location = PointToScreen(new Point(_btnTool.Left, _btnTool.Bottom + 4));
            pop.Paint += delegate(object s, PaintEventArgs pe)
            {
                using (Pen line = new Pen(Theme.BorderCol2))
                    pe.Graphics.DrawRectangle(line, 0, 0, pop.ClientSize.Width - 1, pop.ClientSize.Height - 1);
            };
            // Clicking anywhere else dismisses the list without changing the tool.
            pop.Deactivate += delegate { pop.Close(); };
            int y = S(8);
            foreach (ToolRow r in tools)
            {
                // The slot is captured by value, so each row's click applies its own tool.
                int slot = r.Slot;
                HelmButton b = new HelmButton
                {
                    Text = ToolText(r), Align = HAlign.Left, Weight = 600, SpacingEm = 0.5f,
                    TextPx = 9.5f * _ux, Ux = _ux, BackColor = Theme.BgPanelDeep,
                    BackN = Color.Empty, BackH = Theme.BgControlHover,
                    TextN = _tool != null && slot == _tool.Slot ? Theme.Amber : Theme.TextSecondary, TextH = Theme.TextPrimary,
                    BorderPx = 0,
                    Bounds = new Rectangle(S(8), y, pop.ClientSize.Width - S(16), S(36))
                };
                b.Click += delegate { ApplyTool(slot); pop.Close(); };
                pop.Controls.Add(b);
                y += S(40);
            }
            TouchInput.EnableTree(pop);
            pop.Show(this);
        }

        private static string ToolText(ToolRow r)
        {
            // The table diameter is multiplied by MmPerInch, so 0.25 becomes "Ø6.35 mm"; the
            // comment is appended only when it is not empty.
            return "T" + r.Id + " · Ø" + F2(r.Diameter * Units.MmPerInch) + " mm" + (r.Comment.Length > 0 ? " · " + r.Comment : "");
        }

        private void ApplyTool(int slot)
        {
            // The table is read again and the tool is matched by slot; if the slot is gone, the
            // current tool and preview are left unchanged.
            ToolRow r = LoadTools().Find(t => t.Slot == slot);
            if (r == null) return;
            _tool = r;
            _btnTool.Text = ToolText(r);
            _btnTool.Invalidate();
            InvalidatePreview();
        }

        // ---- preview / send -------------------------------------------------------

        private void InvalidatePreview()
        {
            _previewValid = false;
            _lastGen = null;
        }

        /// <summary>Locale-independent number from a box (a comma reads as a decimal point);
        /// unparsable text gives the default, values clamp to [min, max].</summary>
        private static double Num(DarkTextBox b, double def, double min, double max)
        {
            double v;
            // A comma is read as a decimal point, so "12,5" gives 12.5, but "1,234.5" becomes
            // "1.234.5", fails to parse and returns the default.
            string t = (b.Text ?? "").Trim().Replace(',', '.');
            if (!double.TryParse(t, NumberStyles.Float, Inv, out v)) return def;
            // The clamp is applied after parsing, so 9999 in a 0–5000 box reads as 5000.
            return Math.Max(min, Math.Min(max, v));
        }

        /// <summary>
        /// The thickness defaults to 18 mm and is clamped to 0–500; Generate rejects anything at or
        /// below 0.01.
        /// </summary>
        private double StockT { get { return Num(_stockT, 18, 0, 500); } }
        /// <summary>
        /// The box is read as a real number and then rounded, so "2.6" gives 3 passes; the default
        /// is 2 and the range is 1–50.
        /// </summary>
        private int Layers { get { return (int)Math.Round(Num(_layersBox, 2, 1, 50)); } }
        private bool SpindleAuto { get { return _spindleSeg.SelectedIndex == 0; } }
        /// <summary>
        /// Spindle speed, defaulting to 18000 when unparsable, clamped to 100–100000.
        /// </summary>
        private double Rpm { get { return Num(_rpmBox, 18000, 100, 100000); } }

        /// <summary>Stock width and height: the boxes, or the part plus tool and margin on each
        /// side when a box is 0.</summary>
        private void StockSize(double toolDia, out double w, out double h)
        {
            // Empty or unparsable boxes read as 0, which selects the automatic size.
            w = Num(_stockW, 0, 0, 5000);
            h = Num(_stockH, 0, 0, 5000);
            // Without a part, the box values are returned as they are, possibly 0.
            if (_part == null) return;
            // The automatic size adds a tool diameter and the margin on each side; for a 100 mm
            // wide part and a 6 mm tool, w = 100 + 2 × (6 + 5) = 122.
            if (w <= 0) w = _part.Width + 2 * (toolDia + AutoMarginMm);
            if (h <= 0) h = _part.Height + 2 * (toolDia + AutoMarginMm);
        }

        /// <summary>The part and its stock as a one-setup Studio project: a CONTOUR op cutting
        /// every hole and then the outline down to the bed in LAYERS equal passes.</summary>
        private StudioGenResult Generate()
        {
            var res = new StudioGenResult();
            if (_part == null) { res.Error = "Load a DXF part or make a rectangle first."; return res; }
            double t = StockT;
            if (t <= 0.01) { res.Error = "Stock thickness must be positive."; return res; }
            ToolRow tool = _tool;
            if (tool == null) { res.Error = "Pick a tool from the tool table (SETTINGS → TOOL TABLE)."; return res; }
            // Inches are converted to millimetres and rounded to 3 places; this value is used for
            // both the fit check and the op's tool.
            double dia = Math.Round(tool.Diameter * Units.MmPerInch, 3);
            if (dia <= 0.01) { res.Error = "T" + tool.Id + " has no diameter in the tool table."; return res; }
            double w, h;
            StockSize(dia, out w, out h);
            // The stock must hold the part plus one tool diameter on each side, so a 100 mm part
            // with a 6 mm tool needs 112 mm; a 105 mm box fails. An automatic size always passes,
            // and the 1e-9 absorbs rounding.
            if (_part.Width + 2 * dia > w + 1e-9 || _part.Height + 2 * dia > h + 1e-9)
            {
                res.Error = "The part (" + F1(_part.Width) + " × " + F1(_part.Height) + " mm) and the tool Ø" + F2(dia)
                    + " do not fit on the " + F1(w) + " × " + F1(h) + " mm stock.";
                return res;
            }

            var proj = new StudioProject { Name = _part.Name };
            StudioBody body = proj.AddBody(_part, t, _partSource);
            // The body is centred on the stock, with the stock's lower-left corner at the origin;
            // RefreshScene uses the same offsets.
            body.X = (w - _part.Width) / 2;
            body.Y = (h - _part.Height) / 2;
            StudioSetup setup = proj.AddSetup();
            setup.Name = "PARTS";
            setup.StockThicknessMm = t;
            setup.SpindleAuto = SpindleAuto;
            setup.SpindleSpinupSec = _cfg.SpindleSpinupSec;
            // One tool and no tool change, since the whole program uses the single picked cutter.
            setup.ToolChangeMode = StudioSetup.ToolChangeNone;
            var op = (ContourOp)proj.AddOp(setup, "CONTOUR");
            op.Tool.Slot = tool.Slot;
            op.Tool.DiameterMm = dia;
            op.Tool.Label = tool.Comment ?? "";
            op.Tool.SpindleRpm = Rpm;
            ToolMeta.Entry meta = _meta.Get(tool.Slot);
            // The feed comes from the tool's metadata only when it is positive; otherwise the op
            // keeps the feed AddOp gave it.
            if (meta != null && meta.DefaultFeedMmMin > 0) op.Tool.FeedMmMin = meta.DefaultFeedMmMin;
            int layers = Layers;
            // The full thickness is split evenly: 18 mm in 2 layers gives a 9 mm stepdown, and a
            // single layer cuts to depth in one pass.
            op.Passes.MultipleDepths = layers > 1;
            op.Passes.StepdownMm = t / layers;
            // Holes first, so the part is still held by the sheet while they are cut.
            int outer = QuickParts.OuterLoopIndex(body.Outline);
            for (int i = 0; i < body.Outline.Loops.Count; i++)
                if (i != outer) op.Geometry.Add(new GeomRef { BodyId = body.Id, LoopIndex = i, Ring = "bot" });
            op.Geometry.Add(new GeomRef { BodyId = body.Id, LoopIndex = outer, Ring = "bot" });
            return proj.GenerateSetup(setup);
        }

        private void DoPreview()
        {
            // The last error is cleared before each attempt, so a stale message never outlives a
            // successful preview.
            SetError("");
            StudioGenResult g = Generate();
            if (g.Error != null)
            {
                // On failure, the toolpath and stats are cleared but the stock and part are
                // redrawn, leaving only the geometry visible.
                _lastGen = null;
                _previewValid = false;
                SetError(g.Error);
                _viewer.SetSegments(new List<PathSeg>());
                _lblStats.Text = "";
                _lblStats.Invalidate();
                RefreshScene();
                return;
            }
            _lastGen = g;
            _previewValid = true;
            string warn;
            // The generated text is parsed back for the viewer, so the drawn path is the same
            // G-code that SEND stores.
            List<PathSeg> segs = GCodeParser.Parse(g.GCode, out warn);
            // A parser warning is shown in the error label, but the preview stays valid and SEND
            // is still allowed.
            if (!string.IsNullOrEmpty(warn)) SetError(warn);
            RefreshScene();
            _viewer.SetSegments(segs);
            _viewer.ViewIso();
            _viewer.Fit();
            // For 18 mm in 2 layers, a 3200 mm cut and 7.4 minutes, this reads "2 layer(s) of 9 mm
            // · cut 3.2 m · est 7 min"; the time never shows below 1.
            _lblStats.Text = Layers + " layer(s) of " + F2(StockT / Layers) + " mm · cut "
                + F1(g.CutLengthMm / 1000) + " m · est " + Math.Max(1, (int)Math.Round(g.EstMinutes)) + " min";
            _lblStats.Invalidate();
        }

        private void DoSend()
        {
            // Any edit since the last good preview has cleared both of these, so only a fresh
            // preview's G-code can be sent.
            if (!_previewValid || _lastGen == null)
            {
                HelmDialog.Alert(this, "TORVEFEN — PARTS", "Preview first",
                    "Send is gated behind a preview so what you saw is what loads.", HelmDialog.Tone.Warn);
                return;
            }
            double w, h;
            // The stock size is recomputed only for the confirmation text; the stored G-code is
            // _lastGen, generated at preview time.
            StockSize(_tool != null ? _tool.Diameter * Units.MmPerInch : 0, out w, out h);
            string name = SafeName(_part.Name);
            // The part name is made file-friendly, so "Bracket 2" becomes "parts-Bracket_2.nc".
            string fileName = "parts-" + name + ".nc";
            // A fixture index below 1 is raised to 1.
            int fxSlot = Math.Max(1, _activeFixture());
            string msg = "PART    " + _part.Name + " · " + F1(_part.Width) + " × " + F1(_part.Height) + " mm\n"
                + "STOCK   " + F1(w) + " × " + F1(h) + " × " + F1(StockT) + " mm · work zero = stock LOWER-LEFT, Z0 = bed\n"
                + "CUT     " + Layers + " layer(s) through · tool " + (_tool != null ? ToolText(_tool) : "?") + "\n"
                + "SPINDLE " + (SpindleAuto ? "AUTO S" + Rpm.ToString("0", Inv) : "MANUAL — start it yourself") + "\n"
                + "TIME    ~" + Math.Max(1, (int)Math.Round(_lastGen.EstMinutes)) + " min\n"
                + "OUTPUT  " + fileName + " → " + FixtureLibrary.GName(fxSlot) + " fixture library\n\n"
                + "Loads to Control only. Nothing moves until CYCLE START.";
            // Cancelling returns before anything is written or loaded.
            if (!HelmDialog.Confirm(this, "TORVEFEN — PARTS", "Send the part to the workspace?",
                msg, "SEND", HelmDialog.Tone.Warn)) return;
            try
            {
                // The G-code is first written to the temp folder under the final file name, and
                // that path is handed to the fixture library.
                string temp = Path.Combine(Path.GetTempPath(), fileName);
                File.WriteAllText(temp, _lastGen.GCode);
                string err;
                FixtureProgram fp = _lib.AddProgram(fxSlot, temp, "Parts · " + _part.Name, out err);
                // If the library refuses the program, nothing is loaded and the settings are not
                // saved.
                if (fp == null)
                {
                    HelmDialog.Alert(this, "TORVEFEN — PARTS", "Could not store the program", err ?? "unknown error", HelmDialog.Tone.Warn);
                    return;
                }
                SaveSettings();
                // Control receives the library's path for the program, not the temp file.
                _loadFile(fp.Path);
            }
            catch (Exception ex)
            {
                // Any exception from writing, storing or loading ends the send with its message
                // shown.
                HelmDialog.Alert(this, "TORVEFEN — PARTS", "Send failed", ex.Message, HelmDialog.Tone.Warn);
            }
        }

        /// <summary>Letters, digits, '-' and '_' only; anything else becomes '_'.</summary>
        private static string SafeName(string s)
        {
            var sb = new StringBuilder();
            // Letters and digits include non-ASCII ones; "Plate #3" becomes "Plate__3".
            foreach (char c in s ?? "") sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            // An empty or null name falls back to "part".
            return sb.Length > 0 ? sb.ToString() : "part";
        }

        /// <summary>Writes the PARTS settings back to the ini.</summary>
        private void SaveSettings()
        {
            // The current stored value is the default here, so unparsable width or height text
            // keeps the previous setting rather than switching to automatic.
            _cfg.QuickStockWmm = Num(_stockW, _cfg.QuickStockWmm, 0, 5000);
            _cfg.QuickStockHmm = Num(_stockH, _cfg.QuickStockHmm, 0, 5000);
            _cfg.QuickStockThickMm = StockT;
            _cfg.QuickPartsLayers = Layers;
            _cfg.QuickPartsArrows = _chipArrows.Latched;
            _cfg.QuickSpindleAuto = SpindleAuto;
            _cfg.QuickSpindleRpm = Rpm;
            _settingsDirty = false;
            // The in-memory settings are updated even if writing the overrides throws; the
            // exception is swallowed.
            try { _cfg.SaveOverrides(); } catch { }
        }

        private void SetError(string text)
        {
            _lblError.Text = text ?? "";
            _lblError.Invalidate();
        }

        /// <summary>The stock slab and the part on it, in work coordinates.</summary>
        private void RefreshScene()
        {
            // The scene is rebuilt from scratch each time, so calling it after any change to the
            // part, tool or fields is enough.
            var solids = new List<ToolpathControl.BodySolid>();
            if (_part != null)
            {
                double w, h;
                // Without a tool the diameter is taken as 0, so an automatic stock size then adds
                // only the margin.
                StockSize(_tool != null ? _tool.Diameter * Units.MmPerInch : 0, out w, out h);
                double t = Math.Max(0, StockT);
                var stock = new ToolpathControl.BodySolid { Z0 = 0, Z1 = t, Selected = false, Tag = "stock" };
                // The stock outline is a closed rectangle ring, with the first point repeated,
                // from the origin to (w, h) and extruded from the bed to the thickness.
                stock.Rings.Add(new List<QuickParts.Pt>
                {
                    new QuickParts.Pt(0, 0), new QuickParts.Pt(w, 0), new QuickParts.Pt(w, h),
                    new QuickParts.Pt(0, h), new QuickParts.Pt(0, 0)
                });
                solids.Add(stock);
                // These are the same centring offsets Generate gives the Studio body, so the drawn
                // part sits where the program cuts it.
                double ox = (w - _part.Width) / 2, oy = (h - _part.Height) / 2;
                var part = new ToolpathControl.BodySolid { Z0 = 0, Z1 = t, Selected = true, Tag = "part" };
                foreach (QuickParts.Loop lp in _part.Loops)
                {
                    var ring = new List<QuickParts.Pt>(lp.Points.Count);
                    foreach (QuickParts.Pt p in lp.Points) ring.Add(new QuickParts.Pt(p.X + ox, p.Y + oy));
                    part.Rings.Add(ring);
                }
                solids.Add(part);
            }
            _viewer.SetSolids(solids);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // A one-pixel frame is drawn around the whole screen.
            using (Pen border = new Pen(Theme.BorderCol))
                e.Graphics.DrawRectangle(border, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            // The separator at x 372 divides the settings column from the viewer and is at least
            // one pixel wide at any scale.
            using (SolidBrush sep = new SolidBrush(Theme.Seam))
                e.Graphics.FillRectangle(sep, S(372), 0, Math.Max(1, S(1)), ClientSize.Height);
        }
    }
}
