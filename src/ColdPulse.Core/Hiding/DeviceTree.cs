/*
 * Static helpers over Windows device instance ids: parsing and comparing VID/PID, turning an
 * interface path into an instance id, and walking the Configuration Manager devnode tree to see
 * whether a device sits under the ViGEmBus service. The parsing helpers are pure string work,
 * while IsUnderViGEm and Service call cfgmgr32 directly.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ColdPulse.Core.Hiding
{
    public static class DeviceTree
    {
        // CM_DRP_SERVICE = 5 (registry service property)
        private const int CM_DRP_SERVICE = 5;

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, int flags);

        [DllImport("cfgmgr32.dll")]
        private static extern int CM_Get_Parent(out uint parent, uint devInst, int flags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Get_DevNode_Registry_PropertyW(
            uint devInst, int property, out int regType, byte[] buffer, ref int length, int flags);

        /// <summary>
        /// Example: "HID\VID_054C&amp;PID_09CC\..." gives 054C and 09CC. An optional 0001 or 0002
        /// before the vendor digits is skipped, so "VID&amp;0002054C_PID&amp;09CC" gives the same
        /// pair.
        /// </summary>
        private static readonly Regex VidPidRx =
            new(@"VID[_&](?:000[12])?([0-9A-F]{4})[_&]PID[_&]([0-9A-F]{4})",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Extracts the VID and PID from a device instance id or path.</summary>
        public static bool TryParseVidPid(string id, out ushort vid, out ushort pid)
        {
            // Outputs are zeroed first, so a failed match leaves vid and pid at 0; the
            // four-hex-digit groups always fit a ushort.
            vid = pid = 0;
            var m = VidPidRx.Match(id);
            if (!m.Success) return false;
            vid = Convert.ToUInt16(m.Groups[1].Value, 16);
            pid = Convert.ToUInt16(m.Groups[2].Value, 16);
            return true;
        }

        public static bool MatchesVidPid(string id, ushort vid, ushort pid) =>
            TryParseVidPid(id, out ushort v, out ushort p) && v == vid && p == pid;

        /// <summary>Convert an interface path (\\?\hid#vid_...#{guid}) to the matching device instance id.</summary>
        public static string InstanceIdFromInterfacePath(string path)
        {
            // Example: \\?\hid#vid_054c&pid_09cc#7&1a&0&0000#{guid} loses its prefix and the
            // trailing #{...}, then becomes HID\VID_054C&PID_09CC\7&1A&0&0000. A "#{" at position
            // 0 is not cut.
            string s = path.StartsWith(@"\\?\") ? path[@"\\?\".Length..] : path;
            int at = s.LastIndexOf("#{", StringComparison.Ordinal);
            if (at > 0) s = s[..at];
            return s.Replace('#', '\\').ToUpperInvariant();
        }

        /// <summary>True if this devnode or any ancestor's driver service is ViGEm.</summary>
        public static bool IsUnderViGEm(string instanceId)
        {
            try
            {
                if (CM_Locate_DevNodeW(out uint node, instanceId, 0) != 0)
                    return false; // not in current tree

                // Checks the node itself and up to seven ancestors, eight service reads in all.
                // Any locate or parent failure, or an exception, ends the walk with false.
                for (int depth = 0; depth < 8; depth++)
                {
                    string? svc = Service(node);
                    if (string.Equals(svc, "ViGEmBus", StringComparison.OrdinalIgnoreCase))
                        return true;

                    if (CM_Get_Parent(out uint parent, node, 0) != 0)
                        return false; // no parent
                    node = parent;
                }
            }
            catch { }
            return false;
        }

        private static string? Service(uint node)
        {
            byte[] buf = new byte[512];
            int len = buf.Length;
            if (CM_Get_DevNode_Registry_PropertyW(node, CM_DRP_SERVICE, out _, buf, ref len, 0) != 0)
                return null;
            // len comes back as the bytes written including the UTF-16 terminator, so two bytes
            // are dropped. Math.Max guards a length below 2, and TrimEnd strips any remaining
            // nulls. Any non-zero result code gives null.
            return Encoding.Unicode.GetString(buf, 0, Math.Max(0, len - 2)).TrimEnd('\0');
        }

    }
}
