/*
 * Produces a stable 64-character lowercase hex id for this computer by hashing a labelled string
 * of firmware identity values. Get computes the id once per process and caches it, unless an
 * override of exactly 64 characters is set. Compute asks ReadSmbios for the system UUID, the
 * processor id and the baseboard serial. When the UUID is missing or a placeholder, the registry
 * MachineGuid, or failing that the machine name, takes its place. Firmware read errors leave
 * fields empty instead of throwing, so an id is always returned.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace AlteTix.Licensing;

/// <summary>
/// This computer's ID.
///
/// It is built from hardware identity (motherboard UUID plus CPU and board fields read from
/// SMBIOS). The values are combined with a fixed prefix and hashed, so the licensing server can
/// tell devices apart without ever learning the raw hardware serial numbers.
///
/// Where the motherboard UUID is missing or a placeholder, the machine's stored MachineGuid is
/// used instead.
/// </summary>
public static class DeviceId
{
    private static string? _cached;

    /// <summary>
    /// 64 characters is the length of the SHA-256 hex that Compute returns; an override of any
    /// other length is ignored. The cache is never cleared.
    /// </summary>
    public static string Get()
        => AlteTixLicense.DeviceIdOverride is { Length: 64 } o ? o : (_cached ??= Compute());

    /// <summary>A shortened ID for showing on screen. It is NOT a security measure — it is short
    /// only so it fits in a window, and you might read it out over the phone.</summary>
    public static string Short => Get()[..10];

    /// <summary>This computer's name — sent to the server with each check, so devices
    /// can be told apart.</summary>
    public static string Name
    {
        // Falls back to "PC" if reading the machine name throws.
        get { try { return Environment.MachineName; } catch { return "PC"; } }
    }

    private static string Compute()
    {
        string uuid = "", cpu = "", board = "";
        // Any exception leaves whatever fields ReadSmbios had already set, or empty strings, and
        // the fallbacks below take over.
        try { ReadSmbios(out uuid, out cpu, out board); } catch { /* not fatal — fallbacks below */ }

        // The labels keep the fields apart in the hashed text, and changing any part changes the
        // whole id; for example, a new motherboard changes both the uuid and the board part.
        var identity = new StringBuilder("altetix-device-v1");
        if (IsUsableUuid(uuid)) identity.Append("|u:").Append(uuid);
        else identity.Append("|g:").Append(MachineGuid());   // stored per-machine fallback
        if (cpu.Length > 0) identity.Append("|c:").Append(cpu);
        if (board.Length > 0) identity.Append("|b:").Append(board);

        // Hashing 32 bytes of SHA-256 output gives 64 hex characters, lowered so the id's form is
        // fixed.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(identity.ToString()));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Accepts only 32 hex characters, the length of 16 bytes as hex, that are neither all '0' nor
    /// all 'F'. "000…0" and "FFF…F" both fall back to MachineGuid.
    /// </summary>
    private static bool IsUsableUuid(string u)
        => u.Length == 32 && u.Trim('0').Length > 0 && u.Trim('F').Length > 0;

    /// <summary>Per-machine stored reference used only when the motherboard UUID is missing or
    /// all zeros / all ones. Falls back to the machine name when the registry cannot be read.</summary>
    private static string MachineGuid()
    {
        try
        {
            // Opens the 64-bit registry view, so a 32-bit process reads the same key as a 64-bit
            // one.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return (key?.GetValue("MachineGuid") as string)?.Trim().ToLowerInvariant() ?? Environment.MachineName;
        }
        catch { /* registry unreadable */ }
        return Environment.MachineName;
    }

    // ---- SMBIOS (firmware table) -------------------------------------------------------

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[] buffer, uint size);

    private const uint RSMB = 0x52534D42;       // "RSMB"

    /// <summary>
    /// Pulls the few SMBIOS fields we use: the motherboard UUID plus CPU and board identity —
    /// and nothing else.
    /// </summary>
    private static void ReadSmbios(out string uuid, out string cpu, out string board)
    {
        uuid = cpu = board = "";
        // The usual two-call pattern: a call with no buffer returns the size needed, and a second
        // call fills the buffer. A 0 from either call leaves all three fields empty.
        uint need = GetSystemFirmwareTable(RSMB, 0, null!, 0);
        if (need == 0) return;
        var buf = new byte[(int)need];
        if (GetSystemFirmwareTable(RSMB, 0, buf, need) == 0) return;

        // 8-byte header: the size of the table data sits at offset 4.
        int size = BitConverter.ToInt32(buf, 4);
        int p = 8;
        // Clipping to the buffer length keeps a bad size field from taking reads past the array.
        int end = Math.Min(buf.Length, 8 + size);

        while (p + 4 <= end)
        {
            byte type = buf[p], len = buf[p + 1];
            // Stops at a length under the 4-byte minimum structure header, or at a structure that
            // would run past the end.
            if (len < 4 || p + len > end) break;

            // The first structure of each type wins, because a field is only taken while it is
            // still empty.
            if (type == 1 && len >= 0x19 && uuid.Length == 0)        // system UUID
                uuid = Convert.ToHexString(buf, p + 0x08, 16);
            else if (type == 4 && len >= 0x10 && cpu.Length == 0)    // processor ID
                cpu = Convert.ToHexString(buf, p + 0x08, 8);
            else if (type == 2 && len >= 0x08 && board.Length == 0)  // baseboard serial number
                board = ReadSmbiosString(buf, p, len, buf[p + 0x07], end);

            if (type == 127) break;                                   // end-of-table
            // Skip the formatted area and its string pool (ends with a double zero).
            int q = p + len;
            while (q + 1 < end && !(buf[q] == 0 && buf[q + 1] == 0)) q++;
            // Jumps past the two zero bytes that end the string pool. A structure with no strings
            // has just those two zeros, so p moves forward by len + 2.
            p = q + 2;
        }

        // Convert.ToHexString already gives uppercase; this keeps the UUID in the form that
        // IsUsableUuid's 'F' test expects.
        uuid = uuid.ToUpperInvariant();
        board = board.Trim();
    }

    /// <summary>
    /// Strings are numbered from 1 in the pool that follows the formatted area. Example: with the
    /// pool "A\0B\0\0", index 2 returns "B", and index 3 reaches the double zero and returns "".
    /// </summary>
    private static string ReadSmbiosString(byte[] buf, int structStart, int len, byte index, int end)
    {
        // Index 0 means the structure has no string for this field.
        if (index == 0) return "";
        int p = structStart + len;
        int n = 1;
        while (p < end)
        {
            int e = p;
            while (e < end && buf[e] != 0) e++;
            if (n == index) return Encoding.ASCII.GetString(buf, p, e - p);
            if (e + 1 < end && buf[e + 1] == 0) break;   // end of the string pool
            p = e + 1;
            n++;
        }
        return "";
    }
}
