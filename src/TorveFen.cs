/*
 * Shared helpers for a machine-control UI: unit conversion, soft-limit recovery planning, fonts
 * and colours, and two plain data holders. Units keeps every length in millimetres internally and
 * converts only when formatting or parsing, reading the inch flag from a HelmSettings object
 * handed to Bind; until Bind is called everything reads as millimetres. SoftLimitRecovery turns
 * per-axis positions and limits into either a list of corrective moves or a reason to stop. Theme
 * loads private font files from an assets folder on the first font request and falls back to a
 * system font when they are absent. MachineSnapshot and RunFromLinePlan only carry values, and a
 * snapshot's Clone copies its arrays so copies stay independent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TorveFen
{
    /// <summary>Display-unit conversion; all internal lengths are millimetres.</summary>
    public static class Units
    {
        public const double MmPerInch = 25.4;

        /// <summary>
        /// Held by reference, so DisplayInch written here by SetInch is the same flag the rest of
        /// the program sees on the bound settings.
        /// </summary>
        private static HelmSettings _cfg;

        /// <summary>
        /// Static event, so handlers stay attached until removed; only SetInch and RaiseChanged
        /// fire it.
        /// </summary>
        public static event Action Changed;

        public static void Bind(HelmSettings cfg)
        {
            _cfg = cfg;
        }

        /// <summary>
        /// False while nothing is bound, which makes every conversion below pass millimetres
        /// through unchanged.
        /// </summary>
        public static bool Inch
        {
            get { return _cfg != null && _cfg.DisplayInch; }
        }

        /// <summary>
        /// When unbound the flag is dropped but Changed still fires, so listeners refresh even
        /// though Inch stays false.
        /// </summary>
        public static void SetInch(bool inch)
        {
            if (_cfg != null)
                _cfg.DisplayInch = inch;
            Changed?.Invoke();
        }

        /// <summary>
        /// Fires Changed without touching the flag; needed when DisplayInch is changed on the bound
        /// settings directly, since that path raises nothing.
        /// </summary>
        public static void RaiseChanged()
        {
            Changed?.Invoke();
        }

        public static string Label
        {
            get { return Inch ? "in" : "mm"; }
        }

        public static string FeedLabel
        {
            get { return Inch ? "in/min" : "mm/min"; }
        }

        /// <summary>
        /// Display value to millimetres, e.g. 2 in inch mode becomes 50.8.
        /// </summary>
        public static double ToMm(double disp)
        {
            return Inch ? disp * MmPerInch : disp;
        }

        public static double FromMm(double mm)
        {
            return Inch ? mm / MmPerInch : mm;
        }

        /// <summary>
        /// Formats a millimetre length in display units with fixed decimals chosen per unit, e.g.
        /// 12.7 in inch mode gives "0.5000". A small negative value can round to a string like
        /// "-0.000", which StripNegZero turns into "0.000".
        /// </summary>
        public static string Len(double mm, int inchDec = 4, int mmDec = 3)
        {
            double value = Inch ? mm / MmPerInch : mm;
            string format = "F" + (Inch ? inchDec : mmDec).ToString(CultureInfo.InvariantCulture);
            return StripNegZero(value.ToString(format, CultureInfo.InvariantCulture));
        }

        public static string LenU(double mm, int inchDec = 4, int mmDec = 3)
        {
            return Len(mm, inchDec, mmDec) + " " + Label;
        }

        /// <summary>
        /// A comma is swapped for a dot before invariant parsing, so "1,5" in mm mode yields 1.5.
        /// Null or unparsable text returns false with mm set to 0.
        /// </summary>
        public static bool TryLen(string text, out double mm)
        {
            double value = 0d;
            bool ok = text != null && double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            mm = ok ? (Inch ? value * MmPerInch : value) : 0d;
            return ok;
        }

        /// <summary>
        /// Works from inches rather than millimetres: inch mode shows the value as is and mm mode
        /// multiplies, e.g. 0.5 gives "12.7". The default "0.####" pattern keeps at most four
        /// decimals and drops trailing zeros.
        /// </summary>
        public static string LenFromInch(double inches, string fmtInch = "0.####", string fmtMm = "0.####")
        {
            double value = Inch ? inches : inches * MmPerInch;
            return value.ToString(Inch ? fmtInch : fmtMm, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same parsing as TryLen, but the result is in inches, e.g. "25.4" in mm mode gives 1.
        /// </summary>
        public static bool TryLenToInch(string text, out double inches)
        {
            double value = 0d;
            bool ok = text != null && double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            inches = ok ? (Inch ? value : value / MmPerInch) : 0d;
            return ok;
        }

        /// <summary>
        /// Defaults to 0 decimals in mm and 1 in inches, e.g. 1270 mm/min shows "50.0" in inch
        /// mode. Unlike Len, a negative zero is not stripped here.
        /// </summary>
        public static string Feed(double mmPerMin, int inchDec = 1, int mmDec = 0)
        {
            double value = Inch ? mmPerMin / MmPerInch : mmPerMin;
            string format = "F" + (Inch ? inchDec : mmDec).ToString(CultureInfo.InvariantCulture);
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        public static string FeedU(double mmPerMin, int inchDec = 1, int mmDec = 0)
        {
            return Feed(mmPerMin, inchDec, mmDec) + " " + FeedLabel;
        }

        /// <summary>Turns "-0.000" into "0.000".</summary>
        private static string StripNegZero(string t)
        {
            // Only a minus followed solely by zeros and dots counts; a lone "-" is left alone by
            // the length check, and "-0.001" keeps its sign because the '1' ends the scan.
            if (t.Length > 1 && t[0] == '-')
            {
                bool allZero = true;
                for (int i = 1; i < t.Length; i++)
                {
                    char ch = t[i];
                    if (ch != '0' && ch != '.')
                    {
                        allZero = false;
                        break;
                    }
                }
                if (allZero)
                    return t.Substring(1);
            }
            return t;
        }
    }

    /// <summary>Plans the moves that bring tripped axes back inside their soft limits.</summary>
    public static class SoftLimitRecovery
    {
        /// <summary>
        /// An axis counts as tripped once it is within this distance of a limit, so being 0.1 mm
        /// short of the limit already triggers recovery.
        /// </summary>
        public const double TripMarginMm = 0.1;
        /// <summary>
        /// Targets sit this far inside the limit, e.g. max 300 gives a target of 299.
        /// </summary>
        public const double InsideMm = 1d;
        /// <summary>
        /// An axis further than this beyond its limit is not moved; the plan refuses instead.
        /// </summary>
        public const double MaxRecoverMm = 20d;

        /// <summary>
        /// Scans axes 0 to maxAxes-1, skipping those limitSet rejects; the arrays must hold at
        /// least maxAxes entries. The max side is tested first. With max 300, pos 300.05 gives over
        /// 0.05 and target 299; pos 299.95 gives over -0.05 but still plans a move; pos 325 gives
        /// over 25 and a Refuse. The first refused or disabled axis ends the scan, returning moves
        /// gathered for earlier axes.
        /// </summary>
        public static SlrPlan Plan(int maxAxes, Func<int, bool> limitSet, Func<int, bool> enabled, double[] machPos, double[] minMm, double[] maxMm)
        {
            var moves = new List<SlrAxisMove>();
            for (int axis = 0; axis < maxAxes; axis++)
            {
                if (!limitSet(axis))
                    continue;

                double pos = machPos[axis];
                double target, over;
                if (pos > maxMm[axis] - TripMarginMm)
                {
                    target = maxMm[axis] - InsideMm;
                    over = pos - maxMm[axis];
                }
                else if (pos < minMm[axis] + TripMarginMm)
                {
                    target = minMm[axis] + InsideMm;
                    over = minMm[axis] - pos;
                }
                else
                {
                    continue;
                }

                // Distance is checked before enablement, so a far-out disabled axis reports Refuse
                // rather than NotEnabled.
                if (over > MaxRecoverMm)
                    return new SlrPlan { Kind = SlrKind.Refuse, BadAxis = axis, OverMm = over, Moves = moves };
                if (!enabled(axis))
                    return new SlrPlan { Kind = SlrKind.NotEnabled, BadAxis = axis, Moves = moves };

                moves.Add(new SlrAxisMove { Axis = axis, TargetMm = target });
            }
            // None when no axis was tripped, including when maxAxes is zero.
            return new SlrPlan { Kind = moves.Count == 0 ? SlrKind.None : SlrKind.Recover, Moves = moves };
        }
    }

    /// <summary>Fonts and colour palette of the UI.</summary>
    public static class Theme
    {
        /// <summary>
        /// Must be set before the first font request, because fonts are loaded only once from
        /// whatever AssetsDir returns then.
        /// </summary>
        private static string _assetsDirOverride;
        /// <summary>
        /// Registers each font for this process only, not system-wide.
        /// </summary>
        private const uint FR_PRIVATE = 0x10;
        private static PrivateFontCollection _fonts;
        /// <summary>
        /// Set before loading starts, so a failed or partial load is never retried.
        /// </summary>
        private static bool _loaded;
        private static FontFamily _barlow;
        private static FontFamily _barlowMedium;
        private static FontFamily _barlowSemi;
        private static FontFamily _oswald;
        private static FontFamily _oswaldMedium;
        private static FontFamily _oswaldSemi;

        public const float MinTextPx = 9f;

        [DllImport("gdi32.dll", EntryPoint = "AddFontResourceEx", CharSet = CharSet.Unicode)]
        private static extern int AddFontResourceEx(string lpszFilename, uint fl, IntPtr pdv);

        /// <summary>
        /// Expects exactly six hex digits without '#' and yields an opaque colour, e.g. "FF8000"
        /// gives 255, 128, 0; shorter strings throw from Substring.
        /// </summary>
        public static Color FromHex(string rrggbb)
        {
            return Color.FromArgb(
                Convert.ToInt32(rrggbb.Substring(0, 2), 16),
                Convert.ToInt32(rrggbb.Substring(2, 2), 16),
                Convert.ToInt32(rrggbb.Substring(4, 2), 16));
        }

        /// <summary>
        /// Opacity 0..1 is rounded and clamped to 0..255, e.g. 0.5 gives 128.
        /// </summary>
        public static Color Alpha(Color c, double a)
        {
            return Color.FromArgb(Math.Max(0, Math.Min(255, (int)(a * 255d + 0.5))), c);
        }

        /// <summary>
        /// Blends c over bg per channel and returns an opaque colour, e.g. bg R 0, c R 200, a 0.25
        /// gives 50. Channels are not clamped, so a outside 0..1 can make FromArgb throw.
        /// </summary>
        public static Color Over(Color bg, Color c, double a)
        {
            return Color.FromArgb(
                (int)(bg.R + (c.R - bg.R) * a + 0.5),
                (int)(bg.G + (c.G - bg.G) * a + 0.5),
                (int)(bg.B + (c.B - bg.B) * a + 0.5));
        }

        public static void SetAssetsDir(string dir)
        {
            _assetsDirOverride = dir;
        }

        public static string AssetsDir
        {
            get
            {
                if (!string.IsNullOrEmpty(_assetsDirOverride))
                    return _assetsDirOverride;
                return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Assets");
            }
        }

        /// <summary>
        /// Each existing file is added both to the private collection, for GDI+ Font objects, and
        /// to GDI through AddFontResourceEx; per-file failures are swallowed. Families are then
        /// matched by exact name into the six fields, leaving any unmatched field null.
        /// </summary>
        private static void EnsureFonts()
        {
            if (_loaded)
                return;
            _loaded = true;
            try
            {
                _fonts = new PrivateFontCollection();
                foreach (string file in FontFiles)
                {
                    string path = Path.Combine(AssetsDir, file);
                    if (!File.Exists(path))
                        continue;
                    try { _fonts.AddFontFile(path); } catch { }
                    try { AddFontResourceEx(path, FR_PRIVATE, IntPtr.Zero); } catch { }
                }
                foreach (FontFamily family in _fonts.Families)
                {
                    switch (family.Name)
                    {
                        case "Barlow": _barlow = family; break;
                        case "Barlow Medium": _barlowMedium = family; break;
                        case "Barlow SemiBold": _barlowSemi = family; break;
                        case "Oswald": _oswald = family; break;
                        case "Oswald Medium": _oswaldMedium = family; break;
                        case "Oswald SemiBold": _oswaldSemi = family; break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Constructing a FontFamily for a name that is not installed throws, which is why the
        /// generic sans serif is the last resort.
        /// </summary>
        private static FontFamily Fallback()
        {
            try
            {
                return new FontFamily("Segoe UI");
            }
            catch
            {
                return FontFamily.GenericSansSerif;
            }
        }

        /// <summary>
        /// 500 and 600 pick the matching family or plain Barlow, 700 uses plain Barlow with Bold
        /// style, anything else plain Barlow. Without Barlow the fallback is used, bold from 600
        /// up. Size is in pixels and never below MinTextPx, e.g. 7 becomes 9.
        /// </summary>
        public static Font BarlowPx(float px, int weight = 400)
        {
            EnsureFonts();
            FontFamily family;
            FontStyle style = FontStyle.Regular;
            switch (weight)
            {
                case 500:
                    family = _barlowMedium ?? _barlow;
                    break;
                case 600:
                    family = _barlowSemi ?? _barlow;
                    break;
                case 700:
                    family = _barlow;
                    style = FontStyle.Bold;
                    break;
                default:
                    family = _barlow;
                    break;
            }
            if (family == null)
            {
                family = Fallback();
                if (weight >= 600)
                    style = FontStyle.Bold;
            }
            return new Font(family, Math.Max(MinTextPx, px), style, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Like BarlowPx, but bold is OR'd onto italic; if the chosen family lacks the combined
        /// style, italic is dropped so the Font gets a style the family has.
        /// </summary>
        public static Font OswaldPx(float px, int weight = 400, bool italic = false)
        {
            EnsureFonts();
            FontFamily family;
            FontStyle style = italic ? FontStyle.Italic : FontStyle.Regular;
            switch (weight)
            {
                case 500:
                    family = _oswaldMedium ?? _oswald;
                    break;
                case 600:
                    family = _oswaldSemi ?? _oswald;
                    break;
                case 700:
                    family = _oswald;
                    style |= FontStyle.Bold;
                    break;
                default:
                    family = _oswald;
                    break;
            }
            if (family == null)
            {
                family = Fallback();
                if (weight >= 600)
                    style |= FontStyle.Bold;
            }
            if (italic && family != null && !family.IsStyleAvailable(style))
                style &= ~FontStyle.Italic;
            return new Font(family, Math.Max(MinTextPx, px), style, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Any Bold flag maps to weight 700, otherwise 500; other flags such as Italic are ignored.
        /// </summary>
        public static Font SairaPx(float px, FontStyle style = FontStyle.Regular)
        {
            return BarlowPx(px, (style & FontStyle.Bold) != 0 ? 700 : 500);
        }

        /// <summary>
        /// Static initialisers run in textual order, so the role aliases below always see these
        /// base colours already set.
        /// </summary>
        public static readonly Color BgApp = FromHex("0A0B0D");
        public static readonly Color BgPanelDeep = FromHex("0B0C0F");
        public static readonly Color BgPanel = FromHex("0E0F12");
        public static readonly Color BgElement = FromHex("121418");
        public static readonly Color BgControl = FromHex("16181D");
        public static readonly Color BgControlHover = FromHex("1E2128");
        public static readonly Color Seam = FromHex("1D2026");
        public static readonly Color BorderCol = FromHex("2A2F38");
        public static readonly Color BorderCol2 = FromHex("23262C");
        public static readonly Color GridLine = FromHex("111318");
        public static readonly Color TextPrimary = FromHex("E7EAF0");
        public static readonly Color TextDro = FromHex("F2F4F8");
        public static readonly Color TextSecondary = FromHex("AAB1BD");
        public static readonly Color TextLabel = FromHex("8A919E");
        public static readonly Color TextMutedC = FromHex("5B6270");
        public static readonly Color TextFaint = FromHex("3D4450");
        public static readonly Color GCodeText = FromHex("C2C8D2");
        public static readonly Color GCodeComment = FromHex("63B578");
        public static readonly Color Amber = FromHex("FFB224");
        public static readonly Color AmberBright = FromHex("FFCB66");
        public static readonly Color AmberDeep = FromHex("E08A00");
        public static readonly Color AmberDim = FromHex("8A6206");
        public static readonly Color OnAmber = FromHex("141414");
        public static readonly Color RunGreen = FromHex("2CFF05");
        public static readonly Color RunGreenLight = FromHex("8AFF6E");
        public static readonly Color OnGreen = FromHex("06120B");
        public static readonly Color Red = FromHex("E5484D");
        public static readonly Color RedSoft = FromHex("FF8589");
        public static readonly Color FeedCyan = FromHex("3FD2FF");
        public static readonly Color RapidViolet = FromHex("B98CFF");

        public static readonly Color Page = BgApp;
        public static readonly Color Header = BgPanelDeep;
        public static readonly Color Panel = BgPanel;
        public static readonly Color PanelBorder = BorderCol;
        public static readonly Color Border2 = BorderCol2;
        public static readonly Color Green = RunGreen;
        public static readonly Color Blue = FeedCyan;
        public static readonly Color Text = TextPrimary;
        public static readonly Color TextBody = GCodeText;
        public static readonly Color TextMuted = TextMutedC;
        public static readonly Color TextQuiet = TextFaint;
        public static readonly Color ViewerBg = BgPanelDeep;
        public static readonly Color EditorBg = BgPanel;
        public static readonly Color MachineRowBg = BgPanelDeep;
        public static readonly Color StartBg = RunGreen;
        public static readonly Color StartText = OnGreen;
        public static readonly Color PauseBg = FromHex("2B2109");
        public static readonly Color PauseText = AmberBright;
        public static readonly Color StopBg = FromHex("2B1214");
        public static readonly Color StopText = RedSoft;
        public static readonly Color PathCut = FeedCyan;
        public static readonly Color PathRapid = RapidViolet;

        /// <summary>
        /// Looked up under AssetsDir; missing files are skipped.
        /// </summary>
        private static readonly string[] FontFiles =
        {
            "Barlow-Regular.ttf", "Barlow-Medium.ttf", "Barlow-SemiBold.ttf", "Barlow-Bold.ttf",
            "Oswald-Regular.ttf", "Oswald-Medium.ttf", "Oswald-SemiBold.ttf", "Oswald-Bold.ttf"
        };
    }

    /// <summary>Point-in-time copy of the machine state.</summary>
    public class MachineSnapshot
    {
        public bool Connected;
        public string BoardId = "";
        /// <summary>
        /// All four arrays are indexed by axis number and sized by HelmSettings.MaxAxes; WorkX,
        /// WorkY and WorkZ read entries 0, 1 and 2 of Pos.
        /// </summary>
        public double[] Pos = new double[HelmSettings.MaxAxes];
        public double[] MachPos = new double[HelmSettings.MaxAxes];
        public bool[] En = new bool[HelmSettings.MaxAxes];
        public bool[] Homed = new bool[HelmSettings.MaxAxes];
        public int StopImmediateState;
        public int ToolSlot = -1;
        public int SelectedToolSlot = -1;
        public bool ToolChangeDue;
        public bool SpindleOn;
        public bool Vacuum;
        public bool Dust;
        public bool Light;
        public bool HomingActive;
        public int FixtureIndex;
        public bool AbsMode = true;
        public bool MetricMode = true;
        public bool SpindleCcw;
        public bool SoftLimitsArmed;
        public bool ThreadStarved;

        public double WorkX
        {
            get { return Pos[0]; }
        }

        public double WorkY
        {
            get { return Pos[1]; }
        }

        public double WorkZ
        {
            get { return Pos[2]; }
        }

        /// <summary>
        /// MemberwiseClone alone would share the arrays, so each is cloned to keep the copy's axis
        /// values independent of later changes to the original.
        /// </summary>
        public MachineSnapshot Clone()
        {
            var copy = (MachineSnapshot)MemberwiseClone();
            copy.Pos = (double[])Pos.Clone();
            copy.MachPos = (double[])MachPos.Clone();
            copy.En = (bool[])En.Clone();
            copy.Homed = (bool[])Homed.Clone();
            return copy;
        }
    }

    /// <summary>Everything needed to resume a program from a given line.</summary>
    public class RunFromLinePlan
    {
        public string File;
        public int StartLine;
        public string LineText = "";
        public double StartXmm;
        public double StartYmm;
        public double StartZmm;
        public int ToolSlot = -1;
        public int SelectedToolSlot = -1;
        public double ToolLenOffsetMm;
        public int FixtureIndex = 1;
        public bool AbsMode = true;
        public bool MetricMode = true;
        public double FeedMmMin;
        public double SpindleRpm;
        public int SpindleDir;
        public double SafeZMachineMm;
        public double PlungeFeedMmMin;
        /// <summary>
        /// Starts empty, so callers can add entries without a null check.
        /// </summary>
        public List<string> Warnings = new List<string>();
    }
}
