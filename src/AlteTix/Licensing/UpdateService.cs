/*
 * Checks a server for a newer release and fetches its installer. CheckAsync sends a version query
 * and accepts the reply only if its token passes SignedToken.VerifyFor and has kind "update". It
 * then compares the token's version with the installed one through IsNewer and Normalize.
 * DownloadAndRunAsync takes the URL from that result, streams the file to the temp folder with
 * optional progress, and opens it through the shell. Neither method throws: a failure comes back
 * as an unavailable UpdateInfo, or as a false flag with an English message.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json.Serialization;

namespace AlteTix.Licensing;

/// <summary>Describes an available update.</summary>
public sealed record UpdateInfo(bool Available, string LatestVersion, string Notes, string DownloadUrl,
                                bool Mandatory, string MessageEn, string MessageAr)
{
    public string Message => AlteTixLicense.Config.Language == "ar" ? MessageAr : MessageEn;
}

/// <summary>Asks the server for a newer version and can download and run its installer.</summary>
public static class UpdateService
{
    /// <summary>Asks the server whether there is a version newer than the one installed.
    /// The signature is required: without it a server could lie and have any file installed.</summary>
    public static async Task<UpdateInfo> CheckAsync(CancellationToken ct = default)
    {
        LicenseConfig cfg = AlteTixLicense.Config;
        string current = cfg.AppVersion;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                cfg.ServerUrl + "?a=version&app=" + Uri.EscapeDataString(cfg.AppId));
            req.Headers.TryAddWithoutValidation("User-Agent", $"AlteTix-Licensing/1 ({cfg.AppId} {current})");
            using HttpResponseMessage resp = await AlteTixLicense.Client.SendAsync(req, ct);
            string body = await resp.Content.ReadAsStringAsync(ct);
            var answer = System.Text.Json.JsonSerializer.Deserialize<Answer>(body);
            // An empty device id is passed because update tokens skip the device check. An ok of
            // false, a missing token or a bad signature all end as null.
            TokenData? d = answer != null && answer.Ok ? SignedToken.VerifyFor(answer.Token, cfg.AppId, "") : null;
            // A verified token of any other kind is refused too, so a licence token can't serve as
            // an update answer.
            if (d == null || d.Kind != "update")
                return None("Couldn't check for updates right now.", "تعذّر التحقق من التحديثات حاليًا.");
            if (string.IsNullOrWhiteSpace(d.Latest))
                return None("You're on the latest version.", "لديك أحدث إصدار.");

            bool newer = IsNewer(d.Latest, current);
            return new UpdateInfo(newer, d.Latest, d.Notes, d.Url, d.Mandatory,
                newer ? $"Version {d.Latest} is available (you have {current})." : "You're on the latest version.",
                newer ? $"الإصدار {d.Latest} متاح (لديك {current})." : "لديك أحدث إصدار.");
        }
        catch
        {
            // Network errors, cancellation and malformed JSON all end here.
            return None("Couldn't reach the update server.", "تعذّر الوصول إلى خادم التحديثات.");
        }
    }

    /// <summary>
    /// Reports no update and puts the installed version in LatestVersion.
    /// </summary>
    private static UpdateInfo None(string en, string ar)
        => new(false, AlteTixLicense.Config.AppVersion, "", "", false, en, ar);

    /// <summary>Downloads the update's installer and runs it.</summary>
    public static async Task<(bool Ok, string Message)> DownloadAndRunAsync(
        string url, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return (false, "No valid download link is set for this update.");

        LicenseConfig cfg = AlteTixLicense.Config;
        // The extension is taken from the URL path, so a query string doesn't change it; anything
        // other than .zip is saved and run as .exe.
        string ext = Path.GetExtension(new Uri(url).AbsolutePath).ToLowerInvariant();
        if (ext != ".zip") ext = ".exe";
        // The name in the temp folder is fixed, so each download overwrites the previous one.
        string dest = Path.Combine(Path.GetTempPath(), cfg.AppName + "-Setup" + ext);
        try
        {
            // A separate client with a 20-minute timeout handles the large download instead of the
            // shared licensing client.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
            using HttpResponseMessage resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            // Without a Content-Length header, total stays -1 and no progress is reported;
            // otherwise 40960 of 163840 bytes reports 0.25.
            long total = resp.Content.Headers.ContentLength ?? -1;
            await using Stream src = await resp.Content.ReadAsStreamAsync(ct);
            // The file stream closes at the end of this block, before the file is opened or
            // launched below.
            await using (FileStream fs = File.Create(dest))
            {
                var buf = new byte[81920];
                long read = 0; int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await fs.WriteAsync(buf.AsMemory(0, n), ct);
                    read += n;
                    if (total > 0) progress?.Report(read / (double)total);
                }
            }
            if (ext == ".zip")
            {
                // A zip is not extracted; Explorer opens with the downloaded file selected.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + dest + "\"") { UseShellExecute = true });
                return (true, "Update downloaded — open the zip and run the setup inside.");
            }
            Process.Start(new ProcessStartInfo(dest) { UseShellExecute = true });
            return (true, "Installer launched — " + cfg.AppName + " will close so it can update.");
        }
        catch (Exception ex) { return (false, "Update failed: " + ex.Message); }
    }

    /// <summary>
    /// Compares numerically when both strings parse after Normalize, so "v1.10.0" beats "1.9.2". If
    /// either fails, as a single number like "2" does, any string that differs after trimming,
    /// ignoring case, counts as newer.
    /// </summary>
    private static bool IsNewer(string candidate, string current)
    {
        if (Version.TryParse(Normalize(candidate), out Version? a) && Version.TryParse(Normalize(current), out Version? b))
            return a > b;
        return !string.Equals(candidate.Trim(), current.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string v)
    {
        // Strips a leading v or V and cuts at the first - or +, so "v2.1.0-beta+7" becomes
        // "2.1.0".
        v = v.Trim().TrimStart('v', 'V');
        int cut = v.IndexOfAny(new[] { '-', '+' });
        return cut < 0 ? v : v[..cut];
    }

    /// <summary>
    /// Shape of the server's JSON reply; Token is nullable because the field may be absent.
    /// </summary>
    private sealed class Answer
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("token")] public string? Token { get; set; }
    }
}
