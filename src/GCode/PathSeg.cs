namespace TorveFen.GCode
{
    /// <summary>
    /// One straight piece of a toolpath in work millimetres: a rapid or a cut from
    /// (X0,Y0,Z0) to (X1,Y1,Z1), the program line it came from (-1 = none) and its
    /// planned time in seconds.
    /// </summary>
    public struct PathSeg
    {
        public bool Rapid;
        public float X0, Y0, Z0, X1, Y1, Z1;
        public int Line;
        public double Secs;

        public PathSeg(bool rapid, double x0, double y0, double z0, double x1, double y1, double z1, int line, double secs)
        {
            Rapid = rapid;
            X0 = (float)x0; Y0 = (float)y0; Z0 = (float)z0;
            X1 = (float)x1; Y1 = (float)y1; Z1 = (float)z1;
            Line = line;
            Secs = secs;
        }
    }
}
