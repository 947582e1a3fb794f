// Stand-in for BepInEx 5 (BepInEx, BepInEx.Configuration, BepInEx.Logging, BepInEx.Bootstrap): plug-in
// base class and attributes, the list of loaded plug-ins, config files kept as real .cfg files, log
// sources; plus the harness Stand.Loader that loads a plug-in as the chainloader does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version parsed) ? parsed : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is dropped, so here the attribute never limits where a plug-in loads;
        /// BepInEx keeps it as ProcessName, and its chainloader skips a plug-in whose listed
        /// processes leave out the running game.
        /// </summary>
        public BepInProcess(string ProcessName) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    /// <summary>
    /// ConfigPath is a new folder under the system temp path, so each process starts with no saved
    /// .cfg files; in BepInEx it is the config folder inside the game's BepInEx folder.
    /// </summary>
    public static class Paths
    {
        // A fresh folder per process unless set.
        public static string ConfigPath { get; } =
            Path.Combine(Path.GetTempPath(), "stand-bepinex-" + Guid.NewGuid().ToString("N").Substring(0, 8), "BepInEx", "config");
    }

    // Logger and Config are ready before Awake, as with BepInEx.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (metadata == null) throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute.");
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Warning = 4, Info = 16
    }

    // Writes "[Info   :Name] text" lines to stdout and keeps them in Stand.Loader.Log.
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// Each line goes straight to stdout and into Stand.Loader.Log; BepInEx instead raises the
        /// source's LogEvent, and its registered listeners, such as the console and the log file,
        /// write it.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data;
            Stand.Loader.Log.Add(line);
            Console.WriteLine(line);
        }

        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// Section and key are taken unchecked here; BepInEx throws ArgumentException for null
        /// names, for spaces at their start or end, and for characters such as '=', a line break,
        /// quotes or brackets.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();

        // The value to keep for value; fallback is the entry's default.
        internal virtual object Fix(object value, object fallback) => IsValid(value) ? value : Clamp(value);
    }

    // A value not in the list is rejected in favour of the entry's default.
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public virtual T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues)
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed.");
            AcceptableValues = acceptableValues;
        }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => a.ToString()));
        /// <summary>
        /// Outside the list, the entry's default wins when it is itself listed, and only then the
        /// first value: with values {1, 2, 3} and default 2, setting 9 keeps 2 here, where
        /// BepInEx's Clamp, which its entries use, gives the first value, 1.
        /// </summary>
        internal override object Fix(object value, object fallback) => IsValid(value) ? value : IsValid(fallback) ? fallback : AcceptableValues[0];
    }

    // A value outside the range is clamped to it.
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            // Equal bounds pass here, so 5 to 5 is a valid range; BepInEx throws ArgumentException
            // unless minValue is strictly lower than maxValue.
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
        public override string ToDescriptionString() => "# Acceptable value range: From " + Toml.Write(MinValue) + " to " + Toml.Write(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() => Toml.Write(BoxedValue);

        // An unreadable text leaves the value as it is.
        public void SetSerializedValue(string value)
        {
            object parsed;
            // Unreadable text is dropped silently here; BepInEx also keeps the old value but logs
            // a warning that the setting could not be parsed.
            if (Toml.TryRead(value, SettingType, out parsed)) BoxedValue = parsed;
        }

        protected object ClampValue(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Fix(value, DefaultValue) : value;

        // The block of the .cfg file for this entry.
        internal void Write(StringBuilder text)
        {
            foreach (string line in Description.Description.Replace("\r", "").Split('\n'))
            {
                if (Description.Description.Length > 0) text.Append("## ").Append(line).Append('\n');
            }
            text.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            text.Append("# Default value: ").Append(Toml.Write(DefaultValue)).Append('\n');
            if (Description.AcceptableValues != null) text.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum) text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
            text.Append(Definition.Key).Append(" = ").Append(GetSerializedValue()).Append('\n');
        }

        internal abstract void Changed();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            value = (T)ClampValue(defaultValue);
        }

        // Set values go through the acceptable values; a change is saved.
        public T Value
        {
            get => value;
            set
            {
                T fixedValue = (T)ClampValue(value);
                if (Equals(this.value, fixedValue)) return;
                this.value = fixedValue;
                Changed();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override void Changed()
        {
            ConfigFile.OnChanged(this);
        }
    }

    // A .cfg file: read at creation (values wait for their Bind), rewritten at Bind and on every change.
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;
        private bool binding;

        public string ConfigFilePath { get; }
        public IEnumerable<ConfigDefinition> Keys => entries.Keys;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            Reload();
            if (saveOnInit) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Only bool, int, float, double, string and enum types pass; BepInEx's converter also
            // takes others, such as the remaining integer widths, decimal and Unity's Color and
            // Vector types, which throw here.
            if (!Toml.Supports(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            ConfigDefinition definition = new ConfigDefinition(section, key);
            ConfigEntryBase known;
            if (entries.TryGetValue(definition, out known)) return (ConfigEntry<T>)known;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            string saved;
            if (orphans.TryGetValue(definition, out saved))
            {
                binding = true;
                entry.SetSerializedValue(saved);
                binding = false;
                orphans.Remove(definition);
            }
            Save();
            return entry;
        }

        internal void OnChanged(ConfigEntryBase entry)
        {
            if (binding) return;
            Save();
        }

        // Reads the file again: bound entries take its values, the rest wait for their Bind.
        public void Reload()
        {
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
                int split = line.IndexOf('=');
                if (split < 0) continue;
                ConfigDefinition definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                ConfigEntryBase entry;
                if (entries.TryGetValue(definition, out entry)) entry.SetSerializedValue(value);
                else orphans[definition] = value;
            }
        }

        // Writes every bound entry (and values from the file not bound yet), by section and key.
        public void Save()
        {
            StringBuilder text = new StringBuilder();
            if (owner != null)
            {
                text.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append('\n');
                text.Append("## Plugin GUID: ").Append(owner.GUID).Append('\n').Append('\n');
            }
            IEnumerable<string> sections = entries.Keys.Select(k => k.Section).Concat(orphans.Keys.Select(k => k.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append(']').Append('\n');
                foreach (ConfigEntryBase entry in entries.Values.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    text.Append('\n');
                    entry.Write(text);
                }
                foreach (KeyValuePair<ConfigDefinition, string> orphan in orphans.Where(o => o.Key.Section == section))
                {
                    text.Append('\n').Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append('\n');
                }
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }
    }

    // How values are written in the .cfg file.
    internal static class Toml
    {
        internal static bool Supports(Type type) =>
            type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(double) || type == typeof(string) || type.IsEnum;

        internal static string Write(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString(CultureInfo.InvariantCulture);
                case double d: return d.ToString(CultureInfo.InvariantCulture);
                case int i: return i.ToString(CultureInfo.InvariantCulture);
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
                default: return value.ToString();
            }
        }

        internal static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(string))
            {
                StringBuilder plain = new StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (c == '\\' && i + 1 < text.Length)
                    {
                        char n = text[++i];
                        plain.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
                    }
                    else plain.Append(c);
                }
                value = plain.ToString();
                return true;
            }
            if (type == typeof(bool) && bool.TryParse(text, out bool b)) value = b;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) value = i;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) value = f;
            else if (type == typeof(double) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) value = d;
            else if (type.IsEnum && Enum.TryParse(type, text, true, out object e)) value = e;
            return value != null;
        }
    }
}

namespace Stand
{
    // Loads plug-ins as BepInEx's chainloader does.
    public static class Loader
    {
        private static GameObject manager;

        // Every log line written by a ManualLogSource.
        public static readonly List<string> Log = new List<string>();

        // Registers the plug-in's PluginInfo and adds it to the "BepInEx_Manager" object (Awake runs at once).
        public static T Load<T>() where T : BaseUnityPlugin
        {
            BepInPlugin metadata = typeof(T).GetCustomAttribute<BepInPlugin>();
            if (metadata == null) throw new InvalidOperationException(typeof(T).Name + " has no BepInPlugin attribute.");
            PluginInfo info = new PluginInfo { Metadata = metadata };
            Chainloader.PluginInfos[metadata.GUID] = info;
            if (manager == null)
            {
                manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }
            return manager.AddComponent<T>();
        }

        // Registers a further plug-in as loaded, without creating it.
        public static PluginInfo Other(string guid, string name)
        {
            PluginInfo info = new PluginInfo { Metadata = new BepInPlugin(guid, name, "1.0.0") };
            Chainloader.PluginInfos[guid] = info;
            return info;
        }
    }
}
