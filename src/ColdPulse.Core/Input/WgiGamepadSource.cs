/*
 * Adapts a Windows.Gaming.Input Gamepad to IGamepadSource. TryRead converts the current reading
 * into a GamepadState, SetVibration drives the two motors, and Battery turns the battery report
 * into a coarse level. Identity comes from the matching RawGameController when there is one.
 */
using System;
using Windows.Devices.Power;
using Windows.Gaming.Input;

namespace ColdPulse.Core.Input
{
    public sealed class WgiGamepadSource : IGamepadSource
    {
        private readonly Gamepad _pad;
        private BatteryState _battery = BatteryState.Unknown;
        /// <summary>
        /// long.MinValue marks that the battery has never been read, so the first Battery access
        /// always queries.
        /// </summary>
        private long _batteryReadAt = long.MinValue;

        public WgiGamepadSource(Gamepad pad, string? name = null)
        {
            _pad = pad;

            var raw = RawGameController.FromGameController(pad);
            // When no RawGameController matches, Id is a random GUID and Vid and Pid fall back to
            // 0.
            Id = raw?.NonRoamableId ?? Guid.NewGuid().ToString("N");

            // An explicit name wins; otherwise the raw display name is used, or "Xbox Controller"
            // when it is blank.
            Name = name ?? (string.IsNullOrWhiteSpace(raw?.DisplayName) ? "Xbox Controller" : raw!.DisplayName);

            Vid = raw?.HardwareVendorId ?? 0;
            Pid = raw?.HardwareProductId ?? 0;
        }

        public string Id { get; }

        public string Name { get; }

        public ushort Vid { get; }

        public ushort Pid { get; }

        public string Backend => "WGI";

        public bool CanRumble => true;

        public BatteryState Battery
        {
            get
            {
                long now = Environment.TickCount64;
                // Within 2000 ms of the last query the cached value is returned. The timestamp is
                // stored before querying, so a failed read is also cached for that window.
                if (_batteryReadAt != long.MinValue && now - _batteryReadAt < 2000L)
                    return _battery;
                _batteryReadAt = now;

                try
                {
                    BatteryReport? report = _pad.TryGetBatteryReport();
                    if (report?.RemainingCapacityInMilliwattHours is int rem
                        && report.FullChargeCapacityInMilliwattHours is int full
                        && full > 0)
                    {
                        // Example: 450 of 1000 mWh gives 45%, which is Medium. At or above 70 is
                        // Full, 12 up to 40 is Low, and below 12 is Empty; a missing capacity or a
                        // zero full charge gives Unknown.
                        double pct = 100.0 * rem / full;
                        _battery = pct >= 70 ? BatteryState.Full
                                 : pct >= 40 ? BatteryState.Medium
                                 : pct >= 12 ? BatteryState.Low
                                 :             BatteryState.Empty;
                    }
                    else
                    {
                        _battery = BatteryState.Unknown;
                    }
                }
                catch
                {
                    _battery = BatteryState.Unknown;
                }

                return _battery;
            }
        }
        public GamepadState? TryRead()
        {
            try
            {
                GamepadReading reading = _pad.GetCurrentReading();
                GamepadButtons buttons = reading.Buttons;
                // Local helper that tests one flag of the reading's button bitmask. Menu maps to
                // Start, View maps to Back, and Guide is always false.
                bool FromMask(GamepadButtons maskValue) => (buttons & maskValue) != 0;

                return new GamepadState
                {
                    A          = FromMask(GamepadButtons.A),
                    B          = FromMask(GamepadButtons.B),
                    X          = FromMask(GamepadButtons.X),
                    Y          = FromMask(GamepadButtons.Y),
                    Start      = FromMask(GamepadButtons.Menu),
                    Back       = FromMask(GamepadButtons.View),
                    Guide      = false,
                    LeftShoulder  = FromMask(GamepadButtons.LeftShoulder),
                    RightShoulder = FromMask(GamepadButtons.RightShoulder),
                    LeftThumb  = FromMask(GamepadButtons.LeftThumbstick),
                    RightThumb = FromMask(GamepadButtons.RightThumbstick),
                    DpadUp     = FromMask(GamepadButtons.DPadUp),
                    DpadDown   = FromMask(GamepadButtons.DPadDown),
                    DpadLeft   = FromMask(GamepadButtons.DPadLeft),
                    DpadRight  = FromMask(GamepadButtons.DPadRight),
                    LeftTrigger = (byte)(reading.LeftTrigger * 255.0),
                    RightTrigger = (byte)(reading.RightTrigger * 255.0),
                    LeftStickX  = ToShort(reading.LeftThumbstickX),
                    LeftStickY  = ToShort(reading.LeftThumbstickY),
                    RightStickX = ToShort(reading.RightThumbstickX),
                    RightStickY = ToShort(reading.RightThumbstickY),
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Scales -1..1 to a short: 1.0 gives 32767 and -1.0 gives -32767, with the clamp guarding
        /// values outside that range. The triggers above use a plain cast, so 1.0 gives 255.
        /// </summary>
        static short ToShort(double v) => (short)Math.Clamp(v * 32767.0, -32768.0, 32767.0);

        public void SetVibration(float left, float right)
        {
            try
            {
                // Motor strengths are clamped to 0..1, and any exception from setting Vibration is
                // ignored.
                _pad.Vibration = new GamepadVibration
                {
                    LeftMotor  = Math.Clamp(left, 0f, 1f),
                    RightMotor = Math.Clamp(right, 0f, 1f),
                };
            }
            catch { }
        }

        public Gamepad Inner => _pad;
    }
}
