/*
 * Tests LicenseRules.State, which decides from a record, this device, the time and a public key
 * whether the app is on trial, licensed, needing a check or locked. It also tests the parts that
 * decision rests on: reading signed tokens, normalising keys and reading server replies. TestKey
 * signs tokens, and only its public half reaches the code.
 */
using Xunit;

namespace Encore.Tests;

public class LicenceTests
{
    private static readonly DateTime Now = new(2025, 6, 1, 12, 0, 0, DateTimeKind.Utc);
    private const string Key = "ENCR-ABCDE-FGHJK-MNPQR-STVWX", Device = "this-pc";
    private readonly TestKey _key = new();

    /// <summary>
    /// Every state is worked out for the same device, instant and test signer.
    /// </summary>
    private LicenseState State(LicenseRecord r) => LicenseRules.State(r, Device, Now, _key.Public);

    [Fact]
    public void DefaultsAreLockedAndNotOk()
    {
        // A zeroed state is locked and a fresh reply is not Ok, so anything left unset counts
        // against the user.
        Assert.True(default(LicenseState).Locked);
        Assert.NotEqual(ReplyKind.Ok, new LicenseReply().Kind);
    }

    /// <summary>
    /// Counts whole days left in a seven-day trial: 6.2 days in leaves 1. No start yet, or a start
    /// in the future, gives the full 7. At exactly 7 days the trial is over and locked.
    /// </summary>
    [Theory]
    [InlineData(null, LicenseKind.Trial, 7)]
    [InlineData(0.0, LicenseKind.Trial, 7)]
    [InlineData(6.2, LicenseKind.Trial, 1)]
    [InlineData(-3.0, LicenseKind.Trial, 7)]
    [InlineData(7.0, LicenseKind.TrialOver, 0)]
    public void TrialCountsWholeDaysLeft(double? daysAgo, LicenseKind kind, int left)
    {
        var s = State(new LicenseRecord { TrialStart = daysAgo is { } d ? Now.AddDays(-d) : null });
        Assert.Equal(kind, s.Kind);
        Assert.Equal(left, s.DaysLeft);
        Assert.Equal(kind == LicenseKind.TrialOver, s.Locked);
    }

    [Fact]
    public void ClockWoundBackCountsFromLastSeen()
    {
        // By the wound-back clock only 3 days have passed; by the last time seen, 8.
        var r = new LicenseRecord { LastSeen = Now.AddDays(5), TrialStart = Now.AddDays(-3) };
        Assert.Equal(LicenseKind.TrialOver, State(r).Kind);
    }

    /// <summary>
    /// A token licenses only when it is signed for this device and this key. A mismatch falls back
    /// to the trial, which began 30 days ago and is therefore over. An expired token for the right
    /// pair gives NeedsCheck, which is still locked.
    /// </summary>
    [Theory]
    [InlineData(Device, Key, 10, LicenseKind.Licensed)]
    [InlineData("other-pc", Key, 10, LicenseKind.TrialOver)]
    [InlineData(Device, "ENCR-00000-00000-00000-00000", 10, LicenseKind.TrialOver)]
    [InlineData(Device, Key, -1, LicenseKind.NeedsCheck)]
    public void TokenCountsOnlyForThisDeviceAndKeyUntilItLapses(string device, string key, int expiresInDays, LicenseKind kind)
    {
        var r = new LicenseRecord { Key = Key, TrialStart = Now.AddDays(-30), Token = _key.Token(key, device, Now.AddDays(-20), Now.AddDays(expiresInDays)) };
        var s = State(r);
        Assert.Equal(kind, s.Kind);
        Assert.Equal(kind != LicenseKind.Licensed, s.Locked);
    }

    [Theory]
    [InlineData(1, LicenseKind.ShopClosed)]
    [InlineData(4, LicenseKind.TrialOver)]
    public void ShopClosedKeepsTheAppOpenForThreeDays(int daysAgo, LicenseKind kind)
    {
        // A closed shop seen within three days keeps the state ShopClosed; after four days, the
        // expired trial shows through.
        var r = new LicenseRecord { TrialStart = Now.AddDays(-30), ShopClosedSeen = Now.AddDays(-daysAgo) };
        Assert.Equal(kind, State(r).Kind);
    }

    [Fact]
    public void TokenVerifiesOnlyUntouchedAndUnderItsKey()
    {
        string token = _key.Token(Key, Device, Now, Now.AddDays(30));
        var read = LicenseToken.Read(token, _key.Public);
        Assert.NotNull(read);
        Assert.Equal((Key, Device, Now.AddDays(30)), (read.Key, read.Device, read.Expires));

        // The forged body stretches the expiry but reuses the real signature, so only the
        // signature check can refuse it. A token read under any other public key is refused as
        // well.
        string[] parts = token.Split('.');
        string forged = TestKey.Url64(System.Text.Encoding.UTF8.GetBytes(
            $"{{\"v\":1,\"k\":\"{Key}\",\"d\":\"{Device}\",\"iat\":0,\"exp\":9999999999}}")) + "." + parts[1];
        Assert.Null(LicenseToken.Read(forged, _key.Public));
        Assert.Null(LicenseToken.Read(token, new TestKey().Public));
        Assert.Null(LicenseToken.Read(token, LicenseConfig.PublicKey));
    }

    [Theory]
    [InlineData("encr-abcde-fghjk-mnpqr-stvwx", Key)]
    [InlineData("  ENCR ABCDE FGHJK MNPQR STVWX\r\n", Key)]
    [InlineData("ENCRABCDEFGHJKMNPQRSTVWX", Key)]
    [InlineData("ENCR-OOOOO-IIIII-LLLLL-00000", "ENCR-00000-11111-11111-00000")]
    [InlineData("ENCR-UUUUU-FGHJK-MNPQR-STVWX", null)]
    [InlineData("ABCD-ABCDE-FGHJK-MNPQR-STVWX", null)]
    [InlineData("ENCR-ABCDE-FGHJK-MNPQR", null)]
    [InlineData("ENCR-ABCDE-FGHJK-MNPQR-STVWX-A", null)]
    [InlineData(null, null)]
    public void KeysNormalise(string? typed, string? expected) => Assert.Equal(expected, LicenseKey.Normalise(typed));

    /// <summary>
    /// Maps server JSON to a kind. ok with a key and token is Ok, while ok alone is Freed.
    /// invalid_key joins unknown_key and revoked joins refunded. Unknown errors and non-JSON fall
    /// to Failed.
    /// </summary>
    [Theory]
    [InlineData("""{"ok":true,"key":"K","token":"T"}""", ReplyKind.Ok)]
    [InlineData("""{"ok":true}""", ReplyKind.Freed)]
    [InlineData("""{"error":"in_use","device_name":"Desk","can_take_over":true}""", ReplyKind.InUse)]
    [InlineData("""{"error":"moved","device_name":"Desk"}""", ReplyKind.Moved)]
    [InlineData("""{"error":"transfer_limit","next_take_over_at":1750000000}""", ReplyKind.TransferLimit)]
    [InlineData("""{"error":"unknown_key"}""", ReplyKind.UnknownKey)]
    [InlineData("""{"error":"invalid_key"}""", ReplyKind.UnknownKey)]
    [InlineData("""{"error":"refunded"}""", ReplyKind.Refunded)]
    [InlineData("""{"error":"revoked"}""", ReplyKind.Refunded)]
    [InlineData("""{"error":"not_active"}""", ReplyKind.NotActive)]
    [InlineData("""{"error":"rate_limited"}""", ReplyKind.Failed)]
    [InlineData("<html>502</html>", ReplyKind.Failed)]
    public void RepliesReadByKind(string json, ReplyKind kind) => Assert.Equal(kind, LicenseReply.Read(json).Kind);

    [Fact]
    public void RepliesCarryTheirDetails()
    {
        var ok = LicenseReply.Read("""{"ok":true,"key":"K","token":"T"}""");
        Assert.Equal(("K", "T"), (ok.Key, ok.Token));
        // next_take_over_at is in Unix seconds, so 0 reads back as the epoch; unreadable text gets
        // its own error string.
        var inUse = LicenseReply.Read("""{"error":"in_use","device_name":"Desk","can_take_over":true,"next_take_over_at":0}""");
        Assert.Equal(("Desk", true, DateTime.UnixEpoch), (inUse.DeviceName, inUse.CanTakeOver, inUse.NextTakeOver));
        Assert.Equal("rate_limited", LicenseReply.Read("""{"error":"rate_limited"}""").Error);
        Assert.Equal("unreadable answer", LicenseReply.Read("not json").Error);
    }
}
