using System.Windows;

namespace Encore;

/// <summary>
/// Screen geometry in the same coordinate space as the widget canvases. WPF measures in device-independent
/// units while .NET reports physical pixels, so everything is divided by the primary scaling factor.
/// </summary>
internal static class Screens
{
    /// <summary>Physical pixels per device-independent unit for the primary display.</summary>
    public static double Scale
    {
        get
        {
            var dip = System.Windows.SystemParameters.PrimaryScreenWidth;
            var physical = System.Windows.Forms.Screen.PrimaryScreen;
            // With no primary screen or a zero width the scale falls back to 1, and it never drops
            // below 0.5; a 3840-pixel width over 2560 units gives 1.5.
            return physical == null || dip <= 0 ? 1 : Math.Max(0.5, physical.Bounds.Width / dip);
        }
    }

    public static Rect Units(System.Drawing.Rectangle pixels)
    {
        var scale = Scale;
        // Every screen is divided by the primary scale, so a monitor with a different scaling
        // factor maps only approximately.
        return new Rect(pixels.Left / scale, pixels.Top / scale, pixels.Width / scale, pixels.Height / scale);
    }

    /// <summary>which is a device name or "all"; returns at least one screen whenever one exists.</summary>
    public static System.Windows.Forms.Screen[] Named(string which)
    {
        var all = System.Windows.Forms.Screen.AllScreens;
        if (which == "all") return all;
        // An unknown device name falls back to the primary screen, then to the first screen, so
        // the result is empty only when no screens exist.
        var match = Array.Find(all, s => s.DeviceName == which)
            ?? System.Windows.Forms.Screen.PrimaryScreen ?? (all.Length > 0 ? all[0] : null);
        return match != null ? [match] : [];
    }

    /// <summary>
    /// Index is zero-based and shown one-based, so index 0 is titled "Display 1".
    /// </summary>
    public static string Title(System.Windows.Forms.Screen screen, int index) =>
        $"Display {index + 1} ({screen.Bounds.Width} × {screen.Bounds.Height}{(screen.Primary ? ", main" : "")})";
}
