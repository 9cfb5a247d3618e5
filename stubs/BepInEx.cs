// Stand-in for the BepInEx plug-in loader (BepInEx, BepInEx.Configuration, BepInEx.Logging). The real
// library cannot be had here; this is plain code written from what the plug-in calls.
// A BaseUnityPlugin reads its [BepInPlugin] when constructed (AddComponent), gets a ManualLogSource named
// after the plug-in and a ConfigFile at Paths.ConfigPath/<GUID>.cfg. The .cfg is plain text:
// "[Section]" lines, "# ..." comment lines, "Key = Value" lines (invariant culture, enums by name).
//
// Host-only members:
//   Paths.ConfigPath                     settable (default: <current directory>/BepInEx/config).
//   ManualLogSource.OnLog                static event (level, source, text) for every line logged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// The dependency GUID is dropped in this stub; BepInEx keeps it on the attribute, and its
        /// loader uses it to order plug-ins and to skip those whose dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID) { }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                       ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), meta);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        /// <summary>
        /// Only three levels exist in this stub; BepInEx's LogLevel also has Fatal, Message and
        /// Debug, plus None and All.
        /// </summary>
        Error = 2, Warning = 4, Info = 16
    }

    public class ManualLogSource
    {
        public static event Action<LogLevel, string, string> OnLog;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString() ?? "null";
            OnLog?.Invoke(level, SourceName, text);
            // Here every line also goes straight to standard error; BepInEx instead passes each
            // line to its registered log listeners, such as its console and disk log.
            Console.Error.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + text);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are taken unchecked in this stub; BepInEx's ConfigDefinition throws an
        /// ArgumentException for names with characters such as '=', '[' or a line break.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section ?? "").GetHashCode() * 31 + (Key ?? "").GetHashCode();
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
            ConfigFile = configFile; Definition = definition; SettingType = settingType;
            DefaultValue = defaultValue; Description = description;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = ConfigFile.Deserialize(value, SettingType); }
            catch (Exception e) { Console.Error.WriteLine("[Warning:BepInEx] Config value of " + Definition + " (\"" + value + "\") not read: " + e.Message); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            m_value = defaultValue;
        }

        public T Value
        {
            get => m_value;
            set
            {
                if (Equals(m_value, value)) return;
                m_value = value;
                // This stub raises no SettingChanged event and clamps nothing; in BepInEx the
                // entry and its ConfigFile both raise SettingChanged on a change, and a value is
                // first clamped to its acceptable values.
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin m_owner;

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription)
        {
            if (m_entries.TryGetValue(configDefinition, out var existing))
                return existing as ConfigEntry<T> ?? throw new ArgumentException("Setting " + configDefinition + " is already bound as " + existing.SettingType.Name);
            CheckType(typeof(T));
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            m_entries[configDefinition] = entry;
            if (m_orphans.TryGetValue(configDefinition, out var text))
            {
                m_orphans.Remove(configDefinition);
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                entry.SetSerializedValue(text);
                SaveOnConfigSet = save;
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
        }

        // Reads the file; bound entries take their values, others are kept for a later Bind.
        public void Reload()
        {
            m_orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (m_entries.TryGetValue(def, out var entry))
                {
                    bool save = SaveOnConfigSet;
                    SaveOnConfigSet = false;
                    entry.SetSerializedValue(value);
                    SaveOnConfigSet = save;
                }
                else m_orphans[def] = value;
            }
        }

        // Writes every bound entry (and values read but not yet bound), grouped by section.
        public void Save()
        {
            var sb = new StringBuilder();
            if (m_owner != null)
                sb.Append("## Settings file was created by plugin ").Append(m_owner.Name).Append(" v").Append(m_owner.Version)
                  .Append('\n').Append("## Plugin GUID: ").Append(m_owner.GUID).Append("\n\n");
            var sections = m_entries.Keys.Select(d => d.Section).Concat(m_orphans.Keys.Select(d => d.Section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var e in m_entries.Values.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    if (!string.IsNullOrEmpty(e.Description.Description))
                        foreach (string l in e.Description.Description.Split('\n')) sb.Append("## ").Append(l.TrimEnd('\r')).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Serialize(e.DefaultValue, e.SettingType)).Append('\n');
                    if (e.SettingType.IsEnum) sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
                foreach (var kv in m_orphans.Where(o => o.Key.Section == section).OrderBy(o => o.Key.Key, StringComparer.Ordinal))
                    sb.Append(kv.Key.Key).Append(" = ").Append(kv.Value).Append("\n\n");
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private static void CheckType(Type t)
        {
            if (t == typeof(string) || t.IsEnum || typeof(IConvertible).IsAssignableFrom(t)) return;
            throw new ArgumentException("Type " + t + " is not supported by the config system");
        }

        internal static string Serialize(object value, Type t)
        {
            if (value == null) return "";
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (t.IsEnum) return value.ToString();
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString().Replace("\n", "\\n");
        }

        internal static object Deserialize(string text, Type t)
        {
            if (t == typeof(string)) return text.Replace("\\n", "\n");
            if (t.IsEnum) return Enum.Parse(t, text, true);
            if (t == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }
    }
}
