using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using TorveFen.Controls;

namespace TorveFen
{
    public static class ToolLengthState
    {
        #region Tool length state
        // The state is just: which slot was probed last, and when.
        private static DateTime _probedAt;

        /// <summary>
        /// Records the slot as this session's fresh tool. A failure writing the log file is
        /// ignored, so it never fails a probe that has already been saved.
        /// </summary>
        public static void MarkProbed(int slot)
        {
            _freshSlot = slot;
            _probedAt = DateTime.Now;
            // The log goes to the Data folder next to the executable, which is not necessarily
            // _cfg.DataDir.
            try { File.AppendAllText(Path.Combine(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Data"), "ToolProbeLog.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  T" + slot + " probed" + Environment.NewLine); }
            catch { }
        }

        /// <summary>Call after anything that changes which tool is in the collet. Harmless if left stale: the
        /// displayed LENGTH just won't carry the PROBED tag.</summary>
        public static void MarkToolChanged() { _freshSlot = -1; }

        /// <summary>True when slot is the last-probed tool of this session.</summary>
        public static bool IsFresh(int slot) { return slot > 0 && slot == _freshSlot; }

        /// <summary>Short trust label for the tool table's LENGTH cell: freshly probed this session,
        /// nothing measured at all, or a length on record that the last probe did not confirm.</summary>
        public static string Describe(int slot, double lengthInches)
        {
            if (IsFresh(slot)) return "PROBED " + _probedAt.ToString("HH:mm");
            // A length of zero, within 1e-9, or NaN counts as never measured. The negated
            // comparison is what makes NaN fall into this branch.
            if (!(Math.Abs(lengthInches) > 1e-9)) return "—";
            return "STALE — re-probe";
        }

        private static int _freshSlot = -1;
        #endregion
    }

    public class ToolProbeSequence
    {
        private readonly IMotionController _m;
        private readonly HelmSettings _cfg;
        private readonly IToolAcquireStep _acquire;

        public ToolProbeSequence(IMotionController m, HelmSettings cfg, IToolAcquireStep acquire)
        {
            _m = m;
            _cfg = cfg;
            _acquire = acquire;
        }

        /// <summary>Pre-flight: connected, not running, probe input and tool-probe position configured, axes
        /// installed, enabled and homed. Returns null when OK, else a one-line reason.</summary>
        public string Preflight(MachineSnapshot snap)
        {
            if (!snap.Connected) return "Not connected to the machine.";
            if (_m.IsExecuting) return "A program or routine is running.";
            if (!_m.ProbeConfigured) return "No probe input configured (SETUP → PROBE · LIMITS).";
            if (!_cfg.ToolProbeSet) return "The tool probe position is not set (SETUP → PROBE · LIMITS).";
            // Axes 0 to 2 are checked in order, and the first failure is the reason returned. The
            // homing check runs only for axes that have homing configured.
            for (int a = 0; a < 3; a++)
            {
                if (_cfg.AxisChannel[a] < 0) return HelmSettings.AxisNames[a] + " axis is not installed.";
                if (!snap.En[a]) return HelmSettings.AxisNames[a] + " axis is not enabled — run INIT first.";
                if (_cfg.AxisHomeConfigured(a) && !snap.Homed[a])
                    return "Machine is not homed — the probe location is a MACHINE position. Home first.";
            }
            return null;
        }

        /// <summary>Runs the full sequence for the given tool slot. progress receives short stage strings; abort is
        /// passed to every wait.
        /// newLengthInches is the probed machine contact height in inches.
        /// Returns "" on success (contact measured, Z back at safe height), else a human
        /// message.
        /// </summary>
        public string Run(ToolRow tool, Action<string> progress, Func<bool> abort, out double newLengthInches)
        {
            newLengthInches = 0;
            var ci = CultureInfo.InvariantCulture;
            // This flag is held for the whole sequence, tool insertion included, and the finally
            // block clears it.
            _m.ProbeSequenceActive = true;
            try
            {
                if (progress != null) progress("T" + tool.Slot + " — waiting for the tool…");
                string err = _acquire.Acquire(tool);
                if (err.Length > 0) return err;

                // Jog speeds are multiplied by 25.4, so they are taken to be per-inch values. The
                // moves themselves are in machine millimetres.
                double vx = _cfg.JogSpeed[0] * Units.MmPerInch, vy = _cfg.JogSpeed[1] * Units.MmPerInch, vz = _cfg.JogSpeed[2] * Units.MmPerInch;

                if (progress != null) progress("T" + tool.Slot + " — Z to safe height…");
                // Z rises to safe height before any XY move, so the tool doesn't travel sideways
                // at its current height.
                err = _m.MachineMoveAndWait(2, _cfg.SafeZMachineMm, vz, abort);
                if (err.Length > 0) return err;

                if (progress != null) progress("T" + tool.Slot + " — moving to the probe…");
                // X and Y move one after the other, not together. The order is Z up, X, Y, then Z
                // down to the search start.
                err = _m.MachineMoveAndWait(0, _cfg.ToolProbeXMm, vx, abort);
                if (err.Length > 0) return err;
                err = _m.MachineMoveAndWait(1, _cfg.ToolProbeYMm, vy, abort);
                if (err.Length > 0) return err;

                if (progress != null) progress("T" + tool.Slot + " — down to the search start…");
                err = _m.MachineMoveAndWait(2, _cfg.ToolProbeStartZMm, vz, abort);
                if (err.Length > 0) return err;

                if (progress != null) progress("T" + tool.Slot + " — probing…");
                double probeZ, switchPos;
                // The probe stops after ProbeMaxDistMm of travel without contact and reports that
                // through err.
                err = _m.ProbeZDownAndWait(_cfg.ProbeMaxDistMm, _cfg.ProbeFeedMmMin, out probeZ, out switchPos, abort);
                if (err.Length > 0) return err;
                // length = machine contact height, in inches.
                newLengthInches = probeZ / Units.MmPerInch;
                StartupLog.Write("tool probe: T" + tool.Slot + " contact machine Z " + probeZ.ToString("F3", ci) + " mm → LENGTH " + newLengthInches.ToString("F4", ci) + " in");

                if (progress != null) progress("T" + tool.Slot + " — retracting…");
                err = _m.MachineMoveAndWait(2, _cfg.SafeZMachineMm, vz, abort);
                // By this point newLengthInches is already set, but the caller saves it only when
                // err is empty.
                if (err.Length > 0) return "Probed OK but the retract failed: " + err;

                string rel = _acquire.Release(tool);
                if (rel.Length > 0) return "Probed OK but the tool release step failed: " + rel;return "";
            }
            finally
            {
                _m.ProbeSequenceActive = false;   // cleared on every exit path
            }
        }

    }

    public interface IToolAcquireStep
    {
        /// <summary>Called BEFORE any motion. Blocks until the tool for slot is confirmed in the spindle.
        /// Return "" to proceed, else a reason to abort (nothing has moved).</summary>
        string Acquire(ToolRow tool);

        /// <summary>Called after a SUCCESSFUL probe, after the retract. Return "" or a reason (shown as a warning
        /// that the measurement stands).</summary>
        string Release(ToolRow tool);
    }

    /// <summary>Manual acquisition: a modal prompt on the owner's UI thread; the operator inserts the tool and
    /// clamps it.</summary>
    public class ManualToolAcquire : IToolAcquireStep
    {
        private readonly Form _owner;
        public ManualToolAcquire(Form owner) { _owner = owner; }

        public string Acquire(ToolRow tool)
        {
            bool ok = false;
            // Invoke blocks the probe worker until the operator answers. This is why Acquire must
            // run off the UI thread.
            _owner.Invoke(new Action(delegate
            {
                ok = HelmDialog.Confirm(_owner, "TORVEFEN — TOOL PROBE",
                    "Insert T" + tool.Slot + (string.IsNullOrEmpty(tool.Comment) ? "" : " — " + tool.Comment),
                    "Put tool T" + tool.Slot + " in the spindle and clamp it, then continue. The machine then moves to the tool probe and measures this insertion's length.",
                    "TOOL IS IN — PROBE", HelmDialog.Tone.Warn);
            }));
            // The "Cancelled" prefix is what makes RunToolProbe suppress the failure dialog.
            return ok ? "" : "Cancelled at tool insertion.";
        }

        public string Release(ToolRow tool) { return ""; /* nothing to undo — the operator unclamps by hand */ }
    }
}
