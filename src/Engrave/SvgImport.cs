using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using Svg;
using TorveFen.GCode;
using static TorveFen.GCode.QuickParts;

namespace TorveFen.Engrave
{
    /// <summary>
    /// SVG file → <see cref="Artwork"/>. The Svg package reads the document (element tree, path
    /// data, shape attributes, transforms, viewBox) and builds the outline of every path and basic
    /// shape; this class flattens those into polylines in mm with Y up. Every sub-path becomes one
    /// <see cref="ArtPath"/>: closed when it ends with Z or returns to its start. Text, images,
    /// &lt;use&gt; references and anything else that is not a path or basic shape are counted in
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
        private const double PxPerMm = 96.0 / Units.MmPerInch;

        /// <summary>A 2-D affine map in the SVG matrix convention: x' = a·x + c·y + e,
        /// y' = b·x + d·y + f.</summary>
        private struct Affine
        {
            public double A, B, C, D, E, F;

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
                // Lengths in mm, inches, … inside the drawing are converted at 96 px to the inch.
                doc.Ppi = 96;
                using (ISvgRenderer renderer = SvgRenderer.FromNull())
                    foreach (SvgElement child in doc.Children) Walk(child, root, renderer, art, skipped);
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
                case SvgUnitType.Inch: return u.Value * Units.MmPerInch;
                case SvgUnitType.Point: return u.Value * Units.MmPerInch / 72.0;
                case SvgUnitType.Pica: return u.Value * Units.MmPerInch / 6.0;
                case SvgUnitType.Pixel:
                case SvgUnitType.User:
                case SvgUnitType.None: return u.Value / PxPerMm;
                default: return 0;
            }
        }

        // ---------------------------------------------------------------- element walk

        private static void Walk(SvgElement e, Affine parent, ISvgRenderer renderer, Artwork art, SortedDictionary<string, int> skipped)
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
                foreach (SvgElement c in e.Children) Walk(c, m, renderer, art, skipped);
                return;
            }
            // SvgPolyline derives from SvgPolygon.
            if (e is SvgPath || e is SvgRectangle || e is SvgCircle || e is SvgEllipse || e is SvgLine || e is SvgPolygon)
            {
                AddOutline(((SvgVisualElement)e).Path(renderer), m, art);
                return;
            }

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

        // ---------------------------------------------------------------- flattening

        /// <summary>One element's outline as the Svg package builds it (user units), flattened
        /// and mapped to mm: every figure becomes an <see cref="ArtPath"/>, closed when the
        /// figure is closed or returns to its start.</summary>
        private static void AddOutline(GraphicsPath outline, Affine m, Artwork art)
        {
            if (outline == null || outline.PointCount == 0) return;
            // Flattened at a power-of-two scale (exact in float) where one unit is at most
            // FlattenTolMm, with a flatness of one unit: libgdiplus does not keep to flatness
            // values much below one.
            float k = (float)Math.Pow(2, Math.Ceiling(Math.Log(Math.Max(1e-9, m.MaxScale) / FlattenTolMm, 2)));
            using (var figures = new GraphicsPathIterator(outline))
            using (var figure = new GraphicsPath())
            using (var scale = new Matrix(k, 0, 0, k, 0, 0))
            {
                bool closed;
                // Figure by figure: libgdiplus drops the close mark of a figure that ends in a curve.
                while (figures.NextSubpath(figure, out closed) > 0)
                {
                    figure.Flatten(scale, 1f);
                    var q = new List<Pt>();
                    foreach (PointF f in figure.PathPoints)
                    {
                        Pt p = m.Apply(f.X / k, f.Y / k);
                        if (q.Count == 0 || Math.Abs(q[q.Count - 1].X - p.X) >= 1e-9 || Math.Abs(q[q.Count - 1].Y - p.Y) >= 1e-9) q.Add(p);
                    }
                    Finish(q, closed, art);
                }
            }
        }

        /// <summary>Hands one figure to the artwork. A figure that returns to its start counts
        /// as closed even without Z.</summary>
        private static void Finish(List<Pt> q, bool closed, Artwork art)
        {
            if (q.Count < 2) return;
            Pt a = q[0], b = q[q.Count - 1];
            bool returns = Math.Abs(a.X - b.X) < 1e-6 && Math.Abs(a.Y - b.Y) < 1e-6;
            if (returns && q.Count > 2) q.RemoveAt(q.Count - 1);
            var ap = new ArtPath { Closed = (closed || returns) && q.Count >= 3 };
            ap.Points.AddRange(q);
            art.Paths.Add(ap);
        }
    }
}
