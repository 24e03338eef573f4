/*
 * Lets a player switch off chosen boss attacks by rewriting the random-choice actions in that
 * boss's PlayMaker FSM. AttackData holds a per-boss table of attacks, each tied to FSM event
 * names. It stores a player's choice as a bitmask in which a set bit means that attack is off, and
 * trims masks so that an all-off mask collapses to 0. Attacks.Arm turns a cleaned mask into a set
 * of event names, and repeated Tick calls scan for the named FSM in the armed scene and patch each
 * started instance once. Patching hands every random-event action's names and weights to
 * AttackMath.Plan, then zeroes the weights of the disabled slots and, when exactly one choice
 * survives, raises that slot's eventMax.
 */
using System;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace Encore
{
    /// <summary>
    /// One selectable attack: display text in two languages plus every FSM event name it covers;
    /// turning the attack off removes all of these events from random choices.
    /// </summary>
    sealed class AttackKind
    {
        internal string Ru, En;
        internal string[] Events;

        internal string Name { get { return L.IsRu ? Ru : En; } }
    }

    /// <summary>
    /// Where to find a boss's FSM (game object name and FSM name), plus the ordered attack list
    /// whose indices are the bit positions of the disable mask.
    /// </summary>
    sealed class AttackSpec
    {
        internal string Boss, Object, Fsm;
        internal AttackKind[] Kinds;
    }

    /// <summary>
    /// Result of AttackMath.Plan: Off flags each slot to silence, and Keep is the index of the
    /// single remaining positive-weight slot, or -1 when more than one remains.
    /// </summary>
    sealed class ChoicePlan
    {
        internal bool[] Off;
        internal int Keep = -1;
    }

    static class AttackMath
    {
        /// <summary>
        /// Never is written into missedMax for silenced slots, and Unlimited into eventMax for the
        /// sole surviving slot.
        /// </summary>
        internal const int Never = 99999;
        internal const int Unlimited = 99;

        /// <summary>
        /// Only the first min(events, weights) slots are compared. Returns null when there is
        /// nothing to change, or when cutting would leave no positive-weight choice, so the action
        /// is left untouched. Example: events A,B,C with weights 1,1,0 and off {A}: A is cut, B
        /// counts as left (live = 1), and C is ignored for its zero weight, so left = 1 and Keep =
        /// 1.
        /// </summary>
        internal static ChoicePlan Plan(string[] events, float[] weights, ICollection<string> off)
        {
            if (events == null || weights == null || off == null || off.Count == 0) return null;
            int count = events.Length < weights.Length ? events.Length : weights.Length;
            ChoicePlan plan = new ChoicePlan { Off = new bool[count] };
            int cut = 0;
            int left = 0;
            int live = -1;
            for (int i = 0; i < count; i++)
            {
                // A null event name never matches off. A cut slot is not counted as left even if
                // its weight is positive, and a zero-weight slot that is not off counts as
                // neither.
                if (events[i] != null && off.Contains(events[i])) { plan.Off[i] = true; cut++; }
                else if (weights[i] > 0f) { left++; live = i; }
            }
            // Refusing when left is 0 avoids leaving an action with every weight at zero.
            if (cut == 0 || left == 0) return null;
            plan.Keep = left == 1 ? live : -1;
            return plan;
        }
    }

    /// <summary>
    /// Bit i of a mask refers to Kinds[i] of the boss. Clean drops bits past the attack count and
    /// turns the all-off mask into 0, so 0 always means nothing is off.
    /// </summary>
    static class AttackData
    {
        internal const int Max = 20;
        static readonly AttackKind[] None = new AttackKind[0];
        /// <summary>
        /// Built once by the static initializer and keyed by the boss display name; Add overwrites
        /// any earlier entry with the same key.
        /// </summary>
        static readonly Dictionary<string, AttackSpec> specs = Build();

        static AttackKind A(string ru, string en, params string[] events)
        {
            return new AttackKind { Ru = ru, En = en, Events = events };
        }

        static void Add(Dictionary<string, AttackSpec> map, string boss, string obj, params AttackKind[] kinds)
        {
            // Every spec looks for an FSM named "Control" on the given object.
            map[boss] = new AttackSpec { Boss = boss, Object = obj, Fsm = "Control", Kinds = kinds };
        }

        /// <summary>
        /// The order of the A(...) entries inside each boss is the bit order of stored masks
        /// (Entry.At), so reordering or inserting entries changes which attack a saved bit switches
        /// off.
        /// </summary>
        static Dictionary<string, AttackSpec> Build()
        {
            Dictionary<string, AttackSpec> map = new Dictionary<string, AttackSpec>();
            Add(map, "Bell Beast", "Bone Beast",
                A("Прыжок", "Leap", "LEAP"),
                A("Рывок", "Charge", "CHARGE"),
                A("Взрыв колокола", "Bell burst", "BURST"));
            Add(map, "Lace in Deep Docks", "Lace Boss1",
                A("Серия", "Combo", "COMBO"),
                A("Рывок", "Charge", "CHARGE"),
                A("Удар J", "J slash", "J SLASH"));
            Add(map, "Fourth Chorus", "song_golem",
                A("Прицельный удар", "Aim slam", "AIM SLAM"),
                A("Взмах", "Swipe", "ANY SWIPE"),
                A("Случайный удар", "Random slam", "RANDOM SLAM"),
                A("Угольный залп", "Coal barrage", "COAL BARRAGE"));
            Add(map, "Moorwing", "Vampire Gnat",
                A("Серпы", "Flap sickle", "FLAP SICKLE"),
                A("Взмах", "Flap", "FLAP"),
                A("Рывок", "Charge", "CHARGE"),
                A("Удар", "Slash", "SLASH"),
                A("Ярость", "Rage", "RAGE"));
            Add(map, "Sister Splinter", "Splinter Queen",
                A("Удар", "Slam", "SLAM"),
                A("Рёв", "Roar", "ROAR"),
                A("Шипы", "Spikes", "SPIKES"));
            Add(map, "Widow", "Spinner Boss",
                A("Удар в погоне", "Chase slam", "CHASE SLAM"),
                A("Рывок с ударом", "Dash slash", "DASH SLASH"),
                A("Перебежка", "Scuttle", "SCUTTLE"),
                A("Выстрел нитью", "Strum shot", "STRUM SHOT"),
                A("Крик", "Scream", "SCREAM"));
            Add(map, "The Last Judge", "Last Judge",
                A("Удар", "Slam", "SLAM"),
                A("Прыжок", "Jump", "JUMP"),
                A("Рывок", "Dash", "DASH"),
                A("Топот", "Stomp", "STOMP"),
                A("Вращение", "Spin", "SPIN"),
                A("Разбег", "Charge", "CHARGE"));
            Add(map, "Broodmother", "Slab Fly Broodmother",
                A("Прыжок", "Leap", "LEAP"),
                A("Плевок", "Spit", "SPIT"),
                A("Вылупление", "Hatch", "HATCH"),
                A("Удар", "Slam", "SLAM"));
            Add(map, "Nyleth", "Flower Queen Boss",
                A("Прыжок", "Leap", "LEAP"),
                A("Шипы", "Spikes", "SPIKE SUMMON"),
                A("Выстрел", "Shoot", "SHOOT"),
                A("Пыльца", "Pollen blast", "POLLEN BLAST"));
            Add(map, "Trobbio", "Trobbio",
                A("Торнадо", "Tornado", "TORNADO"),
                A("Бомбы", "Bombs", "BOMB THROW"),
                A("Прыжок", "Jump", "JUMP"),
                A("Вспышка", "Flash", "DAZZLE FLASH"),
                A("Столбы", "Columns", "BURST COLUMNS"));
            Add(map, "Raging Conchfly", "Coral Conch Driller Giant Solo",
                A("Горизонтальный", "Horizontal", "ATTACK H"),
                A("Вертикальный", "Vertical", "ATTACK V"),
                A("Рёв", "Roar", "ROAR"),
                A("Выстрел", "Shoot", "SHOOT"),
                A("Рывок миньонов", "Minion charge", "MINION CHARGE"));
            Add(map, "Groal the Great", "Swamp Shaman",
                A("Плевок", "Spit", "SPIT"),
                A("Засасывание", "Suck", "SUCK"),
                A("Пике", "Dive", "DIVE"),
                A("Огненный шар", "Fireball", "FIREBALL"));
            Add(map, "Crust King Khann", "Coral King",
                A("Тычок", "Jab", "JAB"),
                A("Тычок сверху", "Air jab", "AIR JAB"),
                A("Апперкот", "Uppercut", "UPPERCUT"),
                A("Рёв", "Roar", "ROAR"),
                A("Крестовый удар", "Cross chop", "CROSS CHOP"),
                A("Шипы", "Spikes", "SHOOT SPIKES"));
            Add(map, "Phantom", "Phantom",
                A("Серия уколов", "Stab combo", "STAB COMBO"),
                A("Бросок в воздухе", "Air throw", "A THROW"),
                A("Бросок с земли", "Ground throw", "G THROW"),
                A("Драгун", "Dragoon", "DRAGOON"));
            Add(map, "Second Sentiel", "Song Knight",
                A("Рывок", "Dash attack", "DASH ATTACK"),
                A("Пике", "Dive slash", "DIVE SLASH"),
                A("Ветровой удар", "Wind slash", "WIND SLASH"),
                A("Крестовый удар", "Cross slash", "CROSS SLASH"),
                A("Удар вверх", "Rising slash", "RISING SLASH"));
            Add(map, "The Unravelled", "Conductor Boss",
                A("Выстрел", "Shoot", "SHOOT"),
                A("Рывок", "Charge", "CHARGE"),
                A("Град копий", "Barrage", "BARRAGE"),
                A("Рёв", "Roar", "ROAR"));
            Add(map, "First Sinner", "First Weaver",
                A("Иглы", "Pins", "PINS"),
                A("Удар", "Slash", "SLASH"),
                A("Рывок с разрезом", "Slice charge", "SLICE CHARGE"),
                A("Бомба", "Bomb", "BOMB"));
            Add(map, "Lace in the Cradle", "Lace Boss2 New",
                A("Серия", "Combo", "COMBO"),
                A("Рывок", "Charge", "CHARGE"),
                A("Удар J", "J slash", "J SLASH"));
            Add(map, "Gurr the Outcast", "Bone Hunter Trapper",
                A("Рывок", "Charge", "CHARGE"),
                A("Зарыться", "Dig in", "DIG IN"),
                A("Прыжок", "Hop", "HOP"),
                A("Шипы", "Spikes", "SPIKES"));
            Add(map, "Tormented Trobbio", "Tormented Trobbio",
                A("Торнадо", "Tornado", "TORNADO"),
                A("Бомбы", "Bombs", "BOMB THROW"),
                A("Прыжок", "Jump", "JUMP"),
                A("Вспышка", "Flash", "DAZZLE FLASH"),
                A("Столбы", "Columns", "BURST COLUMNS"));
            Add(map, "Shrine Guardian Seth", "Seth",
                A("Серия", "Slash combo", "SLASH COMBO"),
                A("Пике", "Jump dive", "JUMP DIVE"),
                A("Бросок с земли", "Ground throw", "G THROW"),
                A("Бросок в прыжке", "Jump throw", "JUMP THROW"),
                A("Телепорт", "Tele out", "TELE OUT"),
                A("Удар из тени", "Fade slash", "FADE SLASH"));
            Add(map, "Pinstress", "Pinstress Boss",
                A("Рывок", "Dash", "DASH"),
                A("Бросок", "Throw", "THROW"),
                A("Таран", "Charge", "CHARGE"),
                A("Бросок вниз", "Down throw", "DOWN THROW"));
            Add(map, "Skarrsinger Karmelita", "Hunter Queen Boss",
                A("Прыжок с вращением", "Jump spin", "JUMP SPIN"),
                A("Серия", "Slash combo", "SLASH COMBO"),
                A("Циклон", "Cyclone spin", "CYCLONE SPIN"),
                A("Бросок", "Throw", "THROW"),
                A("Бросок в воздухе", "Air throw", "AIR THROW"),
                A("Скользящий рывок", "Dash grind", "DASH GRIND"));
            Add(map, "Lost Lace", "Lost Lace Boss",
                A("Серия", "Combo", "COMBO"),
                A("Рывок", "Charge", "CHARGE"),
                A("Удар J", "J slash", "J SLASH"),
                A("Щупальца", "Tendril", "TENDRIL"),
                A("Рвота", "Vomit", "VOMIT"),
                A("Пули", "Bullets", "BULLET SUMMON"),
                A("Призыв щупалец", "Tendril summon", "TENDRIL SUMMON"),
                A("Крестовый удар", "Cross slash", "CROSS SLASH"));
            return map;
        }

        internal static AttackSpec Spec(string boss)
        {
            AttackSpec spec;
            // A null or unknown boss gives null instead of throwing.
            return boss != null && specs.TryGetValue(boss, out spec) ? spec : null;
        }

        internal static bool Has(string boss)
        {
            return Spec(boss) != null;
        }

        internal static IEnumerable<AttackSpec> All
        {
            get { return specs.Values; }
        }

        internal static AttackKind[] Kinds(string boss)
        {
            AttackSpec spec = Spec(boss);
            // Unknown bosses get the shared empty array, so loops simply do nothing and Count
            // returns 0.
            return spec != null ? spec.Kinds : None;
        }

        internal static int Count(string boss)
        {
            return Kinds(boss).Length;
        }

        /// <summary>
        /// Mask with the low count bits set, e.g. count 3 gives 7. It is capped at int.MaxValue for
        /// 31 or more, because C# masks shift counts to five bits and 1 &lt;&lt; 32 would give 1.
        /// </summary>
        static int Full(int count)
        {
            return count >= 31 ? int.MaxValue : (1 << count) - 1;
        }

        /// <summary>
        /// Negative masks give 0. Example with 3 attacks: 0b1111 is cut to 7, which equals full and
        /// becomes 0; 0b1010 is cut to 2.
        /// </summary>
        internal static int Clean(string boss, int mask)
        {
            int count = Count(boss);
            if (count == 0 || mask < 0) return 0;
            int full = Full(count);
            mask &= full;
            return mask == full ? 0 : mask;
        }

        internal static int Mask(Entry e)
        {
            // Rest entries and null entries always read as no attacks off; otherwise the stored At
            // value is cleaned before use.
            return e == null || e.IsRest ? 0 : Clean(e.Boss, e.At);
        }

        internal static bool IsOff(Entry e, int index)
        {
            // An index outside the boss's attack range is never reported as off.
            return index >= 0 && index < Count(e == null ? null : e.Boss) && (Mask(e) & (1 << index)) != 0;
        }

        /// <summary>
        /// Counts zero bits among the first count positions only; the mask is not cleaned here, so
        /// callers pass an already cleaned or freshly built value.
        /// </summary>
        internal static int Enabled(string boss, int mask)
        {
            int count = Count(boss);
            int left = 0;
            for (int i = 0; i < count; i++)
            {
                if ((mask & (1 << i)) == 0) left++;
            }
            return left;
        }

        /// <summary>
        /// Works from the cleaned mask, so stray bits are dropped on write. Turning an attack off
        /// is refused when it would leave none enabled: with 3 attacks and At = 3, Set(e, 2, true)
        /// gives next = 7, Enabled is 0, so it returns false and At is unchanged. Turning an attack
        /// on always succeeds for a valid index.
        /// </summary>
        internal static bool Set(Entry e, int index, bool off)
        {
            if (e == null || e.IsRest || index < 0 || index >= Count(e.Boss)) return false;
            int old = Mask(e);
            int bit = 1 << index;
            int next = off ? old | bit : old & ~bit;
            if (off && Enabled(e.Boss, next) == 0) return false;
            e.At = next;
            return true;
        }

        /// <summary>
        /// Enables only the given attack by setting every other bit; returns false for null, rest
        /// or out-of-range input without touching At.
        /// </summary>
        internal static bool Only(Entry e, int index)
        {
            if (e == null || e.IsRest || index < 0 || index >= Count(e.Boss)) return false;
            e.At = Full(Count(e.Boss)) & ~(1 << index);
            if (Count(e.Boss) == 1) e.At = 0;
            return true;
        }

        internal static void Reset(Entry e)
        {
            if (e != null) e.At = 0;
        }

        /// <summary>
        /// Rewrites the stored value in its cleaned form; rest entries are forced to 0.
        /// </summary>
        internal static void Normalize(Entry e)
        {
            if (e != null) e.At = e.IsRest ? 0 : Clean(e.Boss, e.At);
        }

        /// <summary>
        /// Union of the events of every off attack; event names shared by several kinds appear
        /// once, and a mask that cleans to 0 gives an empty set.
        /// </summary>
        internal static HashSet<string> OffEvents(string boss, int mask)
        {
            HashSet<string> set = new HashSet<string>();
            AttackKind[] kinds = Kinds(boss);
            mask = Clean(boss, mask);
            for (int i = 0; i < kinds.Length; i++)
            {
                if ((mask & (1 << i)) != 0)
                {
                    foreach (string s in kinds[i].Events) set.Add(s);
                }
            }
            return set;
        }

        /// <summary>
        /// Comma-separated names in the current language, or an empty string when nothing is off.
        /// </summary>
        internal static string DescribeOff(string boss, int mask)
        {
            AttackKind[] kinds = Kinds(boss);
            mask = Clean(boss, mask);
            List<string> names = new List<string>();
            for (int i = 0; i < kinds.Length; i++)
            {
                if ((mask & (1 << i)) != 0) names.Add(kinds[i].Name);
            }
            return string.Join(", ", names.ToArray());
        }

        /// <summary>
        /// Name of the single enabled attack when exactly one remains, otherwise null. Example with
        /// 4 attacks: mask 0b1011 has only bit 2 clear, so it returns Kinds[2].Name.
        /// </summary>
        internal static string OnlyName(string boss, int mask)
        {
            AttackKind[] kinds = Kinds(boss);
            mask = Clean(boss, mask);
            if (mask == 0 || Enabled(boss, mask) != 1) return null;
            for (int i = 0; i < kinds.Length; i++)
            {
                if ((mask & (1 << i)) == 0) return kinds[i].Name;
            }
            return null;
        }
    }

    /// <summary>
    /// Holds all arming state in static fields, so only one boss can be armed at a time; Arm and
    /// Disarm both reset every field.
    /// </summary>
    static class Attacks
    {
        /// <summary>
        /// Scans run every 0.2 s until the first FSM is patched, then every 1.5 s; the whole search
        /// gives up 300 s after Arm.
        /// </summary>
        const float FindEvery = 0.2f;
        const float SlowFindEvery = 1.5f;
        const float WindowSec = 300f;
        /// <summary>
        /// Instance IDs of FSMs already patched, so a Tick never patches the same instance twice;
        /// cleared by Disarm.
        /// </summary>
        static readonly HashSet<int> patched = new HashSet<int>();
        static bool armed;
        static string boss;
        static string scene;
        static AttackSpec spec;
        static HashSet<string> off;
        static int mask;
        /// <summary>
        /// found counts patched FSM instances; changed adds up how many actions they had rewritten.
        /// </summary>
        static int found;
        static int changed;
        static float nextFind;
        static float until;

        // наблюдение после правки: пишем в журнал, когда FSM выходит из своего состояния
        // или слишком долго в нём стоит.
        const float WatchWarnSec = 10f;
        /// <summary>
        /// Incremented on every scan that sees a matching FSM that has not started yet; it is only
        /// read at timeout to tell "found but never started" from "not found".
        /// </summary>
        static int waiting;
        static Fsm watchFsm;
        static string watchState;
        static float watchSince;
        static bool watchWarned;

        /// <summary>
        /// Disarm runs first so state and the patched set from an earlier boss never leak in. An
        /// unknown boss or a mask that cleans to 0 returns with nothing armed, and
        /// Runner.MarkPractice is called only when arming goes ahead.
        /// </summary>
        internal static void Arm(string bossName, string sceneName, int disabledMask)
        {
            Disarm();
            AttackSpec item = AttackData.Spec(bossName);
            int clean = AttackData.Clean(bossName, disabledMask);
            if (item == null || clean == 0) return;
            armed = true;
            boss = bossName;
            scene = sceneName;
            spec = item;
            mask = clean;
            off = AttackData.OffEvents(bossName, clean);
            found = 0;
            changed = 0;
            waiting = 0;
            watchFsm = null;
            watchState = null;
            watchWarned = false;
            // Zero lets the first Tick scan at once.
            nextFind = 0f;
            // unscaledTime keeps the window independent of Time.timeScale.
            until = Time.unscaledTime + WindowSec;
            Runner.MarkPractice();
            Plugin.Log.LogInfo("Босс " + bossName + ": выключены атаки — " +
                AttackData.DescribeOff(bossName, clean) + " (бой не идёт в статистику).");
        }

        internal static void Disarm()
        {
            armed = false;
            boss = null;
            scene = null;
            spec = null;
            off = null;
            mask = 0;
            found = 0;
            changed = 0;
            waiting = 0;
            watchFsm = null;
            watchState = null;
            watchWarned = false;
            patched.Clear();
        }

        internal static void LeaveScene(string newScene)
        {
            // Disarms only when the new scene is not judged the same as the armed one by
            // Rooms.Same.
            if (armed && !Rooms.Same(newScene, scene)) Disarm();
        }

        /// <summary>
        /// Order matters: a not-armed check, then disarming if Runner.Active is false, then the
        /// scan throttle, then the timeout, and only then the scan.
        /// </summary>
        internal static void Tick()
        {
            if (!armed) return;
            if (!Runner.Active)
            {
                Disarm();
                return;
            }
            float now = Time.unscaledTime;
            if (now < nextFind) return;
            // The next scan time is set before the timeout check, so the slow interval starts once
            // any FSM has been patched.
            nextFind = now + (found >= 1 ? SlowFindEvery : FindEvery);
            if (now > until)
            {
                // Timeout warnings appear only when nothing was patched; after a successful patch
                // the timeout disarms silently.
                if (found == 0 && waiting > 0)
                {
                    Plugin.Log.LogWarning("Босс " + boss + ": выключенные атаки не применены — FSM «" +
                        spec.Fsm + "» объекта «" + spec.Object + "» нашёлся, но игра так и не запустила его.");
                }
                else if (found == 0)
                {
                    Plugin.Log.LogWarning("Босс " + boss + ": выключенные атаки не применены — FSM «" +
                        spec.Fsm + "» объекта «" + spec.Object + "» не нашёлся.");
                }
                Disarm();
                return;
            }
            try
            {
                Watch(now);
                // Inactive objects are included, so an FSM on a boss object that is not active yet
                // is still seen.
                foreach (PlayMakerFSM fsm in UnityEngine.Object.FindObjectsByType<PlayMakerFSM>(
                    UnityEngine.FindObjectsInactive.Include, UnityEngine.FindObjectsSortMode.None))
                {
                    if (fsm == null || fsm.gameObject.name != spec.Object) continue;
                    Fsm value = fsm.Fsm;
                    if (value == null || fsm.FsmName != spec.Fsm) continue;
                    if (!Rooms.Same(fsm.gameObject.scene.name, scene)) continue;
                    int id = fsm.GetInstanceID();
                    if (patched.Contains(id)) continue;
                    // An FSM that has not started is not added to patched, so a later scan tries
                    // it again.
                    if (!value.Started)
                    {
                        waiting++;
                        continue;
                    }
                    patched.Add(id);
                    found++;
                    // The active state is read before patching for the log line and as the
                    // starting state to watch.
                    string state = value.ActiveStateName;
                    int count = Patch(fsm);
                    changed += count;
                    Plugin.Log.LogInfo("Босс " + boss + ": выбор атаки изменён в " + count + " действиях FSM «" +
                        fsm.FsmName + "» (FSM был в состоянии «" + state + "»).");
                    if (count == 0)
                    {
                        Plugin.Log.LogWarning("Босс " + boss +
                            ": в FSM нет случайного выбора с выключенными атаками — ничего не изменилось.");
                    }
                    // Only the first patched FSM is watched; later instances are patched but not
                    // tracked.
                    if (watchFsm == null)
                    {
                        watchFsm = value;
                        watchState = state;
                        watchSince = now;
                        watchWarned = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception during a scan logs its message and disarms, so a failing scan does
                // not repeat every tick.
                Plugin.Log.LogWarning("Босс " + boss + ": выключенные атаки не применены: " + ex.Message);
                Disarm();
            }
        }

        /// <summary>
        /// Logs once when the watched FSM leaves the state it had at patch time, then stops
        /// watching. If the state holds longer than WatchWarnSec it warns once and keeps watching
        /// for a later change.
        /// </summary>
        static void Watch(float now)
        {
            if (watchFsm == null) return;
            string state = watchFsm.ActiveStateName;
            if (state != watchState)
            {
                Plugin.Log.LogInfo("Босс " + boss + ": FSM вышел из состояния «" + watchState + "» в «" + state +
                    "» через " + (now - watchSince).ToString("0.0") + " с после правки.");
                watchFsm = null;
                return;
            }
            if (!watchWarned && now - watchSince > WatchWarnSec)
            {
                watchWarned = true;
                Plugin.Log.LogWarning("Босс " + boss + ": FSM уже " + WatchWarnSec.ToString("0") +
                    " с стоит в состоянии «" + state + "» после правки атак. Если бой не начался, пришли этот журнал.");
            }
        }

        /// <summary>
        /// Type checks run in this order and the first match wins. SendRandomEventV2 leaves
        /// missedMax null, and SendRandomEvent leaves both cap arrays null. Returns false for any
        /// other action type.
        /// </summary>
        internal static bool Parts(FsmStateAction action, out FsmEvent[] events, out FsmFloat[] weights,
            out FsmInt[] eventMax, out FsmInt[] missedMax)
        {
            events = null;
            weights = null;
            eventMax = null;
            missedMax = null;
            SendRandomEventV4 v4 = action as SendRandomEventV4;
            if (v4 != null)
            {
                events = v4.events;
                weights = v4.weights;
                eventMax = v4.eventMax;
                missedMax = v4.missedMax;
                return true;
            }
            SendRandomEventV3ActiveBool activeBool = action as SendRandomEventV3ActiveBool;
            if (activeBool != null)
            {
                events = activeBool.events;
                weights = activeBool.weights;
                eventMax = activeBool.eventMax;
                missedMax = activeBool.missedMax;
                return true;
            }
            SendRandomEventV3 v3 = action as SendRandomEventV3;
            if (v3 != null)
            {
                events = v3.events;
                weights = v3.weights;
                eventMax = v3.eventMax;
                missedMax = v3.missedMax;
                return true;
            }
            SendRandomEventV2 v2 = action as SendRandomEventV2;
            if (v2 != null)
            {
                events = v2.events;
                weights = v2.weights;
                eventMax = v2.eventMax;
                return true;
            }
            SendRandomEvent v1 = action as SendRandomEvent;
            if (v1 != null)
            {
                events = v1.events;
                weights = v1.weights;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Walks every action of every state, not only the active one, and returns how many actions
        /// Apply changed.
        /// </summary>
        static int Patch(PlayMakerFSM fsm)
        {
            int count = 0;
            foreach (FsmState state in fsm.FsmStates)
            {
                if (state == null || state.Actions == null) continue;
                foreach (FsmStateAction action in state.Actions)
                {
                    FsmEvent[] events;
                    FsmFloat[] weights;
                    FsmInt[] eventMax;
                    FsmInt[] missedMax;
                    if (action == null || !Parts(action, out events, out weights, out eventMax, out missedMax)) continue;
                    if (events == null || weights == null) continue;
                    if (Apply(events, weights, eventMax, missedMax)) count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Copies names and weights into plain arrays, reading a null event as a null name and a
        /// null weight as 0, so Plan sees the same index alignment as the live arrays. The FsmFloat
        /// and FsmInt values are then changed in place on the action. Returns false, changing
        /// nothing, when Plan gives null.
        /// </summary>
        static bool Apply(FsmEvent[] events, FsmFloat[] weights, FsmInt[] eventMax, FsmInt[] missedMax)
        {
            int count = events.Length < weights.Length ? events.Length : weights.Length;
            string[] names = new string[count];
            float[] values = new float[count];
            for (int i = 0; i < count; i++)
            {
                names[i] = events[i] == null ? null : events[i].Name;
                values[i] = weights[i] == null ? 0f : weights[i].Value;
            }
            ChoicePlan plan = AttackMath.Plan(names, values, off);
            if (plan == null) return false;
            for (int i = 0; i < plan.Off.Length; i++)
            {
                if (!plan.Off[i]) continue;
                if (weights[i] != null) weights[i].Value = 0f;
                // missedMax may be shorter than events or hold nulls, so each index is bounds- and
                // null-checked before writing Never.
                if (missedMax != null && i < missedMax.Length && missedMax[i] != null)
                    missedMax[i].Value = AttackMath.Never;
            }
            // eventMax is written only when one choice is left, and only if the array covers that
            // index.
            if (plan.Keep >= 0 && eventMax != null && plan.Keep < eventMax.Length && eventMax[plan.Keep] != null)
                eventMax[plan.Keep].Value = AttackMath.Unlimited;
            return true;
        }
    }
}
