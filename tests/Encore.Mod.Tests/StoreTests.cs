/*
 * Checks how PresetStore and Stats read, repair and write their JSON files. Each test starts from
 * NewRoot's fresh temp BepInEx folder and an empty Store, and writes its input files by hand with
 * Newtonsoft.Json before calling Load. ForgetStats clears the cached stats through reflection, so
 * the next Stats call reads stats.json again; JobTests also uses it in its own setup.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Encore;
using Newtonsoft.Json;
using Xunit;

public class StoreTests
{
    /// <summary>
    /// The folder made by the last NewRoot, deleted by the next call; static because NewRoot is.
    /// </summary>
    static string root;

    // A fresh BepInEx folder under temp (the last one goes), with nothing read yet.
    internal static void NewRoot()
    {
        if (root != null && Directory.Exists(root)) Directory.Delete(root, true);
        root = Path.Combine(Path.GetTempPath(), "encore-tests-" + Guid.NewGuid().ToString("N"));
        BepInEx.Paths.SetRoot(root);
        // Creates the Encore log source only while Plugin.Log is still null, so repeated calls
        // share one source.
        Plugin.Log = Plugin.Log ?? BepInEx.Logging.Logger.CreateLogSource("Encore");
        L.Mode = "en";
        ForgetStats();
        // An empty Store, so no presets from an earlier test or from JobTests stay in memory.
        PresetStore.Data = new Store();
    }

    // As after a restart: the next use reads stats.json again.
    internal static void ForgetStats() =>
        typeof(Stats).GetField("data", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);

    static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    [Fact]
    public void MissingFileGivesDefaultsAndSavedEditsLoadBack()
    {
        NewRoot();
        PresetStore.Load();
        // With no file, Load builds the nine defaults, selects the first and writes the file out.
        Assert.Equal(9, PresetStore.Data.Presets.Count);
        Assert.Equal("P5 · segment 1", PresetStore.Selected.Name);
        Assert.True(File.Exists(PresetStore.FilePath));
        // The preset from AddEmpty, named «My preset», becomes the selection; after Save, a fresh
        // Store and Load, both the selection and its Radiant entry come back.
        PresetStore.AddEmpty().Entries.Add(new Entry { Boss = "Widow", Difficulty = Tokens.Radiant });
        PresetStore.Save();
        PresetStore.Data = new Store();
        PresetStore.Load();
        Assert.Equal("My preset", PresetStore.Selected.Name);
        Assert.Equal(Tokens.Radiant, PresetStore.Selected.Entries.Single().Difficulty);
    }

    [Fact]
    public void LoadRepairsWhatItReads()
    {
        NewRoot();
        // A file with values out of range or in an old shape: a count of 500, a 30-letter seed, an
        // unknown pool and difficulty, an empty boss, an empty name and a separate Phases list.
        Write(PresetStore.FilePath, JsonConvert.SerializeObject(new
        {
            RandomCount = 500, RandomSeed = new string('S', 30), RandomPool = "odd",
            Phases = new[] { new { Boss = "Widow", Phase = 2 } },
            Presets = new[] { new { Name = "", Entries = new object[] { new { Boss = "Widow", Difficulty = "Hard" }, new { Boss = "" } } } },
        }));
        PresetStore.Load();
        var e = PresetStore.Data.Presets.Single().Entries.Single();
        // Load repairs each field: Hard becomes Attuned, the empty boss is dropped, Widow takes
        // phase 2 from Phases, and the rewritten file no longer has Phases.
        Assert.Equal((Tokens.Attuned, 2), (e.Difficulty, e.Phase));
        Assert.Equal("My preset", PresetStore.Data.Presets[0].Name);
        Assert.Equal((60, 24, "p5"), (PresetStore.Data.RandomCount, PresetStore.Data.RandomSeed.Length, PresetStore.Data.RandomPool));
        Assert.DoesNotContain("Phases", File.ReadAllText(PresetStore.FilePath));
    }

    [Fact]
    public void BrokenFileIsKeptAsBad()
    {
        NewRoot();
        Write(PresetStore.FilePath, "{ not json");
        PresetStore.Load();
        // The unreadable text is kept next to the file under the name with .bad added, and the
        // nine defaults are loaded instead.
        Assert.Equal("{ not json", File.ReadAllText(PresetStore.FilePath + ".bad"));
        Assert.Equal(9, PresetStore.Data.Presets.Count);
    }

    [Fact]
    public void RestoreDefaultsBringsBackOnlyDeletedOnes()
    {
        NewRoot();
        PresetStore.Load();
        var presets = PresetStore.Data.Presets;
        PresetStore.Rename(presets[1], "Mine");
        PresetStore.Delete(presets[0]);
        PresetStore.Delete(presets.Last());
        // The import takes the first default's name, so when that default is restored it must take
        // «P5 · segment 1 (2)».
        PresetStore.Import(new Preset { Name = "P5 · segment 1", Entries = { new Entry { Boss = "Widow" } } });
        // The two deleted defaults come back; the renamed one still exists and is not added again,
        // so a second call restores nothing.
        Assert.Equal(2, PresetStore.RestoreDefaults());
        Assert.Contains(presets, p => p.Id == "p5-seg-1" && p.Name == "P5 · segment 1 (2)");
        Assert.Single(presets, p => p.Id == "p5-seg-2");
        Assert.Equal(0, PresetStore.RestoreDefaults());
    }

    [Fact]
    public void StatsLoadOnFirstUseAndRenameMovesVariantKeys()
    {
        NewRoot();
        Write(Path.Combine(Path.GetDirectoryName(PresetStore.FilePath), "stats.json"), JsonConvert.SerializeObject(new StatsData
        {
            Presets = { ["A"] = new PresetStats { Clears = 1 }, ["A | speed 150"] = new PresetStats { Clears = 2 },
                        ["A | build N"] = new PresetStats { Clears = 3 }, ["AB"] = new PresetStats { Clears = 4 } },
        }));
        PresetStore.Load();
        var a = PresetStore.Data.Presets[0];
        PresetStore.Rename(a, "A");
        // A boss key joins boss, difficulty and variant with « | », giving «Widow | Ascended |
        // speed 150» as read below.
        Stats.Boss(Stats.BossKey("Widow", Tokens.Ascended, "speed 150")).Fights++;
        // Renaming A to B moves A and its variant keys to B but leaves AB, which only starts with
        // A; after ForgetStats the checks read the moved keys and the boss count back from
        // stats.json.
        Assert.True(PresetStore.Rename(a, "B"));
        ForgetStats();
        Assert.Equal(new[] { 1, 2, 3, 4 }, new[] { "B", "B | speed 150", "B | build N", "AB" }.Select(k => Stats.FindPreset(k).Clears));
        Assert.Null(Stats.FindPreset("A"));
        Assert.Equal(1, Stats.FindBoss("Widow | Ascended | speed 150").Fights);
    }
}
