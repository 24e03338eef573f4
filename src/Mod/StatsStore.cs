using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Encore
{
    // Записи статистики: stats.json рядом с presets.json. Файл читается при первом обращении,
    // так что запись никогда не затирает непрочитанный файл.
    // The records live in stats.json beside presets.json. The file is read on first use, so a
    // save never overwrites a file that was not read.
    internal static class Stats
    {
        static StatsData data;

        /// <summary>
        /// Changes on every save, clear and rename, so the stats tab knows to rebuild its rows.
        /// </summary>
        internal static int Revision;

        static string FilePath
        {
            get { return Path.Combine(Path.GetDirectoryName(PresetStore.FilePath), "stats.json"); }
        }

        static StatsData Data
        {
            get { if (data == null) Load(); return data; }
        }

        static void Load()
        {
            data = new StatsData();
            try
            {
                if (!File.Exists(FilePath)) return;
                StatsData loaded = JsonConvert.DeserializeObject<StatsData>(File.ReadAllText(FilePath));
                if (loaded == null) return;
                if (loaded.Presets == null) loaded.Presets = new Dictionary<string, PresetStats>();
                if (loaded.Bosses == null) loaded.Bosses = new Dictionary<string, BossStats>();
                data = loaded;
            }
            catch (Exception ex)
            {
                // As with presets, an unreadable file is copied aside before the next save
                // replaces it.
                Plugin.Log.LogWarning("stats.json не прочитан, делаю копию .bad и начинаю заново: " + ex.Message);
                try { File.Copy(FilePath, FilePath + ".bad", true); } catch { }
            }
        }

        // Get or create.
        internal static PresetStats Preset(string key)
        {
            PresetStats s;
            if (!Data.Presets.TryGetValue(key, out s)) Data.Presets[key] = s = new PresetStats();
            return s;
        }

        internal static BossStats Boss(string key)
        {
            BossStats s;
            if (!Data.Bosses.TryGetValue(key, out s)) Data.Bosses[key] = s = new BossStats();
            return s;
        }

        // Lookups only: null when there is no record yet.
        internal static PresetStats FindPreset(string key)
        {
            PresetStats s;
            return key != null && Data.Presets.TryGetValue(key, out s) ? s : null;
        }

        internal static BossStats FindBoss(string key)
        {
            BossStats s;
            return key != null && Data.Bosses.TryGetValue(key, out s) ? s : null;
        }

        // "Widow | Ascended", then " | phase 2 | speed 150 | build N" when there is a variant.
        internal static string BossKey(string boss, string difficulty, string variant)
        {
            return SpeedMath.PresetKey(boss + " | " + difficulty, variant);
        }

        internal static void Save()
        {
            Revision++;
            try
            {
                string json = JsonConvert.SerializeObject(Data, Formatting.Indented);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // Through a temporary file, like presets.json, so a failed write leaves the old
                // file intact.
                string tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, json);
                File.Copy(tmp, FilePath, true);
                File.Delete(tmp);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Не удалось сохранить stats.json: " + ex.Message);
            }
        }

        internal static void Clear()
        {
            data = new StatsData();
            Save();
        }

        /// <summary>
        /// Moves the preset's own key and all its speed and build variant keys to the new name. A
        /// record already kept under a moved-to key is replaced.
        /// </summary>
        internal static void RenamePreset(string oldName, string newName)
        {
            // The stats tab shows records by name, so it must rebuild even when nothing moves.
            Revision++;
            if (oldName == null || newName == null || oldName == newName) return;
            var keys = new List<string>();
            foreach (string key in Data.Presets.Keys)
                if (key == oldName || SpeedMath.IsVariantKeyOf(key, oldName)) keys.Add(key);
            if (keys.Count == 0) return;
            // All old keys go first, so a moved record never lands on a key that is still to move.
            var moved = new Dictionary<string, PresetStats>();
            foreach (string key in keys)
            {
                moved[newName + key.Substring(oldName.Length)] = Data.Presets[key];
                Data.Presets.Remove(key);
            }
            foreach (var kv in moved) Data.Presets[kv.Key] = kv.Value;
            Save();
        }
    }
}
