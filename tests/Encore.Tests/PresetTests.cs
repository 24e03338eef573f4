/*
 * Tests Preset: Capture copies look, type, pill and optionally widgets out of Settings, and Export
 * writes them as text. Import reads that text back, clamping values or giving a reason for
 * refusal, and Apply writes the preset into another Settings. Settings.Json is the shared
 * serializer, so looks compare as text.
 */
using System.Text.Json;
using Xunit;

namespace Encore.Tests;

public class PresetTests
{
    private static string Json(object o) => JsonSerializer.Serialize(o, Settings.Json);

    [Fact]
    public void ALookComesBackTheSameThroughAFile()
    {
        var mine = new Settings();
        mine.Look = new LookSettings { Mode = "dark", Accent = "#123456", Glass = 0.4, Gradient = true, Speed = 2 };
        mine.Type = new TypeSettings { Family = "Inter", Size = 1.2, Weight = 600, Imported = ["Inter.ttf"] };
        mine.Pill.Look = "black";
        // The path option is dropped on the way through while zone stays, and the widget of an
        // unknown kind is left out.
        mine.Widgets.Add(new WidgetState { Kind = "clock", X = 40, W = 240, H = 120, Options = { ["zone"] = "UTC", ["path"] = @"C:\x.png" } });
        mine.Widgets.Add(new WidgetState { Kind = "no-such-kind" });

        // The name is trimmed, and imported font files are not exported, so the receiver keeps its
        // own Imported list.
        var export = Preset.Capture(mine, "  Mine  ", withWidgets: true).Export();
        Assert.DoesNotContain("Inter.ttf", export);
        var imported = Preset.Import(export, out string problem);
        Assert.Equal("", problem);
        var theirs = new Settings();
        theirs.Type.Imported.Add("Theirs.ttf");
        imported!.Apply(theirs);

        Assert.Equal("Mine", imported.Name);
        Assert.Equal(Json(mine.Look), Json(theirs.Look));
        Assert.Equal(("Inter", 1.2, 600, "Theirs.ttf"), (theirs.Type.Family, theirs.Type.Size, theirs.Type.Weight, theirs.Type.Imported.Single()));
        Assert.Equal("black", theirs.Pill.Look);
        var w = Assert.Single(theirs.Widgets);
        Assert.Equal(("clock", 40.0, 240.0, mine.Widgets[0].Id), (w.Kind, w.X, w.W, w.Id));
        Assert.Equal(new Dictionary<string, string> { ["zone"] = "UTC" }, w.Options);
    }

    [Fact]
    public void ImportClampsTheLookAndAPresetWithoutWidgetsLeavesThemAlone()
    {
        // Out-of-range values are clamped or reset: glass 7 to 1, size 9 to 1.5, weight 1000 to
        // 700, a non-hex accent to the default and an unknown mode to system. With no widgets in
        // the file, Widgets is null, and the receiver's widgets stay.
        var p = Preset.Import("""{"encore":"preset","version":1,"preset":{"look":{"glass":7,"accent":"red","mode":"neon"},"type":{"size":9,"weight":1000}}}""", out _)!;
        Assert.Equal((1.0, "#FF7A59", "system", 1.5, 700), (p.Look.Glass, p.Look.Accent, p.Look.Mode, p.Type.Size, p.Type.Weight));
        var s = new Settings();
        s.Widgets.Add(new WidgetState { Kind = "notes" });
        p.Apply(s, look: true, type: true, widgets: p.Widgets != null);
        Assert.Equal("notes", Assert.Single(s.Widgets).Kind);
    }

    /// <summary>
    /// A version above 1 asks for a newer app. A wrong tag or a missing preset body is not a
    /// preset, and broken JSON cannot be read.
    /// </summary>
    [Theory]
    [InlineData("""{"encore":"preset","version":2,"preset":{"name":"Later"}}""", "newer Encore")]
    [InlineData("""{"encore":"theme","version":1,"preset":{"name":"Other"}}""", "not an Encore preset")]
    [InlineData("""{"encore":"preset","version":1}""", "not an Encore preset")]
    [InlineData("{ broken", "could not be read")]
    public void OtherFilesAreRefusedWithAReason(string json, string reason)
    {
        Assert.Null(Preset.Import(json, out string problem));
        Assert.Contains(reason, problem);
    }
}
