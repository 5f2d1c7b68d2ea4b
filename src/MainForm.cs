/*
 * Main window of a machine-control panel. The constructor creates the motion controller through
 * ControllerFactory and wraps it in DemoGuardController when UiDemo is set. It then builds the
 * controls and routes the controller's events onto the UI thread through SafeInvoke. It starts a
 * 100 ms tick timer, a 33 ms marker timer and a background thread. That thread keeps writing
 * _latestSnap, which the UI reads. The pendant server is started optionally; it gets a status
 * builder and callbacks, most of which are also marshalled through SafeInvoke. Every layout helper
 * records each control's rectangle and text size in _layout and adds the control to _uxControls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TorveFen.Controls;
using TorveFen.GCode;
using TorveFen.Licensing;
using TorveFen.Updating;

namespace TorveFen
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Platform call into the Desktop Window Manager: passes one int attribute value by
        /// reference, with its size in bytes, and returns the HRESULT as an int.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        private readonly HelmSettings _cfg;
        private IMotionController _m;

        // Sizes
        private const int RailW = 92;     // far-left module bar
        /// <summary>
        /// Content starts one pixel below this bar, so ContentY works out to 64 + 1 = 65.
        /// </summary>
        private const int BarH = 64;      // status bar, y..64
        private const int RunH = 96;      // run-command band at the bottom (ends at 1080)
        private const int ContentX = RailW;
        private const int ContentY = BarH + 1;
        /// <summary>
        /// 1080 - 96 - 2 = 982, which leaves a two-pixel gap above RunY (984).
        /// </summary>
        private const int ContentB = 982; // status top edge (1080-RunH-2)
        private const int RunY = 984;     // run-command band top
        private const int ColW = 560;     // original left column width
        private const int ColRX = 653;    // right column x (original 561 + 92 rail shift)
        /// <summary>
        /// 1920 - 653 = 1267, so the right column reaches the right edge of a 1920-wide layout.
        /// </summary>
        private const int ColRW = 1267;   // right column width (1920 - ColRX)
        private const int TpB = 578;      // original toolpath zone bottom
        private const int PrgB = 921;     // program panel bottom
        private const int OvY = 922;      // override rows band
        /// <summary>
        /// The term for extra axes is clamped at zero, so three or fewer axes give 345. Five axes
        /// give 345 + 2 * 52 = 449, and PosB then becomes 65 + 449 = 514.
        /// </summary>
        private int PosH { get { return 345 + Math.Max(0, _axes - 3) * 52; } } // original 345px @3ax, +52 per extra axis
        private int PosB { get { return ContentY + PosH; } }

        private double _s = 1d;
        private readonly List<Lay> _layout = new List<Lay>();
        private readonly List<Control> _uxControls = new List<Control>();
        private readonly List<HelmButton> _glowButtons = new List<HelmButton>();
        private readonly Dictionary<Control, float> _lastGlow = new Dictionary<Control, float>();
        private int _axes = 3;

        private Timer _timer;
        private Timer _markerTimer;
        /// <summary>
        /// Written by the StatusPoll thread and read on the UI thread; volatile so each read sees
        /// the latest reference stored.
        /// </summary>
        private volatile MachineSnapshot _latestSnap = new MachineSnapshot();
        /// <summary>
        /// Clamped to 1..999 and only updated when a full poll reports Connected, so a disconnect
        /// keeps the last good value.
        /// </summary>
        private volatile int _pollMs = 4;      // last successful poll round-trip, ms
        private bool _closing;
        private string _alarmTitle, _alarmHint;

        private NavRail _rail;
        private WordmarkControl _wordmark;
        private ConnChip _connChip;
        private StatePill _statePill;
        private WcsChip _wcsChip;
        private HelmButton _unitsInd;
        private LiveCluster _liveCluster;
        private HelmButton _lblClock;
        private BellButton _bell;
        private AlarmBanner _banner;

        private HelmButton _coordsToggle;
        private HelmButton[] _dro;
        private HelmButton[] _droSub;
        private HelmButton[] _axisChip;
        private DarkTextBox[] _target;
        private bool _showMach;

        private FlatSlider _jogSlider;
        private HelmButton _lblJogPct, _lblJogCap;
        private SegmentedToggle _stepSeg;
        private HelmButton _btnStepMode;
        private HelmButton _btnTouchOff;
        private JogStickControl _stickXY;
        private JogStickControl _stickZ;
        private readonly List<JogPadButton> _padButtons = new List<JogPadButton>();
        private readonly List<HelmButton> _userRunButtons = new List<HelmButton>();
        private int _stepIndex = 2;
        private readonly double[] _lastDroPos = new double[HelmSettings.MaxAxes];
        private readonly int[] _droMoveHold = new int[HelmSettings.MaxAxes];

        private ToolpathControl _viewer;
        private SegmentedToggle _viewSeg;
        private HelmButton _btnClearPath;
        private HelmButton _btnViewOpts;
        private HelmButton _runChip;
        private HelmButton _lblFileInfo;
        private GCodeEditor _editor;
        private ProgressStrip _progress;

        // Overrides
        private FlatSlider _feedSlider, _rapidSlider, _spindleSlider;
        private HelmButton _lblFeedVal, _lblRapidVal, _lblSpindleVal, _lblFeedActual;

        // COMMANDS
        private HelmButton _btnGo, _btnStop, _btnToolChange, _fileFixChip;
        private HelmButton _btnWindBack, _btnWindFwd;
        private double _windRate;
        private bool _windShown;
        private int _runSeamX;
        private AuxToggle _togSpindle, _togVacuum, _togDust, _togLight;
        private HelmButton _dirChip;
        private EStopControl _btnEStop;

        // Modal strip + MDI
        private ModalStrip _modalStrip;
        private DarkTextBox _mdiBox;
        private HelmButton _mdiSend, _mdiPad;
        private int _mdiMsgTicks;
        private HelmButton _btnRunFrom;
        private bool _rflWaiting;
        private bool _resumeNeedsReapproach;
        private readonly List<string> _mdiHistory = new List<string>();
        private int _mdiHistCursor = -1;

        // State
        private MachineSnapshot _snap = new MachineSnapshot();
        /// <summary>
        /// Per-axis jog velocities from the pad buttons and from the sticks; both are zeroed when
        /// the window is deactivated.
        /// </summary>
        private readonly double[] _btnVel = new double[HelmSettings.MaxAxes], _stickVel = new double[HelmSettings.MaxAxes];
        private string _file;
        private DateTime _fileMTime, _pendingReloadMTime;
        private int _currentLine;
        private int _feedOvrPct = 100;
        private bool _stepJogMode;
        private double _jobStart = -1, _jobEnd = -1;
        private int _pathRev = -1;
        private int _lastEtaTick;
        private int _jogNoticeTick = -100000;
        private bool _stickWasCentered = true, _stickZWasCentered = true;
        private bool _viewFitDone;
        private bool _lastVacuum, _lastDust, _lastLight;
        private volatile TorveFen.Licensing.LicenseGate _licGate = new TorveFen.Licensing.LicenseGate();
        private DateTime _licNextRefresh = DateTime.MinValue;
        private LicenseManager _lm;
        private UpdateService _updateSvc;
        private volatile UpdateInfo _updateInfo; // set by the background check; UI thread reads
        private bool _updatePrompted;
        private bool _updateBusy;                // a check/apply is in flight
        private DateTime _updateNextCheck = DateTime.MinValue;

        private bool _hasBounds;              // whole-file XYZ extent captured at load
        private bool _boundsStale;
        private double _minX, _minY, _minZ, _maxX, _maxY, _maxZ;

        /// <summary>
        /// Modeless card, null while it is hidden.
        /// </summary>
        private EStopRecoveryForm _estopForm;   // modeless E-STOP RECOVERY card (null when hidden)
        private volatile bool _probeFlowBusy;

        // --- Pendant: phone control server ---
        private TorveFen.Pendant.PendantServer _pendant;
        private bool _pendantHomeBusy;   // guards the pendant Home All button against a double/triple tap
        private bool _pendantInitBusy;   // guards the pendant Init button against a double/triple tap
        private TorveFen.Controls.PendantPairingForm _pairingCard;   // docked pairing card while a phone awaits approval (null when none)
        private string _cautionAckSig;
        private bool _lastGateWasOverride;

        private FixtureLibrary _fixLib;
        private TorveFen.Controls.OffsetsJogForm _offsetsJog;   // modeless fixture/tool offset jog window; null when closed
        private TorveFen.Controls.EngraveForm _engraveForm;     // modeless engrave generator; null when closed
        private bool _rflSilent;
        private List<GCode.PathSeg> _planSegs, _fullPathSegs;
        private double _planFeedTotal, _planRapidTotal;
        private int _etaSegPtr, _etaLastLine = -1;
        private double _etaDoneFeed, _etaDoneRapid;
        private double _etaLineFeed, _etaLineRapid, _etaLineElapsed;
        /// <summary>
        /// Volatile because the pendant status copies it; -1 is the initial value.
        /// </summary>
        private volatile int _etaLeftSecs = -1; // shared with the pendant thread
        private volatile string _etaFinish = ""; // formatted finish clock, same thread
        private bool _lastToolChangeDue;
        private bool _gateBusy;
        private bool _previewPending, _previewInteractive;
        private volatile bool _liftAbort;
        private volatile bool _liftBusy;
        private volatile bool _slrBusy;
        private volatile bool _slrRecovered;
        private double[] _stopRestWork;
        private volatile bool _stopRestValid;
        private volatile bool _stopRestLineOk;
        private volatile bool _reapproaching;
        private double[] _toolHoldWork;
        private volatile bool _ackBusy;
        public const double SafeHardwareFroRangeMax = 1.0;
        private bool _expectJobPathUpdate;
        private bool _frameRerunDone;            // frame re-run condition fires once per file load
        private bool _frameVerifyPending;
        private int _frameRerunCount;
        private double[] _frameKeptBb = new double[6];
        private int _reloadTick;
        private bool _midJobChangeNotified;
        private bool _spindleCcwArmed;
        private string _spindleScanFile;
        private DateTime _spindleScanMTime;
        private bool _fileHasCut;
        private bool _fileHasSpindleStart;
        private int _lastOrientIdx;
        private SwitchProbeForm _probeForm;
        private TorveFen.Controls.QuickPartsForm _quickParts;
        private TorveFen.Controls.StudioForm _studioForm; // singleton Studio window; null until first open
        private TorveFen.Vision.ShepherdPuckForm _shepherdForm;
        private TorveFen.Vision.VisionForm _visionForm;

        // Feature screens
        private string _activeFeature;
        private HomeScreenForm _homeScreen;
        private FilesScreenForm _filesScreen;
        private ToolsScreenForm _toolsScreen;
        private MacrosScreenForm _macrosScreen;

        // --- Built-in interactive DEMO machine --------------------------------
        private bool _demoRunning;
        private bool _demoHeld;
        private int _demoTick;
        private int _demoLineTicks;
        private bool _demoPlanActive;
        private List<GCode.PathSeg> _demoSavedPlan;

        private int _dlgScanTick;

        private bool _g92FoldDone;

        private bool _firstRunOffered;
        private bool _boardChoiceOffered;
        private int _refTick;

        public MainForm(HelmSettings cfg) {
            // Layout needs the controller and settings first, so the window properties are set
            // before any control is built.
            StartupLog.Write("mainform ctor");
            _cfg = cfg;
            _fixLib = new FixtureLibrary(cfg.DataDir);
            DoubleBuffered = true;
            Text = "TorveFen";
            BackColor = Theme.BgApp;
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1600, 900);
            WindowState = FormWindowState.Maximized;
            string error;
            try {
                Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
                // Caps the minimum size to the screen under the cursor. A 1366x768 working area
                // gives min(1280, 1350) = 1280 by min(760, 720) = 720. Any failure is ignored,
                // which leaves no minimum.
                MinimumSize = SizeFromClientSize(new Size(Math.Min(1280, work.Width - 16), Math.Min(760, work.Height - 48)));
            } catch { }
            KeyPreview = true;
            try {
                // A missing or unreadable icon file is ignored and the default icon stays.
                Icon = new Icon(Path.Combine(Theme.AssetsDir, "TorveFen.ico"));
            } catch { }

            _m = ControllerFactory.Create(cfg, out error);
            StartupLog.Write("controller created: " + (_m != null).ToString());
            // The guard wraps an existing controller only, so a failed create is still caught by
            // the null check below.
            if (_m != null && UiDemo) {
                _m = new DemoGuardController(_m);
                StartupLog.Write("demo guard: ACTIVE — motion and outputs disabled");
            }
            if (_m == null) {
                // The factory's error text is shown and the process exits with code 1 before any
                // control or thread is created.
                MessageBox.Show(error, "TorveFen", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                Environment.Exit(1);
                return;
            }

            // Must run before the router registrations and event subscriptions below, because
            // those reference _btnEStop, _btnStop and the other controls.
            BuildControls();
            ForceThemedBackgrounds(this);
            try {
                // Forces the editor's handle to be created now rather than on first display;
                // failures are ignored.
                _editor.CreateControl();
            } catch { }
            StartupLog.Write("controls built");
            // E-STOP and STOP fire through any touch, even one that lands on an open card.
            EmergencyTouchRouter.Install();
            EmergencyTouchRouter.Register(_btnEStop, DoEStop, "E-STOP");
            EmergencyTouchRouter.Register(_btnStop, DoStop, "STOP");

            // Controller events may arrive off the UI thread, so each handler is queued through
            // SafeInvoke. Handlers are dropped once the form is closing.
            _m.ExecLineChanged += line => SafeInvoke(() => OnExecLine(line));
            _m.RunCompleted += (kind, status, err) => SafeInvoke(() => OnRunCompleted(kind, status, err));
            _m.PathUpdated += (segs, plan) => SafeInvoke(() => OnPathUpdated(segs, plan));
            _m.RunFromLinePlanReady += (plan, err) => SafeInvoke(() => OnRflPlanReady(plan, err));

            LoadMdiHistory();
            try {
                // A construction failure is only logged; _lm then stays null, and the log message
                // says the gate stays closed.
                _lm = new LicenseManager(_cfg.DataDir, StartupLog.Write, null, null, null, null, null, null, null, null);
            } catch (Exception ex) {
                StartupLog.Write("license manager init failed (gate stays closed): " + ex.Message);
            }
            RefreshLicenseAsync();
            try {
                // A construction failure leaves _updateSvc null, and the log message says updates
                // are disabled for this session.
                _updateSvc = new UpdateService(UpdateService.ResolveManifestUrl(_cfg.DataDir), LicenseManager.EmbeddedPublicKey,
                    UpdateHttp.GetText, UpdateHttp.Download, StartupLog.Write);
            } catch (Exception ex) {
                StartupLog.Write("updater init failed (updates disabled this session): " + ex.Message);
            }
            CheckUpdateAsync();

            _timer = new Timer { Interval = 100 };
            _timer.Tick += OnTick;
            _timer.Start();
            _markerTimer = new Timer { Interval = 33 };
            // Pushes the live work position to the viewer about 30 times a second. The executing
            // flag is held false during a reapproach.
            _markerTimer.Tick += (s, e) => {
                if (_closing) return;
                MachineSnapshot snap = UiDemo ? _snap : _latestSnap;
                _viewer.SetLivePosition(snap.WorkX, snap.WorkY, snap.WorkZ, snap.Connected, _m.IsExecuting && !_reapproaching);
            };
            _markerTimer.Start();

            Resize += (s, e) => { DoLayout(); Invalidate(); };
            FormClosing += OnClosingForm;
            KeyDown += OnKey;
            // On losing focus, every touch contact and stick is released and both velocity arrays
            // are zeroed so no jog keeps running. ReleaseAllJogs is skipped while homing, a lift
            // or a tool-change acknowledge is active.
            Deactivate += (s, e) => {
                TouchInput.CancelAllContacts();
                _stickXY.ForceRelease();
                _stickZ.ForceRelease();
                Array.Clear(_btnVel, 0, _btnVel.Length);
                Array.Clear(_stickVel, 0, _stickVel.Length);
                MachineSnapshot snap = _snap;
                if (snap == null || !snap.HomingActive) {
                    if (!_liftBusy && !_ackBusy) ReleaseAllJogs();
                }
            };
            _stickXY.BringToFront();
            DoLayout();
            // The last file is restored only after the window is first shown.
            Shown += (s, e) => RestoreLastFile();

            // Started last so the poll thread never touches an unbuilt form. As a background
            // thread it does not keep the process alive.
            new System.Threading.Thread(PollLoop) { IsBackground = true, Name = "StatusPoll" }.Start();
            StartPendantIfEnabled();
        }

        private void StartPendantIfEnabled() {
            // The environment variable TORVEFEN_PENDANT=1 enables the pendant even when settings
            // have it off.
            if (!_cfg.PendantEnabled && Environment.GetEnvironmentVariable("TORVEFEN_PENDANT") != "1") return;
            // An explicit value of exactly "1" is required; any other value leaves the pendant off
            // unless the settings enable it.
            StartPendantServer();
        }

        private bool StartPendantServer() {
            // Idempotent: an already running server counts as success, so repeated calls from
            // ShowConnectPhone do not start a second one.
            if (_pendant != null) return true;
            try {
                _pendant = new TorveFen.Pendant.PendantServer(_cfg.PendantPort, BuildPendantStatus, _m, _cfg, UiDemo,
                    () => SafeInvoke(DoEStop),
                    () => SafeInvoke(DoStop),
                    () => SafeInvoke(DoFeedHold),
                    () => SafeInvoke(DoCycleStart),
                    f => SafeInvoke(() => {
                        // Feed override from the phone takes the panel's own path (slider, readout
                        // and clamps) on the UI thread; ignored in demo mode.
                        if (UiDemo) return;
                        _feedSlider.Value = f;
                        ApplyFeedPercent(f);
                    }),
                    f => {
                        // Runs directly on the calling thread without SafeInvoke. The factor is
                        // clamped to 0.1..2.0, so a request of 2.5 is applied as 2.0.
                        if (!UiDemo) _m.ApplySpindleOverride(Math.Max(0.1, Math.Min(2.0, f)), _snap.SpindleOn);
                    },
                    (name, on) => SafeInvoke(() => {
                        // Only the names "vacuum" and "dust" switch an output; any other name is
                        // ignored.
                        if (name == "vacuum") { _m.SetIoBit(_cfg.BitVacuum, on); return; }
                        if (name == "dust") _m.SetIoBit(_cfg.BitDust, on);
                    }),
                    (axis, dir, size) => {
                        // Step jog also runs on the calling thread. It is refused while
                        // disconnected or while the controller is executing.
                        if (!_snap.Connected || _m.IsExecuting) return;
                        _m.StepMove(axis, dir, size);
                    },
                    () => SafeInvoke(DoToolChangeAck),
                    _cfg.PendantRequirePairing,
                    (code, ip) => SafeInvoke(() => ShowPairingCard(code, ip)),
                    () => SafeInvoke(HidePairingCard),
                    () => SafeInvoke(() => {
                        // Drops a repeated Home All request that arrives while DoHomeAll is still
                        // running; the finally clears the flag even if homing throws.
                        if (_pendantHomeBusy) return;
                        _pendantHomeBusy = true;
                        try {
                            DoHomeAll();
                        } finally {
                            _pendantHomeBusy = false;
                        }
                    }),
                    () => SafeInvoke(() => {
                        if (_pendantInitBusy) return;
                        _pendantInitBusy = true;
                        try {
                            McodeAction init = _cfg.FindMcode(HelmSettings.ActionIndexInit);
                            // Init runs only when the action is configured, the machine is
                            // connected and nothing is executing; otherwise it beeps. The finally
                            // still clears the busy flag after the early return.
                            if (init != null && _snap.Connected && !_m.IsExecuting) {
                                _m.InvokeAction(init.Index);
                                return;
                            }
                            Beep();
                        } finally {
                            _pendantInitBusy = false;
                        }
                    }));
                _pendant.Start();
                // Dialogs are mirrored to the pendant only after it has started successfully.
                HelmDialog.Mirror = _pendant;
                StartupLog.Write("pendant: enabled — open http://" + TorveFen.Pendant.PendantServer.GuessLanAddress() + ":" + _cfg.PendantPort.ToString() + "/ on the phone");
                return true;
            } catch (Exception ex) {
                // Cleared on failure so a later call can try to start the server again.
                _pendant = null;
                StartupLog.Write("pendant: failed to start: " + ex.Message);
                return false;
            }
        }

        private void ShowConnectPhone() {
            if (!StartPendantServer()) {
                HelmDialog.Alert(this, "TORVEFEN — PHONE PENDANT", "The phone pendant could not start",
                    "The control port (" + _cfg.PendantPort.ToString() + ") may be in use, or blocked by a firewall. Details are in the startup log. The machine is unaffected.",
                    HelmDialog.Tone.Warn);
                return;
            }
            string lan = TorveFen.Pendant.PendantServer.GuessLanAddress();
            string code = null;
            try {
                // If arming a pairing code fails, code stays null and the dialog gets the plain
                // URL without a #pair= fragment.
                code = _pendant.ArmPairingCode();
            } catch { }
            string url = "http://" + lan + ":" + _cfg.PendantPort.ToString() + "/";
            string pairUrl = code != null ? url + "#pair=" + code : url;
            using (var dlg = new ConnectPendantForm(this, pairUrl, url, code, lan, _cfg.PendantPort, FeatureScreenBounds())) {
                dlg.ShowDialog(this);
            }
            // After the modal dialog closes, any pairing card it raised is removed.
            HidePairingCard();
        }

        private void ShowPairingCard(string code, string ip) {
            // Closes any earlier card first, so at most one pairing card exists at a time.
            HidePairingCard();
            string url = "http://" + TorveFen.Pendant.PendantServer.GuessLanAddress() + ":" + _cfg.PendantPort.ToString() + "/#pair=" + code;
            _pairingCard = new PendantPairingForm(this, code, ip, FeatureScreenBounds(), url);
            // The field is cleared when the user closes the card, so HidePairingCard does not
            // close it twice.
            _pairingCard.FormClosed += (s, e) => _pairingCard = null;
            _pairingCard.Show(this);
        }

        private void HidePairingCard() {
            PendantPairingForm card = _pairingCard;
            // The field is cleared before Close so that the card's FormClosed handler and any
            // re-entrant call see null.
            _pairingCard = null;
            if (card != null && !card.IsDisposed) {
                try {
                    card.Close();
                } catch { }
            }
        }

        private Pendant.PendantStatus BuildPendantStatus() {
            // Falls back to an empty snapshot when _snap is null, so the pendant always gets a
            // status object.
            MachineSnapshot snap = _snap ?? new MachineSnapshot();
            bool running = UiDemo ? _demoRunning : _m.ActiveRun == RunKind.Job || _m.ActiveRun == RunKind.Mdi;
            bool held = snap.StopImmediateState > 0;
            bool alarm = _alarmTitle != null;
            var st = new Pendant.PendantStatus { Demo = UiDemo, Connected = snap.Connected, LatencyMs = _pollMs };
            // The first matching state wins, checked in the order shown. A connected machine that
            // is homing and also held reports HOMING. A held machine with an alarm reports ALARM.
            st.State = !snap.Connected ? "OFFLINE" : alarm ? "ALARM" : snap.HomingActive ? "HOMING" : held ? "PAUSED" : running ? "RUNNING" : "IDLE";
            st.Wcs = FixtureName(snap.FixtureIndex);
            st.MetricDisplay = !_cfg.DisplayInch;
            st.File = _file != null ? Path.GetFileName(_file) : "";
            st.Line = _currentLine;
            st.Progress = _progress.LastProgress;
            st.Eta = _progress.LastEta;
            st.Running = running;
            st.MotionLocked = _m.IsExecuting || _liftBusy || _ackBusy;
            st.Held = held;
            st.Alarm = alarm;
            st.AlarmText = _alarmTitle ?? "";
            // In demo mode both overrides are reported as 1.0 instead of being read from the
            // controller.
            st.FeedOverride = UiDemo ? 1.0 : _m.GetFeedOverride();
            st.SpindleOverride = UiDemo ? 1.0 : _m.GetSpindleOverride();
            st.SpindleOn = snap.SpindleOn;
            st.Vacuum = snap.Vacuum;
            st.Dust = snap.Dust;
            st.MachineName = "TorveFen";
            st.BoardId = snap.BoardId ?? "";
            st.StepSizesMm = _cfg.StepSizesActiveMm();
            st.StepDisp = _cfg.StepSizesDisplay();
            st.LeftSecs = _etaLeftSecs;
            st.FinishAt = _etaFinish ?? "";
            st.ToolChangeDue = snap.ToolChangeDue;
            st.ToolChangeText = snap.ToolChangeDue ? (_btnToolChange.SubText ?? "") : "";
            st.HomingSupported = _m.HomingSupported;
            st.InitAvailable = _cfg.FindMcode(HelmSettings.ActionIndexInit) != null;
            // The copy stops at the shorter of MaxAxes and the snapshot's position array, so a
            // short snapshot cannot overrun it.
            for (int i = 0; i < HelmSettings.MaxAxes && i < snap.Pos.Length; i++) {
                st.Pos[i] = snap.Pos[i];
                st.MachPos[i] = snap.MachPos[i];
                st.Homed[i] = snap.Homed[i];
                st.En[i] = snap.En[i];
            }
            return st;
        }

        private void PollLoop() {
            var sw = new System.Diagnostics.Stopwatch();
            int n = 0;
            // Runs until _closing is set. Every third pass (n % 3 == 0) does a full Poll and times
            // it. The other passes only refresh positions, starting from the last snapshot.
            while (!_closing) {
                try {
                    if (n % 3 == 0) {
                        sw.Restart();
                        _latestSnap = _m.Poll();
                        sw.Stop();
                        if (_latestSnap.Connected)
                            _pollMs = (int)Math.Max(1L, Math.Min(999L, sw.ElapsedMilliseconds));
                    } else {
                        MachineSnapshot next = _m.PollPositions(_latestSnap);
                        // A null result keeps the previous snapshot, so positions freeze rather
                        // than vanish.
                        if (next != null) _latestSnap = next;
                    }
                } catch { }
                n++;
                // With a 33 ms sleep, a full poll happens about every 100 ms plus the time spent
                // polling.
                System.Threading.Thread.Sleep(33);
            }
        }

        private void SafeInvoke(Action action) {
            // Calls made before the window handle exists, or after closing starts, are silently
            // dropped.
            if (_closing || !IsHandleCreated) return;
            try {
                // BeginInvoke queues the action without waiting, so the controller or pendant
                // thread never blocks on the UI. A failure while the handle is being torn down is
                // ignored.
                BeginInvoke(action);
            } catch { }
        }

        /// <summary>
        /// Sets the text size, adds the button to the form and records its rectangle and text size
        /// in _layout and _uxControls. It returns the same button so calls can be chained.
        /// </summary>
        private HelmButton HB(HelmButton b, int x, int y, int w, int h, float px) {
            b.TextPx = px;
            Controls.Add(b);
            _layout.Add(new Lay { C = b, R = new Rectangle(x, y, w, h), Px = px });
            _uxControls.Add(b);
            return b;
        }

        private HelmButton Lbl(int x, int y, int w, int h, float px, string text, Color color, int weight, float spacing, HAlign align = HAlign.Left, bool oswald = false) {
            // Label style: the normal and hover text colours are the same, both backgrounds are
            // empty and there is no border, so it shows no hover or press change.
            var lbl = new HelmButton {
                Text = text, IsLabel = true, TextN = color, TextH = color,
                BackN = Color.Empty, BackH = Color.Empty, Weight = weight, SpacingEm = spacing,
                Align = align, UseOswald = oswald, BorderPx = 0
            };
            return HB(lbl, x, y, w, h, px);
        }

        /// <summary>
        /// Same registration as HB for any control. Px defaults to 0 when the control has no text
        /// size.
        /// </summary>
        private void Place(Control c, int x, int y, int w, int h, float px = 0f) {
            Controls.Add(c);
            _layout.Add(new Lay { C = c, R = new Rectangle(x, y, w, h), Px = px });
            _uxControls.Add(c);
        }

        private HelmButton SectionHeader(int x, int y, string text, int w = 200) {
            // Section headers are 22 px high with 13 px text at weight 700 and a letter spacing of
            // 3; only the width can change.
            return Lbl(x, y, w, 22, 13f, text, Theme.TextLabel, 700, 3f, HAlign.Left, false);
        }
    }
}
