/*
 * Lets the user load vector artwork, choose a bit and carving mode, and type cut parameters. It
 * previews the generated toolpath and then hands the program to a caller-supplied loader.
 * LoadArtworkFile fills _art, and PickBit/ApplyBit and the text fields set the inputs that
 * MakeParams reads. DoPreview runs EngraveCam.Generate, keeps the result in _lastGen and sets
 * _previewValid. Every edit to a field, mode, side, bit or artwork calls InvalidatePreview, so
 * DoSend only writes G-code produced from the current inputs. DoSend writes a temp file, registers
 * it with the fixture library when one exists, and passes the final path to _loadFile.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using TorveFen.Engrave;
using TorveFen.GCode;

namespace TorveFen.Controls
{
    /// <summary>
    /// ENGRAVE workspace mode — artwork → CAM → the Control viewer → the workspace. Opens
    /// borderless over the chrome's content area. Everything generates and loads to the
    /// Control workspace ONLY — CYCLE START never fires from here.
    /// SEND is refused until the current settings have generated a preview — what was
    /// seen is what gets sent.
    /// </summary>
    public sealed class EngraveForm : Form
    {
        /// <summary>
        /// Pixel scale per design unit, taken from the content height over 900 with a floor of 0.6.
        /// A 1080 px area gives 1.2, and a 450 px area gives 0.5, which is raised to 0.6.
        /// </summary>
        private readonly float _ux;
        private readonly HelmSettings _cfg;
        private readonly FixtureLibrary _lib;
        /// <summary>
        /// Read only at send time to pick the fixture slot; results below 1 are raised to 1.
        /// </summary>
        private readonly Func<int> _activeFixture;
        /// <summary>
        /// Receives the path of the program to load into the Control workspace, either the temp
        /// file or the fixture library copy.
        /// </summary>
        private readonly Action<string> _loadFile;
        /// <summary>
        /// Per-slot tool metadata read from the data directory; it supplies type, V angle, default
        /// feed and default depth of cut when present.
        /// </summary>
        private readonly ToolMeta _meta;
        private Artwork _art;
        /// <summary>
        /// Set together with _previewValid in DoPreview and cleared together in InvalidatePreview;
        /// DoSend requires both.
        /// </summary>
        private EngraveCam.Result _lastGen;
        private bool _previewValid;

        /// <summary>
        /// Converts design units to pixels with rounding, so with _ux 1.2, S(96) is 115.2, which
        /// rounds to 115.
        /// </summary>
        private int S(double v) { return (int)Math.Round(v * _ux); }
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator, and the format drops trailing
        /// zeros: 12.0 gives "12", and F2 of 3.175 gives "3.18".
        /// </summary>
        private static string F1(double v) { return v.ToString("0.#", Inv); }
        private static string F2(double v) { return v.ToString("0.##", Inv); }

        private HelmButton _lblArt, _lblArt2, _btnBit, _lblStats, _lblError;
        private SegmentedToggle _modeSeg, _sideSeg;
        private DarkTextBox _depthBox, _stepBox, _feedBox, _plungeBox, _safeBox, _thickBox,
                            _diaBox, _stepoverBox, _vangBox, _vmaxBox;
        private HelmButton _lblDia, _lblStepover, _lblVang, _lblVmax, _lblDepth, _lblStep, _lblSide;
        /// <summary>
        /// -1 means manual entry; any other value is a tool-table slot, used to highlight the
        /// current choice in the popup.
        /// </summary>
        private int _bitSlot = -1;
        private ToolpathControl _viewer;
        private HelmButton _btnPreview, _btnSend;

        public EngraveForm(Form owner, HelmSettings cfg, FixtureLibrary lib, Func<int> activeFixture,
            Action<string> loadFile, Rectangle contentScreenBounds)
        {
            _cfg = cfg;
            _lib = lib;
            _activeFixture = activeFixture;
            _loadFile = loadFile;
            _ux = Math.Max(0.6f, contentScreenBounds.Height / 900f);
            _meta = new ToolMeta(cfg.DataDir);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Theme.BgPanel;
            Bounds = contentScreenBounds;
            // BuildUi must run before SyncMode, which reads the mode toggle and hides fields;
            // touch input is enabled after so it covers every control just added.
            BuildUi();
            TouchInput.EnableTree(this);
            SyncMode();
        }

        /// <summary>
        /// A HelmButton styled as static text, with an empty normal back and the same colour for
        /// normal and hover text, so hovering does not change it.
        /// </summary>
        private HelmButton Lbl(Control parent, string text, double x, double y, double w, double h,
            float px, Color col, int weight = 400, float sp = 0.5f, HAlign align = HAlign.Left)
        {
            var l = new HelmButton
            {
                Text = text,
                IsLabel = true,
                Align = align,
                Weight = weight,
                SpacingEm = sp,
                TextPx = px * _ux,
                Ux = _ux,
                TextN = col,
                TextH = col,
                BackN = Color.Empty,
                BackColor = Theme.BgPanel,
                BorderPx = 0,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            parent.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// The tone string picks a palette; "grey" and any unknown tone take the default branch,
        /// and only "grey" brightens its text on hover.
        /// </summary>
        private HelmButton Btn(Control parent, string text, double x, double y, double w, double h,
            float px, string tone)
        {
            Color back, hover, fore, border;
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
            var b = new HelmButton
            {
                Text = text,
                Weight = 700,
                SpacingEm = 1f,
                TextPx = px * _ux,
                Ux = _ux,
                BackColor = Theme.BgPanel,
                BackN = back,
                BackH = hover,
                TextN = fore,
                TextH = tone == "grey" ? Theme.TextPrimary : fore,
                BorderN = border,
                BorderH = border,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            parent.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Places a caption at (x, y) and a right-aligned 96×28 box 20 units below it. Every box
        /// invalidates the preview on any text change, so typing a single character voids a
        /// previous preview.
        /// </summary>
        private DarkTextBox Field(string label, double x, double y, string init, out HelmButton cap)
        {
            cap = Lbl(this, label, x, y, 150, 18, 9.5f, Theme.TextLabel, 700, 1.2f);
            var t = new DarkTextBox();
            t.Ux = _ux;
            t.TextAlign = HorizontalAlignment.Right;
            t.SetFontPx(12.5f * _ux);
            t.Bounds = new Rectangle(S(x), S(y + 20), S(96), S(28));
            t.Text = init;
            t.TextChanged += delegate { InvalidatePreview(); };
            Controls.Add(t);
            return t;
        }

        private void BuildUi()
        {
            Lbl(this, "ENGRAVE", 20, 16, 124, 26, 14f, Theme.TextPrimary, 700, 2f);
            Lbl(this, "import artwork → pick bit → carve — generates and loads only, CYCLE START stays on Control",
                150, 21, 700, 20, 8.5f, Theme.TextMutedC);

            // ARTWORK
            Lbl(this, "ARTWORK", 20, 56, 120, 18, 9.5f, Theme.TextLabel, 700, 1.5f);
            Btn(this, "LOAD SVG…", 20, 78, 108, 32, 9.5f, "amber").Click += delegate { DoLoad(true); };
            Btn(this, "LOAD DXF…", 134, 78, 108, 32, 9.5f, "amber").Click += delegate { DoLoad(false); };
            Btn(this, "PHOTO…", 248, 78, 92, 32, 9.5f, "grey").Click += delegate
            {
                HelmDialog.Alert(this, "TORVEFEN — ENGRAVE", "Photo capture is staged",
                    "\"Trace What I See\" (photo → vectors on the dotted template) and "
                    + "\"Place + Register\" (photo places the artwork on the object) are built next — "
                    + "the CAM core underneath is finished and proven. Today: import the artwork as SVG or DXF.",
                    HelmDialog.Tone.Warn);
            };
            _lblArt = Lbl(this, "no artwork loaded", 20, 116, 340, 18, 9.5f, Theme.TextSecondary, 600);
            _lblArt2 = Lbl(this, "", 20, 136, 340, 18, 8.5f, Theme.TextMutedC);

            // BIT
            Lbl(this, "BIT", 20, 166, 120, 18, 9.5f, Theme.TextLabel, 700, 1.5f);
            _btnBit = Btn(this, "MANUAL — type the numbers", 20, 188, 320, 32, 9.5f, "grey");
            _btnBit.Click += delegate { PickBit(); };

            // MODE
            Lbl(this, "MODE", 20, 232, 120, 18, 9.5f, Theme.TextLabel, 700, 1.5f);
            _modeSeg = new SegmentedToggle();
            _modeSeg.Items = new[] { "CENTERLINE", "OUTLINE", "FILL", "V-CARVE" };
            _modeSeg.SelectedIndex = 0;
            _modeSeg.TextPx = 8.5f * _ux;
            _modeSeg.Weight = 700;
            _modeSeg.Ux = _ux;
            _modeSeg.TrackColor = Theme.BgControl;
            _modeSeg.Bounds = new Rectangle(S(20), S(254), S(340), S(32));
            _modeSeg.ItemClicked += (i) => { SyncMode(); InvalidatePreview(); };
            Controls.Add(_modeSeg);

            // PARAMETERS
            HelmButton dummy;
            // Captions of fields that SyncMode toggles are kept; the always-visible fields discard
            // theirs into dummy.
            _depthBox = Field("DEPTH mm", 20, 298, "0.5", out _lblDepth);
            _stepBox = Field("STEPDOWN mm", 196, 298, "0.5", out _lblStep);
            _feedBox = Field("FEED mm/min", 20, 354, "800", out dummy);
            _plungeBox = Field("PLUNGE mm/min", 196, 354, "300", out dummy);
            _safeBox = Field("SAFE Z mm", 20, 410, "5", out dummy);
            // Stock thickness starts from the configured quick-stock value rather than a fixed
            // default.
            _thickBox = Field("STOCK THICK mm", 196, 410, F1(_cfg.QuickStockThickMm), out dummy);
            _diaBox = Field("TOOL Ø mm", 20, 466, "3", out _lblDia);
            _stepoverBox = Field("STEPOVER %", 196, 466, "45", out _lblStepover);
            // V-angle and V max depth sit at the same spot as tool diameter and stepover; SyncMode
            // never shows both pairs at once, because V-CARVE hides the diameter and stepover
            // fields.
            _vangBox = Field("V-BIT ANGLE °", 20, 466, "60", out _lblVang);
            _vmaxBox = Field("V MAX DEPTH mm", 196, 466, "3", out _lblVmax);
            _lblSide = Lbl(this, "OUTLINE SIDE", 20, 522, 120, 18, 9.5f, Theme.TextLabel, 700, 1.2f);
            _sideSeg = new SegmentedToggle();
            _sideSeg.Items = new[] { "OUTSIDE", "INSIDE", "ON-LINE" };
            _sideSeg.SelectedIndex = 0;
            _sideSeg.TextPx = 8.5f * _ux;
            _sideSeg.Weight = 700;
            _sideSeg.Ux = _ux;
            _sideSeg.TrackColor = Theme.BgControl;
            _sideSeg.Bounds = new Rectangle(S(20), S(544), S(280), S(30));
            _sideSeg.ItemClicked += (i) => { InvalidatePreview(); };
            Controls.Add(_sideSeg);

            _lblError = Lbl(this, "", 20, 592, 350, 54, 9f, Theme.RedSoft, 600);

            // ACTIONS
            _btnPreview = Btn(this, "PREVIEW TOOLPATH", 20, ClientSize.Height / _ux - 132, 200, 40, 10.5f, "amber");
            _btnPreview.Click += delegate { DoPreview(); };
            _btnSend = Btn(this, "SEND TO WORKSPACE", 20, ClientSize.Height / _ux - 84, 200, 40, 10.5f, "green");
            _btnSend.Click += delegate { DoSend(); };
            Lbl(this, "Preview before generating", 232, ClientSize.Height / _ux - 74, 200, 18, 8.5f, Theme.TextMutedC);
            _lblStats = Lbl(this, "", 20, ClientSize.Height / _ux - 180, 350, 40, 8.5f, Theme.TextSecondary);

            // Right: the shared 3-D viewer.
            _viewer = new ToolpathControl();
            // The viewer starts at 380 design units and leaves a 16-unit margin on the right and
            // bottom.
            _viewer.Bounds = new Rectangle(S(380), S(56), ClientSize.Width - S(396), ClientSize.Height - S(72));
            Controls.Add(_viewer);
        }

        /// <summary>
        /// CENTERLINE shows depth and stepdown; OUTLINE adds tool diameter and side; FILL adds
        /// diameter and stepover; VCARVE shows only V angle and max depth. Feed, plunge, safe Z and
        /// stock thickness stay visible in every mode.
        /// </summary>
        private void SyncMode()
        {
            string m = Mode;
            bool vcarve = m == "VCARVE", fill = m == "FILL", outline = m == "OUTLINE";
            _vangBox.Visible = _lblVang.Visible = vcarve;
            _vmaxBox.Visible = _lblVmax.Visible = vcarve;
            _diaBox.Visible = _lblDia.Visible = !vcarve && (fill || outline);
            _stepoverBox.Visible = _lblStepover.Visible = fill;
            _depthBox.Visible = _lblDepth.Visible = !vcarve;
            _stepBox.Visible = _lblStep.Visible = !vcarve;
            _sideSeg.Visible = _lblSide.Visible = outline;
        }

        /// <summary>
        /// Maps the toggle index to the mode code passed to EngraveCam; the code "VCARVE" has no
        /// hyphen, unlike the button text, and any index other than 1–3 yields CENTERLINE.
        /// </summary>
        private string Mode
        {
            get
            {
                switch (_modeSeg.SelectedIndex)
                {
                    case 1: return "OUTLINE";
                    case 2: return "FILL";
                    case 3: return "VCARVE";
                    default: return "CENTERLINE";
                }
            }
        }

        private void DoLoad(bool svg)
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Filter = svg ? "SVG artwork (*.svg)|*.svg" : "DXF artwork (*.dxf)|*.dxf";
                d.Title = svg ? "Load SVG artwork" : "Load DXF artwork";
                // Cancelling the dialog leaves the current artwork and preview untouched.
                if (d.ShowDialog(this) != DialogResult.OK) return;
                LoadArtworkFile(d.FileName);
            }
        }

        /// <summary>
        /// Load artwork from a path (SVG or DXF) into the ENGRAVE panel — used by the
        /// file dialogs above and by callers handing in a file directly.
        /// </summary>
        public void LoadArtworkFile(string path)
        {
            string skip = null;
            // Only a .svg suffix, matched case-insensitively, takes the SVG route; every other
            // path is parsed as DXF.
            if (path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            {
                SvgImport.Result r = SvgImport.Load(path);
                // On an import error the method returns before assigning _art, so the previous
                // artwork and preview remain.
                if (r.Error != null)
                {
                    HelmDialog.Alert(this, "TORVEFEN — ENGRAVE", "SVG import failed", r.Error, HelmDialog.Tone.Warn);
                    return;
                }
                _art = r.Art;
                skip = r.Skipped;
            }
            else
            {
                QuickParts.DxfResult r = QuickParts.ParseDxf(path, 5);
                if (r.Error != null)
                {
                    HelmDialog.Alert(this, "TORVEFEN — ENGRAVE", "DXF import failed", r.Error, HelmDialog.Tone.Warn);
                    return;
                }
                _art = new Artwork { Name = Path.GetFileNameWithoutExtension(path) };
                foreach (QuickParts.Loop lp in r.Part.Loops)
                {
                    // Every DXF loop is treated as a closed path. Because the flag already implies
                    // the closing edge, an end point equal to the start within 1e-9 on both axes
                    // is dropped: a square given as 5 points becomes 4.
                    ArtPath ap = new ArtPath { Closed = true };
                    ap.Points.AddRange(lp.Points);
                    if (ap.Points.Count > 1)
                    {
                        QuickParts.Pt a = ap.Points[0], b = ap.Points[ap.Points.Count - 1];
                        if (Math.Abs(a.X - b.X) < 1e-9 && Math.Abs(a.Y - b.Y) < 1e-9)
                            ap.Points.RemoveAt(ap.Points.Count - 1);
                    }
                    _art.Paths.Add(ap);
                }
                _art.Normalize();
                skip = r.Skipped;
            }
            // The summary shows name and size in mm at one decimal, then the region and stroke
            // counts plus any importer note about skipped content.
            _lblArt.Text = _art.Name + " · " + F1(_art.Width) + " × " + F1(_art.Height) + " mm";
            _lblArt.Invalidate();
            _lblArt2.Text = _art.ClosedCount + " region(s) + " + _art.OpenCount + " stroke(s)"
                + (skip != null ? " · " + skip : "");
            _lblArt2.Invalidate();
            // New artwork voids any preview made from the old artwork.
            InvalidatePreview();
        }

        /// <summary>
        /// The tool table is reloaded on every opening. The popup height is 64 design units plus 40
        /// per tool, with at least one row, so 3 tools give 184 units for 4 rows including MANUAL.
        /// </summary>
        private void PickBit()
        {
            var tools = ToolTableFile.Load(Path.Combine(_cfg.DataDir, "Tool.tbl"));
            Form pop = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                ShowInTaskbar = false,
                BackColor = Theme.BgPanelDeep,
                ClientSize = new Size(S(360), S(64 + Math.Max(1, tools.Count) * 40))
            };
            // Positioned 4 pixels below the bit button, converted to screen coordinates because
            // the popup is a separate top-level form.
            pop.Location = PointToScreen(new Point(_btnBit.Left, _btnBit.Bottom + 4));
            pop.Paint += delegate(object s, PaintEventArgs pe)
            {
                using (Pen line = new Pen(Theme.BorderCol2))
                    pe.Graphics.DrawRectangle(line, 0, 0, pop.ClientSize.Width - 1, pop.ClientSize.Height - 1);
            };
            // Closing on deactivation dismisses the popup when focus moves elsewhere.
            pop.Deactivate += delegate { pop.Close(); };
            int y = S(8);
            // Each row is placed at the captured y, which then advances 40 design units; the
            // currently chosen slot is drawn in amber.
            Action<string, int> add = delegate(string label, int slot)
            {
                HelmButton b = new HelmButton
                {
                    Text = label,
                    Align = HAlign.Left,
                    Weight = 600,
                    SpacingEm = 0.5f,
                    TextPx = 9.5f * _ux,
                    Ux = _ux,
                    BackColor = Theme.BgPanelDeep,
                    BackN = Color.Empty,
                    BackH = Theme.BgControlHover,
                    TextN = (slot == _bitSlot) ? Theme.Amber : Theme.TextSecondary,
                    TextH = Theme.TextPrimary,
                    BorderPx = 0,
                    Bounds = new Rectangle(S(8), y, pop.ClientSize.Width - S(16), S(36))
                };
                b.Click += delegate { ApplyBit(slot); pop.Close(); };
                pop.Controls.Add(b);
                y += S(40);
            };
            add("MANUAL — type the numbers below", -1);
            foreach (ToolRow r in tools)
            {
                ToolMeta.Entry m = _meta.Get(r.Slot);
                // Slots without metadata are labelled FLAT and get no V-angle suffix.
                string type = m != null ? m.Type : "flat";
                string label = "T" + r.Id + " · " + type.ToUpperInvariant()
                    + (m != null && m.IsV && m.VAngleDeg > 0 ? " " + F1(m.VAngleDeg) + "°" : "")
                    + " · Ø" + F2(r.Diameter * Units.MmPerInch) + " mm"
                    + (r.Comment.Length > 0 ? " · " + r.Comment : "");
                add(label, r.Slot);
            }
            TouchInput.EnableTree(pop);
            pop.Show(this);
        }

        private void ApplyBit(int slot)
        {
            _bitSlot = slot;
            if (slot < 0)
            {
                _btnBit.Text = "MANUAL — type the numbers";
                _btnBit.Invalidate();
                return;
            }
            // Reads the table again to find the row for the chosen slot; if no row matches, the
            // method returns after only storing the slot.
            var tools = ToolTableFile.Load(Path.Combine(_cfg.DataDir, "Tool.tbl"));
            ToolRow r = tools.Find(delegate(ToolRow t) { return t.Slot == slot; });
            ToolMeta.Entry m = _meta.Get(slot);
            if (r == null) return;
            string type = m != null ? m.Type : "flat";
            _btnBit.Text = "T" + r.Id + " · " + type.ToUpperInvariant()
                + (m != null && m.IsV && m.VAngleDeg > 0 ? " " + F1(m.VAngleDeg) + "°" : "")
                + " · Ø" + F2(r.Diameter * Units.MmPerInch) + " mm";
            _btnBit.Invalidate();
            // The bit fills in what it knows — always overridable after.
            _diaBox.Text = F2(r.Diameter * Units.MmPerInch);
            if (m != null && m.IsV && m.VAngleDeg > 0) _vangBox.Text = F1(m.VAngleDeg);
            if (m != null && m.DefaultFeedMmMin > 0) _feedBox.Text = F1(m.DefaultFeedMmMin);
            if (m != null && m.DefaultDocMm > 0) _stepBox.Text = F2(m.DefaultDocMm);
            // Called explicitly as well, since a field only fires TextChanged when its text
            // actually differs.
            InvalidatePreview();
        }

        private void InvalidatePreview()
        {
            _previewValid = false;
            _lastGen = null;
        }

        /// <summary>
        /// A comma becomes a dot, so "0,5" parses as 0.5. Empty or unparseable text returns the
        /// default without clamping, and parsed values are clamped: a feed of "75000" becomes
        /// 20000, and "abc" becomes 800.
        /// </summary>
        private double Num(DarkTextBox b, double def, double min, double max)
        {
            double v;
            string t = (b.Text ?? "").Trim().Replace(',', '.');
            if (!double.TryParse(t, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v)) return def;
            return Math.Max(min, Math.Min(max, v));
        }

        private EngraveCam.Params MakeParams()
        {
            // Side index 1 maps to 1, index 2 maps to 2, and anything else maps to 0.
            int side = _sideSeg.SelectedIndex == 1 ? 1 : _sideSeg.SelectedIndex == 2 ? 2 : 0;
            return new EngraveCam.Params
            {
                Mode = Mode,
                DepthMm = Num(_depthBox, 0.5, 0.01, 50),
                StepdownMm = Num(_stepBox, 0.5, 0.01, 50),
                FeedMmMin = Num(_feedBox, 800, 10, 20000),
                PlungeMmMin = Num(_plungeBox, 300, 10, 5000),
                SafeZMm = Num(_safeBox, 5, 1, 100),
                StockThicknessMm = Num(_thickBox, 18, 0.1, 500),
                ToolDiaMm = Num(_diaBox, 3, 0.1, 50),
                StepoverFrac = Num(_stepoverBox, 45, 10, 90) / 100,
                VAngleDeg = Num(_vangBox, 60, 10, 170),
                VMaxDepthMm = Num(_vmaxBox, 3, 0.05, 50),
                OutlineSide = side,
                SpindleRpm = _cfg.EngraveSpindleAuto ? _cfg.EngraveSpindleRpm : 0,
                SpindleSpinupSec = _cfg.SpindleSpinupSec
            };
        }

        private void DoPreview()
        {
            // A stale error is cleared at the start of each attempt.
            _lblError.Text = "";
            _lblError.Invalidate();
            if (_art == null)
            {
                _lblError.Text = "Load artwork first (SVG or DXF).";
                _lblError.Invalidate();
                return;
            }
            EngraveCam.Result g = EngraveCam.Generate(_art, MakeParams());
            if (g.Error != null)
            {
                // On a generation failure the result, viewer segments and statistics are all
                // cleared, so nothing from an earlier run can be sent.
                _lastGen = null;
                _previewValid = false;
                _lblError.Text = g.Error;
                _lblError.Invalidate();
                _viewer.SetSegments(new List<PathSeg>());
                _lblStats.Text = "";
                _lblStats.Invalidate();
                return;
            }
            _lastGen = g;
            _previewValid = true;
            string skip;
            // The generated G-code is parsed back into segments so the viewer shows the program
            // exactly as written; the parser's skip note is discarded.
            List<PathSeg> segs = GCodeParser.Parse(g.GCode, out skip);
            _viewer.SetSegments(segs);
            // Each preview resets the viewer to isometric and fits the toolpath in view.
            _viewer.ViewIso();
            _viewer.Fit();
            // Cut length is converted from mm to metres, and time is rounded with a minimum of 1:
            // 0.3 min shows as "1 min", and 12.6 min as "13 min".
            _lblStats.Text = Mode + " · cut " + F1(g.CutLengthMm / 1000) + " m · est "
                + Math.Max(1, (int)Math.Round(g.EstMinutes)) + " min · "
                + _art.ClosedCount + " region(s) + " + _art.OpenCount + " stroke(s)";
            _lblStats.Invalidate();
        }

        private void DoSend()
        {
            if (!_previewValid || _lastGen == null)
            {
                HelmDialog.Alert(this, "TORVEFEN — ENGRAVE", "Preview first",
                    "Send is gated behind a preview so what you saw is what loads.",
                    HelmDialog.Tone.Warn);
                return;
            }
            // Parameters are read again only for the confirmation text. They match the previewed
            // run, because any edit since then would have failed the gate above.
            EngraveCam.Params p = MakeParams();
            // The file name comes from the artwork name, so resending the same artwork reuses the
            // same temp path.
            string fileName = "engrave-" + _art.Name + ".nc";
            int fxSlot = Math.Max(1, _activeFixture());
            string msg = "ARTWORK " + _art.Name + " · " + F1(_art.Width) + " × " + F1(_art.Height) + " mm\n"
                + "MODE    " + p.Mode + "\n"
                + (p.Mode == "VCARVE"
                    ? "V-BIT   " + F1(p.VAngleDeg) + "° · max depth " + F2(p.VMaxDepthMm) + " mm\n"
                    : "DEPTH   " + F2(p.DepthMm) + " mm · passes of " + F2(p.StepdownMm) + " mm\n")
                + "TIME    ~" + Math.Max(1, (int)Math.Round(_lastGen.EstMinutes)) + " min\n"
                + "TOOL    uses the CURRENT tool — no tool change is emitted\n"
                + "OUTPUT  " + fileName + " → " + FixtureLibrary.GName(fxSlot) + " fixture library\n\n"
                + "Loads to Control only. Nothing moves until CYCLE START.";
            // Declining the confirmation returns before anything is written.
            if (!HelmDialog.Confirm(this, "TORVEFEN — ENGRAVE", "Send the engraving to the workspace?",
                msg, "SEND", HelmDialog.Tone.Warn)) return;
            try
            {
                string temp = Path.Combine(Path.GetTempPath(), fileName);
                File.WriteAllText(temp, _lastGen.GCode);
                string toLoad = temp;
                // Through the fixture library like any other program.
                if (_lib != null)
                {
                    string skip;
                    FixtureProgram fp = _lib.AddProgram(fxSlot, temp,
                        "Engrave · " + _art.Name, out skip);
                    // If the library returns no program, the temp file itself is loaded.
                    if (fp != null) toLoad = fp.Path;
                }
                _loadFile(toLoad);
            }
            catch (Exception ex)
            {
                // A failure writing, registering or loading is reported without changing the
                // preview state.
                HelmDialog.Alert(this, "TORVEFEN — ENGRAVE", "Write failed", ex.Message, HelmDialog.Tone.Warn);
            }
        }

        /// <summary>
        /// Draws the outer border and a seam at 372 design units, between the left parameter column
        /// and the viewer at 380; the seam is at least 1 pixel wide.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen border = new Pen(Theme.BorderCol))
                e.Graphics.DrawRectangle(border, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            using (SolidBrush sep = new SolidBrush(Theme.Seam))
                e.Graphics.FillRectangle(sep, S(372), 0, Math.Max(1, S(1)), ClientSize.Height);
        }
    }
}
