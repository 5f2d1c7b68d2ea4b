// Stand-in for the motion board itself (part of the KMotion_dotNet stand-in): simulated channels
// that move over time, I/O bits, persist variables, the console commands the host sends, and the
// C programs the host starts on board threads, simulated from their source text.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace KMotion_dotNet
{
    /// <summary>One simulated board. Every field is guarded by Gate.</summary>
    internal sealed class SimBoard : IDisposable
    {
        internal const int Channels = 8;
        /// <summary>
        /// The simulated board advances once every 5 ms of wall time, by the measured elapsed time,
        /// which is far coarser than the real board's servo period of about 90 µs. Positions, edges
        /// and program slices are therefore resolved only to that step.
        /// </summary>
        internal const int TickMs = 5;
        internal readonly object Gate = new object();
        internal readonly double[] Pos = new double[Channels];       // counts (commanded = actual)
        internal readonly double[] JogVel = new double[Channels];    // counts/s, 0 = not jogging
        internal readonly double[] Target = new double[Channels];
        internal readonly double[] MoveVel = new double[Channels];   // > 0 while a point-to-point move runs
        internal readonly bool[] CoordBusy = new bool[Channels];     // driven by the interpreter
        internal readonly bool[] Enabled = new bool[Channels];       // set by the INIT program
        internal readonly double[] SoftPos = new double[Channels];
        internal readonly double[] SoftNeg = new double[Channels];
        internal readonly int[] Persist = new int[200];
        internal readonly bool[] Bits = new bool[1024];
        internal int StopState;                                       // 0 running, 1 stopping, 2 held
        internal double FroTemp;                                      // signed feed fraction while held
        internal readonly SimProgram[] Threads = new SimProgram[8];
        internal KM_CoordMotion Coord;
        internal Action<string> Error;

        private readonly Thread _tick;
        private volatile bool _disposed;

        internal SimBoard()
        {
            for (int ch = 0; ch < Channels; ch++)
            {
                SoftPos[ch] = 1e30;
                SoftNeg[ch] = -1e30;
            }
            for (int b = 128; b <= 143; b++) Bits[b] = true;           // Kanalog inputs idle high
            _tick = new Thread(TickLoop) { IsBackground = true, Name = "SimBoard" };
            _tick.Start();
        }

        public void Dispose()
        {
            _disposed = true;
        }

        private void TickLoop()
        {
            Stopwatch sw = Stopwatch.StartNew();
            double last = 0;
            while (!_disposed)
            {
                Thread.Sleep(TickMs);
                double now = sw.Elapsed.TotalSeconds;
                lock (Gate) Step(now - last);
                last = now;
            }
        }

        // One servo period: jogs and moves advance, programs run a slice.
        private void Step(double dt)
        {
            for (int ch = 0; ch < Channels; ch++)
            {
                if (!Enabled[ch])
                {
                    JogVel[ch] = 0;
                    MoveVel[ch] = 0;
                }
                else if (JogVel[ch] != 0)
                {
                    Pos[ch] = Limit(ch, Pos[ch] + JogVel[ch] * dt);
                }
                else if (MoveVel[ch] > 0)
                {
                    // Jogs and moves run at constant speed from the first tick to the last, with
                    // no acceleration or jerk limits, whereas a real axis ramps its velocity up
                    // and down.
                    double d = Target[ch] - Pos[ch], step = MoveVel[ch] * dt;
                    if (Math.Abs(d) <= step)
                    {
                        Pos[ch] = Limit(ch, Target[ch]);
                        MoveVel[ch] = 0;
                    }
                    else Pos[ch] = Limit(ch, Pos[ch] + Math.Sign(d) * step);
                }
            }
            if (StopState == 1) StopState = 2;
            for (int t = 0; t < Threads.Length; t++)
                if (Threads[t] != null && !Threads[t].Tick(this, dt)) Threads[t] = null;
        }

        // A jog or move that runs into a soft limit stops there.
        private double Limit(int ch, double p)
        {
            if (p > SoftPos[ch] && p > Pos[ch]) { Stop(ch); return Math.Max(Pos[ch], SoftPos[ch]); }
            if (p < SoftNeg[ch] && p < Pos[ch]) { Stop(ch); return Math.Min(Pos[ch], SoftNeg[ch]); }
            return p;
        }

        internal void Stop(int ch)
        {
            JogVel[ch] = 0;
            MoveVel[ch] = 0;
        }

        internal void MoveTo(int ch, double target, double vel)
        {
            JogVel[ch] = 0;
            Target[ch] = target;
            MoveVel[ch] = Math.Abs(vel);
        }

        internal bool Busy(int ch)
        {
            return JogVel[ch] != 0 || MoveVel[ch] > 0 || CoordBusy[ch];
        }

        internal int ThreadMask()
        {
            int mask = 0;
            for (int t = 0; t < Threads.Length; t++)
                if (Threads[t] != null) mask |= 1 << t;
            return mask;
        }

        internal KM_MainStatus Status()
        {
            lock (Gate)
            {
                int en = 0, outs = 0, ins = 0;
                for (int ch = 0; ch < Channels; ch++) if (Enabled[ch]) en |= 1 << ch;
                for (int b = 0; b < 24; b++) if (Bits[144 + b]) outs |= 1 << b;
                for (int b = 0; b < 16; b++) if (Bits[128 + b]) ins |= 1 << b;
                return new KM_MainStatus(en, StopState, ThreadMask(), outs, ins);
            }
        }

        internal void Kill(int[] threads)
        {
            lock (Gate)
            {
                foreach (int t in threads ?? new int[0])
                    if (t >= 0 && t < Threads.Length) Threads[t] = null;
            }
        }

        /// <summary>Starts a program on a thread, recognising the host's generated programs by name.</summary>
        internal void Execute(int thread, string cFile)
        {
            if (thread < 1 || thread > 7) throw new DMException("KMotion error", new ArgumentException("Invalid thread " + thread));
            string text;
            try { text = File.ReadAllText(cFile); }
            catch (Exception ex) { throw new DMException("KMotion error", ex); }
            SimProgram p;
            switch (Path.GetFileName(cFile))
            {
                // These four programs are imitated by classes that pull a few numbers out of the
                // source with regular expressions, and the rest of the C text is never executed.
                // Changes to such a file outside those patterns have no effect here, unlike on the
                // real board.
                case "HelmJogWatchdog.c": p = new WatchdogProgram(text); break;
                case "HelmHome.c": p = new HomeProgram(text); break;
                case "HelmProbe.c": p = new SwitchProbeProgram(text); break;
                case "HelmZProbe.c": p = new ZProbeProgram(text); break;
                // Any other C file is not run at all. It becomes a program that does nothing and
                // ends after about 0.1 s, while the real board would run the file's code.
                default: p = new MachineProgram(-1); break;
            }
            Start(thread, p);
        }

        internal void Start(int thread, SimProgram p)
        {
            lock (Gate)
            {
                Threads[thread] = p;
                p.Begin(this);
            }
        }

        /// <summary>Runs one console command; returns its reply ("" when it has none).</summary>
        internal string Console(string cmd)
        {
            string err = null, reply;
            lock (Gate) reply = Execute((cmd ?? "").Trim(), ref err);
            if (err != null && Error != null) Error(err);
            return reply;
        }

        private string Execute(string cmd, ref string err)
        {
            int i = 0;
            while (i < cmd.Length && char.IsLetter(cmd[i])) i++;
            string word = cmd.Substring(0, i);
            string[] a = cmd.Substring(i).Split(new[] { ' ', '\t', '=' }, StringSplitOptions.RemoveEmptyEntries);
            double[] v = new double[a.Length];
            for (int k = 0; k < a.Length; k++)
            {
                if (!double.TryParse(a[k], NumberStyles.Float, CultureInfo.InvariantCulture, out v[k]))
                {
                    err = "Invalid number: " + cmd;
                    return "";
                }
            }
            int n = a.Length > 0 ? (int)v[0] : -1;
            int args;
            int limit;
            switch (word)
            {
                case "Jog": case "MoveAtVel": case "MoveRelAtVel": case "DisableAxis": case "Dest": case "CheckDone":
                case "SoftLimitPos": case "SoftLimitNeg":
                    limit = Channels; break;
                case "ReadBit": case "SetBit": case "ClearBit":
                    limit = Bits.Length; break;
                case "GetPersistDec": case "SetPersistDec":
                    limit = Persist.Length; break;
                case "StopImmediate":
                    limit = 3; break;
                case "GetStopState":
                    return StopState.ToString(CultureInfo.InvariantCulture);
                case "SetFROTemp":
                    if (a.Length < 1) { err = "Missing value: " + cmd; return ""; }
                    FroTemp = v[0];
                    return "";
                default:
                    // Only the commands listed above are understood. Every other console command
                    // the real board accepts is reported through Error as invalid and gives an
                    // empty reply.
                    err = "Invalid command: " + cmd;
                    return "";
            }
            args = word == "MoveAtVel" || word == "MoveRelAtVel" ? 3 : word == "Jog" || word == "SetPersistDec" ? 2 : 1;
            if (a.Length < args || n < 0 || n >= limit || n != v[0])
            {
                err = "Invalid arguments: " + cmd;
                return "";
            }
            switch (word)
            {
                case "Jog": JogVel[n] = v[1]; MoveVel[n] = 0; return "";
                case "MoveAtVel": MoveTo(n, v[1], v[2]); return "";
                case "MoveRelAtVel": MoveTo(n, (MoveVel[n] > 0 ? Target[n] : Pos[n]) + v[1], v[2]); return "";
                case "DisableAxis": Enabled[n] = false; Stop(n); return "";
                case "Dest": return Pos[n].ToString("R", CultureInfo.InvariantCulture);
                case "CheckDone": return !Enabled[n] ? "-1" : Busy(n) ? "0" : "1";
                case "SoftLimitPos":
                case "SoftLimitNeg":
                    double[] lim = word == "SoftLimitPos" ? SoftPos : SoftNeg;
                    if (a.Length < 2) return lim[n].ToString("R", CultureInfo.InvariantCulture);
                    lim[n] = v[1];
                    return "";
                case "ReadBit": return Bits[n] ? "1" : "0";
                case "SetBit": Bits[n] = true; return "";
                case "ClearBit": Bits[n] = false; return "";
                case "GetPersistDec": return Persist[n].ToString(CultureInfo.InvariantCulture);
                case "SetPersistDec": Persist[n] = (int)v[1]; return "";
                default:
                    // StopImmediate0 holds coordinated motion, 1 resumes it, 2 clears the stop state.
                    if (n == 0) { if (StopState == 0) StopState = 1; }
                    else StopState = 0;
                    return "";
            }
        }
    }

    /// <summary>A C program running on a board thread, simulated from its source text.</summary>
    internal abstract class SimProgram
    {
        /// <summary>Called once when the program is loaded (board lock held).</summary>
        internal virtual void Begin(SimBoard b) { }

        /// <summary>Runs one slice (board lock held); false when the program has ended.</summary>
        internal abstract bool Tick(SimBoard b, double dt);

        protected static double Num(string s)
        {
            return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>Bit n read the way the program tests it: "ReadBit(n) == 0" is true when the bit is low.</summary>
        protected static bool Test(SimBoard b, int bit, bool whenLow)
        {
            return b.Bits[bit] != whenLow;
        }
    }

    /// <summary>The simulated machine's own C programs behind the action table (INIT, spindle,
    /// tool-change alert). Their files live only on a real machine, so they are known by action
    /// index; the wiring below matches the program's default settings.</summary>
    internal sealed class MachineProgram : SimProgram
    {
        internal const int OutSpindleOn = 153, OutSpindleCcw = 154, ToolChangeAck = 52;
        private readonly int _action;
        private double _t;

        internal MachineProgram(int action) { _action = action; }

        internal override void Begin(SimBoard b)
        {
            switch (_action)
            {
                case 3: b.Bits[OutSpindleOn] = true; b.Bits[OutSpindleCcw] = false; break;
                case 4: b.Bits[OutSpindleOn] = true; b.Bits[OutSpindleCcw] = true; break;
                case 5: b.Bits[OutSpindleOn] = false; break;
                case 11: for (int ch = 0; ch < SimBoard.Channels; ch++) b.Enabled[ch] = true; break;
            }
        }

        internal override bool Tick(SimBoard b, double dt)
        {
            if (_action == 0)
            {
                // The tool-change alert waits for the operator's acknowledge bit, then clears it.
                if (!b.Bits[ToolChangeAck]) return true;
                b.Bits[ToolChangeAck] = false;
                return false;
            }
            _t += dt;
            return _t < 0.1;
        }
    }

    /// <summary>HelmJogWatchdog.c: stops the listed jogs when the heartbeat freezes non-zero.</summary>
    internal sealed class WatchdogProgram : SimProgram
    {
        private readonly int _var;
        private readonly double _timeout;
        private readonly List<int> _channels = new List<int>();
        private int _prev;
        private double _since;

        internal WatchdogProgram(string text)
        {
            _var = (int)Num(Regex.Match(text, @"HELM_HB persist\.UserData\[(\d+)\]").Groups[1].Value);
            _timeout = Num(Regex.Match(text, @"Time_sec\(\) - tlast > ([\d.]+)").Groups[1].Value);
            foreach (Match m in Regex.Matches(text, @"Jog\((\d+), 0\);")) _channels.Add((int)Num(m.Groups[1].Value));
        }

        internal override void Begin(SimBoard b) { b.Persist[_var] = 0; }

        internal override bool Tick(SimBoard b, double dt)
        {
            int hb = b.Persist[_var];
            if (hb == 0 || hb != _prev)
            {
                _prev = hb;
                _since = 0;
            }
            else if ((_since += dt) > _timeout)
            {
                foreach (int ch in _channels) b.JogVel[ch] = 0;
                b.Persist[_var] = 0;
                _prev = 0;
            }
            return true;
        }
    }

    /// <summary>HelmHome.c: entry gate against the host's view, seek of every axis to its home,
    /// zero, then stage 16 — or the fault code of the axis that lost its drive.</summary>
    internal sealed class HomeProgram : SimProgram
    {
        private readonly List<int> _master = new List<int>();
        private readonly List<double> _speed = new List<double>();
        private readonly List<int> _zero = new List<int>();
        private readonly List<int[]> _gate = new List<int[]>();    // bit, whenLow, mask
        private readonly double _timeout;
        private int _stage;
        private double _t;

        internal HomeProgram(string text)
        {
            foreach (Match m in Regex.Matches(text, @"Jog\((\d+), (-?[\d.]+)\);"))
            {
                int ch = (int)Num(m.Groups[1].Value);
                double v = Num(m.Groups[2].Value);
                if (v != 0 && !_master.Contains(ch)) { _master.Add(ch); _speed.Add(Math.Abs(v)); }
            }
            foreach (Match m in Regex.Matches(text, @"Zero\((\d+)\);"))
            {
                int ch = (int)Num(m.Groups[1].Value);
                if (!_zero.Contains(ch)) _zero.Add(ch);
            }
            foreach (Match m in Regex.Matches(text, @"if\(ReadBit\((\d+)\) (==|!=) 0\) gm = gm \| (\d+);"))
            {
                int mask = (int)Num(m.Groups[3].Value);
                if (!_gate.Exists(g => g[2] == mask))
                    _gate.Add(new[] { (int)Num(m.Groups[1].Value), m.Groups[2].Value == "==" ? 1 : 0, mask });
            }
            _timeout = Num(Regex.Match(text, @"#define TMO ([\d.]+)").Groups[1].Value);
        }

        private int GateMask(SimBoard b)
        {
            int gm = 0;
            foreach (int[] g in _gate) if (Test(b, g[0], g[1] != 0)) gm |= g[2];
            return gm;
        }

        internal override void Begin(SimBoard b)
        {
            b.Persist[187] = 0;
        }

        internal override bool Tick(SimBoard b, double dt)
        {
            _t += dt;
            int gm = GateMask(b);
            if (_stage == 0)
            {
                b.Persist[188] = gm;
                if (_t < 0.2) return true;                  // the reading must hold steady first
                int ghost = b.Persist[189];
                if (ghost >= 0 && gm != ghost)
                {
                    b.Persist[190] = 9;
                    b.Persist[191] = (gm << 8) | (ghost & 0xFF);
                    return false;
                }
                b.Persist[190] = 10;
                b.Persist[191] = gm;
                for (int i = 0; i < _master.Count; i++) b.MoveTo(_master[i], 0, _speed[i]);
                _stage = 1;
                _t = 0;
                return true;
            }
            for (int i = 0; i < _zero.Count; i++)
            {
                if (b.Enabled[_zero[i]]) continue;
                int slot = Math.Max(0, _master.IndexOf(_zero[i]));
                foreach (int ch in _master) b.Stop(ch);
                b.Persist[187] = 2000 + slot * 100 + 1;
                return false;
            }
            if (_t > _timeout)
            {
                foreach (int ch in _master) b.Stop(ch);
                b.Persist[187] = 2003;
                return false;
            }
            foreach (int ch in _master) if (b.Busy(ch)) return true;
            b.Persist[192] = b.Persist[193] = gm;
            b.Persist[195] |= (1 << _master.Count) - 1;
            foreach (int ch in _zero) b.Pos[ch] = 0;
            b.Persist[190] = 16;
            return false;
        }
    }

    /// <summary>HelmProbe.c: reports the home inputs live and counts their edges; never moves.</summary>
    internal sealed class SwitchProbeProgram : SimProgram
    {
        private readonly int[] _bits;
        private int _prev, _stable, _slices;
        private bool _settled;

        internal SwitchProbeProgram(string text)
        {
            string list = Regex.Match(text, @"Bit\[N\] = \{ ([^}]*) \};").Groups[1].Value;
            string[] parts = list.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            _bits = Array.ConvertAll(parts, p => (int)Num(p));
        }

        private int Mask(SimBoard b)
        {
            int m = 0;
            for (int i = 0; i < _bits.Length; i++) if (b.Bits[_bits[i]]) m |= 1 << i;
            return m;
        }

        internal override void Begin(SimBoard b)
        {
            b.Persist[183] = -1;
            b.Persist[181] = b.Persist[182] = _prev = Mask(b);
        }

        internal override bool Tick(SimBoard b, double dt)
        {
            int m = Mask(b);
            _slices++;
            if (!_settled)
            {
                if (m == _prev) _stable++;
                else { _prev = m; _stable = 0; }
                if (_stable >= 50 || _slices >= 2000)
                {
                    _settled = true;
                    b.Persist[183] = _slices - _stable;
                    b.Persist[185] = _prev;
                    for (int i = 0; i < _bits.Length; i++) b.Persist[170 + i] = 0;
                    b.Persist[180] = _prev = m;
                    b.Persist[184] = 0;
                }
                return true;
            }
            for (int i = 0; i < _bits.Length; i++) if ((((m ^ _prev) >> i) & 1) != 0) b.Persist[170 + i]++;
            _prev = m;
            b.Persist[180] = m;
            b.Persist[184]++;
            return true;
        }
    }

    /// <summary>HelmZProbe.c: Z down at the probe feed until the tool touches the plate
    /// (Simulation.ProbeContactZmm), latch the contact counts, stop, retract.</summary>
    internal sealed class ZProbeProgram : SimProgram
    {
        private readonly int _bit, _ch;
        private readonly bool _whenLow;
        private readonly double _feed, _max, _timeout, _retract, _retractVel;
        private double _z0, _t, _contact = double.NegativeInfinity;
        private int _stage;

        internal ZProbeProgram(string text)
        {
            Match trig = Regex.Match(text, @"ReadBit\((\d+)\) (==|!=) 0");
            _bit = (int)Num(trig.Groups[1].Value);
            _whenLow = trig.Groups[2].Value == "==";
            Match jog = Regex.Match(text, @"Jog\((\d+), (-[\d.]+)\);");
            _ch = (int)Num(jog.Groups[1].Value);
            _feed = Num(jog.Groups[2].Value);
            _max = Num(Regex.Match(text, @"if \(dj > ([\d.]+)\)").Groups[1].Value);
            _timeout = Num(Regex.Match(text, @"Time_sec\(\) - t0 > ([\d.]+)").Groups[1].Value);
            Match r = Regex.Match(text, @"MoveRelAtVel\(\d+, ([\d.]+), ([\d.]+)\);");
            _retract = Num(r.Groups[1].Value);
            _retractVel = Num(r.Groups[2].Value);
        }

        private const int Result = 178, Latch = 176;

        // The probe input follows the plate: at trigger level while the tool is on it.
        private void Sense(SimBoard b)
        {
            b.Bits[_bit] = b.Pos[_ch] <= _contact ? !_whenLow : _whenLow;
        }

        internal override void Begin(SimBoard b)
        {
            b.Persist[Result] = 0;
            b.Persist[Latch] = 0;
            int axis = Array.IndexOf(b.Coord.AxisChannel, _ch);
            double cpi = b.Coord.MotionParams.CountsPerInch(axis >= 0 ? axis : 2);
            if (!double.IsNaN(Simulation.ProbeContactZmm)) _contact = Simulation.ProbeContactZmm * cpi / 25.4;
            Sense(b);
        }

        internal override bool Tick(SimBoard b, double dt)
        {
            _t += dt;
            if (_stage == 0)
            {
                if (Test(b, _bit, _whenLow)) { b.Persist[Result] = 2; return false; }
                if (!b.Enabled[_ch]) { b.Persist[Result] = 3; return false; }
                _z0 = b.Pos[_ch];
                b.JogVel[_ch] = _feed;
                _stage = 1;
                return true;
            }
            if (!b.Enabled[_ch]) { b.Stop(_ch); b.Persist[Result] = 3; return false; }
            Sense(b);
            if (_stage == 1)
            {
                if (Test(b, _bit, _whenLow))
                {
                    double p = b.Pos[_ch];                    // the input switched as the tool reached the plate
                    b.Persist[Latch] = (int)Math.Round(Math.Max(p, _contact), MidpointRounding.AwayFromZero);
                    b.Stop(_ch);
                    b.Persist[Result] = 1;
                    b.MoveTo(_ch, p + _retract, _retractVel);
                    _stage = 2;
                    return true;
                }
                if (Math.Abs(b.Pos[_ch] - _z0) > _max) { b.Stop(_ch); b.Persist[Result] = 4; return false; }
                if (_t > _timeout) { b.Stop(_ch); b.Persist[Result] = 5; return false; }
                return true;
            }
            if (b.Busy(_ch)) return true;
            b.Persist[Result] = 10;
            return false;
        }
    }
}
