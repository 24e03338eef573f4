namespace Encore;

/// <summary>
/// The licensing constants.
/// </summary>
public static class LicenseConfig
{
    /// <summary>The licence server, with no trailing slash.</summary>
    public const string Server = "https://licence.shop.example";

    /// <summary>
    /// Counted in whole days rounded up; see TrialDaysLeft.
    /// </summary>
    public const int TrialDays = 7;

    /// <summary>The licence server's Ed25519 public key, which verifies the
    /// tokens it signs.</summary>
    public static readonly byte[] PublicKey =
        Convert.FromBase64String("24SRGx9L4vMArntWCZR8EPzjN6rQGqOZQZ3DUZn3UFc=");
}
