// Stand-in for BepInEx, the plug-in loader the game ships with: the plug-in attribute and base class
// (Config and Logger made from its [BepInPlugin]), a plain cfg file under Paths.ConfigPath, the paths
// under a game folder the host picks, a log source writing to the console, and the loader that adds
// each [BepInPlugin] type of an assembly to a persistent GameObject. Also HarmonyX's UnpatchSelf, from
// the Harmony build BepInEx ships, handed on to Lib.Harmony's UnpatchAll.
using System;
using System.Collections.Generic;
using System.ComponentModel;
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

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().Name} has no [BepInPlugin].");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
            Logger = new ManualLogSource(metadata.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// GameRootPath starts as the working directory and changes only through SetGameRoot,
        /// unlike BepInEx, which takes it from the game executable's folder.
        /// </summary>
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        /// <summary>Host call: the game folder everything else lies under.</summary>
        public static void SetGameRoot(string path) => GameRootPath = Path.GetFullPath(path);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Adds each [BepInPlugin] type of the assembly to the persistent manager object.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }

            var plugins = new List<BaseUnityPlugin>();
            // Every matching type is added in GetTypes order, whereas BepInEx's chainloader scans
            // the plugins folder, sorts plug-ins by their declared dependencies and skips
            // duplicate GUIDs; none of that happens here.
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                BepInEx.Logging.Logger.Write("Info", "BepInEx", $"Loading [{metadata.Name} {metadata.Version}]");
                plugins.Add((BaseUnityPlugin)ManagerObject.AddComponent(type));
            }

            return plugins;
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, string description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, description)
        {
            DefaultValue = defaultValue;
            value = defaultValue;
        }

        public T DefaultValue { get; }

        /// <summary>Setting a new value saves the file, as BepInEx does by default.</summary>
        public T Value
        {
            get => value;
            // No AcceptableValues clamping and no SettingChanged event happen here, unlike
            // BepInEx; the file is saved only when the value actually changes.
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                {
                    return;
                }

                this.value = value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => value;
            // Unlike BepInEx, where BoxedValue goes through Value and so triggers its change
            // handling and save, this writes the field directly and saves nothing.
            set => this.value = (T)value;
        }
    }

    /// <summary>A plain cfg file: [Section] headers, "## description" comments and "Key = value" lines.</summary>
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string section, string key), string> stored = new Dictionary<(string section, string key), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                    }
                    else if (!line.StartsWith("#") && line.Contains('='))
                    {
                        int split = line.IndexOf('=');
                        stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                    }
                }
            }

            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            // Binding the same section and key twice adds a second entry here, whereas BepInEx
            // hands back the entry already bound; stored text is converted with TypeDescriptor
            // rather than BepInEx's TOML type converters.
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            if (stored.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.BoxedValue = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
                }
                catch (Exception)
                {
                    // An unreadable stored value keeps the default, as BepInEx does.
                }
            }

            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            foreach (ConfigEntryBase entry in entries)
            {
                stored[(entry.Definition.Section, entry.Definition.Key)] = Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture);
            }

            // Only section headers, ## descriptions and key = value lines are written; a BepInEx
            // cfg file also carries a file header and setting type and default value comments.
            var text = new StringBuilder();
            foreach (IGrouping<string, KeyValuePair<(string section, string key), string>> section in stored.GroupBy(p => p.Key.section).OrderBy(g => g.Key))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (KeyValuePair<(string section, string key), string> pair in section)
                {
                    ConfigEntryBase entry = entries.FirstOrDefault(e => e.Definition.Section == section.Key && e.Definition.Key == pair.Key.key);
                    if (!string.IsNullOrEmpty(entry?.Description))
                    {
                        text.Append("## ").AppendLine(entry.Description);
                    }

                    text.Append(pair.Key.key).Append(" = ").AppendLine(pair.Value).AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }
        public void LogInfo(object data) => Logger.Write("Info", SourceName, data);
        public void LogWarning(object data) => Logger.Write("Warning", SourceName, data);
        public void LogError(object data) => Logger.Write("Error", SourceName, data);
        public void LogDebug(object data) => Logger.Write("Debug", SourceName, data);
        public void LogMessage(object data) => Logger.Write("Message", SourceName, data);
    }

    public static class Logger
    {
        /// <summary>Every line written so far, as "[Level: Source] message".</summary>
        public static List<string> Lines { get; } = new List<string>();

        internal static void Write(string level, string source, object data)
        {
            string line = $"[{level,-7}:{source,10}] {data}";
            lock (Lines)
            {
                Lines.Add(line);
            }

            Console.WriteLine(line);
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>HarmonyX's UnpatchSelf, handed on to Lib.Harmony's UnpatchAll for this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
