namespace Encore;

/// <summary>One widget on the desktop: its kind, place and size in DIPs, and its options.</summary>
public sealed class WidgetState
{
    /// <summary>New widgets get a fresh id, since WidgetHost.Add never sets one.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Kind { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    /// <summary>Per-kind settings: seconds, zone, city, paths, path, text, items.</summary>
    public Dictionary<string, string> Options { get; set; } = [];

    public WidgetState Clone()
    {
        var c = (WidgetState)MemberwiseClone();
        c.Options = new Dictionary<string, string>(Options ?? []);
        return c;
    }
}
