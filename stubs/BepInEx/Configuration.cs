// Stand-in for BepInEx.Configuration: ConfigFile with its .cfg text file, ConfigEntry, ConfigDefinition,
// ConfigDescription, the acceptable-value classes and the text form of each supported setting type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>Where a setting lives: its [Section] and its key.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => Section.GetHashCode() * 31 + Key.GetHashCode();
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>The help text of a setting, its optional value limits and free-form tags.</summary>
    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    /// <summary>Limits on the values of a setting.</summary>
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        /// <summary>The comment line written above the setting in the file.</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>Values from MinValue to MaxValue, both included; others are moved to the nearer end.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + Convert.ToString(MinValue, CultureInfo.InvariantCulture)
            + " to " + Convert.ToString(MaxValue, CultureInfo.InvariantCulture);
    }

    /// <summary>The common part of every setting, for code that does not know its type.</summary>
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && Description.AcceptableValues.ValueType != settingType)
                throw new ArgumentException("The acceptable values are for " + Description.AcceptableValues.ValueType.Name + ", not " + settingType.Name);
        }

        /// <summary>The value as it is written in the file.</summary>
        public string GetSerializedValue() => ConfigText.ToText(BoxedValue, SettingType);

        /// <summary>Sets the value from its file form; text that does not parse leaves the value as it is.</summary>
        public void SetSerializedValue(string value)
        {
            if (ConfigText.TryParse(value, SettingType, out object parsed)) BoxedValue = parsed;
        }

        protected object ClampValue(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    /// <summary>A bound setting. Setting Value clamps it, raises SettingChanged and lets the file save itself.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T typedValue;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            typedValue = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => typedValue;
            set
            {
                value = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(typedValue, value)) return;
                typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.EntryChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>
    /// The settings of one plugin and their .cfg file. Values in the file whose setting is not bound yet are
    /// kept aside, given to the setting when it is bound, and written back unchanged on Save.
    /// </summary>
    public class ConfigFile
    {
        readonly BepInPlugin owner;
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Bind order, which is also the order the file lists sections and settings in.
        readonly List<ConfigDefinition> order = new List<ConfigDefinition>();
        List<KeyValuePair<ConfigDefinition, string>> orphans = new List<KeyValuePair<ConfigDefinition, string>>();
        // Set while the file is being read, so values taken from it do not write the half-read file back.
        bool quiet;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys => order.ToList();

        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (!ConfigText.CanConvert(typeof(T)))
                throw new ArgumentException("Settings of type " + typeof(T).Name + " are not supported");
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                if (existing is ConfigEntry<T> same) return same;
                throw new InvalidOperationException("The setting " + definition + " is already bound as " + existing.SettingType.Name);
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            order.Add(definition);
            int found = orphans.FindLastIndex(p => p.Key == definition);
            if (found >= 0)
            {
                quiet = true;
                try { entry.SetSerializedValue(orphans[found].Value); }
                finally { quiet = false; }
                orphans.RemoveAll(p => p.Key == definition);
            }
            return entry;
        }

        /// <summary>Reads the file again: bound settings take its values, the rest is kept aside.</summary>
        public void Reload()
        {
            var read = new List<KeyValuePair<ConfigDefinition, string>>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                read.Add(new KeyValuePair<ConfigDefinition, string>(
                    new ConfigDefinition(section, line.Substring(0, eq).Trim()), line.Substring(eq + 1).Trim()));
            }
            var left = new List<KeyValuePair<ConfigDefinition, string>>();
            quiet = true;
            try
            {
                foreach (var pair in read)
                {
                    if (entries.TryGetValue(pair.Key, out ConfigEntryBase entry)) entry.SetSerializedValue(pair.Value);
                    else
                    {
                        // A key written twice keeps its last value.
                        left.RemoveAll(p => p.Key == pair.Key);
                        left.Add(pair);
                    }
                }
            }
            finally { quiet = false; }
            orphans = left;
        }

        /// <summary>Writes every setting, with its description, type, default and limits as comments.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            if (owner != null)
            {
                text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                text.AppendLine("## Plugin GUID: " + owner.GUID);
            }
            else text.AppendLine("## Settings file");
            text.AppendLine();

            var sections = order.Select(d => d.Section).Concat(orphans.Select(p => p.Key.Section)).Distinct().ToList();
            foreach (string section in sections)
            {
                text.AppendLine("[" + section + "]");
                text.AppendLine();
                foreach (ConfigDefinition definition in order.Where(d => d.Section == section))
                {
                    ConfigEntryBase entry = entries[definition];
                    string description = entry.Description.Description;
                    if (description.Length > 0)
                        foreach (string line in description.Replace("\r", "").Split('\n'))
                            text.AppendLine("## " + line);
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + ConfigText.ToText(entry.DefaultValue, entry.SettingType));
                    if (entry.Description.AcceptableValues != null)
                        text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    else if (entry.SettingType.IsEnum)
                        text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                    text.AppendLine(definition.Key + " = " + entry.GetSerializedValue());
                    text.AppendLine();
                }
                foreach (var orphan in orphans.Where(p => p.Key.Section == section))
                {
                    text.AppendLine(orphan.Key.Key + " = " + orphan.Value);
                    text.AppendLine();
                }
            }

            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        internal void EntryChanged()
        {
            if (SaveOnConfigSet && !quiet) Save();
        }
    }

    /// <summary>The text form of each supported setting type, as written in and read from the .cfg file.</summary>
    internal static class ConfigText
    {
        public static bool CanConvert(Type type) =>
            type == typeof(string) || type.IsEnum || type.IsPrimitive || type == typeof(decimal)
            || type == typeof(Color) || type == typeof(KeyboardShortcut);

        public static string ToText(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value ?? "");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(Color)) return ColorToHex((Color)value);
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (type.IsEnum) return value.ToString();
            // Invariant culture, so 0.9f is always "0.9" and never "0,9"; .NET writes the shortest text that reads back the same.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            if (text == null) return false;
            text = text.Trim();
            if (type == typeof(string)) { value = Unescape(text); return true; }
            if (type == typeof(bool))
            {
                if (!bool.TryParse(text, out bool b)) return false;
                value = b;
                return true;
            }
            if (type == typeof(Color))
            {
                if (!TryParseHex(text, out Color c)) return false;
                value = c;
                return true;
            }
            if (type == typeof(KeyboardShortcut))
            {
                if (!KeyboardShortcut.TryParse(text, out KeyboardShortcut k)) return false;
                value = k;
                return true;
            }
            if (type.IsEnum)
            {
                // Enums are written by name; a bare number would pick an arbitrary value (for KeyCode, "1" is not Alpha1).
                if (text.Length == 0 || char.IsDigit(text[0]) || text[0] == '-') return false;
                if (!Enum.TryParse(type, text, true, out object e)) return false;
                value = e;
                return true;
            }
            try
            {
                value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidCastException)
            {
                return false;
            }
        }

        // Color is written as RRGGBBAA, each channel rounded to a byte.
        static string ColorToHex(Color c)
        {
            int Byte(float f) => Mathf.RoundToInt(Mathf.Clamp01(f) * 255f);
            return Byte(c.r).ToString("X2") + Byte(c.g).ToString("X2") + Byte(c.b).ToString("X2") + Byte(c.a).ToString("X2");
        }

        // Reads RRGGBBAA or RRGGBB (alpha 1), with or without a leading '#'.
        static bool TryParseHex(string text, out Color color)
        {
            color = default(Color);
            if (text.StartsWith("#")) text = text.Substring(1);
            if (text.Length != 6 && text.Length != 8) return false;
            if (!uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint n)) return false;
            if (text.Length == 6) n = (n << 8) | 0xFF;
            color = new Color(((n >> 24) & 0xFF) / 255f, ((n >> 16) & 0xFF) / 255f, ((n >> 8) & 0xFF) / 255f, (n & 0xFF) / 255f);
            return true;
        }

        // A string value must stay on one line of the file.
        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        static string Unescape(string s)
        {
            var result = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { result.Append(c); continue; }
                char next = s[++i];
                result.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next == 't' ? '\t' : next);
            }
            return result.ToString();
        }
    }
}
