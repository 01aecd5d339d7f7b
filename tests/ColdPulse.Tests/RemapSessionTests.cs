/*
 * Checks that a RemapSession applies a profile remap from a fake physical pad to a ViGEm virtual
 * pad, and that feedback from that virtual pad returns as rumble. TestPad reports a fixed state
 * and records rumble, and WaitFor polls until the remapped press shows up.
 */
using ColdPulse.Core;
using ColdPulse.Core.Input;
using ColdPulse.Core.Mapping;
using ColdPulse.Core.Virtual;
using Nefarius.ViGEm.Client;

namespace ColdPulse.Tests;

/// <summary>A physical pad played by the test: it reports a fixed state and records rumble.</summary>
internal sealed class TestPad : IGamepadSource
{
    public GamepadState State;
    public (float Left, float Right)? Vibration;
    public string Id => "test-pad";
    public string Name => "Test pad";
    public ushort Vid => 0x054C;
    public ushort Pid => 0x0CE6;
    public string Backend => "Test";
    public BatteryState Battery => BatteryState.Full;
    public bool CanRumble => true;
    public GamepadState? TryRead() => State;
    /// <summary>
    /// Only nonzero rumble is recorded, so a later stop with both motors at zero leaves the last
    /// value in place.
    /// </summary>
    public void SetVibration(float left, float right) { if (left > 0 || right > 0) Vibration = (left, right); }
}

public class RemapSessionTests
{
    internal static bool WaitFor(Func<bool> condition)
    {
        // Polls every 5 ms for up to 5 seconds and returns false on timeout, so the assertion
        // fails instead of hanging.
        for (var until = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < until; Thread.Sleep(5))
            if (condition()) return true;
        return false;
    }

    /// <summary>
    /// Each row names the remap target and source buttons as that virtual pad type calls them.
    /// </summary>
    [Theory]
    [InlineData(VirtualPadType.Xbox360, "B", "A")]
    [InlineData(VirtualPadType.DualShock4, "Circle", "Cross")]
    public void RemappedPressReachesTheVirtualPadAndRumbleComesBack(VirtualPadType type, string target, string source)
    {
        var pad = new TestPad { State = new GamepadState { A = true } };
        var profile = new MappingProfile();
        profile.PadRemaps[PadElement.ButtonA] = PadElement.ButtonB;
        using var client = new ViGEmClient();
        using var session = new RemapSession(pad, client) { OutputType = type };
        session.SetProfile(profile);

        session.Start();

        var virtualPad = Assert.Single(client.Targets);
        Assert.True(virtualPad.IsConnected);
        Assert.True(WaitFor(() => virtualPad[target] == 1));
        Assert.Equal(0, virtualPad[source]);

        // The asserted values match each byte divided by 255: 255 gives 1 and 51 gives 0.2.
        virtualPad.RaiseFeedback(255, 51);
        Assert.Equal((1f, 0.2f), pad.Vibration);

        session.Stop();
        Assert.False(virtualPad.IsConnected);
        Assert.False(session.IsRunning);
    }
}
