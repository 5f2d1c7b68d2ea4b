using System.Drawing;

namespace TorveFen.Controls
{
    /// <summary>Horizontal text alignment; Center is the default.</summary>
    public enum HAlign { Center, Left, Right }

    /// <summary>The icons IconGlyphs.Draw knows; None draws nothing.</summary>
    public enum Glyph
    {
        None = 0,
        Home, Control, Files, Parts, Studio, Engrave, Vision, Shepherd, Tools, Macros, Diag, Settings,
        JogCross, Diamond, Play, PauseBars, Warning, HomingHouse, StopSquare, Bell,
        Plus, Minus, Close, ChevronLeft, ChevronRight, CaretDown, Duplicate, RotateCw,
        GrainLock, Check, Import, Target
    }

    /// <summary>A control that casts a glow on the panel behind it.</summary>
    public interface IGlowSource
    {
        void GetGlow(out Color color, out float strength, out int radius);
    }

    /// <summary>A control that takes raw touch points from TouchInput.</summary>
    public interface ITouchSurface
    {
        void SurfaceTouchDown(int id, Point p);
        void SurfaceTouchMove(int id, Point p);
        void SurfaceTouchUp(int id, Point p);
        void SurfaceTouchCancel();
    }
}
