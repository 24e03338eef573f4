using System.Security.Cryptography;
using System.Text;

namespace Encore;

/// <summary>What the grace banner says, and whether the app is locked.</summary>
public readonly struct LicenseState
{
    public readonly LicenseKind Kind;
    public readonly int DaysLeft;
    public readonly DateTime Until;

    public LicenseState(LicenseKind kind, int daysLeft = 0, DateTime until = default)
    {
        Kind = kind;
        DaysLeft = daysLeft;
        Until = until;
    }

    public bool Locked => Kind is LicenseKind.TrialOver or LicenseKind.NeedsCheck;
}

/// <summary>
/// The unlock decision, pure: nothing here reads a clock or a file itself,
/// so the tests can set every part of the world.
/// </summary>
public static class LicenseRules
{
    /// <summary>
    /// The licence state at <paramref name="now"/>.
    /// <paramref name="publicKey"/> defaults to the compiled-in one; the
    /// tests pass their own keypair's.
    /// </summary>
    public static LicenseState State(LicenseRecord record, string device,
        DateTime now, byte[]? publicKey = null)
    {
        // A clock wound back more than two days counts from when the app
        // was last seen.
        DateTime seen = record.LastSeen is { } ls && now < ls.AddDays(-2) ? ls : now;

        bool lapsedToken = false;
        LicenseToken? token = LicenseToken.Read(record.Token, publicKey ?? LicenseConfig.PublicKey);
        // A token only counts for this device and for the key held now, so a copied record or a
        // swapped key falls through.
        if (token is not null && token.Device == device && token.Key == record.Key)
        {
            if (seen < token.Expires)
                return new LicenseState(LicenseKind.Licensed, until: token.Expires);
            lapsedToken = true;
        }

        int left = TrialDaysLeft(record.TrialStart, seen);
        if (left > 0)
            return new LicenseState(LicenseKind.Trial, daysLeft: left);
        // An expired token locks the app only once the trial has run out, and it takes priority
        // over the shop-closed state.
        if (lapsedToken)
            return new LicenseState(LicenseKind.NeedsCheck);
        if (record.ShopClosedSeen is { } sc
            && (seen - sc).TotalDays is > -1 and < 3)
            return new LicenseState(LicenseKind.ShopClosed);
        return new LicenseState(LicenseKind.TrialOver);
    }

    public static int TrialDaysLeft(DateTime? start, DateTime now)
    {
        if (start is not { } s)
            return LicenseConfig.TrialDays;
        double elapsed = (now - s).TotalDays;
        // Partial days round up: 6.2 days elapsed leaves 1. A start date in the future gives the
        // full trial.
        return elapsed < 0 ? LicenseConfig.TrialDays : Math.Max(0, (int)Math.Ceiling(LicenseConfig.TrialDays - elapsed));
    }

    /// <summary>What the server keys the seat on: never the raw identifier.</summary>
    public static string DeviceId(string machineIdentifier)
    {
        // The prefix ties the hash to this purpose, so the same machine identifier hashed
        // elsewhere gives a different value.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("encore-licence:" + machineIdentifier));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
