/*
 * Presents a ViGEmBus DualShock 4 target as an IVirtualPad, translating each GamepadState into DS4
 * buttons, trigger sliders, d-pad and stick axes that are sent as one report per Feed call.
 * Connect must come before Feed, since Feed does nothing while disconnected. Rumble written by a
 * game arrives as raw 0..255 large and small motor values through FeedbackReceived.
 */
using ColdPulse.Core.Input;
using ColdPulse.Core.Mapping;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.DualShock4;

namespace ColdPulse.Core.Virtual;

/// <summary>
/// Virtual Sony DualShock 4 on ViGEmBus. The full state is batched and submitted as one report per
/// feed; rumble written by a game is raised as <see cref="FeedbackReceived"/>.
/// DS4 trigger sliders: 0x00 released → 0xFF full press.
/// </summary>
public sealed class VirtualDualShock4 : IVirtualPad, IDisposable
{
    private readonly IDualShock4Controller _pad;
    /// <summary>
    /// Guards Connect and Disconnect so repeated calls do not reach the bus, and makes Feed a no-op
    /// outside a connection.
    /// </summary>
    private bool _connected;

    public event Action<byte, byte>? FeedbackReceived;

    public VirtualDualShock4(ViGEmClient client)
    {
        _pad = client.CreateDualShock4Controller();
        _pad.AutoSubmitReport = false;   // batch the full state + one SubmitReport per poll
        _pad.FeedbackReceived += (_, e) => FeedbackReceived?.Invoke(e.LargeMotor, e.SmallMotor);
    }

    public void Connect()
    {
        if (_connected) return;
        _pad.Connect();
        _connected = true;
    }

    public void Disconnect()
    {
        if (!_connected) return;
        _pad.Disconnect();
        _connected = false;
    }

    public void Feed(in GamepadState s)
    {
        if (!_connected) return;
        _pad.SetButtonState(DualShock4Button.Cross, s.A);
        _pad.SetButtonState(DualShock4Button.Circle, s.B);
        _pad.SetButtonState(DualShock4Button.Square, s.X);
        _pad.SetButtonState(DualShock4Button.Triangle, s.Y);
        _pad.SetButtonState(DualShock4Button.Options, s.Start);
        _pad.SetButtonState(DualShock4Button.Share, s.Back);
        _pad.SetButtonState(DualShock4Button.ShoulderLeft, s.LeftShoulder);
        _pad.SetButtonState(DualShock4Button.ShoulderRight, s.RightShoulder);
        _pad.SetButtonState(DualShock4Button.ThumbLeft, s.LeftThumb);
        _pad.SetButtonState(DualShock4Button.ThumbRight, s.RightThumb);
        // The digital trigger bits fire only above PadElements.TriggerThreshold, while the sliders
        // below still carry the full analog value.
        _pad.SetButtonState(DualShock4Button.TriggerLeft, s.LeftTrigger > PadElements.TriggerThreshold);
        _pad.SetButtonState(DualShock4Button.TriggerRight, s.RightTrigger > PadElements.TriggerThreshold);
        // sliders: full 0..255 range, same as source
        _pad.SetSliderValue(DualShock4Slider.LeftTrigger, s.LeftTrigger);
        _pad.SetSliderValue(DualShock4Slider.RightTrigger, s.RightTrigger);
        _pad.SetDPadDirection(ToDpad(in s));
        _pad.SetAxisValue(DualShock4Axis.LeftThumbX, ToByte(s.LeftStickX));
        _pad.SetAxisValue(DualShock4Axis.LeftThumbY, ToByteInverted(s.LeftStickY));
        _pad.SetAxisValue(DualShock4Axis.RightThumbX, ToByte(s.RightStickX));
        _pad.SetAxisValue(DualShock4Axis.RightThumbY, ToByteInverted(s.RightStickY));
        _pad.SubmitReport();
    }

    /// <summary>
    /// Shifts the signed range up to 0..65535 and keeps the high byte, so -32768 gives 0, 0 gives
    /// 128 and 32767 gives 255.
    /// </summary>
    private static byte ToByte(short v) => (byte)((v + 32768) >> 8);
    /// <summary>
    /// Mirrors ToByte so an upward stick maps low: 32767 gives 0, 0 gives 127 and -32768 gives 255.
    /// </summary>
    private static byte ToByteInverted(short v) => (byte)(255 - ((v + 32768) >> 8));

    /// <summary>
    /// Diagonals are checked first, so Up with Left gives Northwest; Up with Down and nothing else
    /// gives North because Up is tested before Down.
    /// </summary>
    private static DualShock4DPadDirection ToDpad(in GamepadState s)
    {
        if (s.DpadUp && s.DpadLeft) return DualShock4DPadDirection.Northwest;
        if (s.DpadUp && s.DpadRight) return DualShock4DPadDirection.Northeast;
        if (s.DpadDown && s.DpadLeft) return DualShock4DPadDirection.Southwest;
        if (s.DpadDown && s.DpadRight) return DualShock4DPadDirection.Southeast;
        if (s.DpadUp) return DualShock4DPadDirection.North;
        if (s.DpadDown) return DualShock4DPadDirection.South;
        if (s.DpadLeft) return DualShock4DPadDirection.West;
        if (s.DpadRight) return DualShock4DPadDirection.East;
        return DualShock4DPadDirection.None;
    }

    /// <summary>
    /// Swallows any exception from Disconnect so disposal never throws.
    /// </summary>
    public void Dispose() { try { Disconnect(); } catch { } }
}
