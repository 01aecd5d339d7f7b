using System.Timers;
using ColdPulse.Core.Input;
using Nefarius.ViGEm.Client;
using Windows.Gaming.Input;

namespace ColdPulse.Core;

/// <summary>
/// Presence monitor. XInput has no connect events, so a lightweight
/// 1 s poll watches it for slot appear/disappear; WGI's gamepad collection does support events. Both
/// feed the session page's "All" playing-device list through the common IGamepadSource representation.
/// Events fire on arbitrary threads; consumers marshal to the UI thread.
/// </summary>
public sealed class ControllerManager : IDisposable
{
    /// <summary>
    /// Keyed by XInput slot 0..3; holds only slots accepted as playing sources, so owned virtual
    /// slots never appear here.
    /// </summary>
    private readonly Dictionary<uint, XInputGamepadSource> _xinput = new();
    private readonly Dictionary<RawGameController, IGamepadSource> _raws = new();   // keyed by identity
    private readonly List<HidPlayStationSource> _hid = new();      // full-HID sessions (have a System handle)
    private readonly System.Timers.Timer _poll = new(1000) { AutoReset = true };
    /// <summary>
    /// Cached on first presence and dropped when the slot reads absent, so a different pad plugged
    /// into the same slot gets a fresh lookup.
    /// </summary>
    private readonly Dictionary<uint, (ushort vid, ushort pid)> _slotId = new(); // slot's pad identity (cached)
    /// <summary>
    /// Reset to 0 on every accepted poll; the entry is removed only once this reaches
    /// RemoveAfterMisses, so with the 1 s poll a pad disappears after about 2 s.
    /// </summary>
    private readonly int[] _slotMiss = new int[4];                 // consecutive absent polls while present
    private const int RemoveAfterMisses = 2;                       // debounce brief attach/enum gaps
    private readonly object _lock = new();

    public event Action<IGamepadSource>? Added;
    public event Action<IGamepadSource>? Removed;

    public ControllerManager()
    {
        // Elapsed runs on a thread-pool thread and may overlap a slow previous poll; shared state
        // is touched only under _lock.
        _poll.Elapsed += (_, _) => PollXInput();
    }

    public void Start()
    {
        RawGameController.RawGameControllerAdded += OnRawAdded;
        RawGameController.RawGameControllerRemoved += OnRawRemoved;
        // Start the timer before the first manual poll and the initial raw enumeration so no slot
        // change falls between them.
        _poll.Start();
        PollXInput();
        // Controllers already present at subscribe time raise no Added event, so they are fed
        // through the same handler by hand.
        foreach (var r in RawGameController.RawGameControllers) OnRawAdded(null!, r);
    }

    // ColdPulse's own virtual pads (ViGEm defaults) — never real hardware.
    private static bool IsVirtual(ushort vid, ushort pid) =>
        (vid == 0x045E && pid == 0x028E) || (vid == 0x054C && pid == 0x05C4);

    private void PollXInput()
    {
        for (uint slot = 0; slot < 4; slot++)
        {
            var present = new XInputReader(slot).IsConnected();
            ushort vid = 0, pid = 0;
            lock (_lock)
            {
                if (present)
                {
                    // Cached only when the lookup succeeds, so a failed lookup is tried again on
                    // the next poll instead of keeping 0:0 until the slot goes absent.
                    if (!_slotId.ContainsKey(slot) && XInputCaps.TryGetVidPid(slot, out var vv, out var vp))
                        _slotId[slot] = (vv, vp);
                }
                else _slotId.Remove(slot);
                if (_slotId.TryGetValue(slot, out var id)) (vid, pid) = id;
            }

            // Hide ColdPulse's own XInput virtual pads. Only OWNED slots — our own virtual pads
            // — any other virtual X360 stays visible as a normal selectable source.
            bool ownedSlot = present && RemapSession.OwnedVirtualSlots.Contains(slot);
            // An owned slot counts as absent, so a session that starts owning an already-listed
            // slot makes it go through the miss debounce and get removed.
            bool accept = present && !ownedSlot;

            XInputGamepadSource? added = null, removed = null;
            lock (_lock)
            {
                if (accept)
                {
                    _slotMiss[slot] = 0;
                    if (!_xinput.ContainsKey(slot))
                    {
                        var src = new XInputGamepadSource(slot, TryName(vid, pid), vid, pid);  // authoritative name + identity
                        _xinput[slot] = src;
                        added = src;
                    }
                }
                else if (_xinput.ContainsKey(slot))
                {
                    // debounce a brief attach/enumeration gap so the source-pad count doesn't
                    // transiently drop
                    if (++_slotMiss[slot] >= RemoveAfterMisses
                        && _xinput.Remove(slot, out var s))
                        removed = s;
                }
            }
            // Events are raised outside the lock so handlers can call back into this class without
            // deadlocking.
            if (added != null) Added?.Invoke(added);
            if (removed != null) Removed?.Invoke(removed);
        }
        // A Sony raw id owned by a virtual DS4 may transiently appear; self-heal within one poll.
        ReconcileOwnDs4();
    }

    // VID/PID → a display name from a present RawGameController, else null.
    private static string? TryName(ushort vid, ushort pid)
    {
        // Enumeration may throw while devices change; a missing name is treated as no name.
        try
        {
            foreach (var r in RawGameController.RawGameControllers)
                if (r.HardwareVendorId == vid && r.HardwareProductId == pid && !string.IsNullOrWhiteSpace(r.DisplayName))
                    return r.DisplayName;
        }
        catch { }
        return null;
    }

    private void OnRawAdded(object? sender, RawGameController r)
    {
        IGamepadSource? added;
        lock (_lock)
        {
            // The same controller object can arrive twice (startup enumeration plus the Added
            // event); the second arrival is ignored.
            if (_raws.ContainsKey(r)) return;                                 // keyed by identity
            // Identity policy: only Sony sources are enumerated here (owned-virtual excluded);
            // Xbox pads come from the XInput poll.
            if (r.HardwareVendorId != 0x054C) return;
            var id = r.NonRoamableId;
            if (id != null && RemapSession.OwnedVirtualDs4Ids.Contains(id)) return;
            // Controllers with fewer than 4 buttons are not offered as pads.
            if (r.ButtonCount < 4) return;
            // Reuse a live full-HID PlayStation session for this id, else open one or fall back to WGI.
            var hs = _hid.FirstOrDefault(h => h.Id == r.NonRoamableId && h.IsAlive);
            // Maps this raw controller onto the existing session without raising Added again,
            // since that source is already listed.
            if (hs != null) { _raws[r] = hs; return; }
            added = OpenHid(r) ?? WgiFallback(r);
            // Stored before Added fires so a later OnRawRemoved for this controller finds it.
            _raws[r] = added;
        }
        Added?.Invoke(added);
    }

    private HidPlayStationSource? OpenHid(RawGameController r)
    {
        try
        {
            // Paths already held by a session are skipped so two raw controllers sharing VID/PID
            // each get a separate device path.
            var taken = _hid.Select(h => h.DevicePath).ToHashSet(StringComparer.OrdinalIgnoreCase);  // one session per path
            foreach (var path in HidPlayStationSource.FindPaths(r.HardwareVendorId, r.HardwareProductId))
            {
                if (taken.Contains(path)) continue;
                // Falls back to the device path as the session id when the controller reports no
                // NonRoamableId.
                var hs = HidPlayStationSource.TryOpen(path, r.NonRoamableId ?? path, RawGamepadSource.SonyName(r));
                if (hs != null)
                {
                    hs.Disconnected += OnHidDisconnected;
                    _hid.Add(hs);
                    return hs;
                }
            }
        }
        catch { }
        return null;
    }

    private static IGamepadSource WgiFallback(RawGameController r)
    {
        Gamepad? g = null;
        try { g = Gamepad.FromGameController(r); } catch { }
        // Gamepad.FromGameController returns null or throws for controllers WGI cannot treat as a
        // gamepad; the raw reader is used then.
        return g != null ? new WgiGamepadSource(g, RawGamepadSource.SonyName(r))
                         : new RawGamepadSource(r);  // stable GetCurrentReading fallback
    }

    private void OnHidDisconnected(HidPlayStationSource hs)
    {
        lock (_lock)
        {
            // A session that ReconcileOwnDs4 dropped was reported removed there.
            if (!_hid.Remove(hs)) return;
            // Every raw controller mapped to this session is dropped so a later OnRawRemoved does
            // not raise Removed a second time.
            foreach (var k in _raws.Where(kv => kv.Value == hs).Select(kv => kv.Key).ToList()) _raws.Remove(k);
        }
        Removed?.Invoke(hs);
        // Disposed after listeners have had the Removed event.
        hs.Dispose();
    }

    // Removes present Sony sources whose id is now owned by one of our virtual DS4 pads.
    private void ReconcileOwnDs4()
    {
        List<IGamepadSource>? stale = null;
        lock (_lock)
        {
            // Iterates a copy because entries are removed inside the loop.
            foreach (var kv in _raws.ToList())
            {
                var id = kv.Key.NonRoamableId;
                if (id != null && RemapSession.OwnedVirtualDs4Ids.Contains(id))
                {
                    // A full-HID session is dropped from the list too and closed below, so it
                    // neither stays open nor raises Removed again when it disconnects.
                    if (kv.Value is HidPlayStationSource hs) _hid.Remove(hs);
                    (stale ??= new()).Add(kv.Value);
                    _raws.Remove(kv.Key);
                }
            }
        }
        if (stale != null) foreach (var p in stale) { Removed?.Invoke(p); (p as HidPlayStationSource)?.Dispose(); }
    }

    private void OnRawRemoved(object? sender, RawGameController r)
    {
        IGamepadSource? removed;
        lock (_lock)
        {
            if (!_raws.Remove(r, out removed)) return;                       // keyed by identity
            // A live HID session keeps its source listed when its raw controller goes away;
            // removal then comes only from OnHidDisconnected.
            if (removed is HidPlayStationSource hs && hs.IsAlive) return;    // transient reconcile
        }
        Removed?.Invoke(removed);
    }

    public void Dispose()
    {
        _poll.Stop(); _poll.Dispose();
        RawGameController.RawGameControllerAdded -= OnRawAdded;
        RawGameController.RawGameControllerRemoved -= OnRawRemoved;
        // Sessions are disposed under the lock without raising Removed; callers drop their own
        // list on dispose.
        lock (_lock) { foreach (var h in _hid) h.Dispose(); _hid.Clear(); }
    }
}
