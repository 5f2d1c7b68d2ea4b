/*
 * Hashes shipped files with SHA-256 and compares them against a plain-text manifest kept under the
 * executable's folder. GenerateManifest gathers the top-level DLLs and everything under Assets. It
 * filters them through AddEntry and writes sorted lines of hash and relative path. VerifyManifest
 * reads those lines back, rehashes each listed file and folds the outcome into Passed, Failed or
 * Skipped, with a detail string. ComputeSha256 is the hashing routine on both sides. The self-hash
 * and strong-name helpers inspect the entry assembly on their own and never read the manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace TorveFen.Licensing
{
    /// <summary>
    /// Manifest-based integrity check (tamper-RESISTANCE, not prevention). The
    /// manifest lists shipped DLLs/assets (EXE excluded). Missing manifest in a
    /// dev build → skipped, never tampered.
    /// </summary>
    public static class IntegrityCheck
    {
        /// <summary>
        /// VerifyManifest resolves this against the executable directory it is given.
        /// GenerateManifest takes its output path explicitly, so both must be pointed at the same
        /// place for a round trip to work.
        /// </summary>
        public const string ManifestRelPath = @"Data\integrity.manifest";

        /// <summary>Lower-hex SHA-256 of a file.</summary>
        public static string ComputeSha256(string filePath)
        {
            // Both streams are disposed even if hashing throws. Exceptions from opening or reading
            // reach the caller, and VerifyManifest records them as unreadable entries.
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(filePath))
            {
                byte[] hash = sha.ComputeHash(fs);
                var sb = new System.Text.StringBuilder(hash.Length * 2);
                // Each byte becomes two lowercase hex digits, so a 32-byte SHA-256 digest always
                // yields exactly 64 characters. That is the width VerifyManifest slices off the
                // front of each manifest line.
                for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>Self-hash of the entry assembly file. Null if unresolvable
        /// (e.g. inside a test host).</summary>
        public static string ComputeSelfHash()
        {
            try
            {
                // The null-conditional covers a missing entry assembly. An empty Location, as for
                // an assembly loaded without a file, is mapped to null on the next line.
                var loc = Assembly.GetEntryAssembly()?.Location;
                if (string.IsNullOrEmpty(loc) || !File.Exists(loc)) return null;
                // Any I/O or hashing failure is swallowed and reported as null, so callers must
                // read null as "unknown", not as a mismatch.
                return ComputeSha256(loc);
            }
            catch { return null; }
        }

        /// <summary>True when the entry assembly carries a public key (is strong-named).</summary>
        public static bool EntryAssemblyIsStrongNamed()
        {
            try
            {
                var asm = System.Reflection.Assembly.GetEntryAssembly();
                if (asm == null) return false;
                // GetPublicKey returns the full public key. A null or zero-length array is taken
                // to mean the assembly has no strong name.
                var token = asm.GetName().GetPublicKey();
                return token != null && token.Length > 0;
            }
            catch { return false; }
        }

        /// <summary>Verifies every manifest entry except the .exe itself. Any
        /// missing/hash-mismatched entry → Failed; only unreadable entries →
        /// Skipped (inconclusive); missing Data\integrity.manifest (dev build) → Skipped.</summary>
        public static IntegrityResult VerifyManifest(string exeDir, out string detail)
        {
            detail = null;
            try
            {
                var manifestPath = Path.Combine(exeDir, ManifestRelPath);
                // A missing manifest is treated as a development layout and yields Skipped, never
                // Failed.
                if (!File.Exists(manifestPath))
                {
                    detail = "no manifest (dev build) — check skipped";
                    return IntegrityResult.Skipped;
                }

                int verified = 0;
                var problems = new List<string>();
                var unreadable = new List<string>();
                // Lines are judged independently. The problems list collects hard failures
                // (malformed, missing, mismatched), while unreadable collects hashing exceptions.
                // The two lists together decide the result after the loop.
                var lines = File.ReadAllLines(manifestPath);
                foreach (var raw in lines)
                {
                    var line = raw.Trim();
                    // Blank lines and lines starting with '#' are ignored, which covers the two
                    // header lines that GenerateManifest writes.
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    // The minimum of 66 is 64 hex characters, one separator and one path
                    // character. For example, a 64-character hash followed by two spaces and
                    // "Assets\x.png" is split at index 64. The leading spaces, and any '*', are
                    // then trimmed off the path.
                    if (line.Length < 66) { problems.Add("malformed line: " + line); continue; }
                    var expectedHash = line.Substring(0, 64);
                    var relPath = line.Substring(64).TrimStart(' ', '*');
                    // A hash followed only by spaces or asterisks reaches this check with an empty
                    // path and counts as malformed.
                    if (relPath.Length == 0) { problems.Add("malformed line: " + line); continue; }

                    // The .exe cannot carry a hash of itself; it is not verified here.
                    if (relPath.Equals("TorveFen.exe", StringComparison.OrdinalIgnoreCase)) continue;

                    var full = Path.Combine(exeDir, relPath);
                    // A listed file that is absent is a hard failure, not an inconclusive one.
                    if (!File.Exists(full)) { problems.Add(relPath + ": MISSING"); continue; }
                    string actual;
                    // Only exceptions thrown while hashing an existing file, such as a locked file
                    // or a permission error, are classed as unreadable.
                    try { actual = ComputeSha256(full); }
                    catch (Exception ex) { unreadable.Add(relPath + ": unreadable (" + ex.GetType().Name + ")"); continue; }
                    // The case-insensitive comparison also accepts uppercase hex in the manifest,
                    // although ComputeSha256 emits lowercase.
                    if (!string.Equals(actual, expectedHash, StringComparison.OrdinalIgnoreCase))
                        problems.Add(relPath + ": MODIFIED");
                    else
                        verified++;
                }

                // Any malformed, missing or modified entry makes the whole result Failed, even if
                // other files were unreadable. Those files are only counted in the detail text.
                if (problems.Count > 0)
                {
                    detail = string.Join("; ", problems.ToArray());
                    if (unreadable.Count > 0)
                        detail += "; (" + unreadable.Count.ToString() + " unreadable)";
                    return IntegrityResult.Failed;
                }
                // With no hard problems but some unreadable files, the result is Skipped, so the
                // caller can check again later instead of reporting tampering.
                if (unreadable.Count > 0)
                {
                    detail = "inconclusive — " + string.Join("; ", unreadable.ToArray()) + " (fail-open; will re-check)";
                    return IntegrityResult.Skipped;
                }
                // Passed is also returned when the manifest holds only comments or only the
                // executable's line; the count is then 0.
                detail = verified.ToString() + " files verified";
                return IntegrityResult.Passed;
            }
            catch (Exception ex)
            {
                // Errors outside per-file hashing, such as failing to read the manifest itself,
                // also map to Skipped rather than Failed.
                detail = "manifest check errored (skipped): " + ex.GetType().Name + " " + ex.Message;
                return IntegrityResult.Skipped;
            }
        }

        /// <summary>Generates the manifest. Sorted for determinism: ONE line per entry =
        /// 64-char lower-hex SHA-256 + two spaces + relative path.</summary>
        public static int GenerateManifest(string exeDir, string manifestPath)
        {
            // Each element is one finished manifest line built by AddEntry.
            var entries = new List<string>();

            // Root *.dll files plus everything under Assets.
            foreach (var dll in Directory.GetFiles(exeDir, "*.dll", SearchOption.TopDirectoryOnly))
                AddEntry(entries, exeDir, dll);
            var assetsDir = Path.Combine(exeDir, "Assets");
            if (Directory.Exists(assetsDir))
                foreach (var f in Directory.GetFiles(assetsDir, "*", SearchOption.AllDirectories))
                    AddEntry(entries, exeDir, f);

            // Sorting makes the line order independent of directory enumeration order, so two runs
            // over identical files produce identical entry lines. Only the timestamp header
            // differs.
            entries.Sort(StringComparer.OrdinalIgnoreCase);

            var sb = new System.Text.StringBuilder();
            // Both header lines start with '#', so VerifyManifest skips them.
            sb.AppendLine("# TorveFen integrity manifest — generated " + DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"));
            sb.AppendLine("# sha256  relative-path   (TorveFen.exe is Authenticode-covered, not listed)");
            foreach (var e in entries) sb.AppendLine(e);
            // The parent folder is created first, so writing into a fresh Data folder works.
            Directory.CreateDirectory(Path.GetDirectoryName(manifestPath));
            // Written without a byte-order mark.
            File.WriteAllText(manifestPath, sb.ToString(), new System.Text.UTF8Encoding(false));
            // The count covers entry lines only; the two header lines are excluded.
            return entries.Count;
        }

        /// <summary>
        /// Filters one file and, if it is kept, appends its "hash  relative-path" line. Hashing
        /// exceptions propagate and abort GenerateManifest.
        /// </summary>
        private static void AddEntry(List<string> entries, string exeDir, string fullPath)
        {
            var name = Path.GetFileName(fullPath);
            var ext = Path.GetExtension(fullPath).ToLowerInvariant();
            // The executable is excluded here, just as VerifyManifest skips it by name.
            if (name.Equals("TorveFen.exe", StringComparison.OrdinalIgnoreCase)) return;
            if (name.StartsWith("HelmSelfTest", StringComparison.OrdinalIgnoreCase)) return;
            // The extension was lowercased above, so ".PDB" and ".pdb" are both dropped.
            if (ext == ".pdb" || ext == ".xml" || ext == ".ini" || ext == ".log" || ext == ".config") return;
            // The relative path is whatever follows exeDir, with leading separators removed. For
            // example, exeDir "C:\App" and file "C:\App\Assets\a.png" give "Assets\a.png". This
            // works because Directory.GetFiles builds its results from the exeDir string passed
            // in.
            var rel = fullPath.Substring(exeDir.Length).TrimStart('\\', '/');
            var hash = ComputeSha256(fullPath);
            // Two spaces sit between hash and path, matching the reader's 64-character slice and
            // its separator trimming.
            entries.Add(hash + "  " + rel);
        }
    }
}
