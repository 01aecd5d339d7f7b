/*
 * Runs the AlteTix.Licensing client against LicenseServerStandIn on loopback and checks that each
 * refusal reaches the caller as a failed result with the expected English message, with nothing
 * allowed. Each test has its own server and empty store directory, and the server's request
 * counter shows whether a call went over the network at all.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using AlteTix.Licensing;
using LicenseServer;

namespace ColdPulse.Tests;

/// <summary>The licensing client's state is static, so every test of it runs in this one
/// collection, one at a time, against the stand-in server on loopback.</summary>
[CollectionDefinition("Licensing", DisableParallelization = true)]
public class LicensingCollection { }

[Collection("Licensing")]
public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own listener and temp
    /// directory, both removed in Dispose.
    /// </summary>
    private readonly LicenseServerStandIn _server = new(FreePort());
    private readonly string _store = Directory.CreateTempSubdirectory("coldpulse-lic-").FullName;

    public LicensingTests()
    {
        _server.Start();
        // With the store in an empty temp directory no licence has been saved, which the
        // first-start test relies on.
        AlteTixLicense.StoreDirectoryOverride = _store;
        Configure(_server.Port);
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_store, true);
    }

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private static void Configure(int port) => AlteTixLicense.Configure(new LicenseConfig
    {
        AppId = "coldpulse", AppName = "ColdPulse", AppVersion = "1.0.0", Language = "en",
        ServerUrl = $"http://127.0.0.1:{port}/api/lic.php",
    });

    [Fact]
    public async Task ActivateRefusesAShortKeyWithoutAskingAndAFullKeyThroughTheServer()
    {
        // The padded short key is refused before any request, so the counter stays 0; the full key
        // reaches the server, which answers bad_key, and the counter becomes 1.
        var shortKey = await AlteTixLicense.ActivateAsync("  CB-1234  ");
        Assert.False(shortKey.Success);
        Assert.StartsWith("Please enter the full licence key", shortKey.MessageEn);
        Assert.Equal(0, _server.Requests);

        var fullKey = await AlteTixLicense.ActivateAsync("CB-AAAA-BBBB-CCCC-DDDD-EEEE");
        Assert.False(fullKey.Success);
        Assert.Equal("That key isn't valid for ColdPulse. Check it and try again.", fullKey.MessageEn);
        Assert.Equal(1, _server.Requests);
        Assert.False(AlteTixLicense.Current.IsAllowed);
    }

    [Fact]
    public async Task FirstStartIsNotAllowedAgainstTheServerOrWithoutOne()
    {
        // A reachable server answering unknown_app gives Error; an unused port instead gives
        // NeedsInternet.
        var refused = await AlteTixLicense.StartAsync();
        Assert.Equal(LicenseStatus.Error, refused.Status);
        Assert.False(refused.IsAllowed);

        Configure(FreePort());
        var offline = await AlteTixLicense.StartAsync();
        Assert.Equal(LicenseStatus.NeedsInternet, offline.Status);
        Assert.StartsWith("The first start needs an internet connection", offline.MessageEn);
        Assert.False(offline.IsAllowed);
    }

    [Fact]
    public async Task RefreshWithoutAServerKeepsCurrent()
    {
        await AlteTixLicense.StartAsync();
        var before = AlteTixLicense.Current;
        Configure(FreePort());
        // Assert.Same checks identity: a failed refresh returns the very object already in
        // Current.
        Assert.Same(before, await AlteTixLicense.RefreshAsync());
        Assert.Same(before, AlteTixLicense.Current);
    }

    [Fact]
    public async Task UpdateCheckAgainstTheServerFindsNoUpdate()
    {
        var info = await UpdateService.CheckAsync();
        Assert.False(info.Available);
        Assert.Equal("Couldn't check for updates right now.", info.MessageEn);
        Assert.Equal(1, _server.Requests);
    }

    [Fact]
    public void ConfigureRefusesABlankAppId() =>
        Assert.Throws<ArgumentException>(() => AlteTixLicense.Configure(new LicenseConfig { AppId = " " }));

    [Fact]
    public void TamperedOrMalformedTokensDoNotVerify()
    {
        // Base64url without padding: '=' trimmed, '+' and '/' turned into '-' and '_'.
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        string payload = B64(Encoding.UTF8.GetBytes(
            "{\"v\":1,\"app\":\"coldpulse\",\"kind\":\"licence\",\"status\":\"active\",\"dev\":\"" + DeviceId.Get() + "\"}"));
        // A well-formed payload for this app and device with a made-up 72-byte signature must not
        // verify; the next calls cover an empty signature, an empty payload, non-base64url text
        // and an empty string.
        Assert.Null(SignedToken.VerifyFor(payload + "." + B64(new byte[72]), "coldpulse", DeviceId.Get()));
        Assert.Null(SignedToken.Verify(payload + "."));
        Assert.Null(SignedToken.Verify("." + payload));
        Assert.Null(SignedToken.Verify("not base64!.@@"));
        Assert.Null(SignedToken.Verify(""));
    }
}
