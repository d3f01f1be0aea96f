// Stand-in for the BepInEx mod loader: a plain stand-in so the mod's code runs; not BepInEx's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    // A plugin's settings and their text file: read when created, written whole at each Bind and
    // change, the entries grouped by section.
    public partial class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly BepInPlugin _owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigEntryBase> _order = new List<ConfigEntryBase>();
        // Values read from the file whose entry is not bound yet; kept when the file is written.
        private readonly Dictionary<ConfigDefinition, string> _unbound = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing))
                return (ConfigEntry<T>)existing;

            // No check is made that T can be converted to text; BepInEx's Bind throws
            // ArgumentException for a type its converter does not support.
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            if (_unbound.TryGetValue(definition, out var text))
            {
                _unbound.Remove(definition);
                if (TryParse(definition, text, typeof(T), out var read))
                    entry.SetWithoutEvent((T)read);
            }
            _entries.Add(definition, entry);
            _order.Add(entry);
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        // Reads the file again: bound entries take its values (raising their events), the others wait.
        public void Reload()
        {
            // Values left unbound by an earlier read stay; BepInEx clears them before reading and
            // raises its ConfigReloaded event afterwards, which this stub does not have.
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int split = line.IndexOf('=');
                if (split < 0)
                    continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                var text = line.Substring(split + 1).Trim();
                if (_entries.TryGetValue(definition, out var entry))
                {
                    if (TryParse(definition, text, entry.SettingType, out var read))
                        entry.BoxedValue = read;
                }
                else
                {
                    _unbound[definition] = text;
                }
            }
        }

        public void Save()
        {
            var directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            var text = new StringBuilder();
            if (_owner != null)
            {
                text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                text.AppendLine($"## Plugin GUID: {_owner.GUID}");
                text.AppendLine();
            }

            var sections = _order.Select(e => e.Definition.Section).Concat(_unbound.Keys.Select(k => k.Section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                text.AppendLine($"[{section}]");
                text.AppendLine();
                foreach (var entry in _order.Where(e => e.Definition.Section == section))
                {
                    entry.WriteDescription(text);
                    text.AppendLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}".TrimEnd());
                    text.AppendLine();
                }
                foreach (var pair in _unbound.Where(p => p.Key.Section == section))
                {
                    text.AppendLine($"{pair.Key.Key} = {pair.Value}");
                    text.AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet)
                Save();
            // A handler that throws stops the handlers after it and leaves this method; BepInEx
            // calls each handler in turn and logs such an exception.
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        internal static bool TryParse(ConfigDefinition definition, string text, Type type, out object value)
        {
            try
            {
                value = TomlTypeConverter.ConvertToValue(text, type);
                return true;
            }
            catch (Exception e)
            {
                Log.LogWarning($"Config value of setting \"{definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}");
                value = null;
                return false;
            }
        }
    }

    public sealed partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // Section and key are taken unchecked; BepInEx throws for a null one and for
            // characters such as '=', '[', ']' or a newline.
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public sealed partial class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }
}
