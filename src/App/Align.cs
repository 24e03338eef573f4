namespace Encore;

/// <summary>Text alignment inside an element; the inspector lists them in this order.</summary>
public enum Align
{
    Leading,
    Center,
    Trailing
}
