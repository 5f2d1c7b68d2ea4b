/*
 * Draws a vertical navigation rail with a logo cell at the top, a column of equally tall
 * icon-and-label items, and a version footer. ItemRect supplies one geometry for both painting and
 * hit testing, so the two always agree. Mouse moves track a hover index that ignores disabled
 * items. A left click on an enabled item raises ItemClicked with that item's label. The active
 * item is found by comparing labels with ActiveLabel, which SetActive updates. Items is a public
 * list and editing it does not repaint the control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// Data for one rail entry; Soon only adds a small SOON caption under the label and does not
    /// affect clicking.
    /// </summary>
    public class NavItem
    {
        public string Label;
        public Glyph Icon;
        public bool Enabled;
        public bool Soon;

        public NavItem(string label, Glyph icon, bool enabled)
        {
            Label = label;
            Icon = icon;
            Enabled = enabled;
        }
    }

    public class NavRail : Control
    {
        public readonly List<NavItem> Items = new List<NavItem>();
        public string ActiveLabel = "CONTROL";
        public string Version = "v1.0";
        public float Ux = 1f;
        public event Action<string> ItemClicked;
        /// <summary>
        /// Index of the hovered enabled item, or -1 when there is none.
        /// </summary>
        int _hover = -1;

        public NavRail()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        // Tree-expansion state per item label.
        readonly HashSet<string> _open = new HashSet<string>();

        public void SetOpen(string label, bool open)
        {
            // HashSet Add and Remove return whether the set changed, so a repaint happens only on
            // a real change.
            if (open ? _open.Add(label) : _open.Remove(label))
                Invalidate();
        }

        public bool IsOpen(string label) { return _open.Contains(label); }

        public void SetActive(string label)
        {
            // Setting the same label again does nothing.
            if (ActiveLabel == label) return;
            ActiveLabel = label;
            Invalidate();
        }

        Rectangle ItemRect(int i)
        {
            int logoH = (int)(64 * Ux + 0.5f), itemH = (int)(64 * Ux + 0.5f);
            // Items start 7 × Ux below the 64 × Ux logo cell; with Ux 1, item 2 begins at 64 + 7 +
            // 128 = 199.
            int y = logoH + (int)(7 * Ux) + i * itemH;
            // Each item stops short of the right seam, which is at least 1 px wide.
            int rw = Width - Math.Max(1, (int)(1 * Ux + 0.5f));
            return new Rectangle(0, y, rw, itemH);
        }

        int HitItem(Point p)
        {
            // Returns the first item that contains the point; a point in the logo cell, the gap or
            // below the last item returns -1.
            for (int i = 0; i < Items.Count; i++)
                if (ItemRect(i).Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int h = HitItem(e.Location);
            // Disabled items count as not hovered, so they never get the hover shading or colours.
            if (h >= 0 && !Items[h].Enabled) h = -1;
            if (h != _hover) { _hover = h; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hover != -1) { _hover = -1; Invalidate(); }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            int h = HitItem(e.Location);
            // Clicks on disabled items, and clicks with no subscriber, do nothing.
            if (h >= 0 && Items[h].Enabled && ItemClicked != null)
                ItemClicked(Items[h].Label);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Tx.Prep(g);
            using (var bg = new SolidBrush(Theme.BgPanelDeep))
                g.FillRectangle(bg, ClientRectangle);

            int dpx = Math.Max(1, (int)(1 * Ux + 0.5f));
            using (var seam = new SolidBrush(Theme.Seam))
            {
                g.FillRectangle(seam, Width - dpx, 0, dpx, Height);
                // Horizontal seam along the bottom of the 64 × Ux logo cell.
                g.FillRectangle(seam, 0, (int)(64 * Ux) - dpx, Width - dpx, dpx);
            }

            // Mark auto-fit to 40x37.74
            float mx = 40 * Ux, my = mx * 100f / 106f;
            HLogo.DrawMark(g, new RectangleF((Width - dpx - mx) / 2, (64 * Ux - my) / 2, mx, my), Theme.Amber);

            using (var f = Theme.BarlowPx(11 * Ux, 700))
            {
                for (int i = 0; i < Items.Count; i++)
                {
                    var it = Items[i];
                    Rectangle r = ItemRect(i);
                    // Items are matched by label, so two items sharing a label would both draw as
                    // active.
                    bool active = it.Label == ActiveLabel;
                    if (active)
                    {
                        using (var bgC = new SolidBrush(Theme.BgControl)) g.FillRectangle(bgC, r);
                        using (var bar = new SolidBrush(Theme.Amber))
                            g.FillRectangle(bar, r.X, r.Y, Math.Max(2, (int)(3 * Ux + 0.5f)), r.Height);
                    }
                    else if (i == _hover)
                    {
                        using (var bgC = new SolidBrush(Theme.FromHex("101216"))) g.FillRectangle(bgC, r);
                    }

                    // Active takes priority over disabled, and disabled takes priority over the
                    // normal colour.
                    Color icon = active ? Theme.Amber : !it.Enabled ? Theme.FromHex("31363F") : Theme.TextMutedC;
                    Color lab = active ? Theme.Amber : !it.Enabled ? Theme.FromHex("31363F") : Theme.TextLabel;
                    // Hover overrides the colours only for an item that is not active, and _hover
                    // never holds a disabled index.
                    if (i == _hover && !active) { icon = Theme.TextSecondary; lab = Theme.TextSecondary; }

                    float iconSize = 22 * Ux;
                    SizeF tm = Tx.Measure(g, it.Label, f, 1.0f * Ux);
                    // The icon, a 5 × Ux gap and the label form one block that is centred
                    // vertically in the item.
                    float blockH = iconSize + 5 * Ux + tm.Height;
                    float topY = r.Y + (r.Height - blockH) / 2;
                    IconGlyphs.Draw(g, it.Icon,
                        new RectangleF(r.X + (r.Width - iconSize) / 2, topY, iconSize, iconSize), iconSize, icon);
                    Tx.Draw(g, it.Label, f, lab, r.X + (r.Width - tm.Width) / 2, topY + iconSize + 5 * Ux, 1.0f * Ux);
                    if (it.Soon)
                    {
                        // The SOON font size never drops below 7.
                        using (var sf = Theme.BarlowPx(Math.Max(7, 8 * Ux), 700))
                        {
                            SizeF sm2 = Tx.Measure(g, "SOON", sf, 1.5f * Ux);
                            Tx.Draw(g, "SOON", sf, Theme.FromHex("7A6A3A"),
                                r.X + (r.Width - sm2.Width) / 2, topY + iconSize + 6 * Ux + tm.Height + 1 * Ux, 1.5f * Ux);
                        }
                    }
                }
            }

            using (var vf = Theme.OswaldPx(11 * Ux, 400, false))
            {
                SizeF vm = Tx.Measure(g, Version, vf, 0.0f);
                using (var seam = new SolidBrush(Theme.Seam))
                    g.FillRectangle(seam, 0, Height - (int)(30 * Ux), Width - dpx, dpx);
                Tx.Draw(g, Version, vf, Theme.TextMutedC,
                    (Width - dpx - vm.Width) / 2, Height - (30 * Ux - dpx) / 2 - vm.Height / 2 - dpx, 0.0f);
            }
        }
    }
}
