// Stand-in for the BepInEx mod loader's plug-in side: BaseUnityPlugin with its Config and Logger,
// BepInPlugin, Paths and the configuration classes. The host (example/, tests/) plays the loader:
// it sets Paths.ConfigPath and adds the plug-in component to a GameObject.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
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

    public static class Paths
    {
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_sourceName;

        public ManualLogSource(string sourceName)
        {
            m_sourceName = sourceName;
        }

        /// <summary>
        /// Messages go straight to the console here; in BepInEx they pass through its log
        /// listeners, such as the disk log.
        /// </summary>
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + m_sourceName + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + m_sourceName + "] " + data); }
        public void LogError(object data) { Console.WriteLine("[Error  :" + m_sourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A setting's value is the one under [section] as "key = value" in the .cfg file where it is
    /// there, else the default.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> m_fileValues = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string, string), object> m_entries = new Dictionary<(string, string), object>();

        /// <summary>
        /// The file is only read: saveOnInit is ignored and nothing is ever written, whereas
        /// BepInEx saves the file, creating it if needed, when saveOnInit is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            if (!File.Exists(configPath)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0) m_fileValues[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (m_entries.TryGetValue((section, key), out object bound)) return (ConfigEntry<T>)bound;
            ConfigEntry<T> entry = new ConfigEntry<T>(configDescription, defaultValue);
            if (m_fileValues.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    Console.WriteLine("[Warning:BepInEx] " + key + " = " + text + " is not a valid value; the default is kept.");
                }
            }
            m_entries[(section, key)] = entry;
            return entry;
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags argument is dropped; BepInEx keeps it as the description's Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    /// <summary>A value set keeps to the description's acceptable values.</summary>
    public class ConfigEntry<T>
    {
        private T m_value;

        internal ConfigEntry(ConfigDescription description, T defaultValue)
        {
            Description = description;
            Value = defaultValue;
        }

        public ConfigDescription Description { get; }

        /// <summary>
        /// Setting only clamps and stores the value; BepInEx also raises SettingChanged when the
        /// value changes.
        /// </summary>
        public T Value
        {
            get { return m_value; }
            set { m_value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value; }
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    /// <summary>A value outside the list becomes the list's first value.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] m_values;

        public AcceptableValueList(params T[] acceptableValues)
        {
            m_values = acceptableValues;
        }

        public override object Clamp(object value)
        {
            return Array.IndexOf(m_values, (T)value) >= 0 ? value : m_values[0];
        }
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T m_min;
        private readonly T m_max;

        /// <summary>
        /// No check that minValue is below maxValue, which BepInEx makes by throwing.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            m_min = minValue;
            m_max = maxValue;
        }

        public override object Clamp(object value)
        {
            if (m_min.CompareTo(value) > 0) return m_min;
            if (m_max.CompareTo(value) < 0) return m_max;
            return value;
        }
    }
}
