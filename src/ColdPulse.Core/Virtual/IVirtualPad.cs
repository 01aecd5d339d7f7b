using ColdPulse.Core.Input;

namespace ColdPulse.Core.Virtual;

/// <summary>The virtual controller shapes ColdPulse can create.</summary>
public enum VirtualPadType
{
    /// <summary>
    /// Member order sets the underlying values (Xbox360 = 0, DualShock4 = 1), so reordering changes
    /// any cast or stored value.
    /// </summary>
    Xbox360,
    DualShock4,
}

/// <summary>
/// A system-wide gamepad, independent of ViGEm's concrete target classes.
/// </summary>
public interface IVirtualPad : IDisposable
{
    /// <summary>Plugs the pad in.</summary>
    void Connect();

    /// <summary>Unplugs the pad.</summary>
    void Disconnect();

    /// <summary>Sends the pad's full current state in one report.</summary>
    void Feed(in GamepadState state);

    /// <summary>
    /// Raised with the two motor values for every feedback report the pad receives.
    /// </summary>
    event Action<byte, byte> FeedbackReceived;
}
