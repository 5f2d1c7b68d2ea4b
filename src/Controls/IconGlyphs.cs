/*
 * Draws a small fixed set of vector icons with GDI+ strokes and fills, picked by a Glyph value and
 * scaled from one size parameter. Draw finds the centre of the target rectangle and sets the
 * half-size unit u = s/2. Every shape is then laid out as offsets of that centre in multiples of
 * u. One round-capped pen and one solid brush in the given colour serve all shapes. The Graphics
 * smoothing mode is switched to anti-aliasing for the call and put back afterwards.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TorveFen.Controls
{
    /// <summary>
    /// Code-drawn replacements for symbol glyphs so the app stops rendering
    /// tofu boxes on machines without a Nerd Font. Every glyph the UI uses has a
    /// hand-drawn vector here, selected by its <see cref="Glyph"/> value, so the
    /// whole app is renderer-independent.
    /// </summary>
    public static class IconGlyphs
    {
        /// <summary>Draw glyph <paramref name="gl"/> centered in rc, in a box of size <paramref name="s"/>.</summary>
        public static void Draw(Graphics g, Glyph gl, RectangleF rc, float s, Color c)
        {
            // Glyph.None returns before the smoothing mode is touched. Any other value with no
            // matching case still goes through the save and restore below, but draws nothing.
            if (gl == Glyph.None) return;
            float x = rc.Left + rc.Width / 2f;
            float y = rc.Top + rc.Height / 2f;
            float u = s / 2f;
            // The caller's smoothing mode is kept here so that it can be restored after drawing.
            // Without that, every later drawing on the same Graphics would stay anti-aliased.
            var sm = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Stroke width grows with size but never drops below 1.4 px, so small icons stay
            // visible: s = 24 gives 24 × 0.09 = 2.16, while s = 10 gives 0.9, which is raised to
            // 1.4.
            float lw = Math.Max(1.4f, s * 0.09f);
            using (var pen = new Pen(c, lw))
            using (var fbr = new SolidBrush(c))
            {
                // Round caps and joins let the open polylines (arrows, chevrons, check) end softly
                // and avoid sharp miter spikes at acute corners such as the Diag zigzag.
                pen.StartCap = pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                switch (gl)
                {
                    case Glyph.Home:             // home = house
                        // The roof is an open peak whose eaves sit at y - 0.05u, just above the
                        // walls' top ends at y - 0.28u, so roof and walls read as separate
                        // strokes. The third polyline is the door, open at the floor line.
                        g.DrawLines(pen, new[] { new PointF(x - u, y - u * 0.05f), new PointF(x, y - u), new PointF(x + u, y - u * 0.05f) });
                        g.DrawLines(pen, new[] { new PointF(x - u * .72f, y - u * .28f), new PointF(x - u * .72f, y + u * .95f), new PointF(x + u * .72f, y + u * .95f), new PointF(x + u * .72f, y - u * .28f) });
                        g.DrawLines(pen, new[] { new PointF(x - u * .22f, y + u * .95f), new PointF(x - u * .22f, y + u * .30f), new PointF(x + u * .22f, y + u * .30f), new PointF(x + u * .22f, y + u * .95f) });
                        break;
                    case Glyph.Control:
                    case Glyph.JogCross:          // four arrows
                        g.DrawLine(pen, x, y - u, x, y + u);
                        g.DrawLine(pen, x - u, y, x + u, y);
                        // a is both the half-width and the depth of each arrowhead (0.38u), and k
                        // = u puts each tip at the end of the cross arms. Each head is a V drawn
                        // back toward the centre from its tip.
                        float a = u * .38f, k = u * 1.0f;
                        g.DrawLines(pen, new[] { new PointF(x - a, y - k + a), new PointF(x, y - k), new PointF(x + a, y - k + a) });
                        g.DrawLines(pen, new[] { new PointF(x - a, y + k - a), new PointF(x, y + k), new PointF(x + a, y + k - a) });
                        g.DrawLines(pen, new[] { new PointF(x - k + a, y - a), new PointF(x - k, y), new PointF(x - k + a, y + a) });
                        g.DrawLines(pen, new[] { new PointF(x + k - a, y - a), new PointF(x + k, y), new PointF(x + k - a, y + a) });
                        break;
                    case Glyph.Files:
                        float w0 = u * 1.05f, h0 = u * 0.70f;
                        // A single closed outline for a folder: up the left side, along the back
                        // of the tab, sloped down by 0.35u to the body's top edge, then around the
                        // body and back to the start.
                        g.DrawLines(pen, new[] { new PointF(x - w0, y + h0), new PointF(x - w0, y - h0), new PointF(x - w0 * 0.35f, y - h0), new PointF(x - w0 * 0.10f, y - h0 + u * 0.35f), new PointF(x + w0, y - h0 + u * 0.35f), new PointF(x + w0, y + h0), new PointF(x - w0, y + h0) });
                        break;
                    case Glyph.Vision:             // eye-ish viewfinder
                        // n is the distance to each viewfinder corner, b is the length of each
                        // corner bracket arm (0.45u). The four brackets go clockwise from the
                        // top-left.
                        float n = u * 1.0f; float b = u * .45f;
                        g.DrawLines(pen, new[] { new PointF(x - n, y - n + b), new PointF(x - n, y - n), new PointF(x - n + b, y - n) });
                        g.DrawLines(pen, new[] { new PointF(x + n - b, y - n), new PointF(x + n, y - n), new PointF(x + n, y - n + b) });
                        g.DrawLines(pen, new[] { new PointF(x + n, y + n - b), new PointF(x + n, y + n), new PointF(x + n - b, y + n) });
                        g.DrawLines(pen, new[] { new PointF(x - n + b, y + n), new PointF(x - n, y + n), new PointF(x - n, y + n - b) });
                        // An arc swept through the full 360 degrees draws the 1.1u by 0.9u oval
                        // outline of the eye; the filled dot inside is the pupil.
                        g.DrawArc(pen, x - u * 0.55f, y - u * 0.45f, u * 1.1f, u * 0.9f, 0, 360);
                        g.FillEllipse(fbr, x - u * 0.16f, y - u * 0.16f, u * 0.32f, u * 0.32f);
                        break;
                    case Glyph.Shepherd:
                        g.DrawEllipse(pen, x - u, y - u, u * 2f, u * 2f);
                        // A four-point diamond slanted along the top-right to bottom-left
                        // diagonal, drawn inside a full-size circle.
                        g.DrawPolygon(pen, new[] { new PointF(x + u * .42f, y - u * .42f), new PointF(x + u * .10f, y + u * .10f), new PointF(x - u * .42f, y + u * .42f), new PointF(x - u * .10f, y - u * .10f) });
                        break;
                    case Glyph.Tools:
                        float rr = u * 0.55f;
                        // The angles follow GDI+ arcs, measured in degrees clockwise from the +x
                        // axis. The arc starts at 300 and sweeps 245, leaving an open gap, inside
                        // a circle of radius 0.55u set up and to the left of centre.
                        g.DrawArc(pen, x - u * 0.95f, y - u * 0.95f, rr * 2f, rr * 2f, 300, 245);
                        // A separate pen 1.5 times the normal width draws the thicker handle from
                        // the centre down to the lower right; it is disposed as soon as the line
                        // is drawn.
                        using (var wrench = new Pen(c, lw * 1.5f)) { wrench.StartCap = wrench.EndCap = LineCap.Round; g.DrawLine(wrench, x - u * .05f, y - u * .05f, x + u * .85f, y + u * .85f); }
                        break;
                    case Glyph.Parts:
                        // A triangle on top, with a square and a circle side by side below it;
                        // both start at y + 0.10u, so they overlap the triangle's base at y +
                        // 0.28u.
                        g.DrawPolygon(pen, new[] { new PointF(x - u * .05f, y - u), new PointF(x + u * .85f, y + u * .28f), new PointF(x - u * .95f, y + u * .28f) });
                        g.DrawRectangle(pen, x - u, y + u * .10f, u * .82f, u * .82f);
                        g.DrawEllipse(pen, x + u * .08f, y + u * .10f, u * .85f, u * .85f);
                        break;
                    case Glyph.Engrave:
                        g.DrawPolygon(pen, new[] { new PointF(x - u * .9f, y - u * .9f), new PointF(x + u * .25f, y - u * .45f), new PointF(x + u * .45f, y + u * .45f), new PointF(x - u * .45f, y + u * .45f) });
                        g.DrawLine(pen, x + u * .45f, y + u * .45f, x + u * .95f, y + u * .95f);
                        g.FillEllipse(fbr, x - u * 0.16f, y - u * 0.16f, u * 0.32f, u * 0.32f);
                        break;
                    case Glyph.Studio:
                        // Two columns of rectangles, each o = 0.85u wide, separated horizontally
                        // by 2·a0 = 0.36u. The left column has a tall block over a short one, the
                        // right column a short block over a tall one, so the tiles are staggered.
                        float a0 = u * 0.18f, o = u * 0.85f;
                        g.DrawRectangle(pen, x - u, y - u, o, u * 1.15f);
                        g.DrawRectangle(pen, x - u, y + u * 0.15f + a0, o, u * 0.85f - a0);
                        g.DrawRectangle(pen, x - u + o + a0 * 2, y - u, o, u * 0.85f - a0);
                        g.DrawRectangle(pen, x - u + o + a0 * 2, y - u * 0.15f + a0, o, u * 1.15f);
                        break;
                    case Glyph.Macros:
                        // Four equal squares of side 0.70u are placed in the corners of a 1.7u
                        // square (±0.85u). That leaves a 0.3u gap between neighbours.
                        float ss = u * 0.85f, o1 = u * 0.70f;
                        g.DrawRectangle(pen, x - ss, y - ss, o1, o1); g.DrawRectangle(pen, x + ss - o1, y - ss, o1, o1);
                        g.DrawRectangle(pen, x - ss, y + ss - o1, o1, o1); g.DrawRectangle(pen, x + ss - o1, y + ss - o1, o1, o1);
                        break;
                    case Glyph.Diag:
                        // A flat line with one up-and-down spike through the centre, going from y
                        // - 0.8u to y + 0.8u.
                        g.DrawLines(pen, new[] { new PointF(x - u, y), new PointF(x - u * .5f, y), new PointF(x - u * .25f, y - u * .8f), new PointF(x + u * .25f, y + u * .8f), new PointF(x + u * .5f, y), new PointF(x + u, y) });
                        break;
                    case Glyph.Settings:           // gear
                        float o2 = u, i2 = u * 0.62f;
                        // Eight spokes at 45 degree steps run from 0.9 of the inner radius (about
                        // 0.56u) out to u. They start slightly inside the ring drawn at radius
                        // 0.62u, so each tooth joins the ring without a gap.
                        for (int spoke = 0; spoke < 8; spoke++)
                        {
                            double th = spoke * Math.PI / 4.0;
                            float xx1 = (float)(x + Math.Cos(th) * o2), yy1 = (float)(y + Math.Sin(th) * o2);
                            g.DrawLine(pen, (float)(x + Math.Cos(th) * i2 * 0.9), (float)(y + Math.Sin(th) * i2 * 0.9), xx1, yy1);
                        }
                        g.DrawEllipse(pen, x - i2, y - i2, i2 * 2, i2 * 2);
                        g.FillEllipse(fbr, x - u * 0.22f, y - u * 0.22f, u * 0.44f, u * 0.44f);
                        break;
                    case Glyph.Diamond:
                        var p4 = new[] { new PointF(x, y - u*0.85f), new PointF(x + u*0.85f, y), new PointF(x, y + u*0.85f), new PointF(x - u*0.85f, y) };
                        g.DrawPolygon(pen, p4);
                        break;
                    case Glyph.Play:
                        g.FillPolygon(fbr, new[] { new PointF(x - u*0.55f, y - u*0.8f), new PointF(x + u*0.75f, y), new PointF(x - u*0.55f, y + u*0.8f) });
                        break;
                    case Glyph.PauseBars:
                        // Sizes here come from s rather than u: each bar is 0.26s = 0.52u wide and
                        // 0.75s = 1.5u tall, starting at y - 0.75u, so the bars are centred
                        // vertically. Their inner edges sit at x ± 0.10u.
                        float barw = s * 0.26f;
                        g.FillRectangle(fbr, x - u * 0.62f, y - u * 0.75f, barw, s * 0.75f);
                        g.FillRectangle(fbr, x + u * 0.62f - barw, y - u * 0.75f, barw, s * 0.75f);
                        break;
                    case Glyph.Warning:
                        var tri = new[] { new PointF(x, y - u*0.85f), new PointF(x + u, y + u*0.75f), new PointF(x - u, y + u*0.75f) };
                        g.DrawPolygon(pen, tri);
                        g.DrawLine(pen, x, y - u*0.28f, x, y + u*0.20f);
                        // The dot's diameter is 1.1 times the stroke width rather than a share of
                        // u, so it stays in proportion with the exclamation line's thickness at
                        // every size.
                        g.FillEllipse(fbr, x - lw*0.55f, y + u*0.42f, lw*1.1f, lw*1.1f);
                        break;
                    case Glyph.HomingHouse:          // down-arrow under a roof
                        // Open roof peak, with a vertical shaft from just under the peak down to y
                        // + 0.85u that ends in a V-shaped arrowhead pointing down.
                        g.DrawLines(pen, new[] { new PointF(x - u, y + u * .2f), new PointF(x, y - u * .8f), new PointF(x + u, y + u * .2f) });
                        g.DrawLine(pen, x, y - u * .1f, x, y + u * .85f);
                        g.DrawLines(pen, new[] { new PointF(x - u * .4f, y + u * .45f), new PointF(x, y + u * .85f), new PointF(x + u * .4f, y + u * .45f) });
                        break;
                    case Glyph.StopSquare:
                        g.FillRectangle(fbr, x - u * 0.7f, y - u * 0.7f, u * 1.4f, u * 1.4f);
                        break;
                    case Glyph.Bell:
                        using (var path = new GraphicsPath())
                        {
                            // bl is the bell's half-width at the sides and bt is the top of the
                            // dome's bounding box.
                            float bl = u * 0.62f, bt = u * 0.95f;
                            path.AddLines(new[] { new PointF(x - bl, y + u * .35f), new PointF(x - bl, y - u * .25f) }); // left vertical
                            // The dome is the upper half of an ellipse 1.35u tall, so its ends
                            // land at y - 0.275u, close to where the side lines stop at y - 0.25u.
                            // The path stitches these pieces into one outline.
                            path.AddArc(x - bl, y - bt, bl * 2, u * 1.35f, 180, 180); // dome
                            // The right side, the flared rim out to ±0.95u and the line back to
                            // the left side's start form one continuous outline with the dome.
                            path.AddLines(new[] { new PointF(x + bl, y - u * .25f), new PointF(x + bl, y + u * .35f), new PointF(x + u * .95f, y + u * .72f), new PointF(x - u * .95f, y + u * .72f), new PointF(x - bl, y + u * .35f) });
                            g.DrawPath(pen, path);
                        }
                        // Sweeping from 20 to 160 degrees traces the lower half of a small circle
                        // below the rim, which draws the clapper.
                        g.DrawArc(pen, x - u * 0.28f, y + u * .62f, u * 0.56f, u * 0.56f, 20, 140);
                        break;
                    case Glyph.Close:
                        var qq = u * 0.70f;
                        g.DrawLine(pen, x - qq, y - qq, x + qq, y + qq);
                        g.DrawLine(pen, x + qq, y - qq, x - qq, y + qq);
                        break;
                    case Glyph.Plus:
                        var ss2 = u * 0.75f;
                        g.DrawLine(pen, x - ss2, y, x + ss2, y);
                        g.DrawLine(pen, x, y - ss2, x, y + ss2);
                        break;
                    case Glyph.Minus:
                        var s3 = u * 0.75f;
                        g.DrawLine(pen, x - s3, y, x + s3, y);
                        break;
                    case Glyph.ChevronLeft:
                        var cl = u * 0.55f;
                        // Both chevrons use the same points mirrored: the point sits 0.6·cl to one
                        // side of centre and the ends 0.6·cl to the other. With u = 12, cl = 6.6,
                        // so the shape spans x ± 3.96.
                        g.DrawLines(pen, new[] { new PointF(x + cl * 0.6f, y - cl), new PointF(x - cl * 0.6f, y), new PointF(x + cl * 0.6f, y + cl) });
                        break;
                    case Glyph.ChevronRight:
                        var cr = u * 0.55f;
                        g.DrawLines(pen, new[] { new PointF(x - cr * 0.6f, y - cr), new PointF(x + cr * 0.6f, y), new PointF(x - cr * 0.6f, y + cr) });
                        break;
                    case Glyph.CaretDown:
                        var cw = u * 0.55f;
                        g.FillPolygon(fbr, new[] { new PointF(x - cw, y - cw * 0.5f), new PointF(x + cw, y - cw * 0.5f), new PointF(x, y + cw * 0.6f) });
                        break;
                    case Glyph.Duplicate:
                        var q1 = u * 0.9f;
                        // Two 1.15u squares, the second offset down and to the right by 0.65u,
                        // overlap to show a copy.
                        g.DrawRectangle(pen, x - q1, y - q1, u * 1.15f, u * 1.15f);
                        g.DrawRectangle(pen, x - u * 0.25f, y - u * 0.25f, u * 1.15f, u * 1.15f);
                        break;
                    case Glyph.RotateCw:
                        var h1 = u * 0.8f;
                        // The arc starts at -60 degrees (upper right) and sweeps 270 degrees
                        // clockwise, ending at 210 degrees and leaving a 90 degree opening at the
                        // top left.
                        g.DrawArc(pen, x - h1, y - h1, h1 * 2, h1 * 2, -60, 270);
                        // This is the arc's start point in pixels; with h1 = 0.8u it lies at (x +
                        // 0.4u, y - 0.69u). The filled triangular arrowhead is placed around it.
                        float hx = (float)(x + Math.Cos(-Math.PI/3) * h1), hy = (float)(y + Math.Sin(-Math.PI/3) * h1);
                        g.FillPolygon(fbr, new[] { new PointF(hx + u*.32f, hy - u*.18f), new PointF(hx - u*.22f, hy - u*.28f), new PointF(hx + u*.05f, hy + u*.30f) });
                        break;
                    case Glyph.GrainLock:
                        var shackleR = u * 0.45f;
                        // The shackle is the upper half of an ellipse 0.9u wide and 0.95u tall,
                        // with its ends at y - 0.475u. The two lines inside the lock body below it
                        // are the grain marks.
                        g.DrawArc(pen, x - shackleR, y - u * .95f, shackleR * 2, u * .95f, 180, 180);
                        g.DrawRectangle(pen, x - u*.75f, y - u*.15f, u*1.5f, u*1.05f);
                        g.DrawLine(pen, x - u*.42f, y + u*.22f, x + u*.42f, y + u*.22f);
                        g.DrawLine(pen, x - u*.42f, y + u*.55f, x + u*.42f, y + u*.55f);
                        break;
                    case Glyph.Check:
                        // A short left stroke down to (x - 0.2u, y + 0.6u) and a long stroke up to
                        // the right form the tick.
                        g.DrawLines(pen, new[] { new PointF(x - u*.75f, y + u*.05f), new PointF(x - u*.2f, y + u*.6f), new PointF(x + u*.8f, y - u*.55f) });
                        break;
                    case Glyph.Import:
                        // The shaft and its downward V head end at y + 0.3u, above the open tray
                        // drawn from y + 0.45u down to y + 0.9u.
                        g.DrawLine(pen, x, y - u*.95f, x, y + u*.3f);
                        g.DrawLines(pen, new[] { new PointF(x - u*.45f, y - u*.15f), new PointF(x, y + u*.3f), new PointF(x + u*.45f, y - u*.15f) });
                        g.DrawLines(pen, new[] { new PointF(x - u*.9f, y + u*.45f), new PointF(x - u*.9f, y + u*.9f), new PointF(x + u*.9f, y + u*.9f), new PointF(x + u*.9f, y + u*.45f) });
                        break;
                    case Glyph.Target:
                        var o3 = u * .70f;
                        g.DrawEllipse(pen, x - o3, y - o3, o3 * 2, o3 * 2);
                        // The four tick marks run from 0.45u out to u on each axis and cross the
                        // ring at radius 0.70u.
                        g.DrawLine(pen, x, y - u, x, y - u * .45f); g.DrawLine(pen, x, y + u * .45f, x, y + u); g.DrawLine(pen, x - u, y, x - u * .45f, y); g.DrawLine(pen, x + u * .45f, y, x + u, y);
                        g.FillEllipse(fbr, x - u * 0.14f, y - u * 0.14f, u * 0.28f, u * 0.28f);
                        break;
                }
            }
            // Restoring here returns the Graphics to the caller's smoothing mode whichever case
            // ran, including values that drew nothing.
            g.SmoothingMode = sm;
        }
    }
}
