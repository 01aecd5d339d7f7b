namespace ColdPulse.Core.Mapping;

/// <summary>
/// What the mapper edits for one controller. A new profile is empty, which is pure passthrough.
/// An element sits in at most one of <see cref="PadRemaps"/> and <see cref="KeyRemaps"/>.
/// </summary>
public sealed class MappingProfile
{
    /// <summary>Element → the pad element it presses instead of itself.</summary>
    public Dictionary<PadElement, PadElement> PadRemaps { get; } = new();

    /// <summary>Element → the keyboard key it holds down instead of itself (its value is the
    /// Windows virtual-key code).</summary>
    public Dictionary<PadElement, ConsoleKey> KeyRemaps { get; } = new();

    /// <summary>Element → turbo rate in presses per second; 0 or absent is no turbo.</summary>
    public Dictionary<PadElement, int> Turbo { get; } = new();

    /// <summary>When set, turbo fires only while this element is held; when null, whenever a
    /// turbo element is held.</summary>
    public PadElement? TurboActivator { get; set; }
}
