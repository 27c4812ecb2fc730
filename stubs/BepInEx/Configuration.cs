// Stand-in for BepInEx.Configuration: an ini-like settings file whose bound entries take the value already in the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // Only null names are rejected here; BepInEx also throws ArgumentException for a
            // section or key with leading or trailing whitespace, or with characters such as '=',
            // '[' or ']'.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description)
        {
            Description = description ?? "";
        }

        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigFile.ToText(BoxedValue, SettingType);

        /// <summary>Takes a value read from the file; one that does not parse is ignored with a warning.</summary>
        public void SetSerializedValue(string value)
        {
            // Only format, overflow, argument and invalid-cast failures are caught here, so any
            // other exception escapes; BepInEx catches every exception, logs this same warning and
            // keeps the old value.
            try
            {
                BoxedValue = ConfigFile.FromText(value, SettingType);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException || e is InvalidCastException)
            {
                ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        internal void WriteDescription(StreamWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + ConfigFile.ToText(DefaultValue, SettingType));
        }
    }

    /// <summary>A bound setting. Setting Value to something new saves the file.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _typedValue = defaultValue;
        }

        public T Value
        {
            get => _typedValue;
            set
            {
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                // This stub saves on every change and raises no event; BepInEx also fires
                // SettingChanged and saves only while the file's SaveOnConfigSet is true.
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>
    /// The settings file: "[Section]" headers, "## description" and "# type/default" comments, "Key = value" lines.
    /// Values in the file that no entry is bound to yet are kept and handed to the entry when it is bound.
    /// </summary>
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphanedEntries = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _ownerMetadata;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Load();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");

            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
                return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, definition, defaultValue, new ConfigDescription(description));
            _entries[definition] = entry;
            if (_orphanedEntries.Remove(definition, out string stored))
                entry.SetSerializedValue(stored);
            Save();
            return entry;
        }

        /// <summary>Writes every bound entry (with its description) and every unbound value read from the file.</summary>
        public void Save()
        {
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            var lines = _entries.Select(kv => (definition: kv.Key, entry: kv.Value, value: kv.Value.GetSerializedValue()))
                .Concat(_orphanedEntries.Select(kv => (definition: kv.Key, entry: (ConfigEntryBase)null, value: kv.Value)));

            using var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false));
            if (_ownerMetadata != null)
            {
                writer.WriteLine($"## Settings file was created by plugin {_ownerMetadata.Name} v{_ownerMetadata.Version}");
                writer.WriteLine($"## Plugin GUID: {_ownerMetadata.GUID}");
                writer.WriteLine();
            }
            foreach (var section in lines.GroupBy(x => x.definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                writer.WriteLine($"[{section.Key}]");
                foreach (var line in section)
                {
                    writer.WriteLine();
                    line.entry?.WriteDescription(writer);
                    writer.WriteLine($"{line.definition.Key} = {line.value}");
                }
                writer.WriteLine();
            }
        }

        private void Load()
        {
            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                string[] split = line.Split(new[] { '=' }, 2);
                if (split.Length != 2) continue;

                var definition = new ConfigDefinition(section, split[0].Trim());
                string value = split[1].Trim();
                if (_entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else _orphanedEntries[definition] = value;
            }
        }

        /// <summary>
        /// Only strings, enums, decimal and primitive types can be bound here; BepInEx's converter
        /// also handles Unity types such as Color, Vector2 and Quaternion, as well as its own
        /// KeyboardShortcut.
        /// </summary>
        private static bool CanConvert(Type type) =>
            type == typeof(string) || type.IsEnum || (typeof(IConvertible).IsAssignableFrom(type) && type.IsPrimitive) || type == typeof(decimal);

        internal static string ToText(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value ?? "");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Escape(string text) =>
            text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char next = text[++i];
                    sb.Append(next switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => next });
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
