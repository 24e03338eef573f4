/*
 * Sets a boss's total health and second-phase threshold for a ladder phase or for a custom health
 * value. It does this in one of two ways: by rewriting the GoP per-difficulty phase health tables
 * before the fight, or by polling the live boss and editing its HealthManager and the «Control»
 * FSM's «P2 HP» variable. Arm chooses the path and arms or disarms the Phase* helpers. Table swaps
 * are recorded in saved so that Restore can write the old values back on leaving the scene or when
 * Runner stops being active. Tick must run repeatedly, and it retries a pending live adjustment
 * until it succeeds, gives up or times out.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HutongGames.PlayMaker;
using UnityEngine;

namespace Encore
{
    // Настройка здоровья босса и порога второй фазы: через переменную «P2 HP» FSM «Control»
    // или подменой таблицы здоровья фаз GoP.
    static class BossFx
    {
        /// <summary>
        /// Unscaled seconds between polling attempts in Tick; a 60 s wait at 0.15 gives at most
        /// about 400 attempts.
        /// </summary>
        const float PollEvery = 0.15f;
        const float GiveUpAfter = 60f;        // если «P2 HP» так и не появилась (нестандартный FSM) — бросаем
        const float GiveUpAfterVanilla = 300f; // для ванильной раскладки ждём дольше

        static string boss;          // ещё надо настроить этого босса (null — нечего делать / уже сделано)
        static BossDef pollDef;      // его работа (нужна поллу)
        static string scene;         // и его сцена
        static int mode;             // фаза серии (0 — вне серии)
        static bool full;            // челлендж: считается в статистике (тренировка — нет)
        static int custom;           // своё полное здоровье босса (0 — не задано)
        /// <summary>
        /// Unscaled time before which Tick skips polling; Arm sets it to 0, so the first Tick after
        /// arming tries at once.
        /// </summary>
        static float nextTry;
        /// <summary>
        /// Absolute unscaled deadline set by Arm; once it passes, Tick logs a warning and drops the
        /// pending boss.
        /// </summary>
        static float giveUpAt;
        /// <summary>
        /// Reflection handle to HealthManager's non-public initHp, looked up once on first use; if
        /// the lookup fails it stays null and only hp is changed.
        /// </summary>
        static FieldInfo initHpField;
        /// <summary>
        /// Scene the current swap was made for; LeaveScene compares against it and Restore resets
        /// it to null.
        /// </summary>
        static string tableScene;

        /// <summary>
        /// Clearing boss first means each call replaces any pending poll. A phase is a ladder phase
        /// only when PhaseLock.Find knows the boss and 1 ≤ phase ≤ def.Phases; with Phases 3, phase
        /// 0 or 4 falls outside. Custom health is normalized only when some table definition
        /// exists, otherwise it counts as 0.
        /// </summary>
        public static void Arm(string bossName, string sceneName, int phase, bool challenge, int ownHp)
        {
            boss = null;
            var def = PhaseLock.Find(bossName);
            bool inLadder = def != null && phase >= 1 && phase <= def.Phases;
            var tableDef = def ?? PhaseLock.FindHp(bossName);   // по своему здоровью — и без серии
            int own = tableDef != null ? PhaseLock.NormalizeHp(bossName, ownHp) : 0;
            // Outside the ladder all phase helpers are disarmed. Without custom health there is
            // nothing to adjust, so only tables from another scene are put back. With custom
            // health only PhaseUnravel is rearmed, with phase 0.
            if (!inLadder)
            {
                PhaseSkip.Disarm();
                PhaseKick.Disarm();
                PhaseEnd.Disarm();
                PhaseDancers.Disarm();
                PhaseFather.Disarm();
                PhaseUnravel.Disarm();
                if (own <= 0) { LeaveScene(sceneName); return; }
                PhaseUnravel.Arm(bossName, sceneName, 0);
            }
            else
            {
                // Here PhaseFather stays disarmed; ApplyTable rearms it only for the Lanterns rule
                // after a successful swap.
                PhaseFather.Disarm();
                PhaseKick.Arm(bossName, sceneName, phase);
                PhaseEnd.Arm(bossName, sceneName, phase);
                PhaseDancers.Arm(bossName, phase);
                PhaseUnravel.Arm(bossName, sceneName, phase);
                PhaseSkip.Arm(bossName, sceneName, phase);
            }
            if (own > 0) { challenge = false; }   // своё здоровье — всегда тренировка
            // tableDef is never null here. With a ladder phase def is set, and without one own
            // health > 0 needs tableDef. Rules Trobbio and Vanilla change the live boss by polling.
            // All other rules swap the GoP tables right away.
            if (tableDef.Rule == PhaseRule.Trobbio || tableDef.Rule == PhaseRule.Vanilla)
            {
                // Polled rules use no table swap, so tables left over from another scene are
                // restored before polling starts.
                LeaveScene(sceneName);
                if (!inLadder && own <= 0) { return; }
                boss = bossName;
                pollDef = tableDef;
                scene = sceneName;
                // Mode 0 stands for "outside the ladder" and is passed on with full and custom to
                // PhaseLock.Plan and DescribeHp.
                mode = inLadder ? phase : 0;
                full = challenge;
                custom = own;
                nextTry = 0f;
                // Unscaled time is used so that pausing or slow motion does not stretch the 300 s
                // or 60 s wait.
                giveUpAt = Time.unscaledTime + (tableDef.Rule == PhaseRule.Vanilla ? GiveUpAfterVanilla : GiveUpAfter);
                return;
            }
            ApplyTable(tableDef, sceneName, inLadder ? phase : 0, challenge, own);
        }

        // Уход со сцены — возвращаем таблицу.
        public static void LeaveScene(string newScene)
        {
            // Tables stay swapped while Rooms.Same reports the new scene as the one they were
            // swapped for.
            if (saved.Count > 0 && !Rooms.Same(newScene, tableScene)) { Restore(); }
        }

        // Возвращает подменённые таблицы здоровья фаз GoP.
        public static void Restore()
        {
            if (saved.Count == 0) { return; }
            try
            {
                // For each difficulty, writes back the saved value of every recorded phase and
                // then the full total.
                foreach (var set in saved)
                {
                    for (int i = 0; i < set.diffs.Length; i++)
                    {
                        for (int p = 0; p < set.oldPhases[i].Length; p++)
                        {
                            set.info.phases[p].hpDict[set.diffs[i]] = set.oldPhases[i][p];
                        }
                        set.info.hpFullDict[set.diffs[i]] = set.oldFull[i];
                    }
                }
                Plugin.Log.LogInfo("Таблица здоровья фаз GoP возвращена.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Таблица здоровья фаз GoP не возвращена: " + e.Message); }
            // The list and scene are cleared even when writing back threw, so a failed restore is
            // not attempted again.
            saved.Clear();
            tableScene = null;
        }

        // Полное здоровье босса для сложности по таблице GoP. 0 — босса нет в таблице,
        // число фаз другое или идёт настройка.
        public static int VanillaHp(string bossName, string difficulty)
        {
            // An unknown difficulty name or a null boss gives 0 without touching the cache.
            int di = Array.IndexOf(Tokens.Difficulties, difficulty);
            if (di < 0 || bossName == null) { return 0; }
            if (!vanillaHp.TryGetValue(bossName, out var row))
            {
                // While tables are swapped they hold adjusted values, so nothing is computed or
                // cached; a call after Restore fills the cache.
                if (saved.Count > 0) { return 0; }   // идёт настройка — таблица подменена
                // The row starts as all zeros and is cached that way for bosses with several keys,
                // the Vanilla rule, or a phase count that differs from TableLen. Such bosses
                // therefore keep returning 0.
                row = new int[Tokens.Difficulties.Length];
                try
                {
                    var tdef = PhaseLock.FindHp(bossName);
                    if (tdef != null && tdef.Keys.Length == 1 && tdef.Rule != PhaseRule.Vanilla
                        && EnemyHp.enemies.TryGetValue(tdef.Keys[0], out var info)
                        && info.phases != null && info.phases.Length == TableLen(tdef))
                    {
                        for (int i = 0; i < row.Length; i++)
                        {
                            var bits = new int[info.phases.Length];
                            for (int p = 0; p < bits.Length; p++) { bits[p] = info.phases[p].hpDict[Tokens.Difficulties[i]]; }
                            // PhaseLock.VanillaTotal combines the per-phase values of difficulty i
                            // according to the boss's rule.
                            row[i] = PhaseLock.VanillaTotal(tdef.Rule, bits);
                        }
                    }
                }
                catch (Exception) { row = new int[Tokens.Difficulties.Length]; }
                vanillaHp[bossName] = row;
            }
            return row[di];
        }

        /// <summary>
        /// Expected GoP phase count: TableLen when it is positive, otherwise Phases. For example,
        /// TableLen 0 with Phases 3 gives 3.
        /// </summary>
        static int TableLen(BossDef def)
        {
            return def.TableLen > 0 ? def.TableLen : def.Phases;
        }

        // Подмена таблиц здоровья фаз GoP по правилу босса.
        static void ApplyTable(BossDef def, string sceneName, int phase, bool challenge, int ownHp)
        {
            // Restoring first means plans are computed from unmodified values and saved holds just
            // one generation of originals.
            Restore();
            try
            {
                // The first pass plans every key and difficulty without touching GoP, and any
                // early return leaves the tables as they were. Only the second pass writes.
                var sets = new List<Saved>();
                foreach (var key in def.Keys)
                {
                    if (!EnemyHp.enemies.TryGetValue(key, out var info) || info.phases == null
                        || info.phases.Length != TableLen(def))
                    {
                        Plugin.Log.LogWarning("Босс " + def.Boss + ": GoP не знает здоровья его фаз (" + key + ") — настройку не применяю.");
                        return;
                    }
                    var set = new Saved();
                    set.info = info;
                    // Difficulties come from the hpFullDict keys; a phase hpDict lacking one of
                    // them throws, and that is caught below.
                    set.diffs = new List<string>(info.hpFullDict.Keys).ToArray();
                    set.oldPhases = new int[set.diffs.Length][];
                    set.newPhases = new int[set.diffs.Length][];
                    set.oldFull = new int[set.diffs.Length];
                    set.newFull = new int[set.diffs.Length];
                    for (int i = 0; i < set.diffs.Length; i++)
                    {
                        // The check above makes TableLen equal info.phases.Length, so indexing
                        // phases by p stays in range.
                        var olds = new int[TableLen(def)];
                        for (int p = 0; p < olds.Length; p++) { olds[p] = info.phases[p].hpDict[set.diffs[i]]; }
                        if (!PhaseLock.TablePlan(def.Rule, phase, challenge, ownHp, olds,
                                out var news, out var newFull))
                        {
                            Plugin.Log.LogWarning("Босс " + def.Boss + ": здоровье фаз в GoP не подходит для настройки"
                                + (ownHp > 0 ? " (своё здоровье " + ownHp + ", слишком мало для стольких фаз?)" : "")
                                + " — не применяю.");
                            return;
                        }
                        set.oldPhases[i] = olds;
                        set.newPhases[i] = news;
                        set.oldFull[i] = info.hpFullDict[set.diffs[i]];
                        set.newFull[i] = newFull;
                    }
                    sets.Add(set);
                }
                foreach (var set in sets)
                {
                    for (int i = 0; i < set.diffs.Length; i++)
                    {
                        for (int p = 0; p < set.newPhases[i].Length; p++)
                        {
                            set.info.phases[p].hpDict[set.diffs[i]] = set.newPhases[i][p];
                        }
                        set.info.hpFullDict[set.diffs[i]] = set.newFull[i];
                    }
                    // A set is added to saved only after it has been written, so Restore undoes
                    // what was actually changed.
                    saved.Add(set);
                }
                tableScene = sceneName;
                int hp = 0;
                string curDiff = Gods_Of_Pharloom.BossSequence.currentDifficultMode;
                // Reported health comes from the first key at the current GoP difficulty and stays
                // 0 if that difficulty is missing.
                var main = sets[0];
                for (int i = 0; i < main.diffs.Length; i++)
                {
                    if (main.diffs[i] == curDiff) { hp = main.newFull[i]; }
                }
                // For Lanterns, PhaseFather receives the old and new phase values of the current
                // difficulty; if that difficulty is missing it is not armed.
                if (def.Rule == PhaseRule.Lanterns)
                {
                    int ci = Array.IndexOf(main.diffs, curDiff);
                    if (ci >= 0)
                    {
                        PhaseFather.Arm(def.Boss, sceneName, phase, main.oldPhases[ci], main.newPhases[ci]);
                    }
                }
                if (!challenge) { Runner.MarkPractice(); }
                string desc = PhaseLock.DescribeHp(phase, challenge, ownHp);
                Plugin.Log.LogInfo("Босс " + def.Boss + ": " + desc + " (здоровье " + hp + ", таблица фаз GoP подменена) — "
                    + (challenge ? "челлендж, считается в статистике" : "тренировка, статистика не меняется"));
                Plugin.Toast(Runner.Display(def.Boss) + ": " + desc + (challenge ? L.T(" · челлендж", " · challenge") : L.T(" · тренировка", " · practice")), 4f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Босс " + def.Boss + ": настройка не применена: " + e.Message);
                // An exception in either pass restores whatever sets had already reached saved.
                Restore();
            }
        }

        /// <summary>
        /// Swapped tables are dropped as soon as Runner is inactive. The helper ticks run on every
        /// call, while only the boss polling is throttled.
        /// </summary>
        public static void Tick()
        {
            if (saved.Count > 0 && !Runner.Active) { Restore(); }
            PhaseSkip.Tick();
            PhaseFather.Tick();
            Summons.Tick();
            Attacks.Tick();
            PhaseKick.Tick();
            PhaseEnd.Tick();
            PhaseDancers.Tick();
            PhaseUnravel.Tick();
            if (boss == null) { return; }
            float now = Time.unscaledTime;
            if (now < nextTry) { return; }
            // The next attempt time is moved forward before trying, so a failure or exception is
            // not retried on the very next frame.
            nextTry = now + PollEvery;
            if (!Runner.Active) { boss = null; return; }
            if (now > giveUpAt)
            {
                Plugin.Log.LogWarning("Босс " + boss + ": настройка (" + PhaseLock.DescribeHp(mode, full, custom) + ") не применена — босс не появился"
                    + " или не поставил здоровье вовремя.");
                boss = null;
                return;
            }
            try
            {
                // The Vanilla rule reads its threshold from the FSM, while other polled rules use
                // the GoP phase list. A result of true or an exception ends polling.
                bool done = pollDef != null && pollDef.Rule == PhaseRule.Vanilla ? TryApplyVanilla() : TryApply();
                if (done) { boss = null; }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Босс " + boss + ": настройка не применена: " + e.Message);
                boss = null;
            }
        }

        // true — что-то по боссу сделано; false — босс ещё не в том состоянии, продолжать проверку
        static bool TryApply()
        {
            // Returns false so polling continues while the boss, its Control FSM or its starting
            // health are not yet in place. Returns true once done or once the adjustment is
            // impossible.
            var bossHm = FindBoss(boss, scene);
            if (bossHm == null) { return false; }

            PlayMakerFSM control = null;
            foreach (var fsm in bossHm.GetComponents<PlayMakerFSM>())
            {
                if (fsm.FsmName == "Control") { control = fsm; break; }
            }
            if (control == null) { return false; }

            var p2Var = control.FsmVariables.FindFsmInt("P2 HP");
            if (p2Var == null)
            {
                Plugin.Log.LogWarning("Босс " + boss + ": в FSM нет переменной «P2 HP» — настройку не применяю.");
                return true;
            }

            if (!EnemyHp.enemies.TryGetValue(boss, out var info) || info.phases == null || info.phases.Length < 2)
            {
                Plugin.Log.LogWarning("Босс " + boss + ": GoP не знает здоровья его фаз — настройку не применяю.");
                return true;
            }
            var bits = new int[info.phases.Length];
            // Uses each phase's hp field, not the per-difficulty hpDict that table swaps edit.
            for (int i = 0; i < bits.Length; i++) { bits[i] = info.phases[i].hp; }
            int fullHp = info.hpFullDict[Gods_Of_Pharloom.BossSequence.currentDifficultMode];
            // босс ещё не получил здоровье из таблицы GoP — ждём
            if (bossHm.hp != fullHp || p2Var.Value != fullHp - bits[0]) { return false; }
            // A plan that fails ends polling without changing anything.
            if (!PhaseLock.Plan(mode, full, custom, bits, out int bossHp, out int p2Hp)) { return true; }

            bossHm.hp = bossHp;
            // initHp is written as well, so the HealthManager's stored starting value matches the
            // new hp.
            if (initHpField == null) { initHpField = typeof(HealthManager).GetField("initHp", BindingFlags.NonPublic | BindingFlags.Instance); }
            if (initHpField != null) { initHpField.SetValue(bossHm, bossHp); }
            p2Var.Value = p2Hp;
            // The roar is skipped only in ladder phase 2; because of && SkipRoar is not called
            // otherwise.
            bool skippedRoar = mode == 2 && SkipRoar(control);
            if (!full) { Runner.MarkPractice(); }
            string desc = PhaseLock.DescribeHp(mode, full, custom);
            Plugin.Log.LogInfo("Босс " + boss + ": " + desc + " (здоровье " + bossHp + ", порог второй фазы " + p2Hp + "" +
                (mode == 2 ? (skippedRoar ? ", рёв пропущен" : ", рёв остался") : "") + ") — "
                + (full ? "челлендж, считается в статистике" : "тренировка, статистика не меняется"));
            Plugin.Toast(Runner.Display(boss) + ": " + desc + (full ? L.T(" · челлендж", " · challenge") : L.T(" · тренировка", " · practice")), 4f);
            return true;
        }

        // Ванильная раскладка: вторая фаза начинается по порогу «P2 HP» из FSM.
        static bool TryApplyVanilla()
        {
            // The search uses pollDef.Object, not the boss name, to find the object.
            var bossHm = FindBoss(pollDef.Object, scene);
            if (bossHm == null) { return false; }

            PlayMakerFSM control = null;
            foreach (var fsm in bossHm.GetComponents<PlayMakerFSM>())
            {
                if (fsm.FsmName == "Control") { control = fsm; break; }
            }
            if (control == null) { return false; }
            var p2Var = control.FsmVariables.FindFsmInt("P2 HP");
            if (p2Var == null)
            {
                Plugin.Log.LogWarning("Босс " + boss + ": в FSM нет переменной «P2 HP» — настройку не применяю.");
                return true;
            }
            // ждём, пока FSM не выйдет из Init
            string activeState = control.Fsm.ActiveStateName;
            // Values read before the FSM leaves Init are not treated as final.
            if (string.IsNullOrEmpty(activeState) || activeState == "Init") { return false; }

            int bossHpNow = bossHm.hp;
            int p2 = p2Var.Value;
            if (p2 <= 0 || bossHpNow <= p2)   // вторая фаза уже прошла / переменная стоит не так
            {
                Plugin.Log.LogWarning("Босс " + boss + ": здоровье " + bossHpNow + " и порог второй фазы " + p2 + " не подходят — настройку не применяю.");
                return true;
            }
            // Splits the current health at the threshold: hp 900 with P2 HP 300 gives parts 600
            // and 300.
            var parts = new[] { bossHpNow - p2, p2 };
            if (!PhaseLock.Plan(mode, full, custom, parts, out int bossHp, out int p2Hp)) { return true; }

            bossHm.hp = bossHp;
            if (initHpField == null) { initHpField = typeof(HealthManager).GetField("initHp", BindingFlags.NonPublic | BindingFlags.Instance); }
            if (initHpField != null) { initHpField.SetValue(bossHm, bossHp); }
            p2Var.Value = p2Hp;
            if (!full) { Runner.MarkPractice(); }
            string desc = PhaseLock.DescribeHp(mode, full, custom);
            Plugin.Log.LogInfo("Босс " + boss + ": " + desc + " (здоровье " + bossHp + " из " + bossHpNow + ", порог второй фазы " + p2Hp + ") — "
                + (full ? "челлендж, считается в статистике" : "тренировка, статистика не меняется"));
            Plugin.Toast(Runner.Display(boss) + ": " + desc + (full ? L.T(" · челлендж", " · challenge") : L.T(" · тренировка", " · practice")), 4f);
            return true;
        }

        // Пропуск рёва перед второй фазой: флаги FSM выставляются так, будто он уже прошёл.
        static readonly string[] SecondPhaseOn = { "Phase 2", "Doing First Burst Column", "Will Burst Column" };
        static readonly string[] SecondPhaseOff = { "Doing First Attack" };

        static bool SkipRoar(PlayMakerFSM control)
        {
            var on = new FsmBool[SecondPhaseOn.Length];
            var off = new FsmBool[SecondPhaseOff.Length];
            for (int i = 0; i < on.Length; i++)
            {
                on[i] = control.FsmVariables.FindFsmBool(SecondPhaseOn[i]);
                if (on[i] == null) { return false; }
            }
            for (int i = 0; i < off.Length; i++)
            {
                off[i] = control.FsmVariables.FindFsmBool(SecondPhaseOff[i]);
                if (off[i] == null) { return false; }
            }
            foreach (var b in on) { b.Value = true; }
            foreach (var b in off) { b.Value = false; }
            return true;
        }

        /// <summary>
        /// Inactive objects are included, so the boss can be found before it is enabled. Returns
        /// the first HealthManager whose GameObject name matches exactly and whose scene Rooms.Same
        /// matches, or null. The search is unsorted, so with several matches any of them may be
        /// returned.
        /// </summary>
        internal static HealthManager FindBoss(string name, string sceneName)
        {
            foreach (var hm in UnityEngine.Object.FindObjectsByType<HealthManager>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (hm.gameObject.name != name) { continue; }
                if (Rooms.Same(hm.gameObject.scene.name, sceneName)) { return hm; }
            }
            return null;
        }

        // таблицы фаз GoP, подменённые сейчас
        static readonly List<Saved> saved = new List<Saved>();
        /// <summary>
        /// One record per GoP key. The arrays are indexed by difficulty i in parallel with diffs,
        /// and oldPhases[i][p] and newPhases[i][p] are further indexed by phase p.
        /// </summary>
        sealed class Saved { internal EnemyHp info; internal string[] diffs; internal int[][] oldPhases, newPhases; internal int[] oldFull, newFull; }
        // исходное полное здоровье босса по сложностям
        static readonly Dictionary<string, int[]> vanillaHp = new Dictionary<string, int[]>();
    }
}
