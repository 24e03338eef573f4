/*
 * Holds the preset list and the selection in memory and persists them as JSON under the BepInEx
 * config folder. Load reads the file and runs Sanitize to clamp every entry and migrate the legacy
 * phase list. It falls back to the default segment presets when the file is missing, has no
 * presets or cannot be read. The add, delete, rename and Set methods edit Data in place and then
 * call Save, and the entry setters also increment PhaseRevision. Selection is stored as a preset
 * name, so renames, duplicates and deletes each reassign Selected.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Encore
{
    internal static class PresetStore
    {
        internal const string RandomId = "random";
        internal const int RandomMin = 1, RandomMax = 60;
        /// <summary>
        /// Incremented by the entry setters once their guards pass; some do this only when the
        /// value really changes.
        /// </summary>
        internal static int PhaseRevision;

        private static string Dir
        {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, "Encore"); }
        }

        internal static string FilePath
        {
            get { return Path.Combine(Dir, "presets.json"); }
        }

        internal static int SelectedIndex
        {
            // Looks the selection up by name. A name that matches no preset falls back to index 0,
            // and the result is -1 only when the list is empty.
            get
            {
                for (int i = 0; i < Data.Presets.Count; i++)
                    if (Data.Presets[i].Name == Data.Selected) return i;
                return Data.Presets.Count > 0 ? 0 : -1;
            }
        }

        internal static Preset Selected
        {
            get { int i = SelectedIndex; return i >= 0 ? Data.Presets[i] : null; }
        }

        internal static void Select(int index)
        {
            if (Data.Presets.Count == 0) return;
            // The double modulo also wraps negatives: with 5 presets, index -1 gives ((-1 % 5) +
            // 5) % 5 = 4, and index 5 gives 0.
            index = ((index % Data.Presets.Count) + Data.Presets.Count) % Data.Presets.Count;
            Data.Selected = Data.Presets[index].Name;
            Save();
        }

        internal static string UniqueName(string wanted)
        {
            string name = wanted;
            int n = 2;
            // Tries suffixes (2), (3) and so on against the wanted name, without stacking them:
            // with "My preset" and "My preset (2)" taken, the result is "My preset (3)".
            while (Data.Presets.Exists(p => p.Name == name))
                name = wanted + " (" + n++ + ")";
            return name;
        }

        internal static Preset AddEmpty()
        {
            Preset p = new Preset { Name = UniqueName(L.T("Мой пресет", "My preset")) };
            Data.Presets.Add(p);
            Data.Selected = p.Name;
            Save();
            return p;
        }

        internal static Preset Duplicate(Preset src)
        {
            // The copy is named after the source plus a copy marker, made unique, and it becomes
            // the selection.
            Preset p = src.Clone(UniqueName(src.Name + " " + L.T("(копия)", "(copy)")));
            Data.Presets.Add(p);
            Data.Selected = p.Name;
            Save();
            return p;
        }

        internal static void Delete(Preset p)
        {
            int i = Data.Presets.IndexOf(p);
            if (i < 0) return;
            Data.Presets.RemoveAt(i);
            // The list is never left empty, because deleting the last preset adds a blank one, so
            // Selected still finds a preset afterwards.
            if (Data.Presets.Count == 0)
                Data.Presets.Add(new Preset { Name = L.T("Мой пресет", "My preset") });
            // Selection moves to the preset that now fills the removed slot, or to the new last
            // one: deleting index 4 of 5 selects index 3.
            Data.Selected = Data.Presets[Math.Min(i, Data.Presets.Count - 1)].Name;
            Save();
        }

        internal static bool Rename(Preset p, string newName)
        {
            // Null, blank and already-used names are rejected with false. Renaming a preset to its
            // own name passes and still saves.
            newName = (newName ?? "").Trim();
            if (newName.Length == 0) return false;
            if (Data.Presets.Exists(x => x != p && x.Name == newName)) return false;
            bool wasSelected = Data.Selected == p.Name;
            // A renamed random preset loses its RandomId, so the next SetRandom builds a new
            // random preset instead of overwriting this one.
            if (p.Id == RandomId && p.Name != newName) p.Id = null;
            string oldName = p.Name;
            p.Name = newName;
            if (wasSelected) Data.Selected = newName;
            Save();
            Stats.RenamePreset(oldName, newName);
            return true;
        }

        internal static Preset Import(Preset p)
        {
            // Clearing Id keeps an imported preset from matching the random preset lookup or a
            // default segment in RestoreDefaults.
            p.Id = null;
            if (string.IsNullOrEmpty(p.Name)) p.Name = L.T("Из строки", "Imported");
            p.Name = UniqueName(p.Name);
            Data.Presets.Add(p);
            Data.Selected = p.Name;
            Save();
            return p;
        }

        internal static Preset SetRandom(List<string> bosses, int benchEvery, bool hide,
            string pool, string seed, bool seedTyped)
        {
            // The random preset is found by Id and reused, so regenerating replaces its entries in
            // place.
            Preset p = Data.Presets.Find(x => x.Id == RandomId);
            if (p == null)
            {
                p = new Preset { Id = RandomId, Name = UniqueName(L.T("Случайный", "Random")) };
                Data.Presets.Add(p);
            }
            // Carries over the difficulty of the first non-rest entry in the old list, or Attuned
            // when there is none.
            string difficulty = Tokens.Attuned;
            foreach (Entry e in p.Entries)
                if (!e.IsRest) { difficulty = e.Difficulty; break; }
            p.Entries.Clear();
            for (int i = 0; i < bosses.Count; i++)
            {
                // A rest is added before every benchEvery-th boss except the first: with
                // benchEvery 3 and 7 bosses the order is B B B R B B B R B. A value of 0 or less
                // adds no rests.
                if (benchEvery > 0 && i > 0 && i % benchEvery == 0)
                    p.Entries.Add(new Entry { Boss = Tokens.Rest });
                p.Entries.Add(new Entry { Boss = bosses[i], Difficulty = difficulty });
            }
            p.Hidden = hide;
            Data.RandomCount = bosses.Count;
            Data.RandomPool = Pool.Normalize(pool);
            Data.RandomSeed = seed ?? "";
            Data.RandomSeedTyped = seedTyped;
            Data.Selected = p.Name;
            Save();
            return p;
        }

        internal static void GetPhase(Entry e, out int phase, out bool full)
        {
            phase = 0;
            full = false;
            // Null, rest entries and bosses without phase support report phase 0 and full false.
            if (e == null || e.IsRest || !PhaseLock.Supports(e.Boss)) return;
            phase = PhaseLock.Normalize(e.Boss, e.Phase);
            // Full only holds while no custom HP is set, so a custom HP overrides it.
            full = e.Full && PhaseLock.NormalizeHp(e.Boss, e.Hp) == 0;
        }

        internal static int GetHp(Entry e)
        {
            return e == null || e.IsRest ? 0 : PhaseLock.NormalizeHp(e.Boss, e.Hp);
        }

        internal static void SetHp(Entry e, int hp)
        {
            if (e == null || e.IsRest || !PhaseLock.HpCapable(e.Boss)) return;
            int n = PhaseLock.NormalizeHp(e.Boss, hp);
            // Skips when nothing would change: the HP is the same and either it is 0 or Full is
            // already off. A positive HP still has to clear Full.
            if (n == e.Hp && (n == 0 || !e.Full)) return;
            PhaseRevision++;
            e.Hp = n;
            if (n > 0) e.Full = false;
            Save();
        }

        internal static bool GetImmortal(Entry e)
        {
            return e != null && !e.IsRest && e.Imm && PhaseLock.ImmortalCapable(e.Boss);
        }

        internal static void SetImmortal(Entry e, bool on)
        {
            if (e == null || e.IsRest || !PhaseLock.ImmortalCapable(e.Boss)) return;
            if (e.Imm == on) return;
            PhaseRevision++;
            e.Imm = on;
            Save();
        }

        internal static void SetTypeChances(Entry e, int[] pct)
        {
            // This setter has no equality check, unlike SetCallChance, so once the guard passes it
            // always bumps the revision and saves.
            if (e == null || e.IsRest || SummonData.TypeCount(e.Boss) == 0) return;
            PhaseRevision++;
            SummonData.SetTypes(e, pct);
            Save();
        }

        internal static void SetCallChance(Entry e, int pct)
        {
            if (e == null || e.IsRest || !SummonData.HasCall(e.Boss)) return;
            if (SummonData.GetCall(e) == pct) return;
            PhaseRevision++;
            SummonData.SetCall(e, pct);
            Save();
        }

        internal static bool SetAttack(Entry e, int index, bool off)
        {
            if (e == null || e.IsRest || !AttackData.Has(e.Boss)) return false;
            // Returns true whenever AttackData.Set accepts the index, but bumps the revision and
            // saves only if the mask actually changed.
            int before = AttackData.Mask(e);
            if (!AttackData.Set(e, index, off)) return false;
            if (AttackData.Mask(e) != before)
            {
                PhaseRevision++;
                Save();
            }
            return true;
        }

        internal static void SetOnlyAttack(Entry e, int index)
        {
            if (e == null || e.IsRest || !AttackData.Has(e.Boss)) return;
            int before = AttackData.Mask(e);
            // Returns quietly when AttackData.Only rejects the index or leaves the mask as it was.
            if (!AttackData.Only(e, index) || AttackData.Mask(e) == before) return;
            PhaseRevision++;
            Save();
        }

        internal static void ResetAttacks(Entry e)
        {
            // At is the stored block mask, and zero means nothing is blocked, so there is nothing
            // to reset.
            if (e == null || e.IsRest || e.At == 0) return;
            PhaseRevision++;
            AttackData.Reset(e);
            Save();
        }

        internal static void SetSummonHp(Entry e, int kind, int hp)
        {
            if (e == null || e.IsRest || kind < 0 || kind >= SummonData.HpCount(e.Boss)) return;
            // Compares against the clamped value, so a request that clamps to the current HP does
            // nothing.
            if (SummonData.GetHp(e, kind) == SummonData.ClampHp(hp)) return;
            PhaseRevision++;
            SummonData.SetHp(e, kind, hp);
            Save();
        }

        internal static void SetSummon(Entry e, int kind, int limit)
        {
            if (e == null || e.IsRest || kind < 0 || kind >= SummonData.Count(e.Boss)) return;
            PhaseRevision++;
            SummonData.Set(e, kind, limit);
            Save();
        }

        internal static void SetPhase(Entry e, int mode, bool full)
        {
            if (e == null || e.IsRest || !PhaseLock.Supports(e.Boss)) return;
            PhaseRevision++;
            // Full forces Hp to 0, mirroring SetHp, so a full fight and a custom HP never coexist.
            e.Phase = PhaseLock.Normalize(e.Boss, mode);
            e.Full = full;
            if (full) e.Hp = 0;
            Save();
        }

        internal static int RestoreDefaults()
        {
            int restored = 0;
            // Re-adds each default segment whose Id is absent, renaming it if its name is taken.
            // Segments that exist, even edited ones, are left alone, and the count added is
            // returned.
            foreach (Preset d in Defaults.Build())
                if (!Data.Presets.Exists(p => p.Id == d.Id))
                {
                    d.Name = UniqueName(d.Name);
                    Data.Presets.Add(d);
                    restored++;
                }
            if (restored > 0) Save();
            return restored;
        }

        internal static Store Data = new Store();

        internal static void Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    // A file that parses but has no presets is handled like a missing file: it is
                    // replaced by defaults below, with no .bad copy.
                    Store loaded = JsonConvert.DeserializeObject<Store>(File.ReadAllText(FilePath));
                    if (loaded != null && loaded.Presets != null && loaded.Presets.Count > 0)
                    {
                        Data = loaded;
                        // Sanitize's corrections are written back here only when it reports a
                        // legacy migration; otherwise they stay in memory until the next Save.
                        if (Sanitize()) Save();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("presets.json не прочитан, делаю копию .bad и начинаю заново: " + ex.Message);
                // The copy is best effort; either way the Save below overwrites the unreadable
                // file with defaults.
                try { File.Copy(FilePath, FilePath + ".bad", true); } catch { }
            }
            Data = new Store { Presets = Defaults.Build() };
            Data.Selected = Data.Presets[0].Name;
            Save();
        }

        private static bool Sanitize()
        {
            foreach (Preset p in Data.Presets)
            {
                // Repairs structure first so the loop below can rely on non-null entries that have
                // a boss name.
                if (p.Entries == null) p.Entries = new List<Entry>();
                if (string.IsNullOrEmpty(p.Name)) p.Name = UniqueName(L.T("Мой пресет", "My preset"));
                p.Entries.RemoveAll(e => e == null || string.IsNullOrEmpty(e.Boss));
                foreach (Entry e in p.Entries) e.Difficulty = Tokens.NormalizeDifficulty(e.Difficulty);
            }
            // E.g. a stored count of 0 becomes 1 and 100 becomes 60.
            Data.RandomCount = Math.Max(RandomMin, Math.Min(RandomMax, Data.RandomCount));
            Data.RandomPool = Pool.Normalize(Data.RandomPool);
            Data.RandomSeed = Data.RandomSeed ?? "";
            if (Data.RandomSeed.Length > Seed.MaxLength) Data.RandomSeed = Data.RandomSeed.Substring(0, Seed.MaxLength);
            foreach (Preset p in Data.Presets)
                foreach (Entry e in p.Entries)
                {
                    int phase; bool full;
                    GetPhase(e, out phase, out full);
                    e.Phase = phase;
                    e.Full = full;
                    // Stores the same normalised values that GetPhase and GetHp report, so the
                    // saved fields match what the getters return.
                    e.Hp = e.IsRest ? 0 : PhaseLock.NormalizeHp(e.Boss, e.Hp);
                    SummonData.Normalize(e);
                    SummonData.NormalizeHp(e);
                    SummonData.NormalizeChance(e);
                    AttackData.Normalize(e);
                    // Immortal survives only on non-rest entries whose boss supports it.
                    e.Imm = !e.IsRest && e.Imm && PhaseLock.ImmortalCapable(e.Boss);
                }
            bool migrated = false;
            if (Data.Phases != null)
            {
                var done = new List<string>();
                foreach (BossSetting old in Data.Phases)
                {
                    // Each boss migrates from the first old record that sets a phase or full;
                    // later records for that boss are skipped.
                    if (old == null || !PhaseLock.Supports(old.Boss) || done.Contains(old.Boss)) continue;
                    int phase = PhaseLock.Normalize(old.Boss, old.Phase);
                    if (phase == 0 && !old.Full) continue;
                    done.Add(old.Boss);
                    foreach (Preset p in Data.Presets)
                        foreach (Entry e in p.Entries)
                            if (e.Boss == old.Boss && !e.HasSettings)
                            {
                                e.Phase = phase;
                                e.Full = old.Full;
                                migrated = true;
                            }
                }
            }
            // Any non-empty legacy list counts as migrated so Load rewrites the file;
            // ShouldSerializePhases keeps the list out of the JSON.
            if (Data.Phases != null && Data.Phases.Count > 0) migrated = true;
            Data.Phases = new List<BossSetting>();
            return migrated;
        }

        internal static void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // Writes a temporary file first and then copies it over presets.json, so a failed
                // write leaves the old file intact.
                string tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(Data, Formatting.Indented));
                File.Copy(tmp, FilePath, true);
                File.Delete(tmp);
            }
            catch (Exception ex)
            {
                // Failures are only logged, and Data keeps its in-memory changes.
                Plugin.Log.LogWarning("Не удалось сохранить presets.json: " + ex.Message);
            }
        }
    }

    internal static class Defaults
    {
        /// <summary>
        /// Boss lists per segment; each inner array becomes one default preset.
        /// </summary>
        private static readonly string[][] P5 = new string[][]
        {
            new[] { "Moss Mother (Weave_03)", "Skull Tyrant", "Bell Beast", "Savage Beastfly in Chapel of The Beast", "Lace in Deep Docks" },
            new[] { "Fourth Chorus", "Moorwing", "Great Conchflies", "Sister Splinter", "Widow" },
            new[] { "The Last Judge", "Broodmother", "Nyleth", "Voltvyrm", "Trobbio" },
            new[] { "Lost Garmond", "Clover Dancers", "Disgraced Chef Lugoli", "Raging Conchfly", "Groal the Great" },
            new[] { "Crust King Khann", "Phantom", "Crawfather", "Forebrothers Signis & Gron", "Second Sentiel" },
            new[] { "Lace in the Cradle", "Plasmified Zango", "Watcher at the Edge", "The Unravelled", "First Sinner" },
            new[] { "Bell Eater", "Father of the Flame", "Palestag", "Gurr the Outcast", "Tormented Trobbio" },
            new[] { "Shrine Guardian Seth", "Savage Beastfly in Far Fields", "Shakra", "Pinstress", "Skarrsinger Karmelita" },
            new[] { "Grand Mother Silk", "Lost Lace" }
        };

        internal static List<string> P5Bosses()
        {
            // Flattens the segments into one list without duplicates, keeping first-seen order.
            var all = new List<string>();
            foreach (string[] seg in P5)
                foreach (string b in seg)
                    if (!all.Contains(b)) all.Add(b);
            return all;
        }

        internal static List<Preset> Build()
        {
            var list = new List<Preset>();
            for (int i = 0; i < P5.Length; i++)
            {
                // Ids run p5-seg-1 upward, one per segment; RestoreDefaults matches on this Id,
                // not on the name.
                var p = new Preset { Id = "p5-seg-" + (i + 1), Name = L.T("P5 · сегмент ", "P5 · segment ") + (i + 1) };
                foreach (string b in P5[i])
                    p.Entries.Add(new Entry { Boss = b, Difficulty = Tokens.Attuned });
                list.Add(p);
            }
            return list;
        }
    }
}
