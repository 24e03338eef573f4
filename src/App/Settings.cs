using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Encore;

/// <summary>
/// Everything Encore remembers between runs, kept as settings.json in <see cref="Folder"/>.
/// </summary>
public sealed class Settings
{
    /// <summary>%LOCALAPPDATA%\Encore, beside the log and outside the installed program's folder, so
    /// an uninstall can leave it.</summary>
    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Encore");

    private static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>camelCase, as the preset envelope is written; enums by name, so reordering one
    /// cannot change what a saved file means.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public LookSettings Look { get; set; } = new();
    public TypeSettings Type { get; set; } = new();
    public PillSettings Pill { get; set; } = new();
    public GeneralSettings General { get; set; } = new();
    public AmbientSettings Ambient { get; set; } = new();
    public List<WidgetState> Widgets { get; set; } = [];
    public LicenseRecord License { get; set; } = new();
    /// <summary>The user's own presets.</summary>
    public List<Preset> Presets { get; set; } = [];

    /// <summary>"" follows whatever plays; otherwise part of the app's id, such as "spotify".</summary>
    public string MusicSource { get; set; } = "";
    public bool PlayerVisible { get; set; } = true;
    public bool TipShown { get; set; }
    public bool KeepOnTop { get; set; } = true;
    public PlayerLayout Layout { get; set; }
    public double Scale { get; set; } = 1;
    /// <summary>Where the floating player was left, in DIPs; null puts it in its corner.</summary>
    public double? PlayerLeft { get; set; }
    public double? PlayerTop { get; set; }

    /// <summary>The floating player's sizes run from Small to Extra Large.</summary>
    public static double ClampScale(double scale) => Math.Clamp(scale, 0.8, 1.5);

    /// <summary>Reads settings.json. A missing or unreadable file gives the defaults; what is read
    /// is repaired.</summary>
    public static Settings Load()
    {
        var s = Read<Settings>(FilePath);
        Directory.CreateDirectory(Folder);
        s.Repaired();
        return s;
    }

    public void Save() => Write(FilePath, this);

    /// <summary>A file in Folder; a missing or unreadable one gives a new T.</summary>
    internal static T Read<T>(string path) where T : new()
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) ?? new(); }
        catch { return new(); }
    }

    /// <summary>Written beside and moved over, so a crash mid-write leaves the old file whole.</summary>
    internal static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Folder);
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>Puts every value back in range: sections and lists that are missing, looks, sizes,
    /// widgets of unknown kinds or with clashing ids, and the Music View layouts.</summary>
    public void Repaired()
    {
        Look ??= new(); Type ??= new(); Pill ??= new(); General ??= new(); Ambient ??= new();
        Widgets ??= []; License ??= new(); Presets ??= []; MusicSource ??= "";
        Look.Clamp();
        Type.Clamp();
        Scale = ClampScale(Scale);
        Pill.Look = Pill.Look == "black" ? "black" : "glass";
        Pill.Scale = Math.Round(Math.Clamp(Pill.Scale, 0.7, 1.6), 2);
        Pill.OffsetY = Math.Clamp(Pill.OffsetY, 0, 400);
        Pill.Shortcuts ??= [];
        General.Hotkeys ??= [];
        Ambient.AfterMinutes = Math.Clamp(Ambient.AfterMinutes, 0, 30);
        Ambient.Layouts ??= new();
        Ambient.Layouts.Repair();
        Presets.RemoveAll(p => p == null);
        Widgets.RemoveAll(w => w == null || WidgetCatalog.Find(w.Kind) == null);
        var ids = new HashSet<string>();
        foreach (var w in Widgets)
        {
            w.Options ??= [];
            if (string.IsNullOrEmpty(w.Id) || !ids.Add(w.Id)) ids.Add(w.Id = new WidgetState().Id);
        }
    }
}

public sealed class PillSettings
{
    public bool Enabled { get; set; } = true;
    /// <summary>"primary", "all" or a screen's device name.</summary>
    public string Monitor { get; set; } = "primary";
    /// <summary>"glass" or "black".</summary>
    public string Look { get; set; } = "glass";
    /// <summary>0.7 to 1.6.</summary>
    public double Scale { get; set; } = 1;
    public bool OpenOnHover { get; set; }
    public bool HideInFullscreen { get; set; } = true;
    public bool ShowMusic { get; set; } = true;
    public bool ShowTimers { get; set; } = true;
    /// <summary>Where the user dragged it, from the top centre of the screen.</summary>
    public double OffsetX { get; set; }
    public double OffsetY { get; set; } = 8;
    /// <summary>Paths of programs, folders and files.</summary>
    public List<string> Shortcuts { get; set; } = [];
}

public sealed class GeneralSettings
{
    /// <summary>Action ("hub", "pill", "ambient") to key combination; "" is none.</summary>
    public Dictionary<string, string> Hotkeys { get; set; } = [];
    /// <summary>UTC.</summary>
    public DateTime? LastUpdateCheck { get; set; }
    public bool AutoUpdate { get; set; } = true;
    public int SkippedBuild { get; set; }
    public bool WidgetsVisible { get; set; } = true;
    public bool Onboarded { get; set; }
}

public sealed class AmbientSettings
{
    /// <summary>Idle minutes before Music View opens by itself; 0 is never.</summary>
    public int AfterMinutes { get; set; }
    /// <summary>The view it opens in.</summary>
    public Stage Stage { get; set; }
    /// <summary>"wallpaper", "black" or a picture's path.</summary>
    public string Background { get; set; } = "wallpaper";
    public bool OfferLock { get; set; } = true;
    public bool PlayerAsOne { get; set; } = true;
    public LayoutSet Layouts { get; set; } = new();
}
