using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AlteTix.Licensing;

/// <summary>The locally remembered licence — the signed token plus the
/// anti-clock-rewind timestamps. Never holds the key itself. Encrypted with Windows DPAPI (user-bound).</summary>
internal sealed class SavedLicence
{
    public string Token { get; set; } = "";

    /// <summary>Unix time of the last successful server check-in.</summary>
    public long LastCheck { get; set; }

    /// <summary>Highest Unix time ever seen (watermark against clock rewinding).</summary>
    public long MaxSeen { get; set; }

    /// <summary>Stable id of the recorded licence, so the live check is unambiguous.</summary>
    public long Lid { get; set; }
}

internal static class LicenseStore
{
    private static string Dir => AlteTixLicense.StoreDirectoryOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlteTix",
                        AlteTixLicense.Config.AppId);

    private static string FilePath => Path.Combine(Dir, "licence.dat");

    private static byte[] Entropy => Encoding.UTF8.GetBytes("AlteTix.Licensing|" + AlteTixLicense.Config.AppId);

    public static SavedLicence? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<SavedLicence>(plain);
        }
        catch { return null; }
    }

    public static void Save(SavedLicence data)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            byte[] plain = JsonSerializer.SerializeToUtf8Bytes(data);
            byte[] enc = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            string tmp = FilePath + ".tmp";
            File.WriteAllBytes(tmp, enc);
            File.Move(tmp, FilePath, true);
        }
        catch { /* best-effort */ }
    }

    /// <summary>True if a licence has ever been activated on this device.</summary>
    public static bool Exists()
    {
        try { return File.Exists(FilePath); } catch { return false; }
    }

    public static void Delete()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
    }
}
