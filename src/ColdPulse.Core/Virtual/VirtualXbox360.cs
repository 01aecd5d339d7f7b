using ColdPulse.Core.Input;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace ColdPulse.Core.Virtual;

/// <summary>
/// Virtual Xbox 360 pad on ViGEmBus, the twin of <see cref="VirtualDualShock4"/>: the full state
/// is batched and submitted as one report per feed; rumble written by a game is raised as
/// <see cref="FeedbackReceived"/>. Sticks and triggers carry the source's XInput values as they are.
/// </summary>
public sealed class VirtualXbox360 : IVirtualPad, IDisposable
{
    private readonly IXbox360Controller _pad;
    private bool _connected;

    public event Action<byte, byte>? FeedbackReceived;

    public VirtualXbox360(ViGEmClient client)
    {
        _pad = client.CreateXbox360Controller();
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
        _pad.SetButtonState(Xbox360Button.A, s.A);
        _pad.SetButtonState(Xbox360Button.B, s.B);
        _pad.SetButtonState(Xbox360Button.X, s.X);
        _pad.SetButtonState(Xbox360Button.Y, s.Y);
        _pad.SetButtonState(Xbox360Button.Start, s.Start);
        _pad.SetButtonState(Xbox360Button.Back, s.Back);
        _pad.SetButtonState(Xbox360Button.Guide, s.Guide);
        _pad.SetButtonState(Xbox360Button.LeftShoulder, s.LeftShoulder);
        _pad.SetButtonState(Xbox360Button.RightShoulder, s.RightShoulder);
        _pad.SetButtonState(Xbox360Button.LeftThumb, s.LeftThumb);
        _pad.SetButtonState(Xbox360Button.RightThumb, s.RightThumb);
        _pad.SetButtonState(Xbox360Button.Up, s.DpadUp);
        _pad.SetButtonState(Xbox360Button.Down, s.DpadDown);
        _pad.SetButtonState(Xbox360Button.Left, s.DpadLeft);
        _pad.SetButtonState(Xbox360Button.Right, s.DpadRight);
        _pad.SetSliderValue(Xbox360Slider.LeftTrigger, s.LeftTrigger);
        _pad.SetSliderValue(Xbox360Slider.RightTrigger, s.RightTrigger);
        _pad.SetAxisValue(Xbox360Axis.LeftThumbX, s.LeftStickX);
        _pad.SetAxisValue(Xbox360Axis.LeftThumbY, s.LeftStickY);
        _pad.SetAxisValue(Xbox360Axis.RightThumbX, s.RightStickX);
        _pad.SetAxisValue(Xbox360Axis.RightThumbY, s.RightStickY);
        _pad.SubmitReport();
    }

    /// <summary>
    /// Disconnect can throw if the bus is already gone; dispose must not fail during shutdown.
    /// </summary>
    public void Dispose() { try { Disconnect(); } catch { } }
}
