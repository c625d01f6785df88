// Stand-in for BepInEx, the mod loader: the plugin base class with its settings and logger, and the
// attributes a plugin is found by. Settings live in memory instead of a .cfg file, and the logger
// writes to the console.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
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
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
            MinimumVersion = new Version(MinimumDependencyVersion);
        }

        public string DependencyGUID { get; }
        public Version MinimumVersion { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // BepInEx throws when a plugin lacks the BepInPlugin attribute; this stub instead
            // names the log source after the type.
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }

        public ConfigFile Config { get; } = new ConfigFile();

        protected ManualLogSource Logger { get; }
    }

    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();

        public int Count => entries.Count;

        public ConfigEntryBase this[string section, string key] => entries[(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding a setting that is already bound hands back the same entry, so both binders see one
        /// value.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entries.TryGetValue((section, key), out ConfigEntryBase bound))
                return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(defaultValue, configDescription);
            entries.Add((section, key), entry);
            return entry;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDescription description)
        {
            Description = description;
        }

        public ConfigDescription Description { get; }

        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T current;

        internal ConfigEntry(T defaultValue, ConfigDescription description) : base(description)
        {
            current = Clamp(defaultValue);
        }

        /// <summary>
        /// Raised only when a set really changes the value.
        /// </summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => current;
            set
            {
                T clamped = Clamp(value);
                // A change here saves nothing and raises no file-wide event, whereas BepInEx also
                // raises ConfigFile.SettingChanged and saves the file when SaveOnConfigSet is on.
                if (EqualityComparer<T>.Default.Equals(current, clamped))
                    return;
                current = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue => current;

        private T Clamp(T value) => Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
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
        /// <summary>
        /// BepInEx rejects a null bound or a minimum that is not below the maximum; this stub takes
        /// any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}
