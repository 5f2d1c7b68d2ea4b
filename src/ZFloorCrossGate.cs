/*
 * Runs a small state machine, guarded by one lock, that decides whether a downward Z jog may pass
 * the floor. A jog stopped at the floor is latched as blocked by its source, and releasing that
 * same source arms the gate. Pressing down again from the same source, at least MinRepressMs later
 * and within 0.6 mm of the floor, latches a crossing. The crossing lasts until the distance
 * exceeds 2.0 mm. An upward release or Clear drops all three states.
 */
namespace TorveFen
{
    /// <summary>Blocks a jog from walking below the current Z floor.</summary>
    public sealed class ZFloorCrossGate
    {
        /// <summary>
        /// Example: after a release at tick 1000, a re-press seen at tick 1200 is refused (200 &lt;
        /// 300), while one at 1300 or later starts the crossing.
        /// </summary>
        public const int MinRepressMs = 300;
        private readonly object _lock = new object();

        private bool _blocked;
        private bool _armed;
        private bool _crossing;
        private JogSource _blockedBy;
        private JogSource _armedBy;
        private int _armTick;

        public bool Blocked { get { lock (_lock) return _blocked; } }
        public bool Armed { get { lock (_lock) return _armed; } }
        public bool Crossing { get { lock (_lock) return _crossing; } }

        /// <summary>Release/up restores normal jog policy.</summary>
        public void OnReleaseOrUp(JogSource source, bool upward, int nowTick)
        {
            lock (_lock)
            {
                if (upward)
                {
                    _blocked = false;
                    _armed = false;
                    _crossing = false;
                    return;
                }
                // A release from a different source leaves the block in place.
                if (_blocked && source == _blockedBy)
                {
                    _blocked = false;
                    _armed = true;
                    _armedBy = source;
                    // The release tick is the starting point for the MinRepressMs re-press check.
                    _armTick = nowTick;
                }
            }
        }

        /// <summary>
        /// Call once per poll while a Z- jog is active and a floor exists.
        /// Returns true when travel below the floor is allowed (crossing latched).
        /// </summary>
        public bool OnDownTowardFloor(JogSource source, double dFloorMm, int nowTick,
            out bool started, out bool refused)
        {
            started = false;
            refused = false;
            lock (_lock)
            {
                if (_crossing)
                {
                    // On the poll that ends the crossing, this returns false.
                    if (dFloorMm > 2.0)
                        _crossing = false; // finished crossing; resume normal gate
                    return _crossing;
                }
                if (_armed && dFloorMm <= 0.6) // near the plane (mm precision)
                {
                    // A different source or a re-press that comes too soon disarms the gate.
                    // Arming again then needs another block and release.
                    if (source != _armedBy || (nowTick - _armTick) < MinRepressMs)
                    {
                        _armed = false;
                        refused = true;
                        return false;
                    }
                    _armed = false;
                    _crossing = true;
                    started = true;
                    return true;
                }
                return false;
            }
        }

        public void LatchBlocked(JogSource source, bool stoppedAtFloor)
        {
            lock (_lock)
            {
                // Passing false clears the block but leaves the earlier _blockedBy unchanged.
                _blocked = stoppedAtFloor;
                if (stoppedAtFloor)
                    _blockedBy = source;
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _blocked = false;
                _armed = false;
                _crossing = false;
            }
        }
    }
}
