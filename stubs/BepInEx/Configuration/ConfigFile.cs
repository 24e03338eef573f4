// Stand-in for the host (BepInEx 5): settings bound by a plug-in, kept in a .cfg file in
// BepInEx's layout ("[Section]" headers, "## description", "Key = Value" lines).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file for keys not bound yet; saved back as they were.
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys => entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        // A key bound again gives the same entry; a value in the file replaces the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out ConfigEntryBase had)) return (ConfigEntry<T>)had;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            entries[def] = entry;
            if (orphans.TryGetValue(def, out string text))
            {
                orphans.Remove(def);
                entry.SetSerializedValue(text);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            // Orphans from an earlier read are kept here, so a key since dropped from the file is
            // still saved back; BepInEx 5 clears them before reading.
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else orphans[def] = value;
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null)
                sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version)
                  .Append('\n').Append("## Plugin GUID: ").Append(owner.GUID).Append("\n\n");
            var all = entries.Select(e => (def: e.Key, entry: e.Value, text: e.Value.GetSerializedValue()))
                .Concat(orphans.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, text: o.Value)));
            foreach (var group in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n");
                foreach (var x in group.OrderBy(x => x.def.Key, StringComparer.Ordinal))
                {
                    sb.Append('\n');
                    if (x.entry != null)
                    {
                        if (x.entry.Description.Description.Length > 0)
                            sb.Append("## ").Append(x.entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                        sb.Append("# Setting type: ").Append(x.entry.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(x.entry.DefaultValue, x.entry.SettingType)).Append('\n');
                        // For an enum setting with no acceptable values this stub writes no list;
                        // BepInEx 5 writes "# Acceptable values:" with the enum's names, plus a
                        // line on combining them when the enum has Flags.
                        if (x.entry.Description.AcceptableValues != null) sb.Append(x.entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    }
                    sb.Append(x.def.Key).Append(" = ").Append(x.text).Append('\n');
                }
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
