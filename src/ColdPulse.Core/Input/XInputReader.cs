/*
 * Defines GamepadState, the common snapshot every gamepad source returns, and reads it directly
 * from an XInput user slot through XInputGetState. Buttons are booleans, triggers are 0–255 and
 * sticks are signed 16-bit, matching XInput's own ranges, so this reader copies values without
 * scaling.
 */
using System;
using System.Runtime.InteropServices;

namespace ColdPulse.Core.Input
{
    public struct GamepadState
    {
        public bool A, B, X, Y, LeftShoulder, RightShoulder;
        public bool Back, Start, LeftThumb, RightThumb, Guide;
        public bool DpadUp, DpadDown, DpadLeft, DpadRight;
        public byte LeftTrigger, RightTrigger;
        public short LeftStickX, LeftStickY, RightStickX, RightStickY;
    }

    public sealed class XInputReader
    {
        public uint UserIndex { get; }

        private const uint ERROR_SUCCESS = 0;

        public XInputReader(uint userIndex = 0)
        {
            UserIndex = userIndex;
        }

        /// <summary>
        /// Only a missing DLL is caught here; any other exception from the call propagates.
        /// </summary>
        public bool IsConnected()
        {
            try
            {
                return XInputGetState(UserIndex, out _) == ERROR_SUCCESS;
            }
            catch (DllNotFoundException) { return false; }
        }

        public GamepadState? TryRead()
        {
            // A non-zero return, such as no controller in the slot, gives null. This path does not
            // catch DllNotFoundException as IsConnected does.
            if (XInputGetState(UserIndex, out var state) != ERROR_SUCCESS) return null;
            var g = state.Gamepad;
            // Masks for the wButtons bitfield; each button is true when its bit is set, so
            // wButtons 0x1001 sets A and DpadUp.
            const ushort DPAD_UP = 0x0001, DPAD_DOWN = 0x0002, DPAD_LEFT = 0x0004, DPAD_RIGHT = 0x0008,
                         START = 0x0010, BACK = 0x0020, LTHUMB = 0x0040, RTHUMB = 0x0080,
                         LSHOULDER = 0x0100, RSHOULDER = 0x0200, GUIDE = 0x0400,
                         A = 0x1000, B = 0x2000, X = 0x4000, Y = 0x8000;
            return new GamepadState
            {
                A = (g.wButtons & A) != 0, B = (g.wButtons & B) != 0, X = (g.wButtons & X) != 0, Y = (g.wButtons & Y) != 0,
                Start = (g.wButtons & START) != 0, Back = (g.wButtons & BACK) != 0, Guide = (g.wButtons & GUIDE) != 0,
                LeftShoulder = (g.wButtons & LSHOULDER) != 0, RightShoulder = (g.wButtons & RSHOULDER) != 0,
                LeftThumb = (g.wButtons & LTHUMB) != 0, RightThumb = (g.wButtons & RTHUMB) != 0,
                DpadUp = (g.wButtons & DPAD_UP) != 0, DpadDown = (g.wButtons & DPAD_DOWN) != 0,
                DpadLeft = (g.wButtons & DPAD_LEFT) != 0, DpadRight = (g.wButtons & DPAD_RIGHT) != 0,
                LeftTrigger = g.bLeftTrigger, RightTrigger = g.bRightTrigger,
                LeftStickX = g.sThumbLX, LeftStickY = g.sThumbLY, RightStickX = g.sThumbRX, RightStickY = g.sThumbRY
            };
        }

        [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
        private static extern uint XInputGetState(uint dwUserIndex, out XInputStateNative pState);

        /// <summary>
        /// Default sequential layouts mirror the native XINPUT_GAMEPAD and XINPUT_STATE structs;
        /// dwPacketNumber is filled in but not used.
        /// </summary>
        private struct XInputGamepad
        {
            public ushort wButtons;
            public byte bLeftTrigger;
            public byte bRightTrigger;
            public short sThumbLX;
            public short sThumbLY;
            public short sThumbRX;
            public short sThumbRY;
        }

        private struct XInputStateNative
        {
            public uint dwPacketNumber;
            public XInputGamepad Gamepad;
        }
    }
}
