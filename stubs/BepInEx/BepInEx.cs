// Stand-in for the BepInEx plugin loader (BepInEx.dll), which no registry serves. It holds only what the two
// plugins use, plus the loading of plugins from a game folder that the host (example/, tests/) starts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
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

    public class PluginInfo
    {
        /// <summary>The path of the plugin's DLL, as the loader found it.</summary>
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos[metadata.GUID];
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Chainloader.ConfigPath, metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        internal static string ConfigPath;

        /// <summary>
        /// Loads every plugin DLL under GAME_DIR/BepInEx/plugins/ and creates each [BepInPlugin] class in it
        /// on a GameObject of its own that outlives level loads. An assembly already loaded is used as it is.
        /// </summary>
        public static void LoadPlugins(string gameDir)
        {
            ConfigPath = Directory.CreateDirectory(Path.Combine(gameDir, "BepInEx", "config")).FullName;
            var log = new ManualLogSource("BepInEx");
            string pluginsPath = Path.GetFullPath(Path.Combine(gameDir, "BepInEx", "plugins"));
            foreach (string dll in Directory.GetFiles(pluginsPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                string name = AssemblyName.GetAssemblyName(dll).Name;
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                    ?? Assembly.LoadFrom(dll);
                foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t)))
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null)
                        continue;
                    log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                    PluginInfos[metadata.GUID] = new PluginInfo { Location = dll };
                    var host = new GameObject(metadata.Name);
                    UnityEngine.Object.DontDestroyOnLoad(host);
                    host.AddComponent(type);
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A plugin's settings file: "key = value" lines under "[section]" headers, "#" lines for comments.
    /// A user changes a setting by editing the file.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<string> lines;

        public ConfigFile(string path)
        {
            this.path = path;
            lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Takes the file's value of KEY under [SECTION], or writes the default there when the file lacks it.
        /// A value outside the description's acceptable range is clamped into it.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            int start = lines.FindIndex(l => l.Trim() == $"[{section}]");
            if (start < 0)
            {
                lines.AddRange(new[] { $"[{section}]", "" });
                start = lines.Count - 2;
            }
            int end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith("["));
            if (end < 0)
                end = lines.Count;
            int at = lines.FindIndex(start + 1, end - start - 1,
                l => !l.TrimStart().StartsWith("#") && l.Contains('=') && l.Substring(0, l.IndexOf('=')).Trim() == key);

            T value = defaultValue;
            if (at >= 0)
            {
                string text = lines[at].Substring(lines[at].IndexOf('=') + 1).Trim();
                try
                {
                    value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true)
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
                {
                    // An unreadable value leaves the default in force, as a missing one does.
                }
            }
            else
            {
                lines.InsertRange(end, new[]
                {
                    $"## {configDescription.Description}",
                    $"{key} = {Convert.ToString(defaultValue, CultureInfo.InvariantCulture)}",
                    ""
                });
                File.WriteAllLines(path, lines);
            }

            if (configDescription.AcceptableValues != null)
                value = (T)configDescription.AcceptableValues.Clamp(value);
            return new ConfigEntry<T> { Value = value };
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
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

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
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

        internal override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}
