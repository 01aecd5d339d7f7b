/*
 * The function pointer is resolved once in the static initializer. Every later TryGetVidPid call
 * reuses it, or returns false at once when resolution failed.
 */
using System;
using System.Runtime.InteropServices;

namespace ColdPulse.Core.Input
{
    /// <summary>
    /// Reads VID/PID from an XInput slot using undocumented XINPUT_CAPABILITIES_EX (ordinal 108).
    /// Returns false gracefully if xinput1_4 lacks that export or the slot is inactive.
    /// </summary>
    public static class XInputCaps
    {
        /// <summary>
        /// Field order and sizes must match the native extended capabilities layout, because the
        /// call writes into it by position. VendorId and ProductId are the only fields read.
        /// </summary>
        private struct CapabilitiesEx
        {
            public byte Type;
            public byte SubType;
            public ushort Flags;
            public ushort wButtons;
            public byte bLeftTrigger, bRightTrigger;
            public short sThumbLX, sThumbLY, sThumbRX, sThumbRY;
            public ushort wLeftMotorSpeed, wRightMotorSpeed;
            public ushort VendorId;
            public ushort ProductId;
            public ushort ProductVersion;
            public ushort unk1;
            public uint unk2;
        }

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int GetCapsExDelegate(int unk1, int userIndex, int flags, out CapabilitiesEx caps);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern nint LoadLibrary(string name);

        [DllImport("kernel32", SetLastError = true)]
        private static extern nint GetProcAddress(nint hModule, nint ordinal);

        private static readonly GetCapsExDelegate? _getCapsEx = Resolve();

        /// <summary>
        /// Returns null instead of throwing when the DLL, the export or the marshalling fails, so a
        /// missing export does not throw from the static initializer.
        /// </summary>
        private static GetCapsExDelegate? Resolve()
        {
            try
            {
                nint h = LoadLibrary("xinput1_4.dll");
                if (h == nint.Zero)
                    return null;
                nint p = GetProcAddress(h, 108);
                if (p == nint.Zero)
                    return null;
                return Marshal.GetDelegateForFunctionPointer<GetCapsExDelegate>(p);
            }
            catch { return null; }
        }

        /// <summary>Returns true with VID/PID if XInput exposes them on this slot.</summary>
        public static bool TryGetVidPid(uint slot, out ushort vid, out ushort pid)
        {
            vid = pid = 0;
            if (_getCapsEx == null)
                return false;
            try
            {
                // A non-zero result, such as for an empty slot, gives false.
                if (_getCapsEx(1, (int)slot, 0, out CapabilitiesEx caps) != 0)
                    return false;
                vid = caps.VendorId;
                pid = caps.ProductId;
                // Success with both ids zero still counts as no answer.
                return vid != 0 || pid != 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// True only for the exact pair 0x045E and 0x028E.
        /// </summary>
        public static bool IsVirtualX360(ushort vid, ushort pid) =>
            vid == 0x045E && pid == 0x028E;
    }
}
