/*
 * Checks the Studio model without any form: DXF import into closed loops, loop offsets, every
 * operation kind from plan to G-code and back through the parser, validation messages, rotation
 * remapping, save and reload, and picking faces and edges on the solid. DXF text and loops are
 * built in code through small helpers. PlateProject builds the shared plate, and its holes are
 * looked up by area through LoopOfArea rather than by index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using TorveFen.GCode;
using TorveFen.Studio;
using Xunit;
using static TorveFen.GCode.QuickParts;

namespace TorveFen.Tests
{
    public class StudioTests : IDisposable
    {
        // ------------------------------------------------------------------ helpers

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "tf-studio-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Each test instance gets its own folder, which Dispose deletes.
        /// </summary>
        public StudioTests() { Directory.CreateDirectory(_dir); }
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        private string TempFile(string name, string text)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>DXF group pairs, one per line pair.</summary>
        private static string Dxf(params object[] pairs)
        {
            // Pairs are (group code, value), each written on its own line. Values use the
            // invariant culture, so 12.5 is never written as 12,5. For example, Dxf(0, "LINE")
            // gives "0\nLINE\n". An odd count throws when the last value is read.
            var sb = new StringBuilder();
            for (int i = 0; i < pairs.Length; i += 2)
                sb.Append(pairs[i]).Append('\n').Append(Convert.ToString(pairs[i + 1], System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
            return sb.ToString();
        }

        private static string Line(double x0, double y0, double x1, double y1)
        {
            // Layer 0, with the start in codes 10 and 20 and the end in 11 and 21.
            return Dxf(0, "LINE", 8, "0", 10, x0, 20, y0, 11, x1, 21, y1);
        }

        private static string Entities(string body)
        {
            // Wraps the entities in an ENTITIES section and ends the file with EOF.
            return Dxf(0, "SECTION", 2, "ENTITIES") + body + Dxf(0, "ENDSEC", 0, "EOF");
        }

        private static Loop Circle(double cx, double cy, double r)
        {
            var l = new Loop();
            // 91 points at 4° steps, counter-clockwise. The last, at 2π, repeats the first up to
            // rounding, so the loop is closed.
            for (int i = 0; i <= 90; i++)
            {
                double a = 2 * Math.PI * i / 90;
                l.Points.Add(new Pt(cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
            }
            return l;
        }

        private static Loop Rect(double x0, double y0, double x1, double y1)
        {
            var l = new Loop();
            // Five points with the first repeated, counter-clockwise when x0 < x1 and y0 < y1.
            l.Points.Add(new Pt(x0, y0)); l.Points.Add(new Pt(x1, y0)); l.Points.Add(new Pt(x1, y1));
            l.Points.Add(new Pt(x0, y1)); l.Points.Add(new Pt(x0, y0));
            return l;
        }

        /// <summary>A 120×80 plate with a Ø20 and a Ø6 hole and a 20×14 window, 12 mm thick, at (10, 10).</summary>
        private static StudioProject PlateProject(out StudioBody body)
        {
            var part = new Part { Name = "plate" };
            // The outline is not the first loop added; ops find it through OuterLoopIndex.
            part.Loops.Add(Circle(30, 40, 10));
            part.Loops.Add(Rect(0, 0, 120, 80));
            part.Loops.Add(Circle(90, 60, 3));
            part.Loops.Add(Rect(70, 20, 90, 34));
            part.Normalize();
            var proj = new StudioProject { Name = "test" };
            body = proj.AddBody(part, 12, "");
            // Placed at (10, 10) on the bed, so part point (30, 40) lies at bed (40, 50).
            body.X = 10; body.Y = 10;
            return proj;
        }

        /// <summary>The body's loop index of the loop whose area is nearest to <paramref name="area"/>.</summary>
        private static int LoopOfArea(StudioBody b, double area)
        {
            int best = -1;
            double bestD = double.MaxValue;
            for (int i = 0; i < b.Outline.Loops.Count; i++)
            {
                // The absolute area ignores winding. Asking for 280 picks the 20 × 14 window (a
                // difference of 0) over the Ø20 hole (a difference of 34.2). With no loops, the
                // method returns -1.
                double d = Math.Abs(Math.Abs(SignedArea(b.Outline.Loops[i].Points)) - area);
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        // ------------------------------------------------------------------ DXF import

        [Fact]
        public void DxfWithOutlineHolesAndCircleImportsAsClosedLoops()
        {
            // The ARC, centred at (90, 35) with radius 5 and running 270° to 90°, closes the D on
            // the right. The reversed repeat of the 70,40–90,40 line is reported as a duplicate.
            // Bulge 1 on a vertex makes a half circle to the next vertex. The TEXT entity is
            // skipped.
            string body =
                // the outline, a closed LWPOLYLINE 100 × 60 at (50, 20)
                Dxf(0, "LWPOLYLINE", 8, "0", 90, 4, 70, 1, 10, 50, 20, 20, 10, 150, 20, 20, 10, 150, 20, 80, 10, 50, 20, 80) +
                // a D-shaped hole: three LINEs and an ARC, out of order and in mixed directions
                Line(70, 30, 90, 30) + Line(70, 40, 90, 40) + Line(70, 30, 70, 40) +
                Dxf(0, "ARC", 8, "0", 10, 90, 20, 35, 40, 5, 50, 270, 51, 90) +
                Line(90, 40, 70, 40) +                                       // the same line again
                // a Ø16 circle
                Dxf(0, "CIRCLE", 8, "0", 10, 120, 20, 50, 40, 8) +
                // a slot: two straight sides joined by half-circle bulges (radius 5, 30 between centres)
                Dxf(0, "POLYLINE", 8, "0", 66, 1, 70, 1) +
                Dxf(0, "VERTEX", 8, "0", 10, 65, 20, 60) + Dxf(0, "VERTEX", 8, "0", 10, 95, 20, 60, 42, 1) +
                Dxf(0, "VERTEX", 8, "0", 10, 95, 20, 70) + Dxf(0, "VERTEX", 8, "0", 10, 65, 20, 70, 42, 1) +
                Dxf(0, "SEQEND", 8, "0") +
                Dxf(0, "TEXT", 8, "0", 10, 0, 20, 0, 40, 5, 1, "PART 7");
            string path = TempFile("plate.dxf", Entities(body));

            DxfResult r = ParseDxf(path, 5.0);
            Assert.Null(r.Error);
            Assert.NotNull(r.Part);
            // The part is named after the file's stem.
            Assert.Equal("plate", r.Part.Name);
            Assert.Equal(4, r.Part.Loops.Count);
            Assert.Equal(100.0, r.Part.Width, 6);
            Assert.Equal(60.0, r.Part.Height, 6);
            foreach (Loop l in r.Part.Loops)
            {
                // Every loop is closed: its last point repeats its first.
                Assert.Equal(l.Points[0].X, l.Points[l.Points.Count - 1].X, 9);
                Assert.Equal(l.Points[0].Y, l.Points[l.Points.Count - 1].Y, 9);
            }
            var areas = new List<double>();
            foreach (Loop l in r.Part.Loops) areas.Add(Math.Abs(SignedArea(l.Points)));
            areas.Sort();
            // Areas are sorted ascending. The circle is 64π ≈ 201.06, and a polygon inside it is
            // smaller, so the exact area is the upper bound.
            Assert.InRange(areas[0], Math.PI * 64 - 0.5, Math.PI * 64);              // the Ø16 circle, stepped at 5°
            // A 20 × 10 rectangle (200) plus a half disc of radius 5 (12.5π ≈ 39.27).
            Assert.InRange(areas[1], 200 + Math.PI * 12.5 - 0.5, 200 + Math.PI * 12.5); // the D: lines + arc
            // A 30 × 10 rectangle (300) plus two half discs of radius 5 (25π ≈ 78.54).
            Assert.InRange(areas[2], 300 + Math.PI * 25 - 0.5, 300 + Math.PI * 25);   // the bulged slot
            Assert.Equal(6000.0, areas[3], 6);
            Assert.Equal(6000.0, Math.Abs(SignedArea(r.Part.Loops[OuterLoopIndex(r.Part)].Points)), 6);
            // normalized: the outline's corner is the origin, the hole kept its place on it
            Loop hole = r.Part.Loops.Find(l => Math.Abs(Math.Abs(SignedArea(l.Points)) - areas[1]) < 1e-9);
            // The outline's corner (50, 20) moves to the origin, so the D's left edge 70 → 20, its
            // bottom 30 → 10, and the arc's rightmost point 95 → 45.
            Assert.Equal(20.0, hole.MinX, 6);
            Assert.Equal(10.0, hole.MinY, 6);
            Assert.Equal(45.0, hole.MaxX, 6);
            Assert.Contains("TEXT", r.Skipped);
            Assert.Contains("duplicate", r.Skipped);
        }

        // ------------------------------------------------------------------ offsets

        [Fact]
        public void SquareOffsetsGrowShrinkAndVanish()
        {
            Loop sq = Rect(0, 0, 40, 40);

            string err;
            // Growing by 3 moves each side 3 mm out and rounds the corners.
            Loop grown = OffsetLoop(sq, 3, 5.0, out err);
            Assert.Null(err);
            Assert.Equal(-3.0, grown.MinX, 3);
            Assert.Equal(43.0, grown.MaxY, 3);
            // 1600 plus four 40 × 3 strips (480) plus four quarter circles of radius 3 (9π ≈
            // 28.27) is about 2108.3, compared to whole units.
            Assert.Equal(1600 + 4 * 40 * 3 + Math.PI * 9, Math.Abs(SignedArea(grown.Points)), 0);
            Assert.Equal(grown.Points[0].X, grown.Points[grown.Points.Count - 1].X, 9);

            // the winding does not change what + and - mean, and the result keeps it
            var cw = new Loop();
            // Reversing the point order turns the counter-clockwise square clockwise.
            for (int i = sq.Points.Count - 1; i >= 0; i--) cw.Points.Add(sq.Points[i]);
            Loop shrunk = OffsetLoop(cw, -5, 5.0, out err);
            Assert.Null(err);
            Assert.Equal(5.0, shrunk.MinX, 3);
            Assert.Equal(35.0, shrunk.MaxX, 3);
            // A 5 mm inset on each side leaves 30 × 30 = 900.
            Assert.Equal(900.0, Math.Abs(SignedArea(shrunk.Points)), 2);
            // The negative area shows the result kept the clockwise winding.
            Assert.True(SignedArea(shrunk.Points) < 0);

            // An inset of 21 is more than the 20 mm half-width, so nothing is left; the result is
            // null and err holds the reason.
            Assert.Null(OffsetLoop(sq, -21, 5.0, out err));
            Assert.False(string.IsNullOrEmpty(err));

            // a dumbbell whose 4 mm neck closes under a 3 mm inset splits in two
            var bell = new Loop();
            // Two 40 × 40 squares joined by a neck from x 40 to 60 that spans only y 18..22.
            foreach (var p in new[] { 0, 0, 40, 0, 40, 18, 60, 18, 60, 0, 100, 0, 100, 40, 60, 40, 60, 22, 40, 22, 40, 40, 0, 40, 0, 0 }
                                 .ToPairs()) bell.Points.Add(p);
            Assert.Null(OffsetLoop(bell, -3, 5.0, out err));
            // The null result and its message, which counts the 2 pieces.
            Assert.Contains("2", err);
        }

        // ------------------------------------------------------------------ ops → plan → G-code → parser

        [Theory]
        [InlineData("CONTOUR")]
        [InlineData("POCKET")]
        [InlineData("FACE")]
        [InlineData("BORE")]
        [InlineData("CIRCULAR")]
        [InlineData("DRILL")]
        [InlineData("TRACE")]
        [InlineData("CHAMFER")]
        public void EachOpKindGeneratesASetupProgramTheParserReadsBack(string kind)
        {
            // Each kind gets the geometry it needs and the lowest cut Z it should reach on the 12
            // mm plate; FACE takes no geometry.
            StudioBody b;
            StudioProject proj = PlateProject(out b);
            StudioSetup s = proj.AddSetup();
            StudioOp op = proj.AddOp(s, kind);
            Assert.Equal(kind, op.KindName);
            int outer = OuterLoopIndex(b.Outline);
            double bottom;
            switch (kind)
            {
                case "CONTOUR":
                    op.Geometry.Add(new GeomRef { BodyId = b.Id, LoopIndex = outer });
                    bottom = 0; break;
                case "POCKET":
                    // The 20 × 14 window has an area of 280.
                    op.Geometry.Add(new GeomRef { BodyId = b.Id, LoopIndex = LoopOfArea(b, 280) });
                    bottom = 7; break;                                     // model top − 5
                case "FACE":
                    // Facing from 14 down to the model top at 12.
                    s.StockThicknessMm = 14;                               // 2 mm above the model
                    bottom = 12; break;
                case "BORE":
                case "CIRCULAR":
                    // The Ø20 hole has an area of 100π.
                    op.Geometry.Add(new GeomRef { BodyId = b.Id, LoopIndex = LoopOfArea(b, Math.PI * 100) });
                    bottom = 0; break;
                case "DRILL":
                    // The Ø6 hole has an area of 9π.
                    op.Geometry.Add(new GeomRef { BodyId = b.Id, LoopIndex = LoopOfArea(b, Math.PI * 9) });
                    bottom = 0; break;
                case "TRACE":
                    op.Geometry.Add(new GeomRef { BodyId = b.Id, LoopIndex = outer });
                    bottom = 10; break;                                    // model top − 2
                default:                                                    // CHAMFER, the top edge
                    op.Geometry.Add(new GeomRef { BodyId = b.Id, LoopIndex = outer, Ring = "top" });
                    bottom = 10; break;                                    // 12 − depth 1 − tip offset 1
            }

            StudioGenResult gen = proj.GenerateSetup(s);
            Assert.Null(gen.Error);
            // One operation gives one plan.
            Assert.Single(gen.Plans);
            Assert.StartsWith("%", gen.GCode);

            string warn;
            List<PathSeg> segs = GCodeParser.Parse(gen.GCode, out warn);
            // warn stays null only when every line of the program is understood.
            Assert.Null(warn);
            Assert.NotEmpty(segs);
            double minZ = double.MaxValue, cut = 0;
            foreach (PathSeg p in segs)
            {
                // the plan's placeholder start never becomes a trip to work zero
                Assert.False(Math.Abs(p.X0) < 1 && Math.Abs(p.Y0) < 1, kind + " passes work zero");
                // Rapids count toward neither the depth nor the cut length.
                if (p.Rapid) continue;
                minZ = Math.Min(minZ, Math.Min(p.Z0, p.Z1));
                double dx = p.X1 - p.X0, dy = p.Y1 - p.Y0, dz = p.Z1 - p.Z0;
                // Cut length is summed in 3D, so plunges and ramps count.
                cut += Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
            // The lowest feed point must match the kind's expected bottom to 3 decimals.
            Assert.Equal(bottom, minZ, 3);
            // the program the parser reads is the plan the op built
            Assert.InRange(cut, gen.CutLengthMm * 0.999, gen.CutLengthMm * 1.001);
            Assert.True(gen.EstMinutes > 0);

            List<PathSeg> overlay = PlanDraw.ToSegments(gen.Plans[0].Value, 3);
            Assert.NotEmpty(overlay);
            // Overlay segments carry their MoveKind in Line, and at least one is a cut or a
            // plunge.
            Assert.Contains(overlay, p => p.Line == (int)MoveKind.Cut || p.Line == (int)MoveKind.Plunge);
        }

        [Fact]
        public void OpsReportMissingGeometryFlatBodiesAndToolsThatDoNotFit()
        {
            StudioBody b;
            StudioProject proj = PlateProject(out b);
            StudioSetup s = proj.AddSetup();
            StudioOp contour = proj.AddOp(s, "CONTOUR");

            StudioGenResult gen = proj.GenerateSetup(s);
            Assert.Null(gen.GCode);
            // With no geometry, the op refuses and no program is produced.
            Assert.Contains("no contours selected", gen.Error);

            int window = LoopOfArea(b, 280);
            contour.Geometry.Add(new GeomRef { BodyId = b.Id, LoopIndex = window });   // inside the 20×14 window
            // A Ø16 tool cannot fit inside the 14 mm-wide window.
            contour.Tool.DiameterMm = 16;
            Assert.Contains("is not cuttable INSIDE", proj.ValidateSetup(s));

            // An op made by the factory alone, outside the setup, is checked against the setup's
            // context.
            StudioOp pocket = OpFactory.Create("POCKET");
            pocket.Geometry.Add(new GeomRef { BodyId = b.Id, LoopIndex = window });
            // Ø15 is still wider than the window's 14 mm.
            pocket.Tool.DiameterMm = 15;
            var ctx = proj.ContextFor(s);
            Assert.Contains("does not fit this pocket", pocket.Validate(ctx));
            string err;
            // BuildPlan refuses in the same case and reports through err.
            Assert.Null(pocket.BuildPlan(ctx, out err));
            Assert.NotNull(err);

            StudioOp bore = OpFactory.Create("BORE");
            bore.Geometry.Add(new GeomRef { BodyId = b.Id, LoopIndex = LoopOfArea(b, Math.PI * 100) });
            // A tool as wide as the Ø20 hole is reported with this message.
            bore.Tool.DiameterMm = 20;
            Assert.Contains("barely exceeds", bore.Validate(ctx));

            b.ThicknessMm = 0;
            // Rebuild regenerates the body after the thickness change, leaving a flat drawing with
            // no solid depth.
            b.Rebuild();
            contour.Tool.DiameterMm = 6;
            Assert.Contains("flat drawing", proj.ValidateSetup(s));
            // ENGRAVE is not a kind the factory makes, so it returns null.
            Assert.Null(OpFactory.Create("ENGRAVE"));
        }

        // ------------------------------------------------------------------ body edits and picking

        [Fact]
        public void RotatedBodyKeepsItsGeometryReferences()
        {
            StudioBody b;
            StudioProject proj = PlateProject(out b);
            StudioSetup s = proj.AddSetup();
            StudioOp bore = proj.AddOp(s, "BORE");
            bore.Geometry.Add(new GeomRef { BodyId = b.Id, LoopIndex = LoopOfArea(b, Math.PI * 100) });

            // Rotate returns the loop remapping, and RemapBodyLoops applies it so each op's
            // LoopIndex still names the same hole.
            proj.RemapBodyLoops(b.Id, b.Rotate(90));
            Assert.Equal(80.0, b.Outline.Width, 6);
            Assert.Equal(120.0, b.Outline.Height, 6);
            // The 120 × 80 plate is now 80 × 120, and the rotation is recorded in degrees.
            Assert.Equal(90, b.RotDeg);
            double cx, cy, r, dev;
            Assert.True(GeomTools.CircleFit(b.Outline.Loops[bore.Geometry[0].LoopIndex].Points, out cx, out cy, out r, out dev));
            Assert.Equal(10.0, r, 3);
            // the hole at (30, 40) of the plate turns to (80 − 40, 30)
            Assert.Equal(40.0, cx, 3);
            Assert.Equal(30.0, cy, 3);
            // After rotation the remapped setup still generates without error.
            Assert.Null(proj.GenerateSetup(s).Error);
        }

        [Fact]
        public void SavedProjectLoadsBackToTheSameProgram()
        {
            StudioBody b;
            StudioProject proj = PlateProject(out b);
            StudioSetup s = proj.AddSetup();
            StudioOp pocket = proj.AddOp(s, "POCKET");
            pocket.Geometry.Add(new GeomRef { BodyId = b.Id, LoopIndex = LoopOfArea(b, 280) });
            string first = proj.GenerateSetup(s).GCode;

            string path = Path.Combine(_dir, "plate.helmstudio");
            // Save reports failure as a message and returns null when it succeeds.
            Assert.Null(proj.Save(path));
            string err;
            StudioProject back = StudioProject.Load(path, out err);
            Assert.Null(err);
            Assert.Equal(4, back.Bodies[0].Outline.Loops.Count);
            // The solid is rebuilt on load, not just the outline.
            Assert.NotNull(back.Bodies[0].Solid);
            // Loading back yields exactly the same G-code.
            Assert.Equal(first, back.GenerateSetup(back.Setups[0]).GCode);
        }

        [Fact]
        public void TapsPickFacesAndEdgesOfASolid()
        {
            StudioBody b;
            PlateProject(out b);
            // a top view: 2 px per mm, screen Y down
            StudioPick.Projector top = (x, y, z) => new PointF((float)(x * 2), (float)(400 - y * 2));
            // The Ø20 hole's loop index forms part of the expected edge id.
            int hole = LoopOfArea(b, Math.PI * 100);

            // Bed point (70, 30) is part point (60, 20): inside the plate, clear of the Ø20 hole
            // and of the window at bed x 80..100.
            Assert.Equal("face:top", StudioPick.PickFace(b.Solid, b.X, b.Y, top, new Point(2 * 70, 400 - 2 * 30)));
            // over the Ø20 hole (centre 40, 50 on the bed) there is no material
            Assert.Null(StudioPick.PickFace(b.Solid, b.X, b.Y, top, new Point(2 * 40, 400 - 2 * 50)));
            // Bed x 200 is beyond the plate, which spans x 10..130.
            Assert.Null(StudioPick.PickFace(b.Solid, b.X, b.Y, top, new Point(2 * 200, 400 - 2 * 50)));

            // 3 px off the hole's edge at (50, 50)
            Assert.Equal("edge:top:" + hole, StudioPick.PickEdge(b.Solid, b.X, b.Y, top, new Point(2 * 50 + 3, 400 - 2 * 50), 10));
            // The hole centre lies 20 px (10 mm) from its edge, farther than the 10 allowed, so no
            // edge is picked.
            Assert.Null(StudioPick.PickEdge(b.Solid, b.X, b.Y, top, new Point(2 * 40, 400 - 2 * 50), 10));
        }
    }

    internal static class PairsExt
    {
        /// <summary>x0, y0, x1, y1, … as points.</summary>
        public static IEnumerable<Pt> ToPairs(this int[] v)
        {
            // A trailing odd value is dropped.
            for (int i = 0; i + 1 < v.Length; i += 2) yield return new Pt(v[i], v[i + 1]);
        }
    }
}
