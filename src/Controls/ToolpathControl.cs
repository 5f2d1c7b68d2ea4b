/*
 * Shows a CNC toolpath in 3-D and lets the user turn, pan and zoom the view with mouse or touch.
 * Public setters store path segments, the plan overlay, machine markers, Studio solids and the
 * live tool position. A setter whose change alters the static picture calls Dirty, which rebuilds
 * a cached bitmap on the next paint; changes that only touch the per-frame layers call Invalidate.
 * OnPaint copies that bitmap, then draws on top the live split, the tool trail, the tool, the view
 * cube and the labels. Every drawing goes through ToCam and ToScreen, which use the yaw, tilt,
 * pivot, scale and pan that Fit, the view presets and the input handlers set. Mouse events and
 * touch contacts both feed one press state machine (PressBegin, PressMove, PressEnd) that picks
 * orbit, pan, owner intercept or tap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using TorveFen.GCode;
using TorveFen.Studio;
using Pt = TorveFen.GCode.QuickParts.Pt;

namespace TorveFen.Controls
{
    /// <summary>
    /// The 3-D toolpath viewer of the Control screen, Studio and Engrave. Shows a list of path
    /// segments (rapids dashed violet, cuts cyan; the part already executed green and the
    /// executing line amber), the live tool with its trail, the work origin, the machine home and
    /// the soft-limit box, over a grid on the Z=0 plane. The scene frame is the work frame in mm;
    /// machine-frame overlays are moved into it through <see cref="SetWorkOrigin"/>.
    /// Mouse: drag = orbit, right/middle drag = pan, wheel = zoom, click = set pivot,
    /// double-click = reset pivot, view-cube faces/edges/corners snap the view. Touch arrives as
    /// raw contacts (ITouchSurface): one finger as the mouse, two fingers pinch-zoom and pan.
    /// </summary>
    public class ToolpathControl : Control, ITouchSurface
    {
        /// <summary>
        /// Plain triple of doubles used for scene points, machine points and directions alike;
        /// being a struct, each assignment copies it.
        /// </summary>
        private struct V3
        {
            public double X, Y, Z;
            public V3(double x, double y, double z) { X = x; Y = y; Z = z; }
        }

        // ---------------- content ----------------
        private static readonly PathSeg[] NoSegs = new PathSeg[0];
        /// <summary>
        /// The main path, never null: NoSegs stands in for "empty" so loops need no null checks.
        /// </summary>
        private PathSeg[] _segs = NoSegs;
        /// <summary>
        /// Plan overlay; its segments carry a move kind in Line rather than a program line (see
        /// PlanClass).
        /// </summary>
        private PathSeg[] _overlay = NoSegs;
        /// <summary>
        /// _execLine is the last line given to SetExecutedLine (-1 none); _execSplit is the index
        /// of the first segment not yet executed and _curEnd one past the last segment of the
        /// executing line, both indices into _segs.
        /// </summary>
        private int _execLine = -1, _execSplit, _curEnd;
        /// <summary>
        /// These two flags choose whether and where UpdateLiveSplit searches for the tool on the
        /// path.
        /// </summary>
        private bool _liveRun, _windScrub;
        /// <summary>
        /// Segment the live tool was last matched to, or -1 when there is no live split to draw.
        /// </summary>
        private int _liveIdx = -1;
        /// <summary>
        /// Fraction 0..1 along segment _liveIdx where the tool's nearest point lies.
        /// </summary>
        private double _liveT;
        /// <summary>
        /// Null means no error box is drawn; SetPreviewError turns an empty string into null.
        /// </summary>
        private string _previewError;
        private string _unitsLabel = "mm", _wcsLabel = "";

        private V3 _origin;                       // work origin in machine coordinates
        /// <summary>
        /// Null when no box is set; otherwise three-element copies made in SetSoftLimitBox,
        /// converted to the scene frame only when drawn.
        /// </summary>
        private double[] _slMin, _slMax;          // soft-limit box, machine coordinates
        /// <summary>
        /// Chooses the solid red or the dashed faint style in DrawSoftLimits.
        /// </summary>
        private bool _softLimitsLive;
        /// <summary>
        /// Machine coordinates; DrawHome subtracts _origin to place it in the scene frame.
        /// </summary>
        private V3 _home;
        private bool _homeShown;

        /// <summary>
        /// Work (scene) coordinates exactly as passed to SetLivePosition.
        /// </summary>
        private V3 _tool;
        /// <summary>
        /// _executing is remembered so that its false-to-true change starts a new trail stroke.
        /// </summary>
        private bool _toolShown, _executing;
        /// <summary>
        /// One list of points per run; _trailPoints holds the total over all strokes and must be
        /// kept in step when points are added or removed.
        /// </summary>
        private readonly List<List<V3>> _trail = new List<List<V3>>();
        private int _trailPoints;
        /// <summary>
        /// Cap on _trailPoints; DropOldTrail removes the oldest points first once it is exceeded.
        /// </summary>
        private const int MaxTrailPoints = 20000;

        private bool _showSoftLimits, _showOrigin = true, _showHome = true;
        private bool _showPaths = true, _showArrows = true, _showSolids = true, _showVectors = true;

        // ---------------- camera ----------------
        private double _yaw, _tilt;               // radians; 0,0 = top view
        /// <summary>
        /// Cached cosine and sine of _yaw and _tilt, refreshed only in SetAngles; the start values
        /// match yaw 0 and tilt 0.
        /// </summary>
        private double _ca = 1, _sa, _ct = 1, _st;
        /// <summary>
        /// Kept between MinScale and MaxScale by Fit, ZoomAt and OnResize.
        /// </summary>
        private double _scale = 4;                // pixels per mm
        private double _panX, _panY;              // screen offset of the pivot from the centre
        /// <summary>
        /// Scene point that camera space is centred on: ToCam subtracts it and orbiting turns about
        /// it.
        /// </summary>
        private V3 _pivot;
        /// <summary>
        /// Only used with perspective; Fit sets it to twice the content's diagonal, at least 4 mm.
        /// </summary>
        private double _dist = 600;               // perspective eye distance, mm
        private bool _perspective;
        /// <summary>
        /// Dpi factor; every pixel size (pens, fonts, thresholds, cube) is multiplied by it.
        /// </summary>
        private float _ux = 1f;

        // ---------------- cached scene ----------------
        private Bitmap _cache;
        /// <summary>
        /// Set by Dirty; OnPaint redraws the static scene into _cache only while this is true.
        /// </summary>
        private bool _cacheDirty = true;

        public ToolpathControl()
        {
            // OptimizedDoubleBuffer with AllPaintingInWmPaint paints without flicker; the standard
            // double click is turned off because Tap recognises double taps itself from tick
            // counts.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.StandardDoubleClick, false);
            TabStop = false;
            BackColor = Theme.ViewerBg;
            // Starts in the iso view; no Fit here because there is no content and no size yet.
            SetAngles(-Math.PI / 4, IsoTilt);
        }

        /// <summary>
        /// The angle between +Z and a cube diagonal, so with yaw -45° the camera looks down the
        /// diagonal (1, -1, 1) from the front-right corner above.
        /// </summary>
        private static readonly double IsoTilt = Math.Acos(1 / Math.Sqrt(3));   // 54.7°

        // ======================================================================
        // Public surface
        // ======================================================================

        /// <summary>Dpi factor (1.0 at 96 dpi).</summary>
        public float Ux { get => _ux; set { if (Math.Abs(_ux - value) > .001f) { _ux = value; Dirty(); } } }

        /// <summary>A tap the owner takes (true) never reaches the viewer's own tap handling.</summary>
        public Func<Point, bool> TapInterceptor { get; set; }
        /// <summary>Asked when a one-finger drag starts; true hands the drag to the owner.</summary>
        public Func<Point, bool> DragInterceptBegin { get; set; }
        /// <summary>
        /// Receives each pointer position while the owner holds a drag it accepted through
        /// DragInterceptBegin.
        /// </summary>
        public Action<Point> DragInterceptMove { get; set; }
        /// <summary>
        /// Called when an intercepted drag ends: on release, or when a second finger turns the
        /// gesture into a pinch.
        /// </summary>
        public Action DragInterceptEnd { get; set; }

        /// <summary>
        /// Each toggle rebuilds the cached scene only when its value really changes.
        /// </summary>
        public bool ShowSoftLimits { get => _showSoftLimits; set { if (_showSoftLimits != value) { _showSoftLimits = value; Dirty(); } } }
        public bool ShowOriginMarker { get => _showOrigin; set { if (_showOrigin != value) { _showOrigin = value; Dirty(); } } }
        public bool ShowHomeMarker { get => _showHome; set { if (_showHome != value) { _showHome = value; Dirty(); } } }
        public bool ShowPaths { get => _showPaths; set { if (_showPaths != value) { _showPaths = value; Dirty(); } } }
        public bool ShowMoveArrows { get => _showArrows; set { if (_showArrows != value) { _showArrows = value; Dirty(); } } }
        public bool ShowSolids { get => _showSolids; set { if (_showSolids != value) { _showSolids = value; Dirty(); } } }
        public bool ShowVectors { get => _showVectors; set { if (_showVectors != value) { _showVectors = value; Dirty(); } } }
        /// <summary>Armed soft limits draw the box solid red; unarmed ones dashed and faint.</summary>
        public bool SoftLimitsLive { get => _softLimitsLive; set { if (_softLimitsLive != value) { _softLimitsLive = value; Dirty(); } } }

        public bool Perspective
        {
            get => _perspective;
            // Only the flag changes here; scale and pan are not refit, so the framing can shift
            // when switching.
            set { if (_perspective != value) { _perspective = value; Dirty(); } }
        }

        /// <summary>Units shown under the scale bar ("mm" or "in").</summary>
        public string UnitsLabel { get => _unitsLabel; set { if (_unitsLabel != value) { _unitsLabel = value ?? ""; Invalidate(); } } }
        /// <summary>Work coordinate system name shown beside the units.</summary>
        public string WcsLabel { get => _wcsLabel; set { if (_wcsLabel != value) { _wcsLabel = value ?? ""; Invalidate(); } } }

        /// <summary>While a run is live, the executed part follows the tool inside the executing
        /// line, not just line by line.</summary>
        public bool LiveRun
        {
            get => _liveRun;
            // Recomputes the tool's segment at once so the next frame shows the finer split (or
            // none); the live split is drawn per frame, so no cache rebuild.
            set { if (_liveRun != value) { _liveRun = value; UpdateLiveSplit(); Invalidate(); } }
        }

        /// <summary>While the held program is wound back or forward, the executed part follows the
        /// tool along the whole path.</summary>
        public bool WindScrub
        {
            get => _windScrub;
            // Turning scrub off forgets the last match, so a later scrub starts its search window
            // around _execSplit instead.
            set { if (_windScrub != value) { _windScrub = value; if (!value) _liveIdx = -1; UpdateLiveSplit(); Invalidate(); } }
        }

        public int SegmentCount => _segs.Length;

        /// <summary>Number of straight pieces in the recorded tool trail.</summary>
        public int TrailSegments
        {
            get
            {
                // A stroke of k points has k-1 pieces; a one-point stroke adds nothing.
                int n = 0;
                foreach (var s in _trail) n += Math.Max(0, s.Count - 1);
                return n;
            }
        }

        /// <summary>Shows a new path. The camera stays where it is (callers fit or pick a view).</summary>
        public void SetSegments(List<PathSeg> segs)
        {
            // ToArray copies the list, so later changes to the caller's list do not reach the
            // view.
            _segs = segs == null || segs.Count == 0 ? NoSegs : segs.ToArray();
            // Split indices refer to the old array and are reset before the executed line is
            // applied again.
            _execSplit = _curEnd = 0;
            _liveIdx = -1;
            // _execLine is set to -1 first so SetExecutedLine does not return early for an
            // unchanged line and rescans from index 0 against the new segments.
            int line = _execLine;
            _execLine = -1;
            SetExecutedLine(line);
            // Needed for the case where no line was executing: SetExecutedLine(-1) then returns at
            // once without updating the live split.
            UpdateLiveSplit();
            Dirty();
        }

        /// <summary>An operation's planned moves, drawn over the path in the plan colours; null clears.</summary>
        public void SetClassedOverlay(List<PathSeg> segs)
        {
            // Null and empty lists both become NoSegs.
            _overlay = segs == null || segs.Count == 0 ? NoSegs : segs.ToArray();
            Dirty();
        }

        /// <summary>Empties the path, the overlay, the trail, the executed marking and the error.</summary>
        public void ClearPath()
        {
            // Camera, tool position, origin, home, soft-limit box and Studio layers are kept.
            _segs = NoSegs;
            _overlay = NoSegs;
            _trail.Clear();
            _trailPoints = 0;
            _execLine = -1; _execSplit = _curEnd = 0;
            _liveIdx = -1;
            _previewError = null;
            Dirty();
        }

        /// <summary>Text shown over the view when a preview could not be built; null clears.</summary>
        public void SetPreviewError(string err)
        {
            // Same string: nothing to repaint. Empty clears like null; the box is a per-frame
            // label, so Invalidate suffices.
            if (_previewError == err) return;
            _previewError = string.IsNullOrEmpty(err) ? null : err;
            Invalidate();
        }

        /// <summary>
        /// Marks the program line now executing (0-based; -1 = none). Segments before the first
        /// segment of a later-or-equal line are executed (a segment without a line counts with the
        /// line before it); the following segments of this line are the executing ones.
        /// </summary>
        public void SetExecutedLine(int line)
        {
            // An unchanged line needs neither a rescan nor a redraw.
            if (line == _execLine) return;
            int n = _segs.Length;
            // A negative line leaves nothing executed; ClassOf also checks _execLine >= 0, so the
            // zeros are only tidy values.
            if (line < 0) { _execSplit = _curEnd = 0; }
            else
            {
                // Moving forward continues the scan from the last split.
                int i = _execLine >= 0 && line > _execLine ? _execSplit : 0;
                while (i < n && (_segs[i].Line < 0 || _segs[i].Line < line)) i++;
                int j = i;
                while (j < n && _segs[j].Line == line) j++;
                _execSplit = i; _curEnd = j;
            }
            // Stored before UpdateLiveSplit, which reads _execLine to decide whether a live run
            // has a line.
            _execLine = line;
            UpdateLiveSplit();
            Dirty();
        }

        /// <summary>Work origin (machine coordinates of work zero).</summary>
        public void SetWorkOrigin(double x, double y, double z)
        {
            var o = new V3(x, y, z);
            // Exact comparison: the same origin reported again does not rebuild the scene.
            if (o.X == _origin.X && o.Y == _origin.Y && o.Z == _origin.Z) return;
            _origin = o;
            Dirty();
        }

        /// <summary>Soft-limit box in machine coordinates (X, Y, Z); nulls remove it.</summary>
        public void SetSoftLimitBox(double[] min, double[] max)
        {
            // Any missing or short array removes the box; when there was none, nothing needs
            // redrawing.
            if (min == null || max == null || min.Length < 3 || max.Length < 3)
            {
                if (_slMin == null) return;
                _slMin = _slMax = null;
                Dirty();
                return;
            }
            // The same three values keep the cache; only X, Y and Z are copied, any further
            // entries are ignored.
            if (_slMin != null && SameBox(min, max)) return;
            _slMin = new[] { min[0], min[1], min[2] };
            _slMax = new[] { max[0], max[1], max[2] };
            Dirty();
        }

        /// <summary>
        /// Callers check _slMin for null first; only the first three entries are compared.
        /// </summary>
        private bool SameBox(double[] min, double[] max)
        {
            for (int i = 0; i < 3; i++) if (_slMin[i] != min[i] || _slMax[i] != max[i]) return false;
            return true;
        }

        /// <summary>Machine home (machine coordinates); show=false hides the marker.</summary>
        public void SetHomePosition(double x, double y, double z, bool show)
        {
            // Skips the rebuild when nothing changed; a hidden marker still stores the new
            // position.
            if (show == _homeShown && x == _home.X && y == _home.Y && z == _home.Z) return;
            _home = new V3(x, y, z);
            _homeShown = show;
            Dirty();
        }

        /// <summary>
        /// Live tool position in work coordinates. Not connected hides the tool. While executing,
        /// the positions are recorded as the tool trail (a new stroke per run).
        /// </summary>
        public void SetLivePosition(double x, double y, double z, bool connected, bool executing)
        {
            var p = new V3(x, y, z);
            // True only on the step where executing turns from false to true, which opens a new
            // stroke.
            bool startRun = executing && !_executing;
            // Showing or hiding the tool, or a change in executing (tool colour), always needs a
            // repaint.
            bool changed = connected != _toolShown || executing != _executing;
            // Screen position before the move, compared afterwards to judge whether the tool moved
            // visibly.
            PointF before = _toolShown ? Project(_tool) : PointF.Empty;
            _tool = p;
            _toolShown = connected;
            _executing = executing;
            if (connected && executing)
            {
                // A new stroke at each run start, or the very first one when the trail is empty.
                if (startRun || _trail.Count == 0) _trail.Add(new List<V3>());
                var stroke = _trail[_trail.Count - 1];
                // The NaN point is only a placeholder: with an empty stroke the Count test below
                // short-circuits before Dist is used.
                var last = stroke.Count > 0 ? stroke[stroke.Count - 1] : new V3(double.NaN, 0, 0);
                // Points within 0.05 mm of the last recorded one are skipped, so a tool standing
                // still does not grow the trail.
                if (stroke.Count == 0 || Dist(last, p) > 0.05)
                {
                    stroke.Add(p);
                    _trailPoints++;
                    DropOldTrail();
                    changed = true;
                }
            }
            // Keeps _liveIdx and _liveT following the tool before the repaint decision.
            UpdateLiveSplit();
            // With nothing else changed, repaint only if the tool moved half a pixel or more on
            // screen; e.g. at 4 px/mm in the top view a 0.1 mm move in X is 0.4 px and causes no
            // repaint.
            if (!changed && connected)
            {
                PointF after = Project(p);
                changed = Math.Abs(after.X - before.X) >= 0.5f || Math.Abs(after.Y - before.Y) >= 0.5f;
            }
            // Invalidate only: the tool and trail are drawn per frame, not in the cache.
            if (changed) Invalidate();
        }

        private void DropOldTrail()
        {
            // Removes from the oldest stroke first and drops strokes that become empty. Example:
            // 20 005 points with a 3-point first stroke: that stroke is removed, then 2 points are
            // cut from the start of the next.
            while (_trailPoints > MaxTrailPoints && _trail.Count > 0)
            {
                var first = _trail[0];
                int drop = Math.Min(first.Count, _trailPoints - MaxTrailPoints);
                first.RemoveRange(0, drop);
                _trailPoints -= drop;
                if (first.Count == 0) _trail.RemoveAt(0);
            }
        }

        /// <summary>
        /// Yaw 0 and tilt 0 look straight down Z with +X to the right and +Y up on screen.
        /// </summary>
        public void ViewTop() { SetAngles(0, 0); Fit(); }
        /// <summary>From the front (−Y), Z up.</summary>
        public void ViewFront() { SetAngles(0, Math.PI / 2); Fit(); }
        /// <summary>From the right (+X), Z up.</summary>
        public void ViewSide() { SetAngles(-Math.PI / 2, Math.PI / 2); Fit(); }
        /// <summary>From the front-right corner above.</summary>
        public void ViewIso() { SetAngles(-Math.PI / 4, IsoTilt); Fit(); }

        /// <summary>Frames everything shown: the pivot goes to the middle of the content, and scale
        /// and pan make its projection fill the view less a margin.</summary>
        public void Fit()
        {
            // Without a size yet (laid out later) the fit waits for the first real size.
            _fitOnSize = Width <= 0 || Height <= 0;
            // Fit first centres the pivot on the content box, then measures the content in camera
            // space with the new pivot.
            V3 mn, mx;
            ContentBounds(out mn, out mx);
            _pivot = new V3((mn.X + mx.X) / 2, (mn.Y + mx.Y) / 2, (mn.Z + mx.Z) / 2);
            // Example: content from (0,0,0) to (100,100,0) has a diagonal of 141.4 mm, so the eye
            // sits 282.8 mm from the pivot.
            _dist = Math.Max(1, Dist(mn, mx) / 2) * 4;
            // The extent is taken over the drawn points themselves, not the box corners, so a
            // round part seen at a slant still fills the view.
            double x0 = double.MaxValue, x1 = double.MinValue, y0 = double.MaxValue, y1 = double.MinValue;
            // Projects a point into camera units (mm, with the perspective factor but without
            // scale and pan) and widens the extent x0..x1, y0..y1.
            Action<V3> take = p =>
            {
                double cx, cy, cz;
                ToCam(p, out cx, out cy, out cz);
                double f = _perspective ? _dist / (_dist - cz) : 1;
                cx *= f; cy *= f;
                if (cx < x0) x0 = cx; if (cx > x1) x1 = cx;
                if (cy < y0) y0 = cy; if (cy > y1) y1 = cy;
            };
            // Without content the eight corners of ContentBounds' default box are measured
            // instead.
            if (!ForEachContentPoint(take))
                for (int i = 0; i < 8; i++)
                    take(new V3((i & 1) != 0 ? mx.X : mn.X, (i & 2) != 0 ? mx.Y : mn.Y, (i & 4) != 0 ? mx.Z : mn.Z));
            // Usable area is the control less the margin on each side, at least 20 px either way.
            double w = Math.Max(20, Width - 2 * FitMargin), h = Math.Max(20, Height - 2 * FitMargin);
            // An extent thinner than 1e-9 (one point, or a line seen end-on) sets no limit on that
            // axis; with neither axis limited the scale falls back to 4 px/mm.
            double sx = x1 - x0 > 1e-9 ? w / (x1 - x0) : double.MaxValue;
            double sy = y1 - y0 > 1e-9 ? h / (y1 - y0) : double.MaxValue;
            double best = Math.Min(sx, sy);
            // Example: an 800 × 600 view has a margin of max(12, 48) = 48, so 704 × 504 px; an
            // extent of 100 × 50 mm gives sx = 7.04 and sy = 10.08, so the scale is 7.04 px/mm.
            _scale = best == double.MaxValue ? 4 : Math.Max(MinScale, Math.Min(MaxScale, best));
            // The pan moves the middle of the extent to the screen centre; Y changes sign because
            // screen Y grows downwards.
            _panX = -(x0 + x1) / 2 * _scale;
            _panY = (y0 + y1) / 2 * _scale;
            Dirty();
        }

        private const double MinScale = 1e-3, MaxScale = 1e4;
        /// <summary>
        /// 8 % of the smaller side, at least 12 px.
        /// </summary>
        private double FitMargin => Math.Max(12, 0.08 * Math.Min(Width, Height));

        /// <summary>Screen point of a scene point (sceneFrame = true) or a machine point (false);
        /// NaN when it lies behind the perspective eye.</summary>
        public PointF ProjectPoint(double x, double y, double z, bool sceneFrame)
        {
            // Machine points are shifted by the work origin into the scene frame before
            // projecting.
            var p = sceneFrame ? new V3(x, y, z) : new V3(x - _origin.X, y - _origin.Y, z - _origin.Z);
            return Project(p);
        }

        /// <summary>
        /// Where the view ray through a screen point meets the plane at height z (scene frame when
        /// sceneFrame, else machine frame). False when the ray runs along the plane or meets it
        /// behind the eye.
        /// </summary>
        public bool UnprojectToZPlane(Point p, double z, bool sceneFrame, out double x, out double y)
        {
            x = y = 0;
            double zs = sceneFrame ? z : z - _origin.Z;
            // Undoes pan and scale: X and Y are camera-space coordinates on the plane through the
            // pivot.
            double X = (p.X - Width / 2.0 - _panX) / _scale;
            double Y = -(p.Y - Height / 2.0 - _panY) / _scale;
            double cx, cy, cz;
            if (!_perspective)
            {
                // Orthographic rays run along camera Z; with cos(tilt) near 0 they are parallel to
                // any horizontal plane.
                if (Math.Abs(_ct) < 1e-6) return false;
                // From FromCam, world z = pivot.Z + cy·sin(tilt) + cz·cos(tilt); solving for cz
                // with cy = Y gives the ray's depth where it meets height zs.
                double s = (zs - _pivot.Z - Y * _st) / _ct;
                cx = X; cy = Y; cz = s;
            }
            else
            {
                // The perspective ray from the eye at camera (0, 0, dist) through (X, Y, 0) is
                // s·(X, Y, 0) + (1 - s)·(0, 0, dist); putting it into the same height equation and
                // solving for s gives this denominator.
                double den = Y * _st - _dist * _ct;
                if (Math.Abs(den) < 1e-9) return false;
                double s = (zs - _pivot.Z - _dist * _ct) / den;
                // s <= 0 puts the meeting point at or behind the eye.
                if (s <= 0) return false;
                cx = s * X; cy = s * Y; cz = _dist * (1 - s);
            }
            var w = FromCam(cx, cy, cz);
            x = w.X; y = w.Y;
            // Returns to the machine frame when the caller asked in machine coordinates.
            if (!sceneFrame) { x += _origin.X; y += _origin.Y; }
            return true;
        }

        // ======================================================================
        // Projection
        // ======================================================================

        private void SetAngles(double yaw, double tilt)
        {
            _yaw = yaw;
            // Tilt is clamped from 0 (top view) to π (bottom view); yaw is not wrapped and may
            // grow without bound while orbiting.
            _tilt = Math.Max(0, Math.Min(Math.PI, tilt));
            _ca = Math.Cos(_yaw); _sa = Math.Sin(_yaw);
            _ct = Math.Cos(_tilt); _st = Math.Sin(_tilt);
            Dirty();
        }

        private void ToCam(V3 p, out double cx, out double cy, out double cz)
        {
            // Translate to the pivot, turn about Z by yaw, then about camera X by tilt: cx runs
            // right on screen, cy up, and cz towards the eye.
            double rx = p.X - _pivot.X, ry = p.Y - _pivot.Y, rz = p.Z - _pivot.Z;
            double y1 = rx * _sa + ry * _ca;
            cx = rx * _ca - ry * _sa;
            cy = y1 * _ct + rz * _st;
            cz = -y1 * _st + rz * _ct;
        }

        private V3 FromCam(double cx, double cy, double cz)
        {
            // Exact inverse of ToCam: undoes the tilt, then the yaw, then adds the pivot back.
            double y1 = cy * _ct - cz * _st;
            double rz = cy * _st + cz * _ct;
            double rx = cx * _ca + y1 * _sa;
            double ry = -cx * _sa + y1 * _ca;
            return new V3(rx + _pivot.X, ry + _pivot.Y, rz + _pivot.Z);
        }

        private bool ToScreen(V3 p, out PointF s)
        {
            double cx, cy, cz;
            ToCam(p, out cx, out cy, out cz);
            double f = 1;
            if (_perspective)
            {
                // Perspective factor f = dist / (dist - cz): e.g. with dist 600 a point at cz =
                // 300 is drawn twice as large.
                double d = _dist - cz;
                // Points closer to the eye than 5 % of dist, or behind it, are rejected (cz >= 570
                // when dist is 600) and come back as NaN.
                if (d < _dist * 0.05) { s = new PointF(float.NaN, float.NaN); return false; }
                f = _dist / d;
            }
            s = new PointF((float)(Width / 2.0 + _panX + cx * f * _scale),
                           (float)(Height / 2.0 + _panY - cy * f * _scale));
            return true;
        }

        private PointF Project(V3 p)
        {
            // Ignores the success flag, so rejected points reach callers as NaN coordinates.
            PointF s;
            ToScreen(p, out s);
            return s;
        }

        private static double Dist(V3 a, V3 b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        private void ContentBounds(out V3 mn, out V3 mx)
        {
            // Without any valid point, a ±50 × ±50 × ±10 mm box around work zero is used so grid
            // and fit still have a size.
            var b = new BoundsAcc();
            if (!ForEachContentPoint(p => b.Add(p.X, p.Y, p.Z)) || !b.Any)
            {
                mn = new V3(-50, -50, -10); mx = new V3(50, 50, 10);
                return;
            }
            mn = new V3(b.MinX, b.MinY, b.MinZ);
            mx = new V3(b.MaxX, b.MaxY, b.MaxZ);
        }

        /// <summary>Visits every point of what is drawn (path, overlay, trail, Studio solids);
        /// false when there is nothing.</summary>
        private bool ForEachContentPoint(Action<V3> visit)
        {
            bool any = false;
            foreach (var s in _segs) { visit(new V3(s.X0, s.Y0, s.Z0)); visit(new V3(s.X1, s.Y1, s.Z1)); any = true; }
            foreach (var s in _overlay) { visit(new V3(s.X0, s.Y0, s.Z0)); visit(new V3(s.X1, s.Y1, s.Z1)); any = true; }
            foreach (var st in _trail) foreach (var p in st) { visit(p); any = true; }
            // VisitStudioPoints is the left operand, so it runs every time regardless of the path
            // result.
            return VisitStudioPoints(visit) || any;
        }

        private sealed class BoundsAcc
        {
            /// <summary>
            /// False until the first non-NaN point; NaN points never change the bounds.
            /// </summary>
            public bool Any;
            public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
            public void Add(double x, double y, double z)
            {
                if (double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(z)) return;
                if (!Any) { MinX = MaxX = x; MinY = MaxY = y; MinZ = MaxZ = z; Any = true; return; }
                if (x < MinX) MinX = x; if (x > MaxX) MaxX = x;
                if (y < MinY) MinY = y; if (y > MaxY) MaxY = y;
                if (z < MinZ) MinZ = z; if (z > MaxZ) MaxZ = z;
            }
        }

        // ======================================================================
        // Live split (LiveRun / WindScrub)
        // ======================================================================

        /// <summary>Finds the segment the live tool sits on (and how far along), searching the
        /// executing line during a live run, or around the last find while winding.</summary>
        private void UpdateLiveSplit()
        {
            int n = _segs.Length;
            // Only with a visible tool and a path, and either while scrubbing or during a live run
            // that has an executing line.
            bool want = _toolShown && n > 0 && (_windScrub || (_liveRun && _execLine >= 0));
            if (!want) { _liveIdx = -1; return; }
            int lo, hi;
            if (_windScrub)
            {
                // Searches ±4000 segments around the last match (or the split when there is none),
                // which bounds the work per update on long programs.
                int c = _liveIdx >= 0 ? _liveIdx : Math.Min(_execSplit, n - 1);
                lo = c - 4000; hi = c + 4000;
            }
            else { lo = _execSplit; hi = _curEnd - 1; }
            lo = Math.Max(0, lo); hi = Math.Min(n - 1, hi);
            // An executing line with no segments (_curEnd equal to _execSplit) leaves no range and
            // no live split.
            if (hi < lo) { _liveIdx = -1; return; }
            double best = double.MaxValue; int bi = -1; double bt = 0;
            for (int i = lo; i <= hi; i++)
            {
                var s = _segs[i];
                double dx = s.X1 - s.X0, dy = s.Y1 - s.Y0, dz = s.Z1 - s.Z0;
                double len2 = dx * dx + dy * dy + dz * dz;
                // Projects the tool onto the segment and clamps to its ends; a zero-length segment
                // uses its start. Example: segment (0,0,0)→(10,0,0) and tool (4,3,0) give t = 0.4
                // and squared distance 9.
                double t = len2 > 1e-12 ? ((_tool.X - s.X0) * dx + (_tool.Y - s.Y0) * dy + (_tool.Z - s.Z0) * dz) / len2 : 0;
                t = Math.Max(0, Math.Min(1, t));
                double ex = s.X0 + dx * t - _tool.X, ey = s.Y0 + dy * t - _tool.Y, ez = s.Z0 + dz * t - _tool.Z;
                double d = ex * ex + ey * ey + ez * ez;
                // "<=" keeps the later segment on ties, so a tool at a shared corner counts the
                // segment it is leaving as done.
                if (d <= best) { best = d; bi = i; bt = t; }
            }
            // The last segment with the smallest distance wins; bt is drawn as the executed
            // fraction of it.
            _liveIdx = bi; _liveT = bt;
        }

        // ======================================================================
        // Input
        // ======================================================================

        private enum DragMode { None, Orbit, Pan, Intercept }

        /// <summary>
        /// _dragging turns true once the threshold is crossed, _multi once a second finger arrives,
        /// and _touchDriven marks mouse events that TouchInput reports as synthesised from touch.
        /// </summary>
        private bool _pressed, _dragging, _multi, _touchDriven;
        /// <summary>
        /// Right, middle or shift-left presses pan instead of orbiting and never count as taps.
        /// </summary>
        private bool _panButton;
        private Point _downPt, _lastPt;
        private DragMode _mode;
        private int _lastTapTick;
        private Point _lastTapPt;
        /// <summary>
        /// Touch contacts by id with their latest positions; while any exist the mouse handlers
        /// stand aside.
        /// </summary>
        private readonly Dictionary<int, Point> _contacts = new Dictionary<int, Point>();
        /// <summary>
        /// Pinch baseline distance and midpoint, updated after every two-finger move so each step
        /// applies only its own change.
        /// </summary>
        private double _pinchDist;
        private PointF _pinchMid;

        /// <summary>
        /// Example: 6 px at _ux 1, 12 px at _ux 2, and the 4 px floor at _ux 0.5.
        /// </summary>
        private int DragThreshold => Math.Max(4, (int)(6 * _ux + 0.5f));

        private void PressBegin(Point p, bool pan)
        {
            // A fresh press clears drag, pinch and mode state left from the previous gesture.
            _pressed = true; _dragging = false; _multi = false;
            _panButton = pan;
            _downPt = _lastPt = p;
            _mode = DragMode.None;
        }

        private void PressMove(Point p)
        {
            // No press, or a pinch has taken the gesture over.
            if (!_pressed || _multi) return;
            if (!_dragging)
            {
                // Below the threshold on both axes the press is still a tap candidate; crossing it
                // fixes the mode once: pan button first, then an owner intercept asked with the
                // down point, else orbit.
                if (Math.Abs(p.X - _downPt.X) < DragThreshold && Math.Abs(p.Y - _downPt.Y) < DragThreshold) return;
                _dragging = true;
                if (_panButton) _mode = DragMode.Pan;
                else if (DragInterceptBegin != null && DragInterceptBegin(_downPt)) _mode = DragMode.Intercept;
                else _mode = DragMode.Orbit;
            }
            // _lastPt starts at the down point, so the first drag step also applies the movement
            // made below the threshold.
            int dx = p.X - _lastPt.X, dy = p.Y - _lastPt.Y;
            _lastPt = p;
            switch (_mode)
            {
                case DragMode.Intercept: DragInterceptMove?.Invoke(p); break;
                // Panning moves the picture pixel for pixel with the pointer.
                case DragMode.Pan: _panX += dx; _panY += dy; Dirty(); break;
                case DragMode.Orbit: Orbit(dx, dy); break;
            }
        }

        private void PressEnd(Point p, bool cancel)
        {
            if (!_pressed) return;
            _pressed = false;
            // An intercepted drag is only handed back to the owner; a tap needs a left press that
            // never dragged, never pinched and was not cancelled.
            if (_mode == DragMode.Intercept) DragInterceptEnd?.Invoke();
            else if (!_dragging && !_multi && !cancel && !_panButton) Tap(p);
            _mode = DragMode.None;
            _dragging = false;
        }

        /// <summary>Drag orbit: sideways turns about Z, up/down tilts (0.5° per pixel).</summary>
        private void Orbit(int dx, int dy)
        {
            // π/360 rad is 0.5° per pixel at _ux 1; dividing by _ux keeps the turn per physical
            // distance, and the 0.5 floor caps it at 1° per pixel.
            double k = Math.PI / 360 / Math.Max(0.5, _ux);
            SetAngles(_yaw + dx * k, _tilt - dy * k);
        }

        /// <summary>Zooms by a factor about a screen point, which stays put.</summary>
        private void ZoomAt(PointF at, double factor)
        {
            // The clamped scale sets k, the factor actually applied, so a zoom stopped at a limit
            // does not drift the pan.
            double ns = Math.Max(MinScale, Math.Min(MaxScale, _scale * factor));
            double k = ns / _scale;
            double ox = at.X - Width / 2.0, oy = at.Y - Height / 2.0;
            // Keeps the scene point under the cursor fixed: e.g. scale 4 → 4.6 (factor 1.15) with
            // the cursor 100 px right of centre and pan 0 gives a pan of 100 - 100·1.15 = -15.
            _panX = ox - (ox - _panX) * k;
            _panY = oy - (oy - _panY) * k;
            _scale = ns;
            Dirty();
        }

        private void Tap(Point p)
        {
            // Order of handling: owner intercept, view cube, double tap, then pivot pick.
            if (TapInterceptor != null && TapInterceptor(p)) return;
            V3 d;
            if (CubeHit(p, out d)) { ViewFrom(d); return; }
            int now = Environment.TickCount;
            // A second tap within the system double-click time and 16 px (scaled) of the last one
            // is a double tap.
            bool dbl = now - _lastTapTick <= SystemInformation.DoubleClickTime
                       && Math.Abs(p.X - _lastTapPt.X) <= 16 * _ux && Math.Abs(p.Y - _lastTapPt.Y) <= 16 * _ux;
            _lastTapTick = now; _lastTapPt = p;
            if (dbl)
            {
                V3 mn, mx;
                ContentBounds(out mn, out mx);
                // A double tap puts the pivot back at the middle of the content.
                MovePivotKeepingView(new V3((mn.X + mx.X) / 2, (mn.Y + mx.Y) / 2, (mn.Z + mx.Z) / 2));
                // Pushes the stored tick far back so a third quick tap starts a new pair instead
                // of making another double.
                _lastTapTick = now - 100000;
                return;
            }
            V3 hit;
            // A single tap picks the nearest drawn path endpoint within 24 px, otherwise the point
            // on the Z=0 plane under the tap.
            if (NearestPoint(p, out hit)) MovePivotKeepingView(hit);
            else
            {
                double x, y;
                if (UnprojectToZPlane(p, 0, true, out x, out y)) MovePivotKeepingView(new V3(x, y, 0));
            }
        }

        /// <summary>New orbit centre; the pan is adjusted so nothing moves on screen.</summary>
        private void MovePivotKeepingView(V3 np)
        {
            PointF s;
            // A pivot that cannot be projected is refused.
            if (!ToScreen(np, out s)) return;
            _pivot = np;
            // The new pivot's present screen position becomes the pan, so in the orthographic view
            // the picture stays put; with perspective the eye moves with the pivot, so the picture
            // can shift.
            _panX = s.X - Width / 2.0;
            _panY = s.Y - Height / 2.0;
            Dirty();
        }

        /// <summary>The drawn path point nearest a screen point, within 24 px.</summary>
        private bool NearestPoint(Point p, out V3 hit)
        {
            // Squared radius of 24 px (scaled); only segment endpoints of the path and overlay are
            // tested, not the trail or the solids.
            double best = Math.Pow(24 * _ux, 2);
            var found = new V3[1];
            bool any = false;
            Action<V3> test = v =>
            {
                PointF s;
                if (!ToScreen(v, out s)) return;
                double d = (s.X - p.X) * (s.X - p.X) + (s.Y - p.Y) * (s.Y - p.Y);
                if (d < best) { best = d; found[0] = v; any = true; }
            };
            foreach (var s in _segs) { test(new V3(s.X0, s.Y0, s.Z0)); test(new V3(s.X1, s.Y1, s.Z1)); }
            foreach (var s in _overlay) { test(new V3(s.X0, s.Y0, s.Z0)); test(new V3(s.X1, s.Y1, s.Z1)); }
            hit = found[0];
            return any;
        }

        /// <summary>Turns the camera to look from direction d (towards the pivot) and fits.</summary>
        private void ViewFrom(V3 d)
        {
            // d need not be a unit vector; e.g. the cube corner (1, -1, 1) gives yaw -45° and tilt
            // 54.7°, the iso view.
            double len = Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z);
            if (len < 1e-9) return;
            double dx = d.X / len, dy = d.Y / len, dz = d.Z / len;
            // The clamp keeps Acos within its domain when rounding puts dz just past ±1.
            double tilt = Math.Acos(Math.Max(-1, Math.Min(1, dz)));
            // Straight down or up keeps X to the right.
            double yaw = Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9 ? 0 : Math.Atan2(-dx, -dy);
            SetAngles(yaw, tilt);
            Fit();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // While touch contacts are active the gesture belongs to the SurfaceTouch handlers.
            if (_contacts.Count > 0) return;
            // Left with Shift pans; left alone orbits or taps.
            if (e.Button == MouseButtons.Left) PressBegin(e.Location, (ModifierKeys & Keys.Shift) != 0);
            else if (e.Button == MouseButtons.Right || e.Button == MouseButtons.Middle) PressBegin(e.Location, true);
            else return;
            _touchDriven = TouchInput.InSynthesis;
            // Real mouse presses capture the mouse so a drag carries on outside the control;
            // synthesised touch presses do not.
            if (!_touchDriven) Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_contacts.Count == 0) PressMove(e.Location);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_contacts.Count > 0) return;
            // PressEnd decides between tap and drag end; the capture is released afterwards.
            PressEnd(e.Location, false);
            _touchDriven = false;
            if (Capture) Capture = false;
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // A real loss of capture during a press ends it as cancelled, so no tap fires;
            // touch-driven presses and synthetic capture changes are left alone.
            if (TouchInput.CaptureChangeIsSynthetic || _touchDriven || _contacts.Count > 0) return;
            if (!Capture && _pressed) PressEnd(_lastPt, true);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // One wheel notch (delta 120) zooms 1.15× about the cursor; negative deltas zoom out.
            ZoomAt(e.Location, Math.Pow(1.15, e.Delta / 120.0));
        }

        public void SurfaceTouchDown(int id, Point p)
        {
            // The first finger acts like a left mouse press; a third or later finger is only
            // recorded.
            _contacts[id] = p;
            if (_contacts.Count == 1) { PressBegin(p, false); return; }
            if (_contacts.Count == 2)
            {
                // A second finger turns the gesture into pinch/pan; an owner drag ends here.
                if (_mode == DragMode.Intercept) DragInterceptEnd?.Invoke();
                // Clearing the mode and setting _multi stops PressMove from orbiting and PressEnd
                // from tapping.
                _mode = DragMode.None;
                _multi = true;
                PinchBase();
            }
        }

        public void SurfaceTouchMove(int id, Point p)
        {
            // Ignores moves of contacts that were never registered or were already released.
            if (!_contacts.ContainsKey(id)) return;
            _contacts[id] = p;
            if (_contacts.Count == 1) { PressMove(p); return; }
            if (_contacts.Count < 2) return;
            Point a, b;
            TwoContacts(out a, out b);
            double d = Math.Max(1, Math.Sqrt((double)(a.X - b.X) * (a.X - b.X) + (double)(a.Y - b.Y) * (a.Y - b.Y)));
            var mid = new PointF((a.X + b.X) / 2f, (a.Y + b.Y) / 2f);
            // Two-finger pan follows the midpoint, then the zoom about that midpoint uses the
            // change in finger distance; e.g. 100 px apart growing to 120 px zooms 1.2×.
            _panX += mid.X - _pinchMid.X;
            _panY += mid.Y - _pinchMid.Y;
            ZoomAt(mid, d / _pinchDist);
            _pinchDist = d; _pinchMid = mid;
        }

        public void SurfaceTouchUp(int id, Point p)
        {
            // Unknown ids are ignored, so a duplicate release changes nothing.
            if (!_contacts.Remove(id)) return;
            // The last finger up ends the press; it taps only if it never dragged nor pinched.
            if (_contacts.Count == 0) { PressEnd(p, false); return; }
            // With two or more fingers left, the pinch baseline is retaken so the next move does
            // not jump.
            if (_contacts.Count >= 2) PinchBase();
            else
            {
                // The finger left on the glass carries on without a tap at its release.
                foreach (var q in _contacts.Values) { _lastPt = q; _downPt = q; }
            }
        }

        public void SurfaceTouchCancel()
        {
            // Drops all contacts and ends the press as cancelled, so no tap fires.
            _contacts.Clear();
            PressEnd(_lastPt, true);
        }

        private void PinchBase()
        {
            Point a, b;
            TwoContacts(out a, out b);
            // Distance is floored at 1 px so the zoom ratio in SurfaceTouchMove never divides by
            // zero.
            _pinchDist = Math.Max(1, Math.Sqrt((double)(a.X - b.X) * (a.X - b.X) + (double)(a.Y - b.Y) * (a.Y - b.Y)));
            _pinchMid = new PointF((a.X + b.X) / 2f, (a.Y + b.Y) / 2f);
        }

        private void TwoContacts(out Point a, out Point b)
        {
            a = b = Point.Empty;
            int k = 0;
            // Takes the first two positions the dictionary enumerates; with three or more fingers
            // the rest are ignored.
            foreach (var v in _contacts.Values) { if (k == 0) a = v; else if (k == 1) b = v; k++; }
        }

        // ======================================================================
        // View cube
        // ======================================================================

        private struct CubeFace { public V3 N, U, V; public string Name; }

        /// <summary>
        /// N is each face's outward normal; U and V span the face, and CubeHit combines them to
        /// turn a tapped cell into a face, edge or corner direction.
        /// </summary>
        private static readonly CubeFace[] Faces =
        {
            new CubeFace { N = new V3(0, 0, 1), U = new V3(1, 0, 0), V = new V3(0, 1, 0), Name = "TOP" },
            new CubeFace { N = new V3(0, 0, -1), U = new V3(1, 0, 0), V = new V3(0, -1, 0), Name = "BOTTOM" },
            new CubeFace { N = new V3(0, -1, 0), U = new V3(1, 0, 0), V = new V3(0, 0, 1), Name = "FRONT" },
            new CubeFace { N = new V3(0, 1, 0), U = new V3(-1, 0, 0), V = new V3(0, 0, 1), Name = "BACK" },
            new CubeFace { N = new V3(1, 0, 0), U = new V3(0, 1, 0), V = new V3(0, 0, 1), Name = "RIGHT" },
            new CubeFace { N = new V3(-1, 0, 0), U = new V3(0, -1, 0), V = new V3(0, 0, 1), Name = "LEFT" },
        };

        /// <summary>
        /// 36 px per cube side at _ux 1; the centre sits 1.35 sides in from the top-right corner.
        /// </summary>
        private float CubeSize => 36f * _ux;
        private PointF CubeCentre => new PointF(Width - CubeSize * 1.35f, CubeSize * 1.35f);

        /// <summary>A cube point (unit cube about 0) on screen, rotated like the scene.</summary>
        private PointF CubePt(double x, double y, double z)
        {
            // Same yaw and tilt rotation as ToCam but without pivot, pan, scale or perspective, so
            // the cube stays in its corner whatever the camera does.
            double y1 = x * _sa + y * _ca;
            double cx = x * _ca - y * _sa, cy = y1 * _ct + z * _st;
            var c = CubeCentre;
            return new PointF((float)(c.X + cx * CubeSize), (float)(c.Y - cy * CubeSize));
        }

        private double Facing(V3 n)
        {
            // Camera-space z of a direction: 1 when it points straight at the eye, negative when
            // it points away.
            double y1 = n.X * _sa + n.Y * _ca;
            return -y1 * _st + n.Z * _ct;
        }

        private PointF[] CubeQuad(CubeFace f, double cu, double cv, double half)
        {
            var pts = new PointF[4];
            // Corner signs walk the square in order, so the four points form a simple quad for
            // filling and hit tests.
            double[] su = { -1, 1, 1, -1 }, sv = { -1, -1, 1, 1 };
            for (int k = 0; k < 4; k++)
            {
                // A square of half-size half centred at (cu, cv) on the face plane N·0.5; the
                // whole face is cu = cv = 0, half = 0.5.
                double u = cu + su[k] * half, v = cv + sv[k] * half;
                pts[k] = CubePt(f.N.X * 0.5 + f.U.X * u + f.V.X * v,
                                f.N.Y * 0.5 + f.U.Y * u + f.V.Y * v,
                                f.N.Z * 0.5 + f.U.Z * u + f.V.Z * v);
            }
            return pts;
        }

        /// <summary>Which view direction a tap on the cube asks for: a face's middle third gives
        /// that face, its edge and corner thirds the edge and corner directions.</summary>
        private bool CubeHit(Point p, out V3 dir)
        {
            dir = default(V3);
            foreach (var f in Faces)
            {
                // Faces turned away or nearly edge-on (Facing ≤ 0.05) cannot be hit, the same test
                // DrawCube uses to skip them.
                if (Facing(f.N) <= 0.05) continue;
                for (int i = -1; i <= 1; i++)
                    for (int j = -1; j <= 1; j++)
                    {
                        // Each face is split into 3 × 3 cells of side 1/3; cell (i, j) yields N +
                        // i·U + j·V. Example: TOP cell i = 1, j = -1 gives (1, -1, 1), the iso
                        // view.
                        if (!InQuad(CubeQuad(f, i / 3.0, j / 3.0, 1 / 6.0), p)) continue;
                        dir = new V3(f.N.X + f.U.X * i + f.V.X * j, f.N.Y + f.U.Y * i + f.V.Y * j, f.N.Z + f.U.Z * i + f.V.Z * j);
                        return true;
                    }
            }
            return false;
        }

        private static float Dist2(PointF a, PointF b)
        {
            return (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }

        private static bool InQuad(PointF[] q, Point p)
        {
            // Even-odd crossing test: a horizontal ray from p toggles inside at each edge it
            // crosses.
            bool inside = false;
            for (int i = 0, j = q.Length - 1; i < q.Length; j = i++)
                if ((q[i].Y > p.Y) != (q[j].Y > p.Y) &&
                    p.X < (q[j].X - q[i].X) * (p.Y - q[i].Y) / (q[j].Y - q[i].Y) + q[i].X)
                    inside = !inside;
            return inside;
        }

        private void DrawCube(Graphics g)
        {
            var order = new List<CubeFace>(Faces);
            // Painter's order: the faces most turned to the eye are drawn last.
            order.Sort((a, b) => Facing(a.N).CompareTo(Facing(b.N)));
            using (var font = Theme.BarlowPx(9f * _ux, 700))
                foreach (var f in order)
                {
                    double fc = Facing(f.N);
                    if (fc <= 0.05) continue;
                    var q = CubeQuad(f, 0, 0, 0.5);
                    // Faces facing the eye more squarely are filled closer to the hover colour.
                    using (var b = new SolidBrush(Theme.Over(Theme.BgControl, Theme.BgControlHover, fc)))
                        g.FillPolygon(b, q);
                    using (var pen = new Pen(Theme.BorderCol)) g.DrawPolygon(pen, q);
                    // Labels appear only on faces facing the eye reasonably squarely (Facing above
                    // 0.45).
                    if (fc > 0.45)
                    {
                        // A label wider than its face (seen at a slant) is left off.
                        float fw = Math.Min(Dist2(q[0], q[1]), Dist2(q[1], q[2]));
                        // The smaller of two adjacent quad sides is the face's narrowest on-screen
                        // width.
                        var sz = Tx.Measure(g, f.Name, font);
                        if (sz.Width > fw * 0.92f) continue;
                        var c = CubePt(f.N.X * 0.5, f.N.Y * 0.5, f.N.Z * 0.5);
                        Tx.Draw(g, f.Name, font, Theme.Over(Theme.BgControl, Theme.TextSecondary, fc), c.X - sz.Width / 2, c.Y - sz.Height / 2);
                    }
                }
        }

        // ======================================================================
        // Drawing
        // ======================================================================

        private void Dirty()
        {
            // Dirty rebuilds the cached scene on the next paint; per-frame layers only need
            // Invalidate.
            _cacheDirty = true;
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (Width > 0 && Height > 0)
            {
                // A Fit requested before the control had a size runs now that it has one.
                if (_fitOnSize) Fit();
                else if (_sizedW > 0 && _sizedH > 0)
                {
                    // A resize keeps the framing: the picture scales with the smaller side.
                    double k = Math.Min((double)Width / _sizedW, (double)Height / _sizedH);
                    // Scale and pan follow the smaller side's ratio: e.g. 800 × 600 to 400 × 600
                    // gives k = 0.5, halving both.
                    _scale = Math.Max(MinScale, Math.Min(MaxScale, _scale * k));
                    _panX *= k; _panY *= k;
                }
                // Remembers the last non-zero size for the next ratio.
                _sizedW = Width; _sizedH = Height;
            }
            Dirty();
        }

        /// <summary>
        /// Last non-zero size seen by OnResize; zero until the first one.
        /// </summary>
        private int _sizedW, _sizedH;
        /// <summary>
        /// Set by Fit when it ran without a size; OnResize then fits again.
        /// </summary>
        private bool _fitOnSize;

        protected override void Dispose(bool disposing)
        {
            // Only the cached bitmap is owned here; pens, brushes and fonts are made and disposed
            // where they are used.
            if (disposing) { _cache?.Dispose(); _cache = null; }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            if (Width <= 0 || Height <= 0) return;
            // A new bitmap is needed on any size change and always forces a scene redraw.
            if (_cache == null || _cache.Width != Width || _cache.Height != Height)
            {
                _cache?.Dispose();
                _cache = new Bitmap(Width, Height);
                _cacheDirty = true;
            }
            if (_cacheDirty)
            {
                using (var cg = Graphics.FromImage(_cache)) DrawScene(cg);
                _cacheDirty = false;
            }
            // The static scene is copied; everything after this is drawn on every paint over it.
            g.DrawImageUnscaled(_cache, 0, 0);
            // The cache's own smoothing does not carry over to this Graphics, so antialiasing is
            // set again here.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            DrawLiveSplit(g);
            DrawTrailAndTool(g);
            // Tx.Prep precedes the text drawn by the cube and the labels.
            Tx.Prep(g);
            DrawCube(g);
            DrawLabels(g);
        }

        private Color Bg => BackColor;

        // Path colour classes
        private const int ExecCut = 0, ExecRapid = 1, CurCut = 2, CurRapid = 3, Cut = 4, Rapid = 5,
                          PlanCut = 6, PlanRapid = 7, PlanPlunge = 8, PlanRamp = 9, PlanLead = 10;

        private Pen[] MakePens()
        {
            // Cut pens are at least 1.5 px wide and rapid pens at least 1 px, both growing with
            // the dpi factor.
            float w = Math.Max(1.5f, 2f * _ux), wr = Math.Max(1f, 1.2f * _ux);
            var pens = new[]
            {
                new Pen(Theme.Over(Bg, Theme.RunGreen, 0.8), w),
                new Pen(Theme.Over(Bg, Theme.RunGreen, 0.35), wr),
                new Pen(Theme.Amber, w + 0.5f),
                new Pen(Theme.AmberDim, wr),
                new Pen(Theme.PathCut, w),
                new Pen(Theme.Over(Bg, Theme.PathRapid, 0.85), wr),
                new Pen(Theme.AmberBright, w),
                new Pen(Theme.Over(Bg, Theme.PathRapid, 0.7), wr),
                new Pen(Theme.RedSoft, w),
                new Pen(Theme.RunGreenLight, w),
                new Pen(Theme.TextSecondary, w),
            };
            // All rapid classes get the 4-on, 3-off dash.
            foreach (int r in new[] { ExecRapid, CurRapid, Rapid, PlanRapid })
                pens[r].DashPattern = new[] { 4f, 3f };
            foreach (var p in pens) p.LineJoin = LineJoin.Round;
            // The caller owns the pens and disposes them (PolyBatch or PenSet).
            return pens;
        }

        /// <summary>Colour class of a classed-overlay segment: the plan drawing (PlanDraw) puts
        /// the move kind in Line.</summary>
        private static int PlanClass(PathSeg s)
        {
            // A rapid is always PlanRapid whatever kind its Line holds.
            if (s.Rapid) return PlanRapid;
            switch (s.Line)
            {
                case (int)MoveKind.Plunge: return PlanPlunge;
                case (int)MoveKind.Ramp: return PlanRamp;
                case (int)MoveKind.Lead: return PlanLead;
                default: return PlanCut;
            }
        }

        private int ClassOf(int i)
        {
            bool rapid = _segs[i].Rapid;
            // Example: with _execSplit 3 and _curEnd 5, segments 0-2 are executed, 3-4 executing
            // and 5 on plain; without an executed line every segment is plain.
            if (_execLine >= 0 && i < _execSplit) return rapid ? ExecRapid : ExecCut;
            if (_execLine >= 0 && i < _curEnd) return rapid ? CurRapid : CurCut;
            return rapid ? Rapid : Cut;
        }

        private void DrawScene(Graphics g)
        {
            // Grid lines are drawn without antialiasing; the rest of the scene with it.
            g.SmoothingMode = SmoothingMode.None;
            // The background is filled into the bitmap so old frames never show through.
            using (var b = new SolidBrush(Bg)) g.FillRectangle(b, 0, 0, Width, Height);
            DrawGrid(g);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (_showSoftLimits && _slMin != null) DrawSoftLimits(g);
            DrawStudioUnder(g);
            if (_showPaths)
            {
                using (var batch = new PolyBatch(g, MakePens()))
                {
                    for (int i = 0; i < _segs.Length; i++) batch.Add(ClassOf(i), _segs[i], this);
                    // Flushing between path and overlay keeps one polyline from running from the
                    // end of the path into the overlay.
                    batch.Flush();
                    for (int i = 0; i < _overlay.Length; i++) batch.Add(PlanClass(_overlay[i]), _overlay[i], this);
                    batch.Flush();
                    if (_showArrows)
                    {
                        // Path arrows take the executed colours from ClassOf; overlay arrows take
                        // the plan colours.
                        DrawArrows(g, _segs, true);
                        DrawArrows(g, _overlay, false);
                    }
                }
            }
            // Side markers come after the paths so they stay on top of them.
            DrawStudioOver(g);
            if (_showOrigin) DrawOrigin(g);
            if (_showHome && _homeShown) DrawHome(g);
        }

        /// <summary>Joins consecutive segments of one colour class into polylines.</summary>
        private sealed class PolyBatch : IDisposable
        {
            private readonly Graphics _g;
            private readonly Pen[] _pens;
            private readonly List<PointF> _pts = new List<PointF>();
            /// <summary>
            /// Colour class of the polyline being gathered; -1 before the first segment.
            /// </summary>
            private int _cls = -1;

            public PolyBatch(Graphics g, Pen[] pens) { _g = g; _pens = pens; }

            public void Add(int cls, PathSeg s, ToolpathControl v)
            {
                PointF a, b;
                // A segment with an unprojectable end breaks the polyline rather than joining
                // across the gap.
                if (!v.ToScreen(new V3(s.X0, s.Y0, s.Z0), out a) || !v.ToScreen(new V3(s.X1, s.Y1, s.Z1), out b)) { Flush(); return; }
                Add(cls, a, b);
            }

            public void Add(int cls, PointF a, PointF b)
            {
                // A segment joins the current polyline only when it has the same class and starts
                // within 0.75 px of the last point.
                if (_pts.Count > 0 && cls == _cls)
                {
                    var last = _pts[_pts.Count - 1];
                    // Example: last point (10, 10), a = (10.3, 10.2), b = (10.5, 10.4): a joins,
                    // and b is dropped as under 0.75 px from the last point.
                    if (Math.Abs(a.X - last.X) < 0.75f && Math.Abs(a.Y - last.Y) < 0.75f)
                    {
                        // sub-pixel steps add nothing but work
                        if (Math.Abs(b.X - last.X) >= 0.75f || Math.Abs(b.Y - last.Y) >= 0.75f) _pts.Add(b);
                        return;
                    }
                }
                Flush();
                _cls = cls;
                _pts.Add(a);
                _pts.Add(b);
            }

            public void Flush()
            {
                if (_pts.Count >= 2)
                {
                    var arr = _pts.ToArray();
                    // A two-point polyline shorter than half a pixel is drawn as a 1-pixel square
                    // so it stays visible.
                    if (arr.Length == 2 && Math.Abs(arr[0].X - arr[1].X) < 0.5f && Math.Abs(arr[0].Y - arr[1].Y) < 0.5f)
                        _g.FillRectangle(new SolidBrush(_pens[_cls].Color), arr[0].X - 0.5f, arr[0].Y - 0.5f, 1, 1);
                    else _g.DrawLines(_pens[_cls], arr);
                }
                _pts.Clear();
            }

            public void Dispose()
            {
                // Flushes any pending polyline before disposing the pens it was given.
                Flush();
                foreach (var p in _pens) p.Dispose();
            }
        }

        /// <summary>Direction arrowheads along a path, one per ~90 px of drawn length.</summary>
        private void DrawArrows(Graphics g, PathSeg[] segs, bool classed)
        {
            // Arrow spacing (90 px) and size scale with dpi; run starts at half a spacing so the
            // first arrow comes 45 px into the path.
            float spacing = 90f * _ux, size = 5f * _ux;
            float run = spacing / 2;
            using (var pens = new PenSet(MakePens()))
                for (int i = 0; i < segs.Length; i++)
                {
                    PointF a, b;
                    if (!ToScreen(new V3(segs[i].X0, segs[i].Y0, segs[i].Z0), out a) || !ToScreen(new V3(segs[i].X1, segs[i].Y1, segs[i].Z1), out b)) continue;
                    float dx = b.X - a.X, dy = b.Y - a.Y;
                    float len = (float)Math.Sqrt(dx * dx + dy * dy);
                    if (len < 0.01f) continue;
                    // pos is how far into this segment the next arrow falls. Example: run 45 and a
                    // 100 px segment give an arrow at 45 px and run 0; a 30 px segment next gives
                    // none (run 30); an 80 px one after gives an arrow at 60 px.
                    float pos = spacing - run;
                    run += len;
                    if (run < spacing) continue;
                    // Run restarts at the arrow's segment, so its length past the arrow is not
                    // counted towards the next one.
                    run = 0;
                    // Keeps the tip within its segment.
                    if (pos > len) pos = len;
                    float ux = dx / len, uy = dy / len;
                    // The tip lies on the segment; the two back corners sit 1.8 sizes behind it
                    // and one size to either side.
                    var tip = new PointF(a.X + ux * pos, a.Y + uy * pos);
                    var pts = new[]
                    {
                        tip,
                        new PointF(tip.X - ux * size * 1.8f - uy * size, tip.Y - uy * size * 1.8f + ux * size),
                        new PointF(tip.X - ux * size * 1.8f + uy * size, tip.Y - uy * size * 1.8f - ux * size),
                    };
                    int cls = classed ? ClassOf(i) : PlanClass(segs[i]);
                    // Only the pen colour is used, to fill the arrowhead.
                    using (var br = new SolidBrush(pens.P[cls].Color)) g.FillPolygon(br, pts);
                }
        }

        private sealed class PenSet : IDisposable
        {
            public readonly Pen[] P;
            public PenSet(Pen[] p) { P = p; }
            public void Dispose() { foreach (var p in P) p.Dispose(); }
        }

        /// <summary>Grid on the Z=0 plane over the content, minor step ≥ 24 px, every fifth line brighter.</summary>
        private void DrawGrid(Graphics g)
        {
            if (Math.Abs(_ct) < 0.05) return;   // edge-on: the plane is a line
            V3 mn, mx;
            ContentBounds(out mn, out mx);
            // Minor step is 24 px at the current scale, rounded up to a 1-2-5 value in mm; e.g. at
            // 4 px/mm that is 6 mm, so 10 mm.
            double step = NiceStep(24 * _ux / _scale);
            // The grid reaches 15 % of the larger content side plus one step beyond the content,
            // snapped outwards to whole steps.
            double pad = Math.Max(mx.X - mn.X, mx.Y - mn.Y) * 0.15 + step;
            double x0 = Math.Floor((mn.X - pad) / step) * step, x1 = Math.Ceiling((mx.X + pad) / step) * step;
            double y0 = Math.Floor((mn.Y - pad) / step) * step, y1 = Math.Ceiling((mx.Y + pad) / step) * step;
            // More than 400 lines on either axis is not drawn at all.
            if ((x1 - x0) / step > 400 || (y1 - y0) / step > 400) return;
            using (var minor = new Pen(Theme.GridLine))
            using (var major = new Pen(Theme.Seam))
            {
                // The half-step slack keeps the last line despite rounding in the running sum.
                for (double x = x0; x <= x1 + step / 2; x += step)
                {
                    PointF a, b;
                    if (!ToScreen(new V3(x, y0, 0), out a) || !ToScreen(new V3(x, y1, 0), out b)) continue;
                    g.DrawLine(IsMajor(x, step) ? major : minor, a, b);
                }
                for (double y = y0; y <= y1 + step / 2; y += step)
                {
                    PointF a, b;
                    if (!ToScreen(new V3(x0, y, 0), out a) || !ToScreen(new V3(x1, y, 0), out b)) continue;
                    g.DrawLine(IsMajor(y, step) ? major : minor, a, b);
                }
            }
        }

        private static bool IsMajor(double v, double step)
        {
            double k = Math.Round(v / step);
            // Every fifth multiple of the step is major; Math.Abs handles negative remainders,
            // e.g. v = -50 with step 10 gives k = -5 and remainder 0.
            return Math.Abs(k % 5) < 0.5;
        }

        /// <summary>The 1-2-5 step at or above v.</summary>
        private static double NiceStep(double v)
        {
            // Zero, negative, NaN and infinite inputs all give 1.
            if (v <= 0 || double.IsNaN(v) || double.IsInfinity(v)) return 1;
            double p = Math.Pow(10, Math.Floor(Math.Log10(v)));
            double m = v / p;
            // Examples: 6 → 10, 1.5 → 2, 0.3 → 0.5, and 10 stays 10.
            return (m <= 1 ? 1 : m <= 2 ? 2 : m <= 5 ? 5 : 10) * p;
        }

        private void DrawSoftLimits(Graphics g)
        {
            // The box is moved from the machine frame into the scene frame.
            double[] lo = { _slMin[0] - _origin.X, _slMin[1] - _origin.Y, _slMin[2] - _origin.Z };
            double[] hi = { _slMax[0] - _origin.X, _slMax[1] - _origin.Y, _slMax[2] - _origin.Z };
            var c = new PointF[8];
            for (int i = 0; i < 8; i++)
                if (!ToScreen(new V3((i & 1) != 0 ? hi[0] : lo[0], (i & 2) != 0 ? hi[1] : lo[1], (i & 4) != 0 ? hi[2] : lo[2]), out c[i])) return;
            using (var pen = new Pen(_softLimitsLive ? Theme.Over(Bg, Theme.Red, 0.7) : Theme.TextFaint, Math.Max(1f, 1.2f * _ux)))
            {
                if (!_softLimitsLive) pen.DashPattern = new[] { 5f, 4f };
                // Each corner joins the corners differing in one bit, drawn only from the side
                // where that bit is clear, so each of the 12 edges is drawn once.
                for (int i = 0; i < 8; i++)
                    for (int bit = 1; bit < 8; bit <<= 1)
                        if ((i & bit) == 0) g.DrawLine(pen, c[i], c[i | bit]);
            }
        }

        /// <summary>X/Y/Z triad at work zero, a fixed 30 px long.</summary>
        private void DrawOrigin(Graphics g)
        {
            PointF o;
            if (!ToScreen(new V3(0, 0, 0), out o)) return;
            // Axis length in mm that makes 30 px (scaled) at the current scale.
            double len = 30 * _ux / _scale;
            var axes = new[] { new V3(len, 0, 0), new V3(0, len, 0), new V3(0, 0, len) };
            var cols = new[] { Theme.Red, Theme.RunGreen, Theme.Blue };
            for (int i = 0; i < 3; i++)
            {
                PointF e;
                // An axis whose end cannot be projected is skipped; the others still draw.
                if (!ToScreen(axes[i], out e)) continue;
                using (var pen = new Pen(cols[i], Math.Max(1.5f, 2f * _ux))) g.DrawLine(pen, o, e);
            }
            float r = 3f * _ux;
            using (var b = new SolidBrush(Theme.TextPrimary)) g.FillEllipse(b, o.X - r, o.Y - r, 2 * r, 2 * r);
        }

        private void DrawHome(Graphics g)
        {
            PointF h;
            // Home is given in machine coordinates and moved into the scene frame here.
            if (!ToScreen(new V3(_home.X - _origin.X, _home.Y - _origin.Y, _home.Z - _origin.Z), out h)) return;
            float s = 14f * _ux;
            // A dark disc behind the glyph keeps it readable over the path.
            using (var b = new SolidBrush(Theme.Over(Bg, Theme.BgControl, 0.9)))
                g.FillEllipse(b, h.X - s * 0.8f, h.Y - s * 0.8f, s * 1.6f, s * 1.6f);
            IconGlyphs.Draw(g, Glyph.HomingHouse, new RectangleF(h.X - s / 2, h.Y - s / 2, s, s), s * 0.8f, Theme.TextSecondary);
        }

        /// <summary>The part of the path between the line-wise split in the cached scene and the
        /// live tool, redrawn in its true state each frame.</summary>
        private void DrawLiveSplit(Graphics g)
        {
            // The cache colours segments by line; this repaints, per frame, only the stretch
            // between the line split and the tool.
            if (_liveIdx < 0 || !_showPaths || _liveIdx >= _segs.Length) return;
            using (var batch = new PolyBatch(g, MakePens()))
            {
                // Tool ahead of the split: segments up to the tool are overdrawn as executed, at
                // most the 20 000 nearest the tool.
                if (_liveIdx >= _execSplit)
                {
                    int from = Math.Max(_execSplit, _liveIdx - 20000);
                    for (int i = from; i < _liveIdx; i++) batch.Add(_segs[i].Rapid ? ExecRapid : ExecCut, _segs[i], this);
                }
                else
                {
                    // Tool behind the split (wound back): segments from the tool up to the split
                    // are overdrawn in the plain colours, again at most 20 000.
                    int to = Math.Min(_execSplit, _liveIdx + 20000);
                    for (int i = _liveIdx; i < to; i++) batch.Add(_segs[i].Rapid ? Rapid : Cut, _segs[i], this);
                }
                batch.Flush();
                var s = _segs[_liveIdx];
                PointF a, b;
                // The tool's own segment is marked executed from its start to the fraction _liveT.
                if (ToScreen(new V3(s.X0, s.Y0, s.Z0), out a) &&
                    ToScreen(new V3(s.X0 + (s.X1 - s.X0) * _liveT, s.Y0 + (s.Y1 - s.Y0) * _liveT, s.Z0 + (s.Z1 - s.Z0) * _liveT), out b))
                    batch.Add(s.Rapid ? ExecRapid : ExecCut, a, b);
            }
        }

        private void DrawTrailAndTool(Graphics g)
        {
            if (_trail.Count > 0)
                using (var pen = new Pen(Theme.Alpha(Theme.AmberBright, 0.55), Math.Max(1f, 1.2f * _ux)))
                    foreach (var stroke in _trail)
                    {
                        // One-point strokes have nothing to draw; points that cannot be projected
                        // are left out of their stroke.
                        if (stroke.Count < 2) continue;
                        var pts = new List<PointF>(stroke.Count);
                        foreach (var p in stroke)
                        {
                            PointF s;
                            if (ToScreen(p, out s)) pts.Add(s);
                        }
                        if (pts.Count >= 2) g.DrawLines(pen, pts.ToArray());
                    }
            if (!_toolShown) return;
            PointF tip, top;
            // The tool is drawn as a stick rising 36 px (scaled) in +Z from the tip, green while
            // executing and amber otherwise.
            if (!ToScreen(_tool, out tip)) return;
            // If the stick's top cannot be projected, the stick shrinks to the tip.
            if (!ToScreen(new V3(_tool.X, _tool.Y, _tool.Z + 36 * _ux / _scale), out top)) top = tip;
            Color c = _executing ? Theme.RunGreen : Theme.Amber;
            using (var glow = new Pen(Theme.Alpha(c, 0.25), 7f * _ux) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLine(glow, tip, top);
            using (var pen = new Pen(c, Math.Max(2f, 3f * _ux)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLine(pen, tip, top);
            float r = 4.5f * _ux;
            // A small filled dot inside a ring marks the tip itself.
            using (var b = new SolidBrush(Theme.TextPrimary)) g.FillEllipse(b, tip.X - r / 2, tip.Y - r / 2, r, r);
            using (var pen = new Pen(c, Math.Max(1f, 1.5f * _ux))) g.DrawEllipse(pen, tip.X - r, tip.Y - r, 2 * r, 2 * r);
        }

        private void DrawLabels(Graphics g)
        {
            float pad = 10 * _ux;
            using (var small = Theme.BarlowPx(11f * _ux, 600))
            using (var mid = Theme.OswaldPx(13f * _ux, 500))
            {
                // scale bar: a 1-2-5 length (in the display unit) near 80 px
                bool inch = _unitsLabel.StartsWith("in", StringComparison.OrdinalIgnoreCase);
                double unitMm = inch ? Units.MmPerInch : 1.0;
                // Bar length is a 1-2-5 value in the display unit near 80 px; e.g. at 4 px/mm in
                // mm this is 20 mm drawn as 80 px.
                double len = NiceStep(80 * _ux / _scale / unitMm);
                float px = (float)(len * unitMm * _scale);
                // The bar is left off when it would be 4 px or less, or half the width or more.
                if (px > 4 && px < Width / 2f)
                {
                    float y = Height - pad - 4 * _ux, x = pad;
                    using (var pen = new Pen(Theme.TextMutedC, Math.Max(1f, 1.5f * _ux)))
                    {
                        g.DrawLine(pen, x, y, x + px, y);
                        g.DrawLine(pen, x, y - 4 * _ux, x, y);
                        g.DrawLine(pen, x + px, y - 4 * _ux, x + px, y);
                    }
                    string lbl = len.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " " + _unitsLabel;
                    var sz = Tx.Measure(g, lbl, small);
                    Tx.Draw(g, lbl, small, Theme.TextMutedC, x + px + 6 * _ux, y - sz.Height / 2 - 2 * _ux);
                }
                // WCS name and units when a WCS is set, units alone otherwise.
                string tag = _wcsLabel.Length > 0 ? _wcsLabel + " · " + _unitsLabel.ToUpperInvariant() : _unitsLabel.ToUpperInvariant();
                var ts = Tx.Measure(g, tag, small, 1f * _ux);
                Tx.Draw(g, tag, small, Theme.TextLabel, Width - pad - ts.Width, Height - pad - ts.Height, 1f * _ux);
                if (_perspective)
                    Tx.Draw(g, "PERSP", small, Theme.TextMutedC, Width - pad - Tx.Measure(g, "PERSP", small, 1f * _ux).Width, Height - pad - 2.2f * ts.Height, 1f * _ux);

                // Scrub mode shows a boxed tag in the top-left corner.
                if (_windScrub)
                {
                    string w = "WIND · SCRUB";
                    var ws = Tx.Measure(g, w, mid, 1.5f * _ux);
                    var r = new RectangleF(pad, pad, ws.Width + 16 * _ux, ws.Height + 8 * _ux);
                    using (var b = new SolidBrush(Theme.PauseBg)) g.FillRectangle(b, r);
                    using (var p = new Pen(Theme.AmberDim)) g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
                    Tx.Draw(g, w, mid, Theme.PauseText, r.X + 8 * _ux, r.Y + 4 * _ux, 1.5f * _ux);
                }

                // The placeholder shows only when there is no path, overlay, solid or glow and no
                // error.
                if (_segs.Length == 0 && _overlay.Length == 0 && !HasStudioContent && _previewError == null)
                    Tx.DrawIn(g, "NO TOOLPATH", mid, Theme.TextFaint, new RectangleF(0, 0, Width, Height), HAlign.Center, 2f * _ux);

                if (_previewError != null)
                {
                    // The error box is at most 520 px wide (scaled), sits 12 % down and is as tall
                    // as the wrapped text plus padding.
                    float w = Math.Min(Width - 2 * pad, 520 * _ux);
                    var layout = new RectangleF(0, 0, w - 24 * _ux, Height);
                    var sz = g.MeasureString(_previewError, small, layout.Size, StringFormat.GenericDefault);
                    var box = new RectangleF((Width - w) / 2, Height * 0.12f, w, sz.Height + 20 * _ux);
                    using (var b = new SolidBrush(Theme.Over(Bg, Theme.Red, 0.14))) g.FillRectangle(b, box);
                    using (var p = new Pen(Theme.Over(Bg, Theme.Red, 0.6))) g.DrawRectangle(p, box.X, box.Y, box.Width, box.Height);
                    using (var b = new SolidBrush(Theme.RedSoft))
                        g.DrawString(_previewError, small, b, new RectangleF(box.X + 12 * _ux, box.Y + 10 * _ux, w - 24 * _ux, sz.Height + 4), StringFormat.GenericDefault);
                }
            }
        }

        // ======================================================================
        // Studio layers: body solids, picked-loop glows, side markers
        // ======================================================================

        /// <summary>A Studio body as an extrusion: its rings (outline and holes, scene XY) from Z0 up to Z1.</summary>
        public class BodySolid
        {
            /// <summary>
            /// Bottom and top heights of the extrusion; equal values make a flat body with no
            /// walls.
            /// </summary>
            public double Z0, Z1;
            public bool Selected;
            /// <summary>The body's id.</summary>
            public string Tag;
            /// <summary>
            /// Outline and hole rings in scene XY; FillRings relies on the even-odd rule to leave
            /// holes open.
            /// </summary>
            public readonly List<List<Pt>> Rings = new List<List<Pt>>();
        }

        /// <summary>A contour's cut-side marker: anchor (X, Y, Z), cut direction (DX, DY) and the
        /// side normal (SX, SY); Both marks a cut on the line.</summary>
        public class SideMarker
        {
            /// <summary>
            /// DX, DY and SX, SY are scaled by fixed screen lengths when drawn, so unit vectors
            /// give the intended sizes.
            /// </summary>
            public double X, Y, Z, DX, DY, SX, SY;
            public bool Both;
        }

        /// <summary>A picked loop shown glowing at height Z; Fill shades its inside (pocket-type ops).</summary>
        public class PickGlow
        {
            public List<Pt> Ring;
            public double Z;
            public bool Fill;
        }

        /// <summary>
        /// Each setter replaces its list whole; null becomes an empty list.
        /// </summary>
        private List<BodySolid> _solids = new List<BodySolid>();
        private List<PickGlow> _glows = new List<PickGlow>();
        private List<SideMarker> _markers = new List<SideMarker>();

        public void SetSolids(List<BodySolid> solids)
        {
            _solids = solids ?? new List<BodySolid>();
            Dirty();
        }

        public void SetPickHighlight(List<PickGlow> glows)
        {
            _glows = glows ?? new List<PickGlow>();
            Dirty();
        }

        public void SetSideMarkers(List<SideMarker> markers)
        {
            _markers = markers ?? new List<SideMarker>();
            Dirty();
        }

        /// <summary>
        /// Side markers alone do not count as content, so they do not hide the placeholder.
        /// </summary>
        private bool HasStudioContent => _solids.Count > 0 || _glows.Count > 0;

        private bool VisitStudioPoints(Action<V3> visit)
        {
            bool any = false;
            foreach (var b in _solids)
                foreach (var ring in b.Rings)
                    foreach (var p in ring) { visit(new V3(p.X, p.Y, b.Z0)); visit(new V3(p.X, p.Y, b.Z1)); any = true; }
            foreach (var gl in _glows)
                if (gl.Ring != null)
                    foreach (var p in gl.Ring) { visit(new V3(p.X, p.Y, gl.Z)); any = true; }
            return any;
        }

        private double Depth(double x, double y, double z)
        {
            double cx, cy, cz;
            ToCam(new V3(x, y, z), out cx, out cy, out cz);
            // Camera-space z: larger values lie nearer the eye.
            return cz;
        }

        private PointF[] RingAt(List<Pt> ring, double z)
        {
            var pts = new PointF[ring.Count];
            for (int i = 0; i < ring.Count; i++)
                if (!ToScreen(new V3(ring[i].X, ring[i].Y, z), out pts[i])) return null;
            return pts;
        }

        /// <summary>Solids (back to front, walls shaded by how squarely they face the eye), their
        /// outline vectors, then the pick glows.</summary>
        private void DrawStudioUnder(Graphics g)
        {
            var order = new List<BodySolid>(_solids);
            var depth = new Dictionary<BodySolid, double>();
            foreach (var b in order)
            {
                double sx = 0, sy = 0; int n = 0;
                foreach (var r in b.Rings) foreach (var p in r) { sx += p.X; sy += p.Y; n++; }
                // Each body's depth is that of its ring points' average at mid height; a body
                // without points gets 0.
                depth[b] = n > 0 ? Depth(sx / n, sy / n, (b.Z0 + b.Z1) / 2) : 0;
            }
            // Ascending depth draws the farthest bodies first.
            order.Sort((a, c) => depth[a].CompareTo(depth[c]));
            // The camera is above the work when tilt is at most 90°, so the top face (Z1) is the
            // near one.
            bool fromAbove = _ct >= 0;
            foreach (var b in order)
            {
                Color body = b.Selected ? Theme.Over(Theme.BgControl, Theme.Amber, 0.3) : Theme.Over(Theme.BgControl, Theme.TextSecondary, 0.2);
                if (_showSolids) DrawSolid(g, b, body, fromAbove);
                if (_showVectors)
                    using (var pen = new Pen(b.Selected ? Theme.Amber : Theme.TextMutedC, Math.Max(1f, 1.2f * _ux)))
                        foreach (var ring in b.Rings)
                        {
                            if (ring.Count < 2) continue;
                            // Over a solid only the near face's outline shows; the far one is behind it.
                            var near = RingAt(ring, fromAbove ? b.Z1 : b.Z0);
                            if (near != null) g.DrawPolygon(pen, near);
                            // The far outline is drawn only when solids are hidden, as a
                            // wireframe.
                            if (b.Z1 != b.Z0 && !_showSolids)
                            {
                                var far = RingAt(ring, fromAbove ? b.Z0 : b.Z1);
                                if (far != null) g.DrawPolygon(pen, far);
                            }
                        }
            }
            // Glows are drawn after all bodies so they are never covered by them.
            foreach (var gl in _glows)
            {
                if (gl.Ring == null || gl.Ring.Count < 2) continue;
                var pts = RingAt(gl.Ring, gl.Z);
                if (pts == null) continue;
                // Pocket-style glows get a faint fill under the halo and line.
                if (gl.Fill)
                    using (var br = new SolidBrush(Theme.Alpha(Theme.Amber, 0.18))) g.FillPolygon(br, pts);
                using (var halo = new Pen(Theme.Alpha(Theme.Amber, 0.3), 7f * _ux) { LineJoin = LineJoin.Round })
                    g.DrawPolygon(halo, pts);
                using (var pen = new Pen(Theme.AmberBright, Math.Max(1.5f, 2f * _ux)) { LineJoin = LineJoin.Round })
                    g.DrawPolygon(pen, pts);
            }
        }

        private void DrawSolid(Graphics g, BodySolid b, Color body, bool fromAbove)
        {
            // the face turned away is drawn first and covered by the walls and the near face
            double farZ = fromAbove ? b.Z0 : b.Z1, nearZ = fromAbove ? b.Z1 : b.Z0;
            // The face turned away is filled dimmer (0.6 of the body colour).
            FillRings(g, b.Rings, farZ, Theme.Over(Theme.BgPanelDeep, body, 0.6));
            if (b.Z1 != b.Z0)
            {
                var walls = new List<KeyValuePair<double, PointF[]>>();
                var shade = new List<double>();
                foreach (var ring in b.Rings)
                    for (int i = 0; ring.Count >= 2 && i < ring.Count; i++)
                    {
                        Pt p = ring[i], q = ring[(i + 1) % ring.Count];
                        // Zero-length edges are skipped, which also keeps el above zero in the
                        // shading below.
                        if (Math.Abs(p.X - q.X) + Math.Abs(p.Y - q.Y) < 1e-9) continue;
                        PointF a0, a1, b0, b1;
                        if (!ToScreen(new V3(p.X, p.Y, b.Z0), out a0) || !ToScreen(new V3(q.X, q.Y, b.Z0), out b0) ||
                            !ToScreen(new V3(q.X, q.Y, b.Z1), out b1) || !ToScreen(new V3(p.X, p.Y, b.Z1), out a1)) continue;
                        // Each wall is keyed by the depth of its centre for sorting far to near.
                        walls.Add(new KeyValuePair<double, PointF[]>(
                            Depth((p.X + q.X) / 2, (p.Y + q.Y) / 2, (b.Z0 + b.Z1) / 2), new[] { a0, b0, b1, a1 }));
                        // how squarely the wall faces the eye: |normal · view|
                        double ex = q.X - p.X, ey = q.Y - p.Y, el = Math.Sqrt(ex * ex + ey * ey);
                        // Horizontal normal of the edge; the absolute value makes ring direction
                        // irrelevant, so shade runs from 0 edge-on to 1 face-on.
                        shade.Add(Math.Abs(Facing(new V3(ey / el, -ex / el, 0))));
                    }
                var idx = new List<int>();
                for (int i = 0; i < walls.Count; i++) idx.Add(i);
                // Sorting indices keeps each wall paired with its shade.
                idx.Sort((x, y) => walls[x].Key.CompareTo(walls[y].Key));
                foreach (int i in idx)
                    using (var br = new SolidBrush(Theme.Over(Theme.BgPanelDeep, body, 0.35 + 0.45 * shade[i])))
                        g.FillPolygon(br, walls[i].Value);
            }
            // Near face brightness rises with |cos tilt|: 0.8 in a side view, 1.0 straight from
            // above or below.
            FillRings(g, b.Rings, nearZ, Theme.Over(Theme.BgPanelDeep, body, 0.8 + 0.2 * Math.Abs(_ct)));
        }

        /// <summary>One face: every ring at height z filled together, so holes stay open.</summary>
        private void FillRings(Graphics g, List<List<Pt>> rings, double z, Color c)
        {
            // Alternate fill leaves areas inside an even number of rings unfilled, so holes stay
            // open.
            using (var path = new GraphicsPath(FillMode.Alternate))
            {
                foreach (var ring in rings)
                {
                    // Rings of fewer than three points cannot enclose anything and are skipped.
                    if (ring.Count < 3) continue;
                    var pts = RingAt(ring, z);
                    if (pts != null) path.AddPolygon(pts);
                }
                using (var br = new SolidBrush(c)) g.FillPath(br, path);
            }
        }

        /// <summary>Side markers: an arrow along the cut direction and a tick (with the tool's
        /// circle) on the cut side, or on both sides for a cut on the line.</summary>
        private void DrawStudioOver(Graphics g)
        {
            if (_markers.Count == 0) return;
            // Arrow 22 px and tick 12 px (scaled), turned into mm at the current scale so markers
            // keep their screen size.
            double len = 22 * _ux / _scale, tick = 12 * _ux / _scale;
            using (var pen = new Pen(Theme.AmberBright, Math.Max(1.5f, 2f * _ux)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (var br = new SolidBrush(Theme.AmberBright))
                foreach (var m in _markers)
                {
                    PointF o, e;
                    if (!ToScreen(new V3(m.X, m.Y, m.Z), out o) || !ToScreen(new V3(m.X + m.DX * len, m.Y + m.DY * len, m.Z), out e)) continue;
                    g.DrawLine(pen, o, e);
                    float dx = e.X - o.X, dy = e.Y - o.Y, dl = (float)Math.Sqrt(dx * dx + dy * dy);
                    // The arrowhead needs a visible shaft; a cut direction pointing at the eye
                    // projects to almost nothing and gets no head.
                    if (dl > 0.5f)
                    {
                        float ux = dx / dl, uy = dy / dl, h = 6 * _ux;
                        g.FillPolygon(br, new[]
                        {
                            new PointF(e.X + ux * h * 0.6f, e.Y + uy * h * 0.6f),
                            new PointF(e.X - ux * h - uy * h * 0.7f, e.Y - uy * h + ux * h * 0.7f),
                            new PointF(e.X - ux * h + uy * h * 0.7f, e.Y - uy * h - ux * h * 0.7f),
                        });
                    }
                    // Both draws a tick on each side of the anchor; otherwise only on the side
                    // normal's side.
                    foreach (int sgn in m.Both ? new[] { 1, -1 } : new[] { 1 })
                    {
                        PointF t;
                        if (!ToScreen(new V3(m.X + m.SX * tick * sgn, m.Y + m.SY * tick * sgn, m.Z), out t)) continue;
                        g.DrawLine(pen, o, t);
                        float r = 3.5f * _ux;
                        // The small circle at the tick's end stands for the tool.
                        g.DrawEllipse(pen, t.X - r, t.Y - r, 2 * r, 2 * r);
                    }
                }
        }
    }
}
