/*
 * Stand-in for the BepInEx plugin loader: the plugin attributes, BaseUnityPlugin with the Logger and
 * Config it builds from its own BepInPlugin attribute, a log source that prints to standard output,
 * and a config file that reads and writes BepInEx/config/<GUID>.cfg under the working directory.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class BepInPlugin : System.Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        /// <summary>
        /// The version is dropped here; BepInEx parses it into the attribute's Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }
    }

    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : System.Attribute
    {
        /// <summary>
        /// The dependency GUID is ignored here. BepInEx records it and skips a plugin whose hard
        /// dependency is missing.
        /// </summary>
        public BepInDependency(string dependencyGuid)
        {
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)System.Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            System.Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public class AcceptableValueRange<T>
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T Clamp(T value)
        {
            Comparer<T> c = Comparer<T>.Default;
            return c.Compare(value, MinValue) < 0 ? MinValue : c.Compare(value, MaxValue) > 0 ? MaxValue : value;
        }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private readonly AcceptableValueRange<T> _range;
        private T _value;

        internal ConfigEntry(ConfigFile file, AcceptableValueRange<T> range, T value)
        {
            _file = file;
            _range = range;
            _value = Held(value);
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = Held(value);
                if (_file.SaveOnConfigSet) _file.Save();
            }
        }

        /// <summary>The value held inside the acceptable range, when there is one.</summary>
        private T Held(T value) => _range == null ? value : _range.Clamp(value);
    }

    public class ConfigFile
    {
        private readonly string _path;
        /// <summary>Values read from the file, by "section/key".</summary>
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Description, System.Func<object> Value)> _entries =
            new List<(string, string, string, System.Func<object>)>();

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string path)
        {
            _path = Path.GetFullPath(path);
            if (!File.Exists(_path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (eq > 0 && !line.StartsWith("#")) _read[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, so Save writes it
        /// twice; BepInEx returns the existing entry. Text that fails to convert throws here, while
        /// BepInEx logs a warning and keeps the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description,
            AcceptableValueRange<T> acceptableValues = null)
        {
            T value = _read.TryGetValue(section + "/" + key, out string text)
                ? (T)System.Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            var entry = new ConfigEntry<T>(this, acceptableValues, value);
            _entries.Add((section, key, description, () => entry.Value));
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Writes every entry under its [section], with its description above it.</summary>
        public void Save()
        {
            var text = new System.Text.StringBuilder();
            var sections = new List<string>();
            foreach (var e in _entries)
            {
                if (!sections.Contains(e.Section)) sections.Add(e.Section);
            }
            foreach (string section in sections)
            {
                text.Append($"[{section}]\n\n");
                foreach (var e in _entries)
                {
                    if (e.Section != section) continue;
                    text.Append($"## {e.Description}\n{e.Key} = {System.Convert.ToString(e.Value(), CultureInfo.InvariantCulture)}\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }
    }
}
