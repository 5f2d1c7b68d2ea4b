using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using KMotion_dotNet;

namespace TorveFen
{
    public class KflopController : IMotionController, IDisposable
    {
        public readonly HelmSettings Cfg;

        private KM_Controller _km;
        private KM_CoordMotion _cm;
        private KM_Interpreter _gi;
        private volatile float _actualFeedMmMin;
        private volatile int _physLine = -1;
        private double _planSecs;
        private readonly object _kmLock = new object();
        private readonly object _lock = new object();
        private List<GCode.PathSeg> _segs = new List<GCode.PathSeg>();
        private bool _havePos;
        private double _lx, _ly, _lz, _ox, _oy, _oz;
        private int _pathRev;
        private bool _spindleWasOn;
        private volatile bool _spindleCcw;
        private double[] _lastJogSent = new double[HelmSettings.MaxAxes];                 // counts/sec
        private volatile bool _initInFlight;
        private volatile bool _axisDefsPending;
        private volatile bool _axisDefsApplying;
        public volatile bool BoardChoiceNeeded;
        public int ActiveBoardId;                  // board binding actually used
        private int _reinitTick;                    // throttle init retries while disconnected
        private readonly object _errRingLock = new object();
        private readonly List<string> _errRing = new List<string>();
        public List<int> DetectedBoards = new List<int>();
        private int _disconnectTicks;
        private int _softAuditTick;
        private string _boardId;                   // cached, e.g. "board 2"

        // ---- jog dead-man guard ----
        // The host guard thread stops jogs when no client re-asserts the jog
        // in time. The board watchdog is the external backstop if the host
        // process dies or the host<->board link goes down: a tiny thread that
        // stops all jogs when the host heartbeat variable stops counting up.
        private const int JogAssertTimeoutMs = 500;
        private int _jogAssertTick;
        private Thread _jogGuardThread;
        private volatile bool _wdLoaded;
        private int _hbCounter;
        private volatile bool _disposed;
        private const double BoardWatchdogTimeoutSec = 0.5;
        private int _wdLastAttempt;
        private int _wdFailCount;
        private int _wdLoading;            // 0/1 single-flight, board program load
        private volatile bool _threadPlanDone;
        public volatile bool ThreadStarved;
        private string _threadPlanReport = "";
        public string ThreadPlanReport { get { return _threadPlanReport; } }

        // ---- homing ----
        private const int HomingTimeoutMs = 600000;
        private volatile bool _homingActive;
        private volatile bool _homingAbort;
        private int _sessionHomedMask;
        private int _homedVarMask;
        private int _homedVarTick;
        private bool _lastPollConnected;
        private int _lastHomeBits = -1;                // last home-bit signature logged
        private const double HomingApproachTimeoutSec = 60.0;

        // ---- switch probe (persist vars) ----
        private const int ProbeLive = 180;
        private const int ProbePre = 181;
        private const int ProbePost = 182;
        private const int ProbeSettle = 183;
        private const int ProbeHb = 184;
        private const int ProbeSettled = 185;
        private const int ProbeFlick = 170;
        private volatile bool _probeActive;
        private bool _probeOneShotDone;
        private List<int> _probeAxes = new List<int>();
        private int _probePre = -1;
        private int _probePost = -1;
        private int _probeSettle = -1;
        private int _probeSettled = -1;

        // ---- runs ----
        private string _runFile;
        private int _runTotalLines;
        private int _resumeCount;
        private int _lastStopLine;
        private int _runEndLine = -1;
        private bool _runCollect;
        private bool _collectFrameSuspect;
        public volatile bool PreviewFrameSuspect;
        private int _previewSavedFixture;
        private volatile int _haltRequestTick;
        private volatile bool _planPending;
        private string _planFile;
        private int _planLine;
        private double _planSafeZMachineMm = double.NaN;
        private int _preplanToolIdx;
        private int _preplanSelIdx;
        private double _preplanToolLen;
        private double _preplanToolX;
        private double _preplanToolY;
        private volatile int _runSeq;
        private int _owedCallbacks;
        private int _forcedAtTick;
        private int _runEnabledMask;
        private int _axisFaultPolls;
        private int _lastEnMask;
        private readonly object _completeGate = new object();
        private volatile int _seqLineBase;
        private int _lastSnapshotCount = -1;

        // ---- Z probe (persist vars) ----
        private const int PvProbeLatch = 176;
        private const int PvProbeResult = 178;
        private volatile bool _probeSeqActive;
        internal volatile bool _probeSeqAbort;

        // ---- actual feed estimate ----
        private bool _haveFeedSample;
        private double _fpx, _fpy, _fpz;
        private const double FeedEmaAlpha = 0.2;
        private readonly Stopwatch _feedSw = new Stopwatch();

        // ---- soft limits ----
        private int _softArmedMask;
        private volatile bool _softPushedOnce;
        private int _softPushedHomedMask = -1;
        private readonly object _limitGate = new object();
        private int _liftFenceTick = -1000000;

        // ---- jogging / positions ----
        private volatile bool _interpMetricFlag = true;
        private readonly object _jogLock = new object();
        private readonly double[] _desiredJog = new double[HelmSettings.MaxAxes];
        private readonly object _machMmLock = new object();
        private readonly double[] _lastMachMm = new double[HelmSettings.MaxAxes];
        private readonly double[] _lastWorkMm = new double[HelmSettings.MaxAxes];
        private int _lastMachMmTick = int.MinValue;
        private readonly ZFloorCrossGate _zFloorGate = new ZFloorCrossGate();
        private int _jogRefreshTick = Environment.TickCount;
        private readonly StepChain _stepChain = new StepChain(HelmSettings.MaxAxes);

        private static readonly bool HomeDiagLog =
            Environment.GetEnvironmentVariable("TORVEFEN_HOMEDIAG") == "1";

        [DllImport("kernel32.dll", EntryPoint = "SetDllDirectory", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        public RunKind ActiveRun { get; private set; }

        public bool IsExecuting
        {
            get { return ActiveRun != RunKind.None || _homingActive || _probeSeqActive; }
        }

        public string LastError { get; private set; }
        public int LastCompletionLine { get; private set; }
        public int PhysExecLine { get { return _physLine; } }
        public double ActualFeedMmMin { get { return _actualFeedMmMin; } }

        public event Action<int> ExecLineChanged;
        public event Action<RunKind, int, string> RunCompleted;
        public event Action<List<GCode.PathSeg>, double> PathUpdated;
        public event Action<RunFromLinePlan, string> RunFromLinePlanReady;

        public double SpindleCmdRpm { get; set; }

        public bool Ready { get { return _gi != null; } }

        public static IMotionController Create(HelmSettings cfg, out string error)
        {
            error = null;
            string dir = cfg.ReleaseDir;
            if (!File.Exists(Path.Combine(dir, "KMotionDLL.dll")) || !File.Exists(Path.Combine(dir, "KMotion_dotNet_Interop.dll")))
            {
                error = "KMotion libraries were not found in:\r\n" + dir + "\r\n\r\nEdit TorveFen.ini next to TorveFen.exe and set\r\nKMotionInstallDir= to your KMotion installation folder.";
                return null;
            }
            try { SetDllDirectory(dir); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }   // no kernel32 outside Windows
            try
            {
                return new KflopController(cfg);
            }
            catch (Exception ex)
            {
                error = "Failed to initialize the KMotion libraries:\r\n\r\n" + Describe(ex);
                return null;
            }
        }

        public KflopController(HelmSettings cfg)
        {
            Cfg = cfg;
            LastError = "";
            SpindleCmdRpm = 12000.0;
            cfg.EnsureDataFiles();
            BeginInit();
        }

        public bool Connect()
        {
            _threadPlanDone = false;
            BeginInit();
            return Ready;
        }

        private void OnConsoleError(string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            string msg = message.Trim();
            LastError = msg;
            StartupLog.Write("BOARD ERROR: " + msg);
            lock (_errRingLock)
            {
                _errRing.Add(msg);
                if (_errRing.Count > 6) _errRing.RemoveAt(0);
            }
        }

        private string ErrRingText()
        {
            lock (_errRingLock)
            {
                return _errRing.Count == 0 ? "" : string.Join(" | ", _errRing.ToArray());
            }
        }

        private void ClearErrRing()
        {
            lock (_errRingLock) { _errRing.Clear(); }
        }

        private void ApplyAxisDefsAsync()
        {
            if (!_axisDefsPending || _axisDefsApplying || _cm == null) return;
            _axisDefsApplying = true;
            new Thread(delegate()
            {
                try
                {
                    lock (_kmLock)
                    {
                        _cm.SetAxisDefinitions(Cfg.AxisChannel[0], Cfg.AxisChannel[1], Cfg.AxisChannel[2],
                            Cfg.AxisChannel[3], Cfg.AxisChannel[4], Cfg.AxisChannel[5]);
                    }
                    _axisDefsPending = false;
                }
                catch (Exception ex)
                {
                    LastError = Describe(ex);
                }
                finally
                {
                    _axisDefsApplying = false;
                }
            })
            {
                IsBackground = true,
                Name = "KflopAxisDefs"
            }.Start();
        }

        private void BeginInit()
        {
            if (Ready || _initInFlight) return;
            _initInFlight = true;
            new Thread(delegate()
            {
                try { TryInit(); }
                catch { }
                finally { _initInFlight = false; }
            })
            {
                IsBackground = true,
                Name = "KflopInit"
            }.Start();
        }

        private bool TryInit()
        {
            if (Ready) return true;
            KM_Controller km = null;
            try
            {
                StartupLog.Write("kflop: new KM_Controller (want " + BoardSelection.Describe(Cfg.BoardId) + ")");
                km = new KM_Controller(Cfg.BoardId, true);
                km.ErrorReceived += OnConsoleError;
                int count = 0;
                int[] boards = null;
                try { boards = km.GetBoards(out count); }
                catch { count = 0; }
                StartupLog.Write("kflop: boards=" + count);

                BoardSelection.Outcome outcome;
                int boardId = BoardSelection.Resolve(Cfg.BoardId, boards, count, out outcome);
                DetectedBoards = BoardSelection.Trim(boards, count);
                BoardChoiceNeeded = outcome == BoardSelection.Outcome.NeedsChoice;
                if (count > 0)
                {
                    List<string> present = new List<string>();
                    foreach (int b in DetectedBoards) present.Add(BoardSelection.Describe(b));
                    StartupLog.Write("kflop: board select " + outcome + " -> " + BoardSelection.Describe(boardId)
                        + "  [present: " + string.Join(", ", present.ToArray()) + "]");
                }
                if (outcome == BoardSelection.Outcome.ConfiguredMissing)
                {
                    StartupLog.Write("kflop: configured board " + BoardSelection.Describe(Cfg.BoardId)
                        + " is NOT present — rebinding to " + BoardSelection.Describe(boardId));
                    try { km.ErrorReceived -= OnConsoleError; } catch { }
                    try { km.Dispose(); } catch { }
                    km = new KM_Controller(boardId, true);
                    km.ErrorReceived += OnConsoleError;
                }
                ActiveBoardId = boardId;

                StartupLog.Write("kflop: CoordMotion");
                KM_CoordMotion cm = km.CoordMotion;
                StartupLog.Write("kflop: Interpreter");
                KM_Interpreter gi = cm.Interpreter;
                gi.VarsFile = Path.Combine(Cfg.DataDir, "emc.var");
                gi.ToolFile = Path.Combine(Cfg.DataDir, "Tool.tbl");
                string setup = Path.Combine(Cfg.DataDir, "DefaultKeepOffsetsMM.set");
                if (File.Exists(setup)) gi.SetupFile = setup;
                gi.ReadToolFile = true;
                _km = km;
                _cm = cm;

                StartupLog.Write("kflop: motion params");
                ApplyMotionParams();
                if (count > 0)
                {
                    StartupLog.Write("kflop: axis defs");
                    lock (_kmLock)
                    {
                        cm.SetAxisDefinitions(Cfg.AxisChannel[0], Cfg.AxisChannel[1], Cfg.AxisChannel[2],
                            Cfg.AxisChannel[3], Cfg.AxisChannel[4], Cfg.AxisChannel[5]);
                    }
                    _axisDefsPending = false;
                }
                else
                {
                    _axisDefsPending = true;
                    LastError = "No KMotion devices available.";
                }

                StartupLog.Write("kflop: mcode actions");
                ApplyMcodeActions(gi);
                gi.InterpreterStatusUpdated += OnStatusUpdated;
                gi.InterpreterCompleted += OnCompleted;
                cm.CoordMotionStraightTraverse += OnTraverse;
                cm.CoordMotionStraightFeed += OnFeed;
                cm.CoordMotionArcFeed += OnArc;
                _gi = gi;
                StartupLog.Write("kflop: init done");
                return true;
            }
            catch (Exception ex)
            {
                LastError = Describe(ex);
                _km = null;
                _cm = null;
                _gi = null;
                try { if (km != null) km.Dispose(); } catch { }
                return false;
            }
        }

        private void ApplyMotionParams()
        {
            lock (_kmLock)
            {
                KM_MotionParams mp = _cm.MotionParams;
                mp.BreakAngle = Cfg.BreakAngle;
                mp.CollinearTolerance = Cfg.CollinearTol;
                mp.CornerTolerance = Cfg.CornerTol;
                mp.FacetAngle = Cfg.FacetAngle;
                mp.TPLookahead = Cfg.TPLookahead;
                mp.CountsPerInchX = Cfg.CountsPerInch[0];
                mp.CountsPerInchY = Cfg.CountsPerInch[1];
                mp.CountsPerInchZ = Cfg.CountsPerInch[2];
                mp.CountsPerInchA = Cfg.CountsPerInch[3];
                mp.CountsPerInchB = Cfg.CountsPerInch[4];
                mp.CountsPerInchC = Cfg.CountsPerInch[5];
                mp.MaxVelX = Cfg.MaxVel[0];
                mp.MaxVelY = Cfg.MaxVel[1];
                mp.MaxVelZ = Cfg.MaxVel[2];
                mp.MaxVelA = Cfg.MaxVel[3];
                mp.MaxVelB = Cfg.MaxVel[4];
                mp.MaxVelC = Cfg.MaxVel[5];
                mp.MaxAccelX = Cfg.MaxAccel[0];
                mp.MaxAccelY = Cfg.MaxAccel[1];
                mp.MaxAccelZ = Cfg.MaxAccel[2];
                mp.MaxAccelA = Cfg.MaxAccel[3];
                mp.MaxAccelB = Cfg.MaxAccel[4];
                mp.MaxAccelC = Cfg.MaxAccel[5];
                mp.ArcsToSegs = Cfg.ArcsToSegs;
                mp.DoRapidsAsFeeds = Cfg.RapidsAsFeeds;
                mp.DegreesA = Cfg.DegreesAxis[0];
                mp.DegreesB = Cfg.DegreesAxis[1];
                mp.DegreesC = Cfg.DegreesAxis[2];
                mp.RadiusA = Cfg.RadiusABC[0];
                mp.RadiusB = Cfg.RadiusABC[1];
                mp.RadiusC = Cfg.RadiusABC[2];
                try { _cm.HardwareFRORange = Cfg.HardwareFRORange; }
                catch { }
            }
        }

        private void ApplyMcodeActions(KM_Interpreter gi)
        {
            lock (_kmLock)
            {
                foreach (McodeAction action in Cfg.Mcodes)
                {
                    gi.SetMcodeAction(action.Index, (MCODE_TYPE)action.ActionType, action.P0, action.P1,
                        action.P2, action.P3, action.P4, action.File ?? "");
                }
            }
        }

        public void ReapplyWiring()
        {
            if (_gi == null || _cm == null) return;
            try
            {
                ApplyMcodeActions(_gi);
                _axisDefsPending = true;
                ApplyAxisDefsAsync();
                _wdLoaded = false;
                _wdFailCount = 0;
            }
            catch (Exception ex)
            {
                LastError = Describe(ex);
            }
        }

        public MachineSnapshot Poll()
        {
            MachineSnapshot snap = new MachineSnapshot();
            if (!Ready)
            {
                if (++_reinitTick >= 20)
                {
                    _reinitTick = 0;
                    BeginInit();
                }
                return snap;
            }

            try
            {
                lock (_kmLock)
                {
                    if (_km.WaitToken(50) == KMOTION_TOKEN.KMOTION_LOCKED)
                    {
                        KM_MainStatus st;
                        try { st = _km.GetStatus(false); }
                        finally { try { _km.ReleaseToken(); } catch { } }
                        snap.Connected = true;

                        for (int i = 0; i < HelmSettings.MaxAxes; i++)
                            snap.En[i] = Cfg.AxisChannel[i] >= 0 && st.GetAxisEnabled(Cfg.AxisChannel[i]) != 0;
                        int enMask = 0;
                        for (int i = 0; i < HelmSettings.MaxAxes; i++)
                            if (snap.En[i]) enMask |= 1 << i;
                        _lastEnMask = enMask;

                        if (ActiveRun == RunKind.Job || ActiveRun == RunKind.Mdi)
                        {
                            int dropped = _runEnabledMask & ~enMask;
                            if (dropped != 0)
                            {
                                if (++_axisFaultPolls >= 2)
                                {
                                    _axisFaultPolls = 0;
                                    string names = "";
                                    for (int i = 0; i < HelmSettings.MaxAxes; i++)
                                        if (((dropped >> i) & 1) != 0)
                                            names = names + (names.Length > 0 ? "+" : "") + HelmSettings.AxisNames[i];
                                    ForceCompleteRun(names + " axis drive dropped mid-run (servo fault or disabled) — run stopped.", -2);
                                }
                            }
                            else
                            {
                                _axisFaultPolls = 0;
                            }
                            int haltTick = _haltRequestTick;
                            if (haltTick != 0 && Environment.TickCount - haltTick > 5000)
                            {
                                _haltRequestTick = 0;
                                ForceCompleteRun("STOP was not confirmed by the interpreter — run state cleared; verify motion has stopped.", 1005);
                            }
                        }
                        else
                        {
                            _axisFaultPolls = 0;
                            _haltRequestTick = 0;
                        }

                        snap.StopImmediateState = st.StopImmediateState;
                        snap.ToolChangeDue = (st.ThreadActive & (1 << Cfg.ToolChangeThread)) != 0;
                        snap.SpindleOn = ((st.KanalogBitsStateOutputs >> (Cfg.BitSpindleOn - 144)) & 1) != 0;
                        snap.Vacuum = ((st.KanalogBitsStateOutputs >> (Cfg.BitVacuum - 144)) & 1) != 0;
                        snap.Dust = ((st.KanalogBitsStateOutputs >> (Cfg.BitDust - 144)) & 1) != 0;
                        if (Cfg.BitLight >= 144 && Cfg.BitLight <= 167)
                            snap.Light = ((st.KanalogBitsStateOutputs >> (Cfg.BitLight - 144)) & 1) != 0;
                        _spindleWasOn = snap.SpindleOn;

                        if (_boardId == null)
                        {
                            try { _boardId = BoardString(_km.GetUSBLocation()); }
                            catch { _boardId = "?"; }
                        }
                        snap.BoardId = _boardId;

                        double x = 0, y = 0, z = 0, a = 0, b = 0, c = 0;
                        _gi.ReadCurInterpreterPosition(ref x, ref y, ref z, ref a, ref b, ref c);
                        double toMm = Units.MmPerInch;
                        try
                        {
                            KM_Interpreter.KM_Interpreter_SetupParams sp = _gi.SetupParams;
                            bool metric = sp.LengthUnits == CANON_UNITS.CANON_UNITS_MM;
                            toMm = metric ? 1.0 : Units.MmPerInch;
                            snap.MetricMode = metric;
                            snap.AbsMode = sp.DistanceMode == DISTANCE_MODE.MODE_ABSOLUTE;
                            int fixture = sp.OriginIndex;
                            if (fixture < 1)
                            {
                                try { fixture = (int)sp.GetParameter(5220); }
                                catch { }
                            }
                            snap.FixtureIndex = fixture >= 1 && fixture <= 9 ? fixture : 1;
                            snap.ToolSlot = ToolSlotFromIndex(sp, sp.CurrentToolSlot, sp.SelectedToolSlot);
                            snap.SelectedToolSlot = ToolSlotFromIndex(sp, sp.SelectedToolSlot, sp.CurrentToolSlot);
                            snap.MachPos[0] = (x + sp.X_OriginOffset + sp.X_AxisOffset) * toMm;
                            snap.MachPos[1] = (y + sp.Y_OriginOffset + sp.Y_AxisOffset) * toMm;
                            snap.MachPos[2] = (z + sp.Z_OriginOffset + sp.Z_AxisOffset + sp.ToolLengthOffset) * toMm;
                            snap.MachPos[3] = (a + sp.A_OriginOffset + sp.A_AxisOffset) * toMm;
                            snap.MachPos[4] = (b + sp.B_OriginOffset + sp.B_AxisOffset) * toMm;
                            snap.MachPos[5] = (c + sp.C_OriginOffset + sp.C_AxisOffset) * toMm;
                        }
                        catch
                        {
                            for (int i = 0; i < HelmSettings.MaxAxes; i++) snap.MachPos[i] = snap.Pos[i];
                        }
                        snap.Pos[0] = x * toMm;
                        snap.Pos[1] = y * toMm;
                        snap.Pos[2] = z * toMm;
                        snap.Pos[3] = a * toMm;
                        snap.Pos[4] = b * toMm;
                        snap.Pos[5] = c * toMm;
                        _interpMetric = toMm == 1.0;

                        UpdateActualFeed(snap.Pos[0], snap.Pos[1], snap.Pos[2],
                            (ActiveRun == RunKind.Job || ActiveRun == RunKind.Mdi) && st.StopImmediateState == 0 && !_cm.IsSimulation);
                        try
                        {
                            if (ActiveRun == RunKind.Job && st.StopImmediateState == 0 && !_cm.IsSimulation)
                            {
                                int line = _gi.SetupParams.CurrentLine;
                                if (line >= 0) _physLine = line;
                            }
                        }
                        catch { }

                        lock (_machMmLock)
                        {
                            for (int i = 0; i < HelmSettings.MaxAxes; i++)
                            {
                                _lastMachMm[i] = snap.MachPos[i];
                                _lastWorkMm[i] = snap.Pos[i];
                            }
                            _lastMachMmTick = Environment.TickCount;
                        }

                        if (Cfg.BitSpindleDir >= 144 && Cfg.BitSpindleDir <= 167)
                            snap.SpindleCcw = ((st.KanalogBitsStateOutputs >> (Cfg.BitSpindleDir - 144)) & 1) != 0;
                        _spindleCcw = snap.SpindleCcw;

                        if (HomeDiagLog)
                        {
                            int inputs = st.KanalogBitsStateInputs;
                            int bx = (inputs >> 9) & 1;
                            int by = (inputs >> 8) & 1;
                            int sig = bx | (by << 1);
                            if (sig != _lastHomeBits)
                            {
                                _lastHomeBits = sig;
                                StartupLog.Write("home bits: bit137(X)=" + bx + " bit136(Y)=" + by
                                    + " | X=" + x.ToString("F1", CultureInfo.InvariantCulture)
                                    + " Y=" + y.ToString("F1", CultureInfo.InvariantCulture));
                            }
                        }
                    }
                    else
                    {
                        _boardId = null;
                    }
                }

                if (snap.Connected)
                {
                    if (_axisDefsPending) ApplyAxisDefsAsync();
                    else if (Cfg.JogWatchdog && !_wdLoaded) EnsureBoardWatchdog();
                }
            }
            catch (Exception)
            {
                snap.Connected = false;
                _boardId = null;
                try
                {
                    lock (_kmLock) { _km.ReleaseToken(); }
                }
                catch { }
            }

            snap.HomingActive = _homingActive;
            snap.ThreadStarved = ThreadStarved;

            if (snap.Connected)
            {
                _disconnectTicks = 0;
                int homedMask;
                if (Cfg.HomedVar >= 0)
                {
                    if (++_homedVarTick >= 5)
                    {
                        _homedVarTick = 0;
                        int v;
                        string r = WriteRead("GetPersistDec " + Cfg.HomedVar);
                        if (r != null && int.TryParse(r.Trim(), out v)) _homedVarMask = v;
                    }
                    homedMask = _homedVarMask;
                }
                else
                {
                    homedMask = _sessionHomedMask;
                }
                for (int i = 0; i < HelmSettings.MaxAxes; i++)
                    snap.Homed[i] = ((homedMask >> i) & 1) != 0;

                if (!_axisDefsPending && !_homingActive)
                {
                    if (!_softPushedOnce || homedMask != _softPushedHomedMask) PushSoftLimits();
                }

                // Audit: the board's soft limits can be wiped behind the host.
                if (++_softAuditTick >= 25)
                {
                    _softAuditTick = 0;
                    if (_softArmedMask != 0 && ActiveRun == RunKind.None && !_homingActive
                        && Environment.TickCount - _liftFenceTick >= 20000)
                    {
                        for (int i = 0; i < HelmSettings.MaxAxes; i++)
                        {
                            if (((_softArmedMask >> i) & 1) == 0) continue;
                            string r = WriteRead("SoftLimitPos" + Cfg.AxisChannel[i]);
                            double boardVal;
                            if (r == null || !double.TryParse(r.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out boardVal))
                                break;
                            double expected = Cfg.SoftLimitMaxMm[i] * (Cfg.CountsPerInch[i] / Units.MmPerInch);
                            if (!(Math.Abs(boardVal - expected) > 2.0)) break;
                            StartupLog.Write("soft limits: BOARD LIMITS WIPED behind the host (axis " + HelmSettings.AxisNames[i]
                                + " reads " + r.Trim() + ", expected " + expected.ToString("F1", CultureInfo.InvariantCulture) + ") — re-pushing");
                            _softArmedMask = 0;
                            TryRepushLimitsIdle();
                            break;
                        }
                    }
                }

                bool anySet = false;
                bool allArmed = true;
                for (int i = 0; i < HelmSettings.MaxAxes; i++)
                {
                    if (Cfg.SoftLimitAxisSet(i))
                    {
                        anySet = true;
                        if (((_softArmedMask >> i) & 1) == 0) allArmed = false;
                    }
                }
                snap.SoftLimitsArmed = anySet && allArmed;
            }
            else if (_lastPollConnected || _disconnectTicks > 0)
            {
                if (++_disconnectTicks >= 20)
                {
                    _disconnectTicks = 0;
                    _sessionHomedMask = 0;
                    _wdLoaded = false;
                    _wdFailCount = 0;
                    if (ActiveRun == RunKind.Job || ActiveRun == RunKind.Mdi)
                        ForceCompleteRun("board connection lost mid-run — run stopped.", -2);
                }
            }
            _lastPollConnected = snap.Connected;
            return snap;
        }

        public MachineSnapshot PollPositions(MachineSnapshot last)
        {
            if (!Ready || last == null || !last.Connected) return null;
            try
            {
                double x = 0, y = 0, z = 0, a = 0, b = 0, c = 0;
                lock (_kmLock)
                {
                    _gi.ReadCurInterpreterPosition(ref x, ref y, ref z, ref a, ref b, ref c);
                }
                double toMm = _interpMetric ? 1.0 : Units.MmPerInch;
                MachineSnapshot snap = last.Clone();
                double[] work = new double[] { x * toMm, y * toMm, z * toMm, a * toMm, b * toMm, c * toMm };
                for (int i = 0; i < HelmSettings.MaxAxes; i++)
                {
                    double offset = last.MachPos[i] - last.Pos[i];
                    snap.Pos[i] = work[i];
                    snap.MachPos[i] = work[i] + offset;
                }
                lock (_machMmLock)
                {
                    for (int i = 0; i < HelmSettings.MaxAxes; i++)
                    {
                        _lastMachMm[i] = snap.MachPos[i];
                        _lastWorkMm[i] = snap.Pos[i];
                    }
                    _lastMachMmTick = Environment.TickCount;
                }
                return snap;
            }
            catch
            {
                return null;
            }
        }

        private bool _interpMetric
        {
            get { return _interpMetricFlag; }
            set { _interpMetricFlag = value; }
        }

        private static int ToolSlotFromIndex(KM_Interpreter.KM_Interpreter_SetupParams sp, int index, int otherIndex)
        {
            try
            {
                if (index < 0) return -1;
                if (index == 0 && otherIndex == 0 && Math.Abs(sp.ToolLengthOffset) < 1e-12) return -1;
                int slot = 0, id = 0;
                double len = 0, dia = 0, xo = 0, yo = 0;
                sp.GetTool(index, ref slot, ref id, ref len, ref dia, ref xo, ref yo);
                return slot > 0 ? slot : -1;
            }
            catch
            {
                return -1;
            }
        }

        private static string BoardString(int board)
        {
            if (board <= 0 && board >= -15) return "board " + board;
            if ((uint)board < 16777215u) return "KFLOP 0x" + board.ToString("X", CultureInfo.InvariantCulture);
            return string.Format(CultureInfo.InvariantCulture, "Kogna {0}.{1}.{2}.{3}",
                (board >> 24) & 255, (board >> 16) & 255, (board >> 8) & 255, board & 255);
        }

        public void SetAxisJog(int axis, double inchPerSec, JogSource source)
        {
            if (axis < 0 || axis >= HelmSettings.MaxAxes || Cfg.AxisChannel[axis] < 0) return;
            if (inchPerSec != 0) _stepChain.Invalidate(axis);
            inchPerSec = ClampJogTowardLimit(axis, inchPerSec, source);
            double counts = inchPerSec * Cfg.CountsPerInch[axis];
            bool send;
            lock (_jogLock)
            {
                _jogAssertTick = Environment.TickCount;
                _desiredJog[axis] = counts;
                send = Math.Abs(counts - _lastJogSent[axis]) >= 0.5 || (counts == 0 && _lastJogSent[axis] != 0);
            }
            if (send) SendJog(axis, counts);
            EnsureJogGuard();
        }

        private double ZFloorCrossMmS()
        {
            double pct = Math.Max(1.0, Math.Min(100.0, Cfg.ZFloorCrossPercent));
            return Math.Max(1.5, Cfg.JogSpeed[2] * Units.MmPerInch * pct / 100.0);
        }

        private double ClampJogTowardLimit(int axis, double inchPerSec, JogSource source)
        {
            if (axis == 2 && inchPerSec >= 0)
                _zFloorGate.OnReleaseOrUp(source, inchPerSec > 0, Environment.TickCount);
            if (inchPerSec == 0 || axis > 2) return inchPerSec;

            bool armed = ((_softArmedMask >> axis) & 1) != 0;
            double machMm, workMm, ageMs;
            lock (_machMmLock)
            {
                machMm = _lastMachMm[axis];
                workMm = _lastWorkMm[axis];
                ageMs = Environment.TickCount - _lastMachMmTick;
            }

            bool floorOn = false;
            double floorMach = double.MinValue;
            if (axis == 2 && Cfg.ZFloorEnabled)
            {
                double workOffset = machMm - workMm;
                if (Math.Abs(workOffset) >= 1.0)
                {
                    floorMach = Cfg.ZFloorWorkMm + workOffset;
                    floorOn = true;
                }
            }
            if (!armed && !floorOn) return inchPerSec;
            if (ageMs > 250 || ageMs < 0) return inchPerSec;

            double minMm = armed ? Cfg.SoftLimitMinMm[axis] : -1e9;
            double maxMm = armed ? Cfg.SoftLimitMaxMm[axis] : 1e9;
            bool crossing = false;
            if (axis == 2 && floorOn && inchPerSec < 0)
            {
                bool crossStarted, disarmed;
                crossing = _zFloorGate.OnDownTowardFloor(source, machMm - floorMach, Environment.TickCount, out crossStarted, out disarmed);
                if (crossStarted)
                {
                    StartupLog.Write("Z floor: deliberate slow descent below the bed floor (release + re-press, " + source
                        + ") — capped at " + ZFloorCrossMmS().ToString("0.#", CultureInfo.InvariantCulture) + " mm/s ("
                        + Cfg.ZFloorCrossPercent.ToString("0.#", CultureInfo.InvariantCulture) + "% of Z jog); machine limits still armed");
                }
                if (disarmed)
                {
                    StartupLog.Write("Z floor: armed cross DISARMED — the press at the floor came from " + source
                        + " before a trusted release (other source's zero, or re-press inside 300 ms). Floor stays solid; release and press again to cross.");
                }
                if (!crossing) minMm = Math.Max(minMm, floorMach);
            }
            else if (axis == 2 && inchPerSec < 0)
            {
                crossing = _zFloorGate.Crossing;
            }

            double decel = 0.85 * Cfg.MaxAccel[axis] * Units.MmPerInch;
            double vMm = LimitJogVel(inchPerSec * Units.MmPerInch, machMm, minMm, maxMm, decel, 0.15);
            if (axis == 2 && crossing)
            {
                double cap = ZFloorCrossMmS();
                if (vMm < -cap) vMm = -cap;
            }
            if (axis == 2 && floorOn && !crossing && inchPerSec < 0)
                _zFloorGate.LatchBlocked(source, vMm == 0 && machMm - floorMach <= 0.6);
            return vMm / Units.MmPerInch;
        }

        public static double LimitJogVel(double vMmSec, double posMm, double minMm, double maxMm, double decelMmSec2, double lagSec)
        {
            if (vMmSec == 0 || maxMm <= minMm) return vMmSec;
            double room = vMmSec > 0 ? maxMm - posMm : posMm - minMm;
            if (room <= 0.05) return 0;
            double decel = Math.Max(1.0, decelMmSec2);
            double lagTerm = decel * Math.Max(0.0, lagSec);
            double vMax = -lagTerm + Math.Sqrt(lagTerm * lagTerm + 2.0 * decel * room);
            double creep = Math.Min(1.5, Math.Abs(vMmSec));
            creep = Math.Min(creep, (room - 0.05) / Math.Max(0.05, lagSec));
            vMax = Math.Max(vMax, creep);
            if (Math.Abs(vMmSec) <= vMax) return vMmSec;
            return vMmSec > 0 ? vMax : -vMax;
        }

        private void ClearZFloorCross()
        {
            _zFloorGate.Clear();
        }

        public void StopAllJogs()
        {
            _stepChain.InvalidateAll();
            ClearZFloorCross();
            lock (_jogLock)
            {
                Array.Clear(_desiredJog, 0, _desiredJog.Length);
            }
            for (int i = 0; i < HelmSettings.MaxAxes; i++)
            {
                if (Cfg.AxisChannel[i] >= 0) SendJog(i, 0);
            }
            if (_wdLoaded) CmdOk("SetPersistDec" + Cfg.JogWatchdogVar + " 0");
        }

        private void SendJog(int axis, double counts)
        {
            string cmd = "Jog" + Cfg.AxisChannel[axis] + "=" + counts.ToString("F1", CultureInfo.InvariantCulture);
            int tries = counts == 0 ? 4 : 1;
            for (int t = 0; t < tries; t++)
            {
                if (CmdOk(cmd))
                {
                    lock (_jogLock) { _lastJogSent[axis] = counts; }
                    return;
                }
            }
            if (counts == 0) StartupLog.Write("jog: STOP send FAILED axis " + axis + " — board unreachable");
        }

        public static bool ShouldRefreshJog(int nowTick, int lastRefreshTick, double desiredCounts)
        {
            return desiredCounts != 0 && !(nowTick - lastRefreshTick < 300);
        }

        private void EnsureJogGuard()
        {
            if (_jogGuardThread != null) return;
            lock (_jogLock)
            {
                if (_jogGuardThread != null) return;
                Thread t = new Thread(JogGuardLoop) { IsBackground = true, Name = "JogGuard" };
                _jogGuardThread = t;
                t.Start();
            }
        }

        private void JogGuardLoop()
        {
            bool wasJogging = false;
            while (!_disposed)
            {
                Thread.Sleep(100);
                try
                {
                    bool jogging = false;
                    int sinceAssert;
                    List<KeyValuePair<int, double>> resend = new List<KeyValuePair<int, double>>();
                    lock (_jogLock)
                    {
                        int now = Environment.TickCount;
                        sinceAssert = now - _jogAssertTick;
                        bool refreshed = false;
                        for (int i = 0; i < HelmSettings.MaxAxes; i++)
                        {
                            if (_desiredJog[i] != 0 || _lastJogSent[i] != 0) jogging = true;
                            if (Cfg.AxisChannel[i] < 0) continue;
                            if (Math.Abs(_desiredJog[i] - _lastJogSent[i]) >= 0.5)
                            {
                                resend.Add(new KeyValuePair<int, double>(i, _desiredJog[i]));
                            }
                            else if (sinceAssert < 200 && ShouldRefreshJog(now, _jogRefreshTick, _desiredJog[i]))
                            {
                                resend.Add(new KeyValuePair<int, double>(i, _desiredJog[i]));
                                refreshed = true;
                            }
                        }
                        if (refreshed) _jogRefreshTick = now;
                    }

                    if (jogging && sinceAssert > JogAssertTimeoutMs)
                    {
                        StartupLog.Write("jog guard: UI assertion timeout (" + sinceAssert + " ms) — stopping all jogs");
                        StopAllJogs();
                        wasJogging = false;
                        continue;
                    }

                    if (jogging)
                    {
                        wasJogging = true;
                        if (!_wdLoaded) EnsureBoardWatchdog();
                        foreach (KeyValuePair<int, double> kv in resend)
                        {
                            double current;
                            lock (_jogLock) { current = _desiredJog[kv.Key]; }
                            if (current == kv.Value) SendJog(kv.Key, kv.Value);
                        }
                        if (_wdLoaded)
                        {
                            if (++_hbCounter <= 0) _hbCounter = 1;
                            CmdOk("SetPersistDec" + Cfg.JogWatchdogVar + " " + _hbCounter);
                        }
                    }
                    else if (wasJogging)
                    {
                        wasJogging = false;
                        if (_wdLoaded) CmdOk("SetPersistDec" + Cfg.JogWatchdogVar + " 0");
                    }
                }
                catch { }
            }
        }

        private void ReconcileThreadPlan()
        {
            if (_threadPlanDone || _km == null || !Ready) return;
            List<KeyValuePair<int, string>> claims = new List<KeyValuePair<int, string>>();
            foreach (McodeAction action in Cfg.Mcodes)
            {
                if ((action.ActionType == 4 || action.ActionType == 5 || action.ActionType == 6) && action.P0 >= 1 && action.P0 <= 7)
                {
                    claims.Add(new KeyValuePair<int, string>((int)action.P0,
                        (string.IsNullOrEmpty(action.Name) ? "action " + action.Index : action.Name) + " (action table)"));
                }
            }
            foreach (int t in Cfg.ThreadExclusionList())
                claims.Add(new KeyValuePair<int, string>(t, "excluded in TorveFen.ini"));
            int active = ReadThreadActiveMask();
            if (active > 0)
            {
                for (int t = 1; t <= 7; t++)
                {
                    if ((active & (1 << t)) != 0 && t != Cfg.JogWatchdogThread && t != Cfg.HomeThread)
                        claims.Add(new KeyValuePair<int, string>(t, "running on the board"));
                }
            }

            ThreadPlan.Result plan = ThreadPlan.Allocate(claims, Cfg.JogWatchdogThread, Cfg.HomeThread);
            _threadPlanReport = plan.Describe();
            ThreadStarved = plan.Watchdog < 0;
            if (plan.Watchdog < 0)
            {
                StartupLog.Write("threads: NO FREE KFLOP THREAD (1-7) — board watchdog stays OFF (host jog guard + soft limits remain), probe/homing gated. " + _threadPlanReport);
            }
            else if (plan.Watchdog != Cfg.JogWatchdogThread || plan.Work != Cfg.HomeThread)
            {
                StartupLog.Write("threads: auto-allocation moved watchdog T" + Cfg.JogWatchdogThread + " -> T" + plan.Watchdog
                    + ", work T" + Cfg.HomeThread + " -> T" + plan.Work
                    + (plan.Shared ? " (SHARED - one free thread; watchdog reloads after probe/homing)" : "")
                    + " — " + _threadPlanReport);
                Cfg.JogWatchdogThread = plan.Watchdog;
                Cfg.HomeThread = plan.Work;
                try { Cfg.SaveOverrides(); }
                catch { }
            }
            else if (plan.Shared)
            {
                StartupLog.Write("threads: ONE free KFLOP thread — watchdog and probe/homing share T" + plan.Watchdog
                    + " (watchdog auto-reloads after work programs). " + _threadPlanReport);
            }
            _threadPlanDone = true;
        }

        private string ThreadGate()
        {
            ReconcileThreadPlan();
            if (!ThreadStarved) return null;
            return "No free KFLOP thread (1-7) for TorveFen's work program. " + _threadPlanReport
                + ". Free a thread in the action table (SETTINGS → BUTTONS · M-CODES) or adjust ThreadExclusions in TorveFen.ini, then reconnect.";
        }

        private void EnsureBoardWatchdog()
        {
            if (!Cfg.JogWatchdog || _wdLoaded || _km == null || !Ready || _axisDefsPending) return;
            ReconcileThreadPlan();
            if (ThreadStarved) return;
            if (_wdFailCount >= 3) return;
            int now = Environment.TickCount;
            if (_wdLastAttempt != 0 && now - _wdLastAttempt < 5000) return;
            if (Interlocked.Exchange(ref _wdLoading, 1) != 0) return;
            _wdLastAttempt = now;
            try
            {
                string path = Path.Combine(Cfg.DataDir, "HelmJogWatchdog.c");
                File.WriteAllText(path, BuildWatchdogSource());
                string compileErr = PreCompileCProgram(path);
                if (compileErr != null)
                {
                    _wdFailCount++;
                    LastError = "Jog watchdog compile failed: " + compileErr;
                    StartupLog.Write("jog watchdog compile FAILED: " + compileErr);
                    return;
                }
                lock (_kmLock)
                {
                    _km.KillProgramThreads(new int[] { Cfg.JogWatchdogThread });
                    _km.ExecuteProgram(Cfg.JogWatchdogThread, path, true);
                }
                Thread.Sleep(600);
                int mask = ReadThreadActiveMask();
                if (mask >= 0 && (mask & (1 << Cfg.JogWatchdogThread)) != 0)
                {
                    _wdLoaded = true;
                    _wdFailCount = 0;
                    StartupLog.Write("jog watchdog running on thread " + Cfg.JogWatchdogThread + ", heartbeat var " + Cfg.JogWatchdogVar);
                }
                else
                {
                    _wdFailCount++;
                    LastError = "Jog watchdog did not start on thread " + Cfg.JogWatchdogThread + ".";
                    StartupLog.Write("jog watchdog NOT RUNNING after load (mask=" + mask + ")");
                }
            }
            catch (Exception ex)
            {
                _wdFailCount++;
                LastError = "Jog watchdog load failed: " + Describe(ex);
                StartupLog.Write("jog watchdog load FAILED: " + LastError);
            }
            finally
            {
                _wdLoading = 0;
            }
        }

        // Compile-check a C program with the board's compiler. Returns null
        // when it compiles (or the compiler is unavailable), else the error text.
        private string PreCompileCProgram(string cPath)
        {
            try
            {
                string compiler = Path.Combine(Cfg.ReleaseDir, "TCC67.exe");
                string dspDir = Path.Combine(Cfg.KMotionInstallDir, "DSP_KFLOP");
                string dspOut = Path.Combine(dspDir, "DSPKFLOP.out");
                if (!File.Exists(compiler) || !File.Exists(dspOut)) return null;
                string outFile = Path.Combine(Cfg.DataDir, "HelmPrecheck.out");
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = compiler;
                psi.Arguments = "-text 80038000 -g -nostdinc -I \"" + dspDir + "\" -I \"" + Path.GetDirectoryName(cPath)
                    + "\" -o \"" + outFile + "\" \"" + cPath + "\" \"" + dspOut + "\"";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    Task<string> stdOut = p.StandardOutput.ReadToEndAsync();
                    Task<string> stdErr = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(15000))
                    {
                        try { p.Kill(); } catch { }
                        return "compiler timed out";
                    }
                    string output = stdOut.Result + stdErr.Result;
                    if (p.ExitCode != 0)
                        return output.Trim().Length > 0 ? output.Trim() : "compiler exit code " + p.ExitCode;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        private string BuildWatchdogSource()
        {
            StringBuilder b = new StringBuilder();
            b.AppendLine("#include \"KMotionDef.h\"");
            b.AppendLine("// TorveFen jog dead-man watchdog (auto-generated — do not edit).");
            b.AppendLine("// TorveFen increments the heartbeat var ~10x/s while jogging and");
            b.AppendLine("// writes 0 when jogging stops. If the heartbeat freezes non-zero");
            b.AppendLine("// (host crash, PC freeze, USB loss) all axis jogs are stopped.");
            b.AppendLine("#define HELM_HB persist.UserData[" + Cfg.JogWatchdogVar + "]");
            b.AppendLine();
            b.AppendLine("main()");
            b.AppendLine("{");
            b.AppendLine("    int prev = 0, hb;");
            b.AppendLine("    double tlast = Time_sec();");
            b.AppendLine("    HELM_HB = 0;");
            b.AppendLine("    for (;;)");
            b.AppendLine("    {");
            b.AppendLine("        WaitNextTimeSlice();");
            b.AppendLine("        hb = HELM_HB;");
            b.AppendLine("        if (hb == 0) { prev = 0; tlast = Time_sec(); }");
            b.AppendLine("        else if (hb != prev) { prev = hb; tlast = Time_sec(); }");
            b.AppendLine("        else if (Time_sec() - tlast > " + BoardWatchdogTimeoutSec.ToString("F2", CultureInfo.InvariantCulture) + ")");
            b.AppendLine("        {");
            for (int i = 0; i < HelmSettings.MaxAxes; i++)
            {
                if (Cfg.AxisChannel[i] >= 0)
                    b.AppendLine("            Jog(" + Cfg.AxisChannel[i] + ", 0);");
            }
            b.AppendLine("            HELM_HB = 0;");
            b.AppendLine("            prev = 0;");
            b.AppendLine("        }");
            b.AppendLine("    }");
            b.AppendLine("}");
            return b.ToString();
        }

        public void StepMove(int axis, int dir, double distMm)
        {
            if (IsExecuting) return;
            if (axis < 0 || axis >= HelmSettings.MaxAxes || Cfg.AxisChannel[axis] < 0) return;
            int ch = Cfg.AxisChannel[axis];
            double deltaCounts = distMm / Units.MmPerInch * Cfg.CountsPerInch[axis] * dir;
            double velCounts = Cfg.JogSpeed[axis] * Cfg.CountsPerInch[axis];
            double? target = _stepChain.Next(axis, deltaCounts, Environment.TickCount, delegate()
            {
                string r = WriteRead("Dest" + ch);
                double dest;
                if (r != null && double.TryParse(r.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out dest))
                    return dest;
                return null;
            });

            if (target.HasValue)
            {
                double dest = target.Value;
                if (axis <= 2)
                {
                    bool armed = ((_softArmedMask >> axis) & 1) != 0;
                    double cpmm = Cfg.CountsPerInch[axis] / Units.MmPerInch;
                    double lo = armed ? Cfg.SoftLimitMinMm[axis] * cpmm : double.MinValue;
                    double hi = armed ? Cfg.SoftLimitMaxMm[axis] * cpmm : double.MaxValue;
                    if (axis == 2 && Cfg.ZFloorEnabled)
                    {
                        double machZ, workZ, ageMs;
                        lock (_machMmLock)
                        {
                            machZ = _lastMachMm[2];
                            workZ = _lastWorkMm[2];
                            ageMs = Environment.TickCount - _lastMachMmTick;
                        }
                        double workOffset = machZ - workZ;
                        if (ageMs >= 0 && ageMs <= 1000 && Math.Abs(workOffset) >= 1.0)
                        {
                            double floorMach = Cfg.ZFloorWorkMm + workOffset;
                            if (machZ > floorMach + 0.1) lo = Math.Max(lo, floorMach * cpmm);
                        }
                    }
                    double clamped = Math.Max(lo, Math.Min(hi, dest));
                    if (clamped != dest)
                    {
                        dest = clamped;
                        _stepChain.Invalidate(axis);
                        StartupLog.Write("step: target clamped to soft limit / Z floor, axis " + axis);
                    }
                }
                Cmd("MoveAtVel" + ch + "=" + dest.ToString("F1", CultureInfo.InvariantCulture) + " "
                    + velCounts.ToString("F1", CultureInfo.InvariantCulture));
                return;
            }
            Cmd("MoveRelAtVel" + ch + "=" + deltaCounts.ToString("F1", CultureInfo.InvariantCulture) + " "
                + velCounts.ToString("F1", CultureInfo.InvariantCulture));
        }

        public bool HomingSupported
        {
            get { return Cfg.HomingConfigured; }
        }

        public bool AxisHomeSupported(int axis)
        {
            return Cfg.AxisHomeConfigured(axis);
        }

        public bool HomeAll()
        {
            if (!Cfg.HomingConfigured)
            {
                LastError = "No homing program configured (SETUP → HOMING).";
                return false;
            }
            return StartHoming(-1);
        }

        public bool HomeAxis(int axis)
        {
            if (!Cfg.AxisHomeConfigured(axis))
            {
                LastError = "No homing program configured for this axis (SETUP → HOMING).";
                return false;
            }
            return StartHoming(axis);
        }

        // axisOnly >= 0 homes one axis, -1 homes all.
        private bool StartHoming(int axisOnly)
        {
            if (IsExecuting)
            {
                LastError = "A program or homing routine is already running.";
                return false;
            }
            if (_probeActive)
            {
                LastError = "The switch probe is running — close it first (it owns the homing thread).";
                return false;
            }
            if (!Ready || _km == null)
            {
                LastError = "Controller not initialized yet.";
                return false;
            }
            string tg = ThreadGate();
            if (tg != null) { LastError = tg; return false; }
            if (_axisDefsPending)
            {
                LastError = "Axis map not on the board yet — connect the machine first.";
                return false;
            }
            _stepChain.InvalidateAll();

            _homingAbort = false;
            _homingActive = true;
            new Thread(delegate() { HomingWorker(axisOnly); })
            {
                IsBackground = true,
                Name = "Homing"
            }.Start();
            return true;
        }

        private void HomingWorker(int axisOnly)
        {
            string error = "";
            int homedThis = 0;

            // Soft limits are lifted for the homing moves and re-pushed at the end.
            try { LiftSoftLimits(); }
            catch { }

            try
            {
                if (axisOnly >= 0)
                {
                    if ((Cfg.HomeProgram[axisOnly] ?? "").Trim().Length > 0)
                    {
                        error = RunHomingProgram(Cfg.HomeProgram[axisOnly]);
                    }
                    else
                    {
                        error = RunGeneratedHoming(new List<int> { axisOnly });
                    }
                    if (error.Length == 0) homedThis |= (1 << axisOnly);
                }
                else if ((Cfg.HomeAllProgram ?? "").Trim().Length > 0)
                {
                    error = RunHomingProgram(Cfg.HomeAllProgram);
                    if (error.Length == 0)
                    {
                        for (int i = 0; i < HelmSettings.MaxAxes; i++)
                        {
                            if (Cfg.AxisChannel[i] >= 0) homedThis |= (1 << i);
                        }
                    }
                }
                else
                {
                    List<int> gen = Cfg.BuiltInHomeAxes();
                    if (gen.Count > 0)
                    {
                        error = RunGeneratedHoming(gen);
                        if (error.Length == 0)
                        {
                            foreach (int ai in gen) homedThis |= (1 << ai);
                        }
                    }
                    // Per-axis program files, Z first, then X, Y, A, B, C.
                    if (error.Length == 0)
                    {
                        int[] order = new int[] { 2, 0, 1, 3, 4, 5 };
                        foreach (int ai in order)
                        {
                            if (Cfg.AxisChannel[ai] < 0) continue;
                            if ((Cfg.HomeProgram[ai] ?? "").Trim().Length == 0) continue;
                            if (_homingAbort) { error = "Homing aborted."; break; }
                            error = RunHomingProgram(Cfg.HomeProgram[ai]);
                            if (error.Length > 0) break;
                            homedThis |= (1 << ai);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = Describe(ex);
            }

            if (_homingAbort && error.Length == 0) error = "Homing aborted.";

            if (error.Length == 0)
            {
                _sessionHomedMask |= homedThis;
                if (Cfg.ZeroWorkOffsetOnHome && !Cfg.ZeroUsingFixtures && homedThis != 0)
                {
                    try
                    {
                        Thread.Sleep(150);
                        if (!SetWorkOffsets(homedThis, new double[HelmSettings.MaxAxes], true))
                            StartupLog.Write("home zero-offset failed: " + LastError);
                    }
                    catch (Exception ex) { StartupLog.Write("home zero-offset failed: " + Describe(ex)); }
                }
                else if (Cfg.ZeroUsingFixtures && homedThis != 0)
                {
                    StartupLog.Write("homing: fixture zeros PRESERVED " +
                        "(home frame re-established)");
                }
            }

            _homingActive = false;

            if (error.Length > 0)
            {
                LastError = error;
            }
            // Re-arm soft limits (lifted for the homing moves).
            try { PushSoftLimits(); } catch { }
            StartupLog.Write("homing done: " + (error.Length == 0
                ? "ok mask=" + homedThis : "err=" + error));

            Action<RunKind, int, string> cb = RunCompleted;
            if (cb != null) cb(RunKind.Homing, error.Length == 0 ? 0 : -1, error);
        }

        // Host-generated configurable homing. Builds the program for the given
        // axes, writes it to the data folder, runs it, and blocks until the
        // thread ends (abort-aware). Returns "" on success or an error message.
        private string RunGeneratedHoming(List<int> axes)
        {
            if (axes == null || axes.Count == 0) return "No axes to home.";
            // An axis that is not enabled can't home; say so plainly instead of
            // a cryptic gate stall.
            string disabled = DisabledAxisList(axes);
            if (disabled.Length > 0)
                return "Can't home — " + disabled + " not enabled. Run INIT (F9) first; "
                    + "if it won't enable, the axis is faulted (e.g. after a hard-stop "
                    + "hit) and must be cleared.";
            string path = Path.Combine(Cfg.DataDir, "HelmHome.c");
            try
            {
                File.WriteAllText(path, BuildHomeSource(axes));
            }
            catch (Exception ex)
            {
                return "Could not write the homing program: " + Describe(ex);
            }

            string preflight = PreflightSwitches(axes);
            if (preflight.Length > 0) return preflight;

            int hostGate = HostAtSensorMask(axes);
            try
            {
                lock (_kmLock)
                {
                    _km.WriteLine("SetPersistDec190 0");
                    _km.WriteLine("SetPersistDec195 0");
                    _km.WriteLine("SetPersistDec187 0");
                    _km.WriteLine("SetPersistDec188 -1");
                    _km.WriteLine("SetPersistDec189 " + hostGate);
                }
            }
            catch { }
            string result = RunHomingFile(path);
            int stage = ReadPersistInt(190);
            if (HomeDiagLog)
            {
                StartupLog.Write("home trace: stage=" + stage
                    + " hostGate=" + hostGate
                    + " atEntry=" + ReadPersistInt(191)
                    + " afterFastSeek=" + ReadPersistInt(192)
                    + " afterClear=" + ReadPersistInt(193)
                    + " | switchSeen=" + ReadPersistInt(195)
                    + " faultCause=" + ReadPersistInt(187)
                    + " (phase*1000+slot*100+cause; 1=clear 2=seek; 1=servo 2=cap 3=timeout)");
                if (stage == 9)
                    StartupLog.Write("gate evidence: kanalogPresent=" + ReadPersistInt(194)
                        + " bitArr=" + ReadPersistInt(195)
                        + " (137136=intact) hardcodedRead137=" + ReadPersistInt(196)
                        + " hardcodedRead136=" + ReadPersistInt(197));
            }
            if (stage == 9)
                return "Homing refused to move: the board read the home switches DIFFERENTLY than the PC"
                    + " did, so the readings can't be trusted (this happens right after a controller"
                    + " power-cycle). No motion was made. Wait a few seconds and try again; if it"
                    + " persists, power-cycle the controller, INIT, and retry.";
            if (result.Length == 0 && stage != 16)
            {
                string cause = DecodeHomeFault(ReadPersistInt(187), axes);
                result = "Homing did not complete — "
                    + (cause.Length > 0 ? cause : "the axis stopped before finishing (stage " + stage + ")")
                    + ". Nothing was zeroed.";
            }
            return result;
        }

        private static string DecodeHomeFault(int code, List<int> axes)
        {
            if (code <= 0) return "";
            int phase = code / 1000;           // 1 = back-off, 2 = seek, 3 = park
            int slot = (code % 1000) / 100;
            int cause = code % 100;
            string axis = slot < axes.Count ? HelmSettings.AxisNames[axes[slot]] : "an axis";
            string act = phase == 3 ? "parking" : phase == 2 ? "seeking the sensor" : phase == 1 ? "backing off the sensor" : "homing";
            if (cause == 3) return "homing timed out while " + act;
            if (cause == 1) return axis + "'s servo faulted (disabled) while " + act
                + " — after clearing the fault, INIT and retry";
            if (cause == 2) return axis + " travelled its full sanity limit while " + act
                + " without the sensor releasing — the sensor reading looks stuck";
            return "";
        }

        // Refuse to move on unproven switch state: the board's own ReadBit and
        // the host's Kanalog status must agree and hold steady for three
        // consecutive samples.
        private string PreflightSwitches(List<int> axes)
        {
            int agree = 0;
            int lastDsp = -1, lastStatus = -1;
            for (int tries = 0; tries < 80; tries++)
            {
                if (_homingAbort) return "Homing aborted.";
                int dsp = 0, status = 0;
                bool ok = true;
                try
                {
                    lock (_kmLock)
                    {
                        for (int i = 0; i < axes.Count && ok; i++)
                        {
                            int b;
                            string r = _km.WriteLineReadLine("ReadBit" + Cfg.HomeBit[axes[i]]);
                            if (!int.TryParse((r ?? "").Trim(), out b)) { ok = false; break; }
                            if (b != 0) dsp |= (1 << i);
                        }
                        if (ok && _km.WaitToken(100) == KMOTION_TOKEN.KMOTION_LOCKED)
                        {
                            KM_MainStatus s;
                            try { s = _km.GetStatus(false); }
                            finally { try { _km.ReleaseToken(); } catch { } }
                            for (int i = 0; i < axes.Count; i++)
                            {
                                int bit = Cfg.HomeBit[axes[i]];
                                if (bit < 128 || bit > 143) { status = dsp; break; }  // non-Kanalog input: rely on the DSP read
                                if (((s.KanalogBitsStateInputs >> (bit - 128)) & 1) != 0) status |= (1 << i);
                            }
                        }
                        else ok = false;
                    }
                }
                catch { ok = false; }

                bool stable = ok && dsp == lastDsp && status == lastStatus;
                if (ok && !stable && HomeDiagLog)
                    StartupLog.Write("home preflight: dsp=" + dsp + " status=" + status
                        + (dsp == status ? "" : "  DISAGREE"));
                if (ok && dsp == status && stable)
                {
                    if (++agree >= 3) return "";
                }
                else agree = 0;
                if (ok) { lastDsp = dsp; lastStatus = status; }
                Thread.Sleep(250);
            }
            return "Homing refused to start: the board's own reading of the home switches has disagreed"
                + " with the PC's for 20 seconds, so the switches can't be trusted. No motion was made."
                + " Jog any axis briefly and try again; if it persists, power-cycle the controller, INIT, and retry.";
        }

        // Host view of which axes sit at their sensor (-1 = can't tell).
        private int HostAtSensorMask(List<int> axes)
        {
            try
            {
                lock (_kmLock)
                {
                    if (_km.WaitToken(100) != KMOTION_TOKEN.KMOTION_LOCKED) return -1;
                    KM_MainStatus s;
                    try { s = _km.GetStatus(false); }
                    finally { try { _km.ReleaseToken(); } catch { } }
                    int mask = 0;
                    for (int i = 0; i < axes.Count; i++)
                    {
                        int bit = Cfg.HomeBit[axes[i]];
                        if (bit < 128 || bit > 143) return -1;
                        int v = (s.KanalogBitsStateInputs >> (bit - 128)) & 1;
                        bool active = Cfg.HomeSwitchActiveLow ? (v == 0) : (v != 0);
                        if (active) mask |= (1 << i);
                    }
                    return mask;
                }
            }
            catch { return -1; }
        }

        private string DisabledAxisList(List<int> axes)
        {
            List<string> bad = new List<string>();
            try
            {
                lock (_kmLock)
                {
                    if (_km.WaitToken(100) != KMOTION_TOKEN.KMOTION_LOCKED) return "";
                    KM_MainStatus s;
                    try { s = _km.GetStatus(false); }
                    finally { try { _km.ReleaseToken(); } catch { } }
                    foreach (int ax in axes)
                    {
                        int ch = Cfg.AxisChannel[ax];
                        int sch = Cfg.HomeSlaveCh[ax];
                        if (ch >= 0 && s.GetAxisEnabled(ch) == 0) bad.Add(HelmSettings.AxisNames[ax]);
                        else if (sch >= 0 && s.GetAxisEnabled(sch) == 0) bad.Add(HelmSettings.AxisNames[ax] + " slave");
                    }
                }
            }
            catch { return ""; }
            if (bad.Count == 0) return "";
            return string.Join(", ", bad.ToArray()) + (bad.Count == 1 ? " is" : " are");
        }

        // Run a user-supplied config-C program file (relative to CProgramsDir).
        private string RunHomingProgram(string file)
        {
            string path = ResolveCProgram(file);
            if (!File.Exists(path)) return "Homing program not found: " + path;
            return RunHomingFile(path);
        }

        // Compile-check and execute a homing C program, blocking until its
        // thread slot ends (program completion or our abort kill).
        private string RunHomingFile(string path)
        {
            StartupLog.Write("homing: run " + path + " on thread " + Cfg.HomeThread);
            string compileErr = PreCompileCProgram(path);
            if (compileErr != null) return "Homing program compile failed: " + compileErr;
            lock (_kmLock)
            {
                _km.KillProgramThreads(new int[] { Cfg.HomeThread });
                _km.ExecuteProgram(Cfg.HomeThread, path, true);
            }
            Thread.Sleep(200);
            int lost = 0;
            int lastBoardGate = -99, lastHostGate = -99;
            for (int waited = 0; waited < HomingTimeoutMs; waited += 200)
            {
                if (_homingAbort) return "Homing aborted.";
                if (HomeDiagLog && waited <= 3000)
                {
                    int boardGate = ReadPersistInt(188);
                    int hostGate = HostAtSensorMask(Cfg.BuiltInHomeAxes());
                    if (boardGate != lastBoardGate || hostGate != lastHostGate)
                    {
                        StartupLog.Write("gate live: board=" + boardGate + " host=" + hostGate + " t=" + waited + "ms");
                        lastBoardGate = boardGate;
                        lastHostGate = hostGate;
                    }
                }
                int mask = ReadThreadActiveMask();
                if (mask < 0)
                {
                    if (++lost >= 15) return "Lost the board connection while homing.";
                }
                else
                {
                    lost = 0;
                    if ((mask & (1 << Cfg.HomeThread)) == 0) return "";
                }
                Thread.Sleep(200);
            }
            return "Homing timed out after " + (HomingTimeoutMs / 60000) + " min — check the homing program.";
        }

        // Build the program for the given axes (UNROLLED per-axis code: only
        // literal constants, module globals and zero-arg functions).
        private string BuildHomeSource(List<int> axes)
        {
            int n = axes.Count;
            int[] mch = new int[n], sch = new int[n], bit = new int[n], dir = new int[n];
            double[] homeFast = new double[n], homeSlow = new double[n], homeBack = new double[n], homePark = new double[n], travelCapCounts = new double[n];
            for (int i = 0; i < n; i++)
            {
                int ax = axes[i];
                double cpmm = Cfg.CountsPerInch[ax] / Units.MmPerInch;
                mch[i] = Cfg.AxisChannel[ax];
                sch[i] = Cfg.HomeSlaveCh[ax];
                bit[i] = Cfg.HomeBit[ax];
                dir[i] = Cfg.HomeDir[ax] >= 0 ? 1 : -1;
                homeFast[i] = Cfg.HomeFastMmSec * cpmm;
                homeSlow[i] = Cfg.HomeSlowMmSec * cpmm;
                homeBack[i] = Cfg.HomeBackoffMm * cpmm;
                homePark[i] = Cfg.HomeParkMm * cpmm;
                travelCapCounts[i] = HomingApproachTimeoutSec * cpmm;  // travel cap (stuck-sensor guard)
            }

            const string E = "\r\n";
            StringBuilder B = new StringBuilder();
            Action<string> L = delegate(string s) { B.Append(s).Append(E); };
            Func<double, string> F = delegate(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); };

            Func<int, string> At = delegate(int i) { return "(ReadBit(" + bit[i] + ") " + (Cfg.HomeSwitchActiveLow ? "==" : "!=") + " 0)"; };
            Func<int, string> DrivesOff = delegate(int i)
            {
                return "(!chan[" + mch[i] + "].Enable" + (sch[i] >= 0 ? " || !chan[" + sch[i] + "].Enable" : "") + ")";
            };
            Action WriteGmWithAxes = delegate
            {
                L("    gm = 0;");
                for (int i = 0; i < n; i++) L("    if" + At(i) + " gm = gm | " + (1 << i) + ";");
            };

            L("#include \"KMotionDef.h\"");
            L("// TorveFen homing (auto-generated from Setup - do not edit).");
            L("// Homes " + n + " axis(es) simultaneously; see KflopController.BuildHomeSource.");
            L("// UNROLLED ON PURPOSE: TCC67 miscompiled the array/helper version of this");
            L("// program (reads its own failure dump contradicted). Only literal constants,");
            L("// module globals and zero-arg functions here - keep it that way.");
            L("#define TMO " + HomingApproachTimeoutSec.ToString("F1", CultureInfo.InvariantCulture));
            L("");
            L("int fault, alldone, anyv, didv, sawm;");
            L("int gm, gprev, gstable, ghost;");
            L("double tsec, dj, gt0;");
            for (int i = 0; i < n; i++)
            {
                L("int fnd" + i + ", hit" + i + ", gone" + i + ", lm" + i + (sch[i] >= 0 ? ", ls" + i : "") + ";");
                L("double dz" + i + ", rel" + i + ";");
            }
            L("");

            for (int mi = 0; mi < 2; mi++)
            {
                double[] sp = mi == 0 ? homeFast : homeSlow;
                string fnName = mi == 0 ? "seekfast" : "seekslow";
                L("// jog every axis TOWARD its sensor until it triggers (2-slice debounce).");
                L("int " + fnName + "()");
                L("{");
                L("    tsec = Time_sec();");
                L("    sawm = 0;");
                for (int i = 0; i < n; i++) L("    fnd" + i + " = 0; hit" + i + " = 0; Jog(" + mch[i] + ", " + F(dir[i] * sp[i]) + ");");
                L("    for(;;){");
                L("        WaitNextTimeSlice();");
                L("        alldone = 1;");
                for (int i = 0; i < n; i++)
                {
                    L("        if(!fnd" + i + "){");
                    L("            if" + At(i) + "{");
                    L("                hit" + i + " = hit" + i + " + 1;");
                    L("                if(hit" + i + " >= 2){ Jog(" + mch[i] + ", 0); fnd" + i + " = 1; sawm = sawm | " + (1 << i) + "; }");
                    L("                else alldone = 0;");
                    L("            } else {");
                    L("                hit" + i + " = 0;");
                    L("                if" + DrivesOff(i) + "{ fault = 1; persist.UserData[187] = " + (2000 + i * 100 + 1) + "; }");
                    L("                alldone = 0;");
                    L("            }");
                    L("        }");
                }
                L("        if(Time_sec() - tsec > TMO){ fault = 1; persist.UserData[187] = 2003; }");
                L("        if(fault) break;");
                L("        if(alldone) break;");
                L("    }");
                for (int i = 0; i < n; i++) L("    Jog(" + mch[i] + ", 0);");
                for (int i = 0; i < n; i++) L("    while(!CheckDone(" + mch[i] + ")) WaitNextTimeSlice();   // settle before anything reads/zeroes positions");
                L("    persist.UserData[195] = persist.UserData[195] | sawm;   // DIAG: switches seen");
                L("    return fault;");
                L("}");
                L("");
            }

            // Back off / park: move off the sensor until it releases, then on
            // for the configured distance (bounded by the travel cap).
            for (int mi = 0; mi < 2; mi++)
            {
                double[] speed = mi == 0 ? homeSlow : homeFast;
                double[] dist = mi == 0 ? homeBack : homePark;
                int causeBase = mi == 0 ? 1000 : 3000;
                string fnName = mi == 0 ? "backoffslow" : "parkfast";
                double[] cap = new double[n];
                for (int i = 0; i < n; i++) cap[i] = dist[i] + travelCapCounts[i];

                L("// " + (mi == 0 ? "back off: one continuous SLOW move off the sensor + the back-off distance." : "park: one continuous FAST move off the sensor + the park distance."));
                L("// Travel capped at 60 mm: a false at-sensor reading once drove an axis");
                L("// through its real sensor zone into the hard stop - never again.");
                L("int " + fnName + "()");
                L("{");
                L("    tsec = Time_sec();");
                L("    WaitNextTimeSlice();");
                for (int i = 0; i < n; i++)
                {
                    L("    dz" + i + " = chan[" + mch[i] + "].Dest;");
                    L("    rel" + i + " = 0; gone" + i + " = 0;");
                    L("    if" + At(i) + "{ fnd" + i + " = 0; Jog(" + mch[i] + ", " + F(-dir[i] * speed[i]) + "); } else fnd" + i + " = 1;");
                }
                L("    for(;;){");
                L("        WaitNextTimeSlice();");
                L("        alldone = 1;");
                for (int i = 0; i < n; i++)
                {
                    L("        if(!fnd" + i + "){");
                    L("            alldone = 0;");
                    L("            if" + DrivesOff(i) + "{ Jog(" + mch[i] + ", 0); fault = 1; persist.UserData[187] = " + (causeBase + i * 100 + 1) + "; }");
                    L("            else {");
                    L("                dj = chan[" + mch[i] + "].Dest - dz" + i + "; if(dj < 0) dj = -dj;");
                    L("                if(dj > " + F(cap[i]) + "){ Jog(" + mch[i] + ", 0); fault = 1; persist.UserData[187] = " + (causeBase + i * 100 + 2) + "; }");
                    L("                else if(gone" + i + " == 0){");
                    L("                    if(!" + At(i) + ") { gone" + i + " = 1; rel" + i + " = chan[" + mch[i] + "].Dest; }   // release edge - keep moving");
                    L("                } else {");
                    L("                    dj = chan[" + mch[i] + "].Dest - rel" + i + "; if(dj < 0) dj = -dj;");
                    L("                    if(dj >= " + F(dist[i]) + "){ Jog(" + mch[i] + ", 0); fnd" + i + " = 1; }   // distance done");
                    L("                }");
                    L("            }");
                    L("        }");
                }
                L("        if(Time_sec() - tsec > TMO){ fault = 1; persist.UserData[187] = " + (causeBase + 3) + "; }");
                L("        if(fault) break;");
                L("        if(alldone) break;");
                L("    }");
                for (int i = 0; i < n; i++) L("    Jog(" + mch[i] + ", 0);");
                for (int i = 0; i < n; i++) L("    while(!CheckDone(" + mch[i] + ")) WaitNextTimeSlice();   // let the decel finish");
                L("    return fault;");
                L("}");
                L("");
            }

            L("main()");
            L("{");
            L("    fault = 0;");
            L("    persist.UserData[187] = 0;");
            L("    // ENTRY GATE - move NOTHING until the local reads are stable AND match");
            L("    // the host's independent view in persist[189] (-1 = host couldn't read).");
            L("    ghost = persist.UserData[189];");
            L("    gprev = -1; gstable = 0; gt0 = Time_sec();");
            L("    for(;;){");
            L("        WaitNextTimeSlice();");
            L("        gm = 0;");
            for (int i = 0; i < n; i++) L("        if" + At(i) + " gm = gm | " + (1 << i) + ";");
            L("        persist.UserData[188] = gm;   // live mirror for the host log");
            L("        if(gm == gprev) gstable = gstable + 1; else { gstable = 0; gprev = gm; }");
            L("        if(gstable >= 200 && (ghost < 0 || gm == ghost)) break;");
            L("        if(Time_sec() - gt0 > 2.0){");
            L("            persist.UserData[190] = 9;");
            L("            persist.UserData[191] = (gm << 8) | (ghost & 0xFF);");
            L("            persist.UserData[194] = KanalogPresent;");
            for (int i = 0; i < n && i < 2; i++)
                L("            persist.UserData[" + (196 + i) + "] = ReadBit(" + bit[i] + ");");
            L("            printf(\"HelmHome: input gate FAILED\\n\");");
            L("            return;");
            L("        }");
            L("    }");
            L("    persist.UserData[190] = 10; persist.UserData[191] = gm;");
            for (int i = 0; i < n; i++)
            {
                L("    lm" + i + " = chan[" + mch[i] + "].LimitSwitchOptions; chan[" + mch[i] + "].LimitSwitchOptions = 0;");
                if (sch[i] >= 0)
                    L("    ls" + i + " = chan[" + sch[i] + "].LimitSwitchOptions; chan[" + sch[i] + "].LimitSwitchOptions = 0;");
            }
            L("    fault = seekfast();                  // 1) fast approach");
            WriteGmWithAxes();
            L("    persist.UserData[190] = 12; persist.UserData[192] = gm;");
            L("    if(!fault) fault = backoffslow();    // 2) ONE continuous slow back-off (release + margin)");
            WriteGmWithAxes();
            L("    persist.UserData[190] = 13; persist.UserData[193] = gm;");
            L("    if(!fault) fault = seekslow();       // 3) slow repeatable approach = the home");
            L("    persist.UserData[190] = 14;");
            L("    if(!fault){                          // 3b) zero AT the sensor reference edge, so the");
            for (int i = 0; i < n; i++)
            {
                L("        Zero(" + mch[i] + ");            //     DRO reads 0 here and then SHOWS the park travel");
                if (sch[i] >= 0) L("        Zero(" + sch[i] + ");");
            }
            L("    }");
            L("    if(!fault) fault = parkfast();       // 4) ONE continuous fast park (release + park distance)");
            L("    if(!fault){");
            L("        persist.UserData[190] = 15;");
            for (int i = 0; i < n; i++)
            {
                L("        Zero(" + mch[i] + ");");
                if (sch[i] >= 0) L("        Zero(" + sch[i] + ");");
            }
            L("        persist.UserData[190] = 16;");
            L("    } else {");
            for (int i = 0; i < n; i++) L("        Jog(" + mch[i] + ", 0);");
            L("    }");
            for (int i = 0; i < n; i++)
            {
                L("    chan[" + mch[i] + "].LimitSwitchOptions = lm" + i + ";");
                if (sch[i] >= 0) L("    chan[" + sch[i] + "].LimitSwitchOptions = ls" + i + ";");
            }
            L("    if(fault) printf(\"HelmHome: FAILED cause=%d\\n\", persist.UserData[187]);");
            L("    else printf(\"HelmHome: complete\\n\");");
            L("}");
            return B.ToString();
        }

        private static string ArrI(string name, int[] values)
        {
            string[] parts = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
                parts[i] = values[i].ToString(CultureInfo.InvariantCulture);
            return "int    " + name + "[N] = { " + string.Join(", ", parts) + " };";
        }

        private int ReadPersistInt(int idx)
        {
            try
            {
                lock (_kmLock)
                {
                    int v;
                    if (int.TryParse(_km.WriteLineReadLine("GetPersistDec " + idx).Trim(), out v)) return v;
                }
            }
            catch { }
            return -1;
        }

        private int ReadThreadActiveMask()
        {
            try
            {
                lock (_kmLock)
                {
                    if (_km.WaitToken(100) == KMOTION_TOKEN.KMOTION_LOCKED)
                    {
                        try
                        {
                            KM_MainStatus s = _km.GetStatus(false);
                            return s.ThreadActive;
                        }
                        finally
                        {
                            try { _km.ReleaseToken(); } catch { }
                        }
                    }
                }
            }
            catch { }
            return -1;
        }

        private string ResolveCProgram(string file)
        {
            file = (file ?? "").Trim();
            if (Path.IsPathRooted(file)) return file;
            return Path.Combine(Cfg.CProgramsDir, file);
        }

        public string ConsoleQuery(string cmd)
        {
            return WriteRead(cmd);
        }

        public bool ProbeActive
        {
            get { return _probeActive; }
        }

        public List<int> ProbeAxes()
        {
            List<int> axes = new List<int>();
            for (int i = 0; i < HelmSettings.MaxAxes; i++)
            {
                if (Cfg.AxisChannel[i] >= 0 && Cfg.HomeBit[i] >= 0) axes.Add(i);
            }
            return axes;
        }

        public string StartSwitchProbe()
        {
            if (_probeActive) return "";
            if (IsExecuting) return "A program or homing routine is running.";
            if (!Ready || _km == null) return "Not connected to the board yet.";
            List<int> axes = ProbeAxes();
            if (axes.Count == 0) return "No axis has a home SWITCH BIT set (HOMING tab).";
            string path = Path.Combine(Cfg.DataDir, "HelmProbe.c");
            try
            {
                File.WriteAllText(path, BuildProbeSource(axes));
            }
            catch (Exception ex)
            {
                return "Could not write the probe program: " + Describe(ex);
            }
            string compileErr = PreCompileCProgram(path);
            if (compileErr != null) return "Probe program compile failed: " + compileErr;

            _probePre = _probePost = _probeSettle = _probeSettled = -1;
            _probeOneShotDone = false;
            _probeAxes = axes;
            try
            {
                lock (_kmLock)
                {
                    _km.KillProgramThreads(new int[] { Cfg.HomeThread });
                    // The program zeroes the heartbeat when it publishes its first live mask; until
                    // then persist 180 holds whatever was there before.
                    _km.WriteLine("SetPersistDec" + ProbeHb + " -1");
                    _km.ExecuteProgram(Cfg.HomeThread, path, true);
                }
            }
            catch (Exception ex)
            {
                return "Could not start the probe: " + Describe(ex);
            }
            _stepChain.InvalidateAll();
            _probeActive = true;
            StartupLog.Write("probe: started on thread " + Cfg.HomeThread + " axes=" + axes.Count);
            return "";
        }

        public void StopSwitchProbe()
        {
            if (!_probeActive) return;
            _probeActive = false;
            try
            {
                lock (_kmLock)
                {
                    _km.KillProgramThreads(new int[] { Cfg.HomeThread });
                }
            }
            catch { }
            StartupLog.Write("probe: stopped");
        }

        public SwitchProbeData ReadSwitchProbe()
        {
            SwitchProbeData data = new SwitchProbeData();
            List<int> axes = _probeAxes;
            data.Axis = axes.ToArray();
            data.Bit = new int[axes.Count];
            data.Flicker = new int[axes.Count];
            for (int i = 0; i < axes.Count; i++) data.Bit[i] = Cfg.HomeBit[axes[i]];
            if (!_probeActive || !Ready) return data;

            data.LiveMask = ReadPersistInt(ProbeLive);
            data.Heartbeat = ReadPersistInt(ProbeHb);
            if (data.Heartbeat < 0) return data;   // no live reading published yet
            for (int i = 0; i < axes.Count; i++) data.Flicker[i] = ReadPersistInt(ProbeFlick + i);
            if (!_probeOneShotDone)
            {
                _probePre = ReadPersistInt(ProbePre);
                _probePost = ReadPersistInt(ProbePost);
                _probeSettle = ReadPersistInt(ProbeSettle);
                _probeSettled = ReadPersistInt(ProbeSettled);
                if (_probeSettle >= 0) _probeOneShotDone = true;
            }
            data.PreMask = _probePre;
            data.PostMask = _probePost;
            data.Settle = _probeSettle;
            data.SettledMask = _probeSettled;

            try
            {
                lock (_kmLock)
                {
                    if (_km.WaitToken(50) == KMOTION_TOKEN.KMOTION_LOCKED)
                    {
                        KM_MainStatus s;
                        try { s = _km.GetStatus(false); }
                        finally { try { _km.ReleaseToken(); } catch { } }
                        data.HostMask = 0;
                        for (int i = 0; i < axes.Count; i++)
                        {
                            int bit = data.Bit[i];
                            if (bit >= 128 && bit <= 143 && ((s.KanalogBitsStateInputs >> (bit - 128)) & 1) != 0)
                                data.HostMask |= 1 << i;
                        }
                        double x = 0, y = 0, z = 0, a = 0, b = 0, c = 0;
                        _gi.ReadCurInterpreterPosition(ref x, ref y, ref z, ref a, ref b, ref c);
                        data.Pos[0] = x;
                        data.Pos[1] = y;
                        data.Pos[2] = z;
                        data.Pos[3] = a;
                        data.Pos[4] = b;
                        data.Pos[5] = c;
                        data.Ok = true;
                    }
                }
            }
            catch { }
            return data;
        }

        private string BuildProbeSource(List<int> axes)
        {
            int n = axes.Count;
            int[] bit = new int[n];
            for (int i = 0; i < n; i++) bit[i] = Cfg.HomeBit[axes[i]];

            StringBuilder b = new StringBuilder();
            b.AppendLine("#include \"KMotionDef.h\"");
            b.AppendLine("// TorveFen home-switch probe (auto-generated from Setup - do not edit).");
            b.AppendLine("// DIAGNOSTIC ONLY: reads the home inputs and reports them in persist vars.");
            b.AppendLine("// It NEVER jogs, moves or enables anything - the operator hand-jogs.");
            b.AppendLine("#define N " + n);
            b.AppendLine(ArrI("Bit", bit));
            b.AppendLine("#define P_LIVE   persist.UserData[" + ProbeLive + "]");
            b.AppendLine("#define P_PRE    persist.UserData[" + ProbePre + "]");
            b.AppendLine("#define P_POST   persist.UserData[" + ProbePost + "]");
            b.AppendLine("#define P_SETTLE persist.UserData[" + ProbeSettle + "]");
            b.AppendLine("#define P_HB     persist.UserData[" + ProbeHb + "]");
            b.AppendLine("#define P_SETTLED persist.UserData[" + ProbeSettled + "]");
            b.AppendLine("#define P_FLICK  " + ProbeFlick);
            b.AppendLine();
            b.AppendLine("int ProbeMask(){ int m=0,i; for(i=0;i<N;i++) if(ReadBit(Bit[i])) m|=(1<<i); return m; }");
            b.AppendLine();
            b.AppendLine("main()");
            b.AppendLine("{");
            b.AppendLine("    int i, m, prev, stable, slices;");
            b.AppendLine("    P_SETTLE = -1;");
            b.AppendLine("    P_PRE = ProbeMask();          // deliberately BEFORE any WaitNextTimeSlice");
            b.AppendLine("    WaitNextTimeSlice();");
            b.AppendLine("    P_POST = ProbeMask();         // after exactly ONE slice = what Seek() trusts today");
            b.AppendLine("    // How many slices until the reading stops changing. If PRE/POST differ from");
            b.AppendLine("    // the settled value, the first reads after a load are stale.");
            b.AppendLine("    prev = P_POST; stable = 0; slices = 0;");
            b.AppendLine("    while(slices < 2000){");
            b.AppendLine("        WaitNextTimeSlice();");
            b.AppendLine("        slices++;");
            b.AppendLine("        m = ProbeMask();");
            b.AppendLine("        if(m == prev){ stable++; if(stable >= 50){ P_SETTLE = slices - stable; break; } }");
            b.AppendLine("        else { prev = m; stable = 0; }");
            b.AppendLine("    }");
            b.AppendLine("    P_SETTLED = prev;             // the value the reading settled ON (compare with PRE/POST)");
            b.AppendLine("    for(i=0;i<N;i++) persist.UserData[P_FLICK+i] = 0;");
            b.AppendLine("    prev = ProbeMask(); P_LIVE = prev; P_HB = 0;");
            b.AppendLine("    for(;;){                      // live readout + board-side edge counters");
            b.AppendLine("        WaitNextTimeSlice();      // fresh Kanalog input read - do NOT remove");
            b.AppendLine("        m = ProbeMask();");
            b.AppendLine("        for(i=0;i<N;i++) if(((m ^ prev) >> i) & 1) persist.UserData[P_FLICK+i]++;");
            b.AppendLine("        prev = m; P_LIVE = m; P_HB++;");
            b.AppendLine("    }");
            b.AppendLine("}");
            return b.ToString();
        }

        public bool Run(string file, int startLine, RunKind kind, int endLine = -1, Func<double[], string> finalGate = null)
        {
            return RunCore(file, startLine, endLine, kind, kind != RunKind.Mdi, 0, finalGate);
        }

        // Active work origin (X, Y, Z incl. tool length) in mm; caller holds _kmLock.
        private double[] ReadRunOriginMmLocked()
        {
            try
            {
                KM_Interpreter.KM_Interpreter_SetupParams sp = _gi.SetupParams;
                double toMm = sp.LengthUnits == CANON_UNITS.CANON_UNITS_MM ? 1.0 : Units.MmPerInch;
                int fixture = sp.OriginIndex;
                if (fixture < 1)
                {
                    try { fixture = (int)sp.GetParameter(5220); }
                    catch { }
                }
                if (fixture < 1 || fixture > 9) fixture = 1;
                double toolLen = 0;
                try { toolLen = sp.ToolLengthOffset; }
                catch { }
                double[] origin = new double[3];
                for (int i = 0; i < 3; i++)
                {
                    double fixtureOffset = sp.GetParameter(5221 + (fixture - 1) * 20 + i);
                    double g92 = sp.GetParameter(5211 + i);
                    origin[i] = (fixtureOffset + g92 + (i == 2 ? toolLen : 0)) * toMm;
                }
                return origin;
            }
            catch
            {
                return null;
            }
        }

        private bool RunCore(string file, int startLine, int endLine, RunKind kind, bool collect, int restart, Func<double[], string> finalGate = null)
        {
            if (IsExecuting) return false;
            if (!Ready)
            {
                LastError = "Controller not initialized yet.";
                return false;
            }
            _stepChain.InvalidateAll();
            ClearZFloorCross();
            lock (_completeGate)
            {
                if (_owedCallbacks > 0)
                {
                    if (Environment.TickCount - _forcedAtTick < 10000)
                    {
                        LastError = "The controller is still settling after the forced stop — wait a few seconds and try again.";
                        return false;
                    }
                    _owedCallbacks = 0;
                }
            }
            if (kind != RunKind.Preview && _axisDefsPending)
            {
                LastError = "Axis map not on the board yet — connect the machine first.";
                return false;
            }

            _runFile = file;
            _resumeCount = 0;
            _lastStopLine = -1;
            _runEndLine = endLine;
            _runCollect = collect;
            _runTotalLines = 0;
            _seqLineBase = Math.Max(0, startLine - 1);
            _physLine = -1;
            if (kind == RunKind.Preview)
            {
                if (endLine >= 0)
                {
                    _runTotalLines = endLine + 1;
                }
                else
                {
                    _runTotalLines = 0;
                    try { _runTotalLines = File.ReadAllLines(file).Length; }
                    catch { }
                    if (_runTotalLines <= 0) _runTotalLines = int.MaxValue;
                }
            }
            bool lifted = kind == RunKind.Preview && !_axisDefsPending;
            if (lifted) LiftSoftLimits();

            bool started = false;
            try
            {
                LastError = "";
                lock (_kmLock)
                {
                    if (finalGate != null && kind == RunKind.Job)
                    {
                        string refusal = null;
                        try { refusal = finalGate(ReadRunOriginMmLocked()); }
                        catch (Exception ex)
                        {
                            StartupLog.Write("gate: final-gate check failed (" + ex.Message + ") — allowing (outer gate already ran)");
                        }
                        if (refusal != null)
                        {
                            StartupLog.Write("gate: FINAL REFUSAL at Interpret — " + refusal.Replace('\n', ' '));
                            LastError = refusal;
                            return false;
                        }
                    }
                    _gi.Abort();
                    _cm.ClearAbort();
                    _cm.ClearHalt();
                    ClearErrRing();
                    _cm.IsSimulation = kind == RunKind.Preview;
                    if (kind == RunKind.Preview && !_planPending)
                    {
                        int fixture = 0;
                        try
                        {
                            fixture = _gi.SetupParams.OriginIndex;
                            if (fixture < 1) fixture = (int)_gi.SetupParams.GetParameter(5220);
                        }
                        catch { fixture = 0; }
                        _previewSavedFixture = fixture >= 1 && fixture <= 9 ? fixture : 0;
                    }
                    else
                    {
                        _previewSavedFixture = 0;
                    }
                    if (collect)
                    {
                        bool suspect = false;
                        try { suspect = _gi.SetupParams.OriginIndex < 1; }
                        catch { }
                        _collectFrameSuspect = suspect;
                        StartCollecting();
                    }
                    lock (_completeGate)
                    {
                        _runSeq++;
                        _runEnabledMask = _lastEnMask;
                        _axisFaultPolls = 0;
                        ActiveRun = kind;
                    }
                    int rc = _gi.Interpret(file, startLine, endLine, restart);
                    if (rc != 0)
                    {
                        ActiveRun = RunKind.None;
                        _cm.IsSimulation = false;
                        LastError = "Interpret failed to start (rc=" + rc + ")";
                        return false;
                    }
                }
                started = true;
                return true;
            }
            catch (Exception ex)
            {
                ActiveRun = RunKind.None;
                try
                {
                    lock (_kmLock) { _cm.IsSimulation = false; }
                }
                catch { }
                LastError = Describe(ex);
                return false;
            }
            finally
            {
                if (lifted && !started)
                {
                    try { PushSoftLimits(); }
                    catch { }
                }
            }
        }

        public void Halt()
        {
            if (_gi == null) return;
            _stepChain.InvalidateAll();
            if (_homingActive)
            {
                _homingAbort = true;
                try
                {
                    lock (_kmLock) { _km.KillProgramThreads(new int[] { Cfg.HomeThread }); }
                }
                catch { }
                StopAllJogs();
            }
            if (_probeSeqActive) _probeSeqAbort = true;
            bool inRun = ActiveRun == RunKind.Job || ActiveRun == RunKind.Mdi;
            if (inRun) _haltRequestTick = Environment.TickCount;
            try
            {
                lock (_kmLock) { _gi.Halt(); }
            }
            catch (Exception ex)
            {
                LastError = Describe(ex);
            }
            // A tool-change pause's board program would go on waiting for its acknowledge, and
            // RESUME, FROM LINE and TOOL CHANGE would stay refused after the STOP.
            if (inRun)
            {
                try
                {
                    lock (_kmLock) { _km.KillProgramThreads(new int[] { Cfg.ToolChangeThread }); }
                }
                catch { }
            }
        }

        public bool FeedHoldToggle()
        {
            if (_km == null) return false;
            try
            {
                lock (_kmLock)
                {
                    if (_km.WriteLineReadLine("GetStopState").Trim() == "0") _km.Feedhold();
                    else _km.ResumeFeedhold();
                }
                return true;
            }
            catch (Exception ex)
            {
                LastError = Describe(ex);
                return false;
            }
        }

        public static StopClearStep StopClearAction(int stopState)
        {
            if (stopState == 0) return StopClearStep.Ready;
            if (stopState >= 3) return StopClearStep.ClearLatch;
            return StopClearStep.Wait;
        }

        private int ReadStopState()
        {
            string r = WriteRead("GetStopState");
            int v;
            if (r == null || !int.TryParse(r.Trim(), out v)) return -1;
            return v;
        }

        public string ClearFeedHoldForRetract(int timeoutMs)
        {
            if (_km == null) return "not connected";
            bool clear = false;
            for (int waited = 0; waited <= timeoutMs; waited += 40)
            {
                StopClearStep step = StopClearAction(ReadStopState());
                if (step == StopClearStep.Ready)
                {
                    clear = true;
                    break;
                }
                if (step == StopClearStep.ClearLatch) CmdOk("StopImmediate2");
                Thread.Sleep(40);
            }
            if (!clear)
            {
                CmdOk("StopImmediate2");
                Thread.Sleep(40);
                clear = ReadStopState() == 0;
            }
            if (!clear) return "feed hold did not clear (buffer still owns motion)";
            try
            {
                lock (_kmLock)
                {
                    _gi.Abort();
                    _cm.ClearAbort();
                    _cm.ClearHalt();
                }
            }
            catch (Exception ex)
            {
                LastError = Describe(ex);
            }
            return "";
        }

        public bool WindSupported
        {
            get { return true; }
        }

        public bool SetWindRate(double signedFraction)
        {
            if (ActiveRun != RunKind.Job) signedFraction = 0;
            return CmdOk("SetFROTemp " + signedFraction.ToString("0.####", CultureInfo.InvariantCulture));
        }

        public bool RunGCodeLine(string line)
        {
            if (IsExecuting) return false;
            try
            {
                string path = Path.Combine(Cfg.DataDir, "Temp_Gcode_Helm.ngc");
                File.WriteAllText(path, "%" + Environment.NewLine + line + Environment.NewLine + "%" + Environment.NewLine);
                return Run(path, 0, RunKind.Mdi, -1, null);
            }
            catch (Exception ex)
            {
                LastError = Describe(ex);
                return false;
            }
        }

        public bool BeginRunFromLinePlan(string file, int line, double safeZMachineMm = double.NaN)
        {
            if (IsExecuting)
            {
                LastError = "A program or routine is already running.";
                return false;
            }
            if (!Ready)
            {
                LastError = "Controller not initialized yet.";
                return false;
            }
            if (_axisDefsPending)
            {
                LastError = "Axis map not on the board yet — connect the machine first.";
                return false;
            }
            if (line < 1)
            {
                LastError = "Pick a line after the first one.";
                return false;
            }
            _planSafeZMachineMm = safeZMachineMm;
            try
            {
                lock (_kmLock)
                {
                    KM_Interpreter.KM_Interpreter_SetupParams sp = _gi.SetupParams;
                    _preplanToolIdx = sp.CurrentToolSlot;
                    _preplanSelIdx = sp.SelectedToolSlot;
                    _preplanToolLen = sp.ToolLengthOffset;
                    _preplanToolX = sp.ToolXOffset;
                    _preplanToolY = sp.ToolYOffset;
                }
            }
            catch
            {
                _preplanToolIdx = _preplanSelIdx = 0;
                _preplanToolLen = _preplanToolX = _preplanToolY = 0;
            }
            _planFile = file;
            _planLine = line;
            _planPending = true;
            if (!RunCore(file, 0, line - 1, RunKind.Preview, false, 1, null))
            {
                _planPending = false;
                return false;
            }
            StartupLog.Write("run-from-line: dry-run 0.." + (line - 1) + " started");
            return true;
        }

        private void FinishRunFromLinePlan(int status, string err)
        {
            Action<RunFromLinePlan, string> cb = RunFromLinePlanReady;
            if (status != 0 && status != 1005 && err.Length > 0)
            {
                StartupLog.Write("run-from-line: dry-run failed: " + err);
                if (cb != null) cb(null, "The program fails before that line: " + err);
                return;
            }
            try
            {
                RunFromLinePlan plan = new RunFromLinePlan { File = _planFile, StartLine = _planLine };
                lock (_kmLock)
                {
                    KM_Interpreter.KM_Interpreter_SetupParams sp = _gi.SetupParams;
                    double toMm = sp.LengthUnits == CANON_UNITS.CANON_UNITS_MM ? 1.0 : Units.MmPerInch;
                    plan.StartXmm = sp.X_AxisPosition * toMm;
                    plan.StartYmm = sp.Y_AxisPosition * toMm;
                    plan.StartZmm = sp.Z_AxisPosition * toMm;
                    plan.ToolSlot = ToolSlotFromIndex(sp, sp.CurrentToolSlot, sp.SelectedToolSlot);
                    plan.SelectedToolSlot = ToolSlotFromIndex(sp, sp.SelectedToolSlot, sp.CurrentToolSlot);
                    plan.ToolLenOffsetMm = sp.ToolLengthOffset * toMm;
                    plan.FixtureIndex = sp.OriginIndex;
                    plan.AbsMode = sp.DistanceMode == DISTANCE_MODE.MODE_ABSOLUTE;
                    plan.MetricMode = toMm == 1.0;
                    plan.FeedMmMin = sp.FeedRate * toMm;
                    plan.SpindleRpm = sp.SpindleSpeed;
                    CANON_DIRECTION dir = sp.SpindleDirection;
                    plan.SpindleDir = dir == CANON_DIRECTION.CANON_COUNTERCLOCKWISE ? -1
                        : dir == CANON_DIRECTION.CANON_CLOCKWISE ? 1 : 0;
                }
                plan.SafeZMachineMm = double.IsNaN(_planSafeZMachineMm) ? Cfg.SafeZMachineMm : _planSafeZMachineMm;
                plan.PlungeFeedMmMin = Cfg.ReapproachPlungeFeedMmMin;
                try
                {
                    string[] lines = File.ReadAllLines(_planFile);
                    if (_planLine >= 0 && _planLine < lines.Length) plan.LineText = lines[_planLine].Trim();
                    // A tool is only trusted when a T word appears before the start line.
                    bool sawT = false;
                    for (int i = 0; i < _planLine && i < lines.Length && !sawT; i++)
                    {
                        string text = lines[i];
                        int paren = text.IndexOf('(');
                        if (paren >= 0) text = text.Substring(0, paren);
                        text = text.ToUpperInvariant();
                        for (int k = 0; k + 1 < text.Length; k++)
                        {
                            if (text[k] == 'T' && char.IsDigit(text[k + 1]) && (k == 0 || !char.IsLetterOrDigit(text[k - 1])))
                            {
                                sawT = true;
                                break;
                            }
                        }
                    }
                    if (!sawT)
                    {
                        plan.ToolSlot = -1;
                        plan.SelectedToolSlot = -1;
                    }
                }
                catch { }
                if (plan.SpindleDir == 0)
                    plan.Warnings.Add("The program has not started the spindle before this line — it stays OFF.");
                if (plan.FeedMmMin <= 0.01)
                    plan.Warnings.Add("No feed rate is active before this line — a feed move will fault until an F word.");
                StartupLog.Write(string.Format(CultureInfo.InvariantCulture,
                    "run-from-line: plan line={0} start=({1:F2},{2:F2},{3:F2})mm T{4} fix={5} G9{6} {7} F{8:F0} S{9:F0} dir={10}",
                    plan.StartLine, plan.StartXmm, plan.StartYmm, plan.StartZmm, plan.ToolSlot, plan.FixtureIndex,
                    !plan.AbsMode ? 1 : 0, plan.MetricMode ? "G21" : "G20", plan.FeedMmMin, plan.SpindleRpm, plan.SpindleDir));
                if (cb != null) cb(plan, null);
            }
            catch (Exception ex)
            {
                if (cb != null) cb(null, Describe(ex));
            }
        }

        public void CancelRunFromLinePlan()
        {
            if (_gi == null || IsExecuting) return;
            try
            {
                lock (_kmLock)
                {
                    _gi.InitializeInterpreter();
                    KM_Interpreter.KM_Interpreter_SetupParams sp = _gi.SetupParams;
                    sp.CurrentToolSlot = _preplanToolIdx;
                    sp.SelectedToolSlot = _preplanSelIdx;
                    sp.ToolLengthOffset = _preplanToolLen;
                    sp.ToolXOffset = _preplanToolX;
                    sp.ToolYOffset = _preplanToolY;
                }
                StartupLog.Write("run-from-line: plan cancelled — interpreter re-initialized, tool state restored");
            }
            catch (Exception ex)
            {
                LastError = Describe(ex);
            }
        }

        public bool ExecuteRunFromLine(RunFromLinePlan plan, Func<double[], string> finalGate = null)
        {
            if (plan == null) return false;
            if (IsExecuting)
            {
                LastError = "A program or routine is already running.";
                return false;
            }
            if (!Ready)
            {
                LastError = "Controller not initialized yet.";
                return false;
            }
            if (_axisDefsPending)
            {
                LastError = "Axis map not on the board yet.";
                return false;
            }

            int disabledAxis = -1;
            try
            {
                lock (_kmLock)
                {
                    if (_km.WaitToken(100) == KMOTION_TOKEN.KMOTION_LOCKED)
                    {
                        try
                        {
                            KM_MainStatus s = _km.GetStatus(false);
                            for (int i = 0; i < HelmSettings.MaxAxes && disabledAxis < 0; i++)
                            {
                                if (Cfg.AxisChannel[i] >= 0 && s.GetAxisEnabled(Cfg.AxisChannel[i]) == 0) disabledAxis = i;
                            }
                        }
                        finally
                        {
                            try { _km.ReleaseToken(); } catch { }
                        }
                    }
                }
            }
            catch { }
            if (disabledAxis >= 0)
            {
                LastError = HelmSettings.AxisNames[disabledAxis] + " axis is disabled — run INIT to re-enable the drives, then CYCLE START to resume.";
                return false;
            }

            try
            {
                if (plan.SpindleDir != 0)
                {
                    lock (_kmLock)
                    {
                        _gi.SetupParams.SpindleSpeed = plan.SpindleRpm;
                        _gi.InvokeAction(HelmSettings.ActionIndexS, false);
                        _gi.InvokeAction(plan.SpindleDir < 0 ? HelmSettings.ActionIndexM4 : HelmSettings.ActionIndexM3, false);
                    }
                    int spinupMs = (int)(Math.Max(0.0, Math.Min(60.0, Cfg.SpindleSpinupSec)) * 1000.0);
                    if (spinupMs > 0)
                    {
                        StartupLog.Write("resume: spindle started — waiting " + (spinupMs / 1000.0).ToString("0.#") + " s for spin-up before any motion");
                        ProbeSequenceActive = true;
                        try { Thread.Sleep(spinupMs); }
                        finally { ProbeSequenceActive = false; }
                        if (_probeSeqAbort) { LastError = "Stopped during the spindle spin-up — the job did not start."; return false; }
                    }
                }

                lock (_kmLock)
                {
                    KM_Interpreter.KM_Interpreter_SetupParams sp = _gi.SetupParams;
                    double toMm = sp.LengthUnits == CANON_UNITS.CANON_UNITS_MM ? 1.0 : Units.MmPerInch;
                    double safeZ = plan.SafeZMachineMm / toMm - sp.Z_OriginOffset - sp.Z_AxisOffset - sp.ToolLengthOffset;
                    _gi.ResumeSafeRelAbs = 1;
                    _gi.ResumeSafeZ = safeZ;
                    _gi.ResumeMoveToSafeZ = true;
                    _gi.ResumeTraverseXY = true;
                    _gi.ResumeTraverseSafeX = plan.StartXmm / toMm;
                    _gi.ResumeTraverseSafeY = plan.StartYmm / toMm;
                    _gi.ResumeSafeStartSpindle = plan.SpindleDir != 0;
                    _gi.ResumeSafeSpindleCWCCW = plan.SpindleDir < 0 ? 1 : 0;
                    _gi.ResumeDoSafeFeedZ = true;
                    _gi.ResumeFeedSafeZ = plan.StartZmm / toMm;
                    _gi.ResumeZFeedRate = plan.PlungeFeedMmMin / toMm;
                    _gi.ResumeRestoreFeedRate = plan.FeedMmMin > 0.01;
                    _gi.ResumeFeedRate = plan.FeedMmMin / toMm;
                    _gi.CanResume = true;
                }
                StartupLog.Write("run-from-line: executing from line " + plan.StartLine);
                bool ok = RunCore(plan.File, plan.StartLine, -1, RunKind.Job, true, 0, finalGate);
                if (!ok)
                {
                    try
                    {
                        lock (_kmLock) { _gi.CanResume = false; }
                    }
                    catch { }
                }
                return ok;
            }
            catch (Exception ex)
            {
                LastError = Describe(ex);
                return false;
            }
        }

        public void EStop()
        {
            if (_km == null) return;
            _stepChain.InvalidateAll();
            // The operator's own stop: the run's 1005 completion is not an unexpected abort.
            if (ActiveRun == RunKind.Job || ActiveRun == RunKind.Mdi) _haltRequestTick = Environment.TickCount;
            _homingAbort = true;
            _probeSeqAbort = true;
            _wdLoaded = false;
            _wdFailCount = 0;
            lock (_kmLock)
            {
                if (_homingActive)
                {
                    try { _km.KillProgramThreads(new int[] { Cfg.HomeThread }); }
                    catch { }
                }
                try { _km.KillProgramThreads(new int[] { 2, 3, 4, 5, 6, 7 }); }
                catch { }
                try { _gi.Halt(); }
                catch { }
                try { _gi.Abort(); }
                catch { }
            }
            StopAllJogs();
            foreach (int ch in Cfg.ServoChannels)
                Cmd("DisableAxis" + ch);
            _sessionHomedMask = 0;
            if (ActiveRun != RunKind.None) ForceCompleteRun("EMERGENCY STOP", 1005);
        }

        private void ForceCompleteRun(string reason, int status)
        {
            RunKind kind = ActiveRun;
            if (kind == RunKind.None) return;
            int seq = _runSeq;
            StartupLog.Write("kflop: forcing run completion (" + (reason.Length > 0 ? reason : "E-STOP") + ")");
            new Thread(delegate()
            {
                try
                {
                    lock (_kmLock) { _gi.Halt(); }
                }
                catch { }
                if (CompleteRun(kind, status, reason, seq, -1))
                {
                    lock (_completeGate)
                    {
                        _owedCallbacks++;
                        _forcedAtTick = Environment.TickCount;
                    }
                }
            })
            {
                IsBackground = true,
                Name = "ForceComplete"
            }.Start();
        }

        public void InvokeAction(int index)
        {
            if (_gi == null) return;
            _stepChain.InvalidateAll();
            try
            {
                lock (_kmLock) { _gi.InvokeAction(index, false); }
            }
            catch (Exception ex)
            {
                LastError = Describe(ex);
            }
            // An action program may rewrite the board's soft limits; re-push when idle.
            new Thread(delegate()
            {
                try
                {
                    Thread.Sleep(3500);
                    TryRepushLimitsIdle();
                    Thread.Sleep(4500);
                    TryRepushLimitsIdle();
                }
                catch { }
            })
            {
                IsBackground = true,
                Name = "PostActionLimits"
            }.Start();
        }

        private void OnStatusUpdated(int lineno, string msg)
        {
            Action<int> cb = ExecLineChanged;
            if (cb != null) cb(lineno);
        }

        private void OnCompleted(int status, int lineno, int sequence, string err)
        {
            StartupLog.Write("kflop: completed status=" + status + " line=" + lineno + " seq=" + sequence
                + (string.IsNullOrEmpty(err) ? "" : " err=" + err));
            lock (_completeGate)
            {
                if (_owedCallbacks > 0)
                {
                    _owedCallbacks--;
                    StartupLog.Write("kflop: stale completion consumed (owed by a forced stop)");
                    return;
                }
            }

            // A preview can stop early (e.g. at an M-code); resume it to the end.
            if (ActiveRun == RunKind.Preview && status == 0 && string.IsNullOrEmpty(err) && _runTotalLines > 0
                && lineno > 0 && lineno < _runTotalLines && lineno > _lastStopLine && _resumeCount < 200)
            {
                _lastStopLine = lineno;
                _resumeCount++;
                int resumeFrom = lineno;
                int seqAtStop = _runSeq;
                new Thread(delegate()
                {
                    try
                    {
                        lock (_completeGate)
                        {
                            if (ActiveRun != RunKind.Preview || _runSeq != seqAtStop)
                            {
                                StartupLog.Write("kflop: preview resume dropped (run no longer active)");
                                return;
                            }
                        }
                        StartupLog.Write("kflop: preview resume from line " + resumeFrom);
                        _seqLineBase = Math.Max(0, resumeFrom - 1);
                        _physLine = -1;
                        int rc;
                        lock (_kmLock)
                        {
                            _cm.IsSimulation = true;
                            rc = _gi.Interpret(_runFile, resumeFrom, _runEndLine, 0);
                        }
                        if (rc == 0) return;
                        CompleteRun(RunKind.Preview, 0, "", seqAtStop, -1);
                    }
                    catch
                    {
                        CompleteRun(RunKind.Preview, 0, "", seqAtStop, -1);
                    }
                })
                {
                    IsBackground = true,
                    Name = "PreviewResume"
                }.Start();
                return;
            }

            RunKind kindNow = ActiveRun;
            int seqNow = _runSeq;
            int lineNow = lineno;
            new Thread(delegate() { CompleteRun(kindNow, status, err, seqNow, lineNow); })
            {
                IsBackground = true,
                Name = "RunComplete"
            }.Start();
        }

        private bool CompleteRun(RunKind kind, int status, string err, int seq, int lineno = -1)
        {
            lock (_completeGate)
            {
                if (seq != _runSeq || ActiveRun == RunKind.None) return false;
                ActiveRun = RunKind.None;
            }
            LastCompletionLine = lineno;
            try
            {
                if (kind == RunKind.Preview)
                {
                    lock (_kmLock) { _cm.IsSimulation = false; }
                }
            }
            catch { }

            if (kind == RunKind.Preview && _previewSavedFixture >= 1)
            {
                int fixture = _previewSavedFixture;
                _previewSavedFixture = 0;
                try
                {
                    bool restored = false;
                    lock (_kmLock)
                    {
                        if (_gi.SetupParams.OriginIndex != fixture)
                        {
                            _gi.SetupParams.OriginIndex = -1;
                            _gi.ChangeFixtureNumber(fixture);
                            try { _gi.SaveVars(); }
                            catch { }
                            restored = true;
                        }
                    }
                    if (restored)
                    {
                        PersistParams(new Dictionary<int, double> { { 5220, fixture } });
                        StartupLog.Write("preview: fixture restored to G"
                            + (fixture <= 6 ? (53 + fixture).ToString(CultureInfo.InvariantCulture) : "59." + (fixture - 6))
                            + " (a WCS word in the previewed file had changed the active work system)");
                    }
                }
                catch (Exception ex)
                {
                    StartupLog.Write("preview: fixture restore failed — " + ex.Message);
                }
            }
            else
            {
                _previewSavedFixture = 0;
            }

            try { PushSoftLimits(); }
            catch { }

            if (_planPending && kind == RunKind.Preview)
            {
                _planPending = false;
                FinishRunFromLinePlan(status, err ?? "");
                return true;
            }
            if (_runCollect && (kind == RunKind.Preview || kind == RunKind.Job)) FinishCollecting();

            if (status == 1005 && (kind == RunKind.Job || kind == RunKind.Mdi) && _haltRequestTick == 0)
            {
                if (string.IsNullOrEmpty(err) || err.Trim() == "GCode Aborted")
                {
                    string boardErrs = ErrRingText();
                    err = "Aborted by the controller — no STOP was pressed. "
                        + (boardErrs.Length > 0 ? "Board said: " + boardErrs : "No reason was reported — forensics are in startup.log.");
                    StartupLog.Write("run: UNEXPECTED 1005 abort — " + (boardErrs.Length > 0 ? "board errors: " + boardErrs : "no board error text"));
                    DumpAbortForensics();
                }
            }

            Action<RunKind, int, string> cb = RunCompleted;
            if (cb != null) cb(kind, status, err ?? "");
            return true;
        }

        private void DumpAbortForensics()
        {
            try
            {
                StringBuilder sb = new StringBuilder("abort forensics:");
                int mask = ReadThreadActiveMask();
                sb.Append(" threadsActive=").Append(mask >= 0 ? Convert.ToString(mask, 2).PadLeft(8, '0') : "?");
                for (int i = 0; i < 3; i++)
                {
                    int ch = Cfg.AxisChannel[i];
                    if (ch < 0) continue;
                    sb.Append("  ch").Append(ch)
                        .Append(" dest=").Append((ConsoleQuery("Dest" + ch) ?? "?").Trim())
                        .Append(" lim=").Append((ConsoleQuery("SoftLimitNeg" + ch) ?? "?").Trim())
                        .Append("..").Append((ConsoleQuery("SoftLimitPos" + ch) ?? "?").Trim());
                }
                StartupLog.Write(sb.ToString());
            }
            catch (Exception ex)
            {
                StartupLog.Write("abort forensics failed: " + ex.Message);
            }
        }

        public bool ProbeConfigured
        {
            get { return Cfg.ProbeBit >= 0; }
        }

        public bool ProbeSequenceActive
        {
            get { return _probeSeqActive; }
            set
            {
                _probeSeqActive = value;
                if (value) _probeSeqAbort = false;
            }
        }

        public string MachineMoveAndWait(int axis, double machineTargetMm, double velMmSec, Func<bool> abort)
        {
            if (!Ready || _km == null) return "Not connected to the board.";
            if (axis < 0 || axis >= HelmSettings.MaxAxes || Cfg.AxisChannel[axis] < 0) return "Axis not installed.";
            string tg = ThreadGate();
            if (tg != null) return tg;

            int ch = Cfg.AxisChannel[axis];
            double cpmm = Cfg.CountsPerInch[axis] / Units.MmPerInch;
            double targetCounts = machineTargetMm * cpmm;
            double velCounts = Math.Max(1.0, velMmSec * cpmm);
            int enabled = -1;
            try
            {
                lock (_kmLock)
                {
                    if (_km.WaitToken(100) == KMOTION_TOKEN.KMOTION_LOCKED)
                    {
                        try { enabled = _km.GetStatus(false).GetAxisEnabled(ch); }
                        finally { try { _km.ReleaseToken(); } catch { } }
                    }
                }
            }
            catch { }
            if (enabled == 0) return HelmSettings.AxisNames[axis] + " axis is not enabled — run INIT first.";

            if (!CmdOk("MoveAtVel" + ch + "=" + targetCounts.ToString("F1", CultureInfo.InvariantCulture) + " "
                + velCounts.ToString("F1", CultureInfo.InvariantCulture)))
                return "The move command did not reach the board.";

            int timeoutMs = (int)(1000.0 / Math.Max(0.5, velMmSec) * 1000.0) + 10000;
            int waited = 0;
            while (waited < timeoutMs)
            {
                Thread.Sleep(100);
                waited += 100;
                if (_probeSeqAbort || (abort != null && abort()))
                {
                    CmdOk("Jog" + ch + "=0");
                    return "Move aborted.";
                }
                string r = WriteRead("CheckDone" + ch);
                if (r != null)
                {
                    r = r.Trim();
                    if (r == "1") return "";
                    if (r == "-1")
                    {
                        CmdOk("Jog" + ch + "=0");
                        return HelmSettings.AxisNames[axis] + " axis disabled (servo fault) during the move.";
                    }
                }
            }
            CmdOk("Jog" + ch + "=0");
            return "The move timed out.";
        }

        public string ProbeZDownAndWait(double maxDistMm, double feedMmMin, out double contactMachineZmm, out double contactWorkZmm, Func<bool> abort)
        {
            contactMachineZmm = 0;
            contactWorkZmm = 0;
            if (!Ready || _km == null) return "Not connected to the board.";
            if (!ProbeConfigured) return "No probe input configured (SETUP → PROBE · LIMITS).";
            if (Cfg.AxisChannel[2] < 0) return "No Z axis channel configured.";
            if (_probeActive) return "The switch-probe diagnostic owns the probe thread — close it first.";
            if (_homingActive) return "Homing is running.";
            string tg = ThreadGate();
            if (tg != null) return tg;

            int ch = Cfg.AxisChannel[2];
            double cpmm = Cfg.CountsPerInch[2] / Units.MmPerInch;
            double feedMmSec = Math.Max(0.05, feedMmMin / 60.0);
            string r = WriteRead("ReadBit" + Cfg.ProbeBit);
            int probeNow;
            if (r != null && int.TryParse(r.Trim(), out probeNow))
            {
                if (Cfg.ProbeActiveLow ? probeNow == 0 : probeNow != 0)
                    return "The probe is ALREADY TRIGGERED before any motion — plate touching the tool or a shorted/mis-wired probe input. Nothing moved.";
            }

            string path = Path.Combine(Cfg.DataDir, "HelmZProbe.c");
            try
            {
                File.WriteAllText(path, BuildZProbeSource(ch, cpmm, maxDistMm, feedMmSec));
            }
            catch (Exception ex)
            {
                return "Could not write the probe program: " + Describe(ex);
            }
            string compileErr = PreCompileCProgram(path);
            if (compileErr != null) return "Probe program compile failed: " + compileErr;

            try
            {
                lock (_kmLock)
                {
                    _km.WriteLine("SetPersistDec" + PvProbeResult + " 0");
                    _km.WriteLine("SetPersistDec" + PvProbeLatch + " 0");
                    _km.KillProgramThreads(new int[] { Cfg.HomeThread });
                    _km.ExecuteProgram(Cfg.HomeThread, path, true);
                }
            }
            catch (Exception ex)
            {
                return "Could not start the probe move: " + Describe(ex);
            }

            int timeoutMs = (int)(maxDistMm / feedMmSec * 1000.0) + 20000;
            int waited = 0;
            int lost = 0;
            bool ended = false;
            Thread.Sleep(200);
            do
            {
                if (_probeSeqAbort || (abort != null && abort()))
                {
                    try
                    {
                        lock (_kmLock) { _km.KillProgramThreads(new int[] { Cfg.HomeThread }); }
                    }
                    catch { }
                    CmdOk("Jog" + ch + "=0");
                    return "Probe aborted.";
                }
                int mask = ReadThreadActiveMask();
                if (mask < 0)
                {
                    if (++lost >= 15) return "Lost the board connection while probing.";
                }
                else
                {
                    lost = 0;
                    if ((mask & (1 << Cfg.HomeThread)) == 0)
                    {
                        ended = true;
                        break;
                    }
                }
                Thread.Sleep(100);
                waited += 100;
            } while (waited <= timeoutMs);

            if (!ended)
            {
                try
                {
                    lock (_kmLock) { _km.KillProgramThreads(new int[] { Cfg.HomeThread }); }
                }
                catch { }
                CmdOk("Jog" + ch + "=0");
                return "The probe move timed out — Z was stopped.";
            }

            int result = ReadPersistInt(PvProbeResult);
            StartupLog.Write("probe move: result=" + result + " latch=" + ReadPersistInt(PvProbeLatch));
            switch (result)
            {
                case 10:
                    int latch = ReadPersistInt(PvProbeLatch);
                    contactMachineZmm = latch / cpmm;
                    try
                    {
                        lock (_kmLock)
                        {
                            KM_Interpreter.KM_Interpreter_SetupParams sp = _gi.SetupParams;
                            double toMm = sp.LengthUnits == CANON_UNITS.CANON_UNITS_MM ? 1.0 : Units.MmPerInch;
                            contactWorkZmm = contactMachineZmm - (sp.Z_OriginOffset + sp.Z_AxisOffset + sp.ToolLengthOffset) * toMm;
                        }
                    }
                    catch
                    {
                        contactWorkZmm = contactMachineZmm;
                    }
                    return "";
                case 2:
                    return "The probe was ALREADY TRIGGERED before any motion — plate touching the tool or a shorted probe input. Nothing moved.";
                case 3:
                    return "The Z axis servo faulted (disabled) during the probe. INIT and retry.";
                case 4:
                    return "No contact within " + maxDistMm.ToString("0.#", CultureInfo.InvariantCulture)
                        + " mm — Z stopped and the touch-off was abandoned. Check the plate position and wiring.";
                case 5:
                    return "The probe move timed out on the board — Z was stopped.";
                case 1:
                    return "Probe contact was made but the retract did not finish (servo fault?). Check Z before continuing.";
                default:
                    return "The probe program ended unexpectedly (code " + result + "). Nothing was written.";
            }
        }

        public string GenerateAndCheckProbeProgram()
        {
            if (!ProbeConfigured) return "No probe input configured.";
            if (Cfg.AxisChannel[2] < 0) return "No Z axis channel configured.";
            try
            {
                string path = Path.Combine(Cfg.DataDir, "HelmZProbe.c");
                File.WriteAllText(path, BuildZProbeSource(Cfg.AxisChannel[2], Cfg.CountsPerInch[2] / Units.MmPerInch,
                    Cfg.ProbeMaxDistMm, Math.Max(0.05, Cfg.ProbeFeedMmMin / 60.0)));
                return PreCompileCProgram(path) ?? "";
            }
            catch (Exception ex)
            {
                return Describe(ex);
            }
        }

        private string BuildZProbeSource(int ch, double cpmm, double maxDistMm, double feedMmSec)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            string trig = Cfg.ProbeActiveLow ? "==" : "!=";
            double feedCounts = feedMmSec * cpmm;
            double maxCounts = maxDistMm * cpmm;
            double retractCounts = Cfg.ProbeRetractMm * cpmm;
            double retractVel = Math.Min(10.0, Math.Max(1.0, feedMmSec * 5.0)) * cpmm;
            double timeoutSec = maxDistMm / feedMmSec + 10.0;
            string res = "persist.UserData[" + PvProbeResult + "]";
            string lat = "persist.UserData[" + PvProbeLatch + "]";

            StringBuilder sb = new StringBuilder();
            Action<string> L = delegate(string s) { sb.Append(s).Append("\r\n"); };
            L("#include \"KMotionDef.h\"");
            L("// TorveFen Z probe move (auto-generated - do not edit).");
            L("// Jogs Z DOWN watching the probe input; latches the contact position at");
            L("// the trigger slice; stops; retracts. UNROLLED ON PURPOSE - TCC67");
            L("// miscompiles arrays/params/nested scopes (see the homing findings).");
            L("");
            L("double dj, z0, t0;");
            L("");
            L("main()");
            L("{");
            L("    " + res + " = 0;");
            L("    " + lat + " = 0;");
            L("    WaitNextTimeSlice();");
            L("    if (ReadBit(" + Cfg.ProbeBit + ") " + trig + " 0)");
            L("    {");
            L("        " + res + " = 2;   // instant contact - nothing moved");
            L("        return;");
            L("    }");
            L("    if (!chan[" + ch + "].Enable) { " + res + " = 3; return; }");
            L("    z0 = chan[" + ch + "].Dest;");
            L("    t0 = Time_sec();");
            L("    Jog(" + ch + ", " + (-feedCounts).ToString("0.###", inv) + ");   // down at probe feed");
            L("    for (;;)");
            L("    {");
            L("        WaitNextTimeSlice();");
            L("        if (ReadBit(" + Cfg.ProbeBit + ") " + trig + " 0)");
            L("        {");
            L("            dj = chan[" + ch + "].Position;               // latch ACTUAL position at trigger");
            L("            if (dj >= 0.0) " + lat + " = (int)(dj + 0.5);");
            L("            else " + lat + " = -(int)(-dj + 0.5);");
            L("            Jog(" + ch + ", 0);");
            L("            " + res + " = 1;");
            L("            break;");
            L("        }");
            L("        if (!chan[" + ch + "].Enable) { Jog(" + ch + ", 0); " + res + " = 3; return; }");
            L("        dj = chan[" + ch + "].Dest - z0; if (dj < 0) dj = -dj;");
            L("        if (dj > " + maxCounts.ToString("0.###", inv) + ") { Jog(" + ch + ", 0); " + res + " = 4; return; }");
            L("        if (Time_sec() - t0 > " + timeoutSec.ToString("0.#", inv) + ") { Jog(" + ch + ", 0); " + res + " = 5; return; }");
            L("    }");
            L("    while (!CheckDone(" + ch + "))");
            L("    {");
            L("        WaitNextTimeSlice();");
            L("        if (!chan[" + ch + "].Enable) { " + res + " = 3; return; }");
            L("    }");
            L("    MoveRelAtVel(" + ch + ", " + retractCounts.ToString("0.###", inv) + ", " + retractVel.ToString("0.###", inv) + ");   // lift off the plate");
            L("    while (!CheckDone(" + ch + "))");
            L("    {");
            L("        WaitNextTimeSlice();");
            L("        if (!chan[" + ch + "].Enable) { " + res + " = 3; return; }");
            L("    }");
            L("    " + res + " = 10;   // contact latched + retracted");
            L("}");
            return sb.ToString();
        }

        public void SpindleToggle(bool currentlyOn, bool ccw)
        {
            if (_gi == null) return;
            try
            {
                lock (_kmLock)
                {
                    if (currentlyOn)
                    {
                        _gi.InvokeAction(HelmSettings.ActionIndexM5, false);
                    }
                    else
                    {
                        _gi.SetupParams.SpindleSpeed = SpindleCmdRpm;
                        _gi.InvokeAction(HelmSettings.ActionIndexS, false);
                        _gi.InvokeAction(ccw ? HelmSettings.ActionIndexM4 : HelmSettings.ActionIndexM3, false);
                    }
                }
            }
            catch (Exception ex)
            {
                LastError = Describe(ex);
            }
        }

        public void ApplySpindleOverride(double factor, bool spindleRunning)
        {
            if (_gi == null || _cm == null) return;
            try
            {
                lock (_kmLock)
                {
                    _cm.SpindleRateOverride = factor;
                    _gi.InvokeAction(HelmSettings.ActionIndexS, false);
                    if (spindleRunning) _gi.InvokeAction(_spindleCcw ? HelmSettings.ActionIndexM4 : HelmSettings.ActionIndexM3, false);
                }
            }
            catch (Exception ex)
            {
                LastError = Describe(ex);
            }
        }

        public double GetProgrammedS()
        {
            try
            {
                lock (_kmLock) { return _gi.SetupParams.SpindleSpeed; }
            }
            catch
            {
                return 0;
            }
        }

        public double GetProgrammedFeed()
        {
            try
            {
                lock (_kmLock)
                {
                    KM_Interpreter.KM_Interpreter_SetupParams sp = _gi.SetupParams;
                    return sp.FeedRate * (sp.LengthUnits == CANON_UNITS.CANON_UNITS_MM ? 1.0 : Units.MmPerInch);
                }
            }
            catch
            {
                return 0;
            }
        }

        private void UpdateActualFeed(double xmm, double ymm, double zmm, bool moving)
        {
            double dtMin = _feedSw.IsRunning ? _feedSw.Elapsed.TotalMinutes : 0;
            _feedSw.Restart();
            if (!moving || !_haveFeedSample || dtMin <= 0 || dtMin > 1.0 / 60.0)
            {
                _haveFeedSample = true;
                _fpx = xmm;
                _fpy = ymm;
                _fpz = zmm;
                if (!moving) _actualFeedMmMin = 0f;
                return;
            }
            double dx = xmm - _fpx;
            double dy = ymm - _fpy;
            double dz = zmm - _fpz;
            _fpx = xmm;
            _fpy = ymm;
            _fpz = zmm;
            _actualFeedMmMin = (float)FeedEmaStep(_actualFeedMmMin, dx, dy, dz, dtMin);
        }

        public static double FeedEmaStep(double prevFeed, double dx, double dy, double dz, double dtMin)
        {
            if (dtMin <= 0) return prevFeed;
            double inst = Math.Sqrt(dx * dx + dy * dy + dz * dz) / dtMin;
            double next = prevFeed + FeedEmaAlpha * (inst - prevFeed);
            return next < 0.5 ? 0 : next;
        }

        public void SetFeedOverride(double f)
        {
            try
            {
                lock (_kmLock) { _cm.FeedRateOverride = f; }
            }
            catch { }
        }

        public double GetFeedOverride()
        {
            try
            {
                lock (_kmLock) { return _cm.FeedRateOverride; }
            }
            catch
            {
                return 1.0;
            }
        }

        public void SetRapidOverride(double f)
        {
            try
            {
                lock (_kmLock) { _cm.FeedRateRapidOverride = f; }
            }
            catch { }
        }

        public double GetSpindleOverride()
        {
            try
            {
                lock (_kmLock) { return _cm.SpindleRateOverride; }
            }
            catch
            {
                return 1.0;
            }
        }

        public void SetIoBit(int bit, bool on)
        {
            Cmd((on ? "SetBit" : "ClearBit") + bit);
        }

        public void ToolChangeAck()
        {
            Cmd("SetBit" + Cfg.BitToolChangeAck);
        }

        public static double FixtureZeroAbsorb(double orgOld, double pos, double g92, double target)
        {
            return Math.Round(orgOld + pos - target + g92, 4);
        }

        public bool SetWorkOffsets(int mask, double[] targets, bool zero)
        {
            if (_gi == null)
            {
                LastError = "Not connected to a KFLOP.";
                return false;
            }
            try
            {
                lock (_kmLock)
                {
                    double x = 0, y = 0, z = 0, a = 0, b = 0, c = 0;
                    _gi.ReadCurInterpreterPosition(ref x, ref y, ref z, ref a, ref b, ref c);
                    KM_Interpreter.KM_Interpreter_SetupParams sp = _gi.SetupParams;
                    if (!zero && sp.LengthUnits != CANON_UNITS.CANON_UNITS_MM)
                    {
                        double[] inches = new double[targets.Length];
                        for (int i = 0; i < targets.Length; i++) inches[i] = targets[i] / Units.MmPerInch;
                        targets = inches;
                    }
                    double[] pos = new double[] { x, y, z, a, b, c };
                    Dictionary<int, double> persist = new Dictionary<int, double>();

                    if (Cfg.ZeroUsingFixtures)
                    {
                        int fixture = sp.OriginIndex;
                        if (fixture < 1) fixture = 1;
                        double[] org = new double[] { sp.X_OriginOffset, sp.Y_OriginOffset, sp.Z_OriginOffset, sp.A_OriginOffset, sp.B_OriginOffset, sp.C_OriginOffset };
                        double[] g92 = new double[] { sp.X_AxisOffset, sp.Y_AxisOffset, sp.Z_AxisOffset, sp.A_AxisOffset, sp.B_AxisOffset, sp.C_AxisOffset };
                        bool absorbed = false;
                        for (int i = 0; i < HelmSettings.MaxAxes; i++)
                        {
                            if ((mask & (1 << i)) == 0) continue;
                            double target = zero ? 0 : targets[i];
                            org[i] = FixtureZeroAbsorb(org[i], pos[i], g92[i], target);
                            persist[5221 + (fixture - 1) * 20 + i] = org[i];
                            if (Math.Abs(g92[i]) > 1e-6)
                            {
                                absorbed = true;
                                SetAxisOffset(sp, i, 0);
                                sp.SetParameter(5211 + i, 0);
                                persist[5211 + i] = 0;
                            }
                        }
                        if (absorbed)
                            StartupLog.Write("offsets: G92 layer absorbed into fixture " + fixture + " on SET/ZERO (effective zero unchanged, hidden layer cleared)");
                        _gi.SetOrigin(fixture, org[0], org[1], org[2], org[3], org[4], org[5]);
                        sp.OriginIndex = -1;
                        _gi.ChangeFixtureNumber(fixture);
                    }
                    else
                    {
                        double[] g92 = new double[] { sp.X_AxisOffset, sp.Y_AxisOffset, sp.Z_AxisOffset, sp.A_AxisOffset, sp.B_AxisOffset, sp.C_AxisOffset };
                        for (int i = 0; i < HelmSettings.MaxAxes; i++)
                        {
                            if ((mask & (1 << i)) == 0) continue;
                            double target = zero ? 0 : targets[i];
                            g92[i] = Math.Round(g92[i] + pos[i] - target, 4);
                            SetAxisOffset(sp, i, g92[i]);
                            sp.SetParameter(5211 + i, g92[i]);
                            persist[5211 + i] = g92[i];
                        }
                    }
                    try { _gi.SaveVars(); }
                    catch { }
                    PersistParams(persist);
                }
                return true;
            }
            catch (Exception ex)
            {
                LastError = Describe(ex);
                return false;
            }
        }

        private static void SetAxisOffset(KM_Interpreter.KM_Interpreter_SetupParams sp, int axis, double value)
        {
            switch (axis)
            {
                case 0: sp.X_AxisOffset = value; break;
                case 1: sp.Y_AxisOffset = value; break;
                case 2: sp.Z_AxisOffset = value; break;
                case 3: sp.A_AxisOffset = value; break;
                case 4: sp.B_AxisOffset = value; break;
                default: sp.C_AxisOffset = value; break;
            }
        }

        public void ApplyLiveConfig()
        {
            try
            {
                lock (_kmLock)
                {
                    if (_cm != null) ApplyMotionParams();
                }
            }
            catch (Exception ex)
            {
                LastError = Describe(ex);
            }
            PushSoftLimits();
        }

        public bool SetActiveFixture(int index)
        {
            if (_gi == null)
            {
                LastError = "Not connected to a KFLOP.";
                return false;
            }
            if (index < 1 || index > 9)
            {
                LastError = "Fixture index must be 1..9.";
                return false;
            }
            if (IsExecuting)
            {
                LastError = "Can't switch fixtures while running.";
                return false;
            }
            try
            {
                lock (_kmLock)
                {
                    _gi.SetupParams.OriginIndex = -1;
                    _gi.ChangeFixtureNumber(index);
                    try { _gi.SaveVars(); }
                    catch { }
                }
                PersistParams(new Dictionary<int, double> { { 5220, index } });
                StartupLog.Write("fixture: switched to G"
                    + (index <= 6 ? (53 + index).ToString(CultureInfo.InvariantCulture) : "59." + (index - 6)));
                return true;
            }
            catch (Exception ex)
            {
                LastError = Describe(ex);
                return false;
            }
        }

        public double[] GetFixtureOffsetsMm(int fixture)
        {
            double[] result = new double[HelmSettings.MaxAxes];
            if (_gi == null || fixture < 1 || fixture > 9) return result;
            try
            {
                lock (_kmLock)
                {
                    KM_Interpreter.KM_Interpreter_SetupParams sp = _gi.SetupParams;
                    double toMm = sp.LengthUnits == CANON_UNITS.CANON_UNITS_MM ? 1.0 : Units.MmPerInch;
                    for (int i = 0; i < HelmSettings.MaxAxes; i++)
                        result[i] = sp.GetParameter(5221 + (fixture - 1) * 20 + i) * toMm;
                }
            }
            catch { }
            return result;
        }

        public double[] GetAxisOffsetsMm()
        {
            double[] result = new double[HelmSettings.MaxAxes];
            if (_gi == null) return result;
            try
            {
                lock (_kmLock)
                {
                    KM_Interpreter.KM_Interpreter_SetupParams sp = _gi.SetupParams;
                    double toMm = sp.LengthUnits == CANON_UNITS.CANON_UNITS_MM ? 1.0 : Units.MmPerInch;
                    result[0] = sp.X_AxisOffset * toMm;
                    result[1] = sp.Y_AxisOffset * toMm;
                    result[2] = sp.Z_AxisOffset * toMm;
                    result[3] = sp.A_AxisOffset * toMm;
                    result[4] = sp.B_AxisOffset * toMm;
                    result[5] = sp.C_AxisOffset * toMm;
                }
            }
            catch { }
            return result;
        }

        public bool SetAxisOffsetsMm(double[] mm)
        {
            if (_gi == null)
            {
                LastError = "Not connected to a KFLOP.";
                return false;
            }
            if (IsExecuting)
            {
                LastError = "Can't edit offsets while running.";
                return false;
            }
            try
            {
                Dictionary<int, double> persist = new Dictionary<int, double>();
                lock (_kmLock)
                {
                    KM_Interpreter.KM_Interpreter_SetupParams sp = _gi.SetupParams;
                    double toMm = sp.LengthUnits == CANON_UNITS.CANON_UNITS_MM ? 1.0 : Units.MmPerInch;
                    for (int i = 0; i < HelmSettings.MaxAxes; i++)
                    {
                        double v = Math.Round((mm != null && i < mm.Length ? mm[i] : 0) / toMm, 4);
                        SetAxisOffset(sp, i, v);
                        sp.SetParameter(5211 + i, v);
                        persist[5211 + i] = v;
                    }
                    try { _gi.SaveVars(); }
                    catch { }
                }
                PersistParams(persist);
                StartupLog.Write("offsets: G92 layer written directly (fold/migration)");
                return true;
            }
            catch (Exception ex)
            {
                LastError = Describe(ex);
                return false;
            }
        }

        public bool SetFixtureOffsetsMm(int fixture, double[] offsetsMm)
        {
            if (_gi == null)
            {
                LastError = "Not connected to a KFLOP.";
                return false;
            }
            if (fixture < 1 || fixture > 9)
            {
                LastError = "Fixture index must be 1..9.";
                return false;
            }
            if (IsExecuting)
            {
                LastError = "Can't edit offsets while running.";
                return false;
            }
            try
            {
                Dictionary<int, double> persist = new Dictionary<int, double>();
                lock (_kmLock)
                {
                    KM_Interpreter.KM_Interpreter_SetupParams sp = _gi.SetupParams;
                    double toMm = sp.LengthUnits == CANON_UNITS.CANON_UNITS_MM ? 1.0 : Units.MmPerInch;
                    double[] org = new double[HelmSettings.MaxAxes];
                    for (int i = 0; i < HelmSettings.MaxAxes; i++)
                    {
                        org[i] = Math.Round((i < offsetsMm.Length ? offsetsMm[i] : 0) / toMm, 4);
                        persist[5221 + (fixture - 1) * 20 + i] = org[i];
                    }
                    _gi.SetOrigin(fixture, org[0], org[1], org[2], org[3], org[4], org[5]);
                    if (sp.OriginIndex == fixture)
                    {
                        sp.OriginIndex = -1;
                        _gi.ChangeFixtureNumber(fixture);
                    }
                    try { _gi.SaveVars(); }
                    catch { }
                }
                PersistParams(persist);
                StartupLog.Write("fixture offsets: wrote G"
                    + (fixture <= 6 ? (53 + fixture).ToString(CultureInfo.InvariantCulture) : "59." + (fixture - 6)));
                return true;
            }
            catch (Exception ex)
            {
                LastError = Describe(ex);
                return false;
            }
        }

        public void PushSoftLimits()
        {
            lock (_limitGate) { PushSoftLimitsCore(); }
        }

        // Axes with a homing program only get limits once homed.
        private void PushSoftLimitsCore()
        {
            if (_km == null || !Ready || _axisDefsPending) return;
            int homedMask = Cfg.HomedVar >= 0 ? _homedVarMask : _sessionHomedMask;
            int armedMask = 0;
            bool allOk = true;
            for (int i = 0; i < HelmSettings.MaxAxes; i++)
            {
                int ch = Cfg.AxisChannel[i];
                if (ch < 0) continue;
                double cpmm = Cfg.CountsPerInch[i] / Units.MmPerInch;
                bool arm = Cfg.SoftLimitAxisSet(i) && (!Cfg.AxisHomeConfigured(i) || ((homedMask >> i) & 1) != 0);
                string pos = arm ? (Cfg.SoftLimitMaxMm[i] * cpmm).ToString("F1", CultureInfo.InvariantCulture) : "1e30";
                string neg = arm ? (Cfg.SoftLimitMinMm[i] * cpmm).ToString("F1", CultureInfo.InvariantCulture) : "-1e30";
                bool ok = CmdOk("SoftLimitPos" + ch + "=" + pos) && CmdOk("SoftLimitNeg" + ch + "=" + neg);
                int slave = Cfg.HomeSlaveCh[i];
                if (ok && slave >= 0)
                    ok = CmdOk("SoftLimitPos" + slave + "=" + pos) && CmdOk("SoftLimitNeg" + slave + "=" + neg);
                if (!ok) allOk = false;
                else if (arm) armedMask |= 1 << i;
            }
            if (allOk)
            {
                if (armedMask != _softArmedMask || !_softPushedOnce)
                    StartupLog.Write("soft limits: pushed, armed mask=" + armedMask + " homed=" + homedMask);
                _softArmedMask = armedMask;
                _softPushedHomedMask = homedMask;
                _softPushedOnce = true;
            }
        }

        private void TryRepushLimitsIdle()
        {
            lock (_limitGate)
            {
                if (ActiveRun != RunKind.None || _homingActive) return;
                if (Environment.TickCount - _liftFenceTick < 20000) return;
                PushSoftLimitsCore();
            }
        }

        private void LiftSoftLimits()
        {
            lock (_limitGate)
            {
                _liftFenceTick = Environment.TickCount;
                for (int i = 0; i < HelmSettings.MaxAxes; i++)
                {
                    int ch = Cfg.AxisChannel[i];
                    if (ch < 0) continue;
                    CmdOk("SoftLimitPos" + ch + "=1e30");
                    CmdOk("SoftLimitNeg" + ch + "=-1e30");
                    int slave = Cfg.HomeSlaveCh[i];
                    if (slave >= 0)
                    {
                        CmdOk("SoftLimitPos" + slave + "=1e30");
                        CmdOk("SoftLimitNeg" + slave + "=-1e30");
                    }
                }
                _softArmedMask = 0;
            }
        }

        public void PushToolTable(IList<ToolRow> rows)
        {
            if (_gi == null) return;
            try
            {
                lock (_kmLock)
                {
                    KM_Interpreter.KM_Interpreter_SetupParams sp = _gi.SetupParams;
                    for (int i = 0; i < rows.Count; i++)
                    {
                        ToolRow row = rows[i];
                        sp.SetTool(i, row.Slot, row.Id, row.Length, row.Diameter, row.XOffset, row.YOffset);
                    }
                    _gi.ReadToolFile = true;
                }
            }
            catch (Exception ex)
            {
                LastError = Describe(ex);
            }
        }

        // Rewrite the given parameters in emc.var so they survive a restart.
        private void PersistParams(Dictionary<int, double> vals)
        {
            if (vals.Count == 0) return;
            try
            {
                string path = Path.Combine(Cfg.DataDir, "emc.var");
                if (!File.Exists(path)) return;
                string[] lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    string[] parts = lines[i].Split(new char[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    int num;
                    double v;
                    if (parts.Length >= 2 && int.TryParse(parts[0], out num) && vals.TryGetValue(num, out v))
                        lines[i] = num + "\t" + v.ToString("F6", CultureInfo.InvariantCulture);
                }
                File.WriteAllLines(path, lines);
            }
            catch (Exception ex)
            {
                LastError = Describe(ex);
            }
        }

        private void StartCollecting()
        {
            lock (_lock)
            {
                _segs = new List<GCode.PathSeg>();
                _planSecs = 0;
                _havePos = false;
                try
                {
                    KM_Interpreter.KM_Interpreter_SetupParams sp = _gi.SetupParams;
                    _ox = _gi.UserUnitsToInches(sp.X_OriginOffset + sp.X_AxisOffset);
                    _oy = _gi.UserUnitsToInches(sp.Y_OriginOffset + sp.Y_AxisOffset);
                    _oz = _gi.UserUnitsToInches(sp.Z_OriginOffset + sp.Z_AxisOffset);
                }
                catch
                {
                    _ox = _oy = _oz = 0;
                }
                _pathRev++;
            }
        }

        // Number of leading approach rapids to drop from a preview path.
        public static int ApproachTrimCount(List<GCode.PathSeg> segs)
        {
            int n = 0;
            while (n < segs.Count && segs[n].Rapid
                && Math.Abs(segs[n].X1 - segs[n].X0) < 0.001f
                && Math.Abs(segs[n].Y1 - segs[n].Y0) < 0.001f
                && Math.Abs(segs[n].Z1 - segs[n].Z0) < 0.001f)
            {
                n++;
            }
            if (n + 1 < segs.Count && segs[n].Rapid
                && Math.Abs(segs[n].X1 - segs[n].X0) < 0.001f && Math.Abs(segs[n].Y1 - segs[n].Y0) < 0.001f
                && segs[n + 1].Rapid)
            {
                if (Math.Abs(segs[n + 1].X1 - segs[n + 1].X0) > 0.001f || Math.Abs(segs[n + 1].Y1 - segs[n + 1].Y0) > 0.001f)
                    n++;
            }
            if (n < segs.Count && segs[n].Rapid)
            {
                if (Math.Abs(segs[n].X1 - segs[n].X0) > 0.001f || Math.Abs(segs[n].Y1 - segs[n].Y0) > 0.001f)
                    n++;
            }
            return n < segs.Count ? n : 0;
        }

        private void FinishCollecting()
        {
            double nx = _ox, ny = _oy, nz = _oz;
            try
            {
                lock (_kmLock)
                {
                    KM_Interpreter.KM_Interpreter_SetupParams sp = _gi.SetupParams;
                    nx = _gi.UserUnitsToInches(sp.X_OriginOffset + sp.X_AxisOffset);
                    ny = _gi.UserUnitsToInches(sp.Y_OriginOffset + sp.Y_AxisOffset);
                    nz = _gi.UserUnitsToInches(sp.Z_OriginOffset + sp.Z_AxisOffset);
                }
            }
            catch { }

            List<GCode.PathSeg> copy;
            double secs;
            lock (_lock)
            {
                float dx = (float)((nx - _ox) * Units.MmPerInch);
                float dy = (float)((ny - _oy) * Units.MmPerInch);
                float dz = (float)((nz - _oz) * Units.MmPerInch);
                bool noOffsetsAtStart = Math.Abs(_ox) + Math.Abs(_oy) + Math.Abs(_oz) < 1e-9;
                if (Math.Abs(dx) + Math.Abs(dy) + Math.Abs(dz) > 0.0005f)
                {
                    if (noOffsetsAtStart || _collectFrameSuspect)
                    {
                        _ox = nx;
                        _oy = ny;
                        _oz = nz;
                        PreviewFrameSuspect = true;
                        StartupLog.Write("path: first-init collection kept RAW (offsets inactive during emission, skipped re-base of "
                            + dx.ToString("0.###", CultureInfo.InvariantCulture) + ", " + dy.ToString("0.###", CultureInfo.InvariantCulture) + ", "
                            + dz.ToString("0.###", CultureInfo.InvariantCulture) + " mm) — host re-previews once");
                    }
                    else
                    {
                        for (int i = 0; i < _segs.Count; i++)
                        {
                            GCode.PathSeg s = _segs[i];
                            s.X0 -= dx;
                            s.X1 -= dx;
                            s.Y0 -= dy;
                            s.Y1 -= dy;
                            s.Z0 -= dz;
                            s.Z1 -= dz;
                            _segs[i] = s;
                        }
                        _ox = nx;
                        _oy = ny;
                        _oz = nz;
                        _pathRev++;
                        StartupLog.Write("path: origin re-based by (" + dx.ToString("0.###", CultureInfo.InvariantCulture) + ", "
                            + dy.ToString("0.###", CultureInfo.InvariantCulture) + ", " + dz.ToString("0.###", CultureInfo.InvariantCulture)
                            + ") mm — program selected its own fixture");
                        PreviewFrameSuspect = false;
                    }
                }
                else
                {
                    PreviewFrameSuspect = false;
                }
                _collectFrameSuspect = false;

                int trim = ApproachTrimCount(_segs);
                if (trim > 0)
                {
                    _segs.RemoveRange(0, trim);
                    _pathRev++;
                    StartupLog.Write("path: trimmed " + trim + " approach segment(s) — the preview starts at the live head position; that rapid means nothing at run time");
                }
                copy = new List<GCode.PathSeg>(_segs);
                secs = _planSecs;
            }

            if (HomeDiagLog && copy.Count > 0)
            {
                StringBuilder sb = new StringBuilder("path lines:");
                int runs = 0;
                int runLine = int.MinValue;
                int runCount = 0;
                for (int i = 0; i <= copy.Count; i++)
                {
                    int line = i < copy.Count ? copy[i].Line : int.MinValue;
                    if (i < copy.Count && line == runLine)
                    {
                        runCount++;
                    }
                    else
                    {
                        if (runCount > 0 && runs < 30)
                        {
                            sb.Append(' ').Append(runLine).Append('x').Append(runCount);
                            runs++;
                        }
                        runLine = line;
                        runCount = 1;
                    }
                }
                GCode.PathSeg first = copy[0];
                sb.Append(" | seg0 (").Append(first.X0.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
                    .Append(first.Y0.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
                    .Append(first.Z0.ToString("0.##", CultureInfo.InvariantCulture)).Append(")→(")
                    .Append(first.X1.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
                    .Append(first.Y1.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
                    .Append(first.Z1.ToString("0.##", CultureInfo.InvariantCulture)).Append(')');
                StartupLog.Write(sb.ToString());
            }

            Action<List<GCode.PathSeg>, double> cb = PathUpdated;
            if (cb != null) cb(copy, secs);
        }

        public List<GCode.PathSeg> GetPathSnapshot(ref int rev, out double planSecs)
        {
            lock (_lock)
            {
                planSecs = _planSecs;
                if (rev == _pathRev && _segs.Count == _lastSnapshotCount) return null;
                rev = _pathRev;
                _lastSnapshotCount = _segs.Count;
                return new List<GCode.PathSeg>(_segs);
            }
        }

        private void OnTraverse(double x, double y, double z, int seq)
        {
            AddPoint(true, x, y, z, 0, AbsLine(seq));
        }

        private void OnFeed(double feedIps, double x, double y, double z, int seq, int id)
        {
            AddPoint(false, x, y, z, feedIps, AbsLine(seq));
        }

        private int AbsLine(int seq)
        {
            return seq > 0 ? _seqLineBase + seq - 1 : -1;
        }

        private void AddPoint(bool rapid, double x, double y, double z, double feedIps, int line)
        {
            lock (_lock)
            {
                if (_havePos)
                {
                    double dx = x - _lx;
                    double dy = y - _ly;
                    double dz = z - _lz;
                    double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    double secs = 0;
                    if (rapid)
                        secs = Math.Max(Math.Abs(dx) / Cfg.MaxVel[0], Math.Max(Math.Abs(dy) / Cfg.MaxVel[1], Math.Abs(dz) / Cfg.MaxVel[2]));
                    else if (feedIps > 1e-6)
                        secs = len / feedIps;
                    _planSecs += secs;
                    _segs.Add(new GCode.PathSeg(rapid,
                        (_lx - _ox) * Units.MmPerInch, (_ly - _oy) * Units.MmPerInch, (_lz - _oz) * Units.MmPerInch,
                        (x - _ox) * Units.MmPerInch, (y - _oy) * Units.MmPerInch, (z - _oz) * Units.MmPerInch, line, secs));
                }
                _lx = x;
                _ly = y;
                _lz = z;
                _havePos = true;
            }
        }

        private void OnArc(bool zeroLenFullCircle, double feedIps, int plane, double firstEnd, double secondEnd,
            double firstAxis, double secondAxis, int rotation, double axisEnd, double firstStart, double secondStart,
            double axisStart, int seq, int id)
        {
            double a0 = Math.Atan2(secondStart - secondAxis, firstStart - firstAxis);
            double a1 = Math.Atan2(secondEnd - secondAxis, firstEnd - firstAxis);
            double radius = Math.Sqrt(Math.Pow(firstStart - firstAxis, 2) + Math.Pow(secondStart - secondAxis, 2));
            bool ccw = rotation > 0;
            double sweep = a1 - a0;
            if (ccw)
            {
                while (sweep <= 1e-9) sweep += 2 * Math.PI;
            }
            else
            {
                while (sweep >= -1e-9) sweep -= 2 * Math.PI;
            }
            if (zeroLenFullCircle && Math.Abs(firstEnd - firstStart) < 1e-9 && Math.Abs(secondEnd - secondStart) < 1e-9)
                sweep = ccw ? 2 * Math.PI : -2 * Math.PI;

            int steps = Math.Min(360, Math.Max(3, (int)(Math.Abs(sweep) / (Math.PI / 60.0))));
            for (int i = 1; i <= steps; i++)
            {
                double t = (double)i / steps;
                double ang = a0 + sweep * t;
                double p1 = firstAxis + radius * Math.Cos(ang);
                double p2 = secondAxis + radius * Math.Sin(ang);
                double p3 = axisStart + (axisEnd - axisStart) * t;
                double x, y, z;
                switch (plane)
                {
                    case 2:
                        x = p3; y = p1; z = p2;
                        break;
                    case 3:
                        x = p1; y = p3; z = p2;
                        break;
                    default:
                        x = p1; y = p2; z = p3;
                        break;
                }
                AddPoint(false, x, y, z, feedIps, AbsLine(seq));
            }
        }

        private void Cmd(string cmd)
        {
            CmdOk(cmd);
        }

        private bool CmdOk(string cmd)
        {
            if (_km == null) return false;
            try
            {
                lock (_kmLock) { _km.WriteLine(cmd); }
                return true;
            }
            catch (Exception ex)
            {
                LastError = Describe(ex);
                return false;
            }
        }

        private string WriteRead(string cmd)
        {
            if (_km == null) return null;
            try
            {
                lock (_kmLock) { return _km.WriteLineReadLine(cmd); }
            }
            catch (Exception ex)
            {
                LastError = Describe(ex);
                return null;
            }
        }

        public static string Describe(Exception ex)
        {
            DMException dm = ex as DMException;
            if (dm != null && dm.InnerException != null) return dm.InnerException.Message;
            return ex.Message;
        }

        public void Dispose()
        {
            _disposed = true;
            _homingAbort = true;
            try { StopAllJogs(); }
            catch { }
            try
            {
                if (_km != null) _km.Dispose();
            }
            catch { }
        }
    }
}
