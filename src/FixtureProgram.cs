using System;
using System.Collections.Generic;

namespace TorveFen
{
    /// <summary>One program assigned to a fixture, with an optional user label.</summary>
    public class FixtureProgram
    {
        /// <summary>
        /// Both fields default to empty rather than null.
        /// </summary>
        public string Label = "";
        public string Path = "";
    }

    /// <summary>One fixture's program list and last-selected program.</summary>
    public class FixtureEntry
    {
        /// <summary>Zero-based fixture index.</summary>
        public int Index;
        /// <summary>The fixture name.</summary>
        public string Name = "";

        /// <summary>
        /// The reference is fixed, but the list contents are meant to be edited in place.
        /// </summary>
        public readonly List<FixtureProgram> Programs = new List<FixtureProgram>();
        /// <summary>The last selected program. Empty = none.</summary>
        public string LastSelected = "";
        /// <summary>A 6-hex swatch colour for this fixture, "" for the default look.</summary>
        public string ColorHex = "";
    }
}
