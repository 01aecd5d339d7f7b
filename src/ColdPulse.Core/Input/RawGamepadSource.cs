/*
 * Adapts a Windows.Gaming.Input RawGameController to IGamepadSource by reading its raw button,
 * switch and axis arrays and mapping them to a GamepadState. Controllers with vendor id 0x054C get
 * the fixed PlayStation layout and product-based names; every other controller uses an assumed
 * Xbox-style order. CanRumble is false, SetVibration does nothing and Battery is always Unknown.
 */
using System;
using Windows.Gaming.Input;

namespace ColdPulse.Core.Input
{
    public sealed class RawGamepadSource : IGamepadSource
    {
        private readonly RawGameController _raw;
        /// <summary>
        /// The three buffers are sized once from the controller's counts and refilled on every
        /// read. _readLock keeps two concurrent TryRead calls from overwriting them mid-mapping.
        /// </summary>
        private readonly bool[] _buttons;
        private readonly GameControllerSwitchPosition[] _switches;
        private readonly double[] _axes;
        private readonly bool _isDs4;
        private readonly object _readLock = new object();

        public RawGamepadSource(RawGameController raw)
        {
            _raw = raw;
            // Without a NonRoamableId a random GUID is used, so the Id then differs between
            // instances for the same device.
            Id = raw.NonRoamableId ?? Guid.NewGuid().ToString("N");
            Vid = raw.HardwareVendorId;
            Pid = raw.HardwareProductId;
            _isDs4 = Vid == 0x054C;
            Name = _isDs4 ? SonyName(raw) : (string.IsNullOrWhiteSpace(raw.DisplayName) ? "Game Controller" : raw.DisplayName);
            _buttons = new bool[raw.ButtonCount];
            _switches = new GameControllerSwitchPosition[raw.SwitchCount];
            _axes = new double[raw.AxisCount];
        }

        public string Id { get; }
        public string Name { get; }
        public ushort Vid { get; }
        public ushort Pid { get; }
        public string Backend => "HID";
        public bool CanRumble => false;
        public BatteryState Battery => BatteryState.Unknown;
        public RawGameController Inner => _raw;

        /// <summary>
        /// Known product ids get fixed names. Otherwise the display name is kept, unless it is
        /// blank or starts with "HID-compliant", in which case the name is "PlayStation
        /// Controller".
        /// </summary>
        public static string SonyName(RawGameController raw) => raw.HardwareProductId switch
        {
            0x05C4 or 0x09CC or 0x0BA0 => "DualShock 4",
            0x0CE6                     => "DualSense",
            0x0DF2                     => "DualSense Edge",
            _ => string.IsNullOrWhiteSpace(raw.DisplayName) || raw.DisplayName.StartsWith("HID-compliant",
                    StringComparison.OrdinalIgnoreCase) ? "PlayStation Controller" : raw.DisplayName,
        };

        public GamepadState? TryRead()
        {
            lock (_readLock)
            {
                // Any exception from GetCurrentReading yields null. The mapping stays inside the
                // lock because it reads the shared buffers.
                try { _raw.GetCurrentReading(_buttons, _switches, _axes); }
                catch { return null; }
                return _isDs4 ? MapDs4() : MapGeneric();
            }
        }

        public void SetVibration(float left, float right) { }

        // axis 0..1 (0.5 center) → short, Y inverted to XInput convention
        private static short Stick(double a) => (short)Math.Clamp((a - 0.5) * 2.0 * 32767, -32768.0, 32767.0);
        /// <summary>
        /// Example: a=1.0 gives 32767, a=0.5 gives 0 and a=0.0 gives -32767. StickInv flips the
        /// sign, so a=0.0 gives +32767 (up), and the clamp keeps out-of-range readings inside
        /// short.
        /// </summary>
        private static short StickInv(double a) => (short)Math.Clamp(-(a - 0.5) * 2.0 * 32767, -32768.0, 32767.0);
        /// <summary>
        /// Example: 0.5 gives 127, because the cast truncates 127.5.
        /// </summary>
        private static byte Trigger(double a) => (byte)Math.Clamp(a * 255.0, 0.0, 255.0);

        /// <summary>
        /// Buttons beyond the device's button count read as released.
        /// </summary>
        private bool Btn(int i) => i < _buttons.Length && _buttons[i];
        /// <summary>
        /// A missing axis reads 0.5 so that sticks stay centred; triggers pass 0 so a missing
        /// trigger reads released.
        /// </summary>
        private double Axis(int i, double missing = 0.5) => i < _axes.Length ? _axes[i] : missing;

        private (bool u, bool d, bool l, bool r) Dpad()
        {
            // Only the first switch serves as the d-pad. A diagonal sets two flags, so UpLeft sets
            // up and left, and Center or any other position sets none.
            if (_switches.Length == 0) return (false, false, false, false);
            var s = _switches[0];
            bool u = s is GameControllerSwitchPosition.Up or GameControllerSwitchPosition.UpRight or GameControllerSwitchPosition.UpLeft;
            bool d = s is GameControllerSwitchPosition.Down or GameControllerSwitchPosition.DownRight or GameControllerSwitchPosition.DownLeft;
            bool l = s is GameControllerSwitchPosition.Left or GameControllerSwitchPosition.DownLeft or GameControllerSwitchPosition.UpLeft;
            bool r = s is GameControllerSwitchPosition.Right or GameControllerSwitchPosition.DownRight or GameControllerSwitchPosition.UpRight;
            return (u, d, l, r);
        }

        // Sony DInput button indices: Square,Cross,Circle,Triangle,L1,R1,L2,R2,Share,Options,L3,R3,Guide,Touch
        // Axes: LX,LY,RX,L2,R2,RY  (XInput convention: LY up = +32767, RY down = -32768)
        private GamepadState MapDs4()
        {
            // Buttons 6, 7 and 13 are not mapped. The triggers come from axes 3 and 4 and read as
            // released when those axes are missing.
            var (u, d, l, r) = Dpad();
            return new GamepadState
            {
                X = Btn(0), A = Btn(1), B = Btn(2), Y = Btn(3),
                LeftShoulder = Btn(4), RightShoulder = Btn(5),
                Back = Btn(8), Start = Btn(9), LeftThumb = Btn(10), RightThumb = Btn(11), Guide = Btn(12),
                DpadUp = u, DpadDown = d, DpadLeft = l, DpadRight = r,
                LeftStickX = Stick(Axis(0)), LeftStickY = StickInv(Axis(1)),
                RightStickX = Stick(Axis(2)), RightStickY = StickInv(Axis(5)),
                LeftTrigger = Trigger(Axis(3, 0)), RightTrigger = Trigger(Axis(4, 0)),
            };
        }

        /// <summary>
        /// Guide is never set here, so it stays false. Axes 4 and 5 are treated as triggers and
        /// read as released when the device has fewer axes.
        /// </summary>
        private GamepadState MapGeneric()
        {
            var (u, d, l, r) = Dpad();
            return new GamepadState
            {
                // doesn't know the layout — assume A,B,X,Y,LB,RB,Back,Start,LS,RS,LX,LY,RX,RY,LT,RT order
                A = Btn(0), B = Btn(1), X = Btn(2), Y = Btn(3),
                LeftShoulder = Btn(4), RightShoulder = Btn(5),
                Back = Btn(6), Start = Btn(7), LeftThumb = Btn(8), RightThumb = Btn(9),
                DpadUp = u, DpadDown = d, DpadLeft = l, DpadRight = r,
                LeftStickX = Stick(Axis(0)), LeftStickY = StickInv(Axis(1)),
                RightStickX = Stick(Axis(2)), RightStickY = StickInv(Axis(3)),
                LeftTrigger = Trigger(Axis(4, 0)), RightTrigger = Trigger(Axis(5, 0)),
            };
        }
    }
}
