/*
 * Draws a horizontal status strip of four cells, each a label over a value: tool, distance mode,
 * units and limits. Set turns the absolute and metric flags into G90/G91 and G21/G20, stores them
 * with the tool and limit state, and repaints only when something changed. OnPaint lays the cells
 * out left to right with thin separators and colours warned values amber.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorveFen.Controls {
    /// <summary>
    /// A result holder in which Fixture starts at −1 and the other fields start as null or false.
    /// </summary>
    public sealed class FixturePickResult {
        public string LoadPath;
        public bool EditOffsets;
        public int Fixture = -1;
    }

    public class ModalStrip : Control {
        private bool _warnDist;
        private bool _warnUnits;
        private string _tool = "—";
        private string _dist = "G90";
        private string _units = "G21";
        private string _lim = "OFF";
        private bool _warnLim = true;
        public float Ux = 1f;

        public ModalStrip() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public void Set(string tool, bool absMode, bool metric, string limState, bool limWarn) {
            string dist = absMode ? "G90" : "G91";
            string units = metric ? "G21" : "G20";
            // Comparing every stored field first skips the Invalidate when a caller pushes
            // unchanged state.
            if (tool == _tool && dist == _dist && units == _units && limState == _lim && (!absMode) == _warnDist && (!metric) == _warnUnits && limWarn == _warnLim) return;
            _tool = tool; _dist = dist; _units = units; _lim = limState; _warnDist = !absMode; _warnUnits = !metric; _warnLim = limWarn;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Tx.Prep(g);
            using (SolidBrush bg = new SolidBrush(Theme.BgElement)) g.FillRectangle(bg, ClientRectangle);

            using (Font labF = Theme.BarlowPx(11f * Ux, 700))
            using (Font valF = Theme.OswaldPx(15f * Ux, 600, false))
            using (SolidBrush seam = new SolidBrush(Theme.Seam)) {
                // Incremental mode and inch units add an " INC" or " IN" suffix and an amber
                // value. The tool cell is never warned, and the limits warning comes straight from
                // the caller.
                string[][] cells = new[] { new[] { "TOOL", _tool }, new[] { "DIST", _dist + (_warnDist ? " INC" : "") }, new[] { "UNITS", _units + (_warnUnits ? " IN" : "") }, new[] { "LIMITS", _lim } };
                bool[] warn = new[] { false, _warnDist, _warnUnits, _warnLim };
                float pad = 14f * Ux, gap = 12f * Ux;
                float x = pad;
                for (int i = 0; i < cells.Length; i++) {
                    SizeF lm = Tx.Measure(g, cells[i][0], labF, 1f * Ux);
                    SizeF vm = Tx.Measure(g, cells[i][1], valF, 0f);
                    // Each cell is as wide as its wider line. The value is drawn at 92% of the
                    // label height, overlapping slightly, and the pair is centred vertically.
                    float w = Math.Max(lm.Width, vm.Width);
                    float h = lm.Height + vm.Height * 0.92f;
                    float top = Height / 2f - h / 2f;
                    Tx.Draw(g, cells[i][0], labF, Theme.TextMutedC, x, top, 1f * Ux);
                    Tx.Draw(g, cells[i][1], valF, warn[i] ? Theme.Amber : Theme.TextPrimary, x, top + lm.Height * 0.92f, 0f);
                    x += w + gap;
                    // A separator 26·Ux tall and at least 1 px wide goes between cells but not
                    // after the last one, with a gap on each side.
                    if (i < cells.Length - 1) {
                        g.FillRectangle(seam, x, Height / 2f - 13f * Ux, Math.Max(1f, 1f * Ux), 26f * Ux);
                        x += Math.Max(1f, 1f * Ux) + gap;
                    }
                }
            }
        }
    }
}
