using System;

namespace TorveFen.Studio
{
    /// <summary>The operation kinds Studio offers, in the ADD OPERATION grid's order, and a new
    /// op of each with its defaults.</summary>
    public static class OpFactory
    {
        private static readonly string[] _kinds =
            { "CONTOUR", "POCKET", "FACE", "BORE", "CIRCULAR", "DRILL", "TRACE", "CHAMFER" };

        /// <summary>Every kind name, as ops report it in KindName (a copy; callers may keep it).</summary>
        public static string[] Kinds { get { return (string[])_kinds.Clone(); } }

        /// <summary>A new op of the kind, or null for a kind Studio does not know.</summary>
        public static StudioOp Create(string kind)
        {
            switch (kind)
            {
                case "CONTOUR": return new ContourOp();
                case "POCKET": return new PocketOp();
                case "FACE": return new FaceOp();
                case "BORE": return new BoreOp();
                case "CIRCULAR": return new CircularOp();
                case "DRILL": return new DrillOp();
                case "TRACE": return new TraceOp();
                case "CHAMFER": return new ChamferOp();
                default: return null;
            }
        }

        /// <summary>The kind's display title — the name a new op of it gets (e.g. "2D Contour").</summary>
        public static string Title(string kind)
        {
            StudioOp op = Create(kind);
            return op != null ? op.Name : kind ?? "";
        }
    }
}
