/*
 * Applies per-boss summon limits and summon-chance percentages by rewriting the "Control"
 * PlayMaker FSM of one boss at a time. Arm stores the requested limits and chances and opens a
 * five-minute search window. Tick is meant to be called repeatedly: it scans every PlayMakerFSM in
 * the armed scene, hands each matching one to the patcher chosen by the boss name, and remembers
 * patched instance IDs so no FSM is rewritten twice. The patchers edit action parameters, disable
 * or replace actions, and redirect transitions. They also insert custom FsmStateAction classes
 * (BroodLog, BeastCall, CrowPrepare, CrowCall) that then run inside the boss FSM. All state is
 * static and shared, and Disarm resets it when the runner stops, the scene changes, the window
 * closes or a scan throws.
 */
using System;
using System.Collections.Generic;
using GodsOfPharloom.Api;
using GodsOfPharloom.Controllers;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Encore
{
    // Лимиты и шансы призывов боссов (Broodmother, Moss Mother Weave_03, Beast Fly,
    // Crawfather). Патч встаёт поверх FSM «Control» найденного босса; бой при этом
    // помечается как тренировка и не идёт в статистику.

    internal static class Summons
    {
        // ---------------------------------------------------------- жизненный цикл

        private const float FindEvery = 0.2f;
        /// <summary>
        /// Scan interval used once every expected FSM has been patched; until then the faster
        /// FindEvery interval applies.
        /// </summary>
        private const float SlowFindEvery = 1.5f;
        /// <summary>
        /// Length of the search window in unscaled seconds; after it, Tick disarms whether or not
        /// anything was patched.
        /// </summary>
        private const float WindowSec = 300f;
        private const string ControlFsm = "Control";

        /// <summary>
        /// Limits used when only chances are active. A -1 in a slot means "no limit", and each
        /// patcher checks for -1 before changing anything.
        /// </summary>
        private static readonly int[] NoLimits = { -1, -1 };

        /// <summary>
        /// True between a successful Arm and the next Disarm; Tick returns at once while it is
        /// false.
        /// </summary>
        private static bool armed;
        private static string boss;
        private static string scene;
        private static int[] limits;
        /// <summary>
        /// Never null after Arm: slots with no requested chance hold -1, so the patchers can index
        /// it directly.
        /// </summary>
        private static int[] chance;
        private static int found;
        /// <summary>
        /// Number of FSMs that must be patched before scanning slows down; the Moss Mother Weave_03
        /// variant expects two, every other boss one.
        /// </summary>
        private static int expected;
        private static float nextFind;
        /// <summary>
        /// Unscaled time at which the search window closes.
        /// </summary>
        private static float until;
        /// <summary>
        /// Instance IDs of FSMs already patched during this arming, so repeated scans skip them;
        /// cleared by Disarm.
        /// </summary>
        private static readonly HashSet<int> patched = new HashSet<int>();

        /// <summary>
        /// Starts a new arming. Earlier state is always dropped first, and nothing is armed unless
        /// the limits or the chances apply to this boss, so an empty request leaves the module
        /// idle.
        /// </summary>
        internal static void Arm(string bossName, string sceneName, int[] limit, int[] chanceValues)
        {
            Disarm();
            // Limits count only if at least one slot is set and SummonData knows the boss; chances
            // likewise need a set value and a boss that supports them.
            bool hasLimits = SummonData.Any(limit) && SummonData.Count(bossName) > 0;
            bool hasChance = SummonData.AnyChance(chanceValues) && SummonData.HasChance(bossName);
            if (!hasLimits && !hasChance)
                return;

            armed = true;
            boss = bossName;
            scene = sceneName;
            // When only chances apply, the shared NoLimits array is used, so patchers see -1 in
            // each limit slot.
            limits = hasLimits ? limit : NoLimits;
            chance = hasChance ? chanceValues : null;
            // With no chances, a fresh array sized by SummonData.ChanceSlots and filled with -1 is
            // built, so each chance slot reads as unset.
            if (chance == null)
            {
                chance = new int[SummonData.ChanceSlots];
                for (int i = 0; i < chance.Length; i++) chance[i] = -1;
            }
            found = 0;
            // Моховая мать в Weave_03 — два FSM, остальные боссы — по одному.
            expected = bossName == "Broodmother" ? 1
                : bossName == "Moss Mother (Weave_03)" ? 2
                : 1;
            // Zero makes the first Tick scan immediately.
            nextFind = 0.0f;
            // Unscaled time keeps the window and the intervals running while the game's time scale
            // is changed.
            until = Time.unscaledTime + WindowSec;
            // The fight is marked as practice as soon as anything is armed, before any FSM has
            // been found.
            Runner.MarkPractice();
            string what = (hasLimits ? "лимиты призывов — " + SummonData.Describe(bossName, limit) : "")
                + (hasLimits && hasChance ? "; " : "")
                + (hasChance ? "шансы призывов — " + SummonData.DescribeChance(bossName, chanceValues) : "");
            Plugin.Log.LogInfo("Босс " + bossName + ": " + what + " (бой не идёт в статистику).");
        }

        /// <summary>
        /// Clears every field and the patched-ID set. Changes already written into FSMs are not
        /// undone here.
        /// </summary>
        internal static void Disarm()
        {
            armed = false;
            boss = null;
            scene = null;
            limits = null;
            chance = null;
            found = 0;
            patched.Clear();
        }

        /// <summary>
        /// Disarms only when Rooms.Same says the new scene differs from the armed one; a scene it
        /// matches keeps the arming.
        /// </summary>
        internal static void LeaveScene(string newScene)
        {
            if (armed && !Rooms.Same(newScene, scene))
                Disarm();
        }

        // ---------------------------------------------------------- поиск FSM

        internal static void Tick()
        {
            // The order of checks matters. An inactive runner disarms at once. The interval gate
            // limits how often FindObjectsByType runs. The window check comes after nextFind has
            // been advanced.
            if (!armed)
                return;
            if (!Runner.Active)
            {
                Disarm();
                return;
            }
            float now = Time.unscaledTime;
            if (now < nextFind)
                return;
            // Example: while found is 0 and expected is 1, the next scan is 0.2 s away; after the
            // first successful patch it becomes 1.5 s.
            nextFind = now + (found >= expected ? SlowFindEvery : FindEvery);
            // Scanning goes on at the slower rate after all expected FSMs are found, until the
            // window closes. A warning is logged only if nothing at all was patched.
            if (now > until)
            {
                if (found == 0)
                    Plugin.Log.LogWarning("Босс " + boss + ": лимит или шанс призыва не применён — нужный FSM не нашёлся.");
                Disarm();
                return;
            }

            try
            {
                // Inactive objects are included so a boss whose object is still disabled can be
                // patched before it appears.
                PlayMakerFSM[] all = Object.FindObjectsByType<PlayMakerFSM>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                foreach (PlayMakerFSM f in all)
                {
                    // Destroyed components and FSMs without a state list are skipped.
                    if (f == null || f.Fsm == null || f.FsmStates == null)
                        continue;
                    if (f.FsmName != "Control")
                        continue;
                    // Only FSMs in the armed scene, by Rooms.Same, are considered, even when other
                    // scenes are loaded.
                    if (!Rooms.Same(f.gameObject.scene.name, scene))
                        continue;
                    int id = f.GetInstanceID();
                    if (patched.Contains(id))
                        continue;

                    // The patcher is chosen by the armed boss name and gated by the object name.
                    // Moss Mother is the fallback for any other boss whose object name starts with
                    // MossPrefix. A patcher that returns false leaves the FSM unmarked, so it is
                    // tried again on the next scan.
                    bool done = false;
                    if (boss == "Broodmother")
                        done = f.gameObject.name == BroodObject && PatchBrood(f);
                    else if (IsBeast(boss))
                        done = f.gameObject.name == BeastObject && PatchBeast(f);
                    else if (boss == CrowObject)
                        done = f.gameObject.name == CrowObject && PatchCrow(f);
                    else if (f.gameObject.name.StartsWith(MossPrefix))
                        done = PatchMoss(f);
                    // Only a true result records the ID and counts toward expected.
                    if (done)
                    {
                        patched.Add(id);
                        found++;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Босс " + boss + ": лимит или шанс призыва не применён: " + e.Message);
                Disarm();
            }
        }

        // ================================================================ Мать рода

        private const string BroodObject = "Slab Fly Broodmother";
        private const int FlyPool = 4;

        // Проверка «Free Flies» сравнивается с `размер пула - лимит`; при лимите меньше
        // пула двойное вылупление («Double Hatch») выключается.
        private static bool PatchBrood(PlayMakerFSM f)
        {
            // limits[0] is the most flies alive at once. At -1 nothing is changed, but the FSM is
            // still reported as patched so it is not revisited.
            int cap = limits[0];
            if (cap == -1)
                return true;

            // Without the "Hatch Antic" state this is not the expected FSM yet; returning false
            // retries it on a later scan.
            if (f.Fsm.GetState("Hatch Antic") == null)
                return false;

            int size = BroodPool(f);

            int changed = 0;
            foreach (FsmState st in f.FsmStates)
            {
                if (st == null || st.Actions == null)
                    continue;
                foreach (FsmStateAction a in st.Actions)
                {
                    IntTestToBool t = a as IntTestToBool;
                    if (t != null && t.int1 != null && t.int2 != null && t.int1.Name == "Free Flies")
                    {
                        // The threshold becomes pool size minus cap. Example: pool 4 with cap 1
                        // gives 3, cap 4 gives 0, and cap 0 gives 4.
                        t.int2.Value = size - cap;
                        changed++;
                    }
                }
            }

            int noDouble = 0;
            // Double hatch is switched off only when the cap is below the pool size; with the cap
            // equal to the pool it stays enabled.
            if (cap < size)
            {
                foreach (FsmState st in f.FsmStates)
                {
                    if (st == null || st.Actions == null)
                        continue;
                    foreach (FsmStateAction a in st.Actions)
                    {
                        RandomBool r = a as RandomBool;
                        if (r != null && r.storeResult != null && r.storeResult.Name == "Double Hatch")
                        {
                            r.Enabled = false;
                            noDouble++;
                        }
                    }
                }
            }

            // Журнал каждого вылупления — первым действием «Hatch Antic».
            FsmState hatch = f.Fsm.GetState("Hatch Antic");
            // The logger is prepended so it runs on entry to "Hatch Antic" before that state's own
            // actions. Patched IDs block a second call, so it is added once per FSM.
            BroodLog b = new BroodLog();
            b.Pm = f;
            b.Pool = size;
            b.Cap = cap;

            List<FsmStateAction> after = new List<FsmStateAction>();
            after.Add(b);
            after.AddRange(hatch.Actions);
            hatch.Actions = after.ToArray();

            Plugin.Log.LogInfo("Босс " + boss + ": мух одновременно не больше " + SummonData.LimitText(cap)
                + " (пул " + size + ", проверок «Free Flies»: " + changed
                + ", двойное вылупление выключено: " + noDouble + ").");
            // The FSM still counts as patched when no check was found, so this warning is the only
            // trace of a limit that did not take.
            if (changed == 0)
                Plugin.Log.LogWarning("Босс " + boss + ": в FSM не нашлось проверки «Free Flies» — лимит мух не сработает.");
            return true;
        }

        // Размер пула — дочерние объекты «Spawner Flies», не меньше 4.
        private static int BroodPool(PlayMakerFSM f)
        {
            int size = 0;
            try
            {
                // The fly pool is the object held in the FSM's "Spawner Flies" game-object
                // variable; a failure while reading it leaves size at 0.
                FsmGameObject s = f.FsmVariables.FindFsmGameObject("Spawner Flies");
                if (s != null && s.Value != null)
                    size = s.Value.transform.childCount;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Матерь рода: пул мух не посчитан: " + e.Message);
            }
            // Example: 3 children or a missing variable give 4; 6 children give 6.
            return Mathf.Max(size, FlyPool);
        }

        // =============================================================== Зверомуха

        private const string BeastObject = "Bone Flyer Giant";
        /// <summary>
        /// Name used to find the summon pool in the scene when "Roar Pos" does not point at it.
        /// </summary>
        private const string PoolObject = "Summon Enemies";
        private const string CagesObject = "Summon Cages";
        /// <summary>
        /// Upper bound on how many pooled enemies one BeastCall sends.
        /// </summary>
        private const int BeastPerCall = 2;

        /// <summary>
        /// Matches any boss name starting with "Savage Beastfly", so several variants share one
        /// patcher.
        /// </summary>
        private static bool IsBeast(string name)
        {
            return name != null && name.StartsWith("Savage Beastfly");
        }

        // Пул «Summon Enemies» дополняется копиями до лимита, «Enemy Remaining Max»
        // ставится по лимиту, а призыв в «Single»/«Single R» заменяется своим действием.
        private static bool PatchBeast(PlayMakerFSM f)
        {
            // limits[0] is the most pooled enemies alive at once, or -1 for no limit.
            int cap = limits[0];
            FsmState roar = f.Fsm.GetState("Roar Pos");
            FsmState pick = f.Fsm.GetState("Summon Type");
            if (roar == null || pick == null)
                return false;

            // The roar chance is applied before the cap checks, so it takes effect even when no
            // limit is set.
            if (chance[0] != -1)
            {
                int n = SetShare(f, "Choice", "ROAR", chance[0]);
                Plugin.Log.LogInfo("Босс " + boss + ": шанс рёва " + chance[0] + "% (выборов атаки изменено: " + n + ").");
                if (n == 0)
                    Plugin.Log.LogWarning("Босс " + boss + ": в «Choice» не нашёлся выбор с событием ROAR — шанс рёва может не сработать.");
            }
            if (cap == -1)
                return true;

            // A missing pool still returns true. The roar chance, if any, is already applied, and
            // the FSM is not rescanned.
            GameObject pool = BeastPool(f, roar);
            if (pool == null)
            {
                Plugin.Log.LogWarning("Босс " + boss + ": пул «Summon Enemies» не найден — лимит врагов не применён.");
                return true;
            }

            int size = pool.transform.childCount;
            // Дорисовываем пул до лимита копиями детей.
            int added = 0;
            // Copies are made only when the pool has children to copy and the cap exceeds them.
            // Example: 2 children and cap 5 give copies of children 0, 1 and 0, in that order.
            if (size > 0 && cap > size)
            {
                List<GameObject> kin = new List<GameObject>();
                for (int i = 0; i < size; i++)
                    kin.Add(pool.transform.GetChild(i).gameObject);
                for (int i = 0; i < cap - size; i++)
                {
                    try
                    {
                        GameObject src = kin[i % kin.Count];
                        GameObject copy = Object.Instantiate(src, pool.transform);
                        copy.name = src.name + " (extra " + (i + 1) + ")";
                        added++;
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Босс " + boss + ": копия врага не создалась: " + e.Message);
                    }
                }
                // Size is re-read so that failed copies are not counted.
                size = pool.transform.childCount;
            }

            // Example: pool 4 with cap 2 gives 3; pool 4 with cap 0 gives 5. A cap above the size
            // would give 0 or less, which is clamped to 1.
            int remainingMax = cap == 0 ? size + 1 : size - cap + 1;
            if (remainingMax < 1) remainingMax = 1;

            int fixedAll = 0;
            foreach (FsmState st in f.FsmStates)
            {
                if (st == null || st.Actions == null)
                    continue;
                foreach (FsmStateAction a in st.Actions)
                {
                    SetIntValue set = a as SetIntValue;
                    if (set != null && set.intVariable != null && set.intVariable.Name == "Enemy Remaining Max"
                        && set.intValue != null)
                    {
                        set.intValue.Value = remainingMax;
                        fixedAll++;
                    }
                }
            }
            // Both the SetIntValue actions and the variable itself are set, so the value holds
            // whether or not those actions run again.
            FsmInt remaining = f.FsmVariables.FindFsmInt("Enemy Remaining Max");
            if (remaining != null)
            {
                remaining.Value = remainingMax;
                fixedAll++;
            }

            // Cage targets in both "Single" and "Double" are pointed at the pool before those
            // states can be rerouted or replaced.
            int muted = RedirectCages(f, "Single", pool)
                + RedirectCages(f, "Double", pool);
            int shares = 0;
            // With a positive cap, the DOUBLE branch of both summon-type states is sent to the
            // single states. Their actions are then replaced by BeastCall, so every summon passes
            // the cap check. A cap of 0 leaves these states alone and relies on "Enemy Remaining
            // Max".
            if (cap > 0)
            {
                shares += Reroute(f, "Summon Type", "DOUBLE", "Single");
                shares += Reroute(f, "Summon Type R", "DOUBLE", "Single R");
                shares += SetBeastCall(f, "Single", pool, size, cap);
                shares += SetBeastCall(f, "Single R", pool, size, cap);
            }

            Plugin.Log.LogInfo("Босс " + boss + ": врагов одновременно не больше " + SummonData.LimitText(cap)
                + " (пул " + size + (added > 0 ? ", копий " + added : "") + ", «Enemy Remaining Max» = " + remainingMax
                + " (" + fixedAll + "), «Summon Cages» заменено: " + muted
                + ", призыв «один или два» поставлен: " + shares + ").");
            if (remaining == null)
                Plugin.Log.LogWarning("Босс " + boss + ": нет переменной «Enemy Remaining Max» — лимит врагов может не сработать.");
            return true;
        }

        /// <summary>
        /// Replaces every action of the named state with one BeastCall bound to this pool. Returns
        /// 1 on success, or 0 when the state does not exist.
        /// </summary>
        private static int SetBeastCall(PlayMakerFSM f, string state, GameObject pool, int size, int cap)
        {
            FsmState call = f.Fsm.GetState(state);
            if (call == null)
                return 0;
            BeastCall beastCall = new BeastCall();
            beastCall.Pool = pool;
            beastCall.Size = size;
            beastCall.Cap = cap;
            // The replacement drops all of the state's original actions, including any that sent
            // events or set variables.
            call.Actions = new FsmStateAction[] { beastCall };
            return 1;
        }

        // Пул «Summon Enemies» — из GetChildCount состояния «Roar Pos», иначе по имени в сцене.
        private static GameObject BeastPool(PlayMakerFSM f, FsmState roar)
        {
            // Takes the first GetChildCount in "Roar Pos" whose target game-object variable holds
            // a value.
            foreach (FsmStateAction a in roar.Actions)
            {
                GetChildCount gc = a as GetChildCount;
                if (gc != null && gc.gameObject != null && gc.gameObject.GameObject != null)
                {
                    GameObject obj = gc.gameObject.GameObject.Value;
                    if (obj != null)
                        return obj;
                }
            }
            // Fallback: any transform named PoolObject in the boss's own scene, inactive ones
            // included; the first match wins.
            Transform[] all = Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (Transform t in all)
            {
                if (t != null && t.name == PoolObject && t.gameObject.scene == f.gameObject.scene)
                    return t.gameObject;
            }
            return null;
        }

        // GetRandomChild и SendEventByName, указывающие на «Summon Cages», перенаправляются на пул.
        private static int RedirectCages(PlayMakerFSM f, string state, GameObject pool)
        {
            FsmState st = f.Fsm.GetState(state);
            if (st == null || st.Actions == null)
                return 0;
            int changed = 0;
            foreach (FsmStateAction a in st.Actions)
            {
                FsmOwnerDefault target = null;
                GetRandomChild r = a as GetRandomChild;
                if (r != null)
                    target = r.gameObject;
                // For a SendEventByName, its event target is used. Only targets that currently
                // name CagesObject are changed.
                SendEventByName s = a as SendEventByName;
                if (s != null && s.eventTarget != null)
                    target = s.eventTarget.gameObject;
                if (target != null && target.GameObject != null)
                {
                    GameObject obj = target.GameObject.Value;
                    if (obj == null || obj.name != CagesObject)
                        continue;
                    target.GameObject.Value = pool;
                    changed++;
                }
            }
            return changed;
        }

        /// <summary>
        /// Points every transition of `state` that fires `ev` at the state `to` and returns how
        /// many were changed; returns 0 if either state is missing.
        /// </summary>
        private static int Reroute(PlayMakerFSM f, string state, string ev, string to)
        {
            FsmState from = f.Fsm.GetState(state);
            FsmState dest = f.Fsm.GetState(to);
            if (from == null || dest == null || from.Transitions == null) 
                return 0;
            int sent = 0;
            foreach (FsmTransition t in from.Transitions)
            {
                if (t.EventName != ev) 
                    continue;
                // Both the name and the state reference are set, so the transition resolves to the
                // new state either way.
                t.ToState = dest.Name;
                t.ToFsmState = dest;
                sent++;
            }
            return sent;
        }

        // =============================================================== случайные выборы

        private static bool RandomParts(FsmStateAction a, out FsmEvent[] events, out FsmFloat[] weights,
            out FsmInt[] eventMax, out FsmInt[] missedMax)
        {
            // Reads the event list, weights and repeat caps from any of the three supported
            // random-event actions. The outputs stay null when the action is of another type.
            events = null;
            weights = null;
            eventMax = null;
            missedMax = null;
            SendRandomEventV4 v4 = a as SendRandomEventV4;
            if (v4 != null)
            {
                events = v4.events;
                weights = v4.weights;
                eventMax = v4.eventMax;
                missedMax = v4.missedMax;
                return true;
            }
            SendRandomEventV3ActiveBool v3 = a as SendRandomEventV3ActiveBool;
            if (v3 != null)
            {
                events = v3.events;
                weights = v3.weights;
                eventMax = v3.eventMax;
                missedMax = v3.missedMax;
                return true;
            }
            // The V2 action has no missed-count array, so missedMax stays null for it.
            SendRandomEventV2 v2 = a as SendRandomEventV2;
            if (v2 != null)
            {
                events = v2.events;
                weights = v2.weights;
                eventMax = v2.eventMax;
                return true;
            }
            return false;
        }

        // Снимает ограничения на повторы выбора.
        private static void Unlock(FsmInt[] caps)
        {
            // Null arrays and null entries are skipped. Each remaining cap is set to
            // AttackMath.Unlimited, so repeat rules do not override the new weights.
            if (caps == null)
                return;
            foreach (FsmInt l in caps)
            {
                if (l != null)
                    l.Value = AttackMath.Unlimited;
            }
        }

        /// <summary>
        /// Returns null for an out-of-range index or a missing event, so callers can compare the
        /// result with == without further checks.
        /// </summary>
        private static string EventName(FsmEvent[] events, int i)
        {
            if (events == null || i < 0 || i >= events.Length || events[i] == null)
                return null;
            return events[i].Name;
        }

        // Событию `ev` — pct%, остальным — остаток пропорционально прежним весам.
        private static int SetShare(PlayMakerFSM f, string state, string ev, int pct)
        {
            FsmState st = f.Fsm.GetState(state);
            if (st == null || st.Actions == null)
                return 0;
            int changed = 0;
            foreach (FsmStateAction a in st.Actions)
            {
                FsmEvent[] events;
                FsmFloat[] weights;
                FsmInt[] eventMax, missedMax;
                // Parts are read through Attacks.Parts. Actions that are not random-event actions,
                // or that have no events or weights, are skipped.
                if (!Attacks.Parts(a, out events, out weights, out eventMax, out missedMax) || events == null || weights == null)
                    continue;
                // If the event appears more than once, the last occurrence is used.
                int idx = -1;
                for (int i = 0; i < events.Length; i++)
                {
                    if (EventName(events, i) == ev)
                        idx = i;
                }
                if (idx < 0 || idx >= weights.Length)
                    continue;
                // rest is the old total weight of the other events; it is used to rescale them so
                // that all weights sum to 100.
                float rest = 0f;
                for (int i = 0; i < weights.Length; i++)
                {
                    if (i != idx && weights[i] != null)
                        rest += weights[i].Value;
                }
                int others = 0;
                for (int i = 0; i < weights.Length; i++)
                {
                    if (i != idx && weights[i] != null)
                        others++;
                }
                // Example: weights ROAR 1, A 1, B 2 with pct 40 give rest 3, so ROAR becomes 40, A
                // becomes 60*1/3 = 20 and B becomes 60*2/3 = 40. If the others all had weight 0,
                // they split the remainder evenly, for example 30 and 30.
                for (int i = 0; i < weights.Length; i++)
                {
                    if (weights[i] == null)
                        continue;
                    if (i == idx)
                        weights[i].Value = pct;
                    else
                        weights[i].Value = rest > 0f ? (100f - pct) * weights[i].Value / rest
                            : others > 0 ? (100f - pct) / others : 0f;
                }
                Unlock(eventMax);
                Unlock(missedMax);
                changed++;
            }
            return changed;
        }

        // Каждому событию из `names` — вес из `pct` с тем же индексом.
        private static int SetWeights(PlayMakerFSM f, string state, string[] names, int[] pct)
        {
            FsmState st = f.Fsm.GetState(state);
            if (st == null || st.Actions == null)
                return 0;
            int changed = 0;
            foreach (FsmStateAction a in st.Actions)
            {
                FsmEvent[] events;
                FsmFloat[] weights;
                FsmInt[] eventMax, missedMax;
                if (!Attacks.Parts(a, out events, out weights, out eventMax, out missedMax) || events == null || weights == null)
                    continue;
                int set = 0;
                // Each event whose name appears in `names` gets the `pct` value at the same
                // position. Events not named keep their weights, so the result need not sum to
                // 100.
                for (int i = 0; i < events.Length && i < weights.Length; i++)
                {
                    string name = EventName(events, i);
                    for (int k = 0; k < names.Length; k++)
                    {
                        if (name == names[k] && weights[i] != null)
                        {
                            weights[i].Value = pct[k];
                            set++;
                        }
                    }
                }
                // Repeat caps are lifted only in actions where at least one weight was set, and
                // only those actions are counted.
                if (set != 0)
                {
                    Unlock(eventMax);
                    Unlock(missedMax);
                    changed++;
                }
            }
            return changed;
        }

        // =============================================================== Отец раков и его свита

        private const string CrowObject = "Crawfather";
        /// <summary>
        /// State of a crow FSM when it is idle and can be summoned; a crow in any other state is
        /// treated as active.
        /// </summary>
        private const string CrowReady = "Summon Ready";
        /// <summary>
        /// Crow count the pool must reach before clones are built or "Summons Active" is recounted.
        /// </summary>
        private const int CrowVanillaPool = 4;

        /// <summary>
        /// Kind order shared by chance slots 1 to 3, CrowPerCall, and the FSM game-object variables
        /// read by Jurors.
        /// </summary>
        private static readonly string[] CrowKinds = { "Pin Wielder", "Dagger", "Tinies" };

        // Порядок видов, из которых делаются копии воронов.
        private static readonly string[] CrowCloneOrder = { "Dagger", "Pin Wielder", "Tinies" };
        /// <summary>
        /// Crows sent per call for each kind, in CrowKinds order; only Tinies come two at a time.
        /// </summary>
        private static readonly int[] CrowPerCall = { 1, 1, 2 };    // Pin, Dagger, Tinies

        /// <summary>
        /// Inserted first into "Call?". On its first entry with a full pool it clones crows so the
        /// pool can hold the cap. On every entry it rewrites "Summons Active" from the crows'
        /// actual states.
        /// </summary>
        private sealed class CrowPrepare : FsmStateAction
        {
            internal PlayMakerFSM Pm;
            internal int Cap;
            internal int[] Pct;                 // null — без %
            internal bool Pair;
            private readonly List<GameObject> clones = new List<GameObject>();
            /// <summary>
            /// built stays false until the pool reaches CrowVanillaPool crows or 20 entries have
            /// passed; after that no more clones are made.
            /// </summary>
            private bool built;
            private int tries;

            public override void OnEnter()
            {
                // Errors are logged and Finish still runs, so "Call?" goes on to its own checks.
                try { Run(); } catch (Exception e) { Plugin.Log.LogWarning("Отец раков: подготовка воронов: " + e.Message); }
                Finish();
            }

            /// <summary>
            /// With no percentages every kind is allowed; otherwise only kinds with a share above
            /// 0.
            /// </summary>
            private bool Allowed(int kind)
            {
                return Pct == null || Pct[kind] > 0;
            }

            private void Run()
            {
                if (!built)
                {
                    ++tries;
                    // After 20 entries without a full pool, building is abandoned, but the recount
                    // below still runs on each entry.
                    if (tries > 20) 
                        built = true;
                    else if (Jurors(Pm, null).Count >= CrowVanillaPool)
                    {
                        built = true;
                        // Only crows of allowed kinds are counted, since calls can land only on
                        // those.
                        int existing = 0;
                        for (int k = 0; k < CrowKinds.Length; k++)
                        {
                            if (Allowed(k)) 
                                existing += Jurors(Pm, CrowKinds[k]).Count;
                        }
                        // Without a cap nothing is cloned unless Pair needs two of a kind.
                        // Example: Pair with no cap sets want to 2, so one allowed Dagger crow
                        // gives need 1.
                        int want = Cap != -1 ? Cap : 0;
                        if (Pair && want < 2) 
                            want = 2;
                        // A need of zero or less makes the loop below do nothing.
                        int need = want - existing;
                        List<string> alive = new List<string>();
                        string[] kinds = CrowCloneOrder;
                        for (int i = 0; i < kinds.Length; ++i)
                        {
                            string name = kinds[i];
                            if (Allowed(System.Array.IndexOf(CrowKinds, name))) 
                                alive.Add(name);
                        }
                        // Clones cycle through the allowed kinds in CrowCloneOrder. Example: with
                        // Dagger and Tinies allowed, need 3 gives Dagger, Tinies, Dagger. A kind
                        // with no source crow is skipped for that slot and not retried.
                        for (int i = 0; i < need && alive.Count > 0; ++i)
                        {
                            string pick = alive[i % alive.Count];
                            try
                            {
                                List<PlayMakerFSM> from = Jurors(Pm, pick);
                                if (from.Count == 0) 
                                    continue;
                                GameObject src = from[0].gameObject;
                                // The copy is placed under the same parent as its source.
                                GameObject copy = Object.Instantiate(src, src.transform.parent);
                                copy.name = src.name + " (extra " + (i + 1) + ")";
                                clones.Add(copy);
                            }
                            catch (Exception e)
                            {
                                Plugin.Log.LogWarning("Отец раков: копия ворона (" + pick + ") не создалась: " + e.Message);
                            }
                        }
                        Plugin.Log.LogInfo("Отец раков: воронов в пуле " + Jurors(Pm, null).Count
                            + " (допустимых видов было " + existing + "), копий добавлено " + clones.Count
                            + (Cap != -1 ? ", живых одновременно не больше " + SummonData.LimitText(Cap) : "")
                            + (Pair ? ", единственный вид зовётся по два" : "") + ".");
                    }
                }

                // The counter is rewritten only once the pool is complete. Active means any crow
                // whose current state is not "Summon Ready".
                FsmInt count = Pm.FsmVariables.FindFsmInt("Summons Active");
                List<PlayMakerFSM> all = Jurors(Pm, null);
                if (count != null && all.Count >= CrowVanillaPool)
                {
                    int active = 0;
                    foreach (PlayMakerFSM j in all)
                    {
                        if (j.Fsm.ActiveStateName != CrowReady) 
                            active++;
                    }
                    count.Value = active;
                }
            }
        }

        // Заменяет «Call Type»: выбирает вид и зовёт готовых воронов в пределах лимита.
        private sealed class CrowCall : FsmStateAction
        {
            internal PlayMakerFSM Pm;
            internal int Cap;
            internal int[] Pct;
            internal bool Pair;

            /// <summary>
            /// Finish is called even when Run throws, so the state can leave through its FINISHED
            /// transition.
            /// </summary>
            public override void OnEnter()
            {
                try { Run(); } catch (Exception e) { Plugin.Log.LogWarning("Отец раков: призыв воронов: " + e.Message); }
                Finish();
            }

            private bool Allowed(int kind)
            {
                return Pct == null || Pct[kind] > 0;
            }

            // Вид — по процентам, без них — равномерно.
            private int PickKind()
            {
                // Draws a kind index using the percentages as integer weights. Without them, or
                // when they total 0, each kind is equally likely.
                if (Pct == null) 
                    return Random.Range(0, CrowKinds.Length);
                int total = 0;
                for (int k = 0; k < CrowKinds.Length; k++) 
                    total += Pct[k];
                if (total <= 0) 
                    return Random.Range(0, CrowKinds.Length);
                // Example: Pct {50, 0, 50} draws 0..99. Values below 50 return 0; the rest pass
                // kind 1 with nothing subtracted and return 2, so a 0% kind is never picked.
                int pick = Random.Range(0, total);
                for (int k = 0; k < CrowKinds.Length; k++)
                {
                    if (pick < Pct[k]) 
                        return k;
                    pick -= Pct[k];
                }
                return CrowKinds.Length - 1;
            }

            private void Run()
            {
                FsmInt count = Pm.FsmVariables.FindFsmInt("Summons Active");
                if (count == null) 
                    return;
                // `capped` is true exactly when Cap is not -1. Then room is Cap minus the
                // current count, and otherwise it is unbounded. A count above Cap makes room
                // negative, and nothing is called.
                bool capped = !(Cap == -1);
                int room = capped ? Cap - count.Value : int.MaxValue;
                // Example: Cap 4 with 3 active gives room 1, so a Tinies pick wants 2 but adds
                // only 1.
                int kind = PickKind();
                int want = Summons.CrowPerCall[kind];
                if (Pair && want < 2) 
                    want = 2;
                int add = UnityEngine.Mathf.Min(want, room);
                if (add <= 0) 
                    return;

                // Сначала готовые вороны выбранного вида, затем — других допустимых видов.
                List<PlayMakerFSM> picked = new List<PlayMakerFSM>();
                List<PlayMakerFSM> primary = Ready(Pm, CrowKinds[kind]);
                List<PlayMakerFSM> alt = new List<PlayMakerFSM>();
                // Ready crows of other allowed kinds serve as fallbacks only when a cap is set;
                // without a cap only the chosen kind is called.
                if (capped)
                {
                    for (int k = 0; k < CrowKinds.Length; k++)
                    {
                        if (k == kind || !Allowed(k)) 
                            continue;
                        foreach (PlayMakerFSM j in Ready(Pm, CrowKinds[k])) 
                            alt.Add(j);
                    }
                }
                // Each group is shuffled separately, so crows of the chosen kind always come
                // before fallbacks.
                Shuffle(primary);
                Shuffle(alt);
                picked.AddRange(primary);
                picked.AddRange(alt);

                List<string> called = new List<string>();
                foreach (PlayMakerFSM crow in picked)
                {
                    if (called.Count >= add) 
                        break;
                    crow.SendEvent("SUMMON");
                    called.Add(crow.gameObject.name);
                }
                // The counter grows by the number of crows actually sent SUMMON, which can be
                // below add when too few crows are ready.
                count.Value += called.Count;
                Plugin.Log.LogInfo("Отец раков: тип «" + CrowKinds[kind] + "», позвано " + called.Count + " из " + add
                    + " [" + string.Join(", ", called.ToArray()) + "], живых " + count.Value + (capped ? " из " + SummonData.LimitText(Cap) : "") + ".");
            }
        }

        /// <summary>
        /// Patches the crow-summoning FSM. chance[0] sets the call chance in "Call?", chance[1..3]
        /// set kind shares, and limits[0] caps crows alive at once. With only shares and no pair
        /// rule it just reweights "Call Type". Otherwise it rewrites the "Call?" checks, inserts
        /// CrowPrepare and replaces "Call Type" with CrowCall.
        /// </summary>
        private static bool PatchCrow(PlayMakerFSM f)
        {
            int cap = limits[0];
            FsmState ask = f.Fsm.GetState("Call?");
            FsmState type = f.Fsm.GetState("Call Type");
            FsmState done = f.Fsm.GetState("Call End");
            if (ask == null || type == null || done == null || ask.Actions == null) 
                return false;

            if (chance[0] != -1)
            {
                int n = SetShare(f, "Call?", "CALL", chance[0]);
                Plugin.Log.LogInfo("Босс " + boss + ": шанс зова " + chance[0] + "% (выборов изменено: " + n + ").");
                if (n == 0)
                    Plugin.Log.LogWarning("Босс " + boss + ": в «Call?» не нашёлся выбор с событием CALL — шанс зова может не сработать.");
            }

            int[] pct = null;
            // Kind shares are taken only when slot 1 is set; slots 2 and 3 are then read as they
            // are.
            if (chance[1] != -1) 
                pct = new int[]{ chance[1], chance[2], chance[3] };
            bool pair = false;
            if (pct != null)
            {
                int lastShared = -1;
                int shared = 0;
                for (int k = 0; k < pct.Length; k++)
                {
                    if (pct[k] > 0) 
                    { 
                        shared++; 
                        lastShared = k; 
                    }
                }
                // Pair is true when exactly one kind has a share and that kind normally comes
                // alone. Example: {0, 100, 0} selects Dagger, whose CrowPerCall is 1, so pair is
                // set; {0, 0, 100} selects Tinies and leaves it false.
                pair = shared == 1 && CrowPerCall[lastShared] < 2;
            }
            // Nothing else is done when there is no cap and no shares. Any path past this line has
            // pct non-null or a cap set.
            if (limits[0] == -1 && pct == null) 
                return true;
            if (limits[0] == -1 && !pair)
            {
                int sent = SetWeights(f, "Call Type", new string[] { "PIN WIELDER", "DAGGER", "TINIES" }, pct);
                Plugin.Log.LogInfo("Босс " + boss + ": типы воронов — Булавочник " + pct[0] + "%, Кинжальщик " + pct[1] + "%, Малыш " + pct[2] + "% (выборов изменено: " + sent + ").");
                if (sent == 0)
                    Plugin.Log.LogWarning("Босс " + boss + ": в «Call Type» не нашёлся выбор типа — проценты видов могут не сработать.");
                return true;
            }

            int compares = 0;
            if (limits[0] != -1)
            {
                foreach (FsmStateAction a in ask.Actions)
                {
                    IntCompare compare = a as IntCompare;
                    if (compare != null && compare.integer1 != null && compare.integer1.Name == "Summons Active"
                        && compare.integer2 != null)
                    {
                        // The "Summons Active" comparison gets the limit minus one. Example: a
                        // limit of 3 stores 2.
                        compare.integer2.Value = limits[0] - 1;
                        compares++;
                    }
                }
                Plugin.Log.LogInfo("Босс " + boss + ": воронов одновременно не больше " + SummonData.LimitText(limits[0])  + " (проверок «Summons Active»: " + compares + ").");
                if (compares == 0)
                    Plugin.Log.LogWarning("Босс " + boss + ": в «Call?» не нашлось проверки «Summons Active» — лимит воронов может не сработать.");
            }

            // Подготовка встаёт первым действием «Call?», до проверки «Summons Active».
            CrowPrepare first = new CrowPrepare();
            {
                first.Pm = f;
                first.Cap = cap;
                first.Pct = pct;
                first.Pair = pair;
            }
            List<FsmStateAction> actions = new List<FsmStateAction>();
            actions.Add(first);
            actions.AddRange(ask.Actions);
            // CrowPrepare must run before the comparison so the counter it compares against is
            // current.
            ask.Actions = actions.ToArray();

            CrowCall call = new CrowCall();
            {
                call.Pm = f;
                call.Cap = cap;
                call.Pct = pct;
                call.Pair = pair;
            }
            // All original "Call Type" actions are dropped; CrowCall does the choosing and sending
            // itself.
            type.Actions = new FsmStateAction[] { call };

            // FINISHED из «Call Type» ведёт в «Call End».
            bool routed = false;
            // CrowCall finishes at once, so FINISHED from "Call Type" must lead to "Call End". An
            // existing FINISHED transition is redirected; otherwise one is added.
            foreach (FsmTransition t in type.Transitions)
            {
                if (t.EventName != "FINISHED") 
                    continue;
                t.ToState = done.Name;
                t.ToFsmState = done;
                routed = true;
            }
            if (!routed)
            {
                FsmTransition t = new FsmTransition();
                t.FsmEvent = FsmEvent.GetFsmEvent("FINISHED");
                t.ToState = done.Name;
                t.ToFsmState = done;
                List<FsmTransition> next = new List<FsmTransition>(type.Transitions);
                next.Add(t);
                type.Transitions = next.ToArray();
            }

            if (pct != null)
            {
                Plugin.Log.LogInfo("Босс " + boss + ": типы воронов — Булавочник " + pct[0]
                    + "%, Кинжальщик " + pct[1] + "%, Малыш " + pct[2] + "%"
                    + (pair ? "; единственный вид зовётся по два" : "") + ".");
            }
            return true;
        }

        /// <summary>
        /// Fisher–Yates shuffle in place. Random.Range excludes its int upper bound, so i + 1 lets
        /// an element stay where it is.
        /// </summary>
        private static void Shuffle(List<PlayMakerFSM> list)
        {
            for (int i = list.Count - 1; i > 0; --i)
            {
                int j = Random.Range(0, i + 1);
                PlayMakerFSM t = list[i];
                list[i] = list[j];
                list[j] = t;
            }
        }

        // Вороны вида `kind` (null — всех видов): FSM со состоянием «Summon Ready».
        private static List<PlayMakerFSM> Jurors(PlayMakerFSM owner, string kind)
        {
            List<PlayMakerFSM> all = new List<PlayMakerFSM>();
            for (int k = 0; k < CrowKinds.Length; k++)
            {
                if (kind != null && CrowKinds[k] != kind) 
                    continue;
                // Each kind's crows sit under the object held in the owner FSM's game-object
                // variable of the same name; missing or empty variables are skipped.
                FsmGameObject host = owner.FsmVariables.FindFsmGameObject(CrowKinds[k]);
                if (host == null || host.Value == null) 
                    continue;
                // Inactive children are included. Any FSM on them with a "Summon Ready" state
                // counts as a crow, including one on the host itself.
                foreach (PlayMakerFSM crow in host.Value.GetComponentsInChildren<PlayMakerFSM>(true))
                {
                    if (crow == null || crow.Fsm == null) 
                        continue;
                    if (crow.Fsm.GetState(CrowReady) != null) 
                        all.Add(crow);
                }
            }
            return all;
        }

        /// <summary>
        /// Narrows Jurors to crows whose active state is "Summon Ready" at this moment.
        /// </summary>
        private static List<PlayMakerFSM> Ready(PlayMakerFSM owner, string kind)
        {
            List<PlayMakerFSM> all = Jurors(owner, kind);
            List<PlayMakerFSM> ready = new List<PlayMakerFSM>();
            foreach (PlayMakerFSM crow in all)
            {
                if (crow.Fsm.ActiveStateName == CrowReady) 
                    ready.Add(crow);
            }
            return ready;
        }

        // =============================================================== Моховая мать

        private const string MossPrefix = "Mossbone Mother";

        /// <summary>
        /// Patches one Moss Mother FSM; the Weave_03 variant has two, and each is patched on its
        /// own. Requiring both states keeps other "Control" FSMs on matching objects from being
        /// counted.
        /// </summary>
        private static bool PatchMoss(PlayMakerFSM f)
        {
            if (f.Fsm.GetState("Rock") == null || f.Fsm.GetState("Crawler") == null)
                return false;

            int crawlers = limits[0];
            int rocks = limits[1];
            int muted = 0;
            bool hasLimits = SummonData.Any(limits);
            // limits[1] caps rocks. A value of 0 silences FALL in both rock states; any other
            // value changes nothing here.
            if (rocks == 0)
            {
                muted += Mute(f, "Rock", "FALL");
                muted += Mute(f, "Rock - DB", "FALL");
            }
            // limits[0] caps crawlers. A value of 0 or 1 silences the second crawler, and 0 also
            // silences the first crawler and its "Spawned" flag; 2 or more leave both spawns
            // alone.
            if (crawlers == 0 || crawlers == 1)
                muted += Mute(f, "2nd Crawler", "SPAWN");
            if (crawlers == 0)
            {
                muted += Mute(f, "Crawler", "SPAWN");
                muted += MuteBool(f, "Crawler", "Spawned");
            }
            string name = f.gameObject.name;
            if (hasLimits)
            {
                Plugin.Log.LogInfo("Босс " + boss + " («" + name + "»): " + SummonData.Describe(boss, limits)
                    + " (действий выключено: " + muted + ").");
                if (muted == 0)
                    Plugin.Log.LogWarning("Босс " + boss + ": у «" + name + "» не нашлось нужных действий — лимит может не сработать.");
            }

            // Drop-type shares apply when chance[1] is set; chance[1] is the crawler share and
            // chance[2] the rock share.
            if (chance[1] != -1)
            {
                string[] names = new string[] { "CRAWLER", "ROCK" };
                int[] pct = new int[] { chance[1], chance[2] };
                // The "HP Half" comparison in "Drop Type" is disabled first, so high health does
                // not bypass the new weights.
                int compares = DisableCompare(f, "Drop Type", "HP Half");
                // "Drop Type" and "Drop Type 2" get the same weights, and the count is the sum for
                // both.
                int sent = SetWeights(f, "Drop Type", names, pct) + SetWeights(f, "Drop Type 2", names, pct);
                if (compares > 0)
                    Plugin.Log.LogInfo("Босс " + boss + ": правило «пока здоровья много — всегда камень» выключено (проверок: " + compares + ").");
                Plugin.Log.LogInfo("Босс " + boss + " («" + name + "»): ползуны " + chance[1] + "%, камни " + chance[2]
                    + "% (выборов изменено: " + sent + ").");
                if (sent == 0)
                    Plugin.Log.LogWarning("Босс " + boss + ": у «" + name + "» не нашлись выборы «Drop Type» — шансы могут не сработать.");
            }
            return true;
        }

        /// <summary>
        /// Disables each enabled IntCompare in the state whose second operand is the named
        /// variable; actions already disabled are not counted.
        /// </summary>
        private static int DisableCompare(PlayMakerFSM f, string state, string variable)
        {
            FsmState st = f.Fsm.GetState(state);
            if (st == null || st.Actions == null)
                return 0;
            int changed = 0;
            foreach (FsmStateAction a in st.Actions)
            {
                IntCompare compare = a as IntCompare;
                if (compare != null && compare.Enabled && compare.integer2 != null && compare.integer2.Name == variable)
                {
                    compare.Enabled = false;
                    changed++;
                }
            }
            return changed;
        }

        /// <summary>
        /// Disables enabled SendEventByName actions whose event string equals `ev`; a second call
        /// on the same state returns 0.
        /// </summary>
        private static int Mute(PlayMakerFSM f, string state, string ev)
        {
            FsmState st = f.Fsm.GetState(state);
            if (st == null || st.Actions == null)
                return 0;
            int changed = 0;
            foreach (FsmStateAction a in st.Actions)
            {
                SendEventByName s = a as SendEventByName;
                if (s != null && s.Enabled && s.sendEvent != null && s.sendEvent.Value == ev)
                {
                    s.Enabled = false;
                    changed++;
                }
            }
            return changed;
        }

        /// <summary>
        /// Disables enabled SetBoolValue actions that set the named variable to true; actions that
        /// set false keep running.
        /// </summary>
        private static int MuteBool(PlayMakerFSM f, string state, string variable)
        {
            FsmState st = f.Fsm.GetState(state);
            if (st == null || st.Actions == null)
                return 0;
            int changed = 0;
            foreach (FsmStateAction a in st.Actions)
            {
                SetBoolValue set = a as SetBoolValue;
                if (set != null && set.Enabled && set.boolVariable != null && set.boolVariable.Name == variable
                    && set.boolValue != null && set.boolValue.Value)
                {
                    set.Enabled = false;
                    changed++;
                }
            }
            return changed;
        }

        /// <summary>
        /// Logging action prepended to "Hatch Antic". It reads "Free Flies" on each entry and
        /// changes no FSM value.
        /// </summary>
        private sealed class BroodLog : FsmStateAction
        {
            internal PlayMakerFSM Pm;
            internal int Pool;
            internal int Cap;
            public override void OnEnter()
            {
                try
                {
                    FsmInt free = Pm.FsmVariables.FindFsmInt("Free Flies");
                    // -1 stands for a missing variable. The alive count is pool minus free, shown
                    // as -1 when free is unknown.
                    int left = free != null ? free.Value : -1;
                    Plugin.Log.LogInfo("Матерь рода вылупляет муху: свободных в пуле " + left
                        + " из " + Pool + " (живых " + (left >= 0 ? Pool-left : -1) + "), лимит " + SummonData.LimitText(Cap) + ".");
                }
                catch (Exception e) { Plugin.Log.LogWarning("Матерь рода: журнал вылупления: " + e.Message); }
                Finish();
            }
        }

        // Призыв зовёт от одного до двух врагов из пула, но не больше, чем позволяет лимит.
        private sealed class BeastCall : FsmStateAction
        {
            internal GameObject Pool;
            internal int Size;
            internal int Cap;

            public override void OnEnter()
            {
                try { Run(); } catch (Exception e) { Plugin.Log.LogWarning("Зверомуха: призыв врагов: " + e.Message); }
                Finish();
            }

            private void Run()
            {
                if (Pool == null)
                    return;
                // Pool children that are missing count as alive. Example: Size 4 with 2 children
                // left gives alive 2, and with Cap 3 room is 1.
                int total = Pool.transform.childCount;
                int alive = Size - total;
                int room = Cap - alive;
                // add is bounded by free children, remaining room and BeastPerCall. The example
                // above gives min(min(2, 1), 2) = 1.
                int add = Mathf.Min(Mathf.Min(total, room), BeastPerCall);
                if (add <= 0)
                    return;
                // Random.Range with ints excludes the top value, so pick is 1 or 2 when add is 2
                // and always 1 when add is 1.
                int pick = Random.Range(1, add + 1);
                List<GameObject> free = new List<GameObject>();
                for (int i = 0; i < total; i++) 
                    free.Add(Pool.transform.GetChild(i).gameObject);
                List<string> named = new List<string>();
                // Distinct children are drawn at random without replacement, and SUMMON goes to
                // every PlayMakerFSM on each. The loop stops early if children run out.
                while (named.Count < pick && free.Count > 0)
                {
                    int idx = Random.Range(0, free.Count);
                    GameObject pooled = free[idx];
                    free.RemoveAt(idx);
                    foreach (PlayMakerFSM fsm in pooled.GetComponents<PlayMakerFSM>()) 
                        fsm.SendEvent("SUMMON");
                    named.Add(pooled.name);
                }
                Plugin.Log.LogInfo("Зверомуха: призвано " + named.Count + " из " + add
                    + " возможных (свободных в пуле " + total + ", живых " + alive + ", лимит " + SummonData.LimitText(Cap) + ") ["
                    + string.Join(", ", named.ToArray()) + "].");
            }
        }
    }
}
