/*
 * Holds per-boss tables of tunable summon settings and converts between their stored form on an
 * Entry and the values the rest of the mod uses. Three tables, keyed by exact boss name, cover
 * summon count limits, summon health overrides and spawn chances. A null or unknown name yields
 * empty results. Limit, type and call fields use an offset encoding in which 0 means unset and n+1
 * means n, and health fields store the value itself with 0 as unset, so a zeroed Entry reads as
 * vanilla everywhere. Get and Set pairs decode and encode single slots, Normalize methods rewrite
 * an Entry into canonical form, and the Describe methods build text for the overridden values
 * only.
 */
using System.Collections.Generic;

namespace Encore
{
    internal static class SummonData
    {
        // Сентинелы: -1 — по умолчанию (ванильно), 0 — призыв запрещён.
        internal const int Vanilla = -1;
        // Слотов пределов в JSON-записи. Фиксировано форматом.
        internal const int Slots = 2;
        // Слотов здоровья призывов в JSON-записи. Фиксировано форматом.
        internal const int HpSlots = 3;
        /// <summary>
        /// TypeSlots matches the stored share fields Sc1 to Sc3; ChanceSlots is the width of the
        /// ChanceValues array, one call slot plus three type slots.
        /// </summary>
        internal const int TypeSlots = 3;
        internal const int ChanceSlots = 4;

        /// <summary>
        /// Shared empty result for bosses without limit kinds, so callers can read Length without a
        /// null check.
        /// </summary>
        private static readonly SummonKind[] None = new SummonKind[0];
        private static readonly Dictionary<string, SummonKind[]> kinds = Build();

        private static Dictionary<string, SummonKind[]> Build()
        {
            // Both Moss Mother names map to this same array instance, so they always show the same
            // kinds.
            var moss = new[] { new SummonKind { Ru = "Ползуны", En = "Crawlers", Max = 2 },
                               new SummonKind { Ru = "Камни", En = "Rocks", Max = 1 } };
            return new Dictionary<string, SummonKind[]>
            {
                { "Broodmother", new[] { new SummonKind { Ru = "Мухи", En = "Flies", Max = 4 } } },
                { "Savage Beastfly in Chapel of The Beast", new[] { new SummonKind { Ru = "Враги", En = "Enemies", Max = 5, Above = 5 } } },
                { "Savage Beastfly in Far Fields", new[] { new SummonKind { Ru = "Враги", En = "Enemies", Max = 2, Above = 5 } } },
                { "Crawfather", new[] { new SummonKind { Ru = "Вороны", En = "Crows", Max = 4, Above = 5 } } },
                { "Moss Mother", moss },
                { "Moss Mother (Weave_03)", moss }
            };
        }

        private static SummonHpKind H(string ru, string en, string key) { return new SummonHpKind { Ru = ru, En = en, Key = key }; }
        private static readonly SummonHpKind[] NoHp = new SummonHpKind[0];
        /// <summary>
        /// Each Key is the name SummonHp.Arm looks up in EnemyHp.enemies and can differ from the
        /// display name, as with the Crawfather entries.
        /// </summary>
        private static Dictionary<string, SummonHpKind[]> BuildHp()
        {
            var d = new Dictionary<string, SummonHpKind[]>();
            d["Savage Beastfly in Chapel of The Beast"] = new[] { H("Килик", "Kilik", "Kilik"), H("Муха", "Beastfly", "Beastfly"),
                                                                 H("Злой каранид", "Vicious Caranid", "Vicious Caranid") };
            d["Savage Beastfly in Far Fields"] = new[] { H("Тармит", "Tarmite", "Tarmite") };
            d["Sister Splinter"] = new[] { H("Щепка", "Splinterbark", "Splinterbark") };
            d["Forebrothers Signis & Gron"] = new[] { H("Кремнелёт", "Flintstone Flyer", "Flintstone Flyer"),
                                                      H("Просеиватель", "Smokerock Sifter", "Smokerock Sifter") };
            d["Crawfather"] = new[] { H("Булавочник", "Pin Wielder", "Pin Wielder Craw"),
                                      H("Кинжальщик", "Dagger", "Dagger Craw"),
                                      H("Малыш", "Tinie", "Tinie Craw") };
            return d;
        }

        internal static SummonKind[] Kinds(string boss)
        {
            SummonKind[] k;
            // The null check is needed because Dictionary.TryGetValue throws on a null key.
            return boss != null && kinds.TryGetValue(boss, out k) ? k : None;
        }

        internal static int Count(string boss) { return Kinds(boss).Length; }

        // Сохранённое значение -> фактический предел; вне допустимого диапазона — ванильный.
        internal static int FromStored(string boss, int kind, int stored)
        {
            var ks = Kinds(boss);
            if (kind < 0 || kind >= ks.Length) return Vanilla;
            // Stored 0 gives -1 (vanilla), 1 gives 0 (summon forbidden), and 3 gives a limit of 2.
            // A value above the kind's Top also falls back to vanilla.
            int v = stored - 1;
            if (v < 0 || v > ks[kind].Top) return Vanilla;
            return v;
        }

        /// <summary>
        /// Vanilla (-1) and any other negative limit store as 0; a limit of 2 stores as 3.
        /// </summary>
        internal static int ToStored(int limit) { return limit < 0 ? 0 : limit + 1; }

        internal static int Stored(Entry e, int kind)
        {
            // Only two limit slots exist, so any other kind reads as 0, which decodes to vanilla.
            return kind == 0 ? e.Sum1 : kind == 1 ? e.Sum2 : 0;
        }

        internal static int Get(Entry e, int kind)
        {
            // Rest entries never carry overrides.
            if (e == null || e.IsRest) return Vanilla;
            return FromStored(e.Boss, kind, Stored(e, kind));
        }

        internal static int[] Limits(Entry e)
        {
            var r = new int[Slots];
            for (int i = 0; i < Slots; i++) r[i] = Get(e, i);
            return r;
        }

        internal static void Set(Entry e, int kind, int limit)
        {
            if (e == null || e.IsRest || kind < 0 || kind >= Count(e.Boss)) return;
            // Encoding, decoding and re-encoding turns a limit above the kind's Top into 0, so
            // only values FromStored would accept are ever written.
            int v = ToStored(FromStored(e.Boss, kind, ToStored(limit)));
            // The guard keeps kind below Count, which is 1 or 2 in the table, so the else branch
            // handles only kind 1.
            if (kind == 0) e.Sum1 = v; else e.Sum2 = v;
        }

        internal static void Normalize(Entry e)
        {
            // Re-encodes both slots through Get, so out-of-range values, a second slot on a
            // single-kind boss and any value on a rest entry all become 0.
            e.Sum1 = ToStored(Get(e, 0));
            e.Sum2 = ToStored(Get(e, 1));
        }

        internal static bool Any(int[] limits)
        {
            if (limits == null) return false;
            foreach (int v in limits) if (v != Vanilla) return true;
            return false;
        }

        /// <summary>
        /// A limit of 0 means the summon is disabled, so it is shown as off rather than as a
        /// number.
        /// </summary>
        internal static string LimitText(int limit) { return limit == 0 ? L.T("выкл", "off") : limit.ToString(); }

        internal static string Describe(string boss, int[] limits)
        {
            var ks = Kinds(boss);
            var p = new List<string>();
            // Pairs limits with kinds by index, stops at the shorter of the two and skips vanilla
            // slots; a null array gives an empty string.
            for (int i = 0; i < ks.Length && limits != null && i < limits.Length; i++)
                if (limits[i] != Vanilla) p.Add(ks[i].Name + ": " + LimitText(limits[i]));
            return string.Join(", ", p.ToArray());
        }

        internal static SummonHpKind[] HpKinds(string boss)
        {
            SummonHpKind[] k;
            return boss != null && hpKinds.TryGetValue(boss, out k) ? k : NoHp;
        }

        internal static int HpCount(string boss) { return HpKinds(boss).Length; }

        /// <summary>
        /// Health 0 or below becomes 0, meaning no override, and values above 9999 are capped, so
        /// 12000 becomes 9999.
        /// </summary>
        internal static int ClampHp(int hp) { return hp < 1 ? 0 : hp > 9999 ? 9999 : hp; }

        private static int StoredHp(Entry e, int kind)
        {
            // Health slots hold the value itself, without the +1 offset used by limits.
            return kind == 0 ? e.Sh1 : kind == 1 ? e.Sh2 : kind == 2 ? e.Sh3 : 0;
        }

        internal static int GetHp(Entry e, int kind)
        {
            // A kind beyond this boss's health kinds reads as 0 whatever is stored.
            if (e == null || e.IsRest || kind < 0 || kind >= HpCount(e.Boss)) return 0;
            return ClampHp(StoredHp(e, kind));
        }

        internal static void SetHp(Entry e, int kind, int hp)
        {
            if (e == null || e.IsRest || kind < 0 || kind >= HpCount(e.Boss)) return;
            hp = ClampHp(hp);
            // HpCount is at most 3 in the table, so the last branch writes Sh3 for kind 2.
            if (kind == 0) e.Sh1 = hp; else if (kind == 1) e.Sh2 = hp; else e.Sh3 = hp;
        }

        internal static int[] HpValues(Entry e)
        {
            var r = new int[HpSlots];
            for (int i = 0; i < HpSlots; i++) r[i] = GetHp(e, i);
            return r;
        }

        internal static void NormalizeHp(Entry e)
        {
            // Clears slots with no matching kind and every slot on rest entries, and clamps the
            // others.
            e.Sh1 = GetHp(e, 0); e.Sh2 = GetHp(e, 1); e.Sh3 = GetHp(e, 2);
        }

        internal static bool AnyHp(int[] values)
        {
            if (values == null) return false;
            // Only positive values count as overrides; health has no -1 sentinel.
            foreach (int v in values) if (v > 0) return true;
            return false;
        }

        internal static string DescribeHp(string boss, int[] values)
        {
            var ks = HpKinds(boss);
            var p = new List<string>();
            for (int i = 0; i < ks.Length && values != null && i < values.Length; i++)
                if (values[i] > 0) p.Add(ks[i].Name + ": " + values[i]);
            return string.Join(", ", p.ToArray());
        }

        private static readonly Dictionary<string, ChanceSpec> chances = BuildChances();
        private static readonly Dictionary<string, SummonHpKind[]> hpKinds = BuildHp();

        private static Dictionary<string, ChanceSpec> BuildChances()
        {
            var d = new Dictionary<string, ChanceSpec>();
            // Vanilla lists each type's default share summing to 100 and is the fallback in
            // TypePercents; CallMax is the highest accepted call override.
            d["Crawfather"] = new ChanceSpec
            {
                Ru = new[] { "Булавочник", "Кинжальщик", "Малыш" },
                En = new[] { "Pin Wielder", "Dagger", "Tinies" },
                Vanilla = new[] { 34, 33, 33 },
                CallVanilla = 75, CallMax = 100,
                CallRu = "Зов", CallEn = "Call"
            };
            // CallVanilla -1 makes HasCall false, so Moss Mother has type shares but no call
            // setting.
            d["Moss Mother"] = new ChanceSpec
            {
                Ru = new[] { "Ползуны", "Камни" }, En = new[] { "Crawlers", "Rocks" },
                Vanilla = new[] { 50, 50 }, CallVanilla = -1, CallMax = 0, CallRu = "", CallEn = "" };
            d["Moss Mother (Weave_03)"] = d["Moss Mother"];
            // With empty type arrays only the call chance remains; both Savage Beastfly arenas
            // share this one spec object.
            d["Savage Beastfly in Chapel of The Beast"] = new ChanceSpec
            {
                Ru = new string[0], En = new string[0], Vanilla = new int[0],
                CallVanilla = 33, CallMax = 95, CallRu = "Рёв", CallEn = "Roar"
            };
            d["Savage Beastfly in Far Fields"] = d["Savage Beastfly in Chapel of The Beast"];
            return d;
        }

        internal static ChanceSpec Chance(string boss)
        {
            ChanceSpec s;
            return boss != null && chances.TryGetValue(boss, out s) ? s : null;
        }

        internal static int TypeCount(string boss) { var s = Chance(boss); return s == null ? 0 : s.Types; }
        internal static bool HasCall(string boss) { var s = Chance(boss); return s != null && s.CallVanilla >= 0; }
        internal static bool HasChance(string boss) { return TypeCount(boss) > 0 || HasCall(boss); }

        private static int StoredType(Entry e, int kind)
        {
            return kind == 0 ? e.Sc1 : kind == 1 ? e.Sc2 : kind == 2 ? e.Sc3 : 0;
        }

        // Доли видов в процентах, их сумма — 100, иначе null.
        internal static int[] TypesOrNull(Entry e)
        {
            if (e == null || e.IsRest) return null;
            var s = Chance(e.Boss);
            if (s == null || s.Types == 0) return null;
            var r = new int[s.Types];
            int sum = 0;
            for (int i = 0; i < TypeSlots; i++)
            {
                int v = StoredType(e, i);
                // Slots past the boss's type count must be unset, and any stray value there
                // rejects the whole set.
                if (i >= s.Types) { if (v != 0) return null; continue; }
                // Example: stored 35, 34, 34 decode to 34, 33, 33, which sum to 100 and are
                // returned. A stored 0 in a used slot decodes to -1 and rejects the set.
                int p = v - 1;
                if (p < 0 || p > 100) return null;
                r[i] = p;
                sum += p;
            }
            // Partial or inconsistent sets read as null, so type shares are overridden all
            // together or not at all.
            return sum == 100 ? r : null;
        }

        internal static int[] TypePercents(Entry e)
        {
            var t = TypesOrNull(e);
            if (t != null) return t;
            var s = e == null ? null : Chance(e.Boss);
            // Returns a clone so callers can edit the array, for example through Rebalance,
            // without altering the shared spec.
            return s == null ? new int[0] : (int[])s.Vanilla.Clone();
        }

        internal static void SetTypes(Entry e, int[] pct)
        {
            if (e == null || e.IsRest) return;
            var s = Chance(e.Boss);
            // Slots are cleared first, so any rejected input leaves all three at 0, which is
            // vanilla.
            e.Sc1 = e.Sc2 = e.Sc3 = 0;
            if (s == null || s.Types == 0 || pct == null || pct.Length != s.Types) return;
            int sum = 0;
            foreach (int v in pct) { if (v < 0 || v > 100) return; sum += v; }
            if (sum != 100) return;
            e.Sc1 = pct[0] + 1;
            if (pct.Length > 1) e.Sc2 = pct[1] + 1;
            if (pct.Length > 2) e.Sc3 = pct[2] + 1;
        }

        // Сумма всегда 100: меняешь один вид — остальное делим на них пропорционально. Округление
        // по наибольшим долям.
        internal static int[] Rebalance(int[] pct, int index, int value)
        {
            // Example: pct {40,40,20}, index 2, value 25 gives a rest of 75 and shares of 0.5
            // each. 37.5 floors to 37 twice, and the one leftover point goes to index 0 because
            // only a strictly larger remainder replaces best, giving {38,37,25}.
            int n = pct.Length;
            var r = new int[n];
            if (n == 0) return r;
            if (n == 1) { r[0] = 100; return r; }
            // index is not checked, but value is clamped to 0..100.
            value = value < 0 ? 0 : value > 100 ? 100 : value;
            r[index] = value;
            int rest = 100 - value, sumOther = 0;
            for (int i = 0; i < n; i++) if (i != index) sumOther += pct[i];
            var share = new double[n];
            for (int i = 0; i < n; i++)
                if (i != index) share[i] = sumOther > 0 ? (double)pct[i] / sumOther : 1.0 / (n - 1);
            var rem = new double[n];
            int given = 0;
            for (int i = 0; i < n; i++)
            {
                if (i == index) continue;
                double exact = share[i] * rest;
                r[i] = (int)exact;
                rem[i] = exact - r[i];
                given += r[i];
            }
            for (int give = rest - given; give > 0; give--)
            {
                int best = -1;
                for (int i = 0; i < n; i++)
                    if (i != index && (best < 0 || rem[i] > rem[best])) best = i;
                r[best] = r[best] + 1;
                // Marking the remainder -1 gives each other type at most one leftover point,
                // handed out by largest remainder.
                rem[best] = -1;
            }
            return r;
        }

        internal static int GetCall(Entry e)
        {
            if (e == null || e.IsRest || !HasCall(e.Boss)) return Vanilla;
            // HasCall has passed, so Chance is not null here. For Crawfather, with CallMax 100, Sp
            // 0 reads as vanilla and Sp 76 as 75%.
            int v = e.Sp - 1;
            return v < 0 || v > Chance(e.Boss).CallMax ? Vanilla : v;
        }

        internal static void SetCall(Entry e, int pct)
        {
            if (e == null || e.IsRest || !HasCall(e.Boss)) return;
            // A negative value or one above CallMax stores 0, so SetCall(e, Vanilla) clears the
            // override.
            e.Sp = pct < 0 || pct > Chance(e.Boss).CallMax ? 0 : pct + 1;
        }

        internal static void NormalizeChance(Entry e)
        {
            if (e == null) return;
            // Valid type sets are written back unchanged; invalid ones are cleared to 0 by
            // SetTypes.
            SetTypes(e, TypesOrNull(e));
            SetCall(e, GetCall(e));
            // SetCall returns early for rest entries and bosses without a call, and SetTypes
            // returns early for rest entries, leaving old values behind, so these lines clear
            // them.
            if (e.IsRest || !HasCall(e.Boss)) e.Sp = 0;
            if (e.IsRest) e.Sc1 = e.Sc2 = e.Sc3 = 0;
        }

        // [зов, вид1, вид2, вид3]; -1 — не менять.
        internal static int[] ChanceValues(Entry e)
        {
            var r = new int[ChanceSlots];
            for (int i = 0; i < ChanceSlots; i++) r[i] = Vanilla;
            if (e == null || e.IsRest) return r;
            r[0] = GetCall(e);
            var t = TypesOrNull(e);
            // Because TypesOrNull is all-or-nothing, the type slots are either filled up to the
            // boss's type count or all left Vanilla.
            if (t != null) for (int i = 0; i < t.Length && i < TypeSlots; i++) r[1 + i] = t[i];
            return r;
        }

        internal static bool AnyChance(int[] values)
        {
            if (values == null) return false;
            foreach (int v in values) if (v != Vanilla) return true;
            return false;
        }

        internal static string DescribeChance(string boss, int[] values)
        {
            var s = Chance(boss);
            if (s == null || values == null || values.Length < ChanceSlots) return "";
            var p = new List<string>();
            // The call is shown only for bosses that have one.
            if (values[0] != Vanilla && s.CallVanilla >= 0) p.Add(s.CallName + ": " + values[0] + "%");
            // values[1] gates every type because ChanceValues fills the type slots together.
            if (values[1] != Vanilla)
                for (int i = 0; i < s.Types && 1 + i < values.Length; i++) p.Add(s.TypeName(i) + ": " + values[1 + i] + "%");
            return string.Join(", ", p.ToArray());
        }
    }
}
