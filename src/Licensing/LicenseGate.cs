namespace TorveFen.Licensing
{
    /// <summary>
    /// What the license allows the machine to run, as MainForm holds it between evaluations.
    /// Built from a LicenseStatus; a gate made with the plain constructor is the one in force
    /// before the first evaluation has finished, and it is closed: G-code waits for the check.
    /// Jogging and the other basic operations never consult the gate.
    /// </summary>
    public sealed class LicenseGate
    {
        private readonly bool _canRun;
        private readonly string _lockReason;

        /// <summary>The gate before any evaluation: programs and MDI stay locked until a status
        /// says otherwise.</summary>
        public LicenseGate()
            : this(false, "Locked — the license check has not finished yet. Jogging stays available.")
        {
        }

        private LicenseGate(bool canRun, string lockReason)
        {
            _canRun = canRun;
            _lockReason = lockReason ?? "";
        }

        /// <summary>True when G-code (programs and MDI) may run: only a status with the full
        /// feature set (a license for a connected board, or the trial) opens the gate.</summary>
        public bool CanRunPrograms { get { return _canRun; } }

        /// <summary>Why programs are locked, for the operator; "" when the gate is open. Never null.</summary>
        public string LockReason { get { return _lockReason; } }

        /// <summary>The gate a finished evaluation gives. A null status keeps the gate closed.</summary>
        public static LicenseGate FromStatus(LicenseStatus s)
        {
            if (s == null) return new LicenseGate();
            if (s.FullFeaturesEnabled) return new LicenseGate(true, "");
            // The status message says why (trial ended, clock set back, other board…); the
            // prefix says what it means here.
            return new LicenseGate(false, "Locked — " + (string.IsNullOrEmpty(s.Message)
                ? "activate a license to run G-code. Jogging stays available."
                : s.Message));
        }
    }
}
