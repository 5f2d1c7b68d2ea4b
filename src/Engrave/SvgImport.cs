using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Svg;
using Svg.Pathing;
using TorveFen.GCode;
using static TorveFen.GCode.QuickParts;

namespace TorveFen.Engrave
{
    /// <summary>
    /// SVG file → <see cref="Artwork"/>. The Svg package reads the document (element tree, path
    /// data, shape attributes, transforms, viewBox); this class turns the paths and basic shapes
    /// into flattened polylines in mm with Y up. Every sub-path becomes one <see cref="ArtPath"/>:
    /// closed when it ends with Z or returns to its start. Text, images, &lt;use&gt; references
    /// and anything else that is not a path or basic shape are counted in
    /// <see cref="Result.Skipped"/>.
    /// </summary>
    public static class SvgImport
    {
        /// <summary>Outcome of <see cref="Load"/>: <c>Art</c> is null exactly when <c>Error</c> is set.</summary>
        public sealed class Result
        {
            public Artwork Art { get; internal set; }
            public string Error { get; internal set; }
            /// <summary>What was left out ("skipped: 2 text, 1 image"), or null.</summary>
            public string Skipped { get; internal set; }
        }

        /// <summary>Chord tolerance (mm) used to flatten curves and arcs.</summary>
        private const double FlattenTolMm = 0.01;

        /// <summary>SVG user units (CSS px) per mm: 96 px to the inch.</summary>
        private const double PxPerMm = 96.0 / 25.4;

        /// <summary>A 2-D affine map in the SVG matrix convention: x' = a·x + c·y + e,
        /// y' = b·x + d·y + f.</summary>
        private struct Affine
        {
            public double A, B, C, D, E, F;

            public static Affine Identity { get { return new Affine { A = 1, D = 1 }; } }

            public Pt Apply(double x, double y)
            {
                return new Pt(A * x + C * y + E, B * x + D * y + F);
            }

            /// <summary>This map applied first, then <paramref name="outer"/>.</summary>
            public Affine Then(Affine outer)
            {
                return new Affine
                {
                    A = outer.A * A + outer.C * B,
                    B = outer.B * A + outer.D * B,
                    C = outer.A * C + outer.C * D,
                    D = outer.B * C + outer.D * D,
                    E = outer.A * E + outer.C * F + outer.E,
                    F = outer.B * E + outer.D * F + outer.F
                };
            }

            /// <summary>The largest stretch the map gives a unit length.</summary>
            public double MaxScale
            {
                get { return Math.Max(Math.Sqrt(A * A + B * B), Math.Sqrt(C * C + D * D)); }
            }
        }

        public static Result Load(string path)
        {
            var r = new Result();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                r.Error = "File not found: " + (path ?? "");
                return r;
            }
            SvgDocument doc;
            try
            {
                doc = SvgDocument.Open<SvgDocument>(path);
            }
            catch (Exception ex)
            {
                r.Error = "Not a readable SVG file: " + ex.Message;
                return r;
            }
            if (doc == null)
            {
                r.Error = "Not a readable SVG file.";
                return r;
            }

            var art = new Artwork { Name = Path.GetFileNameWithoutExtension(path) };
            var skipped = new SortedDictionary<string, int>(StringComparer.Ordinal);
            try
            {
                Affine root = DocumentToMm(doc);
                foreach (SvgElement child in doc.Children) Walk(child, root, art, skipped);
            }
            catch (Exception ex)
            {
                r.Error = "SVG geometry could not be read: " + ex.Message;
                return r;
            }
            string skip = skipped.Count == 0 ? null
                : "skipped: " + string.Join(", ", skipped.Select(kv => kv.Value.ToString(CultureInfo.InvariantCulture) + " " + kv.Key));
            if (art.Paths.Count == 0)
            {
                r.Error = "The SVG holds no paths or shapes to engrave" + (skip != null ? " (" + skip + ")." : ".");
                return r;
            }
            art.Normalize();
            r.Art = art;
            r.Skipped = skip;
            return r;
        }

        // ---------------------------------------------------------------- document frame

        /// <summary>User units → mm with Y up: the viewBox is scaled onto the document's width and
        /// height when both are real lengths; otherwise a user unit is one CSS px.</summary>
        private static Affine DocumentToMm(SvgDocument doc)
        {
            double wMm = LengthMm(doc.Width), hMm = LengthMm(doc.Height);
            SvgViewBox vb = doc.ViewBox;
            double sx = 1 / PxPerMm, sy = 1 / PxPerMm, ox = 0, oy = 0;
            if (vb.Width > 0 && vb.Height > 0)
            {
                if (wMm > 0) sx = wMm / vb.Width;
                if (hMm > 0) sy = hMm / vb.Height;
                // Only one real length given: keep the aspect of the viewBox.
                if (wMm > 0 && hMm <= 0) sy = sx;
                if (hMm > 0 && wMm <= 0) sx = sy;
                ox = -vb.MinX * sx;
                oy = -vb.MinY * sy;
            }
            // SVG Y grows downward; artwork Y grows upward.
            return new Affine { A = sx, D = -sy, E = ox, F = -oy };
        }

        /// <summary>An absolute length in mm, or 0 for percentages, font-relative and missing values.</summary>
        private static double LengthMm(SvgUnit u)
        {
            if (u.IsEmpty || u.IsNone) return 0;
            switch (u.Type)
            {
                case SvgUnitType.Millimeter: return u.Value;
                case SvgUnitType.Centimeter: return u.Value * 10.0;
                case SvgUnitType.Inch: return u.Value * 25.4;
                case SvgUnitType.Point: return u.Value * 25.4 / 72.0;
                case SvgUnitType.Pica: return u.Value * 25.4 / 6.0;
                case SvgUnitType.Pixel:
                case SvgUnitType.User:
                case SvgUnitType.None: return u.Value / PxPerMm;
                default: return 0;
            }
        }

        /// <summary>A coordinate attribute in user units (absolute lengths converted from their unit).</summary>
        private static double User(SvgUnit u)
        {
            if (u.IsEmpty || u.IsNone) return 0;
            switch (u.Type)
            {
                case SvgUnitType.Millimeter:
                case SvgUnitType.Centimeter:
                case SvgUnitType.Inch:
                case SvgUnitType.Point:
                case SvgUnitType.Pica: return LengthMm(u) * PxPerMm;
                default: return u.Value;
            }
        }

        // ---------------------------------------------------------------- element walk

        private static void Walk(SvgElement e, Affine parent, Artwork art, SortedDictionary<string, int> skipped)
        {
            if (string.Equals((e.Display ?? "").Trim(), "none", StringComparison.OrdinalIgnoreCase)) return;
            Affine m = parent;
            if (e.Transforms != null && e.Transforms.Count > 0)
            {
                float[] el;
                using (var mx = e.Transforms.GetMatrix()) el = mx.Elements;
                m = new Affine { A = el[0], B = el[1], C = el[2], D = el[3], E = el[4], F = el[5] }.Then(parent);
            }

            if (e is SvgGroup || e is SvgFragment || e is SvgAnchor)
            {
                foreach (SvgElement c in e.Children) Walk(c, m, art, skipped);
                return;
            }
            var sink = new PathSink(m, art);
            var path = e as SvgPath;
            if (path != null) { AddPathData(path.PathData, sink); return; }
            var rect = e as SvgRectangle;
            if (rect != null) { AddRect(rect, sink); return; }
            var circle = e as SvgCircle;
            if (circle != null)
            {
                double rad = User(circle.Radius);
                AddEllipse(User(circle.CenterX), User(circle.CenterY), rad, rad, sink);
                return;
            }
            var ell = e as SvgEllipse;
            if (ell != null) { AddEllipse(User(ell.CenterX), User(ell.CenterY), User(ell.RadiusX), User(ell.RadiusY), sink); return; }
            var line = e as SvgLine;
            if (line != null)
            {
                sink.MoveTo(User(line.StartX), User(line.StartY));
                sink.LineTo(User(line.EndX), User(line.EndY));
                sink.Finish(false);
                return;
            }
            // SvgPolyline derives from SvgPolygon, so it is told apart first.
            var poly = e as SvgPolygon;
            if (poly != null) { AddPoints(poly.Points, !(e is SvgPolyline), sink); return; }

            // Everything else that draws is reported; definitions, styles and metadata are not.
            if (e is SvgTextBase) Count(skipped, "text");
            else if (e is SvgImage) Count(skipped, "image");
            else if (e is SvgUse) Count(skipped, "use reference");
            else if (e is SvgVisualElement) Count(skipped, e.GetType().Name.Replace("Svg", "").ToLowerInvariant());
        }

        private static void Count(SortedDictionary<string, int> d, string what)
        {
            int n;
            d.TryGetValue(what, out n);
            d[what] = n + 1;
        }

        // ---------------------------------------------------------------- shapes

        private static void AddRect(SvgRectangle r, PathSink s)
        {
            double x = User(r.X), y = User(r.Y), w = User(r.Width), h = User(r.Height);
            if (w <= 0 || h <= 0) return;
            double rx = User(r.CornerRadiusX), ry = User(r.CornerRadiusY);
            // One radius given: the other follows it (SVG rule); both clamp to half the side.
            if (rx <= 0 && ry > 0) rx = ry;
            if (ry <= 0 && rx > 0) ry = rx;
            rx = Math.Min(Math.Max(0, rx), w / 2);
            ry = Math.Min(Math.Max(0, ry), h / 2);
            if (rx <= 0 || ry <= 0)
            {
                s.MoveTo(x, y); s.LineTo(x + w, y); s.LineTo(x + w, y + h); s.LineTo(x, y + h);
                s.Finish(true);
                return;
            }
            s.MoveTo(x + rx, y);
            s.LineTo(x + w - rx, y);
            s.EllipseArc(x + w - rx, y + ry, rx, ry, 0, -Math.PI / 2, 0);
            s.LineTo(x + w, y + h - ry);
            s.EllipseArc(x + w - rx, y + h - ry, rx, ry, 0, 0, Math.PI / 2);
            s.LineTo(x + rx, y + h);
            s.EllipseArc(x + rx, y + h - ry, rx, ry, 0, Math.PI / 2, Math.PI);
            s.LineTo(x, y + ry);
            s.EllipseArc(x + rx, y + ry, rx, ry, 0, Math.PI, 1.5 * Math.PI);
            s.Finish(true);
        }

        private static void AddEllipse(double cx, double cy, double rx, double ry, PathSink s)
        {
            if (rx <= 0 || ry <= 0) return;
            s.MoveTo(cx + rx, cy);
            s.EllipseArc(cx, cy, rx, ry, 0, 0, 2 * Math.PI);
            s.Finish(true);
        }

        private static void AddPoints(SvgPointCollection pts, bool closed, PathSink s)
        {
            if (pts == null) return;
            for (int i = 0; i + 1 < pts.Count; i += 2)
            {
                if (i == 0) s.MoveTo(User(pts[i]), User(pts[i + 1]));
                else s.LineTo(User(pts[i]), User(pts[i + 1]));
            }
            s.Finish(closed);
        }

        /// <summary>Path data as the Svg package parsed it: relative segments carry raw offsets,
        /// H/V leave the other coordinate NaN, and the S/T shorthands leave the reflected control
        /// point NaN.</summary>
        private static void AddPathData(SvgPathSegmentList data, PathSink s)
        {
            if (data == null) return;
            double cx = 0, cy = 0;           // current point
            double sx = 0, sy = 0;           // sub-path start
            double lcx = 0, lcy = 0;         // last cubic/quadratic control point
            int lastKind = 0;                // 1 = cubic, 2 = quadratic, 0 = other
            foreach (SvgPathSegment seg in data)
            {
                bool rel = seg.IsRelative;
                double ex = Coord(seg.End.X, cx, rel), ey = Coord(seg.End.Y, cy, rel);
                int kind = 0;
                if (seg is SvgMoveToSegment)
                {
                    s.Finish(false);
                    s.MoveTo(ex, ey);
                    sx = ex; sy = ey;
                }
                else if (seg is SvgLineSegment)
                {
                    s.LineTo(ex, ey);
                }
                else if (seg is SvgCubicCurveSegment)
                {
                    var c = (SvgCubicCurveSegment)seg;
                    double x1, y1;
                    if (float.IsNaN(c.FirstControlPoint.X) || float.IsNaN(c.FirstControlPoint.Y))
                    {
                        x1 = lastKind == 1 ? 2 * cx - lcx : cx;
                        y1 = lastKind == 1 ? 2 * cy - lcy : cy;
                    }
                    else { x1 = Coord(c.FirstControlPoint.X, cx, rel); y1 = Coord(c.FirstControlPoint.Y, cy, rel); }
                    double x2 = Coord(c.SecondControlPoint.X, cx, rel), y2 = Coord(c.SecondControlPoint.Y, cy, rel);
                    s.CubicTo(x1, y1, x2, y2, ex, ey);
                    lcx = x2; lcy = y2; kind = 1;
                }
                else if (seg is SvgQuadraticCurveSegment)
                {
                    var q = (SvgQuadraticCurveSegment)seg;
                    double qx, qy;
                    if (float.IsNaN(q.ControlPoint.X) || float.IsNaN(q.ControlPoint.Y))
                    {
                        qx = lastKind == 2 ? 2 * cx - lcx : cx;
                        qy = lastKind == 2 ? 2 * cy - lcy : cy;
                    }
                    else { qx = Coord(q.ControlPoint.X, cx, rel); qy = Coord(q.ControlPoint.Y, cy, rel); }
                    // A quadratic is the cubic with controls two thirds of the way to its control point.
                    s.CubicTo(cx + 2.0 / 3 * (qx - cx), cy + 2.0 / 3 * (qy - cy),
                              ex + 2.0 / 3 * (qx - ex), ey + 2.0 / 3 * (qy - ey), ex, ey);
                    lcx = qx; lcy = qy; kind = 2;
                }
                else if (seg is SvgArcSegment)
                {
                    var a = (SvgArcSegment)seg;
                    s.SvgArc(cx, cy, a.RadiusX, a.RadiusY, a.Angle, a.Size == SvgArcSize.Large,
                             a.Sweep == SvgArcSweep.Positive, ex, ey);
                }
                else if (seg is SvgClosePathSegment)
                {
                    s.Finish(true);
                    ex = sx; ey = sy;
                    // Drawing after Z without an M starts a new sub-path at the same start point.
                    s.MoveTo(sx, sy);
                }
                cx = ex; cy = ey;
                lastKind = kind;
            }
            s.Finish(false);
        }

        /// <summary>An end or control coordinate: NaN keeps the current value (H/V), relative adds it.</summary>
        private static double Coord(float v, double cur, bool rel)
        {
            if (float.IsNaN(v)) return cur;
            return rel ? cur + v : v;
        }

        // ---------------------------------------------------------------- flattening

        /// <summary>Collects one element's sub-paths, mapping user units to mm and flattening curves
        /// in mm so the chord error is <see cref="FlattenTolMm"/> whatever the scale.</summary>
        private sealed class PathSink
        {
            private readonly Affine _m;
            private readonly Artwork _art;
            private readonly double _scale;
            private List<Pt> _pts;
            private double _ux, _uy;   // current point, user units

            public PathSink(Affine m, Artwork art)
            {
                _m = m;
                _art = art;
                _scale = Math.Max(1e-9, m.MaxScale);
            }

            public void MoveTo(double x, double y)
            {
                Finish(false);
                _pts = new List<Pt> { _m.Apply(x, y) };
                _ux = x; _uy = y;
            }

            public void LineTo(double x, double y)
            {
                if (_pts == null) MoveTo(_ux, _uy);
                Add(_m.Apply(x, y));
                _ux = x; _uy = y;
            }

            /// <summary>Cubic Bézier from the current point, subdivided in mm until flat.</summary>
            public void CubicTo(double x1, double y1, double x2, double y2, double x, double y)
            {
                if (_pts == null) MoveTo(_ux, _uy);
                Pt p0 = _m.Apply(_ux, _uy), p1 = _m.Apply(x1, y1), p2 = _m.Apply(x2, y2), p3 = _m.Apply(x, y);
                Subdivide(p0, p1, p2, p3, 0);
                _ux = x; _uy = y;
            }

            private void Subdivide(Pt p0, Pt p1, Pt p2, Pt p3, int depth)
            {
                if (depth >= 16 || (SegDist(p1, p0, p3) <= FlattenTolMm && SegDist(p2, p0, p3) <= FlattenTolMm))
                {
                    Add(p3);
                    return;
                }
                Pt a = Mid(p0, p1), b = Mid(p1, p2), c = Mid(p2, p3);
                Pt d = Mid(a, b), e = Mid(b, c), m = Mid(d, e);
                Subdivide(p0, a, d, m, depth + 1);
                Subdivide(m, e, c, p3, depth + 1);
            }

            /// <summary>SVG endpoint arc (rx, ry, x-axis rotation in degrees, flags) to (x, y),
            /// converted to its centre form as the SVG specification describes.</summary>
            public void SvgArc(double x0, double y0, double rx, double ry, double angleDeg,
                               bool large, bool sweep, double x, double y)
            {
                rx = Math.Abs(rx); ry = Math.Abs(ry);
                if (rx < 1e-12 || ry < 1e-12 || (Math.Abs(x - x0) < 1e-12 && Math.Abs(y - y0) < 1e-12))
                {
                    LineTo(x, y);
                    return;
                }
                double phi = angleDeg * Math.PI / 180.0, cos = Math.Cos(phi), sin = Math.Sin(phi);
                double dx = (x0 - x) / 2, dy = (y0 - y) / 2;
                double x1p = cos * dx + sin * dy, y1p = -sin * dx + cos * dy;
                // Radii too small to reach the end point grow just enough.
                double lambda = x1p * x1p / (rx * rx) + y1p * y1p / (ry * ry);
                if (lambda > 1) { double k = Math.Sqrt(lambda); rx *= k; ry *= k; }
                double num = rx * rx * ry * ry - rx * rx * y1p * y1p - ry * ry * x1p * x1p;
                double den = rx * rx * y1p * y1p + ry * ry * x1p * x1p;
                double coef = den < 1e-18 ? 0 : Math.Sqrt(Math.Max(0, num / den));
                if (large == sweep) coef = -coef;
                double cxp = coef * rx * y1p / ry, cyp = -coef * ry * x1p / rx;
                double cx = cos * cxp - sin * cyp + (x0 + x) / 2;
                double cy = sin * cxp + cos * cyp + (y0 + y) / 2;
                double t1 = Math.Atan2((y1p - cyp) / ry, (x1p - cxp) / rx);
                double t2 = Math.Atan2((-y1p - cyp) / ry, (-x1p - cxp) / rx);
                double dt = t2 - t1;
                if (sweep && dt < 0) dt += 2 * Math.PI;
                if (!sweep && dt > 0) dt -= 2 * Math.PI;
                EllipseArc(cx, cy, rx, ry, phi, t1, t1 + dt);
                // End exactly on the given point, not on the rounded sample.
                _ux = x; _uy = y;
            }

            /// <summary>Elliptical arc around (cx, cy) from parameter angle t0 to t1 (radians),
            /// rotated by phi, sampled finely enough for the chord tolerance in mm.</summary>
            public void EllipseArc(double cx, double cy, double rx, double ry, double phi, double t0, double t1)
            {
                if (_pts == null) MoveTo(_ux, _uy);
                double rMm = Math.Max(rx, ry) * _scale;
                double step = rMm <= FlattenTolMm ? Math.PI / 2 : 2 * Math.Acos(1 - FlattenTolMm / rMm);
                step = Math.Min(step, Math.PI / 18);
                int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(t1 - t0) / step));
                double cos = Math.Cos(phi), sin = Math.Sin(phi);
                double ux = _ux, uy = _uy;
                for (int i = 1; i <= n; i++)
                {
                    double t = t0 + (t1 - t0) * i / n;
                    double ex = rx * Math.Cos(t), ey = ry * Math.Sin(t);
                    ux = cx + cos * ex - sin * ey;
                    uy = cy + sin * ex + cos * ey;
                    Add(_m.Apply(ux, uy));
                }
                _ux = ux; _uy = uy;
            }

            private void Add(Pt p)
            {
                Pt last = _pts[_pts.Count - 1];
                if (Math.Abs(last.X - p.X) < 1e-9 && Math.Abs(last.Y - p.Y) < 1e-9) return;
                _pts.Add(p);
            }

            /// <summary>Ends the current sub-path and hands it to the artwork. A sub-path that
            /// returns to its start counts as closed even without Z.</summary>
            public void Finish(bool closed)
            {
                List<Pt> q = _pts;
                _pts = null;
                if (q == null || q.Count < 2) return;
                Pt a = q[0], b = q[q.Count - 1];
                bool returns = Math.Abs(a.X - b.X) < 1e-6 && Math.Abs(a.Y - b.Y) < 1e-6;
                if (returns && q.Count > 2) q.RemoveAt(q.Count - 1);
                var ap = new ArtPath { Closed = (closed || returns) && q.Count >= 3 };
                ap.Points.AddRange(q);
                _art.Paths.Add(ap);
            }

            private static Pt Mid(Pt a, Pt b) { return new Pt((a.X + b.X) / 2, (a.Y + b.Y) / 2); }

            /// <summary>Distance from p to the segment a–b.</summary>
            private static double SegDist(Pt p, Pt a, Pt b)
            {
                double vx = b.X - a.X, vy = b.Y - a.Y, wx = p.X - a.X, wy = p.Y - a.Y;
                double vv = vx * vx + vy * vy;
                double t = vv < 1e-18 ? 0 : Math.Max(0, Math.Min(1, (wx * vx + wy * vy) / vv));
                double dx = wx - t * vx, dy = wy - t * vy;
                return Math.Sqrt(dx * dx + dy * dy);
            }
        }
    }
}
