/*
 * Holds the program's machine and interface settings as public fields and builds them in layers.
 * Load starts from the field defaults, settles the KMotion install folder, overlays motion values
 * from GCodeConfigCNC.txt in that install's data folder, and then overlays TorveFen.ini next to
 * the executable, so an ini entry wins over the tuning file. Motion values are kept in inch units
 * in memory while the ini carries millimetre keys, converted through Units.MmPerInch both ways.
 * SaveOverrides writes every managed key back into that same ini, replacing matching lines in
 * place and appending the rest. Query members derive homing, soft-limit, axis-count and step-size
 * views without changing any field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace TorveFen
{
    /// <summary>
    /// TorveFen's persisted settings: reads/writes TorveFen.ini next to the exe.
    /// KMotion's own tuning file (GCodeConfigCNC.txt) is read first for the motion
    /// numbers, so existing installs come up with sane values with no extra setup.
    /// </summary>
    public class HelmSettings
    {
        /// <summary>
        /// Length of every per-axis array below, indexed X, Y, Z, A, B, C in the order of
        /// AxisNames; the per-axis loops in Load, LoadFromGCodeConfig and SaveOverrides all run to
        /// this bound.
        /// </summary>
        public const int MaxAxes = 6;

        // --- KMotion installation ---
        public string KMotionInstallDir = @"C:\KMotion5.4.1";
        /// <summary>
        /// Replaced by Load only when the ini's Controller entry is nonempty; an empty value keeps
        /// this default.
        /// </summary>
        public string ControllerType = "KFLOP";
        /// <summary>
        /// Indexed by axis, each entry naming the controller channel for that axis. Load replaces
        /// the whole array only from a list of 3 to 6 integers, padding missing trailing axes with
        /// -1. ActiveAxes stops counting at the first negative entry from A onward.
        /// </summary>
        public int[] AxisChannel = new int[] { 2, 0, 3, -1, -1, -1 }; // -1 = axis unused
        /// <summary>
        /// Unlike AxisChannel, Load replaces this with any nonempty all-integer list, so its length
        /// can differ from MaxAxes.
        /// </summary>
        public int[] ServoChannels = new int[] { 0, 1, 2, 3 };

        // --- motion tuning (mirrors GCodeConfigCNC.txt; inch units) ---
        public double BreakAngle = 90;
        /// <summary>
        /// Held in inches; Load may set it first from m_CollinearTol in the tuning file and then
        /// from CollinearTolMm divided by Units.MmPerInch.
        /// </summary>
        public double CollinearTol = 0.0003937007874015749;   // 0.01 mm
        public double CornerTol = 0.0003937007874015749;
        public double FacetAngle = 0.5;
        public double TPLookahead = 3.0;
        public double MaxRapidFRO = 1.0;
        public double HardwareFRORange = 1.0;
        /// <summary>
        /// Counts per inch for each axis. The ini stores counts per mm: Load multiplies a positive
        /// CountsPerMmX-style value by Units.MmPerInch, and SaveOverrides divides by it again.
        /// </summary>
        public double[] CountsPerInch = new double[] { 16176.752, 16176.752, 40640.0, 100, 100, 100 };
        public double[] MaxVel = new double[] { 7.874015748031496, 7.874015748031496, 1.968503937007874, 0.1, 0.1, 0.1 }; // stored as inches/sec
        public double[] MaxAccel = new double[] { 11.81102362204724, 11.81102362204724, 3.937007874015748, 0.01, 0.01, 0.01 }; // stored as inches/sec^2
        public double[] JogSpeed = new double[] { 13.77952755905512, 13.77952755905512, 5.905511811023622, 1, 1, 1 }; // stored as inches/sec
        /// <summary>
        /// Entry 0 is A. When GCodeConfigCNC.txt exists, each entry becomes true only for a nonzero
        /// m_Degrees value and false when that key is absent; the ini's DegreesA..C then override.
        /// </summary>
        public bool[] DegreesAxis = new bool[3]; // A,B,C
        public double[] RadiusABC = new double[] { 1, 1, 1 }; // A,B,C rotary radius (stored as inches)
        /// <summary>
        /// Accepted from the ini only when greater than zero, through ParseDouble.
        /// </summary>
        public double JogSlowPercent = 8.0;
        /// <summary>
        /// Load keeps the current value unless the ini holds exactly one of the two spellings; the
        /// comparison is case-sensitive.
        /// </summary>
        public string JogSpeedMode = "PERCENTAGE";   // or "ABSOLUTE"
        /// <summary>
        /// Load accepts only these three exact strings and otherwise keeps the current value.
        /// </summary>
        public string JogSpeedUnits = "mm/s";        // mm/s, mm/min or in/s
        /// <summary>
        /// Written to the ini only while positive, so an unset value adds no key and leaves any
        /// earlier saved line unchanged.
        /// </summary>
        public double DefaultJogSpeed = -1;          // <= 0 = unset
        public bool PendantRequirePairing = true;
        /// <summary>
        /// Load accepts only 1 to 65535; a fractional entry such as 8181.7 is truncated to 8181 by
        /// the int cast.
        /// </summary>
        public int PendantPort = 8181;

        // --- tool-length probe puck (machine position; NaN = not registered) ---
        public double PuckMachineX = double.NaN, PuckMachineY = double.NaN;
        /// <summary>
        /// Saved only while the puck is registered, so an unregistered puck leaves any earlier
        /// angle line untouched.
        /// </summary>
        public double PuckAngleDeg;
        /// <summary>
        /// Both coordinates must be numbers. SaveOverrides writes them empty when unregistered, and
        /// TryVal cannot parse an empty value, so both stay NaN on the next load.
        /// </summary>
        public bool PuckRegistered { get { return !double.IsNaN(PuckMachineX) && !double.IsNaN(PuckMachineY); } }
        /// <summary>
        /// Load ignores values of 5 or less.
        /// </summary>
        public double PuckSizeMm = 40.0;
        public double VisionStockThickness = 18.0;

        // --- step sizes + display units ---
        public double[] StepSizesMm = new double[] { 0.01, 0.1, 1, 10 };
        public double[] StepSizesInch = new double[] { 0.001, 0.01, 0.1, 1.0 };
        /// <summary>
        /// Picks which list StepSizesDisplay returns; it is persisted as Units=inch or Units=mm.
        /// </summary>
        public bool DisplayInch;

        // --- planner behavior ---
        public bool ArcsToSegs;
        public bool RapidsAsFeeds;
        public double SpindleMaxRpm = 24000;

        // --- tool table ---
        public bool ToolLengthImmediately = true;
        public bool ToolTableDoM6 = true;

        // --- app behavior ---
        public bool PendantEnabled;
        public bool ConfirmExit = true;
        public bool ZeroUsingFixtures;
        public bool WarnIfLimitsUnset = true;
        public bool TravelCheckEnabled = true;
        public bool ViewerShowLimits = true;
        public bool ViewerShowOrigin = true;
        /// <summary>
        /// Held as int, but parsed and saved as an unsigned value, written as hex with a 0x prefix.
        /// </summary>
        public int BoardId;
        public double QuickStockWmm;
        public double QuickStockThickMm = 18.0;
        public double QuickStockHmm = 0.0;
        public int QuickPartsLayers = 2;
        public bool QuickPartsArrows = true;
        public int StudioLayers = 7;
        public bool StudioArrows = true;
        public bool ViewerShowHome;
        public bool ViewerPerspective;
        public bool FirstRun;
        public bool ZFloorEnabled;
        public double ZFloorWorkMm;

        // --- spindle auto-RPM ---
        public bool QuickSpindleAuto = true, EngraveSpindleAuto = true;
        /// <summary>
        /// ZFloorCrossPercent is accepted on load only between 1 and 100 inclusive.
        /// </summary>
        public double QuickSpindleRpm = 18000, EngraveSpindleRpm = 18000, ZFloorCrossPercent = 10;

        // --- onboard I/O + M-code actions ---
        public List<McodeAction> Mcodes = McodeDefaults.Build();
        public int BitSpindleOn = 153;
        public int BitSpindleDir = 154;
        public int BitVacuum = 155;
        public int BitDust = 156;
        /// <summary>
        /// ParseInt applies no range check, so a negative bit number loads as it is.
        /// </summary>
        public int BitLight = -1;

        // --- tool-change automation ---
        public int BitToolChangeAck = 52;
        public int ToolChangeThread = 6;

        // --- homing ---
        public bool[] HomeAxisEnabled = new bool[] { false, false, false, false, false, false };
        public int[] HomeBit = new int[] { -1, -1, -1, -1, -1, -1 };   // -1 = no home switch bit for this axis
        public int[] HomeDir = new int[] { -1, -1, -1, -1, -1, -1 };
        public int[] HomeSlaveCh = new int[] { -1, -1, -1, -1, -1, -1 };       // -1 = no slave axis
        /// <summary>
        /// Saved as 1 or 0; on load any value other than 1 or true sets it false.
        /// </summary>
        public bool HomeSwitchActiveLow = true;
        public double HomeFastMmSec = 30.0;   // search speed, toward the switch
        public double HomeSlowMmSec = 3.0;    // re-approach speed, after back-off
        public double HomeBackoffMm = 5.0;    // pull-off distance
        /// <summary>
        /// Load accepts only values greater than zero.
        /// </summary>
        public double HomeParkMm = 12.0D;
        public string[] HomeProgram = new string[] { "", "", "", "", "", "" };  // optional per-axis custom program
        public string HomeAllProgram = "";    // optional single home-everything program
        /// <summary>
        /// Any integer from the ini is taken; no range is enforced here.
        /// </summary>
        public int HomeThread = 2;
        public int HomedVar = -1;
        public bool ConfirmHoming = true;
        public bool ZeroWorkOffsetOnHome = true;
        public bool JogWatchdog = true;
        public int JogWatchdogThread = 5;
        /// <summary>
        /// Stored as raw text; ThreadExclusionList does the parsing and filtering whenever it is
        /// called.
        /// </summary>
        public string ThreadExclusions = "";      // threads 1..7 excluded, separated by ',', ';' or ' '
        public int JogWatchdogVar = 199;

        /// <summary>
        /// Parses ThreadExclusions into distinct thread numbers from 1 to 7, in the order they
        /// first appear. Null or empty text yields an empty list, and tokens that are not integers
        /// or fall outside that range are dropped.
        /// </summary>
        public List<int> ThreadExclusionList()
        {
            List<int> ex = new List<int>();
            // Example: "3, 9;3 x 5" splits into 3, 9, 3, x and 5. The 9 is out of range, the
            // second 3 is a duplicate and x does not parse, so the result is [3, 5].
            foreach (string tok in (ThreadExclusions ?? "").Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                { int t; if (int.TryParse(tok.Trim(), out t) && t >= 1 && t <= 7 && !ex.Contains(t)) ex.Add(t); }
            return ex;
        }
        /// <summary>
        /// Millimetres. Both arrays start at zero, and an axis whose max is not greater than its
        /// min counts as having no limit.
        /// </summary>
        public double[] SoftLimitMinMm = new double[MaxAxes];
        public double[] SoftLimitMaxMm = new double[MaxAxes];
        /// <summary>
        /// An axis has a limit only when it is in range, has a channel assigned, and has max
        /// strictly above min. For example, min 0 and max 0 gives false, while min -5 and max 300
        /// gives true.
        /// </summary>
        public bool SoftLimitAxisSet(int i) { return i >= 0 && i < MaxAxes && AxisChannel[i] >= 0 && SoftLimitMaxMm[i] > SoftLimitMinMm[i]; }
        /// <summary>
        /// True as soon as any axis passes SoftLimitAxisSet; false when no axis does.
        /// </summary>
        public bool AnySoftLimitSet { get { for (int i = 0; i < MaxAxes; i++) if (SoftLimitAxisSet(i)) return true; return false; } }
        /// <summary>
        /// Homing counts as configured when a nonblank home-all program exists or any single axis
        /// passes AxisHomeConfigured.
        /// </summary>
        public bool HomingConfigured
        {
            get
            {
                // Whitespace-only program text is treated as no program.
                if (!string.IsNullOrEmpty((HomeAllProgram ?? "").Trim())) return true;
                for (int i = 0; i < MaxAxes; i++) if (AxisHomeConfigured(i)) return true;
                return false;
            }
        }
        /// <summary>
        /// An axis without a channel is never homeable. With a channel, a nonblank per-axis program
        /// is enough on its own; otherwise the axis needs homing enabled and a home switch bit of
        /// zero or more.
        /// </summary>
        public bool AxisHomeConfigured(int axis)
        {
            if (axis < 0 || axis >= MaxAxes || AxisChannel[axis] < 0) return false;
            if (!string.IsNullOrEmpty((HomeProgram[axis] ?? "").Trim())) return true;
            return HomeAxisEnabled[axis] && HomeBit[axis] >= 0;
        }
        // homed by the built-in switch search (no custom program for the axis)
        public bool AxisHomeBuiltIn(int axis)
        {
            if (axis < 0 || axis >= MaxAxes || AxisChannel[axis] < 0) return false;
            if (!string.IsNullOrEmpty((HomeProgram[axis] ?? "").Trim())) return false;
            return HomeAxisEnabled[axis] && HomeBit[axis] >= 0;
        }
        /// <summary>
        /// Indices of the axes that AxisHomeBuiltIn accepts, in ascending axis order.
        /// </summary>
        public List<int> BuiltInHomeAxes()
        {
            List<int> axes = new List<int>();
            for (int i = 0; i < MaxAxes; i++) if (AxisHomeBuiltIn(i)) axes.Add(i);
            return axes;
        }

        /// <summary>
        /// Linear search returning the first action whose Index matches, or null when none does.
        /// </summary>
        public McodeAction FindMcode(int index)
        {
            foreach (McodeAction m in Mcodes) if (m.Index == index) return m;
            return null;
        }
        /// <summary>
        /// Actions that are flagged as buttons and have a nonblank name, in list order.
        /// </summary>
        public List<McodeAction> NamedButtons()
        {
            List<McodeAction> list = new List<McodeAction>();
            foreach (McodeAction m in Mcodes)
                if (m.IsButton && !string.IsNullOrEmpty((m.Name ?? "").Trim())) list.Add(m);
            return list;
        }

        public const int ActionIndexM0 = 0, ActionIndexM3 = 3, ActionIndexM4 = 4,
                         ActionIndexM5 = 5, ActionIndexS = 10, ActionIndexInit = 11;

        /// <summary>
        /// Loaded and saved as 1 or 0.
        /// </summary>
        public bool HomeRequired;
        public double SafeZMachineMm;
        public double ToolProbeXMm, ToolProbeYMm, ToolProbeStartZMm;
        public bool ToolProbeSet;

        // X,Y,Z always; A,B,C counted while their channels are assigned
        public int ActiveAxes { get { int n = 3; while (n < MaxAxes && AxisChannel[n] >= 0) n++; return n; } }

        /// <summary>
        /// Only X, Y and Z are returned, each being counts per inch divided by Units.MmPerInch. A
        /// new array is built on every read.
        /// </summary>
        public double[] CountsPerMm { get { return new double[] { CountsPerInch[0] / Units.MmPerInch, CountsPerInch[1] / Units.MmPerInch, CountsPerInch[2] / Units.MmPerInch }; } }

        /// <summary>
        /// Step sizes in millimetres for the current display mode. In mm mode the stored
        /// StepSizesMm array itself is returned; in inch mode a new array converts each inch step
        /// through Units.MmPerInch.
        /// </summary>
        public double[] StepSizesActiveMm()
        {
            if (!DisplayInch) return StepSizesMm;
            double[] mm = new double[StepSizesInch.Length];
            for (int i = 0; i < mm.Length; i++) mm[i] = StepSizesInch[i] * Units.MmPerInch;
            return mm;
        }
        /// <summary>
        /// Returns the stored array for the current units with no conversion.
        /// </summary>
        public double[] StepSizesDisplay() { return DisplayInch ? StepSizesInch : StepSizesMm; }

        // --- probing ---
        public int ProbeBit = -1;            // -1 = no probe input
        public bool ProbeActiveLow = true;
        /// <summary>
        /// Load accepts only positive values.
        /// </summary>
        public double ProbeFeedMmMin = 60;   // per minute
        public double ProbeMaxDistMm = 30;
        public double ProbeRetractMm = 2;
        /// <summary>
        /// Zero is allowed, so a probe with no plate thickness can be configured.
        /// </summary>
        public double ProbePlateThickMm = 10;
        /// <summary>
        /// Load accepts only 0 to 60 seconds.
        /// </summary>
        public double SpindleSpinupSec = 3.0;

        /// <summary>
        /// Load accepts only positive values.
        /// </summary>
        public double ReapproachPlungeFeedMmMin = 300;

        // All paths in this section are derived from KMotionInstallDir.
        public string ReleaseDir { get { return Path.Combine(KMotionInstallDir, @"KMotion\Release"); } }
        public string CProgramsDir { get { return Path.Combine(KMotionInstallDir, "C Programs"); } }
        public string KMotionDataDir { get { return Path.Combine(KMotionInstallDir, @"KMotion\Data"); } }
        /// <summary>
        /// Directory of the running executable; TorveFen.ini and the local Data folder live here.
        /// </summary>
        public string ExeDir { get { return Path.GetDirectoryName(Application.ExecutablePath); } }
        public string DataDir { get { return Path.Combine(ExeDir, "Data"); } }
        /// <summary>
        /// Load replaces this default either with a nonempty ini value or with "GCode Programs"
        /// under the resolved install directory.
        /// </summary>
        public string GCodeDir = @"C:\KMotion5.4.1\GCode Programs";

        // =============================================================
        public static readonly string[] AxisNames = new string[] { "X", "Y", "Z", "A", "B", "C" };

        /// <summary>True if dir holds KMotionDLL.dll or KMotion_dotNet_Interop.dll under KMotion\Release.</summary>
        public static bool IsUsableKMotionDir(string dir)
        {
            // Any exception from path handling, for example from a malformed directory string, is
            // reported as not usable instead of being thrown.
            try
            {
                if (string.IsNullOrEmpty(dir)) return false;
                string release = Path.Combine(dir, @"KMotion\Release");
                return File.Exists(Path.Combine(release, "KMotionDLL.dll"))
                    || File.Exists(Path.Combine(release, "KMotion_dotNet_Interop.dll"));
            }
            catch { return false; }
        }

        /// <summary>Rebind KMotionInstallDir to the first usable install if the persisted one is
        /// not usable.</summary>
        public void ResolveKMotionInstallDir()
        {
            // Keeps the current directory when it is usable. Otherwise it takes the first
            // candidate from KMotionImport.FindInstalls that passes the same check. If none
            // passes, or an exception occurs, the value stays unchanged.
            try
            {
                if (IsUsableKMotionDir(KMotionInstallDir)) return;
                foreach (string cand in KMotionImport.FindInstalls())
                    if (IsUsableKMotionDir(cand)) { KMotionInstallDir = cand; return; }
            }
            catch { }
        }

        /// <summary>
        /// Builds a fresh settings object in layers. Order matters: the install directory is read
        /// and resolved first because KMotionDataDir, the tuning file path and the GCodeDir
        /// fallback all derive from it, and the tuning file is applied before the ini so ini values
        /// override it. Missing or invalid ini entries keep whatever the earlier layers produced.
        /// </summary>
        public static HelmSettings Load()
        {
            HelmSettings s = new HelmSettings();
            // Keys are case-insensitive. A missing or unreadable file yields an empty dictionary,
            // so every field keeps its default or its tuning-file value.
            Dictionary<string, string> ini = ReadIni(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "TorveFen.ini"));

            string v;
            if (ini.TryGetValue("KMotionInstallDir", out v) && v.Length > 0) s.KMotionInstallDir = v;
            // Runs before any path derived from the install directory is used, so a stale saved
            // directory is replaced by a detected install first.
            s.ResolveKMotionInstallDir();
            if (ini.TryGetValue("Controller", out v) && v.Length > 0) s.ControllerType = v;
            // An empty or missing GCodeDir is rebuilt under the just-resolved install directory.
            if (ini.TryGetValue("GCodeDir", out v) && v.Length > 0) s.GCodeDir = v;
            else s.GCodeDir = Path.Combine(s.KMotionInstallDir, "GCode Programs");

            // Overwrites motion, planner and step fields. Every ini key parsed after this point
            // therefore takes priority over the tuning file.
            s.LoadFromGCodeConfig(Path.Combine(s.KMotionDataDir, "GCodeConfigCNC.txt"));

            // A malformed or wrong-length list leaves AxisChannel unchanged, because ParseChannels
            // copies only after every part parses.
            ParseChannels(ini, "AxisChannels", s.AxisChannel);
            ParseIntList(ini, "ServoChannels", ref s.ServoChannels);

            ParseDouble(ini, "JogSlowPercent", ref s.JogSlowPercent);
            if (ini.TryGetValue("JogSpeedMode", out v)) { if (v == "PERCENTAGE" || v == "ABSOLUTE") s.JogSpeedMode = v; }
            if (ini.TryGetValue("JogSpeedUnits", out v)) { if (v == "mm/s" || v == "mm/min" || v == "in/s") s.JogSpeedUnits = v; }
            ParseDouble(ini, "DefaultJogSpeed", ref s.DefaultJogSpeed);
            ParseBool(ini, "PendantEnabled", ref s.PendantEnabled);
            ParseBool(ini, "PendantRequirePairing", ref s.PendantRequirePairing);
            double pp;
            if (TryVal(ini, "PendantPort", out pp) && pp >= 1 && pp <= 65535) s.PendantPort = (int)pp;
            string bu;
            // Example: "0x1A" and "26" both give 26. Without the prefix, NumberStyles.None rejects
            // signs and spaces inside the value, so "-5" leaves the current BoardId.
            if (ini.TryGetValue("BoardId", out bu) && bu.Length > 0) { uint bv; string bs = bu.Trim(); bool bhex = bs.StartsWith("0x", StringComparison.OrdinalIgnoreCase); if (uint.TryParse(bhex ? bs.Substring(2) : bs, bhex ? NumberStyles.HexNumber : NumberStyles.None, CultureInfo.InvariantCulture, out bv)) s.BoardId = (int)bv; }
            double pv;
            if (TryVal(ini, "PuckMachineX", out pv)) s.PuckMachineX = pv;
            if (TryVal(ini, "PuckMachineY", out pv)) s.PuckMachineY = pv;
            if (TryVal(ini, "PuckAngleDeg", out pv)) s.PuckAngleDeg = pv;
            // Values of 5 or less are rejected, keeping the current puck size.
            if (TryVal(ini, "PuckSizeMm", out pv) && pv > 5) s.PuckSizeMm = pv;
            if (TryVal(ini, "VisionStockThickness", out pv) && pv >= 0) s.VisionStockThickness = pv;

            // Per-axis millimetre values are converted to the inch-based fields. Non-positive or
            // unparsable entries leave the tuning-file or default value in place.
            for (int i = 0; i < MaxAxes; i++)
            {
                string n = AxisNames[i];
                // Example: CountsPerMmX=637 sets CountsPerInch[0] to 637 times Units.MmPerInch.
                if (TryVal(ini, "CountsPerMm" + n, out pv) && pv > 0) s.CountsPerInch[i] = pv * Units.MmPerInch;
                if (TryVal(ini, "MaxVelMmSec" + n, out pv) && pv > 0) s.MaxVel[i] = pv / Units.MmPerInch;
                if (TryVal(ini, "MaxAccelMmSec2" + n, out pv) && pv > 0) s.MaxAccel[i] = pv / Units.MmPerInch;
                if (TryVal(ini, "JogSpeedMmSec" + n, out pv) && pv > 0) s.JogSpeed[i] = pv / Units.MmPerInch;
            }

            // Only A, B and C have degree flags and radii; field index i maps to AxisNames[3 + i].
            for (int i = 0; i < 3; i++)
            {
                ParseBool(ini, "Degrees" + AxisNames[3 + i], ref s.DegreesAxis[i]);
                if (TryVal(ini, "RadiusMm" + AxisNames[3 + i], out pv) && pv > 0) s.RadiusABC[i] = pv / Units.MmPerInch;
            }

            // Planner values arrive in mm or degrees; only tolerances need conversion to inches,
            // and non-positive values are ignored.
            if (TryVal(ini, "BreakAngleDeg", out pv) && pv > 0) s.BreakAngle = pv;
            if (TryVal(ini, "TPLookaheadSec", out pv) && pv > 0) s.TPLookahead = pv;
            if (TryVal(ini, "CollinearTolMm", out pv) && pv > 0) s.CollinearTol = pv / Units.MmPerInch;
            if (TryVal(ini, "CornerTolMm", out pv) && pv > 0) s.CornerTol = pv / Units.MmPerInch;
            if (TryVal(ini, "FacetAngleDeg", out pv) && pv > 0) s.FacetAngle = pv;
            if (TryVal(ini, "SpindleMaxRpm", out pv) && pv > 0) s.SpindleMaxRpm = pv;
            if (TryVal(ini, "MaxRapidFRO", out pv) && pv > 0) s.MaxRapidFRO = pv;
            if (TryVal(ini, "HardwareFRORange", out pv) && pv > 0) s.HardwareFRORange = pv;

            string stepMm;
            // All four entries must parse as positive numbers before the array is replaced. For
            // example, "0.01,0.1,1" has three parts and is ignored, and "0.01,0,1,10" fails on the
            // zero.
            if (ini.TryGetValue("StepSizesMm", out stepMm))
            {
                string[] parts = stepMm.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 4)
                {
                    double[] steps = new double[4];
                    bool ok = true;
                    for (int i = 0; i < 4; i++)
                    {
                        if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out steps[i]) || steps[i] <= 0) { ok = false; break; }
                    }
                    if (ok) s.StepSizesMm = steps;
                }
            }
            string stepIn;
            // Same all-or-nothing rule as StepSizesMm, applied to the inch list.
            if (ini.TryGetValue("StepSizesInch", out stepIn))
            {
                string[] parts = stepIn.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 4)
                {
                    double[] steps = new double[4];
                    bool ok = true;
                    for (int i = 0; i < 4; i++)
                    {
                        if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out steps[i]) || steps[i] <= 0) { ok = false; break; }
                    }
                    if (ok) s.StepSizesInch = steps;
                }
            }
            // Only "inch", in any letter case, switches to inch display; any other present value
            // selects millimetres.
            if (ini.TryGetValue("Units", out v)) s.DisplayInch = string.Equals(v.Trim(), "inch", StringComparison.OrdinalIgnoreCase);

            ParseBool(ini, "ArcsToSegs", ref s.ArcsToSegs);
            ParseBool(ini, "RapidsAsFeeds", ref s.RapidsAsFeeds);
            ParseBool(ini, "ToolLengthImmediately", ref s.ToolLengthImmediately);
            ParseBool(ini, "ToolTableDoM6", ref s.ToolTableDoM6);
            ParseBool(ini, "ConfirmExit", ref s.ConfirmExit);
            ParseBool(ini, "ZeroUsingFixtures", ref s.ZeroUsingFixtures);
            ParseBool(ini, "WarnIfLimitsUnset", ref s.WarnIfLimitsUnset);
            ParseBool(ini, "TravelCheckEnabled", ref s.TravelCheckEnabled);
            ParseBool(ini, "ViewerShowLimits", ref s.ViewerShowLimits);
            ParseBool(ini, "ViewerShowOrigin", ref s.ViewerShowOrigin);
            ParseBool(ini, "ViewerPerspective", ref s.ViewerPerspective);
            ParseBool(ini, "ViewerShowHome", ref s.ViewerShowHome);
            // Zero or negative entries leave the current value; thickness alone accepts zero.
            if (TryVal(ini, "QuickStockWmm", out pv) && pv > 0) s.QuickStockWmm = pv;
            if (TryVal(ini, "QuickStockThickMm", out pv) && pv >= 0) s.QuickStockThickMm = pv;
            if (TryVal(ini, "QuickStockHmm", out pv) && pv > 0) s.QuickStockHmm = pv;
            ParseInt(ini, "QuickPartsLayers", ref s.QuickPartsLayers);
            ParseBool(ini, "QuickPartsArrows", ref s.QuickPartsArrows);
            ParseInt(ini, "StudioLayers", ref s.StudioLayers);
            ParseBool(ini, "StudioArrows", ref s.StudioArrows);
            ParseBool(ini, "FirstRun", ref s.FirstRun);
            ParseBool(ini, "QuickSpindleAuto", ref s.QuickSpindleAuto);
            if (TryVal(ini, "QuickSpindleRpm", out pv) && pv > 0) s.QuickSpindleRpm = pv;
            ParseBool(ini, "EngraveSpindleAuto", ref s.EngraveSpindleAuto);
            if (TryVal(ini, "EngraveSpindleRpm", out pv) && pv > 0) s.EngraveSpindleRpm = pv;
            ParseBool(ini, "ZFloorEnabled", ref s.ZFloorEnabled);
            // Any parsable number is taken, including negative work coordinates.
            if (TryVal(ini, "ZFloorWorkMm", out pv)) s.ZFloorWorkMm = pv;
            if (TryVal(ini, "ZFloorCrossPercent", out pv) && pv >= 1 && pv <= 100) s.ZFloorCrossPercent = pv;

            // Per-axis homing keys. Home bit, direction and slave channel take any integer, so -1
            // restores the unused meaning.
            for (int i = 0; i < MaxAxes; i++)
            {
                ParseBool(ini, "HomeEnabled" + AxisNames[i], ref s.HomeAxisEnabled[i]);
                ParseInt(ini, "HomeBit" + AxisNames[i], ref s.HomeBit[i]);
                ParseInt(ini, "HomeDir" + AxisNames[i], ref s.HomeDir[i]);
                ParseInt(ini, "HomeSlaveCh" + AxisNames[i], ref s.HomeSlaveCh[i]);
                // A present key sets the program even when it is empty, which clears a custom
                // program.
                if (ini.TryGetValue("HomeProgram" + AxisNames[i], out v)) s.HomeProgram[i] = v.Trim();
            }
            ParseBool(ini, "HomeSwitchActiveLow", ref s.HomeSwitchActiveLow);
            if (TryVal(ini, "HomeFastMmSec", out pv) && pv > 0) s.HomeFastMmSec = pv;
            if (TryVal(ini, "HomeSlowMmSec", out pv) && pv > 0) s.HomeSlowMmSec = pv;
            if (TryVal(ini, "HomeBackoffMm", out pv) && pv > 0) s.HomeBackoffMm = pv;
            if (TryVal(ini, "HomeParkMm", out pv) && pv > 0) s.HomeParkMm = pv;
            if (ini.TryGetValue("HomeAllProgram", out v)) s.HomeAllProgram = v.Trim();
            ParseInt(ini, "HomeThread", ref s.HomeThread);
            ParseInt(ini, "HomedVar", ref s.HomedVar);
            ParseBool(ini, "HomeRequired", ref s.HomeRequired);
            ParseBool(ini, "ConfirmHoming", ref s.ConfirmHoming);
            ParseBool(ini, "ZeroWorkOffsetOnHome", ref s.ZeroWorkOffsetOnHome);
            ParseBool(ini, "JogWatchdog", ref s.JogWatchdog);
            ParseInt(ini, "JogWatchdogThread", ref s.JogWatchdogThread);
            // Copied as the already-trimmed raw text; validation happens later in
            // ThreadExclusionList.
            if (ini.ContainsKey("ThreadExclusions")) s.ThreadExclusions = ini["ThreadExclusions"];
            ParseInt(ini, "JogWatchdogVar", ref s.JogWatchdogVar);
            // an explicit saved value wins; otherwise on when any axis has homing enabled
            s.ZeroUsingFixtures = ResolveZeroUsingFixtures(ini.ContainsKey("ZeroUsingFixtures"), s.ZeroUsingFixtures, s.HomeAxisEnabled);

            // Soft limits accept any number, including negatives; whether a limit counts as set is
            // decided by SoftLimitAxisSet.
            for (int i = 0; i < MaxAxes; i++)
            {
                if (TryVal(ini, "SoftLimitMin" + AxisNames[i], out pv)) s.SoftLimitMinMm[i] = pv;
                if (TryVal(ini, "SoftLimitMax" + AxisNames[i], out pv)) s.SoftLimitMaxMm[i] = pv;
            }

            // -1 keeps the no-probe-input meaning, since any integer is accepted.
            ParseInt(ini, "ProbeBit", ref s.ProbeBit);
            ParseBool(ini, "ProbeActiveLow", ref s.ProbeActiveLow);
            if (TryVal(ini, "ProbeFeedMmMin", out pv) && pv > 0) s.ProbeFeedMmMin = pv;
            if (TryVal(ini, "ProbeMaxDistMm", out pv) && pv > 0) s.ProbeMaxDistMm = pv;
            if (TryVal(ini, "ProbeRetractMm", out pv) && pv > 0) s.ProbeRetractMm = pv;
            if (TryVal(ini, "ProbePlateThickMm", out pv) && pv >= 0) s.ProbePlateThickMm = pv;
            // Machine coordinate, so negative and zero values are kept as given.
            if (TryVal(ini, "SafeZMachineMm", out pv)) s.SafeZMachineMm = pv;
            if (TryVal(ini, "SpindleSpinupSec", out pv) && pv >= 0 && pv <= 60) s.SpindleSpinupSec = pv;
            if (TryVal(ini, "ToolProbeXMm", out pv)) s.ToolProbeXMm = pv;
            if (TryVal(ini, "ToolProbeYMm", out pv)) s.ToolProbeYMm = pv;
            if (TryVal(ini, "ToolProbeStartZMm", out pv)) s.ToolProbeStartZMm = pv;
            ParseBool(ini, "ToolProbeSet", ref s.ToolProbeSet);
            if (TryVal(ini, "ReapproachPlungeFeedMmMin", out pv) && pv > 0) s.ReapproachPlungeFeedMmMin = pv;

            // --- user-defined I/O + M-code actions ---
            ParseInt(ini, "BitSpindleOn", ref s.BitSpindleOn);
            ParseInt(ini, "BitSpindleDir", ref s.BitSpindleDir);
            ParseInt(ini, "BitVacuum", ref s.BitVacuum);
            ParseInt(ini, "BitDust", ref s.BitDust);
            ParseInt(ini, "BitLight", ref s.BitLight);
            ParseInt(ini, "BitToolChangeAck", ref s.BitToolChangeAck);
            ParseInt(ini, "ToolChangeThread", ref s.ToolChangeThread);
            // Each known action looks up its own Mcode.<Key> line and parses its stored form
            // through ApplySerialized.
            foreach (McodeAction m in s.Mcodes)
            {
                string mv;
                if (ini.TryGetValue("Mcode." + m.Key, out mv)) m.ApplySerialized(mv);
            }

            return s;
        }

        /// <summary>
        /// Reads the motion settings from GCodeConfigCNC.txt (key=value, inch-based).
        /// A missing/unparseable file silently keeps the defaults above.
        /// </summary>
        internal void LoadFromGCodeConfig(string path)
        {
            // Any failure while reading or parsing is swallowed, leaving fields as they stood at
            // that moment. Values assigned before an exception are kept.
            try
            {
                if (!File.Exists(path)) return;
                // Case-insensitive, so m_maxvelx and m_MaxVelX reach the same entry; a later
                // duplicate line overwrites an earlier one.
                Dictionary<string, double> t = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    // Skips lines with no '=' and lines that begin with '=', which have no key.
                    if (eq <= 0) continue;
                    double dv;
                    // Non-numeric values are dropped, so only numeric settings can be looked up
                    // below.
                    if (double.TryParse(line.Substring(eq + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out dv))
                        t[line.Substring(0, eq).Trim()] = dv;
                }

                // Get changes a field only when its key exists, so absent keys keep the defaults.
                Get(t, "m_BreakAngle", ref BreakAngle);
                Get(t, "m_CollinearTol", ref CollinearTol);
                Get(t, "m_CornerTol", ref CornerTol);
                Get(t, "m_FacetAngle", ref FacetAngle);
                Get(t, "m_TPLookahead", ref TPLookahead);
                Get(t, "m_MaxRapidFRO", ref MaxRapidFRO);
                Get(t, "m_HardwareFRORange", ref HardwareFRORange);
                for (int i = 0; i < MaxAxes; i++)
                {
                    string n = AxisNames[i];
                    Get(t, "m_CountsPerInch" + n, ref CountsPerInch[i]);
                    Get(t, "m_MaxVel" + n, ref MaxVel[i]);
                    Get(t, "m_MaxAccel" + n, ref MaxAccel[i]);
                }
                for (int i = 0; i < 3; i++)
                {
                    // The local starts at 0 so that a missing m_Degrees key yields false rather
                    // than keeping the previous flag.
                    double deg = 0;
                    Get(t, "m_Degrees" + AxisNames[3 + i], ref deg);
                    DegreesAxis[i] = (deg != 0);
                    Get(t, "m_Radius" + AxisNames[3 + i], ref RadiusABC[i]);
                }
                // Each flag is reset to its own fallback before lookup: 0 for arcs, rapids and
                // fixtures, 1 for tool length, M6 and exit confirmation. An absent key therefore
                // sets that fallback, not the field's earlier value.
                double tmp = 0;
                Get(t, "m_ArcsToSegs", ref tmp); ArcsToSegs = (tmp != 0);
                tmp = 0; Get(t, "m_DoRapidsAsFeeds", ref tmp); RapidsAsFeeds = (tmp != 0);
                tmp = 1; Get(t, "m_ToolLengthImmediately", ref tmp); ToolLengthImmediately = (tmp != 0);
                tmp = 1; Get(t, "m_ToolTableDoM6", ref tmp); ToolTableDoM6 = (tmp != 0);
                tmp = 1; Get(t, "m_ConfirmExit", ref tmp); ConfirmExit = (tmp != 0);
                tmp = 0; Get(t, "m_ZeroUsingFixtures", ref tmp); ZeroUsingFixtures = (tmp != 0);
                // Jog speed keys use a bracketed numeric index, for example m_JogSpeed[0], instead
                // of an axis letter.
                for (int i = 0; i < MaxAxes; i++) Get(t, "m_JogSpeed[" + i + "]", ref JogSpeed[i]);
                Get(t, "m_JogSlowPercent", ref JogSlowPercent);
                // The four m_Step values fill StepSizesMm in order and are taken exactly as read,
                // without unit conversion.
                Get(t, "m_Step2", ref StepSizesMm[0]);
                Get(t, "m_Step3", ref StepSizesMm[1]);
                Get(t, "m_Step4", ref StepSizesMm[2]);
                Get(t, "m_Step5", ref StepSizesMm[3]);
            }
            catch { /* keep defaults */ }
        }

        /// <summary>
        /// Assigns target only when the key is present, so callers can preset a fallback in target.
        /// </summary>
        private static void Get(Dictionary<string, double> cfg, string key, ref double target)
        {
            double v;
            if (cfg.TryGetValue(key, out v)) target = v;
        }

        // =============================================================
        // write-back: TorveFen.ini is edited IN PLACE (line-by-line replace of existing keys,
        // append of new ones) so every other entry and comment survives.
        // =============================================================
        public void SaveOverrides()
        {
            // Collects every managed key with its string value. Numbers go through Fmt so the
            // decimal separator is always a period whatever the system culture.
            Dictionary<string, string> kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < MaxAxes; i++)
            {
                string n = AxisNames[i];
                // Reverses Load's conversion. For example, 16176.752 counts per inch divided by
                // Units.MmPerInch is written with at most four decimals.
                kv["CountsPerMm" + n] = Fmt(CountsPerInch[i] / Units.MmPerInch, "0.####");
                kv["MaxVelMmSec" + n] = Fmt(MaxVel[i] * Units.MmPerInch, "0.###");
                kv["MaxAccelMmSec2" + n] = Fmt(MaxAccel[i] * Units.MmPerInch, "0.###");
                kv["JogSpeedMmSec" + n] = Fmt(JogSpeed[i] * Units.MmPerInch, "0.###");
            }
            for (int i = 0; i < 3; i++)
            {
                string ab = AxisNames[3 + i];
                kv["Degrees" + ab] = DegreesAxis[i] ? "1" : "0";
                kv["RadiusMm" + ab] = Fmt(RadiusABC[i] * Units.MmPerInch, "0.###");
            }
            kv["JogSlowPercent"] = Fmt(JogSlowPercent, "0.###");
            kv["JogSpeedMode"] = JogSpeedMode;
            kv["JogSpeedUnits"] = JogSpeedUnits;
            // Omitted while unset, so the ini keeps whatever DefaultJogSpeed line it already had.
            if (DefaultJogSpeed > 0) kv["DefaultJogSpeed"] = Fmt(DefaultJogSpeed, "0.###");
            kv["PendantEnabled"] = PendantEnabled ? "1" : "0";
            kv["PendantRequirePairing"] = PendantRequirePairing ? "1" : "0";
            kv["PendantPort"] = PendantPort.ToString(CultureInfo.InvariantCulture);
            // The uint cast makes a negative BoardId print as its unsigned hex form instead of
            // with a minus sign; Load parses that form back.
            kv["BoardId"] = "0x" + ((uint)BoardId).ToString("X", CultureInfo.InvariantCulture);
            // The puck keys carry values only while registered. Otherwise X and Y are written
            // empty, so they load as not registered on the next start.
            if (PuckRegistered) { kv["PuckMachineX"] = Fmt(PuckMachineX, "0.###"); kv["PuckMachineY"] = Fmt(PuckMachineY, "0.###"); kv["PuckAngleDeg"] = Fmt(PuckAngleDeg, "0.###"); }
            else { kv["PuckMachineX"] = ""; kv["PuckMachineY"] = ""; }
            kv["PuckSizeMm"] = Fmt(PuckSizeMm, "0.##");
            kv["VisionStockThickness"] = Fmt(VisionStockThickness, "0.##");
            kv["BreakAngleDeg"] = Fmt(BreakAngle, "0.###");
            kv["TPLookaheadSec"] = Fmt(TPLookahead, "0.###");
            kv["CollinearTolMm"] = Fmt(CollinearTol * Units.MmPerInch, "0.#####");
            kv["CornerTolMm"] = Fmt(CornerTol * Units.MmPerInch, "0.#####");
            kv["FacetAngleDeg"] = Fmt(FacetAngle, "0.###");
            kv["SpindleMaxRpm"] = Fmt(SpindleMaxRpm, "0");
            kv["MaxRapidFRO"] = Fmt(MaxRapidFRO, "0.###");
            kv["HardwareFRORange"] = Fmt(HardwareFRORange, "0.###");
            // Each list is joined with commas in the same four-entry form that Load requires.
            kv["StepSizesMm"] = string.Join(",", Array.ConvertAll(StepSizesMm, delegate(double x) { return Fmt(x, "0.####"); }));
            kv["StepSizesInch"] = string.Join(",", Array.ConvertAll(StepSizesInch, delegate(double x) { return Fmt(x, "0.#####"); }));
            kv["Units"] = DisplayInch ? "inch" : "mm";
            kv["ArcsToSegs"] = ArcsToSegs ? "1" : "0";
            kv["RapidsAsFeeds"] = RapidsAsFeeds ? "1" : "0";
            kv["ToolLengthImmediately"] = ToolLengthImmediately ? "1" : "0";
            kv["ToolTableDoM6"] = ToolTableDoM6 ? "1" : "0";
            kv["ConfirmExit"] = ConfirmExit ? "1" : "0";
            kv["ZeroUsingFixtures"] = ZeroUsingFixtures ? "1" : "0";
            kv["WarnIfLimitsUnset"] = WarnIfLimitsUnset ? "1" : "0";
            kv["TravelCheckEnabled"] = TravelCheckEnabled ? "1" : "0";
            kv["ViewerShowLimits"] = ViewerShowLimits ? "1" : "0";
            kv["ViewerShowOrigin"] = ViewerShowOrigin ? "1" : "0";
            kv["ViewerPerspective"] = ViewerPerspective ? "1" : "0";
            kv["ViewerShowHome"] = ViewerShowHome ? "1" : "0";
            kv["QuickStockWmm"] = Fmt(QuickStockWmm, "0.###");
            kv["QuickStockThickMm"] = Fmt(QuickStockThickMm, "0.###");
            kv["QuickStockHmm"] = Fmt(QuickStockHmm, "0.###");
            kv["QuickPartsLayers"] = QuickPartsLayers.ToString(CultureInfo.InvariantCulture);
            kv["QuickPartsArrows"] = QuickPartsArrows ? "1" : "0";
            kv["StudioLayers"] = StudioLayers.ToString(CultureInfo.InvariantCulture);
            kv["StudioArrows"] = StudioArrows ? "1" : "0";
            kv["FirstRun"] = FirstRun ? "1" : "0";
            kv["QuickSpindleAuto"] = QuickSpindleAuto ? "1" : "0";
            kv["QuickSpindleRpm"] = Fmt(QuickSpindleRpm, "0");
            kv["EngraveSpindleAuto"] = EngraveSpindleAuto ? "1" : "0";
            kv["EngraveSpindleRpm"] = Fmt(EngraveSpindleRpm, "0");
            kv["ZFloorEnabled"] = ZFloorEnabled ? "1" : "0";
            kv["ZFloorWorkMm"] = Fmt(ZFloorWorkMm, "0.###");
            kv["ZFloorCrossPercent"] = Fmt(ZFloorCrossPercent, "0.#");
            kv["GCodeDir"] = GCodeDir;
            kv["KMotionInstallDir"] = KMotionInstallDir;
            // Writes all six channels, including -1 for unused axes, which ParseChannels accepts
            // on reload.
            kv["AxisChannels"] = string.Join(",", Array.ConvertAll(AxisChannel, delegate(int x) { return x.ToString(CultureInfo.InvariantCulture); }));
            kv["ServoChannels"] = string.Join(",", Array.ConvertAll(ServoChannels, delegate(int x) { return x.ToString(CultureInfo.InvariantCulture); }));
            kv["BitSpindleOn"] = BitSpindleOn.ToString(CultureInfo.InvariantCulture);
            kv["BitSpindleDir"] = BitSpindleDir.ToString(CultureInfo.InvariantCulture);
            kv["BitVacuum"] = BitVacuum.ToString(CultureInfo.InvariantCulture);
            kv["BitDust"] = BitDust.ToString(CultureInfo.InvariantCulture);
            kv["BitLight"] = BitLight.ToString(CultureInfo.InvariantCulture);
            kv["BitToolChangeAck"] = BitToolChangeAck.ToString(CultureInfo.InvariantCulture);
            kv["ToolChangeThread"] = ToolChangeThread.ToString(CultureInfo.InvariantCulture);
            for (int i = 0; i < MaxAxes; i++)
            {
                kv["HomeEnabled" + AxisNames[i]] = HomeAxisEnabled[i] ? "1" : "0";
                kv["HomeBit" + AxisNames[i]] = HomeBit[i].ToString(CultureInfo.InvariantCulture);
                kv["HomeDir" + AxisNames[i]] = HomeDir[i].ToString(CultureInfo.InvariantCulture);
                kv["HomeSlaveCh" + AxisNames[i]] = HomeSlaveCh[i].ToString(CultureInfo.InvariantCulture);
                // A null program is written as an empty value, which Load reads back as no
                // program.
                kv["HomeProgram" + AxisNames[i]] = HomeProgram[i] ?? "";
            }
            kv["HomeSwitchActiveLow"] = HomeSwitchActiveLow ? "1" : "0";
            kv["HomeFastMmSec"] = Fmt(HomeFastMmSec, "0.###");
            kv["HomeSlowMmSec"] = Fmt(HomeSlowMmSec, "0.###");
            kv["HomeBackoffMm"] = Fmt(HomeBackoffMm, "0.###");
            kv["HomeParkMm"] = Fmt(HomeParkMm, "0.###");
            kv["HomeAllProgram"] = HomeAllProgram ?? "";
            kv["HomeThread"] = HomeThread.ToString(CultureInfo.InvariantCulture);
            kv["HomedVar"] = HomedVar.ToString(CultureInfo.InvariantCulture);
            kv["HomeRequired"] = HomeRequired ? "1" : "0";
            kv["ConfirmHoming"] = ConfirmHoming ? "1" : "0";
            kv["ZeroWorkOffsetOnHome"] = ZeroWorkOffsetOnHome ? "1" : "0";
            kv["JogWatchdog"] = JogWatchdog ? "1" : "0";
            kv["JogWatchdogThread"] = JogWatchdogThread.ToString(CultureInfo.InvariantCulture);
            kv["ThreadExclusions"] = ThreadExclusions ?? "";
            kv["JogWatchdogVar"] = JogWatchdogVar.ToString(CultureInfo.InvariantCulture);
            for (int i = 0; i < MaxAxes; i++)
            {
                kv["SoftLimitMin" + AxisNames[i]] = Fmt(SoftLimitMinMm[i], "0.###");
                kv["SoftLimitMax" + AxisNames[i]] = Fmt(SoftLimitMaxMm[i], "0.###");
            }
            kv["ProbeBit"] = ProbeBit.ToString(CultureInfo.InvariantCulture);
            kv["ProbeActiveLow"] = ProbeActiveLow ? "1" : "0";
            kv["ProbeFeedMmMin"] = Fmt(ProbeFeedMmMin, "0.###");
            kv["ProbeMaxDistMm"] = Fmt(ProbeMaxDistMm, "0.###");
            kv["ProbeRetractMm"] = Fmt(ProbeRetractMm, "0.###");
            kv["ProbePlateThickMm"] = Fmt(ProbePlateThickMm, "0.###");
            kv["SafeZMachineMm"] = Fmt(SafeZMachineMm, "0.###");
            kv["SpindleSpinupSec"] = Fmt(SpindleSpinupSec, "0.#");
            kv["ToolProbeXMm"] = Fmt(ToolProbeXMm, "0.###");
            kv["ToolProbeYMm"] = Fmt(ToolProbeYMm, "0.###");
            kv["ToolProbeStartZMm"] = Fmt(ToolProbeStartZMm, "0.###");
            kv["ToolProbeSet"] = ToolProbeSet ? "1" : "0";
            kv["ReapproachPlungeFeedMmMin"] = Fmt(ReapproachPlungeFeedMmMin, "0.###");
            // One line per known action, named Mcode.<Key>, matching the lookup in Load.
            foreach (McodeAction m in Mcodes) kv["Mcode." + m.Key] = m.Serialize();

            // Same file Load reads: TorveFen.ini beside the executable.
            string path = Path.Combine(ExeDir, "TorveFen.ini");
            List<string> lines = new List<string>();
            // An unreadable file is treated as empty, so the save rebuilds it from the managed
            // keys alone.
            try { if (File.Exists(path)) lines.AddRange(File.ReadAllLines(path)); }
            catch { /* start fresh */ }
            // Records which managed keys already had a line, so the append step below adds only
            // the missing ones.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < lines.Count; i++)
            {
                string body = lines[i].TrimStart();
                // Comment lines starting with # or ; are never rewritten, even if they contain a
                // key and '='.
                if (body.StartsWith("#") || body.StartsWith(";")) continue;
                int eq = lines[i].IndexOf('=');
                if (eq <= 0) continue;
                string k = lines[i].Substring(0, eq).Trim();
                string nv;
                // A matched line is rewritten as key=value, which drops its original spacing
                // around '='. Every duplicate line with the same key is rewritten, since each is
                // matched separately.
                if (kv.TryGetValue(k, out nv)) { lines[i] = k + "=" + nv; seen.Add(k); }
            }
            // The header is added at most once, and only when at least one key is appended.
            bool appendedHeader = false;
            foreach (var pair in kv)
            {
                if (seen.Contains(pair.Key)) continue;
                // New keys follow a blank line and the header, in the dictionary's enumeration
                // order.
                if (!appendedHeader) { lines.Add(""); lines.Add("# --- values managed by the TorveFen Setup dialog (mm units) ---"); appendedHeader = true; }
                lines.Add(pair.Key + "=" + pair.Value);
            }
            // Unlike the read above, a write failure is not caught and reaches the caller.
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// Invariant culture keeps a period as the decimal separator. For example, 0.30000 with
        /// "0.###" gives "0.3", and 24000 with "0" gives "24000".
        /// </summary>
        private static string Fmt(double v, string fmt) { return v.ToString(fmt, CultureInfo.InvariantCulture); }

        // =============================================================
        // KMotion data files: copied into the local Data folder when missing.
        // =============================================================
        public void EnsureDataFiles()
        {
            // Creates the local Data folder and then copies each data file only when its local
            // copy is absent, so existing local files are never overwritten.
            Directory.CreateDirectory(DataDir);
            CopyIfMissing(Path.Combine(KMotionDataDir, "emc.var"), Path.Combine(DataDir, "emc.var"));
            CopyIfMissing(Path.Combine(KMotionDataDir, "Tool.tbl"), Path.Combine(DataDir, "Tool.tbl"));
            CopyIfMissing(Path.Combine(KMotionDataDir, "DefaultKeepOffsetsMM.set"), Path.Combine(DataDir, "DefaultKeepOffsetsMM.set"));
        }

        private static void CopyIfMissing(string src, string dst)
        {
            // Copies only when the source exists and the destination does not; any copy error is
            // ignored.
            try { if (!File.Exists(dst) && File.Exists(src)) File.Copy(src, dst); }
            catch { /* best-effort */ }
        }

        // =============================================================
        // helpers
        // =============================================================
        private static Dictionary<string, string> ReadIni(string path)
        {
            // Lines are trimmed. Blank lines and lines starting with # or ; are skipped, and so
            // are lines with no key before '='. Any read error returns whatever was collected so
            // far.
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(path)) return d;
                foreach (string raw in File.ReadAllLines(path))
                {
                    string l = raw.Trim();
                    if (l.Length == 0 || l.StartsWith("#") || l.StartsWith(";")) continue;
                    int eq = l.IndexOf('=');
                    if (eq <= 0) continue;
                    // Key and value are both trimmed, and a later line with the same key replaces
                    // an earlier one.
                    d[l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
                }
            }
            catch { /* lenient: ignore and keep defaults */ }
            return d;
        }

        /// <summary>
        /// Parses with invariant culture and float styles. v is 0 when the key is missing or the
        /// text does not parse, so callers must check the return value before using v.
        /// </summary>
        private static bool TryVal(Dictionary<string, string> ini, string key, out double v)
        {
            v = 0;
            string s;
            return ini.TryGetValue(key, out s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>An explicit saved value wins; otherwise true when any axis has homing enabled.</summary>
        public static bool ResolveZeroUsingFixtures(bool iniHasKey, bool current, bool[] homeAxisEnabled)
        {
            // A saved key decides on its own. Without one, the value becomes true when any axis
            // has homing enabled; otherwise the value already loaded is kept, and a null array is
            // treated as no axes enabled.
            if (iniHasKey) return current;                      // explicit saved choice always wins
            if (homeAxisEnabled != null)
                for (int i = 0; i < homeAxisEnabled.Length; i++)
                    if (homeAxisEnabled[i]) return true;
            return current;
        }

        /// <summary>
        /// Only positive numbers are accepted; zero, negatives and unparsable text leave target
        /// unchanged.
        /// </summary>
        private static void ParseDouble(Dictionary<string, string> ini, string key, ref double target)
        {
            double x;
            if (TryVal(ini, key, out x) && x > 0) target = x;
        }

        /// <summary>
        /// Any integer is accepted, including negatives; a missing or unparsable entry leaves
        /// target unchanged.
        /// </summary>
        private static void ParseInt(Dictionary<string, string> ini, string key, ref int target)
        {
            string s;
            int x;
            if (ini.TryGetValue(key, out s) && int.TryParse(s.Trim(), out x)) target = x;
        }

        /// <summary>
        /// A present key always sets the flag. Only "1" or "true" in any case give true, so "yes",
        /// "on" or an empty value set it false.
        /// </summary>
        private static void ParseBool(Dictionary<string, string> ini, string key, ref bool target)
        {
            string s;
            if (ini.TryGetValue(key, out s)) { s = s.Trim(); target = (s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>
        /// Fills all MaxAxes slots or nothing. For example, "2,0,3,4" becomes {2,0,3,4,-1,-1},
        /// while "2,0" or "2,x,3" leaves target untouched.
        /// </summary>
        private static void ParseChannels(Dictionary<string, string> ini, string key, int[] target)
        {
            string s;
            if (!ini.TryGetValue(key, out s)) return;
            string[] parts = s.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // Fewer than three entries would leave X, Y or Z without a channel, and more than
            // MaxAxes would not fit the array.
            if (parts.Length < 3 || parts.Length > MaxAxes) return;
            // Slots beyond the given list default to -1, meaning unused.
            int[] parsed = new int[MaxAxes]; for (int i = 0; i < MaxAxes; i++) parsed[i] = -1;
            for (int i = 0; i < parts.Length; i++)
            {
                int x;
                // One bad entry abandons the whole list before anything is copied.
                if (!int.TryParse(parts[i].Trim(), out x)) return;
                parsed[i] = x;
            }
            // Copies element by element into the existing array, so the array object itself is
            // kept.
            Array.Copy(parsed, target, MaxAxes);
        }

        /// <summary>
        /// Replaces target with a new array holding every parsed integer, of any length. A single
        /// bad entry, or a list that is empty after splitting, leaves target as it was.
        /// </summary>
        private static void ParseIntList(Dictionary<string, string> ini, string key, ref int[] target)
        {
            string s;
            if (!ini.TryGetValue(key, out s)) return;
            string[] parts = s.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<int> list = new List<int>();
            foreach (string p in parts) { int x; if (!int.TryParse(p.Trim(), out x)) return; list.Add(x); }
            if (list.Count > 0) target = list.ToArray();
        }
    }
}
