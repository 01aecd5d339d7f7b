using System.Diagnostics;
using System.Runtime.InteropServices;
using ColdPulse.Core.Input;

namespace ColdPulse.Core.Mapping;

/// <summary>
/// Applies one <see cref="MappingProfile"/> to each poll. The profile is copied when the engine is
/// made, so the mapper can edit it while the poll loop runs; a new engine takes the edits.
/// A remapped element lets go of its own place and presses its target with its own travel, so
/// swaps work; a key remap holds its key down through SendInput while the element is on; a turbo
/// element is on for the first half of each 1/rate period from its press, while the activator (if
/// any) is held, and plain held otherwise.
/// </summary>
public sealed class RemapEngine
{
    private readonly Dictionary<PadElement, PadElement> _pad;
    private readonly Dictionary<PadElement, ConsoleKey> _keys;
    private readonly Dictionary<PadElement, int> _turbo;
    private readonly PadElement? _activator;
    /// <summary>Every element the profile touches, in a fixed order.</summary>
    private readonly PadElement[] _elements;
    private readonly Dictionary<PadElement, long> _turboSince = new();
    private readonly HashSet<ConsoleKey> _held = new();
    private readonly HashSet<ConsoleKey> _want = new();

    /// <summary>Milliseconds on a steady clock; tests may set their own.</summary>
    internal Func<long> Clock { get; set; } = () => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;

    /// <summary>The keys this engine holds down now.</summary>
    internal IReadOnlyCollection<ConsoleKey> HeldKeys => _held;

    public RemapEngine(MappingProfile profile)
    {
        _pad = new(profile.PadRemaps);
        _keys = new(profile.KeyRemaps);
        _turbo = profile.Turbo.Where(t => t.Value > 0).ToDictionary(t => t.Key, t => t.Value);
        _activator = profile.TurboActivator;
        _elements = _pad.Keys.Concat(_keys.Keys).Concat(_turbo.Keys).Distinct().Order().ToArray();
    }

    public GamepadState Apply(GamepadState s)
    {
        var o = s;
        // Every remapped source lets go first, so a target pressed below is never cleared again.
        foreach (var e in _pad.Keys) Clear(ref o, e);
        foreach (var e in _keys.Keys) Clear(ref o, e);
        bool activatorHeld = _activator is not { } a || PadElements.IsPressed(ref s, a);
        lock (_held)
        {
            _want.Clear();
            foreach (var e in _elements)
            {
                bool on = IsOn(ref s, e, activatorHeld);
                if (_pad.TryGetValue(e, out var target)) { if (on) Press(ref o, target, Travel(ref s, e)); }
                else if (_keys.TryGetValue(e, out var key)) { if (on) _want.Add(key); }
                else if (!on) Clear(ref o, e);
            }
            foreach (var key in _held)
                if (!_want.Contains(key)) SendKey(key, up: true);
            _held.IntersectWith(_want);
            foreach (var key in _want)
                if (_held.Add(key)) SendKey(key, up: false);
        }
        return o;
    }

    public void ReleaseAllKeys()
    {
        lock (_held)
        {
            foreach (var key in _held) SendKey(key, up: true);
            _held.Clear();
        }
    }

    private bool IsOn(ref GamepadState s, PadElement e, bool activatorHeld)
    {
        bool pressed = PadElements.IsPressed(ref s, e);
        if (!pressed || !activatorHeld || !_turbo.TryGetValue(e, out int rate))
        {
            _turboSince.Remove(e);
            return pressed;
        }
        long now = Clock();
        if (!_turboSince.TryGetValue(e, out long since)) _turboSince[e] = since = now;
        // Counts the half periods since the press: even ones are on.
        return (now - since) * rate * 2 / 1000 % 2 == 0;
    }

    /// <summary>How far the element is pressed, 0..32767.</summary>
    private static int Travel(ref GamepadState s, PadElement e)
    {
        if (PadElements.IsTrigger(e)) return PadElements.Trigger(ref s, e) * 32767 / 255;
        if (PadElements.IsStickDirection(e)) return Math.Min(32767, PadElements.Axis(ref s, e, out int sign) * sign);
        return 32767;
    }

    private static void Press(ref GamepadState o, PadElement target, int travel)
    {
        if (PadElements.IsTrigger(target))
        {
            ref byte t = ref PadElements.Trigger(ref o, target);
            // Rounded up, so a trigger passed on to a trigger keeps its exact value.
            t = (byte)Math.Max(t, (travel * 255 + 32766) / 32767);
        }
        else if (PadElements.IsStickDirection(target))
        {
            ref short axis = ref PadElements.Axis(ref o, target, out int sign);
            if (axis * sign < travel) axis = (short)(travel * sign);
        }
        else PadElements.Button(ref o, target) = true;
    }

    private static void Clear(ref GamepadState o, PadElement e)
    {
        if (PadElements.IsTrigger(e)) PadElements.Trigger(ref o, e) = 0;
        else if (PadElements.IsStickDirection(e))
        {
            ref short axis = ref PadElements.Axis(ref o, e, out int sign);
            if (axis * sign > 0) axis = 0;
        }
        else PadElements.Button(ref o, e) = false;
    }

    private static void SendKey(ConsoleKey key, bool up)
    {
        var input = new KeyInput { Type = 1 /*INPUT_KEYBOARD*/, Key = new() { Vk = (ushort)key, Flags = up ? 2u /*KEYEVENTF_KEYUP*/ : 0u } };
        // A missing user32 (or a blocked desktop) only loses the key, never the poll loop.
        try { SendInput(1, new[] { input }, Marshal.SizeOf<KeyInput>()); } catch { }
    }

    /// <summary>
    /// Native INPUT holding a KEYBDINPUT. The nested struct takes the union's pointer alignment,
    /// and Padding fills the union out to MOUSEINPUT's size: 40 bytes on x64, 28 on x86.
    /// </summary>
    private struct KeyInput
    {
        public uint Type;
        public KeyboardInput Key;
        public long Padding;
    }

    private struct KeyboardInput
    {
        public ushort Vk;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, KeyInput[] inputs, int size);
}
