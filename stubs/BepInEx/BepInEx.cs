// Stand-in for the mod loader: the real loader can't be had here. It finds the plugin DLLs in
// BepInEx/plugins, creates each plugin class on one GameObject, gives each a logger that prints
// to the console and a config file in BepInEx/config. Only what the plugin uses.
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
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>The game's folder.</summary>
        public static string GameRootPath { get; internal set; }
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            // A class without the BepInPlugin attribute fails here with a null dereference;
            // BepInEx itself throws an exception saying that the attribute is missing.
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>Loads every plugin DLL in <paramref name="pluginPath"/> and creates its plugin classes on one GameObject that lives for the whole game.</summary>
        public static void Start(string gameRoot, string pluginPath)
        {
            Paths.GameRootPath = gameRoot;
            Log.LogMessage("Chainloader started");
            var found = new List<(Type, PluginInfo)>();
            if (Directory.Exists(pluginPath))
                foreach (var dll in Directory.GetFiles(pluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    try
                    {
                        foreach (var type in Assembly.LoadFrom(dll).GetTypes())
                        {
                            var meta = type.GetCustomAttribute<BepInPlugin>();
                            if (meta == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                            var info = new PluginInfo { Metadata = meta };
                            // When two classes share a GUID, this stub creates both, and the later
                            // one only replaces the PluginInfos entry; the real chainloader loads
                            // just one plugin per GUID.
                            PluginInfos[meta.GUID] = info;
                            found.Add((type, info));
                        }
                    }
                    catch (Exception e) { Log.LogError($"Could not load {dll}: {e.Message}"); }
                }
            Log.LogInfo($"{found.Count} plugin{(found.Count == 1 ? "" : "s")} to load");
            var manager = new GameObject("BepInEx_Manager");
            foreach (var (type, info) in found)
            {
                Log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                try { manager.AddComponent(type); }
                catch (Exception e) { Log.LogError($"Error loading [{info.Metadata.Name}]: {e}"); }
            }
            Log.LogMessage("Chainloader startup complete");
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// Every level, Debug included, goes to the console here, while BepInEx by default leaves
        /// Debug out of its console output.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogMessage(object data) => Log("Message", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A .cfg file: [Section] headers and "Key = Value" lines; what a user writes there is read at the next start.</summary>
    public class ConfigFile
    {
        readonly string _path;
        readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var i = line.IndexOf('=');
                    _read[(section, line.Substring(0, i).Trim())] = line.Substring(i + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Binding the same section and key a second time adds a second entry, so the file gets
        /// that key twice; BepInEx returns the entry that is already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_read.TryGetValue((section, key), out var text))
            {
                try { entry.SetSilently((T)ConfigEntryBase.Parse(text, typeof(T))); }
                catch (Exception) { Console.WriteLine($"[Warning:   BepInEx] {key} = {text} is not a {typeof(T).Name}, the default is used."); }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// This rewrites the whole file from the bound entries only, so keys that were read but
        /// never bound are lost; BepInEx keeps such orphaned entries when it saves.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            using var w = new StreamWriter(_path);
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                w.WriteLine($"[{group.Key}]");
                foreach (var e in group)
                {
                    w.WriteLine();
                    w.WriteLine("## " + e.Description);
                    w.WriteLine("# Setting type: " + e.SettingType.Name);
                    w.WriteLine("# Default value: " + ConfigEntryBase.Format(e.DefaultValue));
                    if (e.SettingType.IsEnum) w.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(e.SettingType)));
                    w.WriteLine($"{e.Key} = {ConfigEntryBase.Format(e.BoxedValue)}");
                }
                w.WriteLine();
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        public object DefaultValue { get; protected set; }
        public abstract object BoxedValue { get; }
        public abstract Type SettingType { get; }

        internal static object Parse(string text, Type type) =>
            type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

        internal static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            _file = file; Section = section; Key = key; Description = description;
            DefaultValue = defaultValue; _value = defaultValue;
        }

        internal void SetSilently(T value) => _value = value;

        /// <summary>Setting it writes the file.</summary>
        public T Value { get => _value; set { _value = value; _file.Save(); } }
        public override object BoxedValue => _value;
        public override Type SettingType => typeof(T);
    }
}
