// Stand-in for BepInEx.Configuration: a ConfigFile kept as a plain "[Section]" / "Key = Value"
// file, whose entries read the stored value or write their default, clamp to their acceptable
// values, and save the file whenever a Value changes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No bounds check here; BepInEx's constructor throws when minValue is not lower than
        /// maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    /// <summary>A value outside the list becomes the list's first value.</summary>
    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;

        public T[] AcceptableValues { get; }

        public override object Clamp(object value) =>
            value is T item && AcceptableValues.Any(v => v.Equals(item)) ? value : AcceptableValues[0];
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// Tags are dropped in this stub, while BepInEx keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() =>
            MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public static KeyboardShortcut Deserialize(string text)
        {
            try
            {
                KeyCode[] keys = text.Split('+').Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part.Trim(), true)).ToArray();
                return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch { return Empty; }
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, ConfigDescription description, object defaultValue)
        {
            Section = section;
            Key = key;
            Description = description;
            DefaultValue = defaultValue;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description, defaultValue)
        {
            _file = file;
            _value = ClampValue(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                T clamped = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(clamped, _value)) return;
                _value = clamped;
                _file.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal void Load(T value) => _value = ClampValue(value);

        private T ClampValue(T value) =>
            Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), string> _stored = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_stored.TryGetValue((section, key), out string text) && TryParse(text, out T stored)) entry.Load(stored);
            _entries[(section, key)] = entry;
            Save();
            return entry;
        }

        /// <summary>
        /// Each entry gets only its description, default and value; BepInEx's Save also writes "#
        /// Setting type" and acceptable-value lines, so files written here differ from real ones.
        /// </summary>
        public void Save()
        {
            var builder = new StringBuilder();
            IEnumerable<(string Section, string Key)> keys = _entries.Keys.Concat(_stored.Keys).Distinct();
            foreach (IGrouping<string, (string Section, string Key)> section in keys.GroupBy(k => k.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                builder.Append('[').Append(section.Key).Append("]\n\n");
                foreach ((string Section, string Key) key in section)
                {
                    if (_entries.TryGetValue(key, out ConfigEntryBase entry))
                    {
                        if (!string.IsNullOrEmpty(entry.Description?.Description)) builder.Append("## ").Append(entry.Description.Description).Append('\n');
                        builder.Append("# Default value: ").Append(Format(entry.DefaultValue)).Append('\n');
                        builder.Append(key.Key).Append(" = ").Append(Format(entry.BoxedValue)).Append("\n\n");
                    }
                    else builder.Append(key.Key).Append(" = ").Append(_stored[key]).Append("\n\n");
                }
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, builder.ToString(), new UTF8Encoding(false));
        }

        private void Read()
        {
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals <= 0) continue;
                _stored[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        private static string Format(object value)
        {
            switch (value)
            {
                case bool flag: return flag ? "true" : "false";
                case IFormattable formattable: return formattable.ToString(null, CultureInfo.InvariantCulture);
                default: return value?.ToString() ?? string.Empty;
            }
        }

        private static bool TryParse<T>(string text, out T value)
        {
            value = default;
            try
            {
                object parsed;
                if (typeof(T) == typeof(string)) parsed = text;
                else if (typeof(T) == typeof(KeyboardShortcut)) parsed = KeyboardShortcut.Deserialize(text);
                else if (typeof(T).IsEnum) parsed = Enum.Parse(typeof(T), text, true);
                else parsed = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                value = (T)parsed;
                return true;
            }
            catch { return false; }
        }
    }
}
