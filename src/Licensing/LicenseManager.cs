/*
 * Works out the product's license state on each Evaluate call from several sources. The sources
 * are trial first-run and last-seen stamps kept in a file and under HKCU, a TTL-cached integrity
 * result, a per-board activation record in LicenseCache, and an optional RSA-signed fallback token
 * file. Activation, deactivation and revalidation call the Freemius service through injected HTTP
 * delegates and keep the cached record in step with the server's answers. Evaluate runs under
 * _gate. It decides in a fixed order: clock rollback, integrity failure, an activation record for
 * a connected board, an unverifiable token, a genuine token, a record for an absent board, and
 * then the trial. Each public entry point catches exceptions and turns them into messages and log
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace TorveFen.Licensing
{
    /// <summary>
    /// Offline license + board binding + trial + integrity.
    /// </summary>
    public sealed class LicenseManager
    {
        /// <summary>
        /// Trial length in days. Evaluate also reports this as the days remaining when it falls
        /// back after an exception.
        /// </summary>
        public const int TrialDays = 14;
        /// <summary>
        /// The clock may read up to this many hours behind the stored last-seen time before
        /// Evaluate flags a rollback. For example, with lastSeen at 12:00 today, 13:00 yesterday
        /// (23 h back) passes, but 11:00 yesterday (25 h back) counts as a rollback.
        /// </summary>
        public const int RollbackToleranceHours = 24;
        public const string LicenseFileName = "license.dat";
        public const string FallbackTokenFileName = "license.token";
        public const string TrialFileName = "trial.dat";
        private const string DefaultRegistrySubKey = @"Software\TorveFen\License";
        /// <summary>
        /// Every stored timestamp uses this round-trip format, with a literal 'Z' for UTC values.
        /// </summary>
        private const string DateFmt = "yyyy-MM-dd'T'HH:mm:ss'Z'";

        // Public half of the license-signing key; fallback tokens are verified against it.
        private const string PubModulus = "ugqICeUNFEFRnQO3AVM5jL+Id0ji8TaJHqje9TYPGg2NTAgELoHRIJyGawA3ZBvSc5OiSAWTvMv1af+2kiXwF6fuAy0u1dXyu9a6vvOAnTA+e53XdocLeObJcXJhjqVtBLJ0F9TkXWvVqPv50PntE6WgI4MXHZNNRpKTqQ+VG07OOniJ9mi9LWeGcnhqStDOKm/fm44D2fb46qhajlqaB0rveHm8WIorFSY9rE0opGeqYJWpip6xRGacFCyX3vLo8RrbjTLggUC1udPz/SDEye0BKyXOSxFIzlTohMJwcRbNrPm3kDLGBzhrOaqs3RC1fq6LEWv6Q93u4WQCjsYKRQ==";
        /// <summary>
        /// Base64 exponent paired with PubModulus in EmbeddedPublicKey.
        /// </summary>
        private const string PubExponent = "AQAB";

        /// <summary>
        /// The manifest is rehashed at most once per interval, unless ForceIntegrityRecheck clears
        /// the timestamp.
        /// </summary>
        private static readonly TimeSpan IntegrityTtl = TimeSpan.FromMinutes(10);
        private readonly string _dataDir;
        private readonly Action<string> _log;
        private readonly Func<IList<string>> _boardSerials;
        private readonly Func<DateTime> _utcNow;
        private readonly string _registrySubKey;
        private readonly RSAParameters _publicKey;
        private readonly Freemius.Config _fm;
        private readonly Freemius.HttpPostJson _post;
        private readonly Freemius.HttpGet _get;
        private readonly LicenseCache _cache;
        private readonly bool _forceTrialExpired;
        /// <summary>
        /// Serialises Evaluate and ForceIntegrityRecheck. The integrity cache fields below are only
        /// touched while this lock is held.
        /// </summary>
        private readonly object _gate = new object();
        private IntegrityResult _integrityCached;
        private string _integrityDetail = "";
        private DateTime _integrityCheckedUtc = DateTime.MinValue;
        /// <summary>
        /// DefaultBoardSerials sets this as a side effect, and EvaluateCore clears it before
        /// enumerating, so each status carries only the reason from its own enumeration. With an
        /// injected board function, it stays null unless that function throws.
        /// </summary>
        private string _lastEnumReason;

        /// <summary>The embedded license public key as RSA parameters.</summary>
        public static RSAParameters EmbeddedPublicKey
        {
            get
            {
                // A new structure with freshly decoded arrays is built on each read.
                return new RSAParameters
                {
                    Modulus = Convert.FromBase64String(PubModulus),
                    Exponent = Convert.FromBase64String(PubExponent)
                };
            }
        }

        public LicenseManager(
            string dataDir,
            Action<string> log = null,
            Func<IList<string>> boardSerials = null,
            Func<DateTime> utcNow = null,
            string registrySubKey = null,
            RSAParameters? publicKeyOverride = null,
            Freemius.Config fmConfig = null,
            Freemius.HttpPostJson post = null,
            Freemius.HttpGet get = null,
            bool? forceTrialExpired = null)
        {
            _dataDir = dataDir;
            // Every collaborator has a default. Production code can pass only dataDir, while tests
            // inject the clock, board list, registry key, key, HTTP functions and trial override.
            _log = log ?? (_ => { });
            _boardSerials = boardSerials ?? DefaultBoardSerials;
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            // An empty string, unlike null, turns off the registry store, because the trial
            // readers and writers skip a zero-length subkey.
            _registrySubKey = registrySubKey ?? DefaultRegistrySubKey;
            _publicKey = publicKeyOverride ?? EmbeddedPublicKey;
            _fm = fmConfig ?? Freemius.Config.Product(dataDir);
            _post = post ?? FreemiusHttp.PostJson;
            _get = get ?? FreemiusHttp.Get;
            _cache = new LicenseCache(dataDir, LicenseFileName, _utcNow);
            // An explicit argument takes precedence. Otherwise the environment variable must equal
            // exactly "1".
            _forceTrialExpired = forceTrialExpired ?? ReadTrialExpiredEnv();
        }

        private static bool ReadTrialExpiredEnv()
        {
            try { return Environment.GetEnvironmentVariable("TORVEFEN_TRIALEXPIRED") == "1"; }
            catch { return false; }
        }

        private IList<string> DefaultBoardSerials()
        {
            // Live enumeration also reports why nothing was found.
            string reason;
            // The reason is stored for EvaluateCore to copy into the status.
            var serials = BoardIdentity.GetConnectedBoardSerials(out reason);
            _lastEnumReason = reason;
            return serials;
        }

        /// <summary>
        /// These paths are rebuilt from _dataDir on every access.
        /// </summary>
        public string LicenseFilePath { get { return Path.Combine(_dataDir, LicenseFileName); } }
        public string FallbackTokenPath { get { return Path.Combine(_dataDir, FallbackTokenFileName); } }
        public string TrialFilePath { get { return Path.Combine(_dataDir, TrialFileName); } }

        // ---------------- activation (Freemius) ----------------

        /// <summary>Activates a Freemius license key against the FIRST connected
        /// board: activate → validate for expiration/created dates → write the
        /// cached record.</summary>
        public ActivationOutcome ActivateFromFreemius(string licenseKey)
        {
            var outcome = new ActivationOutcome();
            try
            {
                // Only the first board in enumeration order is used for activation.
                var board = FirstConnectedBoard();
                var uid = Freemius.Uid(board);
                // A null uid is taken to mean no board is connected, and nothing is sent to the
                // server.
                if (uid == null)
                {
                    outcome.Message = "Connect your KFLOP/Kogna and try again — the license binds to the board, not to this PC.";
                    Log("activation refused: no board connected");
                    return outcome;
                }
                var act = Freemius.Activate(_fm, _post, licenseKey, uid, Freemius.DeviceTitle(board));
                if (!act.Ok)
                {
                    outcome.Offline = act.Offline;
                    outcome.LimitReached = act.LimitReached;
                    // LimitReached gets a fixed explanatory message; any other failure passes the
                    // service's error text through.
                    outcome.Message = act.LimitReached
                        ? "This license is already active on another board — email support to move it, or use DEACTIVATE on the other machine first."
                        : act.Error;
                    Log("activation refused: " + act.Error);
                    return outcome;
                }
                // The trimmed key is what gets stored, and later sent again on validation and
                // deactivation.
                var key = (licenseKey ?? "").Trim();
                var expiration = act.Expiration;
                var created = act.LicenseCreatedUtc;
                // Validation runs only when an install id came back. Its dates replace the
                // activation dates only when non-empty, and an unreachable server keeps the
                // activation's own dates.
                if (act.InstallId.Length > 0)
                {
                    var vv = Freemius.Validate(_fm, _get, act.InstallId, uid, key);
                    if (vv.Reached)
                    {
                        if (!string.IsNullOrEmpty(vv.Expiration))
                            expiration = vv.Expiration;
                        if (!string.IsNullOrEmpty(vv.LicenseCreatedUtc))
                            created = vv.LicenseCreatedUtc;
                    }
                    else
                    {
                        Log("post-activation license read skipped (" + vv.Reason
                            + ") — update window fills in at the next re-validation");
                    }
                }
                var rec = new LicenseCache.Record
                {
                    Uid = uid,
                    InstallId = act.InstallId,
                    InstallToken = act.InstallToken,
                    LicenseKey = key,
                    Plan = act.Plan,
                    Expiration = expiration,
                    LicenseCreatedUtc = created,
                    LastValidatedUtc = _utcNow()
                };
                // The server has already accepted the activation by this point. If the local save
                // fails, Ok stays false and the message asks the user to activate again.
                if (!_cache.Save(rec))
                {
                    outcome.Message = "Activated, but the license file could not be written to "
                        + _dataDir + " — check the folder permissions and activate again.";
                    Log("activation saved FAILED (install " + act.InstallId + ")");
                    return outcome;
                }
                outcome.Ok = true;
                outcome.Plan = act.Plan;
                outcome.Message = "Activated" + (act.Plan.Length > 0 ? " — " + act.Plan : "")
                    + " on board " + board + ".";
                // The key is masked before it reaches the log.
                Log("activated: key " + MaskKey(rec.LicenseKey) + " board " + board
                    + " install " + act.InstallId + " plan " + (act.Plan.Length > 0 ? act.Plan : "?"));
                return outcome;
            }
            catch (Exception ex)
            {
                // Ok keeps its default of false on every failure path.
                outcome.Message = "Activation failed unexpectedly (" + ex.Message + "). The machine keeps running — try again or email support.";
                Log("activation crashed: " + ex.GetType().Name + " " + ex.Message);
                return outcome;
            }
        }

        /// <summary>Releases THIS board's Freemius activation and removes the local
        /// record of it. The local record is removed only after the server confirms
        /// the deactivation.</summary>
        public bool DeactivateThisBoard(out string message)
        {
            try
            {
                LicenseCache.Record rec = null;
                // The board defaults to the first connected one and is replaced by the serial
                // whose record is found.
                var board = FirstConnectedBoard();
                string uidKey = null;
                // The loop stops at the first connected board with a cached record. uidKey then
                // holds that board's uid, which is sent to the server.
                foreach (var serial in ConnectedBoards())
                {
                    uidKey = Freemius.Uid(serial);
                    rec = _cache.Load(uidKey);
                    if (rec != null) { board = serial; break; }
                }
                if (rec == null)
                {
                    message = "No activation on a connected board to release.";
                    return false;
                }
                string revokeMsg;
                // The server must confirm first, so on refusal or offline failure the local record
                // stays and the machine remains licensed.
                if (!Freemius.Deactivate(_fm, _post, rec.LicenseKey, rec.InstallId, uidKey, out revokeMsg))
                {
                    message = "Couldn't release the activation (" + revokeMsg + "). "
                        + "Nothing changed on this machine — it stays licensed.";
                    Log("deactivate refused: " + revokeMsg);
                    return false;
                }
                // Delete is called without a uid once the server has confirmed.
                _cache.Delete();
                message = "This board's activation was released. The license can now be activated on another board.";
                Log("deactivated: board " + board + " install " + rec.InstallId);
                return true;
            }
            catch (Exception ex)
            {
                message = "Deactivation failed unexpectedly (" + ex.Message + "). Nothing changed.";
                Log("deactivate crashed: " + ex.GetType().Name + " " + ex.Message);
                return false;
            }
        }

        /// <summary>Re-validates the cached activation of the first connected board
        /// that has one, when due. Only an explicit invalid answer from the server
        /// drops the activation; the app keeps running either way.</summary>
        public void RevalidateIfDue()
        {
            try
            {
                foreach (var serial in ConnectedBoards())
                {
                var uid = Freemius.Uid(serial);
                var rec = _cache.Load(uid);
                if (rec == null) continue;
                // The first board with a record ends the loop whether or not revalidation is due,
                // so later boards are never consulted.
                if (!_cache.RevalidationDue(rec)) return; // not due → nothing to do
                var v = Freemius.Validate(_fm, _get, rec.InstallId, uid, rec.LicenseKey);
                // An unreachable server leaves the record and its dates untouched.
                if (!v.Reached)
                {
                    Log("revalidate skipped (" + v.Reason + ") — cached activation stands");
                    return;
                }
                // Only a reached server that answers invalid removes the local record.
                if (!v.Valid)
                {
                    Log("REVOKED by the licensing server (" + v.Reason + ") — dropping the activation; basic operation continues");
                    _cache.Delete();
                    return;
                }
                // Refreshes the validation time and stores any new expiration or creation dates.
                _cache.TouchValidated(uid, v.Expiration, v.LicenseCreatedUtc);
                Log("revalidated ok");
                return; // first board with a record is the license holder
                }
            }
            catch (Exception ex)
            {
                Log("revalidate crashed (ignored): " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>Manual keyfile import: verify the signed token → install it as
        /// the fallback token file. No entitlement beyond what the token itself says
        /// (its expiresUtc stands).</summary>
        public bool InstallFallbackToken(string token, out string error)
        {
            try
            {
                // Verify returns null and fills error on failure, so only a verified token is ever
                // written, trimmed, over any previous token file.
                var p = LicenseToken.Verify(token, _publicKey, out error);
                if (p == null) { Log("fallback token rejected: " + error); return false; }
                Directory.CreateDirectory(_dataDir);
                File.WriteAllText(FallbackTokenPath, token.Trim());
                Log("fallback token installed: key " + MaskKey(p.LicenseKey)
                    + " board " + p.BoardSerial + " updates until " + p.ExpiresUtc.ToString(DateFmt, CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception ex)
            {
                // Reached only on an exception, for example a write failure. It replaces whatever
                // Verify put in error.
                error = "could not write license file: " + ex.Message;
                Log("fallback token install failed: " + ex.GetType().Name + " " + ex.Message);
                return false;
            }
        }

        private IList<string> ConnectedBoards()
        {
            // A null list and an enumeration exception both become an empty list; the exception is
            // logged.
            try { return _boardSerials() ?? new List<string>(); }
            catch (Exception ex)
            {
                Log("board enumeration failed: " + ex.Message);
                return new List<string>();
            }
        }

        private string FirstConnectedBoard()
        {
            var boards = ConnectedBoards();
            return boards.Count > 0 ? boards[0] : null;
        }

        // ---------------- evaluation ----------------

        /// <summary>Thread-safe evaluation; fails open to trial on an internal error.</summary>
        public LicenseStatus Evaluate()
        {
            // Serialises whole evaluations, so the trial stores' read-modify-write and the
            // integrity cache update of one call never interleave with another's.
            lock (_gate)
            {
                try
                {
                    return EvaluateCore();
                }
                catch (Exception ex)
                {
                    Log("evaluate crashed (failing open to trial): " + ex.GetType().Name + " " + ex.Message);
                    // On an internal error the result is a full-feature trial with the full trial
                    // length, not a lockout.
                    return new LicenseStatus
                    {
                        State = LicenseState.UnlicensedTrial,
                        TrialActive = true,
                        TrialDaysRemaining = TrialDays,
                        FullFeaturesEnabled = true,
                        Message = "license check errored — running as trial"
                    };
                }
            }
        }

        /// <summary>One evaluation; the caller holds the lock.</summary>
        private LicenseStatus EvaluateCore()

        {
            var now = _utcNow();
            var s = new LicenseStatus();

            // ---- trial: anchors ----
            DateTime firstRun, lastSeen;
            ReadTrialStores(now, out firstRun, out lastSeen);
            // A rollback is flagged only when now is more than RollbackToleranceHours earlier than
            // the merged last-seen time.
            var rollback = now < lastSeen - TimeSpan.FromHours(RollbackToleranceHours);
            // The stored last-seen time only moves forward: max(now, lastSeen), so a rewound clock
            // cannot lower it. Both stores receive the merged earlier firstRun, which re-seeds a
            // store that was deleted.
            WriteTrialStores(firstRun, now > lastSeen ? now : lastSeen);

            var elapsedDays = (now - firstRun).TotalDays;
            // Remaining days round up. For example, 10.5 elapsed days give ceil(3.5) = 4, and 14.2
            // days give ceil(-0.2) = 0, which is clamped at 0.
            s.TrialDaysRemaining = (int)Math.Max(0, Math.Ceiling(TrialDays - elapsedDays));
            // At exactly 14.0 elapsed days the trial is still active with 0 days remaining. A
            // firstRun up to one day in the future still counts as active.
            s.TrialActive = elapsedDays >= -1 && elapsedDays <= TrialDays; // -1: small future skew tolerated
            if (_forceTrialExpired) { s.TrialActive = false; s.TrialDaysRemaining = 0; }

            // ---- integrity ----
            RunIntegrityCheck(now);
            s.Integrity = _integrityCached;
            s.IntegrityDetail = _integrityDetail;

            // ---- license ----
            _lastEnumReason = null;
            IList<string> boards;
            // Enumerates directly rather than through ConnectedBoards, so an exception message
            // becomes BoardEnumReason in the status instead of only being logged.
            try { boards = _boardSerials() ?? new List<string>(); }
            catch (Exception ex) { boards = new List<string>(); _lastEnumReason = ex.Message; }
            s.ConnectedBoardSerials = new List<string>(boards);
            s.BoardEnumReason = _lastEnumReason;

            LicenseCache.Record rec = null;
            string recBoardSerial = null;
            // The first connected board with a cached record becomes the license holder.
            foreach (var serial in boards)
            {
                var r = _cache.Load(Freemius.Uid(serial));
                if (r != null) { rec = r; recBoardSerial = serial; break; }
            }

            LicensePayload payload = null;
            bool fileHasSignature = false;
            string payloadError = null;
            try
            {
                if (File.Exists(FallbackTokenPath))
                {
                    payload = LicenseToken.Verify(File.ReadAllText(FallbackTokenPath), _publicKey, out payloadError);
                    // The token is treated as present but not genuine only when Verify fails with
                    // a message containing "signature mismatch" or starting with "malformed
                    // payload". Other failures leave this false, so the file is then ignored
                    // rather than called tampered.
                    fileHasSignature = payload == null && payloadError != null
                        && (payloadError.IndexOf("signature mismatch", StringComparison.Ordinal) >= 0
                            || payloadError.StartsWith("malformed payload", StringComparison.Ordinal));
                }
            }
            catch (Exception ex) { payload = null; fileHasSignature = false; payloadError = "license file unreadable: " + ex.Message; }
            if (payloadError != null) Log("token: " + payloadError);

            // ---- decide (Freemius record first) ----
            LicenseState state;
            // A rollback makes the state Tampered only when neither an activation record nor a
            // verified token exists. With either of them, the clock plays no part in the decision.
            if (rollback && rec == null && payload == null)
            {
                // Clock rewound with no license from any source.
                state = LicenseState.Tampered;
                s.FullFeaturesEnabled = false;
                s.UpdatesEntitled = false;
                s.Message = "The system clock appears to have been set BACK (last seen "
                    + lastSeen.ToString(DateFmt, CultureInfo.InvariantCulture)
                    + "). Please fix the PC clock — the app keeps running, licensed extras are paused until then.";
                Log("TAMPERED (clock rollback): now=" + now.ToString(DateFmt, CultureInfo.InvariantCulture)
                    + " lastSeen=" + lastSeen.ToString(DateFmt, CultureInfo.InvariantCulture));
                FillTokenInfo(s, payload);
            }
            else if (_integrityCached == IntegrityResult.Failed)
            {
                state = LicenseState.Tampered;
                s.FullFeaturesEnabled = false;
                s.UpdatesEntitled = false;
                s.Message = "Shipped program files failed the integrity check (" + _integrityDetail + "). "
                    + "Re-install TorveFen. The app keeps running for basic operation.";
                Log("TAMPERED (manifest): " + _integrityDetail);
                FillTokenInfo(s, payload);
            }
            else if (rec != null)
            {
                state = LicenseState.Licensed;
                s.FullFeaturesEnabled = true;
                s.FreemiusActivated = true;
                s.Plan = rec.Plan;
                s.Edition = rec.Plan;
                s.LicenseKeyMasked = MaskKey(rec.LicenseKey);
                s.BoundBoardSerial = recBoardSerial;
                DateTime until;
                // until comes back as MaxValue when the record has no usable dates, which is shown
                // as "updates included" with no expiry.
                s.UpdatesEntitled = UpdatesWindow(rec, now, out until);
                s.UpdatesExpireUtc = until == DateTime.MaxValue ? (DateTime?)null : until;
                s.Message = "Licensed" + (rec.Plan.Length > 0 ? " — " + rec.Plan : "")
                    + " — board " + recBoardSerial
                    + (s.UpdatesEntitled
                        ? (until == DateTime.MaxValue ? " — updates included" : " — updates until " + until.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                        : " — update entitlement ended " + until.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                Log(state + ": " + s.Message);
            }
            else if (fileHasSignature)
            {
                // A present-but-unverifiable fallback token.
                state = LicenseState.Tampered;
                s.FullFeaturesEnabled = false;
                s.UpdatesEntitled = false;
                s.Message = "The offline license file is not genuine (" + payloadError
                    + "). Re-activate with your original license key. "
                    + "The app keeps running for basic operation.";
                Log("TAMPERED (token): " + payloadError);
            }
            else if (payload != null)
            {
                // A genuine fallback token governs; it is bound to its board.
                FillTokenInfo(s, payload);
                bool matched = false;
                // The board match is case-insensitive. Any connected board carrying the token's
                // serial counts, not just the first.
                foreach (var serial in boards)
                    if (string.Equals(serial, payload.BoardSerial, StringComparison.OrdinalIgnoreCase))
                    { matched = true; break; }
                state = matched ? LicenseState.Licensed : LicenseState.LicensedWrongBoard;
                // The update entitlement does not depend on the board match and includes the
                // expiry instant itself.
                s.UpdatesEntitled = now <= payload.ExpiresUtc;
                s.FullFeaturesEnabled = matched;
                s.Message = matched
                    ? "Licensed to board " + payload.BoardSerial
                        + (s.UpdatesEntitled
                            ? " — updates until " + payload.ExpiresUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                            : " — update entitlement ended " + payload.ExpiresUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                    : "License is bound to board " + payload.BoardSerial + " which is not connected"
                        + (boards.Count > 0 ? " (connected: " + string.Join(", ", s.ConnectedBoardSerials.ToArray()) + ")" : "")
                        + " — board-dependent licensed features are paused; basic operation continues.";
                Log(state + ": " + s.Message);
            }
            else if (_cache.LooksLikeRecord)
            {
                // A record exists, but for no connected board.
                state = LicenseState.LicensedWrongBoard;
                s.FullFeaturesEnabled = false;
                s.Message = boards.Count > 0
                    ? "This copy is activated to a different Dynomotion board (connected: "
                        + string.Join(", ", s.ConnectedBoardSerials.ToArray())
                        + ") — board-dependent licensed features are paused; basic operation continues."
                    : "This copy is activated, but no Dynomotion board is connected — connect the board it was activated on; basic operation continues.";
                Log(state + ": " + s.Message);
            }
            else if (s.TrialActive)
            {
                state = LicenseState.UnlicensedTrial;
                s.FullFeaturesEnabled = true; // trial = full features
                s.Message = "Trial — " + s.TrialDaysRemaining.ToString() + " day(s) of the full-feature trial remaining.";
                Log(state + ": " + s.Message);
            }
            else
            {
                state = LicenseState.TrialExpired;
                s.FullFeaturesEnabled = false; // licensed extras paused; basic operation continues
                s.Message = "The " + TrialDays.ToString() + "-day trial has ended. Basic operation continues; purchase a license to keep the full feature set.";
                Log(state + ": " + s.Message);
            }
            s.State = state;

            return s;
        }

        /// <summary>Firmware update window: license creation date plus
        /// RollbackToleranceHours months, or the license expiration when that is
        /// later. No dates at all → updates included. False at/past the deadline.</summary>
        private static bool UpdatesWindow(LicenseCache.Record rec, DateTime now, out DateTime until)
        {
            // Starts at MinValue so that, when neither date parses, the sentinel falls through to
            // "no deadline" below.
            until = DateTime.MinValue;
            try
            {
                DateTime created;
                if (Freemius.TryParseStamp(rec.LicenseCreatedUtc, out created))
                    until = created.AddMonths(RollbackToleranceHours);
                DateTime expiry;
                // The later of the expiration and the creation-based deadline wins. If only the
                // expiration parses, it becomes the deadline on its own.
                if (Freemius.TryParseStamp(rec.Expiration, out expiry) && expiry > until)
                    until = expiry;
            }
            catch { until = DateTime.MinValue; }
            // With no usable date, updates stay entitled indefinitely, reported as MaxValue.
            if (until == DateTime.MinValue) { until = DateTime.MaxValue; return true; }
            // The window is exclusive: at the deadline instant, entitlement has ended.
            return now < until;
        }

        private static void FillTokenInfo(LicenseStatus st, LicensePayload p)
        {
            if (p == null) return;
            st.Edition = p.Edition;
            st.LicenseKeyMasked = MaskKey(p.LicenseKey);
            st.BoundBoardSerial = p.BoardSerial;
            st.UpdatesExpireUtc = p.ExpiresUtc;
        }

        /// <summary>Key masking for DISPLAY (e.g. H7KQ-****-****-09XW).</summary>
        public static string MaskKey(string key)
        {
            // Keys of 8 characters or fewer are returned unmasked. A key with three or more dash
            // groups keeps its first and last groups. Otherwise four characters are kept at each
            // end; for example, "ABCDEF-GHIJKL" (13 chars) becomes "ABCD*****IJKL".
            if (string.IsNullOrEmpty(key)) return "";
            if (key.Length <= 8) return key;
            var parts = key.Split('-');
            if (parts.Length >= 3)
            {
                for (int i = 1; i < parts.Length - 1; i++)
                    parts[i] = new string('*', parts[i].Length);
                return string.Join("-", parts);
            }
            return key.Substring(0, 4) + new string('*', key.Length - 8) + key.Substring(key.Length - 4);
        }

        // ---------------- integrity (TTL-cached) ----------------

        public void ForceIntegrityRecheck()
        {
            // Resetting the timestamp to MinValue makes the next Evaluate rehash regardless of the
            // TTL.
            lock (_gate) { _integrityCheckedUtc = DateTime.MinValue; }
        }

        private void RunIntegrityCheck(DateTime now)
        {
            // The cache is used only after a prior check, within the TTL, and when now is not
            // earlier than that check. A clock moved backwards therefore forces a fresh check.
            if (_integrityCheckedUtc != DateTime.MinValue
                && (now - _integrityCheckedUtc) < IntegrityTtl
                && now >= _integrityCheckedUtc)
                return;
            // The manifest is looked for relative to the data folder's parent. For example,
            // "C:\App\Data\" is trimmed to "C:\App\Data", whose parent "C:\App" is passed to
            // VerifyManifest.
            var exeDir = Path.GetDirectoryName(Path.GetFullPath(_dataDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            string detail;
            _integrityCached = IntegrityCheck.VerifyManifest(exeDir, out detail);
            _integrityDetail = detail ?? "";
            _integrityCheckedUtc = now;
            // Only results other than Passed are logged, which keeps repeated clean checks quiet.
            if (_integrityCached != IntegrityResult.Passed)
                Log("integrity: " + _integrityCached + " (" + _integrityDetail + ")");
        }

        // ---------------- trial anchors (file + HKCU registry; take the EARLIER firstRun, LATER lastSeen) ----------------

        private void ReadTrialStores(DateTime now, out DateTime firstRun, out DateTime lastSeen)
        {
            // Sentinels make a missing value lose in the earlier/later merge at the end.
            DateTime fFile = DateTime.MaxValue, lFile = DateTime.MinValue;
            DateTime fReg = DateTime.MaxValue, lReg = DateTime.MinValue;
            try
            {
                if (File.Exists(TrialFilePath))
                {
                    foreach (var line in File.ReadAllLines(TrialFilePath))
                    {
                        var eq = line.IndexOf('=');
                        // Lines with no '=' or with '=' first are skipped, and unknown keys are
                        // ignored.
                        if (eq <= 0) continue;
                        var k = line.Substring(0, eq).Trim();
                        var v = line.Substring(eq + 1).Trim();
                        DateTime dt;
                        if (k == "FirstRunUtc" && TryParseUtc(v, out dt)) fFile = dt;
                        else if (k == "LastSeenUtc" && TryParseUtc(v, out dt)) lFile = dt;
                    }
                }
            }
            catch (Exception ex) { Log("trial file read failed (ignored): " + ex.Message); }

            if (_registrySubKey.Length > 0)
            {
                try
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(_registrySubKey))
                    {
                        if (key != null)
                        {
                            DateTime dt;
                            // A non-string registry value becomes null through "as" and is ignored
                            // like a missing one.
                            if (TryParseUtc(key.GetValue("FirstRunUtc") as string, out dt)) fReg = dt;
                            if (TryParseUtc(key.GetValue("LastSeenUtc") as string, out dt)) lReg = dt;
                        }
                    }
                }
                catch (Exception ex) { Log("trial registry read failed (ignored): " + ex.Message); }
            }

            // The earlier firstRun wins, so deleting one store does not restart the trial while
            // the other survives.
            firstRun = (fFile < fReg) ? fFile : fReg;
            // When neither store has a value, the trial starts now and WriteTrialStores records
            // it.
            if (firstRun == DateTime.MaxValue) firstRun = now; // first run ever — trial starts now
            lastSeen = (lFile > lReg) ? lFile : lReg;
            // Without a stored value, lastSeen equals now, so no rollback can be flagged.
            if (lastSeen == DateTime.MinValue) lastSeen = now;
        }

        private void WriteTrialStores(DateTime firstRun, DateTime lastSeen)
        {
            var f = firstRun.ToString(DateFmt, CultureInfo.InvariantCulture);
            var l = lastSeen.ToString(DateFmt, CultureInfo.InvariantCulture);
            try
            {
                Directory.CreateDirectory(_dataDir);
                // The whole file is rewritten each time with CRLF line ends, in the key=value form
                // that ReadTrialStores parses.
                File.WriteAllText(TrialFilePath, "FirstRunUtc=" + f + "\r\nLastSeenUtc=" + l + "\r\n");
            }
            catch (Exception ex) { Log("trial file write failed (ignored): " + ex.Message); }

            if (_registrySubKey.Length > 0)
            {
                try
                {
                    // CreateSubKey opens the key if it exists and creates it otherwise, with write
                    // access.
                    using (var key = Registry.CurrentUser.CreateSubKey(_registrySubKey))
                    {
                        if (key != null)
                        {
                            key.SetValue("FirstRunUtc", f, RegistryValueKind.String);
                            key.SetValue("LastSeenUtc", l, RegistryValueKind.String);
                        }
                    }
                }
                catch (Exception ex) { Log("trial registry write failed (ignored): " + ex.Message); }
            }
        }

        private static bool TryParseUtc(string s, out DateTime utc)
        {
            utc = DateTime.MinValue;
            if (string.IsNullOrEmpty(s)) return false;
            // The exact stored format is tried first, then a general invariant-culture parse. Both
            // treat values without a zone as UTC and return UTC.
            return DateTime.TryParseExact(s, DateFmt, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc)
                || DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc);
        }

        private void Log(string msg)
        {
            // Every message gets the "license: " prefix.
            try { _log("license: " + msg); }
            catch { /* never let logging bring the app down */ }
        }
        /// <summary>
        /// Result of ActivateFromFreemius. Ok is set only after the record was saved, and the
        /// string fields default to empty rather than null.
        /// </summary>
        public sealed class ActivationOutcome
        {
            public bool Ok;
            public bool Offline;
            public bool LimitReached;
            public string Message = "";
            public string Plan = "";
        }
    }
}
