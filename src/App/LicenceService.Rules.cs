namespace Encore;

/// <summary>
/// The licence service's decisions that need no server, no clock and no window, so the tests can
/// reach them.
/// </summary>
public sealed partial class LicenceService
{
    /// <summary>
    /// Stamps the trial once: only when the record has no start does the trial start now. LastSeen
    /// only moves forward, so a clock set back is caught (LicenseRules.State).
    /// </summary>
    public static void Touch(LicenseRecord record, DateTime now)
    {
        record.TrialStart ??= now;
        if (!(record.LastSeen >= now)) record.LastSeen = now;
    }

    /// <summary>
    /// Takes a server's answer into the record: an Ok keeps the key and its token (the key sent when
    /// the answer names none); a Freed, or a key the server no longer holds for this PC, drops both,
    /// so the hub asks for a key again. Any answer but Offline counts as a check.
    /// </summary>
    public static void Take(LicenseRecord record, LicenseReply reply, string sentKey, DateTime now)
    {
        if (reply.Kind != ReplyKind.Offline) record.LastCheck = now;
        if (reply.Kind == ReplyKind.Ok)
        {
            record.Key = reply.Key.Length > 0 ? reply.Key : sentKey;
            record.Token = reply.Token;
        }
        else if (reply.Kind is ReplyKind.Freed or ReplyKind.Moved or ReplyKind.Refunded or ReplyKind.NotActive or ReplyKind.UnknownKey)
        {
            record.Key = null;
            record.Token = null;
        }
    }

    /// <summary>
    /// Whether the token should be renewed: there is a key, and its token is missing, unreadable or
    /// past half its life, so it is renewed well before it lapses.
    /// </summary>
    public static bool RefreshDue(LicenseRecord record, DateTime now, byte[]? publicKey = null)
    {
        if (record.Key == null) return false;
        var token = LicenseToken.Read(record.Token, publicKey ?? LicenseConfig.PublicKey);
        return token == null || now >= token.Issued + (token.Expires - token.Issued) / 2;
    }

    /// <summary>
    /// What to tell the person about an answer. The hub offers to move the licence only when the
    /// words say "move it", so only a key that can be moved here says so.
    /// </summary>
    public static string Words(LicenseReply reply)
    {
        var device = reply.DeviceName.Length > 0 ? reply.DeviceName : "another computer";
        var when = reply.NextTakeOver is { } next ? "on " + next.ToLocalTime().ToString("D") : "later";
        return reply.Kind switch
        {
            ReplyKind.Ok => "Encore is licensed on this PC. Thank you!",
            ReplyKind.Freed => "The licence is free. You can activate it on another computer now.",
            ReplyKind.InUse when reply.CanTakeOver => "This key is in use on " + device + ". You can move it to this PC; Encore there stops at its next check.",
            ReplyKind.InUse => "This key is in use on " + device + ". It can be moved again " + when + ".",
            ReplyKind.Moved => "The licence was moved to " + device + ". Enter the key here to take it back.",
            ReplyKind.TransferLimit => "This key has been moved too often. It can be moved again " + when + ".",
            ReplyKind.UnknownKey => "That key is not known. Check it against your receipt.",
            ReplyKind.Refunded => "That key was refunded or revoked, so it no longer works.",
            ReplyKind.NotActive => "This key is not active on this PC. Enter it to activate it.",
            ReplyKind.Offline => "The licence server could not be reached. Check your connection and try again.",
            _ => "The licence server answered with an error" + (reply.Error.Length > 0 ? " (" + reply.Error + ")" : "") + ". Try again later.",
        };
    }
}
