using System;
using TorveFen.GCode;

namespace TorveFen.Studio
{
    /// <summary>One extruded part on the bed — an outline with a thickness and a placement.</summary>
    public sealed class StudioBody
    {
        public string Id = "";
        public string Name = "part";
        public string SourcePath = "";
        public QuickParts.Part Outline;
        public double ThicknessMm;
        public double X, Y;
        public int RotDeg;

        public ExtrudedBody Solid;  // null when there is no outline or no thickness

        public void SetOutline(QuickParts.Part p)
        {
            // Loops are canonicalized on every set, so loop indices in geometry references always
            // refer to the canonical order.
            Outline = ExtrudedBody.CanonicalizeLoops(p);
            Rebuild();
        }

        public void Rebuild()
        {
            Solid = null;
            if (Outline == null || ThicknessMm <= .01) return;
            string err;
            // Solid is null whenever there is no outline or the thickness is 0.01 mm or less. A
            // failed extrusion's error message is dropped.
            Solid = ExtrudedBody.Extrude(Outline, ThicknessMm, out err);
        }

        /// <summary>Rotates the outline; returns the old→new loop index map so
        /// geometry references can be re-bound.</summary>
        public int[] Rotate(int deg)
        {
            QuickParts.Part r = QuickParts.RotatePart(Outline, deg);
            QuickParts.Part canon = ExtrudedBody.CanonicalizeLoops(r);
            int[] map = new int[Outline.Loops.Count];
            for (int i = 0; i < r.Loops.Count; i++)
            {
                int j = canon.Loops.IndexOf(r.Loops[i]);
                // A loop that cannot be found after canonicalization maps to index 0 rather than
                // −1.
                map[i] = j < 0 ? 0 : j;
            }
            Outline = canon;
            // The angle is kept in 0–359 even for negative inputs. Example: 90 + (−180) gives 270.
            RotDeg = ((RotDeg + deg) % 360 + 360) % 360;
            Rebuild();
            return map;
        }
    }
}
