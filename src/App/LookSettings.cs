namespace Encore;

/// <summary>How Encore looks. The defaults are graphite glass with a coral accent.</summary>
public sealed class LookSettings
{
    /// <summary>"system", "light" or "dark".</summary>
    public string Mode { get; set; } = "system";
    public string Accent { get; set; } = "#FF7A59";
    /// <summary>0 is a flat panel, 1 full glass.</summary>
    public double Glass { get; set; } = 0.7;
    /// <summary>0 to 0.9.</summary>
    public double Transparency { get; set; } = 0.3;
    /// <summary>0 to 2, a factor on the designed corner radius.</summary>
    public double Corner { get; set; } = 1;
    public double Shadow { get; set; } = 0.6;
    public bool Gradient { get; set; }
    /// <summary>The gradient's top and bottom colours.</summary>
    public string Gradient1 { get; set; } = "#2C2C30";
    public string Gradient2 { get; set; } = "#161618";
    /// <summary>0 to 3; 0 turns animation off.</summary>
    public double Speed { get; set; } = 1;
    /// <summary>0 to 1, how far things move.</summary>
    public double Motion { get; set; } = 1;
    /// <summary>Blur what is behind the glass.</summary>
    public bool Blur { get; set; } = true;

    public LookSettings Clone() => (LookSettings)MemberwiseClone();

    /// <summary>Forces every value into range; unknown text falls back to the default.</summary>
    public void Clamp()
    {
        var d = new LookSettings();
        if (Mode is not ("system" or "light" or "dark")) Mode = d.Mode;
        if (!Hex.IsColour(Accent)) Accent = d.Accent;
        if (!Hex.IsColour(Gradient1)) Gradient1 = d.Gradient1;
        if (!Hex.IsColour(Gradient2)) Gradient2 = d.Gradient2;
        Glass = Math.Clamp(Glass, 0, 1);
        Transparency = Math.Clamp(Transparency, 0, 0.9);
        Corner = Math.Clamp(Corner, 0, 2);
        Shadow = Math.Clamp(Shadow, 0, 1);
        Speed = Math.Clamp(Speed, 0, 3);
        Motion = Math.Clamp(Motion, 0, 1);
    }
}
