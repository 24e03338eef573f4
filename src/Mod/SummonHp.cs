/*
 * Temporarily overwrites the per-difficulty health of chosen summons in the EnemyHp.enemies table
 * for one boss fight and later writes the original numbers back. Arm first undoes any earlier
 * patch. Then, for each positive value, it snapshots the summon's full and first-phase health for
 * every difficulty into the saved list and writes the override. The saved list and tableScene are
 * shared state: LeaveScene restores once the player reaches a scene that Rooms.Same does not match
 * with the armed one. While a patch is live, VanillaHp reads the snapshots so it still reports the
 * original health.
 */
using System.Collections.Generic;

namespace Encore
{
    // Подменяет здоровье призывов в таблице EnemyHp.enemies на время боя; Restore возвращает прежнее.
    internal static class SummonHp
    {
        /// <summary>
        /// Snapshot of one summon's table entry; Diffs, OldFull and OldPhase are aligned by index.
        /// </summary>
        private sealed class Saved
        {
            internal string Key;
            internal EnemyHp Info;
            internal string[] Diffs;        // сложности, в которых запись была
            internal int[] OldFull;         // EnemyHp.hpFullDict
            internal int[] OldPhase;        // phases[0].hpDict; -1 — в этой сложности записи не было
        }

        private static readonly List<Saved> saved = new List<Saved>();
        private static string tableScene;

        internal static void Arm(string bossName, string sceneName, int[] values)
        {
            // Restores first so a second Arm never records already patched numbers as originals.
            Restore();
            if (!SummonData.AnyHp(values)) return;
            SummonHpKind[] kinds = SummonData.HpKinds(bossName);
            if (kinds.Length == 0) return;
            try
            {
                int armed = 0;
                for (int i = 0; i < kinds.Length && i < values.Length; i++)
                {
                    // A value of 0 leaves this summon at its table health.
                    if (values[i] <= 0) continue;
                    string key = kinds[i].Key;
                    EnemyHp info;
                    if (!EnemyHp.enemies.TryGetValue(key, out info) || info.phases == null
                        || info.phases.Length < 1 || info.hpFullDict == null)
                    {
                        Plugin.Log.LogWarning($"Босс {bossName}: GoP не знает здоровья призыва «{key}» — не применяю.");
                        continue;
                    }
                    // The keys are copied to an array first because the loops below write into the
                    // same dictionary.
                    string[] diffs = new List<string>(info.hpFullDict.Keys).ToArray();
                    var s = new Saved { Key = key, Info = info, Diffs = diffs, OldFull = new int[diffs.Length], OldPhase = new int[diffs.Length] };
                    for (int d = 0; d < diffs.Length; d++)
                    {
                        s.OldFull[d] = info.hpFullDict[diffs[d]];
                        int phase;
                        s.OldPhase[d] = info.phases[0].hpDict.TryGetValue(diffs[d], out phase) ? phase : -1;
                    }
                    for (int d = 0; d < diffs.Length; d++)
                    {
                        info.hpFullDict[diffs[d]] = values[i];
                        // Only difficulties that already had a first-phase entry are written, so
                        // no keys are added that Restore would have to remove.
                        if (s.OldPhase[d] >= 0) info.phases[0].hpDict[diffs[d]] = values[i];
                    }
                    saved.Add(s);
                    armed++;
                }
                // If no summon could be patched, no scene is recorded and the fight is not marked
                // as practice.
                if (armed == 0) return;
                tableScene = sceneName;
                Runner.MarkPractice();
                string applied = SummonData.DescribeHp(bossName, values);
                Plugin.Log.LogInfo($"Босс {bossName}: здоровье призывов — {applied} (таблица GoP подменена, бой не идёт в статистику).");
                Plugin.Toast($"{Runner.Display(bossName)}: {L.T("здоровье призывов — ", "summon health - ")}{applied}{L.T(" · тренировка", " · practice")}", 4.0f);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Босс {bossName}: здоровье призывов не применено: {e.Message}");
                // Rolls back the entries already added to saved.
                Restore();
            }
        }

        internal static void LeaveScene(string newScene)
        {
            // While the new scene matches the armed one under Rooms.Same, the patch stays in
            // place.
            if (saved.Count > 0 && !Rooms.Same(newScene, tableScene)) Restore();
        }

        internal static void Restore()
        {
            if (saved.Count == 0) return;
            try
            {
                foreach (Saved s in saved)
                    for (int d = 0; d < s.Diffs.Length; d++)
                    {
                        s.Info.hpFullDict[s.Diffs[d]] = s.OldFull[d];
                        if (s.OldPhase[d] >= 0) s.Info.phases[0].hpDict[s.Diffs[d]] = s.OldPhase[d];
                    }
                Plugin.Log.LogInfo("Здоровье призывов в таблице GoP возвращено.");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Здоровье призывов в таблице GoP не возвращено: {e.Message}");
            }
            // Cleared even when restoring failed, so the same snapshot is not applied again by a
            // later call.
            saved.Clear();
            tableScene = null;
        }

        // Ванильное здоровье призыва: сохранённое до подмены, иначе текущее из таблицы GoP; 0 — неизвестно.
        internal static int VanillaHp(string key, string difficulty)
        {
            try
            {
                // While a patch is live the table holds the override, so the snapshot is checked
                // first.
                foreach (Saved s in saved)
                    if (s.Key == key)
                        for (int d = 0; d < s.Diffs.Length; d++)
                            if (s.Diffs[d] == difficulty) return s.OldFull[d];
                EnemyHp info;
                int full;
                if (key != null && difficulty != null && EnemyHp.enemies.TryGetValue(key, out info)
                    && info.hpFullDict != null && info.hpFullDict.TryGetValue(difficulty, out full))
                    return full;
            }
            catch (System.Exception) { }
            // An unknown key or difficulty, or any exception, gives 0.
            return 0;
        }
    }
}
