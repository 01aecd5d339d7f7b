using System;
using System.Runtime.InteropServices;

namespace ColdPulse.Core.Input
{
    /// <summary>
    /// Adapts one XInput user slot. Reading is delegated to XInputReader, while battery and rumble
    /// use direct xinput1_4 calls.
    /// </summary>
    public sealed class XInputGamepadSource : IGamepadSource
    {
        private readonly XInputReader _reader;

        [DllImport("xinput1_4.dll")]
        private static extern uint XInputSetState(uint index, ref XInputVibration vibration);

        // native XINPUT_VIBRATION: pack ushort Left, ushort Right
        private struct XInputVibration
        {
            public ushort Left;
            public ushort Right;
        }

        // XINPUT_BATTERY_INFORMATION  — byte fields are correct per spec
        private struct XInputBatteryInformation
        {
            /// <summary>
            /// Both fields are bytes and the struct has no padding, so it matches the native 2-byte
            /// layout.
            /// </summary>
            public byte BatteryType;
            public byte BatteryLevel;
        }

        [DllImport("xinput1_4.dll")]
        private static extern uint XInputGetBatteryInformation(
            uint index, byte devType, out XInputBatteryInformation info);

        public uint Slot { get; }
        public string Id { get; }
        public string Name { get; }
        public ushort Vid { get; }
        public ushort Pid { get; }
        public string Backend => "XInput";
        public bool CanRumble => true;

        public BatteryState Battery
        {
            get
            {
                try
                {
                    // A nonzero return means the slot cannot report, and the result is then
                    // Unknown.
                    if (XInputGetBatteryInformation(Slot, 0 /*BATTERY_DEVTYPE_GAMEPAD*/,
                            out XInputBatteryInformation info) != 0)
                        return BatteryState.Unknown;

                    // Types 0 and 1 both return Wired, so a disconnected slot is also shown as
                    // Wired.
                    switch (info.BatteryType)
                    {
                        case 0:  // DISCONNECTED
                        case 1:  // WIRED
                            return BatteryState.Wired;
                    }
                    // Levels 0 to 3 map in order from Empty to Full. Any other value is Unknown.
                    return info.BatteryLevel switch
                    {
                        0 => BatteryState.Empty,
                        1 => BatteryState.Low,
                        2 => BatteryState.Medium,
                        3 => BatteryState.Full,
                        _ => BatteryState.Unknown,
                    };
                }
                catch { return BatteryState.Unknown; }
            }
        }

        /// <param name="name">UI display label (e.g. "Xbox Controller (P1)").</param>
        /// <param name="vid">
        ///   USB vendor ID from XInput capabilities (0 if unknown).
        ///   Used to derive a VID:PID-based Id for bridge dedupe.
        /// </param>
        /// <param name="pid">USB product ID (0 if unknown).</param>
        public XInputGamepadSource(uint slot, string? name = null, ushort vid = 0, ushort pid = 0)
        {
            Slot = slot;
            _reader = new XInputReader(slot);
            // VID+PID-based Id enables the bridge to find-or-skip without enumerating raw HID
            // (with vid=0,pid=0 the Id is slot-based).
            Id = (vid != 0 || pid != 0)
                ? $"xinput-{vid:X4}:{pid:X4}-slot-{slot}"
                : $"xinput-slot-{slot}";
            // Slots are zero-based, so slot 0 is labelled P1.
            Name = string.IsNullOrWhiteSpace(name) ? $"Xbox Controller (P{slot + 1})" : name;
            Vid = vid;
            Pid = pid;
        }

        public GamepadState? TryRead() => _reader.TryRead();

        public void SetVibration(float left, float right)
        {
            // Example: 0.5 gives 32767. The values are clamped first so the cast cannot wrap.
            var vib = new XInputVibration
            {
                Left  = (ushort)(Math.Clamp(left,  0f, 1f) * 65535),
                Right = (ushort)(Math.Clamp(right, 0f, 1f) * 65535),
            };
            // The status code is ignored, so rumble on an empty slot fails silently.
            try { XInputSetState(Slot, ref vib); } catch { }
        }
    }
}
