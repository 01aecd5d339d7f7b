/*
 * Wraps the HidHide control service to hide and reveal game controllers by device instance id, and
 * decides which present controllers are candidates for hiding. EnumerateControllers walks the HID
 * and XUsb device interfaces into one deduplicated list. EnumeratePhysicalGamepads filters that
 * list, and the bulk hide, unhide and VID:PID checks all work from the filtered result. The only
 * shared state is the HidHide service object. HideAllPhysicalGamepads and HideByVidPid switch the
 * cloak on themselves when they hide something, while Hide on its own only adds to the blocked
 * list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Nefarius.Drivers.HidHide;
using Nefarius.Utilities.DeviceManagement.PnP;

namespace ColdPulse.Core.Hiding
{
    public sealed class CloakService
    {
        /// <summary>
        /// Single control-service instance shared by every member; all blocked-id, application-path
        /// and active-flag reads and writes go through it.
        /// </summary>
        private readonly HidHideControlService _hh = new HidHideControlService();

        /// <summary>
        /// Any exception from the driver query reads as false, so callers can test for HidHide
        /// without guarding.
        /// </summary>
        public bool IsInstalled => SafeGet(() => _hh.IsInstalled, false);

        /// <summary>
        /// The getter falls back to false on failure, but the setter writes straight through, so an
        /// exception from the service reaches the caller.
        /// </summary>
        public bool IsCloakActive { get => SafeGet(() => _hh.IsActive, false); set => _hh.IsActive = value; }

        /// <summary>
        /// Adds the running executable's path to HidHide's application list; returns without change
        /// when the process path is unavailable.
        /// </summary>
        public void EnsureThisAppWhitelisted()
        {
            string path = Environment.ProcessPath;

            if (string.IsNullOrEmpty(path))
                return;

            // The inverted flag is cleared before the path is added, so the entry is read in the
            // list's non-inverted sense.
            if (_hh.IsAppListInverted)
                _hh.IsAppListInverted = false;

            // The case-insensitive check keeps repeated calls from adding the same path again, for
            // example with a different drive-letter case.
            if (!_hh.ApplicationPaths.Contains(path, StringComparer.OrdinalIgnoreCase))
                _hh.AddApplicationPath(path);
        }

        /// <summary>
        /// Adds the instance id only if it is not already blocked in any letter case, so a second
        /// call does nothing.
        /// </summary>
        public void Hide(PhysicalDevice device)
        {
            if (!_hh.BlockedInstanceIds.Contains(device.InstanceId, StringComparer.OrdinalIgnoreCase))
                _hh.AddBlockedInstanceId(device.InstanceId);
        }

        public void Unhide(PhysicalDevice device)
        {
            if (_hh.BlockedInstanceIds.Contains(device.InstanceId, StringComparer.OrdinalIgnoreCase))
                _hh.RemoveBlockedInstanceId(device.InstanceId);
        }

        public void RestoreAll()
        {
            // Removes ids from a copied array so the loop never enumerates the collection it is
            // shrinking; afterwards the cloak is switched off with nothing left blocked.
            foreach (string id in _hh.BlockedInstanceIds.ToArray())
                _hh.RemoveBlockedInstanceId(id);
            _hh.IsActive = false;
        }

        /// <summary>
        /// HID interfaces are collected before XUsb, and the shared seen set drops a repeated
        /// instance id, so a device exposed through both keeps its first entry, flagged as
        /// non-XInput.
        /// </summary>
        public IReadOnlyList<PhysicalDevice> EnumerateControllers()
        {
            var results = new List<PhysicalDevice>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // HID-class gamepads (DS4, Switch Pro, generic)
            CollectInterface(DeviceInterfaceIds.HidDevice, false, results, seen);

            // XInput-class devices (Xbox One, official pads)
            CollectInterface(DeviceInterfaceIds.XUsbDevice, true, results, seen);

            return results;
        }

        /// <summary>No if this VID:PID is bound to the legacy xusb22 driver, Yes if a physical gamepad
        /// with this VID:PID is currently present, otherwise Unknown.</summary>
        public HideSupport CheckHideable(ushort vid, ushort pid)
        {
            // Without HidHide, or with a zero vendor id, the answer is Unknown. Key turns vid
            // 0x1234, pid 0xABCD into "1234:ABCD", the same form GetLegacyVidPids stores.
            if (!IsInstalled || vid == 0)
                return HideSupport.Unknown;

            string key = LegacyXusb.Key(vid, pid);

            try
            {
                // VID:PID pairs on the legacy xusb22 driver are `No`.
                bool legacy = LegacyXusb.GetLegacyVidPids().Contains(key);

                // Controllers present in the device tree → `Yes`.
                var active = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (PhysicalDevice d in EnumeratePhysicalGamepads())
                {
                    if (DeviceTree.TryParseVidPid(d.InstanceId, out ushort dv, out ushort dp))
                        active.Add(LegacyXusb.Key(dv, dp));
                }

                // The legacy check wins over presence: a VID:PID that is both bound to xusb22 and
                // currently present gives No. Any exception in either lookup gives Unknown.
                if (legacy)
                    return HideSupport.No;

                if (active.Contains(key))
                    return HideSupport.Yes;

                return HideSupport.Unknown;
            }
            catch
            {
                return HideSupport.Unknown;
            }
        }

        /// <summary>
        /// Counts every filtered gamepad, including ones already blocked, because Hide skips
        /// duplicates silently. The cloak is switched on when at least one was found and is never
        /// switched off here.
        /// </summary>
        public int HideAllPhysicalGamepads()
        {
            int count = 0;

            foreach (PhysicalDevice d in EnumeratePhysicalGamepads())
            {
                Hide(d);
                count++;
            }

            if (count > 0)
                IsCloakActive = true;

            return count;
        }

        /// <summary>
        /// A zero vendor id hides nothing and returns 0; otherwise only gamepads whose parsed VID
        /// and PID both match are hidden and counted.
        /// </summary>
        public int HideByVidPid(ushort vid, ushort pid)
        {
            if (vid == 0)
                return 0;

            int count = 0;

            foreach (PhysicalDevice d in EnumeratePhysicalGamepads())
            {
                if (MatchesVidPid(d.InstanceId, vid, pid))
                {
                    Hide(d);
                    count++;
                }
            }

            if (count > 0)
                IsCloakActive = true;

            return count;
        }

        /// <summary>
        /// Unhides matching gamepads but leaves IsCloakActive unchanged, even when nothing remains
        /// blocked.
        /// </summary>
        public void UnhideByVidPid(ushort vid, ushort pid)
        {
            if (vid == 0)
                return;

            foreach (PhysicalDevice d in EnumeratePhysicalGamepads())
            {
                if (MatchesVidPid(d.InstanceId, vid, pid))
                    Unhide(d);
            }
        }

        private static bool MatchesVidPid(string instanceId, ushort vid, ushort pid) =>
            DeviceTree.MatchesVidPid(instanceId, vid, pid);

        /// <summary>
        /// Keeps a device when its instance id contains "IG_" or its name contains "XINPUT" or
        /// "game controller", then drops ids containing PID_028E and anything whose devnode chain
        /// reaches the ViGEmBus service. Each call re-enumerates the device tree.
        /// </summary>
        public IReadOnlyList<PhysicalDevice> EnumeratePhysicalGamepads() =>
            EnumerateControllers()
                .Where(d =>
                    (d.InstanceId.Contains("IG_", StringComparison.OrdinalIgnoreCase) ||
                     d.FriendlyName.Contains("XINPUT", StringComparison.OrdinalIgnoreCase) ||
                     d.FriendlyName.Contains("game controller", StringComparison.OrdinalIgnoreCase)) &&
                    !d.InstanceId.Contains("PID_028E", StringComparison.OrdinalIgnoreCase) &&
                    !DeviceTree.IsUnderViGEm(d.InstanceId))
                .ToList();

        // ---------------- enumeration helpers ----------------

        private static void CollectInterface(Guid interfaceGuid, bool isXInput,
            List<PhysicalDevice> results, HashSet<string> seen)
        {
            int idx = 0;
            // idx is post-incremented, so each pass asks for the next interface index starting at
            // 0; the loop stops at the first index FindByInterfaceGuid reports as absent.
            while (Devcon.FindByInterfaceGuid(interfaceGuid, out PnPDevice device, idx++, true))
            {
                string id = device.InstanceId;
                if (string.IsNullOrEmpty(id)) continue;
                // HashSet.Add returns false for an id already collected, including one collected
                // from the earlier interface class.
                if (!seen.Add(id)) continue;

                string name = TryName(device) ?? id;
                results.Add(new PhysicalDevice(id, name, isXInput));
            }
        }

        /// <summary>
        /// Prefers the friendly name and falls back to the device description. Any property-read
        /// exception becomes null, and the caller then uses the instance id as the name.
        /// </summary>
        private static string? TryName(PnPDevice dev)
        {
            try
            {
                string? fn = dev.GetProperty<string>(DevicePropertyKey.Device_FriendlyName);
                if (!string.IsNullOrWhiteSpace(fn))
                    return fn;
                return dev.GetProperty<string>(DevicePropertyKey.Device_DeviceDesc);
            }
            catch { return null; }
        }

        /// <summary>
        /// Runs the getter and returns the fallback on any exception.
        /// </summary>
        private static T SafeGet<T>(Func<T> get, T fallback)
        {
            try { return get(); } catch { return fallback; }
        }

    }

}
