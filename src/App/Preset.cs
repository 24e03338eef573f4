using System.Text.Json;

namespace Encore;

// A named, shareable bundle of the look and type settings, so that a
// finished design can be sent to someone instead of an instruction list.
//
// A preset file is self-describing:
//   { "encore": "preset", "version": 1, "preset": { ... } }
// So a stray text file cannot be mistaken for one, and a preset from
// a newer Encore says so instead of being half understood.
//
// A preset carries only what is safe to hand to a stranger: file paths
// and the imported font list stay behind. Widgets are an exception and
// carry their full state, because that is what a widget layout IS, and
// importing one replaces the widgets outright rather than blending in.
public sealed class Preset
{
    public const int FileVersion = 1;

    public string Name { get; set; } = "";
    public string About { get; set; } = "";
    public LookSettings Look { get; set; } = new();
    public TypeSettings Type { get; set; } = new();
    public string PillLook { get; set; } = "glass"; // 'black' | 'glass'

    /// <summary>The widget layout carried by the preset, or null when the
    /// preset was captured without widgets.</summary>
    public List<WidgetState>? Widgets { get; set; }

    /// <summary>Snapshot the current design into a preset.</summary>
    public static Preset Capture(Settings s, string name, bool withWidgets) => new()
    {
        Name = name,
        Look = s.Look.Clone(),
        Type = s.Type.Clone(),
        PillLook = s.Pill.Look,
        Widgets = withWidgets ? s.Widgets.Select(w => w.Clone()).ToList() : null,
    };

    /// <summary>Take a preset into the live settings. Whole widgets, not
    /// a blend, because a half-applied widget layout is the same fog as a
    /// half-corrupted file. The caller saves and refreshes.</summary>
    public void Apply(Settings s, bool look = true, bool type = true, bool widgets = true)
    {
        if (look)
        {
            s.Look = Look.Clone();
            // Any PillLook other than "black", including null or a misspelling, becomes "glass".
            s.Pill.Look = PillLook == "black" ? "black" : "glass";
        }
        if (type)
        {
            // The imported FONTS are yours, not the preset's: a preset
            // cannot carry the file and arriving here naming unowned
            // fonts would break on this machine for no stated reason.
            var imported = s.Type.Imported;
            s.Type = Type.Clone();
            s.Type.Imported = imported;
        }
        // A preset captured without widgets leaves the current widgets as they are, even when
        // widgets is true.
        if (widgets && Widgets != null) s.Widgets = Widgets.Select(w => w.Clone()).ToList();
        // Runs after every choice, so a partial apply still leaves the settings repaired as a
        // whole.
        s.Repaired();
    }

    public string Export()
    {
        // Serializes a copy in the envelope with the imported font list left behind, as the header
        // says: those fonts are this machine's own.
        var copy = (Preset)MemberwiseClone();
        copy.Type = Type.Clone();
        copy.Type.Imported = [];
        var file = new PresetFile { Encore = "preset", Version = FileVersion, Preset = copy };
        return JsonSerializer.Serialize(file, Settings.Json);
    }

    /// <summary>Returns null with the reason when a file is not a readable
    /// preset, so the user is told rather than the panel silently doing
    /// nothing.</summary>
    public static Preset? Import(string json, out string problem)
    {
        problem = "";
        try
        {
            // The length check runs before parsing so an oversized file is refused without
            // building a document from it; it counts UTF-16 characters, not bytes.
            if (json.Length > 2_000_000) { problem = "The file is too large to be a preset."; return null; }
            var file = JsonSerializer.Deserialize<PresetFile>(json, Settings.Json);
            // A missing or different "encore" tag means some other JSON file, and a null preset
            // body carries nothing to apply.
            if (file == null || file.Encore != "preset" || file.Preset == null)
            {
                problem = "This file is not an Encore preset.";
                return null;
            }
            // A version at or below FileVersion is read as the current shape; only a higher one is
            // refused, since its fields may mean things this build cannot read.
            if (file.Version > FileVersion)
            {
                problem = "This preset was made by a newer Encore.";
                return null;
            }
            var p = file.Preset;
            // Name can arrive null from JSON despite its initializer, because an explicit null in
            // the file overwrites it.
            p.Name = (p.Name ?? "").Trim();
            if (p.Name.Length == 0) p.Name = "Imported preset";
            // Names are cut to 60 characters after trimming, so a 75-character name keeps its
            // first 60 and may end in a space.
            if (p.Name.Length > 60) p.Name = p.Name[..60];
            p.Look ??= new LookSettings();
            p.Type ??= new TypeSettings();
            // Clamping happens here, on import, so every later Apply can take the values as
            // already in range.
            p.Look.Clamp();
            p.Type.Clamp();
            // Imported fonts are cleared because Apply keeps the receiving machine's own list and
            // never takes it from the preset.
            p.Type.Imported = [];
            // Unknown widget kinds are dropped.
            if (p.Widgets != null)
            {
                // Null entries and kinds the catalog does not know are removed before the cap, so
                // the 40 kept are all usable widgets.
                p.Widgets = p.Widgets.Where(w => w != null && WidgetCatalog.Find(w.Kind) != null)
                    .Take(40).ToList();
                foreach (var w in p.Widgets)
                {
                    // Options may be null in the file; an empty map keeps the removal below and
                    // later readers from failing on it.
                    w.Options ??= [];
                    // The file path is this machine's business.
                    w.Options.Remove("path");
                }
            }
            return p;
        }
        catch
        {
            problem = "The file could not be read as a preset.";
            return null;
        }
    }

    private sealed class PresetFile
    {
        public string Encore { get; set; } = "";
        public int Version { get; set; }
        public Preset? Preset { get; set; }
    }

    /// <summary>Encore's own presets, shown the same way the others are.</summary>
    public static readonly Preset[] BuiltIn =
    [
        new()
        {
            // Empty initializers keep every default, so this entry reproduces the starting design.
            Name = "Encore",
            About = "Graphite glass with a coral accent. How Encore starts.",
            Look = new LookSettings { },
            Type = new TypeSettings { },
            PillLook = "glass",
        },
        new()
        {
            Name = "Original Black",
            About = "The pill and the panels in solid black, no glass.",
            Look = new LookSettings { Mode = "dark", Glass = 0.0, Transparency = 0.0, Blur = false, Shadow = 0.4 },
            PillLook = "black",
        },
        new()
        {
            Name = "Clear Glass",
            About = "As much glass as there is: bright, see-through, soft shadows.",
            Look = new LookSettings { Glass = 1.0, Transparency = 0.6, Shadow = 0.8, Accent = "#3D8BFF" },
        },
        new()
        {
            Name = "Paper",
            About = "Light, flat and quiet.",
            Look = new LookSettings
            {
                Mode = "light", Glass = 0.15, Transparency = 0.05, Blur = false,
                Shadow = 0.25, Accent = "#1D1D1F", Corner = 0.8,
            },
        },
        new()
        {
            Name = "Midnight",
            About = "Deep blue gradient, calm motion.",
            Look = new LookSettings
            {
                Mode = "dark", Glass = 0.5, Transparency = 0.2, Gradient = true,
                Gradient1 = "#1B2440", Gradient2 = "#0B0E1A", Accent = "#7AA2FF", Speed = 0.8,
            },
        },
        new()
        {
            Name = "Sunset",
            About = "A warm gradient with a coral accent.",
            Look = new LookSettings
            {
                Mode = "dark", Glass = 0.6, Transparency = 0.25, Gradient = true,
                Gradient1 = "#4A2238", Gradient2 = "#1E1420", Accent = "#FF7A59",
            },
        },
        new()
        {
            Name = "Absolute Minimalism",
            About = "No glass, no shadow, no motion. Small and still.",
            Look = new LookSettings
            {
                Glass = 0.0, Transparency = 0.0, Blur = false, Shadow = 0.0,
                Speed = 0.0, Motion = 0.0, Corner = 0.6,
            },
            PillLook = "black",
        },
    ];
}
