// Stand-in for the board maker's .NET library KMotion_dotNet (which cannot be had here) and for
// the one motion board it talks to. Written from the callers in src/KflopController.cs; the
// board is simulated in SimBoard.cs, the G-code interpreter in KM_Interpreter.cs.
using System;

namespace KMotion_dotNet
{
    /// <summary>Result of asking for the board's lock.</summary>
    public enum KMOTION_TOKEN { KMOTION_LOCKED, KMOTION_IN_USE, KMOTION_NOT_CONNECTED }

    /// <summary>The interpreter's length units.</summary>
    public enum CANON_UNITS { CANON_UNITS_INCHES, CANON_UNITS_MM }

    /// <summary>G90 / G91.</summary>
    public enum DISTANCE_MODE { MODE_ABSOLUTE, MODE_INCREMENTAL }

    /// <summary>Spindle direction as the interpreter last set it.</summary>
    public enum CANON_DIRECTION { CANON_STOPPED, CANON_CLOCKWISE, CANON_COUNTERCLOCKWISE }

    /// <summary>What an M-code / button action does (same order as the program's action type names).</summary>
    public enum MCODE_TYPE
    {
        M_Action_None, M_Action_Setbit, M_Action_SetTwoBits, M_Action_DAC, M_Action_Program,
        M_Action_Program_wait, M_Action_Program_wait_sync, M_Action_Program_PC, M_Action_Callback, M_Action_Waitbit
    }

    /// <summary>Board console error text.</summary>
    public delegate void KMConsoleHandler(string message);
    /// <summary>The interpreter reached a line (0-based).</summary>
    public delegate void KMStatusHandler(int lineno, string msg);
    /// <summary>An interpretation ended: status 0 = normal, 1005 = halted/aborted; lineno = next line to run.</summary>
    public delegate void KMCompletedHandler(int status, int lineno, int sequence, string err);
    /// <summary>A rapid to an absolute point (inches).</summary>
    public delegate void KMTraverseHandler(double x, double y, double z, int sequence);
    /// <summary>A feed move to an absolute point (inches) at feed in/s.</summary>
    public delegate void KMFeedHandler(double feedRate, double x, double y, double z, int sequence, int id);
    /// <summary>An arc feed (inches, in/s); rotation &gt; 0 = counter-clockwise in the first/second plane.</summary>
    public delegate void KMArcHandler(bool zeroLenFullCircle, double feedRate, int plane, double firstEnd, double secondEnd,
        double firstAxis, double secondAxis, int rotation, double axisEnd, double firstStart, double secondStart,
        double axisStart, int sequence, int id);

    /// <summary>An error from the library, with the cause as the inner exception.</summary>
    public class DMException : Exception
    {
        public DMException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>The physical side of the simulated machine that a real one has built in: which
    /// boards are plugged in and where the tool touches the probe plate.</summary>
    public static class Simulation
    {
        /// <summary>Boards on the simulated USB bus (0 = none plugged in).</summary>
        public static int BoardCount = 1;

        /// <summary>Machine Z (mm) at which the tool touches the probe plate; NaN = no plate.</summary>
        public static double ProbeContactZmm = -25.0;

        /// <summary>The USB location of board i.</summary>
        public static int BoardId(int i) { return 0x00A1B2 + 0x100 * i; }
    }

    /// <summary>One snapshot of the board's main status.</summary>
    public class KM_MainStatus
    {
        private readonly int _enabledMask;

        internal KM_MainStatus(int enabledMask, int stopState, int threadActive, int outputs, int inputs)
        {
            _enabledMask = enabledMask;
            StopImmediateState = stopState;
            ThreadActive = threadActive;
            KanalogBitsStateOutputs = outputs;
            KanalogBitsStateInputs = inputs;
        }

        public int StopImmediateState { get; private set; }
        public int ThreadActive { get; private set; }
        public int KanalogBitsStateOutputs { get; private set; }
        public int KanalogBitsStateInputs { get; private set; }

        public int GetAxisEnabled(int channel)
        {
            return channel >= 0 && channel < 32 ? (_enabledMask >> channel) & 1 : 0;
        }
    }

    /// <summary>Trajectory planner and axis parameters (inches, seconds).</summary>
    public class KM_MotionParams
    {
        public double BreakAngle { get; set; }
        public double CollinearTolerance { get; set; }
        public double CornerTolerance { get; set; }
        public double FacetAngle { get; set; }
        public double TPLookahead { get; set; }
        public double CountsPerInchX { get; set; }
        public double CountsPerInchY { get; set; }
        public double CountsPerInchZ { get; set; }
        public double CountsPerInchA { get; set; }
        public double CountsPerInchB { get; set; }
        public double CountsPerInchC { get; set; }
        public double MaxVelX { get; set; }
        public double MaxVelY { get; set; }
        public double MaxVelZ { get; set; }
        public double MaxVelA { get; set; }
        public double MaxVelB { get; set; }
        public double MaxVelC { get; set; }
        public double MaxAccelX { get; set; }
        public double MaxAccelY { get; set; }
        public double MaxAccelZ { get; set; }
        public double MaxAccelA { get; set; }
        public double MaxAccelB { get; set; }
        public double MaxAccelC { get; set; }
        public double RadiusA { get; set; }
        public double RadiusB { get; set; }
        public double RadiusC { get; set; }
        public bool ArcsToSegs { get; set; }
        public bool DoRapidsAsFeeds { get; set; }
        public bool DegreesA { get; set; }
        public bool DegreesB { get; set; }
        public bool DegreesC { get; set; }

        internal double CountsPerInch(int axis)
        {
            double[] v = { CountsPerInchX, CountsPerInchY, CountsPerInchZ, CountsPerInchA, CountsPerInchB, CountsPerInchC };
            return v[axis] > 0 ? v[axis] : 1.0;
        }

        internal double MaxVel(int axis)
        {
            double[] v = { MaxVelX, MaxVelY, MaxVelZ, MaxVelA, MaxVelB, MaxVelC };
            return v[axis];
        }
    }

    /// <summary>The connection to one board: console, status, programs on its threads.</summary>
    public class KM_Controller : IDisposable
    {
        private readonly int[] _boards;
        private readonly int _id;
        private readonly SimBoard _board;
        private readonly KM_CoordMotion _cm;

        public event KMConsoleHandler ErrorReceived;

        /// <summary>Binds to boardId (0 = the first board found).</summary>
        public KM_Controller(int boardId, bool useUsbLocation)
        {
            _boards = new int[Math.Max(0, Simulation.BoardCount)];
            for (int i = 0; i < _boards.Length; i++) _boards[i] = Simulation.BoardId(i);
            _id = boardId != 0 ? boardId : (_boards.Length > 0 ? _boards[0] : 0);
            _board = new SimBoard();
            _board.Error = delegate(string msg)
            {
                KMConsoleHandler h = ErrorReceived;
                if (h != null) h(msg);
            };
            _cm = new KM_CoordMotion(_board);
        }

        private bool Present { get { return _id != 0 && Array.IndexOf(_boards, _id) >= 0; } }

        private void Check()
        {
            if (!Present)
                throw new DMException("KMotion error", new InvalidOperationException("Board 0x" + _id.ToString("X") + " is not connected."));
        }

        public int[] GetBoards(out int count)
        {
            count = _boards.Length;
            return (int[])_boards.Clone();
        }

        public KM_CoordMotion CoordMotion { get { return _cm; } }

        public KMOTION_TOKEN WaitToken(int timeoutMs)
        {
            return Present ? KMOTION_TOKEN.KMOTION_LOCKED : KMOTION_TOKEN.KMOTION_NOT_CONNECTED;
        }

        /// <summary>The simulated board serves this one host only, so no other client waits for the token.</summary>
        public void ReleaseToken() { }

        public KM_MainStatus GetStatus(bool lockToken)
        {
            Check();
            return _board.Status();
        }

        public int GetUSBLocation()
        {
            Check();
            return _id;
        }

        /// <summary>Sends one console command (no reply).</summary>
        public void WriteLine(string cmd)
        {
            Check();
            _board.Console(cmd);
        }

        /// <summary>Sends one console command and returns its reply line ("" when it has none).</summary>
        public string WriteLineReadLine(string cmd)
        {
            Check();
            return _board.Console(cmd);
        }

        public void KillProgramThreads(params int[] threads)
        {
            Check();
            _board.Kill(threads);
        }

        /// <summary>Loads and starts a C program on a board thread (1..7).</summary>
        public void ExecuteProgram(int thread, string cFile, bool wait)
        {
            Check();
            _board.Execute(thread, cFile);
        }

        public void Feedhold()
        {
            Check();
            _board.Console("StopImmediate0");
        }

        public void ResumeFeedhold()
        {
            Check();
            _board.Console("StopImmediate1");
        }

        public void Dispose()
        {
            _cm.Interpreter.Abort();
            _board.Dispose();
        }
    }

    /// <summary>Coordinated motion: axis map, planner parameters, overrides and the path callbacks.</summary>
    public class KM_CoordMotion
    {
        internal readonly SimBoard Board;
        internal readonly int[] AxisChannel = { -1, -1, -1, -1, -1, -1 };
        internal volatile bool Aborted, Halted;
        private readonly KM_Interpreter _interp;
        private readonly KM_MotionParams _mp = new KM_MotionParams();

        internal KM_CoordMotion(SimBoard board)
        {
            Board = board;
            board.Coord = this;
            FeedRateOverride = 1.0;
            FeedRateRapidOverride = 1.0;
            SpindleRateOverride = 1.0;
            HardwareFRORange = 1.0;
            _interp = new KM_Interpreter(board, this);
        }

        public KM_Interpreter Interpreter { get { return _interp; } }
        public KM_MotionParams MotionParams { get { return _mp; } }
        public double HardwareFRORange { get; set; }
        public bool IsSimulation { get; set; }
        public double FeedRateOverride { get; set; }
        public double FeedRateRapidOverride { get; set; }
        public double SpindleRateOverride { get; set; }

        public event KMTraverseHandler CoordMotionStraightTraverse;
        public event KMFeedHandler CoordMotionStraightFeed;
        public event KMArcHandler CoordMotionArcFeed;

        /// <summary>Board channel of each axis X..C (-1 = not used).</summary>
        public void SetAxisDefinitions(int x, int y, int z, int a, int b, int c)
        {
            lock (Board.Gate)
            {
                int[] v = { x, y, z, a, b, c };
                for (int i = 0; i < 6; i++) AxisChannel[i] = v[i] >= 0 && v[i] < SimBoard.Channels ? v[i] : -1;
            }
        }

        public void ClearAbort() { Aborted = false; }
        public void ClearHalt() { Halted = false; }

        internal void RaiseTraverse(double x, double y, double z, int seq)
        {
            KMTraverseHandler h = CoordMotionStraightTraverse;
            if (h != null) h(x, y, z, seq);
        }

        internal void RaiseFeed(double feedIps, double x, double y, double z, int seq, int id)
        {
            KMFeedHandler h = CoordMotionStraightFeed;
            if (h != null) h(feedIps, x, y, z, seq, id);
        }

        internal void RaiseArc(bool full, double feedIps, int plane, double fe, double se, double fc, double sc, int rot,
            double ae, double fs, double ss, double aS, int seq, int id)
        {
            KMArcHandler h = CoordMotionArcFeed;
            if (h != null) h(full, feedIps, plane, fe, se, fc, sc, rot, ae, fs, ss, aS, seq, id);
        }
    }
}
