/*
 * Box is an immutable rectangle whose edges and centre are derived from X, Y, W and H, with
 * helpers that give moved, shrunk or combined copies; Item holds one sheet element's position,
 * size and spacing defaults and copies itself with Clone.
 */
namespace Encore;

/// <summary>A rectangle in points, y measured from the top.</summary>
public readonly struct Box(double x, double y, double w, double h)
{
    public readonly double X = x, Y = y, W = w, H = h;

    public double MinX => X;
    public double MinY => Y;
    public double MaxX => X + W;
    public double MaxY => Y + H;
    public double MidX => X + W / 2;
    public double MidY => Y + H / 2;

    public Box Offset(double dx, double dy) => new(X + dx, Y + dy, W, H);
    /// <summary>
    /// The size clamps at zero, but X and Y still move by d: W 10 with d 8 gives W 0, not -6.
    /// </summary>
    public Box Inset(double d) => new(X + d, Y + d, Math.Max(0, W - 2 * d), Math.Max(0, H - 2 * d));
    public Box Union(Box o) =>
        new(Math.Min(X, o.X), Math.Min(Y, o.Y),
            Math.Max(MaxX, o.MaxX) - Math.Min(X, o.X), Math.Max(MaxY, o.MaxY) - Math.Min(Y, o.Y));
    /// <summary>
    /// Strict comparisons mean boxes that only share an edge do not intersect: a box at X 0 with W
    /// 10 and one at X 10 fail MinX &lt; o.MaxX.
    /// </summary>
    public bool Intersects(Box o) =>
        MinX < o.MaxX && o.MinX < MaxX && MinY < o.MaxY && o.MinY < MaxY;

    public override string ToString() => $"({X:0.##}, {Y:0.##}, {W:0.##}, {H:0.##})";
}

/// <summary>A selectable element on the sheet.</summary>
public sealed class Item
{
    public bool Visible { get; set; } = true;
    /// <summary>Normalized 0..1.</summary>
    public double X { get; set; } = .5;
    public double Y { get; set; } = .5;
    public double Size { get; set; } = 15;
    public double Width { get; set; } = 200;
    public double Height { get; set; } = 300;
    public double Corner { get; set; } = .17;  // fraction of short side
    public double Spacing { get; set; } = 15;

    public Align Align { get; set; }

    /// <summary>
    /// A member-by-member copy of this item.
    /// </summary>
    public Item Clone() => (Item)MemberwiseClone();
}
