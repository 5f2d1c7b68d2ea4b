/*
 * Drives the CAM and feature screens (engraving, parts, studio, the Shepherd wizard and macros) as
 * a user would, but without real input. Each test builds a form with lambdas standing in for the
 * machine and the workspace, shows it, and then works it through reflection. Clicks go through the
 * protected OnClick, and segment picks through a mouse-down at the centre of SegRect. Private
 * fields such as _lastGen and _art are read by name. Dialogs records the title of each modal
 * dialog it answers, and FeedPoints replays the generated G-code into end points so that depths
 * and positions can be checked as numbers. ToolTable and IniGuard put the shared files in the
 * program's folders back when a test ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TorveFen.Controls;
using TorveFen.Engrave;
using TorveFen.GCode;
using Xunit;

namespace TorveFen.Tests
{
    /// <summary>The CAM and feature screens through their own code: PARTS, MACROS, Studio, Engrave,
    /// Shepherd. Dialogs they raise are answered by a timer that ticks inside the dialog's own
    /// modal loop, so none is left waiting.</summary>
    public class ScreensTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder under the
        /// temp path. The "N" format gives 32 hex digits with no hyphens, and the fixture libraries
        /// and written artwork all live in this folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "tf-screens-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The same 1400 x 900 rectangle is passed as the last rectangle argument to every form
        /// constructor.
        /// </summary>
        private static readonly Rectangle Area = new Rectangle(0, 0, 1400, 900);
        /// <summary>
        /// OnClick is protected on Control, so it is looked up once with NonPublic binding.
        /// Invoking it through this base MethodInfo still dispatches to any override, and the
        /// button's Click handlers run without a real mouse event.
        /// </summary>
        private static readonly MethodInfo OnClick =
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Dispose swallows any exception, so a file still held open by a closed form does not fail
        /// an otherwise passing test.
        /// </summary>
        public ScreensTests() { Directory.CreateDirectory(_dir); }
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        // ---------------------------------------------------------------- helpers

        private static IEnumerable<Control> All(Control root)
        {
            // Walks depth-first in pre-order: each control is yielded before its children, one
            // nested iterator per level.
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        /// <summary>
        /// Passes EventArgs.Empty as OnClick's single parameter, the same as a click with no extra
        /// data.
        /// </summary>
        private static void Tap(Control b) { OnClick.Invoke(b, new object[] { EventArgs.Empty }); }

        private static HelmButton Button(Form f, string text)
        {
            // HelmButtons flagged IsLabel are skipped, and if two buttons match, the first in the
            // walk's order wins. First throws when no caption matches, so a renamed button fails
            // the test here.
            return All(f).OfType<HelmButton>().First(b => !b.IsLabel && b.Text == text);
        }

        /// <summary>Answers every HelmDialog this thread opens (OK or cancel) and records its
        /// title line ("TITLE · heading").</summary>
        private sealed class Dialogs : IDisposable
        {
            /// <summary>
            /// A WinForms timer ticks through the thread's message loop, which keeps pumping inside
            /// ShowDialog's modal loop. That lets the tick find and close a dialog that would
            /// otherwise block the test.
            /// </summary>
            private readonly System.Windows.Forms.Timer _t = new System.Windows.Forms.Timer { Interval = 30 };
            public readonly List<string> Seen = new List<string>();
            /// <summary>
            /// Set this to false before a dialog opens to make the timer choose Cancel instead of
            /// OK.
            /// </summary>
            public bool Answer = true;

            /// <summary>
            /// Keeps the mirror that was in place before this object. The constructor clears it and
            /// Dispose restores it, so later tests see it unchanged.
            /// </summary>
            private readonly HelmDialog.IDialogMirror _mirror = HelmDialog.Mirror;

            public Dialogs()
            {
                HelmDialog.Mirror = null;
                _t.Tick += delegate
                {
                    // OpenForms is copied with ToList first, because setting DialogResult closes
                    // the dialog and would change the collection while it is being enumerated.
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    {
                        var d = f as HelmDialog;
                        // A dialog that already has a result is skipped, so one shown dialog is
                        // recorded once even if a second tick comes before it has closed.
                        if (d == null || !d.Visible || d.InvokeRequired || d.DialogResult != DialogResult.None) continue;
                        Seen.Add(d.Text);
                        // Setting DialogResult on a modal form ends its ShowDialog call with that
                        // value.
                        d.DialogResult = Answer ? DialogResult.OK : DialogResult.Cancel;
                    }
                };
                _t.Start();
            }

            /// <summary>
            /// The timer is disposed before the mirror is restored, so no tick can run once the old
            /// mirror is back.
            /// </summary>
            public void Dispose() { _t.Dispose(); HelmDialog.Mirror = _mirror; }
        }

        private static T Field<T>(object o, string name)
        {
            // GetField on the runtime type sees only private fields declared on that type, not
            // private fields of its base classes. A misspelt name gives a NullReferenceException,
            // and a wrong T gives an InvalidCastException.
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        private static object Call(object o, string name, params object[] args)
        {
            // Looks a private instance method up by name alone, so it fits methods without
            // overloads. Each test calls it with no arguments.
            return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);
        }

        /// <summary>Picks a segment the way a tap does: a mouse-down at its centre.</summary>
        private static void Choose(SegmentedToggle seg, int index)
        {
            // SegRect returns the index-th segment's rectangle. For example, a segment at X 100
            // with width 80 is pressed at x 140.
            var r = (Rectangle)typeof(SegmentedToggle).GetMethod("SegRect", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(seg, new object[] { index });
            typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(seg,
                new object[] { new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0) });
        }

        /// <summary>
        /// Returns the full path so the test can hand it straight to a Load method.
        /// </summary>
        private string Write(string name, string text)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>The (x, y, z) end points of every feed move, modal coordinates carried.</summary>
        private static List<double[]> FeedPoints(string gcode)
        {
            // X, Y and Z start at 0 and keep their last value from any line, including G0 rapids,
            // just as modal G-code carries them.
            var pts = new List<double[]>();
            double x = 0, y = 0, z = 0;
            foreach (string raw in gcode.Split('\n'))
            {
                string line = raw.Trim();
                // Lines that open with a parenthesis are comment lines and are skipped whole, so
                // numbers inside them never move the position.
                if (line.StartsWith("(")) continue;
                string first = line.Split(' ')[0];
                // Only a first word exactly "G1", "G2" or "G3" makes a feed. An arc yields only
                // its end point, not the points along its curve.
                bool feed = first == "G1" || first == "G2" || first == "G3";
                foreach (string w in line.Split(' '))
                {
                    double v;
                    // Words shorter than two characters, such as the empty words from doubled
                    // spaces, are skipped. Parsing uses the invariant culture, so "1.5" reads the
                    // same on any machine.
                    if (w.Length < 2 || !double.TryParse(w.Substring(1), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out v)) continue;
                    if (w[0] == 'X') x = v;
                    if (w[0] == 'Y') y = v;
                    if (w[0] == 'Z') z = v;
                }
                // For example, "G0 Z3" followed by "G1 X5" adds the point (5, 0, 3).
                if (feed) pts.Add(new[] { x, y, z });
            }
            return pts;
        }

        // Two closed regions (a 30 x 20 rectangle, a circle) and one open stroke, in mm.
        private const string ArtSvg =
            "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"60mm\" height=\"30mm\" viewBox=\"0 0 60 30\">" +
            "<path d=\"M2,2 h30 v20 h-30 z\"/><circle cx=\"48\" cy=\"12\" r=\"8\"/>" +
            "<line x1=\"2\" y1=\"28\" x2=\"58\" y2=\"28\"/><text x=\"1\" y=\"1\">hi</text></svg>";

        // ---------------------------------------------------------------- ENGRAVE

        [Fact]
        public void SvgImportMapsUnitsTransformsAndCurvesToMillimetres()
        {
            // The width is 2 inches over a viewBox 200 units wide, so one unit is 25.4 / 100 =
            // 0.254 mm.
            string svg = Write("shapes.svg",
                "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"2in\" height=\"1in\" viewBox=\"0 0 200 100\">" +
                // 100 user units = 1 inch; a 40 x 20 unit box moved by a group transform
                "<g transform=\"translate(20,10) scale(2)\"><rect x=\"0\" y=\"0\" width=\"20\" height=\"10\"/></g>" +
                // relative lines, H/V and an arc closing a half disc of radius 10 units
                "<path d=\"m100 50 h20 a10 10 0 0 1 -20 0 z\"/>" +
                "<polyline points=\"150,90 190,90 190,60\"/><image href=\"x.png\" width=\"5\" height=\"5\"/></svg>");
            // Error stays null when the file parses. Skipped reports the elements that were left
            // out, here the image.
            var r = SvgImport.Load(svg);
            Assert.Null(r.Error);
            Assert.Equal("skipped: 1 image", r.Skipped);
            var a = r.Art;
            // The image yields no path, so the rectangle, the half disc and the polyline remain,
            // and two of them are closed.
            Assert.Equal(3, a.Paths.Count);
            Assert.Equal(2, a.ClosedCount);
            ArtPath box = a.Paths[0], half = a.Paths[1], line = a.Paths[2];
            Assert.Equal(4, box.Points.Count);
            // The 20 x 10 rectangle doubled by scale(2) becomes 40 x 20 units, a perimeter of 120
            // units, which is 30.48 mm.
            Assert.Equal(2 * (40 + 20) * 0.254, box.Length, 6);          // 0.254 mm per unit
            box.ComputeBounds();
            // The scaled box spans user X 20 to 60, while the half disc starts at 100 and the
            // polyline at 150. So the box alone defines the artwork's zero X after import.
            Assert.Equal(0, box.MinX, 6);                                // the box is the left edge
            // With Y flipped to point up, the box top at SVG y 10 becomes the highest point and
            // the polyline at y 90 the lowest. Together they span 80 units, which is 20.32 mm.
            Assert.Equal((90 - 10) * 0.254, box.MaxY - a.Paths.Min(p => { p.ComputeBounds(); return p.MinY; }), 6);
            half.ComputeBounds();
            Assert.Equal(20 * 0.254, half.MaxX - half.MinX, 3);
            Assert.Equal(10 * 0.254, half.MaxY - half.MinY, 3);          // the arc bulges downward → below the flat edge
            // The arc is flattened into straight segments, and chords are shorter than the arc
            // they replace. So the length may fall up to 0.02 mm short of the true 13.06 mm, but
            // never exceed it.
            Assert.InRange(half.Length, (20 + Math.PI * 10) * 0.254 - 0.02, (20 + Math.PI * 10) * 0.254);
            Assert.False(line.Closed);
            // The polyline runs 40 units across and then 30 units up, 70 units in all, which is
            // 17.78 mm. It has no closing command, so it stays open.
            Assert.Equal(70 * 0.254, line.Length, 6);
        }

        [Fact]
        public void EngraveTurnsAnSvgIntoAPreviewAndGCodeInEveryModeAndSendsIt()
        {
            // The 18 mm stock thickness sets the top surface that every cutting depth below is
            // measured from.
            var cfg = new HelmSettings { QuickStockThickMm = 18 };
            var loaded = new List<string>();
            string svg = Write("sign.svg", ArtSvg);
            using (var dialogs = new Dialogs())
            using (var f = new EngraveForm(null, cfg, new FixtureLibrary(_dir), () => 2, loaded.Add, Area))
            {
                f.Show();
                f.LoadArtworkFile(svg);
                var art = Field<Artwork>(f, "_art");
                Assert.Equal(2, art.ClosedCount);
                Assert.Equal(1, art.OpenCount);
                Assert.Equal(56, art.Width, 3);                      // line from x 2 to 58
                Assert.Equal(26, art.Height, 3);                     // y 2..28, flipped to Y up
                var seg = Field<SegmentedToggle>(f, "_modeSeg");
                var viewer = Field<ToolpathControl>(f, "_viewer");
                // The index of each mark matches the segment picked below. The counts in the marks
                // follow the artwork: all 3 paths are stroked, and the 2 closed ones are outlined,
                // filled or v-carved.
                string[] marks = { "(stroke 3)", "(outline 2)", "(fill 2 ", "(v-carve region 2" };
                for (int mode = 0; mode < 4; mode++)
                {
                    Choose(seg, mode);
                    if (mode == 3)
                    {
                        // V MAX DEPTH shares its spot with STEPOVER %: only it shows in V-CARVE
                        Assert.False(Field<DarkTextBox>(f, "_stepoverBox").Visible);
                        var vmax = Field<DarkTextBox>(f, "_vmaxBox");
                        Assert.True(vmax.Visible);
                        vmax.Text = "2.5";
                    }
                    Tap(Button(f, "PREVIEW TOOLPATH"));
                    var gen = Field<EngraveCam.Result>(f, "_lastGen");
                    // When generation fails, _lastGen stays null and the error label's text
                    // becomes the assertion message.
                    Assert.True(gen != null, Field<HelmButton>(f, "_lblError").Text);
                    Assert.Contains(marks[mode], gen.GCode);
                    Assert.Contains("S18000 M3", gen.GCode);
                    Assert.True(viewer.SegmentCount > 10);
                    // CONTROL reads every line of what SEND writes: no line is passed over
                    string skipped;
                    GCodeParser.Parse(gen.GCode, out skipped);
                    Assert.Null(skipped);
                    var feed = FeedPoints(gen.GCode);
                    double zMin = feed.Min(p => p[2]);
                    // In the flat modes the deepest feed is the set cut depth below the stock top.
                    if (mode < 3) Assert.Equal(17.5, zMin, 6);       // 0.5 mm below the 18 mm top
                    else
                    {
                        // V-carve: 60° bit, depth capped at 2.5 mm; it rises toward the surface
                        // into the rectangle's corners
                        Assert.Equal(15.5, zMin, 3);
                        Assert.Contains(" clearing ring", gen.GCode);      // the rectangle needs clearing rings
                        // Into a sharp corner the free width tends to zero, so the depth does too,
                        // and the highest feed lies within 0.6 mm of the 18 mm surface.
                        Assert.True(feed.Max(p => p[2]) > 17.4);
                        Assert.DoesNotContain("(stroke", gen.GCode);
                    }
                }
                // any edit after the preview drops it: SEND is refused until the next preview
                Field<DarkTextBox>(f, "_feedBox").Text = "900";
                Tap(Button(f, "SEND TO WORKSPACE"));
                Assert.EndsWith("Preview first", dialogs.Seen.Single());
                Tap(Button(f, "PREVIEW TOOLPATH"));
                Assert.Contains("F900", Field<EngraveCam.Result>(f, "_lastGen").GCode);
                Tap(Button(f, "SEND TO WORKSPACE"));
                Assert.Single(loaded);
                // The stored name is "engrave-" plus the artwork file's name without its
                // extension. A fresh FixtureLibrary over the same folder resolves the same fixture
                // directory.
                Assert.Equal(Path.Combine(new FixtureLibrary(_dir).FixtureDir(2), "engrave-sign.nc"), loaded[0]);
                Assert.Equal(Field<EngraveCam.Result>(f, "_lastGen").GCode, File.ReadAllText(loaded[0]));
                // The second recorded dialog comes from the successful SEND, after the "Preview
                // first" refusal.
                Assert.Equal(2, dialogs.Seen.Count);
                f.Close();
            }
        }

        [Fact]
        public void EngraveRefusesMissingOrUnreadableArtworkAndATooLargeTool()
        {
            var cfg = new HelmSettings();
            var loaded = new List<string>();
            using (var dialogs = new Dialogs())
            using (var f = new EngraveForm(null, cfg, new FixtureLibrary(_dir), () => 1, loaded.Add, Area))
            {
                f.Show();
                var err = Field<HelmButton>(f, "_lblError");
                Tap(Button(f, "PREVIEW TOOLPATH"));
                // With no artwork loaded, PREVIEW reports this in the error label rather than in a
                // dialog.
                Assert.Equal("Load artwork first (SVG or DXF).", err.Text);
                f.LoadArtworkFile(Path.Combine(_dir, "missing.svg"));
                f.LoadArtworkFile(Write("broken.svg", "<svg><path d=\"M0 0 L"));
                f.LoadArtworkFile(Write("empty.svg", "<svg xmlns=\"http://www.w3.org/2000/svg\"><text>x</text></svg>"));
                Assert.Equal(new[] { "SVG import failed", "SVG import failed", "SVG import failed" },
                             dialogs.Seen.Select(t => t.Substring(t.IndexOf('·') + 2)).ToArray());
                // None of the three failed loads leaves any artwork in _art.
                Assert.Null(Field<Artwork>(f, "_art"));

                // a Ø10 tool cannot cut a Ø6 circle from the inside
                f.LoadArtworkFile(Write("dot.svg",
                    "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"10mm\" height=\"10mm\" viewBox=\"0 0 10 10\">" +
                    "<circle cx=\"5\" cy=\"5\" r=\"3\"/></svg>"));
                // Segment 1 is OUTLINE, matching the "(outline" mark in the previous test, and the
                // side segment's index 1 is the INSIDE that the error text names.
                Choose(Field<SegmentedToggle>(f, "_modeSeg"), 1);
                Choose(Field<SegmentedToggle>(f, "_sideSeg"), 1);
                Field<DarkTextBox>(f, "_diaBox").Text = "10";
                Tap(Button(f, "PREVIEW TOOLPATH"));
                Assert.Contains("not cuttable INSIDE with tool Ø10", err.Text);
                f.Close();
            }
        }

        [Fact]
        public void VCarveFollowsTheCentreLineAndNeverCutsPastAWall()
        {
            // a 20 x 10 mm rectangle with a 4 x 4 mm counter, carved with a 90° bit
            var art = new Artwork { Name = "frame" };
            // Builds a closed ArtPath from flat x, y pairs. The outer 20 x 10 loop and the 4 x 4
            // counter from (3, 3) to (7, 7) are made this way.
            Func<double[], ArtPath> loop = xy =>
            {
                var p = new ArtPath { Closed = true };
                for (int i = 0; i < xy.Length; i += 2) p.Points.Add(new QuickParts.Pt(xy[i], xy[i + 1]));
                return p;
            };
            art.Paths.Add(loop(new double[] { 0, 0, 20, 0, 20, 10, 0, 10 }));
            art.Paths.Add(loop(new double[] { 3, 3, 3, 7, 7, 7, 7, 3 }));
            art.Normalize();
            // The walls are collected after Normalize, so they are in the same coordinates the
            // generator sees.
            var walls = new List<double[]>();
            foreach (ArtPath p in art.Paths)
                for (int i = 0; i < p.Points.Count; i++)
                {
                    // The modulo wraps the last point back to the first, which closes each loop.
                    QuickParts.Pt a = p.Points[i], b = p.Points[(i + 1) % p.Points.Count];
                    walls.Add(new[] { a.X, a.Y, b.X, b.Y });
                }
            Func<double, double, double> wallDist = (x, y) => walls.Min(w =>
            {
                double vx = w[2] - w[0], vy = w[3] - w[1];
                // t is the projection of the point onto the segment, clamped to 0..1 so the
                // distance is measured to the segment and not to its infinite line. For example,
                // from (12, 5) to the wall (20, 0)–(20, 10), t = 50 / 100 = 0.5 and the distance
                // is 8.
                double t = Math.Max(0, Math.Min(1, ((x - w[0]) * vx + (y - w[1]) * vy) / (vx * vx + vy * vy)));
                double dx = x - w[0] - t * vx, dy = y - w[1] - t * vy;
                return Math.Sqrt(dx * dx + dy * dy);
            });

            // A cap of 10 mm never binds in this 10 mm tall frame, while a cap of 1 mm binds
            // almost everywhere.
            foreach (double cap in new[] { 10.0, 1.0 })
            {
                // With a 10 mm stock, the top is Z10 and a feed at Z z is 10 − z deep.
                var p = new EngraveCam.Params { Mode = EngraveCam.ModeVCarve, VAngleDeg = 90, VMaxDepthMm = cap, StockThicknessMm = 10 };
                var g = EngraveCam.Generate(art, p);
                Assert.Null(g.Error);
                var feed = FeedPoints(g.GCode);
                // the flank of a 90° bit reaches as far out as the tip is deep: never past a wall
                foreach (double[] q in feed) Assert.True(10 - q[2] <= wallDist(q[0], q[1]) + 0.003, "gouge at " + q[0] + "," + q[1]);
                if (cap > 5)
                {
                    // the widest free circle: 5 mm right of the counter, 10 mm wide → 5 mm deep
                    Assert.InRange(10 - feed.Min(q => q[2]), 4.97, 5.0);
                    Assert.DoesNotContain("clearing", g.GCode);
                }
                else
                {
                    // The 1 mm cap gives Z 10 − 1 = 9. Wherever the region is wider than 2 mm at
                    // that depth, its flat floor is cleared by rings.
                    Assert.Equal(9, feed.Min(q => q[2]), 6);
                    Assert.Contains("clearing ring", g.GCode);
                }
            }
            var strokes = new Artwork();
            var s = new ArtPath();
            s.Points.Add(new QuickParts.Pt(0, 0)); s.Points.Add(new QuickParts.Pt(5, 0));
            strokes.Paths.Add(s);
            strokes.Normalize();
            // A single open stroke leaves no closed region, so Generate returns an error and makes
            // no G-code.
            Assert.StartsWith("V-CARVE needs closed regions",
                EngraveCam.Generate(strokes, new EngraveCam.Params { Mode = EngraveCam.ModeVCarve }).Error);
        }

        // ---------------------------------------------------------------- PARTS / STUDIO

        // An 80 x 50 mm plate (closed LWPOLYLINE) with a Ø20 hole at its centre.
        private const string PlateDxf =
            "0\nSECTION\n2\nENTITIES\n" +
            "0\nLWPOLYLINE\n8\n0\n90\n4\n70\n1\n10\n0\n20\n0\n10\n80\n20\n0\n10\n80\n20\n50\n10\n0\n20\n50\n" +
            "0\nCIRCLE\n8\n0\n10\n40\n20\n25\n40\n10\n" +
            "0\nENDSEC\n0\nEOF\n";

        /// <summary>Puts a tool table in the program's Data folder for one test and puts the old
        /// one back afterwards.</summary>
        private sealed class ToolTable : IDisposable
        {
            private readonly string _path;
            /// <summary>
            /// Holds the previous file's bytes, or null when none existed, so Dispose can either
            /// restore the file or delete it.
            /// </summary>
            private readonly byte[] _old;

            /// <summary>
            /// Diameters are in inches (0.25 in is 6.35 mm), and entry i goes to slot i + 1 with
            /// the same id.
            /// </summary>
            public ToolTable(HelmSettings cfg, params double[] diaInch)
            {
                Directory.CreateDirectory(cfg.DataDir);
                _path = Path.Combine(cfg.DataDir, "Tool.tbl");
                _old = File.Exists(_path) ? File.ReadAllBytes(_path) : null;
                var rows = new List<ToolRow>();
                for (int i = 0; i < diaInch.Length; i++)
                    rows.Add(new ToolRow { Slot = i + 1, Id = i + 1, Diameter = diaInch[i], Comment = "test cutter" });
                ToolTableFile.Save(_path, rows);
            }

            public void Dispose()
            {
                // Deleting a file that is already gone does not throw.
                if (_old != null) File.WriteAllBytes(_path, _old); else File.Delete(_path);
            }
        }

        /// <summary>Keeps the settings ini beside the program as it was: PARTS writes it back.</summary>
        private sealed class IniGuard : IDisposable
        {
            /// <summary>
            /// This field's name hides System.IO.Path inside the class, which is why the
            /// constructor spells the type out in full.
            /// </summary>
            public readonly string Path;
            private readonly byte[] _old;

            public IniGuard(HelmSettings cfg)
            {
                Path = System.IO.Path.Combine(cfg.ExeDir, "TorveFen.ini");
                _old = File.Exists(Path) ? File.ReadAllBytes(Path) : null;
            }

            public void Dispose()
            {
                if (_old != null) File.WriteAllBytes(Path, _old); else File.Delete(Path);
            }
        }

        [Fact]
        public void PartsCutsADxfOutOfTheStockInLayersWithAToolFromTheTable()
        {
            // Three layers through 12 mm stock gives 4 mm per layer. The 16000 rpm is checked in
            // both the program and the saved settings.
            var cfg = new HelmSettings { QuickStockThickMm = 12, QuickPartsLayers = 3, QuickSpindleRpm = 16000 };
            string dxf = Write("plate.dxf", PlateDxf);
            var loaded = new List<string>();
            // A using block disposes in reverse order, so the form is disposed first and the ini
            // and tool table are restored last, after anything the form writes on close.
            using (new IniGuard(cfg))
            using (new ToolTable(cfg, 0.25))
            using (var dialogs = new Dialogs())
            using (var f = new QuickPartsForm(null, cfg, new FixtureLibrary(_dir), () => 1, loaded.Add, Area))
            {
                f.Show();
                f.LoadPartFile(dxf);
                Tap(Button(f, "PREVIEW TOOLPATH"));
                var gen = Field<TorveFen.Studio.StudioGenResult>(f, "_lastGen");
                Assert.True(gen != null, Field<HelmButton>(f, "_lblError").Text);
                Assert.Contains("S16000 M3", gen.GCode);
                var feed = FeedPoints(gen.GCode);
                // Depths are rounded to 3 decimals, so 8.0 and 4.0 match exactly despite
                // floating-point error.
                var z = feed.Select(p => Math.Round(p[2], 3)).ToList();
                // three equal layers through the 12 mm stock, down to the bed and no further
                Assert.Contains(8.0, z);
                Assert.Contains(4.0, z);
                Assert.Equal(0, z.Min());
                Assert.True(z.Max() <= 12);
                // stock left at 0: the part sits Ø6.35 + 5 mm in from each edge; the hole is cut
                // first, the outline last
                double ox = 6.35 + 5, oy = 6.35 + 5;
                double[] first = feed.First(p => p[2] <= 8 + 1e-6), last = feed.Last();
                Assert.True(Math.Sqrt(Math.Pow(first[0] - ox - 40, 2) + Math.Pow(first[1] - oy - 25, 2)) < 10);
                // The last feed lies outside the 80 x 50 plate, because the outline is cut around
                // its outside.
                Assert.True(last[0] < ox || last[0] > ox + 80 || last[1] < oy || last[1] > oy + 50);
                Assert.True(Field<ToolpathControl>(f, "_viewer").SegmentCount > 0);
                Assert.StartsWith("3 layer(s) of 4 mm", Field<HelmButton>(f, "_lblStats").Text);
                // A successful preview raises no dialog.
                Assert.Empty(dialogs.Seen);

                // SEND stores the program in the active fixture's library, loads it, and keeps
                // the settings it was made with
                Tap(Button(f, "SEND TO WORKSPACE"));
                // SEND raises one dialog, answered OK.
                Assert.Single(dialogs.Seen);
                // The stored name is "parts-" plus the DXF's file name without its extension,
                // placed in fixture 1's folder.
                Assert.Equal(new[] { Path.Combine(new FixtureLibrary(_dir).FixtureDir(1), "parts-plate.nc") }, loaded);
                Assert.Equal(gen.GCode, File.ReadAllText(loaded[0]));
                // The settings are read back from the ini that SEND saved, which IniGuard restores
                // afterwards.
                var back = HelmSettings.Load();
                Assert.Equal(3, back.QuickPartsLayers);
                Assert.Equal(12, back.QuickStockThickMm, 6);
                Assert.Equal(16000, back.QuickSpindleRpm, 6);
                f.Close();
            }
        }

        [Fact]
        public void PartsRefusesNoFileADxfWhoseOutlineDoesNotCloseAndATooLargeTool()
        {
            // The tool table's single 1 inch cutter is Ø25.4 mm, wider than the plate's Ø20 hole.
            var cfg = new HelmSettings { QuickStockThickMm = 12 };
            var loaded = new List<string>();
            using (new IniGuard(cfg))
            using (new ToolTable(cfg, 1.0))                       // a Ø25.4 cutter
            using (var dialogs = new Dialogs())
            using (var f = new QuickPartsForm(null, cfg, new FixtureLibrary(_dir), () => 1, loaded.Add, Area))
            {
                f.Show();
                var err = Field<HelmButton>(f, "_lblError");
                Tap(Button(f, "PREVIEW TOOLPATH"));
                // With neither a DXF nor a rectangle loaded, PREVIEW reports this in the error
                // label.
                Assert.Equal("Load a DXF part or make a rectangle first.", err.Text);
                // three sides of a rectangle: no closed outline to cut
                f.LoadPartFile(Write("open.dxf", "0\nSECTION\n2\nENTITIES\n" +
                    "0\nLINE\n8\n0\n10\n0\n20\n0\n11\n50\n21\n0\n" + "0\nLINE\n8\n0\n10\n50\n20\n0\n11\n50\n21\n30\n" +
                    "0\nLINE\n8\n0\n10\n50\n20\n30\n11\n0\n21\n30\n" + "0\nENDSEC\n0\nEOF\n"));
                // The open outline is refused at load time with a single dialog.
                Assert.EndsWith("DXF not usable", dialogs.Seen.Single());
                f.LoadPartFile(Write("plate.dxf", PlateDxf));
                Tap(Button(f, "PREVIEW TOOLPATH"));
                // The Ø20 hole is narrower than the Ø25.4 cutter, so the first preview fails on
                // it.
                Assert.Contains("not cuttable INSIDE", err.Text);   // the Ø20 hole
                Field<DarkTextBox>(f, "_stockW").Text = "100";
                Tap(Button(f, "PREVIEW TOOLPATH"));
                // Widening the stock to 100 mm does not get past the fit check with this cutter.
                Assert.Contains("do not fit on the 100 ×", err.Text);
                f.Close();
                Assert.Equal(100, HelmSettings.Load().QuickStockWmm, 6);   // the edited stock is kept
            }
        }

        [Fact]
        public void StudioImportsADxfAddsAnOperationAndSendsTheSetupProgram()
        {
            var cfg = new HelmSettings();
            // The studio autosave is deleted before the test and again in the finally block, so
            // neither this test nor a later one starts from leftover studio state.
            string autosave = Path.Combine(cfg.DataDir, "Studio", "_autosave.helmstudio");
            File.Delete(autosave);
            string dxf = Write("plate.dxf", PlateDxf);
            var loaded = new List<string>();
            var lib = new FixtureLibrary(_dir);
            try
            {
                using (new ToolTable(cfg, 0.25))
                using (var dialogs = new Dialogs())
                using (var f = new StudioForm(null, cfg, lib, () => 3, loaded.Add, Area))
                {
                    f.Show();
                    f.ImportDxfFile(dxf);
                    // The debug hooks show the tooltip at once and expose its text, without
                    // waiting for a hover delay.
                    HelmTip.DebugShowNow(Field<HelmButton>(f, "_lblBodyName"));   // a tip shows here too
                    Assert.Equal("Click to rename the body", HelmTip.DebugText);
                    HelmTip.DebugHide();
                    Field<DarkTextBox>(f, "_bodyThick").Text = "10";
                    // Extrudes the imported outline into a body with the 10 mm thickness typed
                    // just above.
                    Tap(Button(f, "⤒ EXTRUDE"));
                    Choose(Field<SegmentedToggle>(f, "_modeSeg"), 1);        // MANUFACTURE adds a setup
                    // stock 12 mm over the 10 mm body, faced down to the model top
                    var ed = Field<Dictionary<string, Control>>(f, "_ed");
                    ((DarkTextBox)ed["s.stock"]).Text = "12";
                    // Calling ApplyInspector directly makes the 12 mm stock take effect before
                    // FACE is added.
                    Call(f, "ApplyInspector");                               // the inspector's debounce tick
                    Tap(Button(f, "FACE"));
                    Tap(Button(f, "◈  PREVIEW SETUP"));
                    var gen = Field<TorveFen.Studio.StudioGenResult>(f, "_lastGen");
                    Assert.True(gen.Error == null, gen.Error);
                    Assert.Contains("(op 1: FACE", gen.GCode);
                    // Facing 12 mm stock down to the 10 mm body's top leaves Z10 as the deepest
                    // feed.
                    Assert.Equal(10, FeedPoints(gen.GCode).Min(p => p[2]), 6);
                    Assert.True(Field<ToolpathControl>(f, "_viewer").SegmentCount > 0);
                    Tap(Button(f, "SEND TO WORKSPACE"));
                    Assert.Single(dialogs.Seen);
                    // The stored name is "studio-", then "untitled" and the setup name "Setup_1".
                    string stored = Path.Combine(lib.FixtureDir(3), "studio-untitled-Setup_1.nc");
                    Assert.Equal(new[] { stored }, loaded);
                    Assert.Equal(Field<TorveFen.Studio.StudioGenResult>(f, "_lastGen").GCode, File.ReadAllText(stored));
                    // A fresh library read from the same folder lists the stored program under
                    // fixture 3, so the entry was written to disk.
                    Assert.Contains(new FixtureLibrary(_dir).Get(3).Programs, p => p.Path == stored);
                    f.Close();
                }
            }
            finally { File.Delete(autosave); }
        }

        // ---------------------------------------------------------------- SHEPHERD

        [Fact]
        public void ShepherdWizardRefusesAWrongBitThenCutsThePocketHere()
        {
            var cfg = new HelmSettings();
            // The soft limits span 600 mm in X and 400 mm in Y.
            cfg.SoftLimitMinMm[0] = 0; cfg.SoftLimitMaxMm[0] = 600;
            cfg.SoftLimitMinMm[1] = 0; cfg.SoftLimitMaxMm[1] = 400;
            var snap = new MachineSnapshot { Connected = true, ToolSlot = 3 };
            // Machine and work positions differ: the work position is X40 Y30 Z12, and that is
            // what the program must start from.
            snap.MachPos[0] = 200; snap.MachPos[1] = 150; snap.MachPos[2] = -4;
            snap.Pos[0] = 40; snap.Pos[1] = 30; snap.Pos[2] = 12;
            // The slot-to-diameter delegate closes over dia, so changing dia later changes what
            // the wizard reads at its next poll.
            double dia = 6.35;
            string started = null;
            var log = new List<string>();
            using (var dialogs = new Dialogs())
            using (var f = new TorveFen.Vision.ShepherdPuckForm(null, cfg, () => snap, (a, d, mm) => { },
                file => { started = file; return null; }, () => { }, () => 0.5, slot => dia, Area, log.Add))
            {
                f.Show();
                var next = Field<HelmButton>(f, "_btnNext");
                Tap(next);                                           // introduction → prepare
                Assert.False(next.Enabled);                          // a 6.35 mm bit is refused
                // While a 6.35 mm bit is reported, the Next button is disabled and its caption
                // asks for a 4 mm bit.
                Assert.Equal("SWAP TO A 4 MM BIT", next.Text);
                dia = 4;
                // SyncLive rereads the diameter, now 4, which re-enables Next.
                Call(f, "SyncLive");                                 // the poll timer's tick
                Assert.True(next.Enabled);
                Tap(next);                                           // prepare → position
                Assert.Equal("LOCATION LOOKS GOOD →", next.Text);
                Tap(next);                                           // position → confirm
                // START CUT asks for confirmation in a dialog, which the timer answers OK.
                Tap(Button(f, "▶  START CUT"));                      // confirmed by the dialog answer
                Assert.Single(dialogs.Seen);
                Assert.NotNull(started);
                string prog = File.ReadAllText(started);
                Assert.Contains("M3 S12000", prog);
                Assert.Contains("G0 X40 Y30", prog);                 // the work position at the cut
                // three passes to 5 mm below work Z0 (the spoilboard), not below the raised Z12
                Assert.Contains("G1 Z-1.667 F300", prog);
                Assert.Contains("G1 Z-5 F300", prog);
                Assert.DoesNotContain("Z-6.", prog);
                // Line endings are reduced to "\n" so the check holds whether the program is
                // written with CRLF or LF.
                Assert.EndsWith("M5\nM2\n%\n", prog.Replace("\r\n", "\n"));
                Assert.Equal("CUTTING…", next.Text);
                // With these arguments the wizard moves from cutting to its finish step.
                f.OnRunEnded(0, null);
                Assert.Equal("FINISH · REGISTER PUCK", next.Text);
                f.Close();
                try { File.Delete(started); } catch { }
            }
        }

        // ---------------------------------------------------------------- MACROS

        [Fact]
        public void MacrosRunsTheChosenButtonActionOnTheController()
        {
            var cfg = new HelmSettings();
            // Action 13 is edited here, and the macro row for it shows the new name and hotkey.
            McodeAction m2 = cfg.FindMcode(13);
            m2.Name = "Dust boot";
            m2.ActionType = 4;
            m2.File = "boot.c";
            m2.Hotkey = (int)Keys.F4;
            // The recording controller lists the action numbers it is asked to run and reports
            // Executing as set by the test.
            var m = new RecordingController();
            var snap = new MachineSnapshot { Connected = true };
            var log = new List<string>();
            using (var f = new MacrosScreenForm(null, cfg, m, () => snap, Area, log.Add))
            {
                f.Show();
                var runs = All(f).OfType<HelmButton>().Where(b => b.Text == "RUN").ToList();
                Assert.Equal(6, runs.Count);                         // INIT + Macro 1-5
                // the rows are self-painted ListRows (internal): read their cells
                Func<Control, string, string> cell = (c, n) => (string)c.GetType().GetField(n).GetValue(c);
                Assert.Contains(All(f), c => c.GetType().Name == "ListRow" && cell(c, "Primary") == "DUST BOOT"
                                             && cell(c, "Col2") == "KEY F4");
                // The RUN buttons come in walk order: INIT at index 0, then Macro 1 onward, so
                // index 2 is Macro 2.
                Tap(runs[2]);                                        // Macro 2 = action 13
                Tap(runs[0]);                                        // INIT = action 11
                // Invoked keeps the order of the taps: action 13 first, then the INIT action.
                Assert.Equal(new[] { 13, HelmSettings.ActionIndexInit }, m.Invoked);
                Assert.False(runs[3].Enabled);                       // a slot with no caption
                // This tap on the disabled empty slot starts no action, as the unchanged list
                // below shows.
                Tap(runs[3]);
                // a running program blocks every action
                m.Executing = true;
                Tap(runs[2]);
                // While the controller reports Executing, tapping Macro 2 adds nothing to Invoked.
                Assert.Equal(new[] { 13, HelmSettings.ActionIndexInit }, m.Invoked);
                // The log names the macro by its caption as typed, "Dust boot", and not by the
                // upper-case text its row shows.
                Assert.Contains(log, l => l.Contains("Dust boot"));
                f.Close();
            }
        }
    }
}
