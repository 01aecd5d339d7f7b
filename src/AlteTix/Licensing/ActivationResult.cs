namespace AlteTix.Licensing;

/// <summary>What came back from activating, verifying or refreshing a licence.</summary>
public sealed record ActivationResult(bool Success, LicenseState State, string MessageEn, string MessageAr)
{
    /// <summary>The message in the language chosen in <see cref="LicenseConfig.Language"/>.</summary>
    public string Message => AlteTixLicense.Config.Language == "ar" ? MessageAr : MessageEn;
}
