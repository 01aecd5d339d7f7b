/*
 * Collects the VID:PID keys of XUsb-interface devices whose driver service is xusb22. The keys are
 * in the same uppercase form that Key produces, so CloakService can test membership directly.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Nefarius.Utilities.DeviceManagement.PnP;

namespace ColdPulse.Core.Hiding
{
    public static class LegacyXusb
    {
        /// <summary>VID:PID pairs (uppercase hex, colon-joined) whose xinput_device is bound to the legacy xusb22 driver.</summary>
        public static HashSet<string> GetLegacyVidPids()
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int idx = 0;

            while (Devcon.FindByInterfaceGuid(DeviceInterfaceIds.XUsbDevice, out PnPDevice device, idx++, true))
            {
                string? svc = null;
                // A failed property read leaves svc null, which counts as not xusb22 and skips the
                // device.
                try { svc = device.GetProperty<string>(DevicePropertyKey.Device_Service); } catch { }
                if (!string.Equals(svc, "xusb22", StringComparison.OrdinalIgnoreCase))
                    continue;

                Match m = Regex.Match(device.InstanceId, @"VID_([0-9A-Fa-f]{4}).*PID_([0-9A-Fa-f]{4})");
                if (!m.Success) continue;
                // Uppercasing lines this up with Key: vid 1234, pid abcd becomes "1234:ABCD" on
                // both sides.
                result.Add((m.Groups[1].Value + ":" + m.Groups[2].Value).ToUpperInvariant());
            }

            return result;
        }

        public static string Key(ushort vid, ushort pid) => $"{vid:X4}:{pid:X4}";
    }
}
