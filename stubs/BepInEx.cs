// Stand-in for BepInEx 5: the chainloader that loads the plug-ins under <game>/BepInEx/plugins, their config files
// under <game>/BepInEx/config, and the logger.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = System.Version.Parse(Version);
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos[metadata.GUID];
            Info.Instance = this;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        // Loads every DLL under the game's BepInEx/plugins into the context that holds BepInEx itself and adds each
        // plug-in to the manager object, which runs its Awake.
        public static void Start(string gameDirectory)
        {
            var plugins = Directory.CreateDirectory(Path.Combine(gameDirectory, "BepInEx", "plugins")).FullName;
            Paths.ConfigPath = Directory.CreateDirectory(Path.Combine(gameDirectory, "BepInEx", "config")).FullName;
            var manager = new GameObject("BepInEx_Manager");
            var context = AssemblyLoadContext.GetLoadContext(typeof(Chainloader).Assembly);
            // Plug-ins load in file-path order, and a repeated GUID replaces the dictionary entry
            // while both components are still added; BepInEx instead orders plug-ins by their
            // dependencies and skips duplicate GUIDs.
            foreach (var dll in Directory.GetFiles(plugins, "*.dll", SearchOption.AllDirectories).Order())
                foreach (var type in context.LoadFromAssemblyPath(dll).GetTypes())
                    if (type.GetCustomAttribute<BepInPlugin>() is { } metadata)
                    {
                        PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = dll };
                        manager.AddComponent(type);
                    }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only changes this property, with no file write or SettingChanged
        /// event as BepInEx's ConfigEntry gives.
        /// </summary>
        public T Value { get; set; }
    }

    // Key = Value lines under [Section] headers; Bind writes the file back with every bound setting and its description.
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> read = new();
        readonly List<(string section, string key, string value, string description)> bound = new();

        public ConfigFile(string path)
        {
            this.path = path;
            string section = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()) : [])
                if (line.StartsWith('[')) section = line.Trim('[', ']');
                else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and var eq) read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Saved text goes through Convert.ChangeType, which cannot produce enum values,
            // whereas BepInEx reads enums by name.
            var value = read.TryGetValue((section, key), out var text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            bound.Add((section, key, Convert.ToString(value, CultureInfo.InvariantCulture), description));
            File.WriteAllLines(path, bound.GroupBy(b => b.section).SelectMany(g => new[] { $"[{g.Key}]", "" }
                .Concat(g.SelectMany(b => new[] { "## " + b.description, $"{b.key} = {b.value}", "" }))));
            return new ConfigEntry<T> { Value = value };
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
    }
}
