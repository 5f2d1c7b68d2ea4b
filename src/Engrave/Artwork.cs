using System;
using System.Collections.Generic;
using TorveFen.GCode;
using static TorveFen.GCode.QuickParts;

namespace TorveFen.Engrave
{
    /// <summary>
    /// Imported engraving artwork: named polylines in mm, X right and Y up. After
    /// <see cref="Normalize"/> the lower-left corner of its extent is (0, 0), which is work zero
    /// for every engrave mode.
    /// </summary>
    public sealed class Artwork
    {
        public string Name { get; set; } = "artwork";

        /// <summary>The strokes and regions, in drawing order.</summary>
        public List<ArtPath> Paths { get; } = new List<ArtPath>();

        /// <summary>Extent in mm, set by <see cref="Normalize"/>.</summary>
        public double Width { get; private set; }
        public double Height { get; private set; }

        /// <summary>Number of closed regions.</summary>
        public int ClosedCount
        {
            get { int n = 0; foreach (ArtPath p in Paths) if (p.Closed) n++; return n; }
        }

        /// <summary>Number of open strokes.</summary>
        public int OpenCount
        {
            get { int n = 0; foreach (ArtPath p in Paths) if (!p.Closed) n++; return n; }
        }

        /// <summary>Shift every path so the lower-left corner of the artwork lies at (0, 0) and
        /// record its width and height. Paths without points are dropped.</summary>
        public void Normalize()
        {
            Paths.RemoveAll(p => p.Points.Count == 0);
            if (Paths.Count == 0) { Width = Height = 0; return; }
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (ArtPath p in Paths)
            {
                p.ComputeBounds();
                x0 = Math.Min(x0, p.MinX); y0 = Math.Min(y0, p.MinY);
                x1 = Math.Max(x1, p.MaxX); y1 = Math.Max(y1, p.MaxY);
            }
            foreach (ArtPath p in Paths)
            {
                List<Pt> q = p.Points;
                for (int i = 0; i < q.Count; i++) q[i] = new Pt(q[i].X - x0, q[i].Y - y0);
                p.ComputeBounds();
            }
            Width = x1 - x0;
            Height = y1 - y0;
        }
    }
}
