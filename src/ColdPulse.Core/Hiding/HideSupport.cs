using ColdPulse.Core.Input;
using Nefarius.Drivers.HidHide;

namespace ColdPulse.Core.Hiding;

/// <summary>Whether HidHide can hide a given physical device.</summary>
public enum HideSupport
{
    /// <summary>HidHide can hide it.</summary>
    Yes,

    /// <summary>HidHide cannot hide it.</summary>
    No,

    /// <summary>HidHide is not available right now, so we cannot tell.</summary>
    Unknown
}
