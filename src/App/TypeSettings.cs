namespace Encore;

/// <summary>The font Encore writes with.</summary>
public sealed class TypeSettings
{
    /// <summary>"" is Windows' own font; otherwise a family name, imported or installed.</summary>
    public string Family { get; set; } = "";
    /// <summary>0.8 to 1.5, a factor on every size.</summary>
    public double Size { get; set; } = 1;
    /// <summary>300, 400, 500, 600 or 700.</summary>
    public int Weight { get; set; } = 400;
    /// <summary>The font files imported into Settings.Folder\Fonts.</summary>
    public List<string> Imported { get; set; } = [];

    /// <summary>A deep copy, so a kept snapshot does not follow later imports.</summary>
    public TypeSettings Clone()
    {
        var c = (TypeSettings)MemberwiseClone();
        c.Imported = [.. Imported ?? []];
        return c;
    }

    public void Clamp()
    {
        Family ??= "";
        Size = Math.Round(Math.Clamp(Size, 0.8, 1.5), 2);
        Weight = Math.Clamp((int)Math.Round(Weight / 100.0) * 100, 300, 700);
        Imported ??= [];
    }
}
