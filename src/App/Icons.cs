using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Encore;

// Hand-drawn glyphs in a consistent 16×16 grid. Thick rounded strokes (or a
// solid fill on the primary transport buttons) keep them clearly legible at
// button size.
internal static class Icons
{
    private static Geometry Make(string data)
    {
        var g = Geometry.Parse(data);
        // Frozen geometries are shared across threads and can back many Path instances; a frozen
        // Geometry cannot be modified afterwards.
        g.Freeze();
        return g;
    }

    // `filled` = solid shapes (transport buttons); otherwise stroked (inline
    // buttons) so round joins / end caps make strokes look relatively bolder.
    public static Path Create(Geometry geometry, double size, bool filled = true) => new()
    {
        Data = geometry,
        Width = size,
        Height = size,
        Stretch = Stretch.Uniform,
        Fill = filled ? Brushes.White : Brushes.Transparent,
        Stroke = Brushes.White,
        StrokeThickness = filled ? 1.2 : 1.4,
        StrokeLineJoin = PenLineJoin.Round,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Path data is in the 16×16 grid; with Stretch.Uniform in Create, only the shape's own bounds
    /// are scaled to the requested size, so margins inside the grid do not survive.
    /// </summary>
    public static readonly Geometry Play = Make("M4.5,2.5 L13.5,8 L4.5,13.5 Z");
    public static readonly Geometry Pause = Make("M3.5,2.5 H6.5 V13.5 H3.5 Z M9.5,2.5 H12.5 V13.5 H9.5 Z");
    public static readonly Geometry Next = Make("M1.5,3.5 L8,8 L1.5,12.5 Z M8.5,3.5 L15,8 L8.5,12.5 Z");
    public static readonly Geometry Previous = Make("M14.5,3.5 L8,8 L14.5,12.5 Z M7.5,3.5 L1,8 L7.5,12.5 Z");
    public static readonly Geometry Bubble = Make("M4,2 H12 A3,3 0 0 1 15,5 V9 A3,3 0 0 1 12,12 H8 L4.5,15 V12 H4 A3,3 0 0 1 1,9 V5 A3,3 0 0 1 4,2 Z");
    /// <summary>
    /// Each dot is two half-circle arcs of radius 1.4, so each spans 2.8 units wide; dot starts at
    /// 1.6, 6.6 and 11.6 give a 5-unit pitch.
    /// </summary>
    public static readonly Geometry More = Make("M1.6,8 a1.4,1.4 0 1 0 2.8,0 a1.4,1.4 0 1 0 -2.8,0 Z M6.6,8 a1.4,1.4 0 1 0 2.8,0 a1.4,1.4 0 1 0 -2.8,0 Z M11.6,8 a1.4,1.4 0 1 0 2.8,0 a1.4,1.4 0 1 0 -2.8,0 Z");
    /// <summary>
    /// Two open corner brackets, each with a diagonal. There is no Z, so filled=false is needed; a
    /// fill would close them into triangles.
    /// </summary>
    public static readonly Geometry Resize = Make("M9.5,14 H14 V9.5 M14,14 L9,9 M6.5,2 H2 V6.5 M2,2 L7,7");
}
