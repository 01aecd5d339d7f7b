/*
 * Names the licence states; Unknown is first, so it is the zero default value.
 */
namespace AlteTix.Licensing;

public enum LicenseStatus
{
    Unknown,
    Licensed,
    Trial,
    TrialEnded,
    Moved,
    Revoked,
    Suspended,
    Expired,
    NeedsInternet,
    Error,
}
