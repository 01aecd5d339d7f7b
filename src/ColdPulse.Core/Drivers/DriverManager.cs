using Nefarius.Drivers.HidHide;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Exceptions;

namespace ColdPulse.Core.Drivers;

/// <summary>Status of one kernel driver the app depends on.</summary>
/// <param name="Name">Human-readable name.</param>
/// <param name="Installed">True if the driver responds right now.</param>
/// <param name="DownloadUrl">Page with the installer.</param>
/// <param name="Tip">Why ColdPulse needs it, one line.</param>
public sealed record DriverInfo(string Name, bool Installed, string DownloadUrl, string Tip);

/// <summary>
/// Detects the two kernel drivers ColdPulse cannot work without.
/// </summary>
public sealed class DriverManager
{
    /// <summary>
    /// Both links go to the latest-release page rather than to a fixed version.
    /// </summary>
    public const string ViGEmDownloadUrl =
        "https://github.com/nefarius/ViGEmBus/releases/latest";
    public const string HidHideDownloadUrl =
        "https://github.com/nefarius/HidHide/releases/latest";

    /// <summary>True if the ViGEmBus controller engine responds.</summary>
    public bool IsViGEmInstalled()
    {
        try
        {
            // Constructing the client is the probe: it opens the bus device, so
            // a missing driver throws immediately and a working one connects.
            using var _ = new ViGEmClient();
            // Disposal at the end of the using closes the probe's connection, so no client stays
            // open after the check.
            return true;
        }
        catch (VigemBusNotFoundException)
        {
            // The expected case when the bus driver is absent.
            return false;
        }
        catch
        {
            // Any other failure to open the bus also counts as not installed, so callers only ever
            // get true or false.
            return false;
        }
    }

    /// <summary>True if the HidHide filter driver responds.</summary>
    public bool IsHidHideInstalled()
    {
        try
        {
            // If construction or the query throws, the catch below reports false.
            return new HidHideControlService().IsInstalled;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Status + install hints for ViGEmBus.</summary>
    public DriverInfo GetViGEmInfo() => new(
        Name: "ViGEmBus (virtual controller engine)",
        Installed: IsViGEmInstalled(),
        DownloadUrl: ViGEmDownloadUrl,
        Tip: "Run the installer, accept the driver prompt, reboot if asked. " +
             "This is what lets ColdPulse create the fake controller games will see.");

    /// <summary>Status + install hints for HidHide.</summary>
    public DriverInfo GetHidHideInfo() => new(
        Name: "HidHide (hides your real controller)",
        Installed: IsHidHideInstalled(),
        DownloadUrl: HidHideDownloadUrl,
        Tip: "Install ONLY the driver and reboot. You never need to open the " +
             "\"HidHide Configuration Client\" — ColdPulse controls it for you.");

    /// <summary>True when both drivers are installed and usable.</summary>
    public bool AllReady() => IsViGEmInstalled() && IsHidHideInstalled();
}
