// Stand-in for BepInEx 5, the mod loader: the plug-in attribute and base class, the settings file, the log,
// and the Chainloader that starts the plug-ins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped here, while BepInEx parses it into the attribute's
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    // The values of a .cfg file: [Section] lines, then Key = Value lines; an absent or unreadable value keeps the default
    public class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), string> values = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath))
                return;

            string section = "";
            foreach (string line in File.ReadAllLines(configPath).Select(line => line.Trim()))
            {
                int separator = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (separator > 0 && !line.StartsWith("#"))
                {
                    values[(section, line.Substring(0, separator).Trim())] = line.Substring(separator + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// This stub only reads the .cfg and never writes it, unlike BepInEx, which saves each
        /// bound entry with its default and description back to the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(defaultValue, configDescription.AcceptableValues);
            if (values.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.Value = typeof(T).IsEnum
                        ? (T)Enum.Parse(typeof(T), text, true)
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
                {
                    Console.WriteLine($"[Warning:  BepInEx] {key} = {text} in [{section}] is not a valid value, keeping {defaultValue}");
                }
            }
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        private readonly AcceptableValueBase acceptableValues;
        private T value;

        internal ConfigEntry(T defaultValue, AcceptableValueBase acceptableValues)
        {
            this.acceptableValues = acceptableValues;
            Value = defaultValue;
        }

        // As in BepInEx, a value outside its acceptable range is clamped into it
        public T Value
        {
            get => value;
            set => this.value = acceptableValues == null ? value : (T)acceptableValues.Clamp(value);
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }

        public AcceptableValueBase AcceptableValues { get; }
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
            if (MinValue.CompareTo(value) > 0)
                return MinValue;
            if (MaxValue.CompareTo(value) < 0)
                return MaxValue;
            return value;
        }
    }
}

namespace BepInEx.Logging
{
    // Writes to the console as BepInEx's console log does: [Level  :Source] text
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // As BepInEx does before any scene: each plug-in class of the assembly on a GameObject of its own, so its Awake runs
        public static void LoadPlugins(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes().Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.IsDefined(typeof(BepInPlugin))))
            {
                // Each plug-in gets a GameObject of its own here and loads in type order, whereas
                // BepInEx 5 adds every plug-in to its one manager GameObject after sorting them by
                // dependencies.
                new GameObject(type.FullName).AddComponent(type);
            }
        }
    }
}
