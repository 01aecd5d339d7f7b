namespace ColdPulse.Core.Hiding;

/// <summary>
/// A game-controller-shaped device currently attached to the PC.
/// </summary>
/// <param name="InstanceId">
/// The Windows device-instance path, e.g. <c>HID\VID_045E&amp;PID_028E\2&amp;...</c>.
/// </param>
/// <param name="FriendlyName">What the user sees in Device Manager, e.g. "Xbox Wireless Controller".</param>
/// <param name="IsXInput">True for devices that are already speaking XInput.</param>
public sealed record PhysicalDevice(string InstanceId, string FriendlyName, bool IsXInput)
{
    /// <summary>
    /// Overrides the record's generated ToString, so only the name and an XInput tag are shown
    /// instead of every property.
    /// </summary>
    public override string ToString() =>
        FriendlyName + (IsXInput ? "  (Xbox/XInput)" : "");
}
