using System;

namespace TorveFen
{
    /// <summary>
    /// Fixture origin operations: a set of per-axis coordinate origins moves together,
    /// so the relative layout between the origins is kept.
    /// </summary>
    public static class FixtureOps
    {
        /// <summary>Pure "shift the whole set" primitive: every origin gets the SAME delta
        /// (missing rows/axes count as 0; results rounded to 4 decimals) — the relative
        /// layout between the origins is preserved.</summary>
        public static double[][] ShiftAll(double[][] origins, double[] deltaMm)
        {
            if (origins == null) throw new ArgumentNullException("origins");
            double[][] o = new double[origins.Length][];
            for (int i = 0; i < origins.Length; i++)
            {
                // A null row is treated as all zeros; every output row has exactly 6 axes, padding
                // or cutting as needed.
                double[] row = origins[i] ?? new double[HelmSettings.MaxAxes];
                double[] v = new double[HelmSettings.MaxAxes];
                for (int a = 0; a < HelmSettings.MaxAxes; a++)
                    v[a] = Math.Round((a < row.Length ? row[a] : 0.0) + (deltaMm != null && a < deltaMm.Length ? deltaMm[a] : 0.0), 4);
                o[i] = v;
            }
            return o;
        }

        /// <summary>Fold an effective G92 offset into the fixture origins: every origin is
        /// shifted by it.</summary>
        public static double[][] FoldG92(double[][] origins, double[] g92)
        {
            return ShiftAll(origins, g92);
        }
    }
}
