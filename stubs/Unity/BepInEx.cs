// Stand-in for the BepInEx mod loader: plugin attributes, logging, the config file and the
// chainloader that adds plugins to one manager object.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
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
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        /// <summary>
        /// The minimum version is dropped here, while BepInEx refuses to load a plugin whose
        /// dependency is older than that version.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID) { }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            // A type not loaded through Chainloader.Load has no GUID in PluginInfos and throws
            // here, whereas BepInEx builds a fresh PluginInfo for it.
            Info = Bootstrap.Chainloader.PluginInfos[metadata.GUID];
            Logger = new(metadata.Name);
            Config = new(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>Loads the plugin types in the order given onto one new manager object.</summary>
        public static void Load(params Type[] plugins)
        {
            // Plugins are added in the order passed and BepInDependency is never checked, unlike
            // BepInEx, which sorts plugins by dependency and skips those missing a hard one.
            PluginInfos.Clear();
            var manager = new GameObject("BepInEx_Manager");
            foreach (var type in plugins)
            {
                var info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() };
                PluginInfos[info.Metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string sourceName) { source = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level}: {source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Values set in the file win over defaults; keys missing from the file are written with their
    /// defaults, and keys not bound yet are kept.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string section, string key), string> values = new();
        private readonly Dictionary<(string section, string key), string> descriptions = new();

        public ConfigFile(string path)
        {
            this.path = path;
            string section = "";
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && equals > 0) values[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            bool missing = !values.TryGetValue((section, key), out string text);
            var entry = new ConfigEntry<T>(configDescription.AcceptableValues) { Value = missing ? defaultValue : Parse(text, defaultValue) };
            // Booleans are written as True or False here, where BepInEx writes them in lower case.
            values[(section, key)] = entry.Value is KeyboardShortcut shortcut ? shortcut.Serialize() : Convert.ToString(entry.Value, CultureInfo.InvariantCulture);
            descriptions[(section, key)] = configDescription.Description;
            if (missing) Save();
            return entry;
        }

        private static T Parse<T>(string text, T fallback)
        {
            try { return typeof(T) == typeof(KeyboardShortcut) ? (T)(object)KeyboardShortcut.Deserialize(text) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { return fallback; }
        }

        private void Save()
        {
            var text = new StringBuilder();
            foreach (var section in values.Keys.GroupBy(k => k.section))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (var key in section)
                {
                    if (descriptions.TryGetValue(key, out string description)) text.AppendLine("## " + description);
                    text.AppendLine($"{key.key} = {values[key]}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// No check on the bounds, while BepInEx throws ArgumentException when minValue is not
        /// below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigEntry<T>
    {
        private readonly AcceptableValueBase acceptableValues;
        private T value;

        internal ConfigEntry(AcceptableValueBase acceptableValues) { this.acceptableValues = acceptableValues; }

        /// <summary>
        /// Setting Value only clamps; BepInEx also raises SettingChanged and by default saves the
        /// file.
        /// </summary>
        public T Value { get => value; set => this.value = acceptableValues == null ? value : (T)acceptableValues.Clamp(value); }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new();

        public KeyCode MainKey { get; }

        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }

        /// <summary>
        /// Only the main key counts, while BepInEx's shortcut also needs its modifier keys held.
        /// </summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey);
        public string Serialize() => MainKey == KeyCode.None ? "" : MainKey.ToString();
        public static KeyboardShortcut Deserialize(string text) => text.Length == 0 ? Empty : new((KeyCode)Enum.Parse(typeof(KeyCode), text, true));
    }
}
