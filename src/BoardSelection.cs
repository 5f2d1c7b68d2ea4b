using System.Collections.Generic;
using System.Globalization;

namespace TorveFen
{
    /// <summary>
    /// Picks which Dynomotion board to open from the ones found on this PC.
    /// Board ids are USB locations (below 0xFFFFFF) or a Kogna's IPv4 address packed
    /// into an int; 0 means "any board".
    /// </summary>
    public static class BoardSelection
    {
        public enum Outcome { NoBoards, Single, Configured, NeedsChoice, ConfiguredMissing }

        public static string Describe(int boardId)
        {
            if (boardId == 0) return "any board";
            if (boardId < 0 && boardId >= -15) return "board " + boardId;
            if ((uint)boardId < 16777215u) return "KFLOP 0x" + boardId.ToString("X", CultureInfo.InvariantCulture);
            return string.Format(CultureInfo.InvariantCulture, "Kogna {0}.{1}.{2}.{3}",
                (boardId >> 24) & 255, (boardId >> 16) & 255, (boardId >> 8) & 255, boardId & 255);
        }

        /// <summary>The boards actually present: the first count entries, without duplicates.</summary>
        public static List<int> Trim(int[] boards, int count)
        {
            var list = new List<int>();
            if (boards == null) return list;
            for (int i = 0; i < count && i < boards.Length; i++)
                if (!list.Contains(boards[i])) list.Add(boards[i]);
            return list;
        }

        /// <summary>
        /// The board to open. A configured board that is present is used; one that is missing
        /// falls back to the only board present. With several present and none of them the
        /// configured one, the operator has to choose.
        /// </summary>
        public static int Resolve(int configured, int[] boards, int count, out Outcome outcome)
        {
            List<int> present = Trim(boards, count);
            if (present.Count == 0) { outcome = Outcome.NoBoards; return configured; }
            if (configured != 0)
            {
                if (present.Contains(configured)) { outcome = Outcome.Configured; return configured; }
                outcome = present.Count == 1 ? Outcome.ConfiguredMissing : Outcome.NeedsChoice;
                return present.Count == 1 ? present[0] : configured;
            }
            if (present.Count == 1) { outcome = Outcome.Single; return 0; }
            outcome = Outcome.NeedsChoice;
            return 0;
        }
    }
}
