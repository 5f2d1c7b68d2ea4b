/*
 * Exercises the storage classes against real files: the settings INI beside the executable, the
 * tool table, the per-fixture program library, named config profiles and backup bundles, and the
 * materials suggestion store. Every test except the settings one works in a fresh temp folder that
 * the constructor creates and Dispose removes, so the tests share no files. The settings test
 * writes the real TorveFen.ini in ExeDir and puts back its earlier content, or deletes it, in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace TorveFen.Tests
{
    public class CoreTests : IDisposable
    {
        /// <summary>
        /// A GUID in the folder name keeps parallel runs and leftovers from earlier runs apart.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "tf-core-" + Guid.NewGuid().ToString("N"));

        public CoreTests() { Directory.CreateDirectory(_dir); }
        /// <summary>
        /// Cleanup errors are swallowed, so a file still held open cannot fail a test whose asserts
        /// already passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        [Fact]
        public void SettingsIniIsReadAndWrittenBackInPlace()
        {
            // This instance only supplies ExeDir; the values under test come from Load below.
            var s = new HelmSettings();
            string ini = Path.Combine(s.ExeDir, "TorveFen.ini");
            // Keeps any existing settings for the finally block to restore; null means there was
            // no file, so it is deleted instead.
            string saved = File.Exists(ini) ? File.ReadAllText(ini) : null;
            try
            {
                // The lines mix a comment, a fractional port, a hex id, per-mm units and an
                // unknown key, to check both unit conversion on load and that write-back keeps
                // lines it does not own.
                File.WriteAllLines(ini, new[] { "; my comment", "PendantPort=8181.7", "BoardId=0x1A2B", "CountsPerMmX=100", "MaxVelMmSecY=254", "Unrelated=keep" });
                s = HelmSettings.Load();
                // 8181.7 reads as 8181, so the fraction is dropped, not rounded.
                Assert.Equal(8181, s.PendantPort);
                Assert.Equal(0x1A2B, s.BoardId);
                // 100 counts per mm × 25.4 mm per inch gives 2540 counts per inch; likewise 254
                // mm/s on Y ÷ 25.4 gives 10.
                Assert.Equal(2540, s.CountsPerInch[0], 6);
                Assert.Equal(10, s.MaxVel[1], 6);

                s.BoardId = -1;
                s.PendantPort = 9000;
                // The file is rewritten in place: the comment stays on the first line and the
                // unrelated key survives.
                s.SaveOverrides();
                string[] lines = File.ReadAllLines(ini);
                Assert.Equal("; my comment", lines[0]);
                Assert.Contains("Unrelated=keep", lines);
                // -1 is written as its 32-bit two's-complement pattern 0xFFFFFFFF, and Load turns
                // it back into -1.
                Assert.Contains("BoardId=0xFFFFFFFF", lines);
                var again = HelmSettings.Load();
                Assert.Equal(-1, again.BoardId);
                Assert.Equal(9000, again.PendantPort);
                // Counts per inch go back to per mm on save and to per inch again on load, so 2540
                // returns to three decimals.
                Assert.Equal(2540, again.CountsPerInch[0], 3);
            }
            finally
            {
                if (saved != null) File.WriteAllText(ini, saved); else File.Delete(ini);
            }
        }

        [Fact]
        public void ToolTableRoundTripsAndSkipsBadLines()
        {
            string path = Path.Combine(_dir, "Tool.tbl");
            ToolTableFile.Save(path, new List<ToolRow> {
                new ToolRow { Slot = 1, Id = 7, Length = 1.25, Diameter = 0.25, FeedTime = 12.34, Comment = "6mm \"up\" cut", Image = "em.png" },
                new ToolRow { Slot = 2, Id = 8, Length = -0.5, Diameter = 0.125 } });
            // Two malformed lines, one with a non-numeric first field and one with only three
            // fields; Load skips both rather than failing.
            File.AppendAllText(path, "x 9 1 1\n3 9 1\n");
            var rows = ToolTableFile.Load(path);
            Assert.Equal(2, rows.Count);
            Assert.Equal(7, rows[0].Id);
            Assert.Equal(1.25, rows[0].Length, 6);
            // 12.34 comes back as 12.3, so the feed time keeps one decimal in the file.
            Assert.Equal(12.3, rows[0].FeedTime, 6);
            // Double quotes in a comment come back as single quotes.
            Assert.Equal("6mm 'up' cut", rows[0].Comment);
            Assert.Equal("em.png", rows[0].Image);
            Assert.Equal(-0.5, rows[1].Length, 6);
            // A missing file gives an empty list, not an exception.
            Assert.Empty(ToolTableFile.Load(Path.Combine(_dir, "missing.tbl")));
        }

        [Fact]
        public void FixtureLibraryCopiesProgramsAndRemembersThem()
        {
            string src = Path.Combine(_dir, "part.nc");
            File.WriteAllText(src, "G0 X0\n");
            var lib = new FixtureLibrary(_dir);
            string err;
            var p1 = lib.AddProgram(2, src, null, out err);
            Assert.Null(err);
            var p2 = lib.AddProgram(2, src, "second", out err);
            // Adding the same source to fixture 2 again yields a copy with a _2 suffix rather than
            // overwriting the first.
            Assert.Equal(Path.Combine(lib.FixtureDir(2), "part_2.nc"), p2.Path);
            Assert.True(File.Exists(p1.Path));
            lib.SetName(2, "  Vise ");

            // A second library over the same folder shows that the trimmed name, both programs and
            // the newest program as LastSelected were all persisted.
            var reread = new FixtureLibrary(_dir);
            var e = reread.Get(2);
            Assert.Equal("Vise", e.Name);
            Assert.Equal(2, e.Programs.Count);
            Assert.Equal(p2.Path, e.LastSelected);

            // A failed add returns null and gives the reason in err: index 7 is refused, and so is
            // a source file that does not exist.
            Assert.Null(lib.AddProgram(7, src, null, out err));
            Assert.Equal("Bad fixture index.", err);
            Assert.Null(lib.AddProgram(1, Path.Combine(_dir, "nope.nc"), null, out err));
            Assert.NotNull(err);
        }

        [Fact]
        public void ConfigBackupRestoresAProfileWithTheFixtureLibrary()
        {
            string app = Path.Combine(_dir, "app");
            Directory.CreateDirectory(Path.Combine(app, "Data"));
            File.WriteAllText(Path.Combine(app, "TorveFen.ini"), "PendantPort=8080\n");
            var lib = new FixtureLibrary(Path.Combine(app, "Data"));
            lib.SetName(1, "Vise");

            // "shop/1" is stored as "shop_1"; the message says something is not present because
            // only some config files exist in this app folder.
            Assert.Contains("not present", ConfigBackup.SaveProfile(app, "shop/1"));
            Assert.Equal(new List<string> { "shop_1" }, ConfigBackup.ListProfiles(app));
            ConfigBackup.DuplicateProfile(app, "shop_1", "copy");
            // Duplicating onto an existing profile name throws instead of replacing it.
            Assert.Throws<IOException>(() => ConfigBackup.DuplicateProfile(app, "shop_1", "copy"));

            File.WriteAllText(Path.Combine(app, "TorveFen.ini"), "changed\n");
            // Changing the INI and deleting fixtures.ini lets the load below prove that both files
            // come back from the copied profile.
            File.Delete(Path.Combine(app, "Data", "Fixtures", "fixtures.ini"));
            Assert.StartsWith("2 config files restored", ConfigBackup.LoadProfile(app, "copy"));
            Assert.Equal("PendantPort=8080\n", File.ReadAllText(Path.Combine(app, "TorveFen.ini")));
            Assert.Equal("Vise", new FixtureLibrary(Path.Combine(app, "Data")).Get(1).Name);

            ConfigBackup.DeleteProfile(app, "copy");
            Assert.Equal(new List<string> { "shop_1" }, ConfigBackup.ListProfiles(app));
        }

        [Fact]
        public void ConfigRestoreRefusesBadBundlesBeforeWriting()
        {
            string app = Path.Combine(_dir, "app2");
            Directory.CreateDirectory(app);
            string bak = Path.Combine(_dir, "b.helmbak");
            File.WriteAllText(bak, "something else\n");
            // A file without the expected header line is refused.
            Assert.Throws<InvalidDataException>(() => ConfigBackup.Restore(bak, app));
            // The second entry's name leads out of the app folder, so the whole bundle is refused
            // even though its first entry is well formed.
            File.WriteAllText(bak, "TORVEFEN-BACKUP-1\n>>TorveFen.ini|3\nYWJj\n>>..\\evil|3\nYWJj\n");
            Assert.Throws<InvalidDataException>(() => ConfigBackup.Restore(bak, app));
            // The same payload as the first entry above, but with a declared count of 4 instead of
            // 3; the mismatch is refused.
            File.WriteAllText(bak, "TORVEFEN-BACKUP-1\n>>TorveFen.ini|4\nYWJj\n");
            Assert.Throws<InvalidDataException>(() => ConfigBackup.Restore(bak, app));
            // None of the three refused bundles wrote TorveFen.ini, so every check runs before any
            // file is restored.
            Assert.False(File.Exists(Path.Combine(app, "TorveFen.ini")));
        }

        [Fact]
        public void MaterialsSuggestFromTheLibraryThenFromWhatWorked()
        {
            var m = new Materials(_dir);
            var s = m.Suggest("Plywood", 4.5, 2, 12000, 0);
            // 18000 rpm clamped to 12000; chipload 0.08 + 0.07*1.5/3 = 0.115 -> 12000*2*0.115
            Assert.Equal(12000, s.Rpm);
            Assert.Equal(2760, s.FeedMmMin);
            Assert.Equal("calculated", s.Source);
            // Clamped carries a note because the rpm was limited.
            Assert.NotEqual("", s.Clamped);

            // Stored as lowercase "plywood" at 4.4 mm, it is still found below for "Plywood" at
            // 4.5 mm, so lookup ignores case and accepts a nearby diameter.
            m.Remember("plywood", 4.4, 16000, 3000, 2, true, "clean", new DateTime(2026, 1, 2, 3, 4, 0));
            var again = new Materials(_dir).Suggest("Plywood", 4.5, 2, 0, 2500);
            Assert.Equal(16000, again.Rpm);
            // A fresh Materials reads the remembered cut from disk: the rpm is the remembered
            // 16000, and the feed is the 2500 passed as the last argument.
            Assert.Equal(2500, again.FeedMmMin);
            // The source names the remembered entry and its timestamp to the minute.
            Assert.StartsWith("remembered (2026-01-02 03:04", again.Source);
            Assert.Equal(1000, again.PlungeMmMin);
        }
    }
}
