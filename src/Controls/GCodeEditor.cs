/*
 * Holds a program as a list of lines with no line-break characters and edits it through one
 * Replace routine that all edits, undos and redos use. It paints the program itself with a gutter,
 * selection, comment colouring, an execution marker and a slim scroll bar. Keyboard, mouse and
 * clipboard input turn into DoEdit calls, which push each change onto the undo stack as an Edit
 * stamped with a version number; Modified compares the current version with the saved one. Caret,
 * anchor, top line and left column are shared state that AfterChange, ScrollToCaret and ClampTop
 * keep inside the text and the view after each change. Font metrics are measured lazily, so layout
 * helpers call EnsureFont before using the character width or line height.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// The program editor: a self-drawn monospace text view with a line-number gutter, comment
    /// colouring, a caret line, an execution-line marker and its own undo/redo. Lines count from
    /// 0 (the gutter shows them from 1). Setting <see cref="ProgramText"/> loads a program: it
    /// clears the history and the modified state; <see cref="MarkSaved"/> records the saved state,
    /// and undoing back to it clears <see cref="Modified"/> again.
    /// </summary>
    public class GCodeEditor : Control
    {
        /// <summary>
        /// A 0-based line index and a column within that line; CompareTo orders by line, then
        /// column, so (2,0) comes after (1,99).
        /// </summary>
        private struct Pos
        {
            public int Line, Col;
            public Pos(int line, int col) { Line = line; Col = col; }
            public int CompareTo(Pos o) { return Line != o.Line ? Line.CompareTo(o.Line) : Col.CompareTo(o.Col); }
        }

        /// <summary>One undoable change: the text Removed at Start was replaced by Inserted.</summary>
        private sealed class Edit
        {
            /// <summary>
            /// Start is where both texts begin: undo replaces Inserted, which ends at EndOf(Start,
            /// Inserted), with Removed, and redo does the reverse.
            /// </summary>
            public Pos Start;
            public string Removed, Inserted;
            /// <summary>
            /// The caret before the edit, restored on undo; for merged typing it stays the caret
            /// from before the first character.
            /// </summary>
            public Pos CaretBefore;
            /// <summary>
            /// The version the text has after this edit; undo sets _version to the version of the
            /// edit below it, so undoing back to a saved state clears Modified.
            /// </summary>
            public int Version;
            /// <summary>
            /// Set for typed characters only; only such a step can absorb the next keystroke.
            /// </summary>
            public bool Typing;
        }

        private readonly List<string> _lines = new List<string> { "" };
        /// <summary>
        /// The line ending used when reading ProgramText and when copying to the clipboard, taken
        /// from the loaded text.
        /// </summary>
        private string _newline = "\r\n";
        /// <summary>
        /// The selection runs between _anchor and _caret, in either order; when they are equal
        /// there is no selection.
        /// </summary>
        private Pos _caret, _anchor;
        private int _topLine, _leftCol;
        /// <summary>
        /// -1 means no execution marker.
        /// </summary>
        private int _execLine = -1;

        private readonly List<Edit> _undo = new List<Edit>();
        private readonly List<Edit> _redo = new List<Edit>();
        /// <summary>
        /// _version is the current text's version, _baseVersion the one at load (what undo returns
        /// to once the stack is empty) and _savedVersion the last saved one; _nextVersion only
        /// grows, so each load and each new edit gets an unused number. Example: a load gives 1,
        /// typing "G" gives 2, MarkSaved saves 2, typing "X" starts step 3, and undo returns to 2,
        /// so Modified is false.
        /// </summary>
        private int _version, _baseVersion, _savedVersion, _nextVersion;
        /// <summary>
        /// When set, the next typed character starts a new undo step; caret moves, clicks, undo,
        /// redo, line breaks and non-typing edits all set it.
        /// </summary>
        private bool _mergeBreak;

        private float _ux = 1f;
        private Font _font;
        /// <summary>
        /// _charW and _lineH are rough values until EnsureFont measures the real font; the _fontPx
        /// of -1 forces the first measurement.
        /// </summary>
        private float _fontPx = -1, _charW = 8, _lineH = 18;
        /// <summary>
        /// _mouseSel is on while the left button drags a selection, _barDrag while it drags the
        /// scroll thumb; OnMouseUp clears both.
        /// </summary>
        private bool _mouseSel, _barDrag;
        /// <summary>
        /// Mouse y and thumb top when a thumb drag starts; the thumb then follows the mouse's
        /// offset from that grab point.
        /// </summary>
        private int _barGrabY, _barGrabTop;

        public GCodeEditor()
        {
            // All painting is done by the control, double-buffered; Selectable lets it take focus
            // and receive keys.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.EditorBg;
            Cursor = Cursors.IBeam;
        }

        /// <summary>Dpi factor (1.0 at 96 dpi); the text is 15 px at 1.0.</summary>
        public float Ux { get => _ux; set { if (Math.Abs(_ux - value) > .001f) { _ux = value; Invalidate(); } } }

        /// <summary>The whole program text. Setting it loads a new program: caret to the top,
        /// history cleared, not modified. The line ending found in the text is kept for reading
        /// it back.</summary>
        public string ProgramText
        {
            // The lines are rejoined with the detected line ending. Example: text using only '\n'
            // reads back with '\n', and text containing any \r\n reads back with \r\n everywhere.
            get { return string.Join(_newline, _lines); }
            set
            {
                string t = value ?? "";
                // Any \r\n wins, then a bare \n; otherwise (a single line or a text with bare \r
                // only) \r\n is used.
                _newline = t.Contains("\r\n") ? "\r\n" : t.Contains("\n") ? "\n" : "\r\n";
                _lines.Clear();
                // After normalizing, a text ending in a break splits into a trailing empty line,
                // and an empty text gives one empty line, so _lines is never empty.
                _lines.AddRange(Normalize(t).Split('\n'));
                _caret = _anchor = new Pos(0, 0);
                _topLine = 0; _leftCol = 0;
                _undo.Clear(); _redo.Clear();
                // All three versions share one fresh number, so Modified is false and undo cannot
                // go back past the load.
                _version = _baseVersion = _savedVersion = ++_nextVersion;
                _mergeBreak = true;
                Invalidate();
            }
        }

        /// <summary>Number of lines shown (a final line break starts an empty last line).</summary>
        public int LineCount => _lines.Count;

        /// <summary>The caret's line, from 0.</summary>
        public int CurrentLine => _caret.Line;

        /// <summary>True when the text differs from the last load or save.</summary>
        public bool Modified => _version != _savedVersion;

        /// <summary>Records the present text as saved.</summary>
        public void MarkSaved()
        {
            _savedVersion = _version;
            // The next keystroke starts a new undo step, so undo can come back to this state.
            _mergeBreak = true;
        }

        /// <summary>Marks the line the machine is executing (from 0) and scrolls it into view.</summary>
        public void SetExecutionLine(int line)
        {
            // An index outside the program removes the marker instead of throwing.
            if (line < 0 || line >= _lines.Count) { ClearExecutionLine(); return; }
            // Repeated calls for the same line neither scroll nor repaint.
            if (line == _execLine) return;
            _execLine = line;
            int vis = VisibleLines;
            // The running line is kept in the upper third so the coming lines stay readable.
            if (line < _topLine || line >= _topLine + vis) _topLine = Math.Max(0, line - vis / 3);
            // Near the end of the program ClampTop keeps the top from going past the last full
            // page.
            ClampTop();
            Invalidate();
        }

        /// <summary>Removes the execution-line marker.</summary>
        public void ClearExecutionLine()
        {
            if (_execLine < 0) return;
            _execLine = -1;
            Invalidate();
        }

        public void Undo()
        {
            if (_undo.Count == 0) return;
            var e = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            // Inserted currently sits at Start and ends at EndOf(Start, Inserted); putting Removed
            // back there restores the text from before the edit.
            Replace(e.Start, EndOf(e.Start, e.Inserted), e.Removed);
            _redo.Add(e);
            // The version becomes that of the edit now on top, or the load version when the stack
            // is empty.
            _version = _undo.Count > 0 ? _undo[_undo.Count - 1].Version : _baseVersion;
            // The selection collapses to where the caret was before the edit.
            _caret = _anchor = e.CaretBefore;
            _mergeBreak = true;
            AfterChange();
        }

        public void Redo()
        {
            if (_redo.Count == 0) return;
            var e = _redo[_redo.Count - 1];
            _redo.RemoveAt(_redo.Count - 1);
            // Before a redo, Removed sits at Start, so the range to replace ends at EndOf(Start,
            // Removed); the caret then goes to the end of the reinserted text.
            Pos end = Replace(e.Start, EndOf(e.Start, e.Removed), e.Inserted);
            _undo.Add(e);
            _version = e.Version;
            _caret = _anchor = end;
            _mergeBreak = true;
            AfterChange();
        }

        // ---------------- text model ----------------

        private static string Normalize(string t)
        {
            // \r\n is replaced first so it becomes one '\n' rather than two; a lone '\r' becomes a
            // break as well.
            return t.Replace("\r\n", "\n").Replace('\r', '\n');
        }

        /// <summary>
        /// Returns the text from a to b (a ≤ b) with '\n' between lines. Example: a=(0,2) and
        /// b=(1,1) on the lines "G01" and "X5" give "1\nX".
        /// </summary>
        private string GetRange(Pos a, Pos b)
        {
            if (a.Line == b.Line) return _lines[a.Line].Substring(a.Col, b.Col - a.Col);
            var sb = new StringBuilder();
            sb.Append(_lines[a.Line].Substring(a.Col));
            for (int i = a.Line + 1; i < b.Line; i++) sb.Append('\n').Append(_lines[i]);
            sb.Append('\n').Append(_lines[b.Line].Substring(0, b.Col));
            return sb.ToString();
        }

        /// <summary>Where text inserted at start ends.</summary>
        private static Pos EndOf(Pos start, string text)
        {
            // Without a break, the end is on the same line, Length columns further on. Otherwise
            // it is as many lines down as there are breaks, at the length of the text after the
            // last one. Example: start (3,5) with "ab\ncd" ends at (4,2).
            int nl = text.LastIndexOf('\n');
            if (nl < 0) return new Pos(start.Line, start.Col + text.Length);
            int count = 0;
            foreach (char ch in text) if (ch == '\n') count++;
            return new Pos(start.Line + count, text.Length - nl - 1);
        }

        /// <summary>Replaces the text between a and b (a ≤ b) and returns the end of the new text.</summary>
        private Pos Replace(Pos a, Pos b, string text)
        {
            // Keeps the parts of the first and last lines that lie outside the range, joins them
            // around the new text and splits the result into lines again.
            string prefix = _lines[a.Line].Substring(0, a.Col);
            string suffix = _lines[b.Line].Substring(b.Col);
            string[] parts = (prefix + text + suffix).Split('\n');
            // Lines a.Line through b.Line are swapped for the split result, which may have more or
            // fewer lines.
            _lines.RemoveRange(a.Line, b.Line - a.Line + 1);
            _lines.InsertRange(a.Line, parts);
            // A marker past the end of a shortened program is dropped.
            if (_execLine >= _lines.Count) _execLine = -1;
            int last = a.Line + parts.Length - 1;
            // The end column is the last part's length minus the kept suffix. Example: replacing
            // (0,1)-(0,3) of "G01X" with "2" gives "G2X" with suffix "X", so the end is (0,2).
            return new Pos(last, parts[parts.Length - 1].Length - suffix.Length);
        }

        /// <summary>An undoable change between a and b; consecutive typed characters on one line
        /// join one undo step.</summary>
        private void DoEdit(Pos a, Pos b, string text, bool typing)
        {
            // The endpoints may arrive in either order and are swapped so that a ≤ b.
            if (b.CompareTo(a) < 0) { var t = a; a = b; b = t; }
            string removed = GetRange(a, b);
            // When nothing is removed and nothing is inserted, there is no undo step and no
            // version change.
            if (removed.Length == 0 && text.Length == 0) return;
            // Captured before Replace moves anything, so undo can restore it.
            Pos caretBefore = _caret;
            Pos end = Replace(a, b, text);
            // Any new edit discards the redo stack.
            _redo.Clear();
            Edit top = _undo.Count > 0 ? _undo[_undo.Count - 1] : null;
            // A typed character joins the top step only if no break was requested, the top step is
            // pure typing, this edit removes nothing and adds no line break, and it starts exactly
            // where the top step's text ends. Example: typing "G", "0", "1" makes one step
            // inserting "G01", while a click in between starts a second step.
            bool merge = typing && !_mergeBreak && top != null && top.Typing && removed.Length == 0
                         && top.Removed.Length == 0 && text.IndexOf('\n') < 0
                         && EndOf(top.Start, top.Inserted).CompareTo(a) == 0;
            // A merged keystroke keeps the step's version number; MarkSaved sets _mergeBreak, so
            // no keystroke merges into a step whose version was saved.
            if (merge) top.Inserted += text;
            else
            {
                _version = ++_nextVersion;
                _undo.Add(new Edit { Start = a, Removed = removed, Inserted = text, CaretBefore = caretBefore, Version = _version, Typing = typing });
            }
            // After a non-typing edit or a line break, the next keystroke starts a new step.
            _mergeBreak = !typing || text.IndexOf('\n') >= 0;
            _caret = _anchor = end;
            AfterChange();
        }

        private void AfterChange()
        {
            // Clamping keeps caret and anchor inside the text after lines were removed.
            ClampPos(ref _caret); ClampPos(ref _anchor);
            ScrollToCaret();
            Invalidate();
        }

        /// <summary>
        /// Moves a position to the nearest valid one: the line is limited to 0..Count-1 and the
        /// column to 0..line length.
        /// </summary>
        private void ClampPos(ref Pos p)
        {
            p.Line = Math.Max(0, Math.Min(_lines.Count - 1, p.Line));
            p.Col = Math.Max(0, Math.Min(_lines[p.Line].Length, p.Col));
        }

        private bool HasSelection => _caret.CompareTo(_anchor) != 0;
        /// <summary>
        /// The selection ends in text order, whichever of caret and anchor comes first.
        /// </summary>
        private Pos SelStart => _caret.CompareTo(_anchor) < 0 ? _caret : _anchor;
        private Pos SelEnd => _caret.CompareTo(_anchor) < 0 ? _anchor : _caret;

        private void InsertText(string text, bool typing)
        {
            // Typed or pasted text replaces the selection, or is inserted at the caret when there
            // is none; normalizing keeps '\r' out of _lines.
            DoEdit(SelStart, SelEnd, Normalize(text), typing);
        }

        // ---------------- layout ----------------

        private void EnsureFont(Graphics g)
        {
            // The font is rebuilt only when the scaled 15 px size changes by 0.1 px or more.
            // Example: _ux 1.5 gives 22.5 px.
            float px = 15f * _ux;
            if (_font != null && Math.Abs(_fontPx - px) < .1f) return;
            _font?.Dispose();
            // Theme.MinTextPx sets a floor on the actual size; _fontPx keeps the requested size,
            // so the check above still matches next time.
            _font = new Font(FontFamily.GenericMonospace, Math.Max(Theme.MinTextPx, px), FontStyle.Regular, GraphicsUnit.Pixel);
            _fontPx = px;
            // Character width is the average over ten wide glyphs and never falls below 1 px, so
            // dividing by it is always possible.
            _charW = Math.Max(1f, g.MeasureString("MMMMMMMMMM", _font, PointF.Empty, Tx.Fmt).Width / 10f);
            // Row height is the font height plus 25 %, rounded up.
            _lineH = (float)Math.Ceiling(_font.GetHeight(g) * 1.25f);
        }

        /// <summary>
        /// Used outside painting: it measures with the Graphics of a throwaway 1×1 bitmap.
        /// </summary>
        private void EnsureFont()
        {
            if (_font != null && Math.Abs(_fontPx - 15f * _ux) < .1f) return;
            using (var bmp = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(bmp)) EnsureFont(g);
        }

        /// <summary>
        /// The number of whole rows that fit the height, at least 1; the font is measured first so
        /// _lineH is current.
        /// </summary>
        private int VisibleLines { get { EnsureFont(); return Math.Max(1, (int)(Height / _lineH)); } }
        /// <summary>
        /// Width of the scroll strip: 10 px scaled, but at least 6.
        /// </summary>
        private int BarW => Math.Max(6, (int)(10 * _ux + 0.5f));

        private float GutterW
        {
            get
            {
                // Room for at least three digits plus two characters of spacing. Example: 1234
                // lines need 4 digits, so the gutter is 6 × _charW wide.
                int digits = Math.Max(3, _lines.Count.ToString().Length);
                return (float)Math.Ceiling((digits + 2) * _charW);
            }
        }

        /// <summary>
        /// Text starts 6 px (scaled) right of the gutter.
        /// </summary>
        private float TextLeft => GutterW + 6 * _ux;

        private void ClampTop()
        {
            // Limits the top to 0 through (line count minus one page); with fewer lines than a
            // page it is 0.
            _topLine = Math.Max(0, Math.Min(Math.Max(0, _lines.Count - VisibleLines), _topLine));
        }

        private void ScrollToCaret()
        {
            int vis = VisibleLines;
            // Scrolls just far enough to bring the caret's line to the top or bottom edge of the
            // view.
            if (_caret.Line < _topLine) _topLine = _caret.Line;
            else if (_caret.Line >= _topLine + vis) _topLine = _caret.Line - vis + 1;
            ClampTop();
            // Counts the columns that fit between the text start and the scroll strip, holding one
            // back; the view shifts sideways only when the caret leaves that span.
            int cols = Math.Max(1, (int)((Width - BarW - TextLeft) / _charW) - 1);
            if (_caret.Col < _leftCol) _leftCol = _caret.Col;
            else if (_caret.Col > _leftCol + cols) _leftCol = _caret.Col - cols;
        }

        private Pos PosAt(Point p)
        {
            EnsureFont();
            // The row comes from y, rounded down, and the column from x, rounded to the nearest,
            // so a click past a character's middle lands after it; both are clamped into the text.
            int line = _topLine + (int)Math.Floor(p.Y / _lineH);
            line = Math.Max(0, Math.Min(_lines.Count - 1, line));
            int col = _leftCol + (int)Math.Round((p.X - TextLeft) / _charW);
            col = Math.Max(0, Math.Min(_lines[line].Length, col));
            return new Pos(line, col);
        }

        private Rectangle ThumbRect()
        {
            int vis = VisibleLines;
            if (_lines.Count <= vis || Height <= 0) return Rectangle.Empty;
            int h = Math.Max((int)(24 * _ux), Height * vis / _lines.Count);
            int room = Height - h;
            int maxTop = _lines.Count - vis;
            // The long multiplication keeps room × _topLine from overflowing on very long
            // programs.
            int y = maxTop > 0 ? (int)((long)room * _topLine / maxTop) : 0;
            return new Rectangle(Width - BarW, y, BarW, h);
        }

        // ---------------- input ----------------

        protected override bool IsInputKey(Keys keyData)
        {
            // Arrow, paging, Enter, Backspace and Delete keys are claimed so focus navigation does
            // not take them from the editor.
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down:
                case Keys.Home: case Keys.End: case Keys.PageUp: case Keys.PageDown:
                case Keys.Enter: case Keys.Back: case Keys.Delete:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // A KeyDown handler that already set Handled takes precedence.
            if (e.Handled) return;
            bool shift = e.Shift, ctrl = e.Control;
            // Works on a copy of the caret, which is clamped and committed only if the key moves
            // it.
            Pos c = _caret;
            bool move = true;
            switch (e.KeyCode)
            {
                case Keys.Left:
                    // With a selection and no Shift, Left collapses to the selection start;
                    // otherwise it moves back one column or to the end of the previous line.
                    if (HasSelection && !shift) c = SelStart;
                    else if (c.Col > 0) c.Col--;
                    else if (c.Line > 0) { c.Line--; c.Col = _lines[c.Line].Length; }
                    break;
                case Keys.Right:
                    // With a selection and no Shift, Right collapses to the selection end;
                    // otherwise it moves forward one column or to the start of the next line.
                    if (HasSelection && !shift) c = SelEnd;
                    else if (c.Col < _lines[c.Line].Length) c.Col++;
                    else if (c.Line < _lines.Count - 1) { c.Line++; c.Col = 0; }
                    break;
                // Up and Down keep the column, and ClampPos later shortens it to the target line's
                // length.
                case Keys.Up: c.Line--; break;
                case Keys.Down: c.Line++; break;
                // Paging moves one line less than a page, so one line stays in view.
                case Keys.PageUp: c.Line -= VisibleLines - 1; break;
                case Keys.PageDown: c.Line += VisibleLines - 1; break;
                case Keys.Home: if (ctrl) c.Line = 0; c.Col = 0; break;
                case Keys.End: if (ctrl) c.Line = _lines.Count - 1; c.Col = int.MaxValue; break;
                default: move = false; break;
            }
            if (move)
            {
                ClampPos(ref c);
                _caret = c;
                // With Shift the anchor stays put, which extends the selection.
                if (!shift) _anchor = c;
                _mergeBreak = true;
                ScrollToCaret();
                Invalidate();
                e.Handled = true;
                return;
            }
            // A Ctrl combination either matches below or returns without editing; it never reaches
            // the plain-key handling.
            if (ctrl)
            {
                switch (e.KeyCode)
                {
                    // Ctrl+Shift+Z and Ctrl+Y both redo.
                    case Keys.Z: if (shift) Redo(); else Undo(); e.Handled = true; return;
                    case Keys.Y: Redo(); e.Handled = true; return;
                    case Keys.A:
                        _anchor = new Pos(0, 0);
                        // Select all: the anchor goes to the start and the caret after the last
                        // character.
                        _caret = new Pos(_lines.Count - 1, _lines[_lines.Count - 1].Length);
                        Invalidate(); e.Handled = true; return;
                    case Keys.C: case Keys.X:
                        if (HasSelection)
                        {
                            // The copied text uses the program's line ending; clipboard exceptions
                            // are ignored.
                            try { Clipboard.SetText(GetRange(SelStart, SelEnd).Replace("\n", _newline)); } catch { }
                            // Cut removes the selection as a separate non-typing undo step.
                            if (e.KeyCode == Keys.X) InsertText("", false);
                        }
                        e.Handled = true; return;
                    case Keys.V:
                        string clip = null;
                        // Only non-empty text is pasted, and it becomes one undo step.
                        try { if (Clipboard.ContainsText()) clip = Clipboard.GetText(); } catch { }
                        if (!string.IsNullOrEmpty(clip)) InsertText(clip, false);
                        e.Handled = true; return;
                }
                return;
            }
            switch (e.KeyCode)
            {
                case Keys.Enter:
                    // A line break replaces any selection and ends typing merges; SuppressKeyPress
                    // keeps the '\r' KeyPress from following.
                    InsertText("\n", false);
                    e.Handled = true; e.SuppressKeyPress = true;
                    break;
                case Keys.Back:
                    // Backspace deletes the selection; otherwise the character to the left, or at
                    // column 0 the break at the end of the previous line, joining the two lines.
                    if (HasSelection) InsertText("", false);
                    else if (_caret.Col > 0) DoEdit(new Pos(_caret.Line, _caret.Col - 1), _caret, "", false);
                    else if (_caret.Line > 0) DoEdit(new Pos(_caret.Line - 1, _lines[_caret.Line - 1].Length), _caret, "", false);
                    e.Handled = true; e.SuppressKeyPress = true;
                    break;
                case Keys.Delete:
                    // Delete removes the selection; otherwise the character under the caret, or at
                    // a line's end the following break.
                    if (HasSelection) InsertText("", false);
                    else if (_caret.Col < _lines[_caret.Line].Length) DoEdit(_caret, new Pos(_caret.Line, _caret.Col + 1), "", false);
                    else if (_caret.Line < _lines.Count - 1) DoEdit(_caret, new Pos(_caret.Line + 1, 0), "", false);
                    e.Handled = true;
                    break;
            }
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            // Control characters such as Tab, Enter and Backspace are not typed here; only
            // printable characters are.
            if (e.Handled || char.IsControl(e.KeyChar)) return;
            // With typing set, consecutive characters can join one undo step.
            InsertText(e.KeyChar.ToString(), true);
            e.Handled = true;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Any click focuses the editor so key input reaches it.
            if (!Focused) Focus();
            if (e.Button != MouseButtons.Left) return;
            // On the scroll strip, a click outside the thumb first centres the thumb on the
            // pointer; either way a drag then starts from where the thumb is.
            if (e.X >= Width - BarW)
            {
                var t = ThumbRect();
                if (!t.IsEmpty)
                {
                    if (e.Y < t.Top || e.Y >= t.Bottom) ScrollBarTo(e.Y - t.Height / 2);
                    // ThumbRect is read again because ScrollBarTo may just have moved the thumb.
                    _barDrag = true; _barGrabY = e.Y; _barGrabTop = ThumbRect().Top;
                    return;
                }
            }
            // A click in the text puts the caret at the nearest position; Shift keeps the anchor,
            // so a shift-click extends the selection.
            var p = PosAt(e.Location);
            _caret = p;
            if ((ModifierKeys & Keys.Shift) == 0) _anchor = p;
            _mouseSel = true;
            _mergeBreak = true;
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // During a thumb drag, the new top is the thumb top at grab time plus the mouse's
            // vertical travel.
            if (_barDrag) { ScrollBarTo(_barGrabTop + e.Y - _barGrabY); return; }
            if (!_mouseSel) return;
            // A selection drag moves only the caret, so the anchor stays at the press point;
            // ScrollToCaret scrolls when the pointer leaves the view.
            _caret = PosAt(e.Location);
            ScrollToCaret();
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _mouseSel = false; _barDrag = false;
        }

        private void ScrollBarTo(int thumbTop)
        {
            var t = ThumbRect();
            int room = Math.Max(1, Height - t.Height);
            int maxTop = Math.Max(0, _lines.Count - VisibleLines);
            _topLine = (int)Math.Round((double)Math.Max(0, Math.Min(room, thumbTop)) * maxTop / room);
            ClampTop();
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Three lines per wheel event in the delta's direction, whatever the delta's size.
            _topLine -= Math.Sign(e.Delta) * 3;
            ClampTop();
            Invalidate();
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        /// <summary>
        /// Losing focus ends a selection drag.
        /// </summary>
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); _mouseSel = false; Invalidate(); }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // After a resize the top may be past the last page, so ClampTop pulls it back.
            ClampTop();
        }

        protected override void Dispose(bool disposing)
        {
            // The cached font belongs to this control.
            if (disposing) _font?.Dispose();
            base.Dispose(disposing);
        }

        // ---------------- drawing ----------------

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Tx.Prep(g);
            // The font is measured with the paint Graphics before any layout value is read.
            EnsureFont(g);
            Color bg = BackColor;
            using (var b = new SolidBrush(bg)) g.FillRectangle(b, ClientRectangle);
            float gw = GutterW, tl = TextLeft;
            int textRight = Width - BarW;
            // Gutter background and its dividing line.
            using (var b = new SolidBrush(Theme.BgPanelDeep)) g.FillRectangle(b, 0, 0, gw, Height);
            using (var p = new Pen(Theme.Seam)) g.DrawLine(p, gw, 0, gw, Height);

            // One extra row so a partly visible line at the bottom still gets drawn.
            int vis = VisibleLines + 1;
            Pos s0 = SelStart, s1 = SelEnd;
            bool sel = HasSelection;
            // The saved state is restored after the loop, undoing the per-row clipping.
            var state = g.Save();
            for (int i = 0; i < vis; i++)
            {
                int ln = _topLine + i;
                if (ln >= _lines.Count) break;
                float y = i * _lineH;
                var row = new RectangleF(gw + 1, y, textRight - gw - 1, _lineH);
                // The execution marker wins over the caret-line tint: an amber wash across the row
                // and a solid amber bar at the left edge.
                if (ln == _execLine)
                {
                    using (var b = new SolidBrush(Theme.Over(bg, Theme.Amber, 0.14))) g.FillRectangle(b, row);
                    using (var b = new SolidBrush(Theme.Amber)) g.FillRectangle(b, 0, y, Math.Max(2, 3 * _ux), _lineH);
                }
                else if (ln == _caret.Line)
                    using (var b = new SolidBrush(Theme.Over(bg, Theme.TextPrimary, 0.04))) g.FillRectangle(b, row);

                // Line numbers are shown from 1 and right-aligned one character width before the
                // gutter edge.
                Color numCol = ln == _execLine ? Theme.Amber : ln == _caret.Line ? Theme.TextSecondary : Theme.TextFaint;
                string num = (ln + 1).ToString();
                SizeF ns = g.MeasureString(num, _font, PointF.Empty, Tx.Fmt);
                using (var b = new SolidBrush(numCol))
                    g.DrawString(num, _font, b, gw - _charW - ns.Width, y + (_lineH - ns.Height) / 2f, Tx.Fmt);

                // Clipping to the text area keeps scrolled text and selection out of the gutter
                // and the scroll strip.
                g.SetClip(new RectangleF(gw + 1, 0, textRight - gw - 1, Height));
                string text = _lines[ln];
                if (sel && ln >= s0.Line && ln <= s1.Line)
                {
                    // Selected columns for this row run from the start column on the first line to
                    // the end column on the last; other rows extend one column past their text to
                    // show the selected break.
                    int a = ln == s0.Line ? s0.Col : 0;
                    int z = ln == s1.Line ? s1.Col : text.Length + 1;
                    float x0 = tl + (a - _leftCol) * _charW, x1 = tl + (z - _leftCol) * _charW;
                    using (var b = new SolidBrush(Theme.Over(bg, Theme.FeedCyan, 0.28))) g.FillRectangle(b, x0, y, x1 - x0, _lineH);
                }
                DrawCodeLine(g, text, tl, y);
                g.ResetClip();
            }
            g.Restore(state);

            if (Focused)
            {
                int ci = _caret.Line - _topLine;
                // The caret is drawn only while focused, on a drawn row, and within the text area
                // horizontally.
                if (ci >= 0 && ci < vis)
                {
                    float cx = tl + (_caret.Col - _leftCol) * _charW;
                    if (cx >= gw && cx <= textRight)
                        using (var b = new SolidBrush(Theme.Amber)) g.FillRectangle(b, cx - 1, ci * _lineH + 2, Math.Max(2, 2 * _ux), _lineH - 4);
                }
            }

            // The scroll strip appears only when the program is longer than a page.
            var t = ThumbRect();
            if (!t.IsEmpty)
            {
                int w = Math.Max(3, (int)(4 * _ux + 0.5f));
                int x = Width - BarW + (BarW - w) / 2;
                using (var b = new SolidBrush(Theme.BgPanelDeep)) g.FillRectangle(b, x, 0, w, Height);
                using (var b = new SolidBrush(_barDrag ? Theme.TextMutedC : Theme.BorderCol)) g.FillRectangle(b, x, t.Top, w, t.Height);
                if (_execLine >= 0)
                {
                    // the running line's place in the whole program, on the bar
                    float my = (float)_execLine / Math.Max(1, _lines.Count - 1) * (Height - 2);
                    using (var b = new SolidBrush(Theme.Amber)) g.FillRectangle(b, Width - BarW, my, BarW, 2);
                }
            }
        }

        /// <summary>Draws one line from the horizontal scroll column: comments — "( … )" and
        /// everything after ';' — in the comment colour, the rest in the code colour.</summary>
        private void DrawCodeLine(Graphics g, string text, float left, float y)
        {
            // A line that ends at or before the scroll column draws nothing.
            if (text.Length <= _leftCol) return;
            // Text is centred vertically in the row.
            float ty = y + (_lineH - _font.GetHeight(g)) / 2f;
            int i = 0;
            while (i < text.Length)
            {
                int j;
                bool comment;
                // A ';' makes the rest of the line a comment.
                if (text[i] == ';') { j = text.Length; comment = true; }
                else if (text[i] == '(')
                {
                    // From '(' through the next ')' is a comment; an unclosed '(' runs to the end
                    // of the line.
                    int close = text.IndexOf(')', i);
                    j = close < 0 ? text.Length : close + 1;
                    comment = true;
                }
                else
                {
                    // Code runs until the next '(' or ';'.
                    j = i;
                    while (j < text.Length && text[j] != '(' && text[j] != ';') j++;
                    comment = false;
                }
                // Runs are cut at the left scroll column. Example: with _leftCol 4, a run over
                // columns 2..9 is drawn from column 4.
                int a = Math.Max(i, _leftCol);
                if (j > a)
                {
                    // Tabs are drawn as single spaces so each character keeps one column width.
                    string run = text.Substring(a, j - a).Replace('\t', ' ');
                    using (var b = new SolidBrush(comment ? Theme.GCodeComment : Theme.GCodeText))
                        g.DrawString(run, _font, b, left + (a - _leftCol) * _charW, ty, Tx.Fmt);
                }
                i = j;
            }
        }
    }
}
