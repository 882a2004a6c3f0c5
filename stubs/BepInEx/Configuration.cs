// Stand-in for the BepInEx mod loader: settings kept in a .cfg file under BepInEx/config, bound with
// defaults and descriptions, saved on every change and read back on the next start.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// BepInEx rejects names with leading or trailing spaces or characters such as = or [ ] by
        /// throwing. This stub takes any section and key.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// BepInEx throws when minValue is not below maxValue. This stub takes any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        /// <summary>
        /// BepInEx throws on a null or empty list. This stub accepts an empty one, and Clamp then
        /// gives default(T).
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T)) { AcceptableValues = acceptableValues; }
        public override object Clamp(object value) =>
            value is T t && AcceptableValues.Any(v => v.Equals(t)) ? value : AcceptableValues.FirstOrDefault();
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue() => TomlText.Write(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            // BepInEx logs a warning when a value cannot be parsed. This stub keeps the current
            // value silently.
            try { BoxedValue = TomlText.Read(value, SettingType); }
            catch (Exception) { /* an unreadable value keeps the current one, as a typo in the file should */ }
        }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>Reads and writes setting values as the plain text of the .cfg file.</summary>
    internal static class TomlText
    {
        public static string Write(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString().Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        public static object Read(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(string)) return text.Replace("\\n", "\n").Replace("\\r", "\r").Replace("\\\\", "\\");
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// One .cfg file: sections of "Key = value" lines with "##" description comments. Values read
    /// from the file before an entry is bound are kept as text and applied when it is bound.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new();
        private readonly string _owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, string ownerName = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerName;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public int Count => _entries.Count;
        public IEnumerable<ConfigDefinition> Keys => _entries.Keys;

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// BepInEx throws here for a setting type its converter does not support. This stub binds
        /// any T.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            lock (_entries)
            {
                if (_entries.TryGetValue(def, out var existing))
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new ArgumentException($"{def} is bound already with type {existing.SettingType.Name}");
                }
                var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
                _entries[def] = entry;
                if (_orphans.TryGetValue(def, out string text))
                {
                    bool save = SaveOnConfigSet;
                    SaveOnConfigSet = false;
                    entry.SetSerializedValue(text);
                    SaveOnConfigSet = save;
                    _orphans.Remove(def);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            lock (_entries)
            {
                _entries.TryGetValue(new ConfigDefinition(section, key), out var e);
                entry = e as ConfigEntry<T>;
                return entry != null;
            }
        }

        /// <summary>
        /// BepInEx also raises a file-wide SettingChanged event here. This stub only saves.
        /// </summary>
        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
        }

        /// <summary>Reads the file again: bound entries take its values, others are kept for later.</summary>
        public void Reload()
        {
            lock (_entries)
            {
                string section = "";
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value);
                    else _orphans[def] = value;
                }
                SaveOnConfigSet = save;
            }
        }

        /// <summary>Writes every bound entry, and the values of the file that nothing bound yet.</summary>
        public void Save()
        {
            lock (_entries)
            {
                var sb = new StringBuilder();
                if (_owner != null) sb.AppendLine("## Settings file was created by plugin " + _owner).AppendLine();
                var sections = _entries.Keys.Select(k => k.Section).Concat(_orphans.Keys.Select(k => k.Section))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    sb.AppendLine("[" + section + "]").AppendLine();
                    foreach (var kv in _entries.Where(e => e.Key.Section == section).OrderBy(e => e.Key.Key, StringComparer.Ordinal))
                    {
                        var e = kv.Value;
                        foreach (string d in e.Description.Description.Split('\n').Where(d => d.Length > 0))
                            sb.AppendLine("## " + d.TrimEnd('\r'));
                        sb.AppendLine("# Setting type: " + e.SettingType.Name);
                        sb.AppendLine("# Default value: " + TomlText.Write(e.DefaultValue, e.SettingType));
                        if (e.Description.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                        else if (e.SettingType.IsEnum) sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(e.SettingType)));
                        sb.AppendLine(kv.Key.Key + " = " + e.GetSerializedValue()).AppendLine();
                    }
                    foreach (var kv in _orphans.Where(o => o.Key.Section == section))
                        sb.AppendLine(kv.Key.Key + " = " + kv.Value).AppendLine();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            lock (_entries) return _entries.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
