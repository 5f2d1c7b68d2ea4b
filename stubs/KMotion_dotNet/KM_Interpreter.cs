// Stand-in for the G-code interpreter of the board maker's library (part of the KMotion_dotNet
// stand-in): runs a file line by line on its own thread, keeps the modal state, offsets and tool
// table, moves the simulated channels along G0/G1/G2/G3 at the programmed feed (or only reports
// the path in simulation), runs M-code actions and reports each line and one completion.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace KMotion_dotNet
{
    /// <summary>The G-code interpreter of one board.</summary>
    public class KM_Interpreter
    {
        /// <summary>Modal state, offsets, parameters and tool table. Lengths are in the current units.</summary>
        public class KM_Interpreter_SetupParams
        {
            internal readonly object Gate;
            internal bool Metric = true, Absolute = true;
            internal int Plane = 17, Motion, Origin = 1, Line = -1, ToolIdx, SelIdx;
            internal readonly double[] Par = new double[5400];
            internal readonly double[] OriginOff = new double[6], AxisOff = new double[6], Pos = new double[6];
            internal double Tlo, ToolX, ToolY, Feed, Speed;
            internal CANON_DIRECTION Dir;
            internal readonly List<double[]> Tools = new List<double[]>();   // slot, id, length, diameter, x, y (inches)

            internal KM_Interpreter_SetupParams(object gate) { Gate = gate; }

            private double Get(double[] a, int i) { lock (Gate) return a[i]; }
            private void Set(double[] a, int i, double v) { lock (Gate) a[i] = v; }

            public CANON_UNITS LengthUnits { get { lock (Gate) return Metric ? CANON_UNITS.CANON_UNITS_MM : CANON_UNITS.CANON_UNITS_INCHES; } }
            public DISTANCE_MODE DistanceMode { get { lock (Gate) return Absolute ? DISTANCE_MODE.MODE_ABSOLUTE : DISTANCE_MODE.MODE_INCREMENTAL; } }
            public int OriginIndex { get { lock (Gate) return Origin; } set { lock (Gate) Origin = value; } }
            public int CurrentToolSlot { get { lock (Gate) return ToolIdx; } set { lock (Gate) ToolIdx = value; } }
            public int SelectedToolSlot { get { lock (Gate) return SelIdx; } set { lock (Gate) SelIdx = value; } }
            public int CurrentLine { get { lock (Gate) return Line; } }
            public double FeedRate { get { lock (Gate) return Feed; } }
            public double SpindleSpeed { get { lock (Gate) return Speed; } set { lock (Gate) Speed = value; } }
            public CANON_DIRECTION SpindleDirection { get { lock (Gate) return Dir; } }
            public double ToolLengthOffset { get { lock (Gate) return Tlo; } set { lock (Gate) Tlo = value; } }
            public double ToolXOffset { get { lock (Gate) return ToolX; } set { lock (Gate) ToolX = value; } }
            public double ToolYOffset { get { lock (Gate) return ToolY; } set { lock (Gate) ToolY = value; } }
            public double X_OriginOffset { get { return Get(OriginOff, 0); } }
            public double Y_OriginOffset { get { return Get(OriginOff, 1); } }
            public double Z_OriginOffset { get { return Get(OriginOff, 2); } }
            public double A_OriginOffset { get { return Get(OriginOff, 3); } }
            public double B_OriginOffset { get { return Get(OriginOff, 4); } }
            public double C_OriginOffset { get { return Get(OriginOff, 5); } }
            public double X_AxisOffset { get { return Get(AxisOff, 0); } set { Set(AxisOff, 0, value); } }
            public double Y_AxisOffset { get { return Get(AxisOff, 1); } set { Set(AxisOff, 1, value); } }
            public double Z_AxisOffset { get { return Get(AxisOff, 2); } set { Set(AxisOff, 2, value); } }
            public double A_AxisOffset { get { return Get(AxisOff, 3); } set { Set(AxisOff, 3, value); } }
            public double B_AxisOffset { get { return Get(AxisOff, 4); } set { Set(AxisOff, 4, value); } }
            public double C_AxisOffset { get { return Get(AxisOff, 5); } set { Set(AxisOff, 5, value); } }
            public double X_AxisPosition { get { return Get(Pos, 0); } }
            public double Y_AxisPosition { get { return Get(Pos, 1); } }
            public double Z_AxisPosition { get { return Get(Pos, 2); } }

            public double GetParameter(int n) { return Get(Par, n); }
            public void SetParameter(int n, double v) { Set(Par, n, v); }

            public void GetTool(int index, ref int slot, ref int id, ref double len, ref double dia, ref double xo, ref double yo)
            {
                lock (Gate)
                {
                    double[] t = index >= 0 && index < Tools.Count ? Tools[index] : new double[6];
                    slot = (int)t[0]; id = (int)t[1]; len = t[2]; dia = t[3]; xo = t[4]; yo = t[5];
                }
            }

            public void SetTool(int index, int slot, int id, double len, double dia, double xo, double yo)
            {
                lock (Gate)
                {
                    while (Tools.Count <= index) Tools.Add(new double[6]);
                    Tools[index] = new double[] { slot, id, len, dia, xo, yo };
                }
            }

            internal int ToolIndexOfSlot(int slot)
            {
                for (int i = 0; i < Tools.Count; i++) if ((int)Tools[i][0] == slot) return i;
                return -1;
            }

            /// <summary>Loads fixture f's offsets and makes it the active work system.</summary>
            internal void UseFixture(int f)
            {
                for (int i = 0; i < 6; i++)
                {
                    double o = Par[5221 + (f - 1) * 20 + i];
                    Pos[i] += OriginOff[i] - o;
                    OriginOff[i] = o;
                }
                Origin = f;
                Par[5220] = f;
            }

            /// <summary>G20/G21: every length held in the old units is converted.</summary>
            internal void SetMetric(bool metric)
            {
                if (metric == Metric) return;
                double k = metric ? 25.4 : 1 / 25.4;
                for (int i = 0; i < 3; i++)
                {
                    OriginOff[i] *= k; AxisOff[i] *= k; Pos[i] *= k;
                    Par[5211 + i] *= k;
                    for (int f = 1; f <= 9; f++) Par[5221 + (f - 1) * 20 + i] *= k;
                }
                Tlo *= k; ToolX *= k; ToolY *= k; Feed *= k;
                Metric = metric;
            }
        }

        private readonly SimBoard _b;
        private readonly KM_CoordMotion _cm;
        private readonly KM_Interpreter_SetupParams _sp;
        private readonly double[][] _actions = new double[17][];      // type, p0..p4
        private readonly SortedSet<int> _varsKnown = new SortedSet<int>();
        private string _varsFile, _toolFile, _setupFile;
        private bool _setupMetric = true;
        private bool _running;
        private volatile bool _stop;
        private int _id;

        internal KM_Interpreter(SimBoard board, KM_CoordMotion cm)
        {
            _b = board;
            _cm = cm;
            _sp = new KM_Interpreter_SetupParams(board.Gate);
        }

        public event KMStatusHandler InterpreterStatusUpdated;
        public event KMCompletedHandler InterpreterCompleted;

        public KM_Interpreter_SetupParams SetupParams { get { return _sp; } }

        /// <summary>The parameter file ("number value" lines); setting it loads the parameters.</summary>
        public string VarsFile
        {
            get { return _varsFile; }
            set
            {
                _varsFile = value;
                lock (_b.Gate)
                {
                    try
                    {
                        foreach (string line in File.ReadAllLines(value))
                        {
                            string[] p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                            int n;
                            double v;
                            if (p.Length >= 2 && int.TryParse(p[0], out n) && n > 0 && n < _sp.Par.Length
                                && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                            {
                                _sp.Par[n] = v;
                                _varsKnown.Add(n);
                            }
                        }
                    }
                    catch (IOException) { }
                    ResetModal();
                }
            }
        }

        public string ToolFile { get { return _toolFile; } set { _toolFile = value; } }

        /// <summary>A setup file: its G20/G21 gives the units the interpreter starts in.</summary>
        public string SetupFile
        {
            get { return _setupFile; }
            set
            {
                _setupFile = value;
                string text = File.Exists(value) ? File.ReadAllText(value).ToUpperInvariant() : "";
                lock (_b.Gate)
                {
                    _setupMetric = !text.Contains("G20");
                    ResetModal();
                }
            }
        }

        /// <summary>Setting true (re)reads the tool table from ToolFile.</summary>
        public bool ReadToolFile
        {
            set
            {
                if (!value || !File.Exists(_toolFile)) return;
                string[] lines = File.ReadAllLines(_toolFile);
                lock (_b.Gate)
                {
                    _sp.Tools.Clear();
                    int i = 0;
                    while (i < lines.Length && lines[i].Trim().Length > 0) i++;   // header up to the first blank line
                    for (; i < lines.Length; i++)
                    {
                        int q = lines[i].IndexOf('"');
                        string[] p = (q >= 0 ? lines[i].Substring(0, q) : lines[i]).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        double[] row = new double[6];
                        int k = 0;
                        while (k < p.Length && k < 6 && double.TryParse(p[k], NumberStyles.Float, CultureInfo.InvariantCulture, out row[k])) k++;
                        if (k >= 4) _sp.Tools.Add(row);
                    }
                }
            }
        }

        public void SetMcodeAction(int index, MCODE_TYPE type, double p0, double p1, double p2, double p3, double p4, string file)
        {
            if (index < 0 || index >= _actions.Length) return;
            lock (_b.Gate) _actions[index] = new double[] { (double)type, p0, p1, p2, p3, p4 };
        }

        // ---- resume (run from a line): moves made before the first line of a job ----
        public int ResumeSafeRelAbs { get; set; }
        public double ResumeSafeZ { get; set; }
        public bool ResumeMoveToSafeZ { get; set; }
        public bool ResumeTraverseXY { get; set; }
        public double ResumeTraverseSafeX { get; set; }
        public double ResumeTraverseSafeY { get; set; }
        public bool ResumeSafeStartSpindle { get; set; }
        public int ResumeSafeSpindleCWCCW { get; set; }
        public bool ResumeDoSafeFeedZ { get; set; }
        public double ResumeFeedSafeZ { get; set; }
        public double ResumeZFeedRate { get; set; }
        public bool ResumeRestoreFeedRate { get; set; }
        public double ResumeFeedRate { get; set; }
        public bool CanResume { get; set; }

        public double UserUnitsToInches(double v)
        {
            lock (_b.Gate) return _sp.Metric ? v / 25.4 : v;
        }

        /// <summary>Work position (current units) of the machine as the channels stand now.</summary>
        public void ReadCurInterpreterPosition(ref double x, ref double y, ref double z, ref double a, ref double b, ref double c)
        {
            double[] w = new double[6];
            lock (_b.Gate) MachineToWork(w);
            x = w[0]; y = w[1]; z = w[2]; a = w[3]; b = w[4]; c = w[5];
        }

        private void MachineToWork(double[] w)
        {
            for (int i = 0; i < 6; i++)
            {
                int ch = _cm.AxisChannel[i];
                if (ch < 0) { w[i] = _sp.Pos[i]; continue; }
                double user = _b.Pos[ch] / _cm.MotionParams.CountsPerInch(i) * (_sp.Metric ? 25.4 : 1.0);
                w[i] = user - _sp.OriginOff[i] - _sp.AxisOff[i] - (i == 2 ? _sp.Tlo : 0);
            }
        }

        private double[] Absolute(double[] w)
        {
            double k = _sp.Metric ? 1 / 25.4 : 1.0;
            double[] a = new double[6];
            for (int i = 0; i < 6; i++) a[i] = (w[i] + _sp.OriginOff[i] + _sp.AxisOff[i]) * k;
            return a;
        }

        public void InitializeInterpreter()
        {
            lock (_b.Gate) ResetModal();
        }

        private void ResetModal()
        {
            _sp.Metric = _setupMetric;
            _sp.Absolute = true;
            _sp.Plane = 17;
            _sp.Motion = 0;
            _sp.Feed = 0;
            _sp.Dir = CANON_DIRECTION.CANON_STOPPED;
            _sp.Tlo = _sp.ToolX = _sp.ToolY = 0;
            _sp.ToolIdx = _sp.SelIdx = 0;
            _sp.Line = -1;
            for (int i = 0; i < 6; i++) _sp.AxisOff[i] = _sp.Par[5211 + i];
            int f = (int)_sp.Par[5220];
            _sp.UseFixture(f >= 1 && f <= 9 ? f : 1);
            MachineToWork(_sp.Pos);
        }

        public void ChangeFixtureNumber(int f)
        {
            if (f < 1 || f > 9) return;
            lock (_b.Gate) _sp.UseFixture(f);
        }

        public void SetOrigin(int f, double x, double y, double z, double a, double b, double c)
        {
            if (f < 1 || f > 9) return;
            double[] v = { x, y, z, a, b, c };
            lock (_b.Gate)
            {
                for (int i = 0; i < 6; i++)
                {
                    _sp.Par[5221 + (f - 1) * 20 + i] = v[i];
                    _varsKnown.Add(5221 + (f - 1) * 20 + i);
                }
            }
        }

        /// <summary>Writes the parameters back to VarsFile.</summary>
        public void SaveVars()
        {
            StringBuilder sb = new StringBuilder();
            lock (_b.Gate)
            {
                for (int i = 0; i < 6; i++) _varsKnown.Add(5211 + i);
                _varsKnown.Add(5220);
                foreach (int n in _varsKnown)
                    sb.Append(n.ToString(CultureInfo.InvariantCulture)).Append('\t')
                      .Append(_sp.Par[n].ToString("F6", CultureInfo.InvariantCulture)).Append("\r\n");
            }
            File.WriteAllText(_varsFile, sb.ToString());
        }

        /// <summary>Runs action index (0-10 = M0-M9,S; 11 = INIT; 12-16 = macros) without waiting for it.</summary>
        public int InvokeAction(int index, bool flushBeforeUnbufferedOperation)
        {
            return RunAction(index, false) ? 0 : 1;
        }

        // Set Bit / Set Two Bits act directly; program actions start the machine's program on
        // thread P0 (and the Wait kinds wait for it); Wait Bit waits for bit P0 to equal P1.
        private bool RunAction(int index, bool wait)
        {
            double[] a;
            lock (_b.Gate)
            {
                a = index >= 0 && index < _actions.Length ? _actions[index] : null;
                if (a == null) return true;
                switch ((MCODE_TYPE)(int)a[0])
                {
                    case MCODE_TYPE.M_Action_Setbit:
                        SetBit(a[1], a[2]);
                        return true;
                    case MCODE_TYPE.M_Action_SetTwoBits:
                        SetBit(a[1], a[2]);
                        SetBit(a[3], a[4]);
                        return true;
                    case MCODE_TYPE.M_Action_Program:
                    case MCODE_TYPE.M_Action_Program_wait:
                    case MCODE_TYPE.M_Action_Program_wait_sync:
                        if (a[1] < 1 || a[1] > 7) return true;
                        _b.Start((int)a[1], new MachineProgram(index));
                        if (a[0] == (double)MCODE_TYPE.M_Action_Program) wait = false;
                        break;
                    case MCODE_TYPE.M_Action_Waitbit:
                        if (a[1] < 0 || a[1] >= _b.Bits.Length) return true;
                        break;
                    default:
                        return true;
                }
            }
            while (wait)
            {
                if (_stop || _cm.Aborted || _cm.Halted) return false;
                lock (_b.Gate)
                {
                    if (a[0] == (double)MCODE_TYPE.M_Action_Waitbit ? _b.Bits[(int)a[1]] == (a[2] != 0) : _b.Threads[(int)a[1]] == null)
                        return true;
                }
                Thread.Sleep(SimBoard.TickMs);
            }
            return true;
        }

        private void SetBit(double bit, double state)
        {
            if (bit >= 0 && bit < _b.Bits.Length) _b.Bits[(int)bit] = state != 0;
        }

        /// <summary>Starts running file from line start to end (inclusive, -1 = to the end);
        /// 0 = started. restart 1 starts from a fresh modal state.</summary>
        public int Interpret(string file, int start, int end, int restart)
        {
            string[] lines;
            try { lines = File.ReadAllLines(file); }
            catch (Exception) { return 1; }
            bool sim = _cm.IsSimulation, fresh = restart != 0 || !(sim && start > 0);
            lock (_b.Gate)
            {
                if (_running) return 2;
                _running = true;
                _stop = false;
                if (restart != 0) ResetModal();
                else if (fresh) MachineToWork(_sp.Pos);
            }
            new Thread(delegate() { Run(lines, Math.Max(0, start), end, sim, fresh); }) { IsBackground = true, Name = "KM_Interpreter" }.Start();
            return 0;
        }

        /// <summary>Stops a running interpretation (one completion, status 1005).</summary>
        public void Abort()
        {
            _cm.Aborted = true;
            _stop = true;
        }

        public void Halt()
        {
            _cm.Halted = true;
            _stop = true;
        }

        private bool Stopped { get { return _stop || _cm.Aborted || _cm.Halted; } }

        // fresh: the run starts where the machine stands (a resumed preview continues its own path).
        private void Run(string[] lines, int start, int end, bool sim, bool fresh)
        {
            int last = end >= 0 ? Math.Min(end, lines.Length - 1) : lines.Length - 1;
            int seqBase = Math.Max(0, start - 1);
            int status = 0, next = last + 1, i = start;
            string err = "";
            try
            {
                if (!sim && CanResume && !Resume()) i = -1;
                if (i >= 0 && fresh)
                {
                    double[] here;
                    lock (_b.Gate) here = Absolute(_sp.Pos);
                    _cm.RaiseTraverse(here[0], here[1], here[2], start - seqBase + 1);
                }
                for (; i >= 0 && i <= last; i++)
                {
                    if (Stopped) break;
                    lock (_b.Gate) _sp.Line = i;
                    KMStatusHandler h = InterpreterStatusUpdated;
                    if (h != null) h(i, lines[i]);
                    int flow;
                    string e = Execute(lines[i], i - seqBase + 1, sim, out flow);
                    if (Stopped) break;                              // the line did not finish
                    if (e != null) { status = 1; err = e; next = i; break; }
                    if (flow == 1) { next = i + 1; break; }
                    if (flow == 2) { next = lines.Length; break; }
                }
            }
            catch (Exception ex)
            {
                status = 1;
                err = ex.Message;
                next = i;
            }
            if (status == 0 && Stopped && i <= last)
            {
                status = 1005;
                err = "GCode Aborted";
                next = Math.Max(i, start);
            }
            lock (_b.Gate)
            {
                for (int ch = 0; ch < SimBoard.Channels; ch++) _b.CoordBusy[ch] = false;
                _running = false;
            }
            KMCompletedHandler done = InterpreterCompleted;
            if (done != null) done(status, next, Math.Max(0, next - seqBase), err);
        }

        // The moves of a run from a line, in work coordinates: safe Z, XY over the start, spindle,
        // feed down to the start Z, then the job's feed rate.
        private bool Resume()
        {
            CanResume = false;
            double[] p;
            lock (_b.Gate) p = (double[])_sp.Pos.Clone();
            if (ResumeMoveToSafeZ)
            {
                p[2] = ResumeSafeRelAbs == 1 ? ResumeSafeZ : p[2] + ResumeSafeZ;
                if (!Straight(p, true, 0, 0, false)) return false;
            }
            if (ResumeTraverseXY)
            {
                p[0] = ResumeTraverseSafeX;
                p[1] = ResumeTraverseSafeY;
                if (!Straight(p, true, 0, 0, false)) return false;
            }
            if (ResumeSafeStartSpindle)
            {
                lock (_b.Gate) _sp.Dir = ResumeSafeSpindleCWCCW == 1 ? CANON_DIRECTION.CANON_COUNTERCLOCKWISE : CANON_DIRECTION.CANON_CLOCKWISE;
                if (!RunAction(ResumeSafeSpindleCWCCW == 1 ? 4 : 3, true)) return false;
            }
            if (ResumeDoSafeFeedZ)
            {
                p[2] = ResumeFeedSafeZ;
                if (!Straight(p, false, ResumeZFeedRate, 0, false)) return false;
            }
            if (ResumeRestoreFeedRate) lock (_b.Gate) _sp.Feed = ResumeFeedRate;
            return true;
        }

        private struct Word
        {
            public char L;
            public double V;
        }

        private static List<Word> Parse(string line, out string err)
        {
            err = null;
            List<Word> words = new List<Word>();
            StringBuilder sb = new StringBuilder();
            bool paren = false;
            foreach (char ch in line)
            {
                if (paren) { paren = ch != ')'; continue; }
                if (ch == '(') { paren = true; continue; }
                if (ch == ';') break;
                if (!char.IsWhiteSpace(ch)) sb.Append(char.ToUpperInvariant(ch));
            }
            string s = sb.ToString();
            if (s.StartsWith("%") || s.StartsWith("/")) return words;
            int i = 0;
            while (i < s.Length)
            {
                char l = s[i++];
                int j = i;
                while (j < s.Length && (char.IsDigit(s[j]) || s[j] == '.' || ((s[j] == '-' || s[j] == '+') && j == i))) j++;
                double v;
                if (l < 'A' || l > 'Z' || !double.TryParse(s.Substring(i, j - i), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                {
                    err = "Bad word near \"" + s.Substring(i - 1) + "\"";
                    return words;
                }
                words.Add(new Word { L = l, V = v });
                i = j;
            }
            return words;
        }

        private const string AxisLetters = "XYZABC";

        // Executes one line. flow: 0 go on, 1 program pause (M0/M1 without an action), 2 program end.
        private string Execute(string line, int seq, bool sim, out int flow)
        {
            flow = 0;
            string err;
            List<Word> words = Parse(line, out err);
            if (err != null) return err;
            double?[] ax = new double?[6];
            double? f = null, s = null, t = null, h = null, p = null, r = null;
            double[] ijk = new double[3];
            bool haveIjk = false;
            List<int> g = new List<int>(), m = new List<int>();
            foreach (Word w in words)
            {
                int k = AxisLetters.IndexOf(w.L);
                if (k >= 0) { ax[k] = w.V; continue; }
                switch (w.L)
                {
                    case 'F': f = w.V; break;
                    case 'S': s = w.V; break;
                    case 'T': t = w.V; break;
                    case 'H': h = w.V; break;
                    case 'P': p = w.V; break;
                    case 'R': r = w.V; break;
                    case 'N': break;
                    case 'I': case 'J': case 'K': ijk[w.L - 'I'] = w.V; haveIjk = true; break;
                    case 'M': m.Add((int)Math.Round(w.V)); break;
                    case 'G': g.Add((int)Math.Round(w.V * 10)); break;
                    default: return "Unsupported word: " + w.L;
                }
            }
            // Any G code outside the short list below and G54–G59.3 ends the line with an
            // "Unsupported G code" error in this stub, so a program using G28 or a canned drilling
            // cycle (G81–G89) stops there; RS274NGC G-code defines those codes.
            foreach (int g10 in g)
                if (Array.IndexOf(KnownG, g10) < 0 && !(g10 >= 540 && g10 <= 590 && g10 % 10 == 0) && !(g10 >= 591 && g10 <= 593))
                    return "Unsupported G code: G" + (g10 / 10.0).ToString(CultureInfo.InvariantCulture);
            lock (_b.Gate)
            {
                foreach (int g10 in g)
                {
                    if (g10 == 170 || g10 == 180 || g10 == 190) _sp.Plane = g10 / 10;
                    else if (g10 == 200 || g10 == 210) _sp.SetMetric(g10 == 210);
                    else if (g10 == 900 || g10 == 910) _sp.Absolute = g10 == 900;
                    else if (g10 >= 540 && g10 <= 590 && g10 % 10 == 0) _sp.UseFixture(g10 / 10 - 53);
                    else if (g10 >= 591 && g10 <= 593) _sp.UseFixture(g10 - 584);
                    else if (g10 <= 30 && g10 % 10 == 0) _sp.Motion = g10 / 10;
                }
                if (f.HasValue) _sp.Feed = f.Value;
                if (s.HasValue) _sp.Speed = s.Value;
                if (t.HasValue) _sp.SelIdx = _sp.ToolIndexOfSlot((int)t.Value);
                if (m.Contains(6)) _sp.ToolIdx = _sp.SelIdx;
                if (g.Contains(430)) SetTlo(h.HasValue ? (int)h.Value : -1);
                if (g.Contains(490)) SetTlo(-2);
                if (m.Contains(3)) _sp.Dir = CANON_DIRECTION.CANON_CLOCKWISE;
                if (m.Contains(4)) _sp.Dir = CANON_DIRECTION.CANON_COUNTERCLOCKWISE;
                if (m.Contains(5)) _sp.Dir = CANON_DIRECTION.CANON_STOPPED;
                if (g.Contains(921))
                {
                    for (int i = 0; i < 6; i++) { _sp.Pos[i] += _sp.AxisOff[i]; _sp.AxisOff[i] = 0; _sp.Par[5211 + i] = 0; }
                }
                if (g.Contains(920))
                {
                    for (int i = 0; i < 6; i++)
                    {
                        if (!ax[i].HasValue) continue;
                        _sp.AxisOff[i] += _sp.Pos[i] - ax[i].Value;
                        _sp.Par[5211 + i] = _sp.AxisOff[i];
                        _sp.Pos[i] = ax[i].Value;
                    }
                }
            }

            // actions: S, M6, spindle and coolant, dwell, then the move, then program stops
            if (!sim)
            {
                if (s.HasValue && !RunAction(10, true)) return null;
                foreach (int code in new[] { 6, 3, 4, 5, 7, 8, 9 })
                    if (m.Contains(code) && !RunAction(code, true)) return null;
                if (g.Contains(40) && p.HasValue && !Dwell(p.Value)) return null;
            }
            if (Array.Exists(ax, v => v.HasValue) && !g.Contains(920))
            {
                string e = Move(ax, ijk, haveIjk, r, seq, sim);
                if (e != null) return e;
            }
            foreach (int code in new[] { 0, 1 })
            {
                if (!m.Contains(code)) continue;
                double[] a;
                lock (_b.Gate) a = _actions[code];
                if (a == null || a[0] == 0) { flow = 1; return null; }
                if (!sim) RunAction(code, true);
            }
            if (m.Contains(2) || m.Contains(30)) flow = 2;
            return null;
        }

        // G codes understood besides G54-G59.3 (G x 10): motion, dwell, planes, units, G43/G49,
        // G90/G91, G92/G92.1, and modes without effect on the simulation (G40, G61, G64, G80, G94, G98, G99).
        private static readonly int[] KnownG = { 0, 10, 20, 30, 40, 170, 180, 190, 200, 210, 400, 430, 490, 610, 640, 800, 900, 910, 920, 921, 940, 980, 990 };

        // G43 with tool slot H (-1 = the current tool), or -2 = G49 (no length offset).
        private void SetTlo(int hSlot)
        {
            int idx = hSlot == -2 ? -1 : hSlot >= 0 ? _sp.ToolIndexOfSlot(hSlot) : _sp.ToolIdx;
            double len = idx >= 0 && idx < _sp.Tools.Count ? _sp.Tools[idx][2] : 0;
            double tlo = len * (_sp.Metric ? 25.4 : 1.0);
            _sp.Pos[2] += _sp.Tlo - tlo;
            _sp.Tlo = tlo;
        }

        private bool Dwell(double secs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < secs)
            {
                if (Stopped) return false;
                Thread.Sleep(SimBoard.TickMs);
            }
            return true;
        }

        // One G0/G1/G2/G3 block: reports the path and (unless simulating) drives the machine.
        private string Move(double?[] ax, double[] ijk, bool haveIjk, double? r, int seq, bool sim)
        {
            double[] from, to = new double[6];
            int motion, plane;
            double feed;
            lock (_b.Gate)
            {
                from = (double[])_sp.Pos.Clone();
                for (int i = 0; i < 6; i++)
                    to[i] = !ax[i].HasValue ? from[i] : _sp.Absolute ? ax[i].Value : from[i] + ax[i].Value;
                motion = _sp.Motion;
                plane = _sp.Plane;
                feed = _sp.Feed;
            }
            if (motion != 0 && feed <= 0) return "Feed rate is zero — program an F word before a feed move.";
            if (motion <= 1) return Straight(to, motion == 0, feed, seq, sim) ? null : "";

            // arc in its plane: a, b = the plane's axes in the RS274 sense, c = the helix axis
            int ia = plane == 17 ? 0 : plane == 18 ? 2 : 1, ib = plane == 17 ? 1 : plane == 18 ? 0 : 2, ic = 3 - ia - ib;
            bool ccw = motion == 3;
            double ca, cb;
            double da = to[ia] - from[ia], db = to[ib] - from[ib];
            if (haveIjk)
            {
                ca = from[ia] + ijk[ia];
                cb = from[ib] + ijk[ib];
            }
            else if (r.HasValue)
            {
                double d = Math.Sqrt(da * da + db * db), rr = Math.Abs(r.Value);
                if (d < 1e-9 || rr < d / 2 - 1e-7) return "Arc radius too small to reach the end point.";
                double hh = Math.Sqrt(Math.Max(0, rr * rr - d * d / 4)), side = (ccw ? 1 : -1) * (r.Value > 0 ? 1 : -1);
                ca = from[ia] + da / 2 - side * hh * db / d;
                cb = from[ib] + db / 2 + side * hh * da / d;
            }
            else return "Arc without I/J/K or R.";
            // The radius is taken from the start point only, and the end point is not checked
            // against it, so an I/J/K arc whose end lies off that circle runs here without an
            // error. An RS274NGC interpreter reports an error when the radius to the end differs
            // from the radius to the start.
            double radius = Math.Sqrt(Math.Pow(from[ia] - ca, 2) + Math.Pow(from[ib] - cb, 2));
            double a0 = Math.Atan2(from[ib] - cb, from[ia] - ca), a1 = Math.Atan2(to[ib] - cb, to[ia] - ca);
            double sweep = a1 - a0;
            bool full = Math.Abs(da) < 1e-9 && Math.Abs(db) < 1e-9;
            if (ccw) { while (sweep <= 1e-9) sweep += 2 * Math.PI; }
            else { while (sweep >= -1e-9) sweep -= 2 * Math.PI; }
            double len = Math.Sqrt(Math.Pow(radius * sweep, 2) + Math.Pow(to[ic] - from[ic], 2));

            double[] s, e, c = new double[6];
            lock (_b.Gate)
            {
                s = Absolute(from);
                e = Absolute(to);
                c[ia] = ca; c[ib] = cb;
                c = Absolute(c);
            }
            double feedIps = Ips(feed);
            // plane codes as the host reads them: 1 = XY, 2 = YZ, 3 = XZ (first X, second Z)
            int id = ++_id;
            if (plane == 17) _cm.RaiseArc(full, feedIps, 1, e[0], e[1], c[0], c[1], ccw ? 1 : -1, e[2], s[0], s[1], s[2], seq, id);
            else if (plane == 19) _cm.RaiseArc(full, feedIps, 2, e[1], e[2], c[1], c[2], ccw ? 1 : -1, e[0], s[1], s[2], s[0], seq, id);
            else _cm.RaiseArc(full, feedIps, 3, e[0], e[2], c[0], c[2], ccw ? -1 : 1, e[1], s[0], s[2], s[1], seq, id);

            Func<double, double[]> path = delegate(double u)
            {
                double[] q = new double[6];
                for (int i = 0; i < 6; i++) q[i] = from[i] + (to[i] - from[i]) * u;
                double ang = a0 + sweep * u;
                q[ia] = ca + radius * Math.Cos(ang);
                q[ib] = cb + radius * Math.Sin(ang);
                if (u >= 1) { q[ia] = to[ia]; q[ib] = to[ib]; }
                return q;
            };
            return sim || Drive(path, len / (feed / 60.0), false) ? Done(to) : "";
        }

        private double Ips(double feedPerMin)
        {
            lock (_b.Gate) return (_sp.Metric ? feedPerMin / 25.4 : feedPerMin) / 60.0;
        }

        private string Done(double[] to)
        {
            lock (_b.Gate) Array.Copy(to, _sp.Pos, 6);
            return null;
        }

        // A straight move (rapid at each axis' maximum speed, or at feed); false when stopped.
        private bool Straight(double[] to, bool rapid, double feed, int seq, bool sim)
        {
            double[] from, e;
            double secs = 0, len = 0, k;
            lock (_b.Gate)
            {
                from = (double[])_sp.Pos.Clone();
                e = Absolute(to);
                k = _sp.Metric ? 1 / 25.4 : 1.0;
                for (int i = 0; i < 6; i++)
                {
                    double d = to[i] - from[i];
                    if (i < 3) len += d * d;
                    double vmax = _cm.MotionParams.MaxVel(i);
                    if (rapid && vmax > 0) secs = Math.Max(secs, Math.Abs(d) * k / vmax);
                }
            }
            len = Math.Sqrt(len);
            if (!rapid) secs = len / (feed / 60.0);
            if (seq > 0)
            {
                if (rapid) _cm.RaiseTraverse(e[0], e[1], e[2], seq);
                else _cm.RaiseFeed(Ips(feed), e[0], e[1], e[2], seq, ++_id);
            }
            Func<double, double[]> path = delegate(double u)
            {
                double[] q = new double[6];
                for (int i = 0; i < 6; i++) q[i] = u >= 1 ? to[i] : from[i] + (to[i] - from[i]) * u;
                return q;
            };
            if (!sim && !Drive(path, secs, rapid)) return false;
            Done(to);
            return true;
        }

        // Drives the machine along path(u), u 0..1, taking secs at 100 % override. Feed hold
        // pauses it (a signed SetFROTemp scrubs along the move while held); halt/abort stop it.
        private bool Drive(Func<double, double[]> path, double secs, bool rapid)
        {
            lock (_b.Gate)
                for (int i = 0; i < 6; i++) if (_cm.AxisChannel[i] >= 0) _b.CoordBusy[_cm.AxisChannel[i]] = true;
            Stopwatch sw = Stopwatch.StartNew();
            double last = 0, u = 0;
            while (u < 1)
            {
                if (Stopped) return false;
                Thread.Sleep(SimBoard.TickMs);
                double now = sw.Elapsed.TotalSeconds, dt = now - last;
                last = now;
                lock (_b.Gate)
                {
                    double rate = _b.StopState > 0 ? _b.FroTemp : rapid ? _cm.FeedRateRapidOverride : _cm.FeedRateOverride;
                    u = secs <= 1e-9 ? 1 : Math.Max(0, Math.Min(1, u + dt * rate / secs));
                    double[] w = path(u);
                    double k = _sp.Metric ? 1 / 25.4 : 1.0;
                    for (int i = 0; i < 6; i++)
                    {
                        int ch = _cm.AxisChannel[i];
                        if (ch < 0 || !_b.Enabled[ch]) continue;
                        double user = w[i] + _sp.OriginOff[i] + _sp.AxisOff[i] + (i == 2 ? _sp.Tlo : 0);
                        _b.Pos[ch] = user * k * _cm.MotionParams.CountsPerInch(i);
                    }
                    Array.Copy(w, _sp.Pos, 6);
                }
            }
            lock (_b.Gate)
                for (int ch = 0; ch < SimBoard.Channels; ch++) _b.CoordBusy[ch] = false;
            return true;
        }
    }
}
