namespace TELBELIA.DomainModel.Billing
{
    /// <summary>
    /// Institutional and CMS_1500 are new claims (BASE) and A8 an adjustment, so every form
    /// button takes the matching branch of SendClaim.
    /// </summary>
    public enum ClaimType
    {
        BASE,
        ADJUSTMENT,
        VOID,
        Institutional = BASE,
        CMS_1500 = BASE,
        A8 = ADJUSTMENT
    }
}
