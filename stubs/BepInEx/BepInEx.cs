// Stand-in for the BepInEx plug-in loader (assembly BepInEx), which is not here: the plug-in base
// class and attributes, a real text .cfg config file, console logging and the loader's paths.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }

        public string DependencyGUID { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// Defaults here to a run folder under the current directory and can be moved with
        /// SetGameRoot; in BepInEx the loader sets it to the game's own folder.
        /// </summary>
        public static string GameRootPath { get; private set; } = Path.GetFullPath("run");

        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");

        /// <summary>Set by the host before any plug-in loads.</summary>
        public static void SetGameRoot(string root) => GameRootPath = Path.GetFullPath(root);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        /// <summary>
        /// Prints straight to the console; in BepInEx a log source passes events to the registered
        /// log listeners, which decide where they go.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);

        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);
        public void LogDebug(object data) => Log("Debug  ", data);
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers ?? Array.Empty<KeyCode>();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        /// <summary>The main key went down this frame while every modifier is held.</summary>
        public bool IsDown()
        {
            if (MainKey == KeyCode.None || !Input.GetKeyDown(MainKey)) return false;
            foreach (KeyCode m in Modifiers)
                if (!Input.GetKey(m)) return false;
            return true;
        }

        public override string ToString()
        {
            var parts = new List<string> { MainKey.ToString() };
            foreach (KeyCode m in Modifiers) parts.Add(m.ToString());
            return string.Join(" + ", parts);
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = new List<KeyCode>();
            foreach (string part in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                keys.Add((KeyCode)Enum.Parse(typeof(KeyCode), part, true));
            return keys.Count == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.GetRange(1, keys.Count - 1).ToArray());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Serialized { get; }
        internal abstract string DefaultSerialized { get; }
        internal abstract Type SettingType { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private readonly T defaultValue;
        private T value;

        internal ConfigEntry(ConfigFile file, T defaultValue, T value)
        {
            this.file = file;
            this.defaultValue = defaultValue;
            this.value = value;
        }

        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                if (file.SaveOnConfigSet) file.Save();
            }
        }

        internal override string Serialized => ConfigFile.Write(value);
        internal override string DefaultSerialized => ConfigFile.Write(defaultValue);
        internal override Type SettingType => typeof(T);
    }

    /// <summary>A text .cfg file: sections, "## description" comments and "key = value" lines.</summary>
    public sealed class ConfigFile
    {
        private readonly BepInPlugin owner;
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                    {
                        int eq = line.IndexOf('=');
                        stored[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            // Saves whenever saveOnInit is set, so an existing file is overwritten with just the
            // header at this point; BepInEx reloads an existing file and saves on init only when
            // none exists.
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (ConfigEntryBase e in entries)
                if (e.Section == section && e.Key == key) return (ConfigEntry<T>)e;
            T value = defaultValue;
            if (stored.TryGetValue(section + "\n" + key, out string text))
            {
                try { value = (T)Read(text, typeof(T)); }
                catch (Exception) { value = defaultValue; }
            }
            var entry = new ConfigEntry<T>(this, defaultValue, value) { Section = section, Key = key, Description = description };
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// Writes only the entries bound so far, so values read from the file for keys nobody has
        /// bound are lost on save; BepInEx keeps them as orphaned entries and writes them back.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null)
            {
                sb.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                sb.AppendLine("## Plugin GUID: " + owner.GUID);
                sb.AppendLine();
            }
            var sections = new List<string>();
            foreach (ConfigEntryBase e in entries)
                if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (string section in sections)
            {
                sb.AppendLine("[" + section + "]").AppendLine();
                foreach (ConfigEntryBase e in entries)
                {
                    if (e.Section != section) continue;
                    foreach (string d in (e.Description ?? "").Split('\n')) sb.AppendLine("## " + d);
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + e.DefaultSerialized);
                    sb.AppendLine(e.Key + " = " + e.Serialized).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Write(object v)
        {
            return v switch
            {
                float f => f.ToString("R", CultureInfo.InvariantCulture),
                double d => d.ToString("R", CultureInfo.InvariantCulture),
                bool b => b ? "true" : "false",
                _ => Convert.ToString(v, CultureInfo.InvariantCulture),
            };
        }

        private static object Read(string text, Type t)
        {
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }
    }
}
