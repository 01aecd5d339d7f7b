using System.Diagnostics;
using ColdPulse.Core.Input;
using ColdPulse.Core.Mapping;
using ColdPulse.Core.Virtual;
using Nefarius.ViGEm.Client;

namespace ColdPulse.Core;

/// <summary>
/// Test-window driver: watches XInput slots, attaches to the first connected pad,
/// runs a ~1 ms poll+feed loop on a background task (not on any UI thread).
/// The loop applies the active mapping profile via <see cref="RemapEngine"/>
/// and feeds an Xbox 360 pad (default), or a Sony DualShock 4 when that option is selected.
/// </summary>
public sealed class PassthroughEngine : IDisposable
{
    private ViGEmClient? _client;
    private IVirtualPad? _virtual;
    private XInputReader? _source;
    /// <summary>
    /// volatile so the loop thread sees a profile swap from SetProfile without locking.
    /// </summary>
    private volatile RemapEngine _remap = new(new MappingProfile());
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public int PollIntervalMs { get; init; } = 1;
    /// <summary>The slot actually attached; -1 when none was available at Start.</summary>
    public int SourceSlot { get; private set; } = -1;
    public bool IsRunning => _loop is { IsCompleted: false };
    /// <summary>Optional explicit slot to attach to.</summary>
    public int? ForcedSourceSlot { get; set; }
    public VirtualPadType OutputType { get; set; } = VirtualPadType.Xbox360;
    public event Action<GamepadState>? StateUpdated;

    public void SetProfile(MappingProfile profile)
    {
        // Swap first, then release keys held by the old engine, so the loop never applies a
        // profile whose keys were released.
        var old = _remap; _remap = new RemapEngine(profile); old.ReleaseAllKeys();
    }

    public void Start()
    {
        if (IsRunning) return;
        int slot = ForcedSourceSlot ?? FindFirstConnectedSlot();
        _client = new ViGEmClient();
        _virtual = OutputType == VirtualPadType.DualShock4
            ? new VirtualDualShock4(_client)
            : new VirtualXbox360(_client);
        _virtual.Connect();
        // Retried after Connect; virtual X360 slots are skipped then, since the new virtual pad may
        // itself take one and would feed its own output back in.
        if (slot < 0) slot = FindFirstConnectedSlot(skipVirtualX360: true);
        SourceSlot = slot;
        _source = slot >= 0 ? new XInputReader((uint)slot) : null;
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunLoop(_cts.Token));
    }

    private static int FindFirstConnectedSlot(bool skipVirtualX360 = false)
    {
        for (var i = 0u; i < 4; i++)
            if (new XInputReader(i).IsConnected() && !(skipVirtualX360
                && XInputCaps.TryGetVidPid(i, out var vid, out var pid) && XInputCaps.IsVirtualX360(vid, pid))) return (int)i;
        return -1;
    }

    private void RunLoop(CancellationToken ct)
    {
        var sw = new Stopwatch();
        while (!ct.IsCancellationRequested)
        {
            sw.Restart();
            // Nothing is fed while no slot was found or the read fails, so the virtual pad keeps
            // its last report.
            if (_source?.TryRead() is { } s)
            {
                var remapped = _remap.Apply(s);
                _virtual?.Feed(remapped);
                StateUpdated?.Invoke(remapped);
            }
            // Sleeps only what remains of the interval; e.g. a 1 ms interval with a 1 ms iteration
            // skips the sleep.
            var left = PollIntervalMs - (int)sw.ElapsedMilliseconds;
            if (left > 0) Thread.Sleep(left);
        }
    }

    public void Stop()
    {
        _cts?.Cancel();
        // Waits at most 500 ms; the loop may still be running briefly while the pad is disposed
        // below.
        try { _loop?.Wait(500); } catch { }
        _remap.ReleaseAllKeys();
        _virtual?.Dispose(); _client?.Dispose();
        _virtual = null; _client = null; _source = null;
        SourceSlot = -1;
        _loop = null;
    }

    public void Dispose() => Stop();
}

/// <summary>One pad's remap session: owns a virtual pad fed from one source by its own
/// 1 ms worker; the ViGEm client is shared across sessions.</summary>
public sealed class RemapSession : IDisposable
{
    private readonly IGamepadSource _source;
    /// <summary>
    /// Owned by the caller and never disposed here.
    /// </summary>
    private readonly ViGEmClient _client;          // shared across all concurrent sessions
    private IVirtualPad? _virtual;
    private CancellationTokenSource? _cts;
    private Task? _loop;   // each pad's session owns its own worker so sources stay independent
    private volatile RemapEngine _remap = new(new MappingProfile());
    /// <summary>Concrete XInput slots owned/created by ColdPulse-owned virtual X360 pads, used by
    /// ControllerManager to keep those pads internal.</summary>
    public static readonly HashSet<uint> OwnedVirtualSlots = new();
    /// <summary>Concrete Sony DS4 RawGameController ids owned by ColdPulse-owned virtual DS4 pads,
    /// used solely to hide that synthetic source from the playing-device list.</summary>
    public static readonly HashSet<string> OwnedVirtualDs4Ids = new();
    private int _ownedSlot = -1;
    private string? _ownedDs4Id;

    public RemapSession(IGamepadSource source, ViGEmClient sharedClient)
    { _source = source; _client = sharedClient; }

    public void SetProfile(MappingProfile profile)
    { var old = _remap; _remap = new RemapEngine(profile); old.ReleaseAllKeys(); }

    public void Start()
    {
        if (IsRunning) return;
        _virtual = OutputType == VirtualPadType.DualShock4 ? new VirtualDualShock4(_client)
                                                           : new VirtualXbox360(_client);
        // rumble a game sends to the virtual pad reaches the physical source, scaled from 0..255 to 0..1
        _virtual.FeedbackReceived += (large, small) => _source.SetVibration(large / 255f, small / 255f);
        // handshake: attribute a slot that is 360-attachable AND not previously claimed
        var baseline = OutputType == VirtualPadType.Xbox360 ? VirtualX360Slots() : new HashSet<uint>();
        // Record the exact Sony DS4 id this synthetic virtual pad adds.
        var ds4Baseline = OutputType == VirtualPadType.DualShock4 ? SonyRawIds() : new HashSet<string>();
        _virtual.Connect();
        if (OutputType == VirtualPadType.Xbox360)
        {
            // ~200 ms observation window: Connect() returns before the new XInput slot is
            // attachable, so a one-shot diff misses it.
            for (int tries = 0; tries < 10 && _ownedSlot < 0; tries++)
            {
                var gained = VirtualX360Slots();
                gained.ExceptWith(baseline);
                // If several slots appear at once, the lowest is taken, which may belong to
                // another session starting concurrently.
                if (gained.Count > 0) { _ownedSlot = (int)gained.Min(); OwnedVirtualSlots.Add((uint)_ownedSlot); break; }
                Thread.Sleep(20);
            }
        }
        else
        {
            // Sony id diff: the new pad can take a moment to enumerate — poll up to ~375 ms total.
            for (int tries = 0; tries < 15 && _ownedDs4Id == null; tries++)
            {
                var added = SonyRawIds();
                added.ExceptWith(ds4Baseline);
                if (added.Count > 0) { _ownedDs4Id = added.First(); OwnedVirtualDs4Ids.Add(_ownedDs4Id); break; }
                Thread.Sleep(25);
            }
        }
        try
        {
            // Raising the system timer resolution to 1 ms lets Thread.Sleep(1) below sleep close
            // to 1 ms rather than the default tick.
            timeBeginPeriod(1);
            _timerRaised = true;
        }
        catch { }
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunLoop(_cts.Token));
    }

    private void RunLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            if (_source.TryRead() is { } s) _virtual?.Feed(_remap.Apply(s));
            // Fixed 1 ms sleep regardless of work done, unlike PassthroughEngine's measured
            // remainder.
            Thread.Sleep(1);
        }
    }

    public void Stop()
    {
        _cts?.Cancel();
        try { _loop?.Wait(500); } catch { }
        _remap.ReleaseAllKeys();
        // Stops any rumble the game left running on the physical pad.
        _source.SetVibration(0, 0);
        _virtual?.Dispose(); _virtual = null;
        _loop = null;
        // Owned ids are released only after the virtual pad is gone, so the monitor does not
        // briefly list it as a real pad.
        if (_ownedSlot >= 0) { OwnedVirtualSlots.Remove((uint)_ownedSlot); _ownedSlot = -1; }
        if (_ownedDs4Id != null) { OwnedVirtualDs4Ids.Remove(_ownedDs4Id); _ownedDs4Id = null; }
        if (_timerRaised)   // balance the timeBeginPeriod(1) this session requested
        {
            try { timeEndPeriod(1); } catch { }
            _timerRaised = false;
        }
    }

    public bool IsRunning => _loop is { IsCompleted: false };
    public VirtualPadType OutputType { get; set; } = VirtualPadType.Xbox360;
    public IGamepadSource Source => _source;
    public void Dispose() => Stop();

    private bool _timerRaised;
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint ms);
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint ms);

    /// <summary>Concrete RawGameController ids for Sony (VID 054C) pads — the handshake
    /// baseline/diff snapshot for the Sony pass.</summary>
    private static HashSet<string> SonyRawIds()
    {
        var ids = new HashSet<string>();
        try
        {
            foreach (var r in Windows.Gaming.Input.RawGameController.RawGameControllers)
                if (r.HardwareVendorId == 0x054C) { var id = r.NonRoamableId; if (id != null) ids.Add(id); }
        }
        catch { }
        return ids;
    }

    private static HashSet<uint> VirtualX360Slots()
    {
        var slots = new HashSet<uint>();
        for (uint i = 0; i < 4; i++)
            if (new XInputReader(i).IsConnected()
                && XInputCaps.TryGetVidPid(i, out var vid, out var pid)
                && XInputCaps.IsVirtualX360(vid, pid)) slots.Add(i);
        return slots;
    }
}
