namespace TorveFen
{
    /// <summary>One snapshot of switch-probe state.</summary>
    public class SwitchProbeData
    {
        public bool Ok;
        public int LiveMask;              // bit per slot: a board is present
        public int HostMask;              // bit per slot: enabled on the host side
        /// <summary>
        /// Shift binds tighter than &amp;, so this reads bit slot of the mask; slot is expected in
        /// 0..31.
        /// </summary>
        public bool Board(int slot) { return (LiveMask >> slot & 1) != 0; }
        public bool Host(int slot) { return (HostMask >> slot & 1) != 0; }
        public int PreMask;
        public int PostMask;
        /// <summary>
        /// Arrays start empty, not null, so readers can take Length without a null check.
        /// </summary>
        public int[] Axis = new int[0];
        public int[] Bit = new int[0];
        public int[] Flicker = new int[0];
        public int Heartbeat;
        public int Settle = -1;           // -1 = not reported
        public int SettledMask = -1;
        public double[] Pos = new double[6];
    }
}
