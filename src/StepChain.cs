using System;

namespace TorveFen
{
    /// <summary>
    /// Jog step on-target chain.
    ///
    /// THE INVARIANT IT ENFORCES (per axis, stepping mode):
    ///   while a stepped move for an axis is still in flight, the NEXT step re-bases at the
    ///   accumulating *commanded* target, never at the instantaneous reported position.
    ///
    /// A DISPLACEMENT step is a *commitment*: once commanded, the next step must extend
    /// that plan instead of re-basing at a mid-flight position.
    /// </summary>
    public sealed class StepChain
    {
        /// <summary>Milliseconds since the last step within which the chain continues;
        /// a chain item beyond that restarts from truth.</summary>
        public const int WindowMs = 1500;

        private readonly double[] _target;
        private readonly int[] _tick;
        private readonly bool[] _valid;
        private readonly object _gate = new object();

        public StepChain(int axes)
        {
            _target = new double[axes];
            _tick = new int[axes];
            _valid = new bool[axes];
        }

        /// <summary>Commit one step for an axis. readDest supplies truth on a cold chain.
        /// Returns the new compounding target (machine counts), or null when truth is unavailable.</summary>
        public double? Next(int axis, double deltaCounts, int nowTick, Func<double?> readDest)
        {
            lock (_gate)
            {
                double basis;
                // Within WindowMs of the last step the stored commanded target is the basis, so
                // fast repeated steps add up instead of restarting from a mid-move position.
                if (_valid[axis] && (nowTick - _tick[axis]) < WindowMs)
                {
                    basis = _target[axis];
                }
                else
                {
                    // A cold or stale chain re-reads truth; if it is unavailable the axis stays
                    // invalid so the next step reads again.
                    double? t = readDest();
                    if (!t.HasValue) { _valid[axis] = false; return null; }
                    basis = t.Value;
                }
                // Timing restarts at every step, so a steady run of steps keeps the chain alive
                // past WindowMs in total.
                double newTarget = basis + deltaCounts;
                _target[axis] = newTarget;
                _tick[axis] = nowTick;
                _valid[axis] = true;
                return newTarget;
            }
        }

        /// <summary>A continuous velocity jog moved this axis — the next step must re-sync.</summary>
        public void Invalidate(int axis)
        {
            lock (_gate)
            {
                // Axes out of range are ignored here, while Next has no such check.
                if (axis >= 0 && axis < _valid.Length) _valid[axis] = false;
            }
        }

        /// <summary>Estop / reset / session re-sync — nothing in flight is trusted any more.</summary>
        public void InvalidateAll()
        {
            lock (_gate)
            {
                for (int i = 0; i < _valid.Length; i++) _valid[i] = false;
            }
        }
    }
}
