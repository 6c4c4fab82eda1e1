// Stand-in for BepInEx's BepInEx.Configuration.ConfigFile, written from the plug-in's calls: a real text .cfg
// file of [Section] blocks, "## description" and "# ..." comment lines and "Key = value" lines.
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new("BepInEx");

        private readonly List<ConfigEntryBase> entries = new();
        // Values read from the file whose setting is not bound (yet); Bind takes them, Save keeps them.
        private readonly Dictionary<ConfigDefinition, string> orphans = new();
        private readonly BepInPlugin? owner;
        private bool loading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin? ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>Whether a changed value (and a new setting) is written to the file at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Finds or makes the setting. A new one takes the value the file holds for it, if any, and is saved with SaveOnConfigSet.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription? configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            lock (entries)
            {
                ConfigEntryBase? bound = entries.Find(e => e.Definition.Equals(configDefinition));
                if (bound != null)
                    return bound as ConfigEntry<T> ?? throw new InvalidOperationException($"{configDefinition} is already bound as {bound.SettingType.Name}.");
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries.Add(entry);
                if (orphans.TryGetValue(configDefinition, out string? stored))
                {
                    orphans.Remove(configDefinition);
                    loading = true;
                    try { entry.SetSerializedValue(stored); }
                    finally { loading = false; }
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>Forgets the setting and any value the file held for it; true if there was one.</summary>
        public bool Remove(ConfigDefinition key)
        {
            lock (entries)
                return entries.RemoveAll(e => e.Definition.Equals(key)) + (orphans.Remove(key) ? 1 : 0) != 0;
        }

        /// <summary>Reads the file again: bound settings take its values (raising SettingChanged where they differ),
        /// other keys are kept for a later Bind.</summary>
        public void Reload()
        {
            lock (entries)
            {
                orphans.Clear();
                string section = "";
                loading = true;
                try
                {
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            section = line.Substring(1, line.Length - 2).Trim();
                            continue;
                        }
                        int split = line.IndexOf('=');
                        if (split < 0) continue;
                        var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                        string value = line.Substring(split + 1).Trim();
                        ConfigEntryBase? entry = entries.Find(e => e.Definition.Equals(definition));
                        if (entry != null) entry.SetSerializedValue(value);
                        else orphans[definition] = value;
                    }
                }
                finally
                {
                    loading = false;
                }
            }
        }

        /// <summary>Writes every setting (and every unbound value read from the file) to the file.</summary>
        public void Save()
        {
            lock (entries)
            {
                string? folder = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                using var writer = new StreamWriter(ConfigFilePath, false, new System.Text.UTF8Encoding(false));
                if (owner != null)
                {
                    writer.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                    writer.WriteLine("## Plugin GUID: " + owner.GUID);
                    writer.WriteLine();
                }
                IEnumerable<string> sections = entries.Select(e => e.Definition.Section).Concat(orphans.Keys.Select(k => k.Section))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    writer.WriteLine("[" + section + "]");
                    writer.WriteLine();
                    foreach (ConfigEntryBase entry in entries.Where(e => e.Definition.Section == section))
                    {
                        entry.WriteDescription(writer);
                        writer.WriteLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                        writer.WriteLine();
                    }
                    foreach (var orphan in orphans.Where(o => o.Key.Section == section))
                    {
                        writer.WriteLine(orphan.Key.Key + " = " + orphan.Value);
                        writer.WriteLine();
                    }
                }
            }
        }

        /// <summary>A setting's value changed: the file is saved, unless the change came from reading it.</summary>
        internal void Changed()
        {
            if (SaveOnConfigSet && !loading) Save();
        }
    }
}
