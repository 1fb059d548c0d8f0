// Stand-in for BepInEx.Configuration's ConfigFile (BepInEx 5): a real .cfg file of sections, commented entries and values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private bool _quiet;   // no save while binding or reloading

        /// <summary>Values read from the file that no Bind has claimed (kept and written back).</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public BepInPlugin OwnerMetadata { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            if (_entries.TryGetValue(configDefinition, out var existing))
                return existing as ConfigEntry<T> ?? throw new InvalidOperationException($"{configDefinition} is already bound as {existing.SettingType}.");
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            _quiet = true;
            try
            {
                if (OrphanedEntries.TryGetValue(configDefinition, out var saved))
                {
                    entry.SetSerializedValue(saved);
                    OrphanedEntries.Remove(configDefinition);
                }
            }
            finally { _quiet = false; }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file: bound entries take its values, the rest are kept as orphans.</summary>
        public void Reload()
        {
            // In this stub Reload raises no ConfigReloaded event, unlike BepInEx, whose ConfigFile
            // raises that event once the file has been read.
            OrphanedEntries.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            _quiet = true;
            try
            {
                foreach (var entry in _entries.Values)
                    if (OrphanedEntries.TryGetValue(entry.Definition, out var value))
                    {
                        entry.SetSerializedValue(value);
                        OrphanedEntries.Remove(entry.Definition);
                    }
            }
            finally { _quiet = false; }
        }

        /// <summary>Writes every entry (and orphan) under its section, with its description as comments.</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            if (OwnerMetadata != null)
                sb.Append("## Settings file was created by plugin ").Append(OwnerMetadata.Name).Append(" v").Append(OwnerMetadata.Version)
                  .Append('\n').Append("## Plugin GUID: ").Append(OwnerMetadata.GUID).Append("\n\n");
            var sections = _entries.Keys.Concat(OrphanedEntries.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                sb.Append('[').Append(section).Append("]\n");
                foreach (var entry in _entries.Values.Where(e => e.Definition.Section == section))
                {
                    sb.Append('\n');
                    entry.WriteDescription(sb);
                    sb.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n');
                }
                foreach (var orphan in OrphanedEntries.Where(o => o.Key.Section == section))
                    sb.Append('\n').Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append('\n');
                sb.Append('\n');
            }
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(true));
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !_quiet) Save();
        }

        // The entries, as a dictionary keyed by section and key.
        public ConfigEntryBase this[ConfigDefinition key]
        {
            get => _entries[key];
            set => throw new NotSupportedException("Use Bind to add entries.");
        }
        public ICollection<ConfigDefinition> Keys => _entries.Keys.ToList();
        public ICollection<ConfigEntryBase> Values => _entries.Values.ToList();
        public int Count => _entries.Count;
        public bool IsReadOnly => false;
        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) => _entries.TryGetValue(key, out value);
        public bool Remove(ConfigDefinition key) => _entries.Remove(key);
        public void Clear() => _entries.Clear();
        public void Add(ConfigDefinition key, ConfigEntryBase value) => throw new NotSupportedException("Use Bind to add entries.");
        void ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Add(item.Key, item.Value);
        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)_entries).Contains(item);
        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex) => ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)_entries).CopyTo(array, arrayIndex);
        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)_entries).Remove(item);
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
