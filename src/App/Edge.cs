namespace Encore;

/// <summary>An edge or centre line the editor aligns selected elements to.</summary>
public enum Edge
{
    Left,
    CentreX,
    Right,
    Top,
    CentreY,
    Bottom
}
