/*
 * Tests two readers of raw device data: HidPlayStationSource.TryParse, which turns a PlayStation
 * USB input report into a GamepadState and a BatteryState, and DeviceTree's helpers, which pull
 * vendor and product ids out of device ids and rebuild an instance id from an interface path. Each
 * test sets its input bytes or strings by hand, so the offsets and values here record the layouts
 * the parser is expected to read.
 */
using ColdPulse.Core.Hiding;
using ColdPulse.Core.Input;

namespace ColdPulse.Tests;

public class HidPlayStationSourceTests
{
    /// <summary>
    /// Byte 0 is report id 0x01 and bytes 1 to 4 hold centred sticks (128); every other byte is
    /// zero, so an untouched report has no buttons, no triggers and idle sticks.
    /// </summary>
    private static byte[] Report() { var r = new byte[64]; r[0] = 0x01; r[1] = r[2] = r[3] = r[4] = 128; return r; }

    [Fact]
    public void ReadsADualShock4UsbReport()
    {
        var r = Report();
        r[1] = 0; r[2] = 0; r[3] = 255; r[4] = 255;
        r[5] = 0x20 | 0x80 | 1;      // Cross, Triangle, hat up-right
        r[6] = 0x01 | 0x20 | 0x80;   // L1, Options, R3
        r[7] = 0x01;                 // PS
        r[8] = 10; r[9] = 255;
        r[30] = 3;                   // 30 %, no cable
        Assert.True(HidPlayStationSource.TryParse(r, false, out var s, out var battery));
        Assert.True(s.A && s.Y && !s.B && !s.X);
        Assert.True(s.LeftShoulder && s.Start && s.RightThumb && s.Guide && !s.Back);
        Assert.True(s.DpadUp && s.DpadRight && !s.DpadDown && !s.DpadLeft);
        Assert.Equal((10, 255), (s.LeftTrigger, s.RightTrigger));
        // The expected values fit X = b·257 − 32768 and Y = 32767 − b·257, so Y is inverted: byte
        // 0 gives X −32768 but Y 32767, and byte 255 gives X 32767 but Y −32768.
        Assert.Equal((-32768, 32767), (s.LeftStickX, s.LeftStickY));
        Assert.Equal((32767, -32768), (s.RightStickX, s.RightStickY));
        Assert.Equal(BatteryState.Low, battery);

        // Bit 0x10 in byte 30 makes the same report read as Wired, whatever the low bits hold.
        r[30] = 0x10 | 5;
        Assert.True(HidPlayStationSource.TryParse(r, false, out _, out battery));
        Assert.Equal(BatteryState.Wired, battery);
    }

    [Fact]
    public void ReadsADualSenseUsbReport()
    {
        var r = Report();
        // In this layout the triggers are bytes 5 and 6 and the buttons start at byte 8, so the
        // same indices mean other things than in the DualShock 4 test.
        r[5] = 40; r[6] = 0;
        r[8] = 0x10 | 0x40 | 8;      // Square, Circle, hat centred
        r[9] = 0x02 | 0x10;          // R1, Create
        r[53] = 8;                   // 80 %, discharging
        Assert.True(HidPlayStationSource.TryParse(r, true, out var s, out var battery));
        Assert.True(s.X && s.B && !s.A && !s.Y);
        Assert.True(s.RightShoulder && s.Back && !s.Start && !s.Guide);
        Assert.False(s.DpadUp || s.DpadDown || s.DpadLeft || s.DpadRight);
        Assert.Equal((40, 0), (s.LeftTrigger, s.RightTrigger));
        // Bytes 1 and 2 still hold 128 from Report(): 128·257 − 32768 = 128 for X and 32767 −
        // 128·257 = −129 for Y, so a centred stick is not exactly zero.
        Assert.Equal((128, -129), (s.LeftStickX, s.LeftStickY));
        Assert.Equal(BatteryState.Full, battery);

        r[53] = 0x20 | 1;
        Assert.True(HidPlayStationSource.TryParse(r, true, out _, out battery));
        Assert.Equal(BatteryState.Wired, battery);
    }

    [Fact]
    public void RefusesOtherLayouts()
    {
        // A 78-byte report with id 0x11, and a 20-byte slice too short for the DualSense offsets,
        // must both return false.
        var bluetooth = new byte[78]; bluetooth[0] = 0x11;
        Assert.False(HidPlayStationSource.TryParse(bluetooth, false, out _, out _));
        Assert.False(HidPlayStationSource.TryParse(Report().AsSpan(0, 20), true, out _, out _));
    }
}

public class DeviceTreeTests
{
    [Theory]
    [InlineData(@"HID\VID_054C&PID_0CE6&MI_03\7&ABC", 0x054C, 0x0CE6)]
    [InlineData(@"HID\{00001124-0000-1000-8000-00805f9b34fb}_VID&0002054c_PID&09cc\8&1", 0x054C, 0x09CC)]
    public void ParsesBothVidPidForms(string id, int vid, int pid)
    {
        // The second form puts extra digits before the id, yet 0002054c must still give 0x054C.
        Assert.True(DeviceTree.TryParseVidPid(id, out ushort v, out ushort p));
        Assert.Equal((vid, pid), ((int)v, (int)p));
        Assert.True(DeviceTree.MatchesVidPid(id, (ushort)vid, (ushort)pid));
        Assert.False(DeviceTree.MatchesVidPid(id, (ushort)vid, 0x05C4));
    }

    [Fact]
    public void RefusesAnIdWithoutVidPid()
    {
        // On failure both outputs are left at zero.
        Assert.False(DeviceTree.TryParseVidPid(@"ROOT\SYSTEM\0001", out ushort v, out ushort p));
        Assert.Equal((0, 0), ((int)v, (int)p));
    }

    /// <summary>
    /// The expected ids show the conversion: a leading \\?\ and a trailing {…} segment are dropped,
    /// # becomes \, and the text is uppercased.
    /// </summary>
    [Theory]
    [InlineData(@"\\?\hid#vid_054c&pid_0ce6#7&abc#{4d1e55b2-f16f-11cf-88cb-001111000030}", @"HID\VID_054C&PID_0CE6\7&ABC")]
    [InlineData(@"usb#vid_045e&pid_02ea#1", @"USB\VID_045E&PID_02EA\1")]
    public void TurnsAnInterfacePathIntoAnInstanceId(string path, string expected) =>
        Assert.Equal(expected, DeviceTree.InstanceIdFromInterfacePath(path));
}
