/*
 * Stand-in for BepInEx, the game's plug-in loader: the plug-in base class and attributes, the
 * chainloader's list of loaded plug-ins, the configuration file with its entries, and logging.
 * Bind reads BepInEx/config/<GUID>.cfg (or Paths.ConfigPath), falls back to the default, clamps
 * to the acceptable range and saves; setting a value raises the entry's and the file's
 * SettingChanged only when the value changes. Log lines print as "[Info   :HDRender] ...".
 */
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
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
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => BoxedValue switch
        {
            float f => f.ToString(CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            var v => v.ToString(),
        };

        /// <summary>Parses the text into the setting's type; text that does not parse keeps the value.</summary>
        public void SetSerializedValue(string text)
        {
            try
            {
                BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, text.Trim(), true)
                    : Convert.ChangeType(text.Trim(), SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
        }

        protected object ClampValue(object value) => Description.AcceptableValues?.Clamp(value) ?? value;
        protected void OnSettingChanged() => ConfigFile.OnSettingChanged(this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description) => _value = (T)ClampValue(defaultValue);

        public T Value
        {
            get => _value;
            set
            {
                var v = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(v, _value)) return;
                _value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly Dictionary<(string, string), string> _read = new();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            string section = "";
            if (File.Exists(configPath))
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (eq > 0 && !line.StartsWith("#")) _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var e = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_read.TryGetValue((section, key), out string text))
            {
                // The value read from the file raises no events: nothing is listening yet.
                var quiet = SettingChanged;
                SettingChanged = null;
                e.SetSerializedValue(text);
                SettingChanged = quiet;
            }
            _entries.Add(e);
            Save();
            return e;
        }

        internal void OnSettingChanged(ConfigEntryBase changed)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(changed));
            if (SaveOnConfigSet) Save();
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            using var w = new StreamWriter(ConfigFilePath);
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                w.WriteLine($"[{group.Key}]");
                foreach (var e in group)
                {
                    w.WriteLine();
                    w.WriteLine($"## {e.Description.Description}");
                    w.WriteLine($"# Setting type: {e.SettingType.Name}");
                    w.WriteLine($"# Default value: {e.DefaultValue}");
                    w.WriteLine($"{e.Key} = {e.GetSerializedValue()}");
                }
                w.WriteLine();
            }
        }
    }
}
