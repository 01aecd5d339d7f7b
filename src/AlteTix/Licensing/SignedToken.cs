using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlteTix.Licensing;

/// <summary>The data inside the signed licence token.</summary>
internal sealed class TokenData
{
    [JsonPropertyName("v")]         public int V { get; set; }
    [JsonPropertyName("app")]       public string App { get; set; } = "";
    [JsonPropertyName("iat")]       public long Iat { get; set; }
    [JsonPropertyName("lid")]       public long Lid { get; set; }
    [JsonPropertyName("dev")]       public string Dev { get; set; } = "";
    [JsonPropertyName("kind")]      public string Kind { get; set; } = "";
    [JsonPropertyName("exp")]       public long? Exp { get; set; } // Unix seconds, 0/null = lifetime
    [JsonPropertyName("trial_ends")] public long TrialEnds { get; set; }
    [JsonPropertyName("status")]    public string Status { get; set; } = "";
    [JsonPropertyName("key")]       public string Key { get; set; } = ""; // masked key, display only
    [JsonPropertyName("email")]     public string Email { get; set; } = "";
    [JsonPropertyName("moves_left")] public int MovesLeft { get; set; } = -1;
    [JsonPropertyName("buy")]       public string Buy { get; set; } = "";
    // Update info (when this token is an "update" check):
    [JsonPropertyName("latest")]    public string Latest { get; set; } = "";
    [JsonPropertyName("url")]       public string Url { get; set; } = "";
    [JsonPropertyName("notes")]     public string Notes { get; set; } = "";
    [JsonPropertyName("mandatory")] public bool Mandatory { get; set; }
}

/// <summary>Verifies a token signed with the server-held ECDSA private key against the
/// configured public key. This is the security boundary: only a genuine server token
/// will pass, so arbitrary key "unlocking" databases are useless.</summary>
internal static class SignedToken
{
    private static ECDsa? _key;
    private static string? _keyFor;

    /// <summary>Verifies the signature. Returns the data or null if invalid. Does NOT check the
    /// device/app — the caller must check <see cref="TokenData.Dev"/> equals THIS machine.</summary>
    public static TokenData? Verify(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        int dot = token.IndexOf('.');
        if (dot <= 0 || dot == token.Length - 1) return null;
        try
        {
            byte[] payload = FromB64Url(token[..dot]);
            byte[] sig = FromB64Url(token[(dot + 1)..]);
            ECDsa k = Key();
            if (!k.VerifyData(payload, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return null;
            var d = JsonSerializer.Deserialize<TokenData>(payload);
            return d != null && d.V == 1 ? d : null;
        }
        catch { return null; }
    }

    /// <summary>Verifies signature and checks the token matches THIS device and app.</summary>
    public static TokenData? VerifyFor(string token, string appId, string deviceId)
    {
        TokenData? d = Verify(token);
        if (d == null) return null;
        if (!string.Equals(d.App, appId, StringComparison.Ordinal)) return null;
        // Device-bound tokens must be for this machine. (Update-check tokens carry no device.)
        if (d.Kind != "update" && !string.Equals(d.Dev, deviceId, StringComparison.Ordinal)) return null;
        return d;
    }

    private static ECDsa Key()
    {
        string pub = AlteTixLicense.Config.PublicKey;
        if (_key == null || _keyFor != pub)
        {
            var k = ECDsa.Create();
            k.ImportSubjectPublicKeyInfo(Convert.FromBase64String(pub), out _);
            _key = k;
            _keyFor = pub;
        }
        return _key;
    }

    private static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
        return Convert.FromBase64String(s);
    }
}
