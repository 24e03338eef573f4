namespace Encore;

/// <summary>The licence state's headline. TrialOver comes first, so a default state is locked.</summary>
public enum LicenseKind
{
    TrialOver,
    Trial,
    Licensed,
    NeedsCheck,
    ShopClosed
}
