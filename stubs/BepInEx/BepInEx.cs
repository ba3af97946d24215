// BepInEx replacement, not BepInEx: the plug-in base class and attributes, the .cfg settings file and the
// console log, as far as the plug-in calls them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public string MinimumVersion { get; }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
            MinimumVersion = MinimumDependencyVersion;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            // The path here is built from the process's current directory. BepInEx takes its
            // config folder from its own paths, under its install folder.
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// This writes only to the console. BepInEx passes each message to its log listeners, which
        /// also put it in the disk log file.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A settings file: [Section] lines, then "Key = Value" lines; "#" lines are comments.</summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) fileValues[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>One entry per section and key: from the file where it parses, else the default; then the file is written.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntryBase known = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (known != null) return (ConfigEntry<T>)known;
            T value = defaultValue;
            if (fileValues.TryGetValue(section + "\n" + key, out string text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
                catch (OverflowException) { }
            }
            var entry = new ConfigEntry<T>(this, section, key, configDescription, value);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                text.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (ConfigEntryBase e in section)
                {
                    // Each entry gets only its description lines and its value here. BepInEx also
                    // writes "#" lines with the setting type and default value, and the acceptable
                    // range where one is set.
                    foreach (string line in (e.Description.Description ?? "").Split('\n')) text.AppendLine("## " + line);
                    text.AppendLine(e.Key + " = " + Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, ConfigDescription description, T value)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            this.value = Clamp(value);
        }

        public event EventHandler SettingChanged;

        public override object BoxedValue => value;

        /// <summary>Set: clamped; a change raises SettingChanged and saves the file.</summary>
        public T Value
        {
            get => value;
            set
            {
                T v = Clamp(value);
                if (Equals(v, this.value)) return;
                this.value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                file.Save();
            }
        }

        private T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// There is no check here that minValue is at most maxValue. BepInEx throws an
        /// ArgumentException when maxValue is below minValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }
}
