using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace ColdPulse.Core.Mapping;

/// <summary>
/// One controller element.
/// </summary>
public enum PadElement
{
    /// <summary>A face button.</summary>
    A, B, X, Y,
    /// <summary>Bumpers.</summary>
    LB, RB,
    /// <summary>Analog triggers.</summary>
    LT, RT,
    /// <summary>Center buttons.</summary>
    Start, Back, Guide,
    /// <summary>Stick clicks.</summary>
    LS, RS,
    /// <summary>D-pad directions.</summary>
    DpadUp, DpadDown, DpadLeft, DpadRight,
    /// <summary>Left stick, one direction per side.</summary>
    LSUp, LSDown, LSLeft, LSRight,
    /// <summary>Right stick, one direction per side.</summary>
    RSUp, RSDown, RSLeft, RSRight,
}
