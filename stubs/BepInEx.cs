// Stand-in for BepInEx, the plugin loader: the plugin base class with its logger and cfg file,
// the plugin attributes and the config folder. Only what IxdaRen and the host use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
        public string DependencyGUID { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
        public string IncompatibilityGUID { get; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config; the host sets it before it loads a plugin.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string m_sourceName;

        public ManualLogSource(string sourceName) { m_sourceName = sourceName; }

        public void LogInfo(object data) { Log("Info   ", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error  ", data); }

        /// <summary>
        /// Each line goes straight to the console here, while BepInEx hands every entry to its
        /// registered log listeners.
        /// </summary>
        void Log(string level, object data) { Console.WriteLine("[" + level + ":" + m_sourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A cfg file: "[Section]" headers and "Key = value" lines; written whenever an entry is bound or set.</summary>
    public class ConfigFile
    {
        readonly string m_path;
        readonly Dictionary<string, string> m_read = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            m_path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0) m_read[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>
        /// Binding a section and key that are already bound adds a second entry here, and both get
        /// written to the file; BepInEx returns the entry bound first, and throws if its type
        /// differs.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (m_read.TryGetValue(section + "." + key, out string text))
            {
                try { entry.Load((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (FormatException) { }
            }
            m_entries.Add(entry);
            // Each save writes only the bound entries. Keys read from disk but not yet bound
            // therefore drop out of the file, though they stay in memory for later binds. BepInEx
            // writes such orphaned entries back as well.
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_path)));
            var lines = new List<string>();
            foreach (var section in m_entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("");
                    lines.Add("## " + entry.Description?.Description);
                    lines.Add("# Default value: " + ConfigEntryBase.Text(entry.DefaultValue));
                    lines.Add(entry.Key + " = " + ConfigEntryBase.Text(entry.BoxedValue));
                }
                lines.Add("");
            }
            File.WriteAllLines(m_path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public object DefaultValue { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract object BoxedValue { get; }

        internal static string Text(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile m_file;
        T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            m_file = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
            Load(defaultValue);
        }

        public T Value
        {
            get { return m_value; }
            set
            {
                // Every set saves here. BepInEx does nothing when the clamped value equals the
                // current one, and otherwise raises SettingChanged before saving.
                Load(value);
                m_file.Save();
            }
        }

        public override object BoxedValue { get { return m_value; } }

        internal void Load(T value)
        {
            m_value = Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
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
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }
}
