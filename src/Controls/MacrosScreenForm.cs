// TorveFen :: Controls/MacrosScreenForm.cs
// The MACROS screen: the named M-code action buttons (INIT and Macro 1-5, the same
// slots the run bar shows) listed with their caption, action, program file and
// hotkey, each with a RUN button that invokes the action on the controller.
// The actions are edited in SETTINGS → M-CODES.

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>MACROS screen.</summary>
    public sealed class MacrosScreenForm : FeatureScreenBase
    {
        readonly HelmSettings _cfg;
        readonly IMotionController _m;
        readonly Func<MachineSnapshot> _snap;

        Panel _listPanel;
        HelmButton _countLbl;
        /// <summary>
        /// One entry per row currently in _listPanel, cleared and refilled by RebuildRows; OnTick
        /// walks it to toggle the RUN buttons.
        /// </summary>
        readonly List<MacroRow> _rows = new List<MacroRow>();
        /// <summary>
        /// Last gate value pushed to the buttons, so OnTick touches them only when the gate flips;
        /// RebuildRows resets it to match the buttons it just created.
        /// </summary>
        bool _lastCanRun;

        /// <summary>
        /// Inclusive range of six action indices: 11 is INIT and 12 to 16 are Macro 1 to 5,
        /// numbered by SlotName as Index minus 11.
        /// </summary>
        const int FirstButtonIndex = 11, LastButtonIndex = 16;

        public MacrosScreenForm(Form owner, HelmSettings cfg, IMotionController m,
            Func<MachineSnapshot> snap, Rectangle screenBounds, Action<string> log)
            : base("MACROS", "M-code action buttons — the same actions as the run bar and their hotkeys",
                   screenBounds, log, 500)
        {
            _cfg = cfg;
            _m = m;
            _snap = snap;
            // BuildUi must run first so the list panel exists. Rows built later by RebuildRows get
            // their own TouchInput.EnableTree call on the list panel.
            BuildUi();
            TouchInput.EnableTree(this);
        }

        // -- Build ------------------------------------------------------------

        void BuildUi()
        {
            // Layout in design units: an 18-unit margin on each side and a 56-unit footer strip at
            // the bottom.
            double l = 18, w = DW - 36;
            double bottomY = DH - 56;
            // The list runs from y 62 down to 10 units above the footer.
            _listPanel = MakeListPanel(l, 62, w, bottomY - 62 - 10);
            _countLbl = Lbl("", l, bottomY + 2, 420, 22, 10.5f, Theme.TextFaint);
            Lbl("Edit captions, actions and hotkeys in SETTINGS → M-CODES.   RUN needs a connected, idle machine.",
                l + 420, bottomY + 2, DW - l - 440, 22, 10f, Theme.TextMutedC, 400, 0.3f, HAlign.Right);
        }

        // -- Refresh ----------------------------------------------------------

        protected override void RefreshContent()
        {
            // Every refresh rebuilds all rows, so edits made in SETTINGS appear the next time the
            // screen refreshes.
            RebuildRows();
        }

        protected override void OnTick()
        {
            bool can = CanRun();
            if (can == _lastCanRun) return;
            _lastCanRun = can;
            // A slot without a caption stays disabled whatever the gate says.
            foreach (MacroRow r in _rows) r.Run.Enabled = can && r.Configured;
        }

        /// <summary>An action may be invoked only on a connected machine that runs nothing.</summary>
        bool CanRun()
        {
            try
            {
                MachineSnapshot s = _snap();
                // A missing snapshot, a disconnected machine, a running program or any exception
                // from the callback all close the gate.
                return s != null && s.Connected && !_m.IsExecuting;
            }
            catch { return false; }
        }

        /// <summary>The button slots (INIT, Macro 1-5) in index order.</summary>
        List<McodeAction> ButtonSlots()
        {
            var list = new List<McodeAction>();
            for (int i = FirstButtonIndex; i <= LastButtonIndex; i++)
            {
                McodeAction a = _cfg.FindMcode(i);
                // Missing indices and actions that are not buttons are skipped, so the list can
                // hold fewer than six rows; the count label uses this shorter total.
                if (a != null && a.IsButton) list.Add(a);
            }
            return list;
        }

        /// <summary>A slot is runnable when it has a caption — the run bar shows only those
        /// (HelmSettings.NamedButtons).</summary>
        static bool IsConfigured(McodeAction a)
        {
            // A name made only of whitespace counts as not configured.
            return !string.IsNullOrEmpty((a.Name ?? "").Trim());
        }

        static string SlotName(McodeAction a)
        {
            // Example: Index 13 gives 13 − 11 = 2, so "MACRO 2".
            return a.Index == FirstButtonIndex ? "INIT" : "MACRO " + (a.Index - FirstButtonIndex).ToString(CultureInfo.InvariantCulture);
        }

        static string HotkeyName(int vk)
        {
            // Zero or a negative code means no hotkey and shows a dash; otherwise the Keys enum
            // name is shown upper-cased, for example 112 gives "F1".
            return vk > 0 ? ((Keys)vk).ToString().ToUpperInvariant() : "—";
        }

        /// <summary>"Program · TelvoNia\7_Spindle.c" — the action type plus its file or numbers.</summary>
        static string Describe(McodeAction a)
        {
            var inv = CultureInfo.InvariantCulture;
            string what = McodeAction.TypeName(a.ActionType);
            // Action type 0 always reads "no action", even when a file or numbers are stored.
            if (a.ActionType == 0) return "no action";
            if (!string.IsNullOrEmpty(a.File)) return what + "  ·  " + a.File;
            // Without a file, the two numbers are shown with up to three decimals, for example P0
            // = 2.5 and P1 = 0 give "… · 2.5, 0".
            return what + "  ·  " + a.P0.ToString("0.###", inv) + ", " + a.P1.ToString("0.###", inv);
        }

        // -- List -------------------------------------------------------------

        void RebuildRows()
        {
            _rows.Clear();
            _listPanel.SuspendLayout();
            // The controls are copied out before Clear so each one can still be disposed after
            // leaving the panel.
            Control[] old = new Control[_listPanel.Controls.Count];
            _listPanel.Controls.CopyTo(old, 0);
            _listPanel.Controls.Clear();
            foreach (Control c in old) c.Dispose();
            // The scroll is reset before placing rows at i × rowH, so their positions count from
            // the panel's top.
            _listPanel.AutoScrollPosition = new Point(0, 0);

            List<McodeAction> slots = ButtonSlots();
            bool can = CanRun();
            _lastCanRun = can;
            int rowH = S(52);
            int rowW = _listPanel.ClientSize.Width;
            int runW = S(110), btnH = S(36);
            int configured = 0;

            for (int i = 0; i < slots.Count; i++)
            {
                McodeAction a = slots[i];
                bool ok = IsConfigured(a);
                if (ok) configured++;
                ListRow rw = new ListRow();
                rw.Ux = _ux;
                rw.Alt = (i & 1) == 1;
                rw.Primary = ok ? a.Name.Trim().ToUpperInvariant() : SlotName(a) + " — not set";
                rw.PrimaryColor = ok ? Theme.TextPrimary : Theme.TextMutedC;
                rw.Sub = Describe(a);
                rw.Col1 = SlotName(a);
                rw.Col1W = 110f;
                rw.Col2 = "KEY " + HotkeyName(a.Hotkey);
                rw.Col2W = 120f;
                // The row's text stops short of the RUN button's width plus its margin.
                rw.RightPadPx = runW + S(10);
                rw.Bounds = new Rectangle(0, i * rowH, rowW, rowH);

                HelmButton run = new HelmButton();
                run.Text = "RUN";
                run.Weight = 700; run.SpacingEm = 1.0f;
                run.TextPx = 11 * _ux; run.Ux = _ux;
                run.BackColor = Theme.BgPanelDeep;
                run.BackN = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.12);
                run.BackH = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.20);
                run.TextN = Theme.Amber; run.TextH = Theme.Amber;
                run.BorderN = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.45);
                run.Enabled = can && ok;
                // Copy of the action for the handler, so each button runs its own slot.
                McodeAction act = a;
                run.Click += delegate { RunAction(act); };
                // The button sits against the right edge and is centred vertically; at scale 1,
                // (52 − 36) / 2 puts it at y 8.
                run.Bounds = new Rectangle(rowW - runW - S(10), (rowH - btnH) / 2, runW, btnH);
                rw.Controls.Add(run);

                _listPanel.Controls.Add(rw);
                _rows.Add(new MacroRow { Row = rw, Run = run, Configured = ok });
            }

            _listPanel.ResumeLayout();
            TouchInput.EnableTree(_listPanel);
            // Gives, for example, "3 of 6 buttons configured".
            FeatureScreenBase.SetLabel(_countLbl,
                configured.ToString(CultureInfo.InvariantCulture) + " of " +
                slots.Count.ToString(CultureInfo.InvariantCulture) + " buttons configured", Theme.TextFaint);
        }

        /// <summary>Runs one action through the controller, as its run-bar button does.</summary>
        void RunAction(McodeAction a)
        {
            // The gate is checked again at the press: the tick may not have caught up.
            if (!IsConfigured(a) || !CanRun()) return;
            _log("macros: " + a.Name.Trim() + " (action " + a.Index.ToString(CultureInfo.InvariantCulture) + ")");
            _m.InvokeAction(a.Index);
        }

        /// <summary>
        /// Links each RUN button to its slot's caption state so OnTick can enable it again without
        /// rebuilding the row.
        /// </summary>
        sealed class MacroRow
        {
            public ListRow Row;
            public HelmButton Run;
            public bool Configured;
        }
    }
}
