using System;
using System.Collections.Generic;
using System.Globalization;

namespace TorveFen
{
    /// <summary>M-code & macro button definition: action type, five numeric
    /// parameters, program file, caption and hotkey.</summary>
    public class McodeAction
    {
        public static readonly string[] TypeNames = { "None", "Set Bit", "Set Two Bits", "DAC",
            "Program", "Program + Wait", "Program + Wait + Sync", "Windows Program", "Callback", "Wait Bit" };
        /// <summary>
        /// Index also fixes the button key: Key for 11 is "Btn1" and for 16 is "Btn6".
        /// </summary>
        public int Index;              // 0-10 = M0-M9,S ; 11 = INIT ; 12-16 = Macro1-5
        // M-code name, or the button caption for button slots ("" = no caption).
        public string Name;
        public bool IsButton;
        public int ActionType;          // index into TypeNames
        public double P0, P1, P2, P3, P4;
        public int Hotkey = -1;             // Keyboard shortcut key code (-1 = none)
        public string File = "";        // program file for the action

        public string Serialize()
        {
            // The invariant culture keeps the decimal point as "." so the same string parses on
            // any locale. A ";" inside File would break the field order, and so would one inside
            // Name, since File is not the last field.
            return string.Format(CultureInfo.InvariantCulture, "{0};{1};{2};{3};{4};{5};{6};{7};{8}",
                ActionType, P0, P1, P2, P3, P4, File ?? "", Name ?? "", Hotkey);
        }

        /// <summary>Apply a Serialize() string. Tolerates shorter strings
        /// (fields missing at the end are left unchanged).</summary>
        public void ApplySerialized(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            // Splitting into at most 9 parts means any extra ";" characters end up in the last
            // field, Hotkey, which then fails to parse and is left unchanged.
            var parts = s.Split(new[] { ';' }, 9);
            int t;
            // A field that fails to parse is skipped and leaves its current value. It does not
            // reset to zero.
            if (parts.Length > 0 && int.TryParse(parts[0], out t)) ActionType = t;
            double d;
            if (parts.Length > 1 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out d)) P0 = d;
            if (parts.Length > 2 && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out d)) P1 = d;
            if (parts.Length > 3 && double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out d)) P2 = d;
            if (parts.Length > 4 && double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out d)) P3 = d;
            if (parts.Length > 5 && double.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out d)) P4 = d;
            if (parts.Length > 6) File = parts[6];
            // Only button slots take the stored name. An M-code row keeps its fixed name, because
            // that name is its settings key.
            if (parts.Length > 7 && IsButton) Name = parts[7];
            int hk;
            if (parts.Length > 8 && int.TryParse(parts[8], out hk)) Hotkey = hk;
        }

        /// <summary>Settings key suffix for a slot — the M-code name ("M3") for M-code rows,
        /// "Btn" + (Index - 10) for button slots.</summary>
        public string Key
        {
            // An M-code row depends on Name not being null, since Name is its key.
            get { return IsButton ? ("Btn" + (Index - 10)) : Name; }
        }

        public static string TypeName(int t)
        {
            // Out-of-range values map to "None" rather than throwing.
            return (t >= 0 && t < TypeNames.Length) ? TypeNames[t] : "None";
        }

        public static int TypeFromName(string name)
        {
            for (int i = 0; i < TypeNames.Length; i++)
                if (string.Equals(TypeNames[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            // An unknown or null name becomes type 0, "None".
            return 0;
        }
    }

    /// <summary>Factory defaults: M0-M9,S (0-10), INIT button (11, hotkey F9)
    /// and five blank macro buttons (12-16).</summary>
    public static class McodeDefaults
    {
        public static List<McodeAction> Build()
        {
            var list = new List<McodeAction>();
            list.Add(A(0, "M0",   5,  6, 50, "Norsarix\\ToolChangeAlert.c"));
            list.Add(A(1, "M1",   0,  0,  -1, "")); list.Add(A(2, "M2",   0,  0,  -1, ""));
            list.Add(A(3, "M3",   4,  7, 50, "TelvoNia\\7_Spindle.c"));
            list.Add(A(4, "M4",   4,  7, 50, "TelvoNia\\7_Spindle.c"));
            list.Add(A(5, "M5",   4,  7, 50, "TelvoNia\\7_Spindle.c"));
            list.Add(A(6, "M6",   0,  0,  -1, "")); list.Add(A(7, "M7",   0,  0,  -1, ""));
            list.Add(A(8, "M8",   0,  0,  -1, "")); list.Add(A(9, "M9",   0,  0,  -1, ""));
            list.Add(A(10, "S",   4,  3, 113, "TelvoNia\\3_SpindleSpeed.c"));
            var init = A(11, "INIT", 4, 1, 0, "TelvoNia\\Telvonia_init_CH0_CH1_CH2_CH3_tuned.c");
            init.IsButton = true;
            // 0x78 is the Windows virtual-key code for F9.
            init.Hotkey = 0x78; // F9
            list.Add(init);
            for (int i = 12; i <= 16; i++)
            {
                // Blank macro buttons have type 0 and P1 = -1, matching the unused M-code rows.
                var m = A(i, "", 0, 0, -1, "");
                m.IsButton = true;
                list.Add(m);
            }
            return list;
        }

        private static McodeAction A(int idx, string name, int type, double p0, double p1, string file)
        {
            return new McodeAction { Index = idx, Name = name, ActionType = type, P0 = p0, P1 = p1, File = file };
        }
    }
}
