// Stand-in for BepInEx.Configuration: a .cfg file of [Section] blocks and "Key = Value" lines,
// read when the file is opened and written by Save, so a value set at run time is there after a
// restart.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        /// <summary>
        /// Section and key are stored as given, with no check; BepInEx's own ConfigDefinition
        /// throws ArgumentException for names holding characters such as brackets, quotes or line
        /// breaks.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description) { Description = description ?? string.Empty; }
        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription(null);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() { return ConfigFile.Serialize(BoxedValue, SettingType); }

        /// <summary>Parses the text as the entry's type; throws when it cannot.</summary>
        public void SetSerializedValue(string value) { BoxedValue = ConfigFile.Deserialize(value, SettingType); }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get { return _value; }
            // In this stub the setter only stores the value. In BepInEx it also raises
            // SettingChanged and saves the file when SaveOnConfigSet is on. Here a change reaches
            // disk only through a later Save or a later Bind with SaveOnConfigSet on.
            set { _value = value; }
        }

        public override object BoxedValue
        {
            get { return _value; }
            set { _value = (T)value; }
        }
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _orphans = new Dictionary<string, string>(StringComparer.Ordinal);

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            SaveOnConfigSet = saveOnInit;
            if (File.Exists(configPath)) Read(File.ReadAllLines(configPath));
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Any T binds here, and a type that Convert.ChangeType cannot handle fails only later,
        /// when a stored value is read back; BepInEx throws ArgumentException from Bind for a type
        /// it has no converter for.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            foreach (ConfigEntryBase e in _entries)
                if (e.Definition.Section == section && e.Definition.Key == key) return (ConfigEntry<T>)e;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            string raw;
            if (_orphans.TryGetValue(section + "\n" + key, out raw))
            {
                try { entry.SetSerializedValue(raw); }
                catch (Exception) { /* a value that does not parse keeps the default */ }
            }
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public ConfigEntryBase[] GetConfigEntries() { return _entries.ToArray(); }

        public void Save()
        {
            var sb = new StringBuilder();
            var sections = new SortedDictionary<string, List<ConfigEntryBase>>(StringComparer.Ordinal);
            foreach (ConfigEntryBase e in _entries)
            {
                if (!sections.TryGetValue(e.Definition.Section, out List<ConfigEntryBase> list))
                    sections[e.Definition.Section] = list = new List<ConfigEntryBase>();
                list.Add(e);
            }
            foreach (var kv in sections)
            {
                sb.Append('[').Append(kv.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in kv.Value)
                {
                    foreach (string line in e.Description.Description.Split('\n'))
                        if (line.Length > 0) sb.Append("## ").Append(line).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Serialize(e.DefaultValue, e.SettingType)).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        private void Read(string[] lines)
        {
            string section = string.Empty;
            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                _orphans[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        internal static string Serialize(object value, Type type)
        {
            if (value == null) return string.Empty;
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString().Replace("\n", "\\n");
        }

        internal static object Deserialize(string text, Type type)
        {
            text = text ?? string.Empty;
            if (type == typeof(string)) return text.Replace("\\n", "\n");
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
