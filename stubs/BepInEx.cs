// Stand-in for the BepInEx 6 loader (IL2CPP), written from how src/ calls it: the plugin attribute and
// base class, a log source that writes to standard output, the plugin's settings file, and the
// loader's own step that creates each plugin and calls Load.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            // Writes straight to standard output, unlike BepInEx, whose log sources pass each
            // message to the registered log listeners.
            Console.WriteLine($"[{level,-7}:{SourceName,15}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// The bounds are not checked here, unlike BepInEx, which throws when the minimum is not
        /// below the maximum.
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

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal ConfigDescription Description;
        internal object DefaultValue;
        internal abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public T Value
        {
            get => _value;
            set => _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        internal override object BoxedValue => _value;
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key again adds a second entry in this stub, whereas
            // BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue };
            // a value in the file wins; a missing or unparseable one gives the default
            entry.Value = _read.TryGetValue((section, key), out var text) && TryParse(text, out T parsed) ? parsed : defaultValue;
            _entries.Add(entry);
            Save();
            return entry;
        }

        private static bool TryParse<T>(string text, out T value)
        {
            try
            {
                value = (T)(typeof(T).IsEnum
                    ? Enum.Parse(typeof(T), text, true)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception)
            {
                value = default;
                return false;
            }
        }

        private void Save()
        {
            try
            {
                var lines = new List<string>();
                foreach (var group in _entries.GroupBy(e => e.Section))
                {
                    lines.Add($"[{group.Key}]");
                    lines.Add("");
                    foreach (var entry in group)
                    {
                        lines.AddRange(entry.Description.Description.Split('\n').Select(l => "## " + l));
                        lines.Add($"# Default value: {Format(entry.DefaultValue)}");
                        if (entry.DefaultValue is Enum)
                            lines.Add($"# Acceptable values: {string.Join(", ", Enum.GetNames(entry.DefaultValue.GetType()))}");
                        lines.Add($"{entry.Key} = {Format(entry.BoxedValue)}");
                        lines.Add("");
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
                File.WriteAllLines(_path, lines);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"settings file {_path} not written: {e.Message}");
            }
        }

        private static string Format(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            // the plugin's settings file, under the folder the game runs in
            Config = new ConfigFile(Path.Combine(Environment.CurrentDirectory, "BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        public virtual bool Unload()
        {
            return false;
        }
    }

    // the loader's step at game start
    public static class IL2CPPChainloader
    {
        private static readonly ManualLogSource _log = new ManualLogSource("BepInEx");

        public static List<BasePlugin> LoadPlugins(Assembly assembly)
        {
            var loaded = new List<BasePlugin>();
            foreach (var type in assembly.GetTypes())
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null || type.IsAbstract || !typeof(BasePlugin).IsAssignableFrom(type)) continue;
                try
                {
                    _log.LogInfo($"Loading [{info.Name} {info.Version}]");
                    var plugin = (BasePlugin)Activator.CreateInstance(type);
                    plugin.Load();
                    loaded.Add(plugin);
                }
                catch (Exception e)
                {
                    _log.LogError($"Error loading [{info.Name}]: {e}");
                }
            }
            return loaded;
        }
    }
}
