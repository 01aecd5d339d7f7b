namespace ColdPulse.Core.Input;

/// <summary>
/// Battery state, normalised across vendors.
/// </summary>
public enum BatteryState
{
    /// <summary>Couldn't be read or not applicable.</summary>
    Unknown = 0,

    /// <summary>Wired (USB or carrier attached).</summary>
    Wired = 1,

    /// <summary>Empty.</summary>
    Empty = 2,

    /// <summary>Low.</summary>
    Low = 3,

    /// <summary>Roughly half.</summary>
    Medium = 4,

    /// <summary>Full charge.</summary>
    Full = 5
}

/// <summary>
/// A physical gamepad the app can talk to.
/// </summary>
public interface IGamepadSource
{
    /// <summary>
    /// Backend-stable identifier of the physical device.
    /// </summary>
    string Id { get; }

    /// <summary>Friendly device name for UI display.</summary>
    string Name { get; }

    /// <summary>USB vendor id (<c>0x045E</c> = Microsoft, <c>0x054C</c> = Sony).</summary>
    ushort Vid { get; }

    /// <summary>USB product id.</summary>
    ushort Pid { get; }

    /// <summary>
    /// Short backend identifier, e.g. <c>"XInput"</c> or <c>"HID"</c>.
    /// </summary>
    string Backend { get; }

    /// <summary>Last battery reading (returns <see cref="BatteryState.Unknown"/> if unsupported).</summary>
    BatteryState Battery { get; }

    /// <summary>
    /// True if the device supports rumble/vibration output.
    /// </summary>
    bool CanRumble { get; }

    /// <summary>
    /// Reads the current gamepad state. Returns null when the device is gone or
    /// when the read fails.
    /// </summary>
    GamepadState? TryRead();

    /// <summary>
    /// Drives the rumble motors. <paramref name="left"/> is the heavy / low-frequency
    /// motor and <paramref name="right"/> is the light / high-frequency one.
    /// </summary>
    void SetVibration(float left, float right);
}
