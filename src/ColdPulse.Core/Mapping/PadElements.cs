using ColdPulse.Core.Input;

namespace ColdPulse.Core.Mapping;

/// <summary>Reads and writes one <see cref="PadElement"/> of a <see cref="GamepadState"/>.</summary>
public static class PadElements
{
    /// <summary>A trigger above 30 of 255 is pressed, the same cut as the DS4 digital bit.</summary>
    public const byte TriggerThreshold = 30;

    /// <summary>A stick direction is pressed past half of full travel that way.</summary>
    public const int StickThreshold = 16384;

    public static bool IsPressed(ref GamepadState s, PadElement e)
    {
        if (IsTrigger(e)) return Trigger(ref s, e) > TriggerThreshold;
        if (IsStickDirection(e)) return Axis(ref s, e, out int sign) * sign > StickThreshold;
        return Button(ref s, e);
    }

    internal static bool IsTrigger(PadElement e) => e is PadElement.LeftTrigger or PadElement.RightTrigger;

    internal static bool IsStickDirection(PadElement e) => e >= PadElement.LeftStickDirectionUp;

    internal static ref byte Trigger(ref GamepadState s, PadElement e)
    {
        if (e == PadElement.LeftTrigger) return ref s.LeftTrigger;
        return ref s.RightTrigger;
    }

    /// <summary>The stick axis a direction moves, with <paramref name="sign"/> +1 for up and
    /// right (Y is up positive) and -1 for down and left.</summary>
    internal static ref short Axis(ref GamepadState s, PadElement e, out int sign)
    {
        sign = e is PadElement.LeftStickDirectionUp or PadElement.LeftStickDirectionRight
                 or PadElement.RightStickDirectionUp or PadElement.RightStickDirectionRight ? 1 : -1;
        switch (e)
        {
            case PadElement.LeftStickDirectionUp: case PadElement.LeftStickDirectionDown: return ref s.LeftStickY;
            case PadElement.LeftStickDirectionLeft: case PadElement.LeftStickDirectionRight: return ref s.LeftStickX;
            case PadElement.RightStickDirectionUp: case PadElement.RightStickDirectionDown: return ref s.RightStickY;
            default: return ref s.RightStickX;
        }
    }

    internal static ref bool Button(ref GamepadState s, PadElement e)
    {
        switch (e)
        {
            case PadElement.ButtonA: return ref s.A;
            case PadElement.ButtonB: return ref s.B;
            case PadElement.ButtonX: return ref s.X;
            case PadElement.ButtonY: return ref s.Y;
            case PadElement.LeftShoulder: return ref s.LeftShoulder;
            case PadElement.RightShoulder: return ref s.RightShoulder;
            case PadElement.Start: return ref s.Start;
            case PadElement.Back: return ref s.Back;
            case PadElement.Guide: return ref s.Guide;
            case PadElement.LeftStickClick: return ref s.LeftThumb;
            case PadElement.RightStickClick: return ref s.RightThumb;
            case PadElement.DpadUp: return ref s.DpadUp;
            case PadElement.DpadDown: return ref s.DpadDown;
            case PadElement.DpadLeft: return ref s.DpadLeft;
            case PadElement.DpadRight: return ref s.DpadRight;
            default: throw new ArgumentOutOfRangeException(nameof(e), e, "Not a button.");
        }
    }
}
