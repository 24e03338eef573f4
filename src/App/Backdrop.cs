namespace Encore;

/// <summary>What sits behind a Music View sheet; the inspector lists them in this order.</summary>
public enum Backdrop
{
    Glass,
    Cover,
    None
}
