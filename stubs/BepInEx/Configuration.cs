// Stand-in for BepInEx.Configuration's config file and entries (plain replacement; the loader cannot be had here).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration {
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition> {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key) {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription {
        public static ConfigDescription Empty { get; } = new("");
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase {
        /// <summary>
        /// The value type is dropped in this stub; BepInEx keeps it in a ValueType property.
        /// </summary>
        protected AcceptableValueBase(Type valueType) { }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    // The cfg file's text form of each setting type: bool, numbers (invariant culture), string, enums, KeyboardShortcut.
    public static class TomlTypeConverter {
        public static string ConvertToString(object value, Type valueType) => value switch {
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            IFormattable x => x.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };

        // Throws when the text does not parse as valueType.
        public static object ConvertToValue(string value, Type valueType) {
            if (valueType == typeof(string)) return value;
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
    }

    public abstract class ConfigEntryBase {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description) {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>
        /// Throws on text that does not parse as SettingType. BepInEx's own SetSerializedValue
        /// catches that, logs a warning and keeps the old value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);

        public void WriteDescription(StringBuilder text) {
            if (Description.Description != "") text.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            text.AppendLine("# Setting type: " + SettingType.Name);
            text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) text.AppendLine(Description.AcceptableValues.ToDescriptionString());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase {
        private T _value;
        public event EventHandler SettingChanged;

        public ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description) => _value = defaultValue;

        public T Value {
            get => _value;
            set {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("Config");
        private readonly BepInPlugin _owner;
        private bool _reloading;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new();
        // Values read from the file whose entry is not bound (yet); Bind takes them, Save keeps them.
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null) {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntryBase this[string section, string key] => Entries[new ConfigDefinition(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) {
            var definition = new ConfigDefinition(section, key);
            if (Entries.TryGetValue(definition, out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            Entries[definition] = entry;
            if (OrphanedEntries.TryGetValue(definition, out string text)) {
                OrphanedEntries.Remove(definition);
                try {
                    entry.SetSerializedValue(text);
                } catch (Exception e) {
                    Log.LogWarning($"Config value of setting \"{definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}");
                }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void OnSettingChanged(ConfigEntryBase entry) {
            if (SaveOnConfigSet && !_reloading) Save();
        }

        // Reads the file; a value that does not parse for its bound entry throws before anything is applied.
        public void Reload() {
            var values = new List<(ConfigDefinition definition, string value)>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath)) {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                string[] pair = line.Split(new[] { '=' }, 2);
                if (pair.Length == 2) values.Add((new ConfigDefinition(section, pair[0].Trim()), pair[1].Trim()));
            }
            foreach (var (definition, value) in values) {
                // Every bound value is converted first, so one bad value throws out of Reload and
                // leaves all entries unchanged. BepInEx instead logs a warning for that setting
                // and still applies the others.
                if (Entries.TryGetValue(definition, out ConfigEntryBase entry)) TomlTypeConverter.ConvertToValue(value, entry.SettingType);
            }
            _reloading = true;
            try {
                OrphanedEntries.Clear();
                foreach (var (definition, value) in values) {
                    if (Entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[definition] = value;
                }
            } finally {
                _reloading = false;
            }
        }

        public void Save() {
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            var text = new StringBuilder();
            if (_owner != null) {
                text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                text.AppendLine($"## Plugin GUID: {_owner.GUID}").AppendLine();
            }
            var all = Entries.Select(kv => (definition: kv.Key, entry: kv.Value, value: kv.Value.GetSerializedValue()))
                .Concat(OrphanedEntries.Select(kv => (definition: kv.Key, entry: (ConfigEntryBase)null, value: kv.Value)));
            foreach (var section in all.GroupBy(x => x.definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal)) {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (var (definition, entry, value) in section) {
                    entry?.WriteDescription(text);
                    text.AppendLine($"{definition.Key} = {value}").AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
