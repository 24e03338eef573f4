/*
 * Runs a chosen preset as a custom boss segment on the game's BossSequence pantheon machinery, and
 * records hits for each attempt in a RunLog for stats. Launch resolves the entries to BossScene
 * objects, trims the bench slots, picks the nearest back gate as the exit, snapshots per-fight
 * settings in BeginAttempt and hands the array to BossSequence.SetSequence. Harmony prefixes in
 * Patches forward scene transitions, boss changes, deaths and sequence ends to Runner, and
 * OnSceneLoaded applies difficulty and arms each boss's settings. Tick polls the hit counter,
 * schedules hitless restarts, retries deferred stops and calls Forget once the running sequence is
 * no longer the array Runner built. All state is static and shared between these entry points.
 */
using System;
using System.Collections.Generic;
using Gods_Of_Pharloom;
using HarmonyLib;
using UnityEngine;

namespace Encore
{
    internal static class Runner
    {
        /// <summary>
        /// NearestBackGate only considers transition points whose object name starts with this, and
        /// the chosen one becomes the sequence's exit.
        /// </summary>
        private const string BackGatePrefix = "back_entry";
        /// <summary>
        /// Delay in unscaled seconds between a counted hit and the hitless restart, so the game
        /// speed setting does not stretch it.
        /// </summary>
        private const float RestartDelay = 0.6f;
        /// <summary>
        /// Cap passed to RunLog.Breakdown for the per-boss hit list in the cleared message.
        /// </summary>
        private const int BreakdownLimit = 4;

        // Чистые данные боёв.
        private static BossScene[] seq;
        /// <summary>
        /// Parallel to seq: entries[i] is the preset entry for seq[i], and Launch adds and removes
        /// from both lists together so indices stay aligned.
        /// </summary>
        private static List<Entry> entries;
        /// <summary>
        /// This and the arrays below are indexed like seq and refilled by BeginAttempt, and bench
        /// slots keep their default values.
        /// </summary>
        private static int[] phaseAt;
        private static bool[] fullAt;
        private static int[][] sumAt;
        private static int[][] chAt;
        private static int[] hpAt;
        private static int[][] shpAt;
        private static bool[] immAt;
        private static int[] atkAt;
        /// <summary>
        /// Lets CheckBuild show its toast only once per attempt while still marking the run on
        /// every failed check.
        /// </summary>
        private static bool buildWarned;
        private static string presetName;
        /// <summary>
        /// Kept so Forget can hand the same preset to Retry.Schedule after a death.
        /// </summary>
        private static Preset lastPreset;

        // Состояние одной попытки.
        private static RunLog run;
        /// <summary>
        /// Set to 1 by Launch, incremented by TryRestart, and set from outside through SetAttempt.
        /// </summary>
        private static int attempt;
        private static bool heroDied;
        /// <summary>
        /// True from BossSequence.NextBoss until the next scene load, and TryStop and TryRestart
        /// wait while it is set.
        /// </summary>
        private static bool betweenBosses;
        /// <summary>
        /// Zero means no restart is scheduled; otherwise the unscaled time at which TryRestart is
        /// tried.
        /// </summary>
        private static float restartAt;
        /// <summary>
        /// Set by Stop so that Forget does not schedule a death retry for a segment the player
        /// ended.
        /// </summary>
        private static bool stopRequested;

        /// <summary>
        /// A stop was asked for but the hero could not leave yet, so Tick keeps calling TryStop
        /// until it can.
        /// </summary>
        private static bool stopPending;

        /// <summary>
        /// True only while TryStop is inside EndSequence, so OnEndSequence does not report that
        /// stop as a clear.
        /// </summary>
        private static bool stopping;

        /// <summary>
        /// Cached HUD text, and the fields below hold the inputs it was built from, so HudLine
        /// rebuilds it only when one of them changes.
        /// </summary>
        private static string hudLine;
        private static int hudIndex;
        private static int hudHits;
        private static int hudAttempt;
        private static bool hudRu;
        private static int hudMode;
        private static int speedAt = SpeedMath.Normal;      // скорость на время этого боя
        private static string buildAt = "";      // учтённая сборка на время этого боя

        /// <summary>
        /// Compares references, so a sequence started by anything else, even with the same scenes,
        /// does not count as active.
        /// </summary>
        internal static bool Active
        {
            get { return seq != null && BossSequence.bossSequence == seq; }
        }

        // ------------------------------------------------------------------ данные

        internal static List<string> Catalog()
        {
            // Lists boss keys whose scene is one of the Gods of Pharloom custom scenes, leaving
            // out bench scenes; a Moss Mother with an ascended version adds a second pseudo-name
            // that Resolve maps back.
            var names = new List<string>();
            try
            {
                foreach (KeyValuePair<string, BossScene> kv in BossScene.bosses)
                {
                    BossScene b = kv.Value;
                    if (b.sceneType == BossScene.SceneType.PantheonNormal) continue;
                    if (!IsGopScene(b.sceneName)) continue;
                    names.Add(kv.Key);
                    if (kv.Key == "Moss Mother" && b.ascendedVersion != null)
                        names.Add("Moss Mother (Weave_03)");
                }
            }
            catch (Exception e)
            {
                // On failure the names collected up to that point are still returned.
                Plugin.Log.LogWarning("Не удалось прочитать список боссов GoP: " + e.Message);
            }
            return names;
        }

        internal static string Display(string boss)
        {
            return Names.Display(boss);
        }

        private static bool IsGopScene(string sceneName)
        {
            return GodsOfPharloomMod.customScenes.Exists(s => s.sceneName == sceneName);
        }

        /// <summary>
        /// Maps an entry to a BossScene or null. For example, a boss with an ascended version and
        /// difficulty "Attuned" keeps the base scene, and any other difficulty switches to the
        /// ascended one; benches return before the Gods of Pharloom scene check.
        /// </summary>
        private static BossScene Resolve(Entry e)
        {
            if (e.Boss == "Moss Mother (Weave_03)")
            {
                BossScene mother;
                if (!BossScene.bosses.TryGetValue("Moss Mother", out mother)) return null;
                return mother.ascendedVersion;
            }
            BossScene boss;
            if (!BossScene.bosses.TryGetValue(e.Boss, out boss)) return null;
            if (boss.sceneType == BossScene.SceneType.PantheonNormal) return boss;
            if (boss.ascendedVersion != null && e.Difficulty != "Attuned")
                boss = boss.ascendedVersion;
            if (!IsGopScene(boss.sceneName)) return null;
            return boss;
        }

        // ------------------------------------------------------------------ запуск

        internal static string Launch(Preset preset)
        {
            // Checks in this order: a preset, a loaded save (a hero instance), and no sequence
            // already running.
            if (preset == null) return L.T("Нет выбранного пресета", "No preset selected");
            HeroController hero = HeroController.SilentInstance;
            if (hero == null) return L.T("Сначала загрузи сохранение", "Load a save first");
            if (BossSequence.isInSequence) return L.T("Сейчас уже идёт бой или пантеон", "A fight or pantheon is already running");

            var known = new List<Entry>();
            var bosses = new List<BossScene>();
            // Entries that Resolve cannot map are skipped and only counted for the log.
            int missing = 0;
            foreach (Entry e in preset.Entries)
            {
                BossScene b = Resolve(e);
                if (b == null) { missing++; continue; }
                // Скамейка в самом начале или сразу после другой скамейки не нужна.
                if (b.sceneType == BossScene.SceneType.PantheonNormal
                    && (bosses.Count == 0
                        || bosses[bosses.Count - 1].sceneType == BossScene.SceneType.PantheonNormal))
                    continue;
                known.Add(e);
                bosses.Add(b);
            }
            // Trailing benches are dropped too. Example: [bench, A, bench, bench, B, bench] skips
            // the first bench, keeps the bench after A, skips the repeat, keeps the one after B,
            // and this loop removes it, giving [A, bench, B].
            while (bosses.Count > 0 && bosses[bosses.Count - 1].sceneType == BossScene.SceneType.PantheonNormal)
            {
                bosses.RemoveAt(bosses.Count - 1);
                known.RemoveAt(known.Count - 1);
            }
            if (bosses.Count == 0) return L.T("В пресете нет боссов", "The preset has no bosses");

            // The start must be near a back gate in the loaded scene; it becomes where the
            // sequence returns.
            TransitionPoint origin = NearestBackGate(hero.transform.position);
            if (origin == null) return L.T("Запускать можно из Атриума или Зала Богов (Gods of Pharloom)", "Start it from the Atrium or the Hall of Gods (Gods of Pharloom)");

            // This must be the same array passed to SetSequence, because Active compares it by
            // reference.
            seq = bosses.ToArray();
            entries = known;
            presetName = preset.Name;
            lastPreset = preset;
            // Drops any pending death retry so it cannot start a second run over this one.
            Retry.Cancel();
            hudLine = null;
            attempt = 1;
            // Builds the per-fight arrays and RunLog before SetSequence, so scene events from the
            // new sequence find them ready.
            BeginAttempt();
            string order = preset.Hidden
                ? L.T("порядок спрятан, записей ", "order hidden, entries ") + seq.Length.ToString()
                : Describe();
            string missingNote = missing > 0 ? " (пропущено неизвестных: " + missing.ToString() + ")" : "";
            Plugin.Log.LogInfo("Старт «" + preset.Name + "»: " + order + missingNote);
            // Starts with the first entry's difficulty, and ApplyDifficulty switches it per fight
            // later.
            BossSequence.SetSequence(seq, origin.gameObject.name, origin.gameObject.scene.name,
                BossSequence.SequenceType.BOSS_PANTHEON, entries[0].Difficulty, "", true);
            // Null means success; any returned string is a message for the player.
            return null;
        }

        /// <summary>
        /// Resets the state of one attempt: per-fight settings from the preset, speed, build
        /// snapshot, a new RunLog and all flags, so it is called both on launch and on every
        /// hitless restart.
        /// </summary>
        private static void BeginAttempt()
        {
            var keys = new string[seq.Length];
            phaseAt = new int[seq.Length];
            fullAt = new bool[seq.Length];
            sumAt = new int[seq.Length][];
            chAt = new int[seq.Length][];
            hpAt = new int[seq.Length];
            shpAt = new int[seq.Length][];
            immAt = new bool[seq.Length];
            atkAt = new int[seq.Length];
            speedAt = Plugin.EffectiveSpeed;
            GameSpeed.Set(speedAt);
            // A failing ApplySkills is only logged, but a failing Build.Variant leaves the build
            // unknown, so the whole run is marked from index 0 and not counted.
            try { Build.ApplySkills(); }
            catch (Exception externalError) { Plugin.Caught("BeginAttempt/ApplySkills", externalError); }
            bool buildFailed = false;
            try { buildAt = Build.Variant(); }
            catch (Exception externalError) { Plugin.Caught("BeginAttempt/Variant", externalError); buildAt = ""; buildFailed = true; }
            buildWarned = false;
            // Speed and build variants form the conditions shared by the preset key and every boss
            // key.
            string conditions = SpeedMath.Join(SpeedMath.Variant(speedAt), buildAt);
            for (int i = 0; i < seq.Length; i++)
            {
                if (seq[i].sceneType == BossScene.SceneType.PantheonNormal) continue;
                PresetStore.GetPhase(entries[i], out phaseAt[i], out fullAt[i]);
                sumAt[i] = SummonData.Limits(entries[i]);
                chAt[i] = SummonData.ChanceValues(entries[i]);
                hpAt[i] = PresetStore.GetHp(entries[i]);
                shpAt[i] = SummonData.HpValues(entries[i]);
                immAt[i] = PresetStore.GetImmortal(entries[i]);
                atkAt[i] = AttackData.Mask(entries[i]);
                // Each boss key combines boss, difficulty, phase-lock variant and conditions, so
                // stats under different settings stay separate; bench slots leave their key null.
                keys[i] = Stats.BossKey(entries[i].Boss, entries[i].Difficulty,
                    SpeedMath.Join(PhaseLock.Variant(phaseAt[i], fullAt[i]), conditions));
            }
            run = new RunLog(SpeedMath.PresetKey(presetName, conditions), keys);
            if (buildFailed) run.MarkFrom(0);
            heroDied = false;
            stopRequested = false;
            stopPending = false;
            betweenBosses = false;
            restartAt = 0f;
        }

        /// <summary>
        /// Squared distance is enough to compare, and the result is null when no back gate is
        /// loaded.
        /// </summary>
        private static TransitionPoint NearestBackGate(Vector3 from)
        {
            TransitionPoint best = null;
            float bestDist = float.MaxValue;
            foreach (TransitionPoint tp in UnityEngine.Object.FindObjectsByType<TransitionPoint>(FindObjectsSortMode.None))
            {
                if (!tp.gameObject.name.StartsWith(BackGatePrefix)) continue;
                float d = (tp.transform.position - from).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = tp; }
            }
            return best;
        }

        /// <summary>
        /// Readable order for the log, with benches shown as [bench], used only when the preset is
        /// not hidden.
        /// </summary>
        private static string Describe()
        {
            var parts = new List<string>();
            for (int i = 0; i < seq.Length; i++)
                parts.Add(seq[i].sceneType == BossScene.SceneType.PantheonNormal
                    ? "[bench]"
                    : entries[i].Boss + " (" + entries[i].Difficulty + ")");
            return string.Join(" > ", parts.ToArray());
        }

        // ------------------------------------------------------------------ события

        internal static void OnBeginTransition(string targetScene)
        {
            // On a bench whose transition targets another scene, the hero is leaving for the next
            // boss, so that boss's difficulty is set before its scene loads.
            if (!Active) return;
            int cur = BossSequence.currentSequenceSceneIndex;
            if (cur < 0 || cur >= seq.Length) return;

            if (seq[cur].sceneType == BossScene.SceneType.PantheonNormal
                && seq[cur].sceneName != targetScene
                && cur + 1 < seq.Length)
            {
                cur++;
            }
            ApplyDifficulty(cur, targetScene);
        }

        /// <summary>
        /// Each module's scene cleanup runs on every scene load, active or not, each in its own try
        /// so one failure does not skip the rest.
        /// </summary>
        internal static void OnSceneLoaded(string sceneName)
        {
            betweenBosses = false;
            try { Retry.SceneLoaded(); }
            catch (Exception e) { Plugin.Caught("OnSceneLoaded/Retry", e); }
            try { BossFx.LeaveScene(sceneName); }
            catch (Exception e) { Plugin.Caught("OnSceneLoaded/BossFx", e); }
            try { Summons.LeaveScene(sceneName); }
            catch (Exception e) { Plugin.Caught("OnSceneLoaded/Summons", e); }
            try { Attacks.LeaveScene(sceneName); }
            catch (Exception e) { Plugin.Caught("OnSceneLoaded/Attacks", e); }
            try { SummonHp.LeaveScene(sceneName); }
            catch (Exception e) { Plugin.Caught("OnSceneLoaded/SummonHp", e); }
            try { Immortal.LeaveScene(sceneName); }
            catch (Exception e) { Plugin.Caught("OnSceneLoaded/Immortal", e); }
            if (!Active) return;

            int i = BossSequence.currentSequenceSceneIndex;
            try { ApplyDifficulty(i, sceneName); }
            catch (Exception e) { Plugin.Caught("OnSceneLoaded/ApplyDifficulty", e); MarkPractice(); }
            try { ArmBossSettings(i, sceneName); }
            catch (Exception e) { Plugin.Caught("OnSceneLoaded/ArmBossSettings", e); MarkPractice(); }
        }

        /// <summary>
        /// Arms each per-boss module only when the loaded scene is the boss scene at this index;
        /// arrays are checked for null and length, falling back to 0 or null.
        /// </summary>
        private static void ArmBossSettings(int i, string sceneName)
        {
            if (i < 0 || i >= seq.Length) return;
            if (seq[i].sceneType == BossScene.SceneType.PantheonNormal) return;
            if (seq[i].sceneName != sceneName) return;
            // A practice speed marks the run before the boss is armed, and CheckBuild catches a
            // build that changed since the attempt began.
            if (SpeedMath.IsPractice(speedAt)) MarkPractice();
            CheckBuild();
            BossFx.Arm(entries[i].Boss, sceneName, phaseAt[i], fullAt[i], hpAt != null && i < hpAt.Length ? hpAt[i] : 0);
            Summons.Arm(entries[i].Boss, sceneName, sumAt != null && i < sumAt.Length ? sumAt[i] : null,
                chAt != null && i < chAt.Length ? chAt[i] : null);
            Attacks.Arm(entries[i].Boss, sceneName, atkAt != null && i < atkAt.Length ? atkAt[i] : 0);
            SummonHp.Arm(entries[i].Boss, sceneName, shpAt != null && i < shpAt.Length ? shpAt[i] : null);
            Immortal.Arm(entries[i].Boss, sceneName, ImmortalAt(i),
                hpAt != null && i < hpAt.Length ? hpAt[i] : 0,
                shpAt != null && i < shpAt.Length ? shpAt[i] : null);
        }

        /// <summary>
        /// False for a null array or an index out of range, so callers need no bounds check.
        /// </summary>
        internal static bool ImmortalAt(int i)
        {
            return immAt != null && i >= 0 && i < immAt.Length && immAt[i];
        }

        // Скорость в этом бою руками сменили: остаток попытки уже не «на условиях предыдущей».
        internal static void OnSpeedChanged(int percent)
        {
            // Ignored when the speed did not change; otherwise the current fight and everything
            // after it are marked, and the cached HUD text is cleared to show the new speed.
            if (!Active || run == null || percent == speedAt) return;
            speedAt = percent;
            hudLine = null;
            run.MarkFrom(run.Index);
            Plugin.Log.LogInfo("Скорость изменена посреди попытки: остаток попытки в статистику не идёт.");
            Plugin.Toast(L.T("Скорость изменена посреди попытки — остаток попытки не идёт в статистику, со следующей идёт.",
                "Speed changed in the middle of an attempt — the rest of it is not counted, the next attempt is."), 6f);
        }

        // Сборка изменилась посреди попытки: остаток её в статистику не идёт.
        private static void CheckBuild()
        {
            if (!Active || run == null) return;
            bool changed;
            // A changed variant, skills no longer applied or an exception all count as a change.
            try { changed = Build.Variant() != buildAt || !Build.SkillsApplied(); }
            catch (Exception e) { Plugin.Caught("CheckBuild", e); changed = true; }
            if (!changed) return;
            run.MarkFrom(run.Index);
            if (buildWarned) return;
            buildWarned = true;
            Plugin.Log.LogInfo("Сборка (привязки, навыки) изменилась посреди попытки: остаток попытки в статистику не идёт.");
            Plugin.Toast(L.T("Привязки или навыки изменились посреди попытки — остаток попытки не идёт в статистику, со следующей идёт.",
                "Bindings or skills changed in the middle of an attempt — the rest of it is not counted, the next attempt is."), 6f);
        }

        // Тренировка: остаток попытки в статистику не идёт.
        internal static void MarkPractice()
        {
            // Marks from the sequence's current index, not from run.Index, so it also works before
            // Tick has synced them.
            if (!Active || run == null) return;
            run.MarkPractice(BossSequence.currentSequenceSceneIndex);
        }

        /// <summary>
        /// Writes only when the difficulty differs, so the log line appears once per change.
        /// </summary>
        private static void ApplyDifficulty(int i, string sceneName)
        {
            if (i < 0 || i >= seq.Length) return;
            if (seq[i].sceneType == BossScene.SceneType.PantheonNormal) return;
            if (seq[i].sceneName != sceneName) return;
            if (BossSequence.currentDifficultMode == entries[i].Difficulty) return;
            BossSequence.currentDifficultMode = entries[i].Difficulty;
            Plugin.Log.LogInfo("Босс " + entries[i].Boss + ": сложность " + entries[i].Difficulty);
        }

        // Конец боя: до загрузки следующей сцены мы между боями.
        internal static void OnNextBoss()
        {
            if (Active) betweenBosses = true;
        }

        /// <summary>
        /// Always cancels a pending retry and scheduled restart first; when inactive, the message
        /// tells whether a retry was cancelled.
        /// </summary>
        internal static string Stop()
        {
            bool wasRetrying = Retry.Pending;
            Retry.Cancel();
            restartAt = 0f;
            if (!Active)
            {
                if (!wasRetrying) return L.T("Сегмент не идёт.", "No segment is running.");
                return L.T("Перезапуск отменён.", "Restart cancelled.");
            }
            stopRequested = true;
            stopPending = true;
            TryStop();
            // TryStop clears stopPending when it ended the segment or dropped the request, so a
            // still-pending flag means the stop is deferred.
            if (!stopPending) return L.T("Сегмент закончен.", "Segment ended.");
            return L.T("Сегмент закончится, как только Хорнет сможет уйти из комнаты.",
                "The segment will end as soon as Hornet can leave the room.");
        }

        /// <summary>
        /// Ends the sequence only when the hero is alive, in control and in a playing scene;
        /// otherwise it returns and Tick tries again. A dead hero or a sequence that is already
        /// gone drops the request.
        /// </summary>
        private static void TryStop()
        {
            if (!stopPending) return;
            if (!Active) { stopPending = false; return; }
            HeroController hero = HeroController.SilentInstance;
            GameManager gm = GameManager.SilentInstance;
            if (hero == null || gm == null) return;
            if (hero.cState.dead) { stopPending = false; return; }
            if (betweenBosses || gm.IsInSceneTransition || gm.IsGamePaused()) return;
            if (gm.GameState != GlobalEnums.GameState.PLAYING) return;
            if (hero.cState.hazardDeath || hero.cState.hazardRespawning || hero.cState.transitioning) return;
            stopPending = false;
            // The finally block resets stopping even if EndSequence throws, so later ends are
            // reported again.
            stopping = true;
            try { BossSequence.EndSequence(); }
            finally { stopping = false; }
            Plugin.Log.LogInfo("«" + presetName + "»: сегмент закончен кнопкой");
            Plugin.Toast(L.T("Сегмент закончен.", "Segment ended."), 3f);
        }

        internal static void SetAttempt(int number)
        {
            attempt = number;
            hudLine = null;
        }

        internal static void OnPlayerDead()
        {
            if (Active) heroDied = true;
        }

        /// <summary>
        /// BossFx ticks every call; Retry ticks only when no segment is held; a replaced or ended
        /// sequence triggers Forget before anything else reads the state.
        /// </summary>
        internal static void Tick()
        {
            BossFx.Tick();
            if (seq == null) { Retry.Tick(); return; }
            if (BossSequence.bossSequence != seq) { Forget(); return; }
            if (stopPending) TryStop();

            if (run == null) return;
            int i = BossSequence.currentSequenceSceneIndex;
            // Keeps the RunLog's current index in step with the sequence as bosses advance.
            if (i != run.Index) run.Moved(i);
            int hits = BossSequence.hitCounter;
            // Any change in the hit counter is recorded, and in hitless mode only the first hit
            // schedules a restart, because restartAt is set only from zero.
            if (hits != run.TotalHits)
            {
                run.Hits(hits);
                if (Plugin.Hitless && restartAt == 0f) restartAt = Time.unscaledTime + RestartDelay;
            }
            if (restartAt > 0f && Time.unscaledTime >= restartAt) TryRestart();
        }

        // Сегмент больше не идёт: чистим состояние; при смерти Хорнет попытка провалена.
        private static void Forget()
        {
            BossFx.Restore();
            SummonHp.Restore();
            Immortal.Disarm();
            if (run != null && heroDied)
            {
                run.Died();
                Stats.Save();
                if (Plugin.RestartsOnDeath && lastPreset != null && !stopRequested)
                    Retry.Schedule(lastPreset, attempt);
            }
            stopPending = false;
            seq = null;
            entries = null;
            phaseAt = null;
            fullAt = null;
            sumAt = null;
            chAt = null;
            hpAt = null;
            shpAt = null;
            immAt = null;
            run = null;
            hudLine = null;
            restartAt = 0f;
            speedAt = SpeedMath.Normal;
            buildAt = "";
            GameSpeed.Set(Plugin.SpeedPercent);
        }

        // Попытка без урона: сегмент заново с первого босса.
        private static void TryRestart()
        {
            // Cancels when the hero died or hitless mode was turned off; a dead hero found here is
            // left to the death path.
            if (heroDied || !Plugin.Hitless) { restartAt = 0f; return; }
            HeroController hero = HeroController.SilentInstance;
            GameManager gm = GameManager.SilentInstance;
            if (hero == null || gm == null) return;

            if (hero.cState.dead)
            {
                heroDied = true;     // сброс придёт чуть позже с настоящей смертью
                restartAt = 0f;
                return;
            }
            if (betweenBosses || gm.IsInSceneTransition || gm.IsGamePaused()) return;
            if (hero.cState.hazardDeath || hero.cState.hazardRespawning || hero.cState.transitioning) return;

            // Rest slots are logged as "RestScene" instead of a boss name.
            string boss = entries[run.Index].IsRest ? "RestScene" : entries[run.Index].Boss;
            // The current RunLog is closed as dropped and saved before BeginAttempt replaces it.
            run.Dropped();
            Stats.Save();
            attempt++;
            Plugin.Log.LogInfo("«" + presetName + "»: удар на " + boss + " — сегмент заново, попытка " + attempt.ToString());
            Plugin.Toast(L.T("Удар — сегмент заново · попытка ", "Hit — restarting · attempt ") + attempt.ToString(), 3f);

            // Refills health and tools so the new attempt starts from full.
            hero.MaxHealth();
            ToolItemManager.TryReplenishTools(true, ToolItemManager.ReplenishMethod.Swap);
            hudLine = null;
            BeginAttempt();
            // Restarts at the first entry's difficulty and reuses the exit gate the sequence
            // already holds.
            BossSequence.SetSequence(seq, BossSequence.backEntry, BossSequence.backScene,
                BossSequence.SequenceType.BOSS_PANTHEON, entries[0].Difficulty, "", true);
        }

        /// <summary>
        /// Reports a clear only for an active segment the hero finished alive, not for a button
        /// stop.
        /// </summary>
        internal static void OnEndSequence()
        {
            if (stopping || !Active || BossSequence.isHeroDead || run == null) return;
            // Takes the final hit counter, which Tick may not have seen yet.
            run.Hits(BossSequence.hitCounter);
            int total = run.TotalHits;
            // Example: 3 hits gives "hits taken: 3" plus the breakdown of at most four bosses.
            string text = total == 0
                ? L.T("Сегмент пройден без урона!", "Segment cleared hitless!")
                : L.T("Сегмент пройден · получено ударов: ", "Segment cleared · hits taken: ") + total.ToString()
                    + " (" + run.Breakdown(EntryNames(), BreakdownLimit) + ")";
            if (attempt > 1) text += L.T(" · попытка ", " · attempt ") + attempt.ToString();
            if (run.Practice) text += L.T(" · тренировка, без статистики", " · practice, not counted");
            run.Cleared();
            Stats.Save();
            Plugin.Log.LogInfo("«" + presetName + "»: " + text);
            Plugin.Toast("«" + presetName + "» — " + text, 8f);
        }

        /// <summary>
        /// Display names in entry order, matching the indices the RunLog uses for its breakdown.
        /// </summary>
        private static string[] EntryNames()
        {
            var names = new string[entries.Count];
            for (int i = 0; i < names.Length; i++) names[i] = Display(entries[i].Boss);
            return names;
        }

        // Строка на экране: текущий бой, номер попытки.
        internal static string HudLine()
        {
            // Returns null when inactive or the index is out of range; otherwise reuses the cache
            // unless index, hits, language, restart mode or attempt changed.
            if (!Active) return null;
            int i = BossSequence.currentSequenceSceneIndex;
            if (i < 0 || i >= seq.Length) return null;
            int hits = BossSequence.hitCounter;
            bool ru = L.IsRu;
            int mode = Plugin.RestartModeNow;
            if (hudLine != null && i == hudIndex && hits == hudHits && ru == hudRu && mode == hudMode && attempt == hudAttempt) return hudLine;
            hudIndex = i; hudHits = hits; hudRu = ru; hudMode = mode; hudAttempt = attempt;
            // Counts boss fights only. With [A, bench, B], index 1 gives 1/2 and index 2 gives
            // 2/2.
            int total = 0, done = 0;
            for (int k = 0; k < seq.Length; k++)
            {
                if (seq[k].sceneType == BossScene.SceneType.PantheonNormal) continue;
                total++; if (k <= i) done++;
            }
            string what = seq[i].sceneType == BossScene.SceneType.PantheonNormal
                ? Display("RestScene")
                : Display(entries[i].Boss) + " · " + entries[i].Difficulty
                  + (ImmortalAt(i) ? " · " + L.T("бессмертие", "immortal") : "")
                  + (SpeedMath.Changes(speedAt) ? " · " + L.T("скорость ", "speed ") + speedAt.ToString() + "%" : "")
                  + BuildMath.Suffix(buildAt);
            // Hitless shows only the attempt, since any hit restarts; on-death shows hits and
            // attempt; any other mode shows hits only.
            string state = mode == RestartMode.Hitless ? L.T("без урона · попытка ", "hitless · attempt ") + attempt.ToString()
                : mode == RestartMode.OnDeath ? L.T("ударов: ", "hits: ") + hits.ToString()
                  + L.T(" · попытка ", " · attempt ") + attempt.ToString()
                : L.T("ударов: ", "hits: ") + hits.ToString();
            hudLine = presetName + " · " + done.ToString() + "/" + total.ToString()
                + " · " + what + " · " + state;
            return hudLine;
        }
    }

    // ------------------------------------------------------------------ ловушки

    internal static class Patches
    {
        /// <summary>
        /// Runs before the game starts the transition, so the next boss's difficulty is in place
        /// when its scene loads.
        /// </summary>
        [HarmonyPatch(typeof(GameManager), nameof(GameManager.BeginSceneTransition))]
        [HarmonyPrefix]
        private static void BeforeSceneTransition(GameManager.SceneLoadInfo info)
        {
            try { if (info != null) Runner.OnBeginTransition(info.SceneName); }
            catch (Exception e) { Plugin.Log.LogWarning("OnBeginTransition: " + e.Message); }
        }

        /// <summary>
        /// Marks the gap between fights before the game moves on, so stops and restarts wait for
        /// the next scene.
        /// </summary>
        [HarmonyPatch(typeof(BossSequence), nameof(BossSequence.NextBoss))]
        [HarmonyPrefix]
        private static void BeforeNextBoss()
        {
            try { Runner.OnNextBoss(); }
            catch (Exception e) { Plugin.Caught("NextBoss", e); }
        }

        /// <summary>
        /// Flags the death before the game handles it, so Forget later records the attempt as
        /// failed.
        /// </summary>
        [HarmonyPatch(typeof(GameManager), nameof(GameManager.PlayerDead))]
        [HarmonyPrefix]
        private static void BeforePlayerDead()
        {
            try { Runner.OnPlayerDead(); }
            catch (Exception e) { Plugin.Caught("PlayerDead", e); }
        }

        /// <summary>
        /// Runs before the original EndSequence, so Runner still reads the sequence, hit counter
        /// and death flag as they were; exceptions are caught so the game's own method still runs.
        /// </summary>
        [HarmonyPatch(typeof(BossSequence), nameof(BossSequence.EndSequence))]
        [HarmonyPrefix]
        private static void BeforeEndSequence()
        {
            try { Runner.OnEndSequence(); }
            catch (Exception e) { Plugin.Log.LogWarning("OnEndSequence: " + e.Message); }
        }
    }
}
