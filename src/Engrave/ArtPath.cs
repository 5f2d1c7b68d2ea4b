using System;
using System.Collections.Generic;
using TorveFen.GCode;
using static TorveFen.GCode.QuickParts;

namespace TorveFen.Engrave
{
    /// <summary>
    /// One artwork polyline in mm (X right, Y up): an open stroke or a closed region outline.
    /// A closed path does not repeat its first point at the end; the closing edge is implied.
    /// </summary>
    public sealed class ArtPath
    {
        /// <summary>The vertices in drawing order.</summary>
        public List<Pt> Points { get; } = new List<Pt>();

        /// <summary>True for a region outline (the last point joins back to the first).</summary>
        public bool Closed { get; set; }

        /// <summary>Bounding box, filled by <see cref="ComputeBounds"/>.</summary>
        public double MinX { get; private set; }
        public double MinY { get; private set; }
        public double MaxX { get; private set; }
        public double MaxY { get; private set; }

        /// <summary>Polyline length in mm, including the closing edge when the path is closed.</summary>
        public double Length
        {
            get
            {
                double len = 0;
                for (int i = 1; i < Points.Count; i++) len += QuickParts.Dist(Points[i - 1], Points[i]);
                if (Closed && Points.Count > 2) len += QuickParts.Dist(Points[Points.Count - 1], Points[0]);
                return len;
            }
        }

        public void ComputeBounds()
        {
            if (Points.Count == 0) { MinX = MinY = MaxX = MaxY = 0; return; }
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (Pt p in Points)
            {
                if (p.X < x0) x0 = p.X;
                if (p.Y < y0) y0 = p.Y;
                if (p.X > x1) x1 = p.X;
                if (p.Y > y1) y1 = p.Y;
            }
            MinX = x0; MinY = y0; MaxX = x1; MaxY = y1;
        }

        /// <summary>The path as a closed QuickParts ring: the first point is repeated at the end
        /// (unless it already is), as the offsetter and the ring emitters expect.</summary>
        public Loop ToLoop()
        {
            var loop = new Loop();
            loop.Points.AddRange(Points);
            if (Points.Count > 1)
            {
                Pt a = Points[0], b = Points[Points.Count - 1];
                if (Math.Abs(a.X - b.X) > 1e-9 || Math.Abs(a.Y - b.Y) > 1e-9) loop.Points.Add(a);
            }
            loop.ComputeBounds();
            return loop;
        }
    }
}
