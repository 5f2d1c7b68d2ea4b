/*
 * Checks the G-code tools: the parser that turns program text into straight PathSeg pieces with
 * source line and time, the one-line validator, and the arc emitter, whose output is parsed back
 * to confirm it stays on the intended circle. The parser returns arcs as short straight pieces, so
 * arc checks measure every end point against the circle and sum lengths or times rather than
 * comparing single moves.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TorveFen.GCode;
using Xunit;
using static TorveFen.GCode.QuickParts;

namespace TorveFen.Tests
{
    public class GCodeTests
    {
        /// <summary>
        /// Straight 3D length of one piece; summing it gives the distance a run of chords covers.
        /// </summary>
        private static double Len(PathSeg s)
        {
            double dx = s.X1 - s.X0, dy = s.Y1 - s.Y0, dz = s.Z1 - s.Z0;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        [Fact]
        public void ProgramWithRapidsLinesAndArcsParsesIntoSegments()
        {
            string prog = string.Join("\n", new[]
            {
                "%",                                  // 0
                "(square and a half circle)",         // 1
                "G21 G90 G94",                        // 2
                "G0 Z5",                              // 3
                "G0 X0 Y0",                           // 4: now X, Y, Z are known; nothing drawn yet
                "G1 Z-1 F300",                        // 5
                "G1 X10 F600 ; along X",              // 6
                "G3 X10 Y10 I0 J5",                   // 7: CCW half circle about (10, 5)
                "G2 X0 Y10 R5",                       // 8: CW half circle about (5, 10)
                "G0 Z5",                              // 9
                "M2",                                 // 10
                "G0 X99",                             // 11: after the end
            });
            string warn;
            List<PathSeg> segs = GCodeParser.Parse(prog, out warn);
            // A null warning means every word was understood.
            Assert.Null(warn);

            // plunge: a feed move straight down, 6 mm at 300 mm/min
            PathSeg s0 = segs[0];
            Assert.False(s0.Rapid);
            Assert.Equal(5, s0.Line);
            Assert.Equal(5f, s0.Z0, 4);
            Assert.Equal(-1f, s0.Z1, 4);
            // 6 mm at 300 mm/min is 0.02 min, or 1.2 s; the next move, 10 mm at 600 mm/min, is 1.0
            // s.
            Assert.Equal(1.2, s0.Secs, 6);
            Assert.Equal(6, segs[1].Line);
            Assert.Equal(10f, segs[1].X1, 4);
            Assert.Equal(1.0, segs[1].Secs, 6);

            // the CCW arc bulges out to X15 through 3° pieces, all on the circle
            List<PathSeg> arc = segs.FindAll(s => s.Line == 7);
            // 180° in 3° pieces gives 60 segments.
            Assert.Equal(60, arc.Count);
            double maxX = 0, secs = 0;
            foreach (PathSeg s in arc)
            {
                Assert.Equal(5.0, Math.Sqrt((s.X1 - 10) * (s.X1 - 10) + (s.Y1 - 5) * (s.Y1 - 5)), 3);
                maxX = Math.Max(maxX, s.X1);
                secs += s.Secs;
            }
            Assert.Equal(15.0, maxX, 3);
            // Half the circumference, π·5 ≈ 15.71 mm, at 600 mm/min takes about 1.57 s.
            Assert.Equal(Math.PI * 5 / 600 * 60, secs, 2);
            Assert.Equal(10f, arc[arc.Count - 1].Y1, 4);

            // the CW R arc about (5, 10) swings down through Y5
            List<PathSeg> rArc = segs.FindAll(s => s.Line == 8);
            double minY = 99;
            foreach (PathSeg s in rArc) minY = Math.Min(minY, s.Y1);
            // R5 between (10,10) and (0,10) spans a full diameter, so the centre is (5,10), and
            // the clockwise path dips to Y5.
            Assert.Equal(5.0, minY, 3);
            Assert.Equal(0f, rArc[rArc.Count - 1].X1, 4);

            PathSeg last = segs[segs.Count - 1];
            Assert.True(last.Rapid);
            Assert.Equal(9, last.Line);
            Assert.DoesNotContain(segs, s => s.Line == 4 || s.Line == 11);
        }

        [Fact]
        public void InchAndIncrementalModesScaleAndAccumulate()
        {
            string warn;
            var segs = GCodeParser.Parse("G20 G90 G0 X1 Y1 Z1\nG91 G1 X1 F10\nX1\nG38.2 Z-1\n", out warn);
            // The G0 only sets the start; X then goes 25.4 → 50.8 → 76.2 mm, with the bare X1
            // reusing G91 G1; the G38.2 probe is not drawn but is named in the warning.
            Assert.Equal(2, segs.Count);
            Assert.Equal(50.8f, segs[0].X1, 3);
            Assert.Equal(76.2f, segs[1].X1, 3);
            Assert.Equal(6.0, segs[0].Secs, 6);            // 1 inch at 10 in/min
            Assert.NotNull(warn);
            Assert.Contains("G38.2", warn);
        }

        [Theory]
        [InlineData("G1 X10 X20", "X appears twice")]
        [InlineData("G0 G1 X1", "same modal group")]
        [InlineData("G1 X", "no number")]
        [InlineData("G1 X1 (no end", "Unclosed comment")]
        [InlineData("G2 X10 Y0", "arc centre")]
        [InlineData("G1.25 X1", "not a G-code")]
        [InlineData("G1 E5", "not a G-code word")]
        [InlineData("M3 M5", "same modal group")]
        public void ValidatorRefusesABadLine(string line, string reason)
        {
            string r = GCodeValidator.Validate(line);
            Assert.NotNull(r);
            Assert.Contains(reason, r);
        }

        [Fact]
        public void ValidatorPassesAGoodLine()
        {
            Assert.Null(GCodeValidator.Validate("G1 X10 Y-2.5 F500 (to the edge)"));
        }

        [Fact]
        public void ArcFittedCircleReadsBackOnTheCircle()
        {
            // a Ø20 circle as 72 chords about (30, 20), then a straight tail
            var pts = new List<Pt>();
            for (int i = 0; i <= 72; i++)
            {
                double a = 2 * Math.PI * i / 72;
                pts.Add(new Pt(30 + 10 * Math.Cos(a), 20 + 10 * Math.Sin(a)));
            }
            pts.Add(new Pt(60, 20));
            var sb = new StringBuilder("G0 X40 Y20 Z1\nG1 Z0 F500\n");
            ArcEmit.EmitXY(sb, pts, 1, pts.Count, 0, 0, 0.01);
            string code = sb.ToString();
            Assert.Contains("G3", code);
            // Fewer than 12 lines means the 72 chords were merged into arcs.
            Assert.True(code.Split('\n').Length < 12, code);

            string warn;
            var segs = GCodeParser.Parse(code, out warn);
            Assert.Null(warn);
            double turned = 0;
            foreach (PathSeg s in segs)
            {
                if (s.X1 > 40.01 || s.Z1 != s.Z0) continue;   // the tail, the plunge
                Assert.Equal(10.0, Math.Sqrt((s.X1 - 30) * (s.X1 - 30) + (s.Y1 - 20) * (s.Y1 - 20)), 2);
                turned += Len(s);
            }
            // 2π·10 ≈ 62.8 mm, checked to the nearest whole millimetre.
            Assert.Equal(2 * Math.PI * 10, turned, 0);
            Assert.Equal(60f, segs[segs.Count - 1].X1, 4);

            // Parentheses become brackets and the semicolon a comma, since these characters
            // delimit comments in G-code.
            Assert.Equal("logo [v2], left", ArcEmit.SafeComment("logo (v2); left"));
        }
    }
}
