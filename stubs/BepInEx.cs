// Stand-in for the BepInEx plug-in loader (BepInEx, BepInEx.Configuration, BepInEx.Logging). The real
// library cannot be had here; this is plain code written from what the plug-in calls.
// A BaseUnityPlugin reads its [BepInPlugin] when constructed (AddComponent), gets a ManualLogSource named
// after the plug-in and a ConfigFile at Paths.ConfigPath/<GUID>.cfg. The .cfg is plain text:
// "[Section]" lines, "# ..." comment lines, "Key = Value" lines (invariant culture, enums by name).
//
// Host-only members:
//   Paths.ConfigPath / Paths.PluginPath  settable (default: <current directory>/BepInEx/config, .../plugins).
//   ManualLogSource.WriteToConsole       false silences the console (default true; writes to Console.Error).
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
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        public static string PluginPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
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
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = System.Version.TryParse(MinimumDependencyVersion, out var v) ? v : new Version(0, 0);
        }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Version MinimumVersion { get; } = new Version(0, 0);
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                       ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public class ManualLogSource
    {
        public static bool WriteToConsole = true;
        public static event Action<LogLevel, string, string> OnLog;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString() ?? "null";
            OnLog?.Invoke(level, SourceName, text);
            if (WriteToConsole) Console.Error.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + text);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section ?? "").GetHashCode() * 31 + (Key ?? "").GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("no acceptable values");
            AcceptableValues = acceptableValues;
        }
        public T[] AcceptableValues { get; }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T t && AcceptableValues.Any(x => x.Equals(t));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType;
            DefaultValue = defaultValue; Description = description ?? ConfigDescription.Empty;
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
        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            m_value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => m_value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(m_value, value)) return;
                m_value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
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

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public int Count => m_entries.Count;
        public IEnumerable<ConfigDefinition> Keys => m_entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => m_entries[key];
        public ConfigEntryBase this[string section, string key] => m_entries[new ConfigDefinition(section, key)];
        public bool ContainsKey(ConfigDefinition key) => m_entries.ContainsKey(key);
        public event EventHandler<EventArgs> ConfigReloaded;
        public event EventHandler<EventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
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

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = m_entries.TryGetValue(new ConfigDefinition(section, key), out var e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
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
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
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
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    else if (e.SettingType.IsEnum) sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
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
