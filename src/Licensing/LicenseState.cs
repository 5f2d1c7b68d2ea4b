namespace TorveFen.Licensing
{
    /// <summary>
    /// The outcome of one license evaluation. The zero member is TrialExpired, so a status nobody
    /// filled in (new LicenseStatus()) reads as locked, never as Licensed.
    /// </summary>
    public enum LicenseState
    {
        TrialExpired = 0,
        Tampered,
        LicensedWrongBoard,
        UnlicensedTrial,
        Licensed
    }

    /// <summary>
    /// The outcome of the shipped-files manifest check. The zero member is Skipped, so a result
    /// that was never computed reads as "not checked", not as Passed.
    /// </summary>
    public enum IntegrityResult
    {
        Skipped = 0,
        Passed,
        Failed
    }
}
