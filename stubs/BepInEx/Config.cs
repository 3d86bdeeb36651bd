// Stand-in for BepInEx's configuration (BepInEx.Configuration.ConfigFile, ConfigEntry, ...): reads and
// writes a plugin's .cfg file (`[Section]`, `Key = value`, `#` comments) the way BepInEx lays it out.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Any section and key are accepted here. BepInEx's constructor throws on null, on
        /// surrounding whitespace and on characters such as '=' or ']'.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) { return other != null && Section == other.Section && Key == other.Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return HashCode.Combine(Section, Key); }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description becomes empty here, while BepInEx's constructor throws
            // ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// A reversed range is accepted here, while BepInEx's constructor throws when the minimum
        /// is above the maximum.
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

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + Toml.Write(MinValue, typeof(T)) + " to " + Toml.Write(MaxValue, typeof(T));
        }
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

        public string GetSerializedValue() { return Toml.Write(BoxedValue, SettingType); }

        /// <summary>
        /// A parse failure throws out of this method, while BepInEx's SetSerializedValue catches it
        /// and logs a warning itself.
        /// </summary>
        public void SetSerializedValue(string value) { Set(Toml.Read(value, SettingType), false); }

        // Clamps, stores and tells the listeners; saves the file when asked.
        internal abstract void Set(object value, bool save);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            m_value = defaultValue;
            Set(defaultValue, false);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return m_value; }
            set { Set(value, true); }
        }

        public override object BoxedValue
        {
            get { return m_value; }
            set { Value = (T)value; }
        }

        internal override void Set(object value, bool save)
        {
            if (Description.AcceptableValues != null) value = Description.AcceptableValues.Clamp(value);
            if (Equals(m_value, value)) return;
            m_value = (T)value;
            // Listeners get EventArgs.Empty here, while BepInEx passes a SettingChangedEventArgs
            // naming the changed entry.
            SettingChanged?.Invoke(this, EventArgs.Empty);
            // This saves on every change, while BepInEx saves only while the file's
            // SaveOnConfigSet is true.
            if (save) ConfigFile.Save();
        }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        // Values in the file whose setting has not been bound (yet): kept, and written back.
        private readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            Reload();
            // This saves even if the file exists, while BepInEx's saveOnInit writes only when
            // there is no file yet.
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!Toml.Supports(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            var definition = new ConfigDefinition(section, key);
            ConfigEntryBase found = m_entries.FirstOrDefault(e => e.Definition.Equals(definition));
            // A second Bind with another type fails here with InvalidCastException, while BepInEx
            // throws InvalidOperationException.
            if (found != null) return (ConfigEntry<T>)found;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            m_entries.Add(entry);
            if (m_orphans.Remove(definition, out string text)) Load(entry, text);
            Save();
            return entry;
        }

        /// <summary>Reads the file again; bound settings take the values found in it.</summary>
        public void Reload()
        {
            m_orphans.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                m_orphans[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            foreach (ConfigEntryBase e in m_entries)
                if (m_orphans.Remove(e.Definition, out string text)) Load(e, text);
        }

        public void Save()
        {
            // No header naming the owning plugin is written, though BepInEx starts a plugin's file
            // with one.
            var sb = new StringBuilder();
            var all = m_entries.Select(e => (def: e.Definition, entry: e, text: (string)null))
                .Concat(m_orphans.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, text: o.Value)));
            foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).Append("]\n");
                foreach (var (def, e, text) in section)
                {
                    sb.Append('\n');
                    if (e != null)
                    {
                        if (e.Description.Description.Length > 0)
                            foreach (string l in e.Description.Description.Split('\n')) sb.Append("## ").Append(l.TrimEnd('\r')).Append('\n');
                        sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(Toml.Write(e.DefaultValue, e.SettingType)).Append('\n');
                        // Enum settings get no '# Acceptable values:' line listing their names,
                        // which BepInEx writes.
                        if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    }
                    sb.Append(def.Key).Append(" = ").Append(e != null ? e.GetSerializedValue() : text).Append('\n');
                }
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private static void Load(ConfigEntryBase entry, string text)
        {
            try
            {
                entry.SetSerializedValue(text);
            }
            catch (Exception ex)
            {
                new ManualLogSource("BepInEx").LogWarning("Config value of setting \"" + entry.Definition + "\" could not be parsed and will be ignored. Reason: " + ex.Message + "; Value: " + text);
            }
        }
    }

    // How each supported setting type is written in the .cfg and read back.
    internal static class Toml
    {
        internal static bool Supports(Type t)
        {
            // Everything else is refused here, while BepInEx also converts other integer widths,
            // double, decimal, and Unity's vectors and Color.
            return t == typeof(bool) || t == typeof(int) || t == typeof(float) || t == typeof(string) || t.IsEnum || t == typeof(KeyboardShortcut);
        }

        internal static string Write(object value, Type t)
        {
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (t == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (t == typeof(float)) return ((float)value).ToString(CultureInfo.InvariantCulture);
            if (t == typeof(string)) return Escape((string)value ?? "");
            return value.ToString();
        }

        internal static object Read(string text, Type t)
        {
            if (t == typeof(bool)) return bool.Parse(text);
            if (t == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (t == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (t == typeof(string)) return Unescape(text);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            throw new ArgumentException("Type " + t + " is not supported by the config system");
        }

        private static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
            }
            return sb.ToString();
        }
    }
}
