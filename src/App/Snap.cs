namespace Encore;

/// <summary>Alignment of the movable item against fixed levels and the other
/// chosen items, while dragging.</summary>
public sealed class Snap
{
    /// <summary>
    /// Public fields filled and read elsewhere; Dx and Dy hold the snapping offset.
    /// </summary>
    public List<double> Vertical = new(), Horizontal = new();
    public double Dx, Dy;
}
