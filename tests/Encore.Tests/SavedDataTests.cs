/*
 * Round-trips Settings and UserData through their files, checks that loading repairs missing or
 * bad values, and runs the timer, reminder and stopwatch logic on explicit instants instead of the
 * clock. Each test gets its own temp folder, deleted on dispose.
 */
using System.Text.Json;
using Xunit;

namespace Encore.Tests;

/// <summary>
/// settings.json and data.json in Settings.Folder, with the folder's base pointed at a fresh temp
/// directory (XDG_DATA_HOME is where .NET finds local application data on Linux). The tests of one
/// class run one at a time, so the variable is theirs alone.
/// </summary>
public sealed class SavedDataTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh folder.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("encore-tests").FullName;
    private static readonly DateTime T0 = new(2025, 6, 1, 9, 0, 0);

    public SavedDataTests()
    {
        // Both variables must point at the temp folder before Settings.Folder is first read.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", _home);
        // Where the variable is not read (Windows), stop before touching the user's real folder.
        Assert.StartsWith(_home, Settings.Folder);
    }

    public void Dispose() => Directory.Delete(_home, recursive: true);

    private static string Json(object o) => JsonSerializer.Serialize(o, Settings.Json);
    private static string FileOf(string name) => Path.Combine(Settings.Folder, name);

    [Fact]
    public void SettingsComeBackTheSame()
    {
        // Loading creates the folder when none exists.
        var s = Settings.Load();
        Assert.True(Directory.Exists(Settings.Folder));
        s.MusicSource = "spotify"; s.Scale = 1.25; s.Layout = PlayerLayout.CoverOnly; s.KeepOnTop = false;
        s.Look.Accent = "#3D8BFF"; s.Type.Imported.Add("Inter.ttf"); s.Pill.Shortcuts.Add(@"C:\Tools\app.exe");
        s.General.Hotkeys["hub"] = "Ctrl+Alt+E"; s.General.LastUpdateCheck = T0.ToUniversalTime();
        s.Ambient.Stage = Stage.Lyrics; s.Ambient.Layouts.Cover[Element.Title].X = 0.3; s.Ambient.Layouts.Cover.Background = Backdrop.None;
        s.Widgets.Add(new WidgetState { Kind = "weather", Options = { ["city"] = "Oslo" } });
        s.License.Key = "ENCR-ABCDE-FGHJK-MNPQR-STVWX"; s.License.TrialStart = T0;
        s.Presets.Add(Preset.Capture(s, "Mine", false));
        s.Save();
        // Comparing the serialised JSON covers every nested setting without listing them.
        Assert.Equal(Json(s), Json(Settings.Load()));
    }

    /// <summary>
    /// A missing file, truncated JSON or every section null all load as a new Settings after
    /// Repaired, so nulls are replaced rather than kept.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{ \"look\": { \"accent\": ")]
    [InlineData("""{"look":null,"type":null,"pill":null,"general":null,"ambient":null,"widgets":null,"license":null,"presets":null}""")]
    public void MissingOrBrokenFilesGiveDefaults(string? content)
    {
        if (content != null) { Directory.CreateDirectory(Settings.Folder); File.WriteAllText(FileOf("settings.json"), content); }
        var defaults = new Settings();
        defaults.Repaired();
        Assert.Equal(Json(defaults), Json(Settings.Load()));
    }

    [Fact]
    public void LoadRepairsWhatItReads()
    {
        Directory.CreateDirectory(Settings.Folder);
        // Clamps scale 9 to 1.5, pill scale 0.1 to 0.7, negative minutes to 0 and title size 500
        // to 72, and sets the unknown pill look to glass. The player layout is filled out to every
        // element. Widgets of unknown kind go, and the duplicate and empty ids are replaced,
        // leaving three distinct ones.
        File.WriteAllText(FileOf("settings.json"), """
            {"scale":9,"pill":{"look":"neon","scale":0.1},"ambient":{"afterMinutes":-4,"layouts":{"player":{"items":{"Title":{"size":500}}}}},
             "widgets":[{"id":"a","kind":"clock"},{"id":"a","kind":"notes"},{"kind":"gone"},{"id":"","kind":"text"}]}
            """);
        var s = Settings.Load();
        Assert.Equal((1.5, "glass", 0.7, 0), (s.Scale, s.Pill.Look, s.Pill.Scale, s.Ambient.AfterMinutes));
        Assert.Equal(ViewLayout.All.Length, s.Ambient.Layouts.Player.Items.Count);
        Assert.Equal(72, s.Ambient.Layouts.Player[Element.Title].Size);
        Assert.Equal(["clock", "notes", "text"], s.Widgets.Select(w => w.Kind));
        Assert.Equal(3, s.Widgets.Select(w => w.Id).Where(id => id.Length > 0).Distinct().Count());
    }

    [Fact]
    public void ATimerPausedAndResumedEndsOnTimeAndIsToldOnce()
    {
        // A 300 s timer paused at 60 keeps 240 left while paused, and a paused timer is not the
        // next one. Resumed at 100, it ends at 100 + 240 = 340. Due reports it once at 340, then
        // it stops with nothing left, saved as PausedLeft 0.
        var data = UserData.Load();
        var t = new TimerItem { Name = "5 min", Length = 300 };
        t.Resume(T0);
        data.Timers.Insert(0, t);
        t.Pause(T0.AddSeconds(60));
        Assert.Equal((false, 240.0), (t.Running, t.Left(T0.AddSeconds(100))));
        Assert.Null(data.NextTimer(T0.AddSeconds(100)));
        t.Resume(T0.AddSeconds(100));
        Assert.Same(t, data.NextTimer(T0.AddSeconds(100)));
        Assert.Empty(data.Due(T0.AddSeconds(339)));
        Assert.Equal(["5 min timer is up."], data.Due(T0.AddSeconds(340)));
        Assert.Empty(data.Due(T0.AddSeconds(341)));
        Assert.Equal((false, 0.0), (t.Running, t.Left(T0.AddSeconds(400))));
        data.Save();
        Assert.Equal(0.0, UserData.Load().Timers.Single().PausedLeft);
        // Started again, a finished timer runs its whole length.
        t.Resume(T0.AddSeconds(500));
        Assert.Equal(300, t.Left(T0.AddSeconds(500)));
    }

    [Fact]
    public void RemindersAreToldOnceAndStayOpen()
    {
        // Only undone reminders whose time has passed are told, each once. Telling does not mark
        // them done, and one with no due time is not told.
        var data = new UserData();
        data.Reminders.AddRange([
            new Reminder { Text = "Call back", Due = T0 },
            new Reminder { Text = "Done already", Due = T0, Done = true },
            new Reminder { Text = "Later", Due = T0.AddHours(1) },
            new Reminder { Text = "Whenever" }]);
        Assert.Equal(["Call back"], data.Due(T0.AddMinutes(1)));
        Assert.Empty(data.Due(T0.AddMinutes(2)));
        Assert.False(data.Reminders[0].Done);
    }

    [Fact]
    public void TheStopwatchLapsAndPauses()
    {
        // A lap before starting records nothing, and each later lap is the time since the previous
        // one: 10, then 15. Pausing at 30 freezes elapsed at 30, and the lap at 40 adds nothing.
        // Resuming at 200 gives 35 at 205.
        var w = new StopwatchState();
        w.Lap(T0);
        w.Toggle(T0);
        w.Lap(T0.AddSeconds(10));
        w.Lap(T0.AddSeconds(25));
        w.Toggle(T0.AddSeconds(30));
        w.Lap(T0.AddSeconds(40));
        Assert.Equal([10.0, 15.0], w.Laps);
        Assert.Equal(30, w.Elapsed(T0.AddSeconds(100)));
        w.Toggle(T0.AddSeconds(200));
        Assert.Equal(35, w.Elapsed(T0.AddSeconds(205)));
        w.Reset();
        Assert.Equal((false, 0.0, 0), (w.Running, w.Elapsed(T0.AddSeconds(300)), w.Laps.Count));
    }
}
