// Stand-in for the mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): a loader that
// creates each [BepInPlugin] class of an assembly on a lasting object, `key = value` config
// files under BepInEx/config, and a logger that prints `[Info   :Name] text` lines.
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(Info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true);
        }

        public BepInPlugin Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    /// <summary>The loader's folders, under BepInEx in the working directory.</summary>
    public static class Paths
    {
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Creates each plug-in class of the assembly on one object that lasts across scenes.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return assembly.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => (BaseUnityPlugin)manager.AddComponent(t))
                .ToList();
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit) Save();
        }

        void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int i = line.IndexOf('=');
                    stored[(section, line.Substring(0, i).Trim())] = line.Substring(i + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Each call adds a new entry, even for a section and key that are already bound, and a
        /// stored text that fails conversion leaves the default without any warning. Real BepInEx
        /// returns the entry already bound for that key instead.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (stored.TryGetValue((section, key), out var text))
            {
                try { entry.SetQuiet((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (FormatException) { }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var e in group)
                {
                    lines.Add("");
                    lines.Add("## " + e.Description);
                    lines.Add(e.Key + " = " + e.Text);
                }
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        internal abstract string Text { get; }
        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file; Section = section; Key = key; Description = description;
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description) { value = defaultValue; }

        public T Value
        {
            get => value;
            // The setter stores and saves every time, even when the value is unchanged. It raises
            // no SettingChanged event, which the real ConfigEntry offers and which real listeners
            // rely on to hear about changes.
            set
            {
                this.value = value;
                ConfigFile.Save();
            }
        }

        internal void SetQuiet(T v) => value = v;
        internal override string Text => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only two levels exist here. Real BepInEx also has Fatal, Error, Message and Debug, among
    /// others.
    /// </summary>
    public enum LogLevel { Warning, Info }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
    }
}
