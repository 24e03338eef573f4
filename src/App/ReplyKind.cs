namespace Encore;

/// <summary>What the licence server answered. Failed comes first, so a blank reply is not Ok.</summary>
public enum ReplyKind
{
    Failed,
    Ok,
    Freed,
    InUse,
    Moved,
    TransferLimit,
    UnknownKey,
    Refunded,
    NotActive,
    Offline
}
