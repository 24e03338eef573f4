/*
 * Each test drives the mod through the host with text commands, such as key presses, clicks on
 * labelled buttons, frame steps, draws, hits, deaths, wins and strikes. It then checks either the
 * gathered log text or the static state the mod and host keep, such as Runner, BossSequence,
 * PresetStore, Stats and PlayerData. The constructor first undoes what an earlier test may have
 * left behind: an open menu, double damage, a running segment, changed config, the room, health,
 * presets on disk and cached stats. Tests that change other static tables put them back
 * themselves.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Encore;
using Gods_Of_Pharloom;
using HutongGames.PlayMaker;
using ModHost;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// One test a mod job, run through the host example as a user runs it. The host lives once a
// process; each test starts in the start room with the menu shut on its Presets tab, no run, fresh presets and stats.
public class JobTests
{
    /// <summary>
    /// Static, so every test in the process hands the same temp folder, named once from a new Guid,
    /// to Host.Start and to BepInEx.Paths.
    /// </summary>
    static readonly string Root = Path.Combine(Path.GetTempPath(), "encore-host-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// xUnit builds a new JobTests for each test, so each test gets its own writer, and every Host
    /// call in that test writes to this one.
    /// </summary>
    readonly StringWriter log = new StringWriter();

    public JobTests()
    {
        Host.Start(Root, log);
        // Pointed back at Root for every test, because StoreTests.NewRoot moves BepInEx.Paths to a
        // folder of its own.
        BepInEx.Paths.SetRoot(Root);
        // End and Quote toggle, so each is pressed only while its state is on; an unconditional
        // press would open the menu or turn double damage on.
        if (Plugin.MenuOpen) Run("key End");
        if (DoubleDamageMod.IsEnabled) Run("key Quote");
        // Ends any segment a test left running, before the room is reloaded.
        Runner.Stop();
        // Config entries the tests change, set back to the values every test assumes; an empty
        // string clears the key binding and the skill list.
        foreach (var (section, key, value) in new[] { ("Mode", "Hitless", "false"), ("Mode", "RestartOnDeath", "false"),
            ("Mode", "GameSpeed", "100"), ("General", "Language", "en"), ("Keys", "BindNeedle", ""), ("Build", "SkillsOff", ""),
            ("General", "LogFrameLoad", "false") })
            Set(section, key, value);
        // Open, pick the Presets tab, close: the menu stays shut but opens on Presets next time.
        Run("key End", "click PRESETS", "key End");
        // Back to the start room with full health, then two frames are stepped before the test
        // begins.
        Loop.LoadScene(Host.StartRoom);
        PlayerData.instance.health = PlayerData.instance.maxHealth;
        Run("frames 2");
        // With the preset folder gone, PresetStore.Load finds no file and rebuilds the nine
        // defaults with «P5 · segment 1» selected, which the tests below count on.
        if (Directory.Exists(Path.GetDirectoryName(PresetStore.FilePath))) Directory.Delete(Path.GetDirectoryName(PresetStore.FilePath), true);
        PresetStore.Load();
        StoreTests.ForgetStats();
        // Drops everything setup wrote, so the assertions see only the test's own output.
        log.GetStringBuilder().Clear();
    }

    /// <summary>
    /// Goes through the plugin's BepInEx config entry; SetSerializedValue parses the text into the
    /// entry's own type, so numbers and bools are passed as strings.
    /// </summary>
    static void Set(string section, string key, string value) =>
        Chainloader.PluginInfos[Plugin.Guid].Instance.Config[new ConfigDefinition(section, key)].SetSerializedValue(value);

    /// <summary>
    /// Returns the whole log since the last clear, including output of earlier commands, not only
    /// what these commands wrote.
    /// </summary>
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
        // Without this clear, the first draw's STATISTICS button would still be in the log and the
        // next check would fail.
        log.GetStringBuilder().Clear();
        Assert.DoesNotContain("STATISTICS", Run("key End", "draw"));
        Assert.False(Plugin.MenuOpen);
    }

    [Fact]
    public void TheWindowUsesTheGameFontUnlessTurnedOff()
    {
        // With GameFont true the skin must hold this very object, which Assert.Same checks; with
        // it false the skin holds no font.
        var font = new Font("GameSerif");
        Set("General", "GameFont", "false");
        Run("key End", "frames 1");
        Assert.Null(Theme.Skin.font);
        Set("General", "GameFont", "true");
        Run("frames 1");
        Assert.Same(font, Theme.Skin.font);
    }

    [Fact]
    public void PageDownStartsTheSelectedPreset()
    {
        // The default selection, «P5 · segment 1», starts at the first of its five fights.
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
        // The mode button cycles Normal, Restart on death, Hitless, as RestartMode.Next does, and
        // its label changes each time, so the second click names the new label.
        Assert.Contains("MODE: HITLESS", Run("key End", "click MODE: NORMAL", "click MODE: RESTART ON DEATH", "draw"));
        // The restart line is expected in Russian while Language is en; after the restart the hit
        // count is back to 0 and health is full.
        Assert.Contains("сегмент заново, попытка 2", Run("key End", "key PageDown", "frames 5", "hit", "frames 60"));
        Assert.True(Runner.Active);
        Assert.Equal(0, BossSequence.hitCounter);
        Assert.Equal(PlayerData.instance.maxHealth, PlayerData.instance.health);
    }

    [Fact]
    public void DeathWithRestartOnDeathRelaunches()
    {
        // One click from Normal gives Restart on death; right after the death the run is off, and
        // within the next 300 frames it is started again as attempt 2.
        Run("key End", "click MODE: NORMAL", "key End", "key PageDown", "frames 5", "die", "frames 5");
        Assert.False(Runner.Active);
        Assert.Contains("смерть — сегмент заново, попытка 2", Run("frames 300"));
        Assert.True(Runner.Active);
    }

    [Fact]
    public void StatisticsCountAFight()
    {
        Run("key PageDown", "frames 5", "win", "frames 5");
        // A win with no hit counts Moss Mother as one fight, one win and one hitless win, and
        // counts the preset as one attempt.
        BossStats boss = Stats.FindBoss(Stats.BossKey("Moss Mother (Weave_03)", Tokens.Attuned, ""));
        Assert.Equal((1, 1, 1), (boss.Fights, boss.Wins, boss.HitlessWins));
        Assert.Equal(1, Stats.FindPreset("P5 · segment 1").Attempts);
        // The second boss is hit, the run moves back and on to it again: its second fight is hitless.
        Run("hit", "frames 2");
        // Expected for Skull Tyrant below: two fights, both won, one of them hitless, and the
        // single hit taken before the index was reset.
        BossSequence.currentSequenceSceneIndex = 0;
        Run("frames 2", "win", "frames 2", "win", "frames 2");
        BossStats second = Stats.FindBoss(Stats.BossKey("Skull Tyrant", Tokens.Attuned, ""));
        Assert.Equal((2, 2, 1, 1), (second.Fights, second.Wins, second.HitlessWins, second.Hits));
    }

    [Fact]
    public void ShareCopyAndPasteImportsAPreset()
    {
        Run("key End", "click COPY");
        Assert.StartsWith("ENC1.", GUIUtility.systemCopyBuffer);
        Run("click PASTE", "frames 1");
        // The paste imports a copy next to the nine defaults, making ten; the name is already
        // taken, hence « (2)», and the import becomes the selection.
        Assert.Equal(10, PresetStore.Data.Presets.Count);
        Assert.Equal("P5 · segment 1 (2)", PresetStore.Selected.Name);
        Assert.Equal(5, PresetStore.Selected.BossCount);
    }

    [Fact]
    public void GameSpeedChangesTimeScale()
    {
        // One + step takes the speed from 100% to 105%, so timeScale is 1.05; clicking the speed
        // label returns it to 100%, compared to three decimals.
        Run("key End", "click +", "frames 2");
        Assert.Equal(1.05f, Time.timeScale, 3);
        Run("click SPEED: 105%", "frames 2");
        Assert.Equal(1f, Time.timeScale, 3);
    }

    [Fact]
    public void ABindKeyTogglesItsBinding()
    {
        // Setting BindNeedle to F1 makes F1 toggle Build.Binding(0): the first press turns it on,
        // the second turns it off.
        Set("Keys", "BindNeedle", "F1");
        Run("key F1");
        Assert.True(Build.Binding(0));
        Run("key F1");
        Assert.False(Build.Binding(0));
    }

    [Fact]
    public void LanguageSwitchesText()
    {
        // Set before the menu opens, so its first draw already uses the Russian labels.
        Set("General", "Language", "ru");
        Assert.Contains("button \"СТАТИСТИКА\"", Run("key End", "draw"));
    }

    [Fact]
    public void PresetsAreMadeRenamedAndDeletedInTheTab()
    {
        // NEW adds «My preset» and selects it; clicking the name field and typing 2 appends to
        // that name.
        Run("key End", "click NEW", "click encore-name", "type 2", "click OK");
        Assert.Equal("My preset2", PresetStore.Selected.Name);
        Assert.Equal(10, PresetStore.Data.Presets.Count);
        // DELETE only asks for confirmation: the count stays at 10 until SURE? is clicked, then it
        // drops to 9.
        Run("click DELETE");
        Assert.Equal(10, PresetStore.Data.Presets.Count);
        Run("click SURE?");
        Assert.DoesNotContain(PresetStore.Data.Presets, p => p.Name == "My preset2");
        Assert.Equal(9, PresetStore.Data.Presets.Count);
    }

    [Fact]
    public void RollMakesTheRandomPresetAndATypedSeedRollsTheSameOrderAgain()
    {
        // ROLL builds the preset whose Id is random; S1 is typed into the seed field and confirmed
        // with Return.
        Run("key End", "click ROLL", "click encore-seed", "type S1", "key Return");
        Assert.Equal("random", PresetStore.Selected.Id);
        string order = string.Join(",", PresetStore.Selected.Entries.Select(e => e.Boss));
        log.GetStringBuilder().Clear();
        // A second ROLL reports S1 as entered by hand and gives the same boss order, compared as a
        // comma-joined string.
        Assert.Contains("S1, введён вручную)", Run("click ROLL"));
        Assert.Equal(order, string.Join(",", PresetStore.Selected.Entries.Select(e => e.Boss)));
    }

    // Bell Beast is the third fight of the selected «P5 · segment 1»; Moss Mother (Weave_03) the first.
    static readonly string[] ToBellBeast = { "key PageDown", "frames 5", "win", "frames 5", "win", "frames 5" };

    [Fact]
    public void AnAttackTurnedOffIsNeverPicked()
    {
        // Attack 0 of the third entry is the one the log calls LEAP; 600 frames are long enough
        // for CHARGE and BURST to appear.
        PresetStore.SetAttack(PresetStore.Selected.Entries[2], 0, true);
        Run(ToBellBeast);
        string fight = Run("frames 600");
        Assert.DoesNotContain("Bone Beast: LEAP", fight);
        Assert.Contains("Bone Beast: CHARGE", fight);
        Assert.Contains("Bone Beast: BURST", fight);
    }

    [Fact]
    public void ACrawlerLimitOfOneKeepsTheSecondCrawlerBack()
    {
        // A limit of 1 on summon 0 of the first fight: the first crawler drop is logged, the spawn
        // of a second never is.
        PresetStore.SetSummon(PresetStore.Selected.Entries[0], 0, 1);
        string fight = Run("key PageDown", "frames 600");
        Assert.Contains("CRAWLER (Drop Type 2)", fight);
        Assert.DoesNotContain("SPAWN (2nd Crawler)", fight);
    }

    [Fact]
    public void CrawlersAtAHundredPercentAreAllThatIsPicked()
    {
        // Type chances of 100 and 0 for the first fight: crawlers are always chosen and rocks
        // never.
        PresetStore.SetTypeChances(PresetStore.Selected.Entries[0], new[] { 100, 0 });
        string fight = Run("key PageDown", "frames 600");
        Assert.Contains("CRAWLER (Drop Type)", fight);   // at full health, where she drops only rocks
        Assert.DoesNotContain("ROCK", fight);
    }

    [Fact]
    public void AnImmortalBossOutlivesStrikesPastItsHealth()
    {
        // Two strikes of 700 each go far past the 600 health, yet the immortal boss must stay at
        // 1.
        PresetStore.SetImmortal(PresetStore.Selected.Entries[2], true);
        Run(ToBellBeast);
        string strikes = Run("strike 700", "strike 700");   // of 600
        Assert.Contains("Bone Beast health 1", strikes);
        Assert.DoesNotContain("Bone Beast health 0", strikes);
    }

    [Fact]
    public void OwnHealthIsWhatTheBossHas()
    {
        // With health 123, a strike of 122 leaves 1, and one more takes it to 0 and ends the
        // fight.
        PresetStore.SetHp(PresetStore.Selected.Entries[2], 123);
        Run(ToBellBeast);
        Assert.Contains("Bone Beast health 1", Run("strike 122"));
        Assert.Contains("Bone Beast health 0, beaten", Run("strike 1"));
    }

    [Fact]
    public void ABossPhaseSwapsTheHealthTableForItsFightOnly()
    {
        // Bell Beast, the third fight, phase 2 of 3 in the Bosses tab.
        Run("key End", "click BOSSES", "click @960,551", "key End", "key PageDown", "frames 5", "win", "frames 5", "win", "frames 5");
        Assert.Contains("Bell Beast: phase 2 only (здоровье 200, таблица фаз GoP подменена)", log.ToString());
        // During the fight the shared table holds phase 2's 200 for Attuned; after the win it
        // holds 600 again.
        Assert.Equal(200, EnemyHp.enemies["Bell Beast"].hpFullDict["Attuned"]);
        // Phase 2's 200, less the point the kick takes to start phase 2 and the strike's 10.
        Assert.Contains("Bone Beast health 189", Run("strike 10"));
        Run("win", "frames 5");
        Assert.Equal(600, EnemyHp.enemies["Bell Beast"].hpFullDict["Attuned"]);
    }

    [Fact]
    public void AKickedPhaseChangeStillLocksTheUnravelledInPhaseTwo()
    {
        // GoP sets only «P2 HP»; once the kick starts phase 2, the same variable must keep phase 3 away.
        var table = new EnemyHp { phases = new[] { new EnemyHp.Phase(), new EnemyHp.Phase(), new EnemyHp.Phase() } };
        foreach (var p in table.phases) p.hpDict["Attuned"] = 200;
        table.hpFullDict["Attuned"] = 600;
        // A made-up boss with three phases of 200 and 600 in all, entered into the static tables
        // the mod reads; the finally block removes it again, because later tests share these
        // tables.
        EnemyHp.enemies["The Unravelled"] = table;
        var room = BossScene.bosses["The Unravelled"] = new BossScene { sceneName = "Boss_Unravelled" };
        GodsOfPharloomMod.customScenes.Add(room);
        var p2 = new FsmInt { Name = "P2 HP" };
        Action<UnityEngine.SceneManagement.Scene> build = s =>
        {
            // Does nothing in a built scene that has no HealthManager named The Unravelled;
            // otherwise renames it and gives it a Control FSM holding only the P2 HP variable the
            // test watches.
            var boss = UnityEngine.Object.FindObjectsByType<HealthManager>(FindObjectsSortMode.None).FirstOrDefault(h => h.name == "The Unravelled");
            if (boss == null) return;
            boss.name = "Conductor Boss";
            boss.gameObject.AddComponent<PlayMakerFSM>().FsmName = "Control";
            boss.GetComponent<PlayMakerFSM>().FsmVariables.IntVariables = new[] { p2 };
        };
        Loop.SceneBuilt += build;
        try
        {
            // The new first entry asks for phase 2 only; this change to the selected preset is not
            // undone here, because the next constructor reloads the default presets.
            PresetStore.Selected.Entries.Insert(0, new Entry { Boss = "The Unravelled", Phase = 2 });
            Assert.Contains("смена фаз до фазы 2 запущена без удара", Run("key PageDown", "frames 60"));
            Assert.Equal(0, p2.Value);
        }
        finally
        {
            Loop.SceneBuilt -= build;
            BossScene.bosses.Remove("The Unravelled");
            EnemyHp.enemies.Remove("The Unravelled");
            GodsOfPharloomMod.customScenes.Remove(room);
        }
    }

    [Fact]
    public void ASkillTurnedOffInTheBindingsTabIsTakenAgainAtTheStart()
    {
        Assert.Contains("\"Swift Step: off\"", Run("key End", "click BINDINGS", "click Swift Step", "draw"));
        PlayerData.instance.hasDash = true;   // as after the save is loaded again
        // The Bindings tab turned Swift Step off, so starting the run takes dash away again and
        // the status line shows -dash.
        Assert.Contains("Attuned · -dash · hits: 0", Run("key End", "key PageDown", "frames 5", "draw"));
        Assert.False(PlayerData.instance.hasDash);
        // Dash is given back, because the constructor resets only health in PlayerData.
        PlayerData.instance.hasDash = true;
    }

    [Fact]
    public void ClearingTheSegmentShowsAToast()
    {
        Run("key PageDown", "frames 5");
        for (int i = 0; i < 5; i++) Run("win", "frames 5");
        Assert.Contains("label \"«P5 · segment 1» — Segment cleared hitless!\"", Run("draw"));
    }

    [Fact]
    public void HitCounterCountsAHitAndPResetsIt()
    {
        // The first P zeroes any count left over, so one hit shows as 1.
        Assert.Contains("box \"HITS: 1\"", Run("key P", "hit", "draw"));
        Assert.Contains("box \"HITS: 0\"", Run("key P", "draw"));
    }

    [Fact]
    public void QuoteTurnsOnDoubleDamage()
    {
        Assert.Contains("box \"DOUBLE DAMAGE: ON (x2)\"", Run("key Quote", "draw"));
        // With damage doubled, one hit takes 2 of the hero's 5 health.
        Assert.Contains("hero health 3/5", Run("hit"));
    }

    [Fact]
    public void FrameLoadIsSummedUpEvery30Seconds()
    {
        Set("General", "LogFrameLoad", "true");
        // At 60 frames a second, 1810 frames run just past the 1800 of 30 seconds, so one summary
        // is due.
        Assert.Contains("Нагрузка за 30 с (60 кадров/с)", Run("key End", "frames 1810"));
    }
}
