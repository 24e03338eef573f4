using System.Text.Json;

namespace Encore;

/// <summary>
/// The signed claim the key is held under: which key, which hardware, and how
/// long it's worth holding.
/// </summary>
public sealed class LicenseToken
{
    public string Key = "";
    public string Device = "";
    public DateTime Issued;
    public DateTime Expires;

    static byte[]? Decode(string text)
    {
        // Base64url with padding left out: the characters are mapped back and padding is added so
        // the standard decoder accepts it.
        string s = text.Replace('-', '+').Replace('_', '/');
        while (s.Length % 4 != 0)
            s += "=";
        try
        {
            return Convert.FromBase64String(s);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Verifies and reads a token; <see langword="null"/> if it doesn't
    /// verify or can't be read.
    /// </summary>
    public static LicenseToken? Read(string? text, byte[] publicKey)
    {
        if (string.IsNullOrEmpty(text))
            return null;
        string[] parts = text.Split('.');
        if (parts.Length != 2)
            return null;
        byte[]? body = Decode(parts[0]);
        byte[]? sig = Decode(parts[1]);
        // The signature covers the decoded body bytes, and nothing is parsed before it verifies.
        if (body is null || sig is null || !Ed25519.Verify(publicKey, body, sig))
            return null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            JsonElement e = doc.RootElement;
            // Only version 1 is read; any other version, or a missing or mistyped field, throws
            // and becomes null below.
            if (e.GetProperty("v").GetInt32() != 1)
                return null;
            return new LicenseToken
            {
                Key = e.GetProperty("k").GetString() ?? "",
                Device = e.GetProperty("d").GetString() ?? "",
                Issued = DateTime.UnixEpoch.AddSeconds(e.GetProperty("iat").GetDouble()),
                Expires = DateTime.UnixEpoch.AddSeconds(e.GetProperty("exp").GetDouble())
            };
        }
        catch
        {
            return null;
        }
    }
}
