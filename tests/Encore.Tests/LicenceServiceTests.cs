/*
 * Drives LicenceService's steps over a LicenseRecord. Touch stamps the trial start and last-seen
 * time, Take applies a server reply to the stored key and token, RefreshDue judges whether the
 * signed token needs renewing, and Words builds the text shown for a reply. A fixed Now keeps
 * every result exact.
 */
using Xunit;

namespace Encore.Tests;

public class LicenceServiceTests
{
    private static readonly DateTime Now = new(2025, 6, 1, 12, 0, 0, DateTimeKind.Utc);
    private const string Key = "ENCR-ABCDE-FGHJK-MNPQR-STVWX";

    [Fact]
    public void TrialIsStampedOnceAndLastSeenOnlyMovesForward()
    {
        var r = new LicenseRecord();
        LicenceService.Touch(r, Now);
        Assert.Equal((Now, Now), (r.TrialStart, r.LastSeen));
        LicenceService.Touch(r, Now.AddDays(9));
        Assert.Equal((Now, Now.AddDays(9)), (r.TrialStart, r.LastSeen));
        // A clock set back leaves LastSeen where it was.
        LicenceService.Touch(r, Now.AddDays(-5));
        Assert.Equal(Now.AddDays(9), r.LastSeen);
    }

    [Fact]
    public void OkKeepsKeyAndTokenFreedOrMovedDropThemOfflineChangesNothing()
    {
        var r = new LicenseRecord { Key = "OLD", Token = "t0" };
        // An Offline reply leaves key, token and LastCheck as they were, so losing the connection
        // does not drop the licence.
        LicenceService.Take(r, new LicenseReply { Kind = ReplyKind.Offline }, Key, Now);
        Assert.Equal(("OLD", "t0", (DateTime?)null), (r.Key, r.Token, r.LastCheck));
        LicenceService.Take(r, new LicenseReply { Kind = ReplyKind.Ok, Token = "t1" }, Key, Now);
        Assert.Equal((Key, "t1", (DateTime?)Now), (r.Key, r.Token, r.LastCheck));
        // Freed clears both fields even though the reply carries no key.
        LicenceService.Take(r, new LicenseReply { Kind = ReplyKind.Freed }, Key, Now);
        Assert.Equal((null, null), (r.Key, r.Token));
        // Moved elsewhere: the key goes too, so the hub offers its key field again.
        (r.Key, r.Token) = (Key, "t1");
        LicenceService.Take(r, new LicenseReply { Kind = ReplyKind.Moved }, Key, Now);
        Assert.Equal((null, null), (r.Key, r.Token));
    }

    /// <summary>
    /// Rows give issue and expiry in days from Now, and renewal is due once Now passes the token's
    /// midpoint. Issued 20 days ago and expiring in 10 is a 30-day life whose half fell 5 days ago,
    /// so it is due. Issued 1 day ago with 29 left is not due. An expired token is due too.
    /// </summary>
    [Theory]
    [InlineData(-1, 29, false)]
    [InlineData(-20, 10, true)]
    [InlineData(-40, -10, true)]
    public void TokenIsRenewedPastHalfItsLife(int issued, int expires, bool due)
    {
        var signer = new TestKey();
        var r = new LicenseRecord { Key = Key, Token = signer.Token(Key, "this-pc", Now.AddDays(issued), Now.AddDays(expires)) };
        Assert.Equal(due, LicenceService.RefreshDue(r, Now, signer.Public));
    }

    [Fact]
    public void OnlyAKeyThatCanMoveIsOfferedTheMove()
    {
        // Without CanTakeOver, no reply kind mentions moving the key, InUse included.
        foreach (var kind in Enum.GetValues<ReplyKind>())
            Assert.DoesNotContain("move it", LicenceService.Words(new LicenseReply { Kind = kind }));
        Assert.Contains("move it", LicenceService.Words(new LicenseReply { Kind = ReplyKind.InUse, CanTakeOver = true }));
    }
}
