// Stand-in for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging, BepInEx.Bootstrap): loading a plug-in as
// BepInEx does, its .cfg file under BepInEx/config in the game folder (the current folder), and logging; and
// HarmonyX's Harmony.PatchAll(Type), which BepInEx ships, handed on to Lib.Harmony.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// This stub drops both arguments, so nothing orders plug-ins or checks their dependencies,
        /// unlike BepInEx, whose chainloader reads them to order plug-ins and skip one whose hard
        /// dependency is missing.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        public static string GameRootPath => Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
        public static string CachePath => Path.Combine(GameRootPath, "BepInEx", "cache");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Creates every [BepInPlugin] of the assembly on the manager object, so its Awake runs.
        public static List<BaseUnityPlugin> LoadPlugins(string assemblyPath)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return Assembly.LoadFrom(assemblyPath).GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => (BaseUnityPlugin)manager.AddComponent(t)).ToList();
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }

        // Every line logged, as printed.
        public static event Action<string> Logged;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Log(string level, object data)
        {
            string line = $"[{level,-7}: {SourceName}] {data}";
            Console.WriteLine(line);
            Logged?.Invoke(line);
        }

        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key;
        public ConfigDescription Description;
        public object DefaultValue;
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file) { this.file = file; }

        public override object BoxedValue => value;

        // Setting it keeps it in its range and saves the file.
        public T Value
        {
            get => value;
            set
            {
                // This stub saves on every set, even of an equal value, and has no SettingChanged
                // event, unlike BepInEx, which ignores an equal value and raises that event.
                this.value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                file.Save();
            }
        }

        internal void Load(T v) => value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
    }

    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly BepInPlugin owner;
        private readonly Dictionary<(string, string), string> read = new();
        private readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string path, BepInPlugin owner)
        {
            this.path = path;
            this.owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    read[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // The value from the file when it is there, else the default; the file is written with every setting.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Binding the same section and key twice adds a second entry here, so the file lists
            // it twice; BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(this) { Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            T value = defaultValue;
            if (read.TryGetValue((section, key), out string text))
            {
                // Convert.ChangeType can't read enums here, so an enum setting keeps its default;
                // BepInEx converts enums through its type converters.
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { }
            }
            entry.Load(value);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal static string Write(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        /// <summary>
        /// Keys read from the file but never bound are dropped when this stub saves, while BepInEx
        /// keeps them in the file.
        /// </summary>
        internal void Save()
        {
            var lines = new List<string> { $"## Settings file was created by plugin {owner.Name} v{owner.Version}", $"## Plugin GUID: {owner.GUID}", "" };
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{group.Key}]");
                lines.Add("");
                foreach (var e in group)
                {
                    lines.Add("## " + e.Description.Description);
                    lines.Add("# Setting type: " + e.BoxedValue.GetType().Name);
                    lines.Add("# Default value: " + Write(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) lines.Add(e.Description.AcceptableValues.ToDescriptionString());
                    lines.Add($"{e.Key} = {Write(e.BoxedValue)}");
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }
}
