using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Encore;
using Gods_Of_Pharloom;
using ModHost;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// One test a mod job, run through the host example as a user runs it. The host lives once a
// process; each test starts in the start room with the menu shut, no run, fresh presets and stats.
public class JobTests
{
    static readonly string Root = Path.Combine(Path.GetTempPath(), "encore-host-" + Guid.NewGuid().ToString("N"));
    readonly StringWriter log = new StringWriter();

    public JobTests()
    {
        Host.Start(Root, log);
        BepInEx.Paths.SetRoot(Root);
        if (Plugin.MenuOpen) Run("key End");
        Runner.Stop();
        foreach (var (section, key, value) in new[] { ("Mode", "Hitless", "false"), ("Mode", "RestartOnDeath", "false"),
            ("Mode", "GameSpeed", "100"), ("General", "Language", "en"), ("Keys", "BindNeedle", "") })
            Set(section, key, value);
        Loop.LoadScene(Host.StartRoom);
        Run("frames 2");
        if (Directory.Exists(Path.GetDirectoryName(PresetStore.FilePath))) Directory.Delete(Path.GetDirectoryName(PresetStore.FilePath), true);
        PresetStore.Load();
        StoreTests.ForgetStats();
        log.GetStringBuilder().Clear();
    }

    static void Set(string section, string key, string value) =>
        Chainloader.PluginInfos[Plugin.Guid].Instance.Config[new ConfigDefinition(section, key)].SetSerializedValue(value);

    string Run(params string[] commands)
    {
        foreach (string c in commands) Host.Run(c, log);
        return log.ToString();
    }

    [Fact]
    public void MenuOpensOnEndAndCloses()
    {
        Assert.Contains("button \"STATISTICS\"", Run("key End", "draw"));
        Assert.True(Plugin.MenuOpen);
        log.GetStringBuilder().Clear();
        Assert.DoesNotContain("STATISTICS", Run("key End", "draw"));
        Assert.False(Plugin.MenuOpen);
    }

    [Fact]
    public void PageDownStartsTheSelectedPreset()
    {
        Assert.Contains("P5 · segment 1 · 1/5 · Moss Mother (Weave_03) · Attuned", Run("key PageDown", "frames 5", "draw"));
        Assert.True(Runner.Active);
        Assert.True(BossSequence.isInSequence);
    }

    [Fact]
    public void StopEndsTheRun()
    {
        Run("key PageDown", "frames 5", "key End", "click STOP", "frames 5");
        Assert.False(Runner.Active);
        Assert.False(BossSequence.isInSequence);
    }

    [Fact]
    public void AHitInHitlessRestarts()
    {
        Assert.Contains("MODE: HITLESS", Run("key End", "click MODE: NORMAL", "click MODE: RESTART ON DEATH", "draw"));
        Assert.Contains("сегмент заново, попытка 2", Run("key End", "key PageDown", "frames 5", "hit", "frames 60"));
        Assert.True(Runner.Active);
        Assert.Equal(0, BossSequence.hitCounter);
        Assert.Equal(PlayerData.instance.maxHealth, PlayerData.instance.health);
    }

    [Fact]
    public void DeathWithRestartOnDeathRelaunches()
    {
        Run("key End", "click MODE: NORMAL", "key End", "key PageDown", "frames 5", "die", "frames 5");
        Assert.False(Runner.Active);
        Assert.Contains("смерть — сегмент заново, попытка 2", Run("frames 300"));
        Assert.True(Runner.Active);
    }

    [Fact]
    public void StatisticsCountAFight()
    {
        Run("key PageDown", "frames 5", "win", "frames 5");
        BossStats boss = Stats.FindBoss(Stats.BossKey("Moss Mother (Weave_03)", Tokens.Attuned, ""));
        Assert.Equal((1, 1, 1), (boss.Fights, boss.Wins, boss.HitlessWins));
        Assert.Equal(1, Stats.FindPreset("P5 · segment 1").Attempts);
    }

    [Fact]
    public void ShareCopyAndPasteImportsAPreset()
    {
        Run("key End", "click COPY");
        Assert.StartsWith("ENC1.", GUIUtility.systemCopyBuffer);
        Run("click PASTE", "frames 1");
        Assert.Equal(10, PresetStore.Data.Presets.Count);
        Assert.Equal("P5 · segment 1 (2)", PresetStore.Selected.Name);
        Assert.Equal(5, PresetStore.Selected.BossCount);
    }

    [Fact]
    public void GameSpeedChangesTimeScale()
    {
        Run("key End", "click +", "frames 2");
        Assert.Equal(1.05f, Time.timeScale, 3);
        Run("click SPEED: 105%", "frames 2");
        Assert.Equal(1f, Time.timeScale, 3);
    }

    [Fact]
    public void ABindKeyTogglesItsBinding()
    {
        Set("Keys", "BindNeedle", "F1");
        Run("key F1");
        Assert.True(Build.Binding(0));
        Run("key F1");
        Assert.False(Build.Binding(0));
    }

    [Fact]
    public void LanguageSwitchesText()
    {
        Set("General", "Language", "ru");
        Assert.Contains("button \"СТАТИСТИКА\"", Run("key End", "draw"));
    }
}
