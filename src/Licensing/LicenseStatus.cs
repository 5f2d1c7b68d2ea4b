/*
 * Holds license, trial, update-entitlement and board-binding facts as public fields for other code
 * to read. Only Licensed is computed, from State, and BasicOperationAllowed returns true whatever
 * the state.
 */
using System;
using System.Collections.Generic;

namespace TorveFen.Licensing
{
    /// <summary>
    /// Everything the rest of the app needs to know about a license, gathered
    /// in one place.
    /// </summary>
    public sealed class LicenseStatus
    {
        public LicenseState State;
        public bool UpdatesEntitled;
        public DateTime? UpdatesExpireUtc;
        public bool TrialActive;
        public int TrialDaysRemaining;
        public bool FullFeaturesEnabled;
        public bool FreemiusActivated;
        public string BoardEnumReason;
        public string IntegrityDetail = "";
        public string Message = "";
        public string Plan = "";
        public string Edition = "";
        public string LicenseKeyMasked = "";
        public string BoundBoardSerial = "";
        /// <summary>
        /// Starts as an empty list rather than null, so callers can add or enumerate without a null
        /// check.
        /// </summary>
        public List<string> ConnectedBoardSerials = new List<string>();
        public IntegrityResult Integrity;
        public bool Licensed { get { return State == LicenseState.Licensed; } }
        public bool BasicOperationAllowed { get { return true; } }
    }
}
