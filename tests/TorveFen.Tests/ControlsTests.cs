/*
 * Exercises the custom WinForms controls without a message loop. Small subclasses expose the
 * protected keyboard and mouse handlers so tests feed input the way a user would. The editor tests
 * follow undo, redo and the saved marker across typing, line breaks and CRLF files. The slider
 * tests cover snapping, clamping and which changes raise ValueCommitted; the pad test covers press
 * and release pairing; the scroll test covers wheel limits as the content changes. The viewer
 * tests map world points to screen with ProjectPoint, render with DrawToBitmap, sample colours
 * near projected points, and drive taps, drags and two-finger gestures through the viewer's
 * interceptors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using TorveFen.Controls;
using TorveFen.GCode;
using Xunit;
using Pt = TorveFen.GCode.QuickParts.Pt;

namespace TorveFen.Tests
{
    /// <summary>The program editor, the sliders, the jog pads, the scroll host and the toolpath
    /// viewer, driven through their own input handlers the way the screens and TouchInput use them.</summary>
    public class ControlsTests
    {
        // ---- input drivers: the controls' own mouse/keyboard handlers ----

        private sealed class Editor : GCodeEditor
        {
            /// <summary>
            /// Each character goes through OnKeyPress in turn. The undo test shows that a run typed
            /// this way counts as one step.
            /// </summary>
            public void Type(string s) { foreach (char c in s) OnKeyPress(new KeyPressEventArgs(c)); }
            public void Key(Keys k) { OnKeyDown(new KeyEventArgs(k)); }
        }

        private sealed class Slider : FlatSlider
        {
            /// <summary>
            /// y stays at 10, inside the 32 px height the tests use. Only x varies.
            /// </summary>
            public void Down(int x) { OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, 10, 0)); }
            public void Drag(int x) { OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, x, 10, 0)); }
            public void Up(int x) { OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, 10, 0)); }
        }

        private sealed class Pad : JogPadButton
        {
            /// <summary>
            /// Pads react to press and release only, so the position is a fixed point inside the
            /// button.
            /// </summary>
            public void Down() { OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)); }
            public void Up() { OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)); }
        }

        private sealed class Scroller : ThemedScrollPanel
        {
            /// <summary>
            /// The delta follows the WinForms 120-per-notch convention. A negative delta moves the
            /// content up, making Content.Top more negative.
            /// </summary>
            public void Wheel(int delta) { OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, 5, 5, delta)); }
        }

        private sealed class Viewer : ToolpathControl
        {
            /// <summary>
            /// Button defaults to Left. The same helpers serve taps, owner drags and orbits.
            /// </summary>
            public void Down(Point p, MouseButtons b = MouseButtons.Left) { OnMouseDown(new MouseEventArgs(b, 1, p.X, p.Y, 0)); }
            public void Drag(Point p, MouseButtons b = MouseButtons.Left) { OnMouseMove(new MouseEventArgs(b, 0, p.X, p.Y, 0)); }
            public void Up(Point p, MouseButtons b = MouseButtons.Left) { OnMouseUp(new MouseEventArgs(b, 1, p.X, p.Y, 0)); }
        }

        // ================= program editor (new / edit / save / undo) =================

        [Fact]
        public void EditorUndoRedoFollowTheSavedState()
        {
            var ed = new Editor();
            ed.ProgramText = "G0 X0\nM30";
            Assert.False(ed.Modified);          // a load is not an edit

            // End puts the caret at the end of the first line, so " Y5" lands before the newline.
            ed.Key(Keys.End);
            ed.Type(" Y5");
            Assert.Equal("G0 X0 Y5\nM30", ed.ProgramText);
            Assert.True(ed.Modified);

            ed.MarkSaved();                     // SAVE
            Assert.False(ed.Modified);
            ed.Type("0");                       // typing on after a save is a step of its own
            Assert.True(ed.Modified);
            ed.Undo();
            Assert.Equal("G0 X0 Y5\nM30", ed.ProgramText);
            Assert.False(ed.Modified);          // back at the saved text
            ed.Undo();                          // the typed run before it is one step
            Assert.Equal("G0 X0\nM30", ed.ProgramText);
            Assert.True(ed.Modified);           // older than the save
            ed.Redo();
            Assert.Equal("G0 X0 Y5\nM30", ed.ProgramText);
            Assert.False(ed.Modified);
            // The second Redo replays the "0" typed after the save, so the text differs from the
            // saved state again.
            ed.Redo();
            Assert.Equal("G0 X0 Y50\nM30", ed.ProgramText);
            Assert.True(ed.Modified);

            ed.ProgramText = "";                      // NEW program
            Assert.False(ed.Modified);
            ed.Undo();                          // the history went with the old program
            Assert.Equal("", ed.ProgramText);
        }

        [Fact]
        public void EditorEditsAcrossLinesAndKeepsTheFileLineEnding()
        {
            var ed = new Editor();
            ed.ProgramText = "G21\r\nG0 X0\r\nM30\r\n";
            // CRLF text ending in a line break counts four lines: the empty one after the last
            // CRLF is included.
            Assert.Equal(4, ed.LineCount);
            // Down, End and Enter open a new line after "G0 X0". The break inserted is CRLF,
            // matching the file, as the expected text shows.
            ed.Key(Keys.Down);
            ed.Key(Keys.End);
            ed.Key(Keys.Enter);
            ed.Type("G1 X5");
            Assert.Equal(2, ed.CurrentLine);    // the caret line, from 0, as FROM LINE reads it
            Assert.Equal("G21\r\nG0 X0\r\nG1 X5\r\nM30\r\n", ed.ProgramText);

            ed.Key(Keys.Home);
            ed.Key(Keys.Back);                  // joins with the line above
            Assert.Equal("G21\r\nG0 X0G1 X5\r\nM30\r\n", ed.ProgramText);
            Assert.Equal(1, ed.CurrentLine);
            ed.Undo();
            Assert.Equal("G21\r\nG0 X0\r\nG1 X5\r\nM30\r\n", ed.ProgramText);
            // The next two undos remove the typed run and then the Enter, one step each. That
            // returns the loaded text and clears Modified.
            ed.Undo(); ed.Undo();
            Assert.Equal("G21\r\nG0 X0\r\nM30\r\n", ed.ProgramText);
            Assert.False(ed.Modified);
        }

        // ================= sliders (jog speed, spindle commit, rapid cap) =================

        [Fact]
        public void SliderDragSnapsToTheStepAndCommitsOnceOnRelease()
        {
            // 300 px track over 0..24000 in steps of 100.
            var s = new Slider { Width = 300, Height = 32 };
            s.SetFlatLinear(0, 24000, 100);
            s.Value = 12000;
            var seen = new List<double>();
            int commits = 0;
            s.ValueChanged += (a, e) => seen.Add(s.Value);
            s.ValueCommitted += (a, e) => commits++;

            // Press, two drags and a release. Every value reported on the way is a multiple of
            // 100, and the one commit comes on release.
            s.Down(77); s.Drag(151); s.Drag(203); s.Up(203);
            Assert.NotEmpty(seen);
            foreach (double v in seen) Assert.Equal(0, v % 100);
            Assert.Equal(1, commits);
            Assert.True(s.Value > 12000 && s.Value < 24000);

            double before = s.Value;
            s.Down(203); s.Up(203);              // a tap on the same spot changes nothing
            Assert.Equal(before, s.Value);
            Assert.Equal(1, commits);

            s.Value = 30000;                     // code sets clamp and report, but never commit
            Assert.Equal(24000, s.Value);
            Assert.Equal(1, commits);
            s.Down(-40); s.Up(-40);              // dragged off the left end
            // Off the left end the value clamps to the minimum, and this press-and-release does
            // commit.
            Assert.Equal(0, s.Value);
            Assert.Equal(2, commits);
        }

        [Fact]
        public void SliderRangeChangePullsTheValueInAndHandlersMayRewriteIt()
        {
            var s = new Slider { Width = 200, Height = 32 };
            s.SetFlatLinear(1, 100, 1);
            s.Value = 80;
            int changes = 0;
            s.ValueChanged += (a, e) => changes++;
            // The new maximum is 50.8, so 80 is pulled in to it. That single change fires
            // ValueChanged once.
            s.SetFlatLinear(0.508, 50.8, 1);     // percent → absolute jog range
            Assert.Equal(50.8, s.Value);
            Assert.Equal(1, changes);

            // The rapid override rounds the value inside its own ValueChanged.
            var r = new Slider { Width = 200, Height = 32 };
            r.SetFlatLinear(0.1, 1.0, 0);
            r.Value = 1.0;
            // Writes Value from inside its own ValueChanged. For example, 0.937 becomes min(0.937,
            // 0.9) = 0.9, and 0.4567 becomes round(45.67) / 100 = 0.46. The asserts check the
            // control ends on the rewritten value.
            r.ValueChanged += (a, e) => r.Value = Math.Round(Math.Min(r.Value, 0.9) * 100) / 100.0;
            r.Down(123); r.Up(123);
            Assert.Equal(Math.Round(r.Value, 2), r.Value);
            Assert.True(r.Value <= 0.9);
        }

        // ================= jog pads (hold to jog) =================

        [Fact]
        public void PadReportsPressAndReleaseOnceAndForceReleaseIsTheSafetyNet()
        {
            // Six-axis velocity written by the pad handlers and compared by the asserts.
            var vel = new double[6];
            var pad = new Pad { DirX = +1, DirY = -1 };
            var z = new Pad { IsZ = true, Axis = 2, DirY = +1 };
            foreach (var p in new[] { pad, z })
            {
                // Each handler captures its own pad.
                var b = p;
                // An XY pad sets axes 0 and 1 from DirX and DirY. A Z pad sets only its Axis from
                // DirY.
                b.Pressed += (a, e) => { if (b.IsZ) vel[b.Axis] = b.DirY; else { vel[0] = b.DirX; vel[1] = b.DirY; } };
                b.Released += (a, e) => { if (b.IsZ) vel[b.Axis] = 0; else { vel[0] = 0; vel[1] = 0; } };
            }
            int releases = 0;
            // Counts releases of the XY pad only.
            pad.Released += (a, e) => releases++;

            pad.Down();
            z.Down();
            Assert.Equal(new double[] { 1, -1, 1, 0, 0, 0 }, vel);
            pad.Up();
            Assert.Equal(1, releases);
            Assert.Equal(new double[] { 0, 0, 1, 0, 0, 0 }, vel);
            pad.Up();                            // a second release is not a second stop
            Assert.Equal(1, releases);

            z.ForceRelease();                    // lost mouse-up: OnTick forces every pad
            pad.ForceRelease();
            Assert.Equal(new double[6], vel);
            // Both pads were already up, so forcing a release raises no event and the count stays
            // 1.
            Assert.Equal(1, releases);

            pad.Down();
            pad.Enabled = false;                 // a pad that goes away mid-press stops
            Assert.Equal(2, releases);
            Assert.Equal(0, vel[0]);
        }

        // ================= scrolling host (Studio lists) =================

        [Fact]
        public void ScrollPanelScrollsWithinTheRowsAndFollowsARebuild()
        {
            var sp = new Scroller { Width = 300, Height = 200 };
            Assert.True(sp.ContentWidth < sp.Width);     // the bar keeps its own lane
            // Ten 50 px rows make 500 px of content in a 200 px view, so Top can range from 0 down
            // to -300.
            for (int i = 0; i < 10; i++)
                sp.Content.Controls.Add(new Label { Bounds = new Rectangle(0, i * 50, sp.ContentWidth, 50) });
            // Called after every change to the rows so the panel recomputes its range.
            sp.RefreshExtent();

            sp.Wheel(-120);
            Assert.Equal(-120, sp.Content.Top);
            // Ten more notches would reach -120 - 1200 = -1320, but Top stops at -300.
            for (int i = 0; i < 10; i++) sp.Wheel(-120);
            Assert.Equal(-(500 - 200), sp.Content.Top);  // stops at the last row
            sp.Wheel(+120);
            // One notch back up: -300 + 120 = -180.
            Assert.Equal(-(500 - 200 - 120), sp.Content.Top);

            sp.Content.Controls.Clear();                  // rows rebuilt shorter
            sp.Content.Controls.Add(new Label { Bounds = new Rectangle(0, 0, sp.ContentWidth, 260) });
            sp.RefreshExtent();
            // With 260 px of content the deepest scroll is -60, so -180 is pulled back to -60.
            Assert.Equal(-60, sp.Content.Top);
            sp.Content.Controls.Clear();
            sp.RefreshExtent();
            // No content leaves nothing to scroll, so Top returns to 0.
            Assert.Equal(0, sp.Content.Top);
        }

        // ================= toolpath viewer (Studio picks) =================

        private static List<PathSeg> Part()
        {
            // A move at Z10 to (20,10), then a drop there to Z -2, numbered 0 and 1 in the line
            // argument.
            var s = new List<PathSeg>();
            s.Add(new PathSeg(true, 0, 0, 10, 20, 10, 10, 0, 0));
            s.Add(new PathSeg(false, 20, 10, 10, 20, 10, -2, 1, 0));
            for (int i = 0; i < 36; i++)
            {
                double a0 = i * Math.PI / 18, a1 = (i + 1) * Math.PI / 18;
                s.Add(new PathSeg(false, 60 + 40 * Math.Cos(a0), 10 + 40 * Math.Sin(a0), -2,
                                        60 + 40 * Math.Cos(a1), 10 + 40 * Math.Sin(a1), -2, 2, 0));
            }
            s.Add(new PathSeg(true, 100, 10, -2, 100, 10, 10, 3, 0));
            return s;
        }

        private static void AssertAllInside(ToolpathControl v, List<PathSeg> segs, string view)
        {
            // Tracks the on-screen bounding box while checking that every endpoint lies inside the
            // control.
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            foreach (var s in segs)
                foreach (var p in new[] { v.ProjectPoint(s.X0, s.Y0, s.Z0, true), v.ProjectPoint(s.X1, s.Y1, s.Z1, true) })
                {
                    Assert.True(p.X >= 0 && p.X <= v.Width && p.Y >= 0 && p.Y <= v.Height, view + " point off screen: " + p);
                    minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                    minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
                }
            // framed, not lost in a corner: it fills most of the view one way or the other
            Assert.True((maxX - minX) > 0.7 * v.Width || (maxY - minY) > 0.7 * v.Height, view + " does not fill the view");
        }

        [Fact]
        public void FitFramesThePathInEveryViewAndNewSegmentsKeepTheCamera()
        {
            var v = new Viewer { Width = 640, Height = 400 };
            var segs = Part();
            v.SetSegments(segs);
            // After each preset view, every endpoint must be on screen and the path must fill more
            // than 70% of the width or the height.
            v.ViewIso(); AssertAllInside(v, segs, "iso");
            v.ViewTop(); AssertAllInside(v, segs, "top");
            v.ViewFront(); AssertAllInside(v, segs, "front");
            v.ViewSide(); AssertAllInside(v, segs, "side");
            v.Perspective = true;
            v.ViewIso(); AssertAllInside(v, segs, "perspective iso");
            v.Perspective = false;

            // Zoomed/orbited by hand, FIT frames again.
            v.ViewTop();
            // A left drag in top view changes the camera. Fit must then frame the path again.
            v.Down(new Point(320, 200)); v.Drag(new Point(360, 230)); v.Drag(new Point(420, 260)); v.Up(new Point(420, 260));
            v.Fit(); AssertAllInside(v, segs, "refit");

            // A streamed path update must not move the camera (the run adopts paths every tick).
            PointF before = v.ProjectPoint(60, 10, -2, true);
            // The added segment reaches (400,300), far outside the current frame, so any refit
            // would move the projection of (60,10,-2).
            var more = Part(); more.Add(new PathSeg(false, 100, 10, 10, 400, 300, 10, 4, 0));
            v.SetSegments(more);
            Assert.Equal(before, v.ProjectPoint(60, 10, -2, true));
        }

        private static Color Around(Bitmap bmp, PointF p, Func<Color, bool> want)
        {
            for (int dy = -3; dy <= 3; dy++)
                for (int dx = -3; dx <= 3; dx++)
                {
                    // Scans a 7x7 block centred on the rounded point and skips pixels outside the
                    // bitmap. It returns the first colour the predicate accepts, or Color.Empty,
                    // whose zero channels fail all three predicates.
                    int x = (int)Math.Round(p.X) + dx, y = (int)Math.Round(p.Y) + dy;
                    if (x < 0 || y < 0 || x >= bmp.Width || y >= bmp.Height) continue;
                    var c = bmp.GetPixel(x, y);
                    if (want(c)) return c;
                }
            return Color.Empty;
        }

        /// <summary>
        /// Each predicate checks channel ranges rather than exact colours, so any shade within the
        /// band matches.
        /// </summary>
        private static bool IsGreen(Color c) { return c.G > 150 && c.R < 120 && c.B < 90; }
        private static bool IsAmber(Color c) { return c.R > 200 && c.G > 130 && c.B < 110; }
        private static bool IsCyan(Color c) { return c.B > 190 && c.G > 150 && c.R < 120; }

        private static Bitmap Shot(ToolpathControl v)
        {
            // The bitmap matches the control's size; callers dispose it with using.
            var bmp = new Bitmap(v.Width, v.Height);
            v.DrawToBitmap(bmp, new Rectangle(0, 0, v.Width, v.Height));
            return bmp;
        }

        [Fact]
        public void ExecutedLineSplitsThePathByLine()
        {
            // four cuts on their own rows: lines 0, (none), 1, 2
            var segs = new List<PathSeg>
            {
                new PathSeg(false, 0, 0, 0, 100, 0, 0, 0, 0),
                new PathSeg(false, 100, 0, 0, 100, 20, 0, -1, 0),
                new PathSeg(false, 100, 20, 0, 0, 20, 0, 1, 0),
                new PathSeg(false, 0, 20, 0, 0, 40, 0, 2, 0),
                new PathSeg(false, 0, 40, 0, 100, 40, 0, 2, 0),
            };
            var v = new Viewer { Width = 500, Height = 300 };
            // Arrows and the origin marker are hidden so the sampled blocks see only path colours.
            v.ShowMoveArrows = false;
            v.ShowOriginMarker = false;
            v.SetSegments(segs);
            v.ViewTop();
            // true selects the work frame; the projection test shows that false takes machine
            // coordinates.
            Func<double, double, PointF> at = (x, y) => v.ProjectPoint(x, y, 0, true);

            using (var bmp = Shot(v))
            {
                Assert.True(IsCyan(Around(bmp, at(50, 0), IsCyan)));     // nothing run yet
                Assert.True(IsCyan(Around(bmp, at(50, 40), IsCyan)));
            }
            v.SetExecutedLine(1);
            using (var bmp = Shot(v))
            {
                Assert.True(IsGreen(Around(bmp, at(50, 0), IsGreen)));    // line 0 done
                Assert.True(IsGreen(Around(bmp, at(100, 10), IsGreen)));  // its line-less tail too
                Assert.True(IsAmber(Around(bmp, at(50, 20), IsAmber)));   // line 1 running
                Assert.True(IsCyan(Around(bmp, at(50, 40), IsCyan)));     // line 2 to come
                Assert.False(IsGreen(Around(bmp, at(50, 40), IsGreen)));
            }
            v.SetExecutedLine(-1);                                        // a new file loads
            using (var bmp = Shot(v))
                Assert.False(IsGreen(Around(bmp, at(50, 0), IsGreen)));

            // While winding a held job, the executed part follows the tool, not the line.
            v.SetExecutedLine(2);
            // The tool sits at (50,20) on the line-1 cut, which runs from X100 to X0. X80 is
            // therefore already passed and X20 still ahead.
            v.SetLivePosition(50, 20, 0, true, false);
            v.WindScrub = true;
            using (var bmp = Shot(v))
            {
                Assert.True(IsGreen(Around(bmp, at(80, 20), IsGreen)));   // behind the tool on line 1
                Assert.True(IsCyan(Around(bmp, at(20, 20), IsCyan)));     // ahead of it again
            }
        }

        [Fact]
        public void ProjectAndUnprojectAgreeOnAPlaneInBothFrames()
        {
            var v = new Viewer { Width = 600, Height = 400 };
            v.SetSegments(Part());
            // Work origin at machine (200,100,-50). Work point (10,20,0) is then machine point
            // (210,120,-50), which projects to the same pixel.
            v.SetWorkOrigin(200, 100, -50);
            foreach (bool persp in new[] { false, true })
            {
                v.Perspective = persp;
                v.ViewIso();
                foreach (var q in new[] { new[] { 10.0, 20.0, 0.0 }, new[] { 90.0, -15.0, 6.0 } })
                {
                    PointF s = v.ProjectPoint(q[0], q[1], q[2], true);
                    Assert.Equal(s, v.ProjectPoint(q[0] + 200, q[1] + 100, q[2] - 50, false));  // machine frame
                    double x, y;
                    // Point.Round moves the pixel by up to half a pixel, hence the ±1.5 tolerance
                    // on the recovered X and Y.
                    Assert.True(v.UnprojectToZPlane(Point.Round(s), q[2], true, out x, out y));
                    Assert.InRange(x, q[0] - 1.5, q[0] + 1.5);
                    Assert.InRange(y, q[1] - 1.5, q[1] + 1.5);
                    // The same pixel on the machine-frame plane Z = q[2] - 50 gives X shifted by
                    // the 200 of the origin.
                    Assert.True(v.UnprojectToZPlane(Point.Round(s), q[2] - 50, false, out x, out y));
                    Assert.InRange(x, q[0] + 200 - 1.5, q[0] + 200 + 1.5);
                }
            }
            v.Perspective = false;
            v.ViewFront();                       // the Z plane is edge-on: no answer
            double ex, ey;
            Assert.False(v.UnprojectToZPlane(new Point(300, 200), 0, true, out ex, out ey));
        }

        [Fact]
        public void OwnerTakesTapsAndDragsBeforeTheViewDoes()
        {
            var v = new Viewer { Width = 600, Height = 400 };
            v.SetSegments(Part());
            v.ViewIso();
            var taps = new List<Point>();
            var moves = new List<Point>();
            int ends = 0;
            bool grab = true;
            // The tap interceptor claims every tap. DragInterceptBegin decides on each press,
            // through grab, whether the owner takes the drag.
            v.TapInterceptor = p => { taps.Add(p); return true; };
            v.DragInterceptBegin = p => grab;
            v.DragInterceptMove = p => moves.Add(p);
            v.DragInterceptEnd = () => ends++;

            PointF cam = v.ProjectPoint(60, 10, 0, true);
            // A 1 px wobble still counts as a tap, and the point reported is the release point.
            v.Down(new Point(100, 100)); v.Up(new Point(101, 101));          // a tap
            Assert.Equal(new[] { new Point(101, 101) }, taps);

            v.Down(new Point(100, 100)); v.Drag(new Point(140, 120)); v.Drag(new Point(180, 150)); v.Up(new Point(180, 150));
            // Each Drag call reaches the owner once; the press itself adds no move.
            Assert.Equal(2, moves.Count);
            Assert.Equal(1, ends);
            Assert.Single(taps);                                            // a drag is no tap
            Assert.Equal(cam, v.ProjectPoint(60, 10, 0, true));              // the view stayed put

            grab = false;                                                    // not on a body: orbit
            v.Down(new Point(100, 100)); v.Drag(new Point(180, 150)); v.Up(new Point(180, 150));
            // An orbit never calls DragInterceptEnd, so ends stays 1 and the camera moves instead.
            Assert.Equal(1, ends);
            Assert.NotEqual(cam, v.ProjectPoint(60, 10, 0, true));

            // Two fingers: pinch out zooms about the fingers and ends an owner drag.
            grab = true;
            v.ViewTop();
            double wx, wy;
            // The fingers start at 270 and 320 (midpoint 295) and end at 230 and 370 (midpoint
            // 300). The world point first under 295 must end near X300, and the scale grows 140 /
            // 50 = 2.8.
            Assert.True(v.UnprojectToZPlane(new Point(295, 200), 0, true, out wx, out wy));
            PointF a0 = v.ProjectPoint(0, 0, 0, true), b0 = v.ProjectPoint(100, 0, 0, true);
            v.SurfaceTouchDown(1, new Point(280, 200));
            v.SurfaceTouchMove(1, new Point(270, 200));                      // past the drag threshold: the owner's
            v.SurfaceTouchDown(2, new Point(320, 200));
            // The second finger ends the owner's one-finger drag, so ends rises to 2.
            Assert.Equal(2, ends);
            v.SurfaceTouchMove(1, new Point(230, 200));
            v.SurfaceTouchMove(2, new Point(370, 200));
            v.SurfaceTouchUp(1, new Point(230, 200));
            v.SurfaceTouchUp(2, new Point(370, 200));
            PointF a1 = v.ProjectPoint(0, 0, 0, true), b1 = v.ProjectPoint(100, 0, 0, true);
            Assert.InRange((b1.X - a1.X) / (b0.X - a0.X), 2.75, 2.85);       // fingers 50 → 140 px apart
            PointF w = v.ProjectPoint(wx, wy, 0, true);                      // what was between them still is
            Assert.InRange(w.X, 298.5, 301.5);
            Assert.Single(taps);                                             // a pinch is no tap
        }

        [Fact]
        public void StudioBodiesAreFramedAndShownOnlyWithTheSolidLayer()
        {
            var v = new Viewer { Width = 600, Height = 400 };
            // A 300 x 200 block from Z0 to Z18, set well away from the origin. Framing has to move
            // the view to it.
            var body = new ToolpathControl.BodySolid { Z0 = 0, Z1 = 18, Tag = "b1" };
            body.Rings.Add(new List<Pt> { new Pt(500, 200), new Pt(800, 200), new Pt(800, 400), new Pt(500, 400) });
            v.SetSolids(new List<ToolpathControl.BodySolid> { body });
            v.ViewIso();
            foreach (var p in body.Rings[0])
                foreach (double z in new[] { 0.0, 18.0 })
                {
                    PointF s = v.ProjectPoint(p.X, p.Y, z, true);
                    Assert.True(s.X > 0 && s.X < v.Width && s.Y > 0 && s.Y < v.Height);
                }
            PointF mid = v.ProjectPoint(650, 300, 18, true);
            // Sums RGB at the projected centre of the top face. It must be above 130 when the
            // solid is drawn and below 110 once solids and vectors are hidden.
            Func<Bitmap, int> lum = b => { var c = b.GetPixel((int)mid.X, (int)mid.Y); return c.R + c.G + c.B; };
            using (var bmp = Shot(v)) Assert.True(lum(bmp) > 130);      // the top face
            v.ShowSolids = false;
            v.ShowVectors = false;
            using (var bmp = Shot(v)) Assert.True(lum(bmp) < 110);      // the bed behind it
        }

        [Fact]
        public void TrailRecordsOnlyWhileExecutingAndClearEmptiesTheView()
        {
            var v = new Viewer { Width = 400, Height = 300 };
            v.SetSegments(Part());
            // The last flag marks a run in progress. Trail pieces are added only while it is true.
            v.SetLivePosition(0, 0, 5, true, false);     // jogging: tool shown, no trail
            v.SetLivePosition(10, 0, 5, true, false);
            Assert.Equal(0, v.TrailSegments);
            v.SetLivePosition(10, 0, 5, true, true);     // a run starts
            v.SetLivePosition(20, 0, 5, true, true);
            v.SetLivePosition(20.01, 0, 5, true, true);  // under 0.05 mm: no new piece
            v.SetLivePosition(30, 0, 5, true, true);
            // Two pieces: 10 to 20 and on to 30.
            Assert.Equal(2, v.TrailSegments);
            v.SetLivePosition(30, 5, 5, true, false);    // run over
            v.SetLivePosition(0, 0, 5, true, true);      // next run: a new stroke, not a jump line
            v.SetLivePosition(0, 10, 5, true, true);
            // The new run adds only the piece from (0,0) to (0,10), with no line back to where the
            // last run ended.
            Assert.Equal(3, v.TrailSegments);

            v.SetPreviewError("bad arc");
            v.ClearPath();                               // CLEAR / NEW
            // ClearPath empties both the segments and the trail.
            Assert.Equal(0, v.SegmentCount);
            Assert.Equal(0, v.TrailSegments);
        }
    }
}
