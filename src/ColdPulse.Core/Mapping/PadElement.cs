using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace ColdPulse.Core.Mapping;

/// <summary>
/// One controller element.
/// </summary>
public enum PadElement
{
    /// <summary>A face button.</summary>
    ButtonA, ButtonB, ButtonX, ButtonY,
    /// <summary>Bumpers.</summary>
    LeftShoulder, RightShoulder,
    /// <summary>Analog triggers.</summary>
    LeftTrigger, RightTrigger,
    /// <summary>Center buttons.</summary>
    Start, Back, Guide,
    /// <summary>Stick clicks.</summary>
    LeftStickClick, RightStickClick,
    /// <summary>D-pad directions.</summary>
    DpadUp, DpadDown, DpadLeft, DpadRight,
    /// <summary>Left stick, one direction per side.</summary>
    LeftStickDirectionUp, LeftStickDirectionDown, LeftStickDirectionLeft, LeftStickDirectionRight,
    /// <summary>Right stick, one direction per side.</summary>
    RightStickDirectionUp, RightStickDirectionDown, RightStickDirectionLeft, RightStickDirectionRight,
}
