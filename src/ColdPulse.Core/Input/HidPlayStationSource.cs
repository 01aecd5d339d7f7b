using HidSharp;

namespace ColdPulse.Core.Input;

/// <summary>
/// Full-HID session on a wired DualShock 4 or DualSense: a reader thread parses each USB input
/// report into the latest <see cref="GamepadState"/> (Y up positive, triggers 0..255) and battery,
/// and rumble goes out through the pad's output report. Any other report layout (Bluetooth among
/// them) is refused by <see cref="TryOpen"/>, and the caller falls back to WGI.
/// </summary>
public sealed class HidPlayStationSource : IGamepadSource, IDisposable
{
    /// <summary>Both pads' USB input report: id 0x01 and 63 bytes of data.</summary>
    private const int UsbReportLength = 64;

    private readonly HidDevice _dev;
    private readonly HidStream _stream;
    private readonly bool _dualSense;
    private readonly object _lock = new();
    private GamepadState _state;
    private BatteryState _battery;
    private volatile bool _alive = true, _disposed;

    /// <summary>Raised once, from the reader thread, when reads fail because the pad is gone.</summary>
    public event Action<HidPlayStationSource>? Disconnected;

    private HidPlayStationSource(HidDevice dev, HidStream stream, bool dualSense, string id, string name)
    {
        _dev = dev; _stream = stream; _dualSense = dualSense;
        Id = id; Name = name; DevicePath = dev.DevicePath;
        new Thread(ReadLoop) { IsBackground = true, Name = "HID " + name }.Start();
    }

    public string Id { get; }
    public string Name { get; }
    public string DevicePath { get; }
    public ushort Vid => (ushort)_dev.VendorID;
    public ushort Pid => (ushort)_dev.ProductID;
    public string Backend => "HID";
    public bool CanRumble => true;
    public BatteryState Battery { get { lock (_lock) return _battery; } }
    public bool IsAlive => _alive && !_disposed;

    /// <summary>Device paths of every HID collection with this VID/PID.</summary>
    public static IReadOnlyList<string> FindPaths(ushort vid, ushort pid) =>
        DeviceList.Local.GetHidDevices(vid, pid).Select(d => d.DevicePath).ToList();

    /// <summary>Opens the pad at <paramref name="path"/>; null when it can't be opened or its
    /// first report is not a layout this class reads.</summary>
    public static HidPlayStationSource? TryOpen(string path, string id, string name)
    {
        HidStream? stream = null;
        try
        {
            var dev = DeviceList.Local.GetHidDevices()
                .FirstOrDefault(d => string.Equals(d.DevicePath, path, StringComparison.OrdinalIgnoreCase));
            bool? dualSense = dev == null ? null : IsDualSense(dev.ProductID);
            if (dev == null || dualSense == null || dev.GetMaxInputReportLength() != UsbReportLength
                || !dev.TryOpen(out stream)) return null;
            stream.ReadTimeout = 1000;
            var buf = new byte[UsbReportLength];
            int n = stream.Read(buf, 0, buf.Length);
            if (!TryParse(buf.AsSpan(0, n), dualSense.Value, out var state, out var battery))
            {
                stream.Dispose();
                return null;
            }
            var source = new HidPlayStationSource(dev, stream, dualSense.Value, id, name);
            lock (source._lock) { source._state = state; source._battery = battery; }
            return source;
        }
        catch
        {
            stream?.Dispose();
            return null;
        }
    }

    /// <summary>True for DualSense ids, false for DualShock 4 ids, null for any other pad.</summary>
    private static bool? IsDualSense(int pid) => pid switch
    {
        0x05C4 or 0x09CC or 0x0BA0 => false,
        0x0CE6 or 0x0DF2 => true,
        _ => null,
    };

    /// <summary>
    /// Reads one USB input report. DualShock 4: sticks at 1..4, hat and face buttons at 5, then 6
    /// and 7, triggers at 8 and 9, battery at 30 (level in the low nibble, 0x10 = cable). DualSense:
    /// sticks at 1..4, triggers at 5 and 6, buttons at 8..10, battery at 53 (level in the low
    /// nibble, 1 = charging and 2 = full in the high one).
    /// </summary>
    internal static bool TryParse(ReadOnlySpan<byte> r, bool dualSense, out GamepadState state, out BatteryState battery)
    {
        state = default;
        battery = BatteryState.Unknown;
        if (r.Length < UsbReportLength || r[0] != 0x01) return false;
        int b = dualSense ? 8 : 5, t = dualSense ? 5 : 8;
        // The hat runs clockwise from 0 = up to 7 = up-left; 8 and above is centred.
        int hat = r[b] & 0x0F;
        state = new GamepadState
        {
            X = (r[b] & 0x10) != 0, A = (r[b] & 0x20) != 0, B = (r[b] & 0x40) != 0, Y = (r[b] & 0x80) != 0,
            LeftShoulder = (r[b + 1] & 0x01) != 0, RightShoulder = (r[b + 1] & 0x02) != 0,
            Back = (r[b + 1] & 0x10) != 0, Start = (r[b + 1] & 0x20) != 0,
            LeftThumb = (r[b + 1] & 0x40) != 0, RightThumb = (r[b + 1] & 0x80) != 0,
            Guide = (r[b + 2] & 0x01) != 0,
            DpadUp = hat is 7 or 0 or 1, DpadRight = hat is 1 or 2 or 3,
            DpadDown = hat is 3 or 4 or 5, DpadLeft = hat is 5 or 6 or 7,
            LeftTrigger = r[t], RightTrigger = r[t + 1],
            LeftStickX = StickX(r[1]), LeftStickY = StickY(r[2]),
            RightStickX = StickX(r[3]), RightStickY = StickY(r[4]),
        };
        battery = dualSense
            ? Level(r[53] & 0x0F, (r[53] >> 4) is 1 or 2)
            : Level(r[30] & 0x0F, (r[30] & 0x10) != 0);
        return true;
    }

    /// <summary>0 gives -32768, 128 gives 128 and 255 gives 32767.</summary>
    private static short StickX(byte v) => (short)(v * 257 - 32768);

    /// <summary>The report grows downward, so 0 (top) gives 32767 and 255 gives -32768.</summary>
    private static short StickY(byte v) => (short)(32767 - v * 257);

    /// <summary>Level 0..10 in tenths, with the same bands as WgiGamepadSource.</summary>
    private static BatteryState Level(int level, bool wired)
    {
        if (wired) return BatteryState.Wired;
        int pct = Math.Min(100, level * 10);
        return pct >= 70 ? BatteryState.Full : pct >= 40 ? BatteryState.Medium
             : pct >= 12 ? BatteryState.Low : BatteryState.Empty;
    }

    public GamepadState? TryRead()
    {
        if (!IsAlive) return null;
        lock (_lock) return _state;
    }

    public void SetVibration(float left, float right)
    {
        if (!IsAlive) return;
        byte large = (byte)(Math.Clamp(left, 0f, 1f) * 255), small = (byte)(Math.Clamp(right, 0f, 1f) * 255);
        try
        {
            var report = new byte[_dev.GetMaxOutputReportLength()];
            if (_dualSense)
            {
                // 0x02: flags 0x01 (rumble) | 0x02 (motors rather than haptics), right then left motor.
                report[0] = 0x02; report[1] = 0x03; report[3] = small; report[4] = large;
            }
            else
            {
                // 0x05: flag 0x01 (rumble), then the light (right) and heavy (left) motor.
                report[0] = 0x05; report[1] = 0x01; report[4] = small; report[5] = large;
            }
            _stream.Write(report);
        }
        catch { }
    }

    private void ReadLoop()
    {
        var buf = new byte[UsbReportLength];
        while (IsAlive)
        {
            try
            {
                int n = _stream.Read(buf, 0, buf.Length);
                if (TryParse(buf.AsSpan(0, n), _dualSense, out var state, out var battery))
                    lock (_lock) { _state = state; _battery = battery; }
            }
            catch (TimeoutException) { }
            catch
            {
                // A read that fails after Dispose is our own close, not the pad leaving.
                if (_disposed) return;
                _alive = false;
                Disconnected?.Invoke(this);
                return;
            }
        }
    }

    public void Dispose()
    {
        _disposed = true;
        try { _stream.Dispose(); } catch { }
    }
}
