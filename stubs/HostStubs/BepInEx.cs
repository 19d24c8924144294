// Stand-in for the BepInEx 5 plugin loader, which no registry serves: only the
// members that the MiviTra plugin and the start program call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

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

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string ManagedPath { get; private set; }

        public static void SetGameRootPath(string gameRootPath)
        {
            string root = Path.GetFullPath(gameRootPath);
            BepInExRootPath = Path.Combine(root, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            ManagedPath = Path.Combine(root, "Managed");
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads every DLL under BepInEx/plugins and starts the plugins in it.</summary>
        public static void Start()
        {
            Directory.CreateDirectory(Paths.PluginPath);
            foreach (string path in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                try
                {
                    foreach (Type type in Assembly.LoadFrom(path).GetTypes())
                    {
                        BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                        if (metadata == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;

                        PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = path };
                        Log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                        // The plugin is built with Activator and its Awake is called by reflection
                        // straight away. BepInEx instead adds each plugin as a component to a
                        // Unity object, and Unity then calls Awake.
                        object plugin = Activator.CreateInstance(type);
                        type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                            ?.Invoke(plugin, null);
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError("Could not load " + path + ": " + ex);
                }
            }
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Settings kept in a .cfg file: [Section], then "Key = value" lines.</summary>
    public class ConfigFile
    {
        private readonly string _path;

        // Section, key, value and description of each entry, in file order.
        private readonly List<string[]> _entries = new List<string[]>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;

            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0)
                    _entries.Add(new[] { section, line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim(), "" });
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string[] entry = _entries.Find(e => e[0] == section && e[1] == key);
            if (entry != null)
            {
                entry[3] = description;
                // Each Bind returns a new entry object here, whereas BepInEx returns the entry
                // already bound for that section and key.
                return new ConfigEntry<T> { Value = (T)Convert.ChangeType(entry[2], typeof(T), CultureInfo.InvariantCulture) };
            }

            _entries.Add(new[] { section, key, Convert.ToString(defaultValue, CultureInfo.InvariantCulture), description });
            Save();
            return new ConfigEntry<T> { Value = defaultValue };
        }

        private void Save()
        {
            List<string> lines = new List<string>();
            List<string> sections = new List<string>();
            foreach (string[] entry in _entries)
            {
                if (!sections.Contains(entry[0])) sections.Add(entry[0]);
            }

            foreach (string section in sections)
            {
                lines.Add("[" + section + "]");
                lines.Add("");
                foreach (string[] entry in _entries.FindAll(e => e[0] == section))
                {
                    if (entry[3].Length > 0) lines.Add("## " + entry[3]);
                    lines.Add(entry[1] + " = " + entry[2]);
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here neither saves the file nor raises a change event, unlike BepInEx's
        /// config entry.
        /// </summary>
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            // Writes straight to the console, whereas BepInEx hands log messages to its registered
            // log listeners.
            Console.WriteLine("[Info   :" + _sourceName + "] " + data);
        }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning:" + _sourceName + "] " + data);
        }

        public void LogError(object data)
        {
            Console.WriteLine("[Error  :" + _sourceName + "] " + data);
        }
    }
}
