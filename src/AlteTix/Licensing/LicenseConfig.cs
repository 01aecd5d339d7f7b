/*
 * Holds the settings a product passes once to AlteTixLicense.Configure; the licensing client
 * reads them on every check, activation and message.
 */
namespace AlteTix.Licensing;

/// <summary>Everything a product tells the licensing client.</summary>
public sealed class LicenseConfig
{
    /// <summary>Your product id, as the licensing server knows it.</summary>
    public string AppId { get; set; } = "";

    /// <summary>Shown in messages.</summary>
    public string AppName { get; set; } = "";

    /// <summary>
    /// Sent as "ver" with every check and activation request, and placed in the User-Agent header
    /// next to AppId.
    /// </summary>
    public string AppVersion { get; set; } = "";

    /// <summary>UI language: "en" or "ar".</summary>
    public string Language { get; set; } = "en";

    /// <summary>The shared licensing server. Leave this as it is.</summary>
    public string ServerUrl { get; set; } = "https://license-server.example/api/lic.php";

    /// <summary>The licensing server's public key.</summary>
    public string PublicKey { get; set; } = AlteTixLicense.AlteTixPublicKey;

    /// <summary>How often a running program re-checks its licence in the background.</summary>
    public TimeSpan CheckEvery { get; set; } = TimeSpan.FromHours(6);
}
