// Stand-in for the BepInEx mod loader's API (plug-in base class, logging, configuration): not BepInEx itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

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
        public string DependencyGUID { get; }
        public BepInDependency(string guid) { DependencyGUID = guid; }
    }

    /// <summary>Where the loader keeps plug-in configuration; the host points it at a folder of its own.</summary>
    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Path.GetTempPath(), "BepInEx", "config");
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            // Without a BepInPlugin attribute, meta is null and the type name is used for the log
            // source and config file name. BepInEx itself throws when constructing a plug-in that
            // lacks the attribute.
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = new Logging.ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public sealed class ManualLogSource
    {
        /// <summary>Every line written by any source, for the host to read back.</summary>
        public static event Action<LogLevel, string, string> LogEvent;
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString();
            // This stub writes each line straight to the console. In BepInEx, a source only raises
            // its own per-source LogEvent, and registered listeners decide where lines go.
            Console.WriteLine($"[{level,-7}:{SourceName}] {text}");
            LogEvent?.Invoke(level, SourceName, text);
        }
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        public string Section { get; }
        public string Key { get; }
        public T Value { get; set; }
        internal ConfigEntry(string section, string key, T value) { Section = section; Key = key; Value = value; }
    }

    /// <summary>
    /// Holds the bound entries by section and key. The file keeps "[Section]" headers, "# comment" lines and
    /// "Key = value" lines: a key first bound is written with its default, a value a user wrote is read back.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), object> entries = new();
        public string ConfigFilePath { get; }

        /// <summary>
        /// saveOnInit is ignored and no file is touched here. BepInEx loads an existing file on
        /// construction and, with saveOnInit, writes a new one.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit) { ConfigFilePath = configPath; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            if (entries.TryGetValue((section, key), out object entry)) return (ConfigEntry<T>)entry;
            var bound = new ConfigEntry<T>(section, key, defaultValue);
            if (!ReadValues().TryGetValue((section, key), out string text))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                string comment = string.IsNullOrEmpty(description) ? "" : $"# {description}\n";
                // Each first-bound key appends its own section header, so one section can appear
                // several times. BepInEx rewrites the whole file with each section once.
                File.AppendAllText(ConfigFilePath, $"[{section}]\n{comment}{key} = {defaultValue}\n\n");
            }
            // Only the types src/ binds are read back; a value that does not parse keeps the default.
            else if (bound is ConfigEntry<KeyboardShortcut> shortcut && KeyboardShortcut.TryParse(text, out KeyboardShortcut value))
                shortcut.Value = value;
            entries[(section, key)] = bound;
            return bound;
        }

        private Dictionary<(string, string), string> ReadValues()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0) values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
            return values;
        }
    }

    /// <summary>A main key and modifiers; down on the frame the main key goes down while the modifiers are held.</summary>
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers ?? new KeyCode[0]; }

        public bool IsDown()
        {
            if (MainKey == KeyCode.None || !Input.GetKeyDown(MainKey)) return false;
            foreach (KeyCode modifier in Modifiers ?? new KeyCode[0]) if (!Input.GetKey(modifier)) return false;
            return true;
        }

        /// <summary>The ToString form back: key names joined by "+", the main key last.</summary>
        public static bool TryParse(string text, out KeyboardShortcut shortcut)
        {
            shortcut = default;
            string[] names = text.Split('+');
            var keys = new KeyCode[names.Length];
            for (int i = 0; i < names.Length; i++)
                if (!Enum.TryParse(names[i].Trim(), true, out keys[i]) || !Enum.IsDefined(typeof(KeyCode), keys[i]) || keys[i] == KeyCode.None) return false;
            shortcut = new KeyboardShortcut(keys[keys.Length - 1], keys[..^1]);
            return true;
        }

        public override string ToString()
        {
            if (MainKey == KeyCode.None) return "Not set";
            var parts = new List<string>();
            foreach (KeyCode modifier in Modifiers ?? new KeyCode[0]) parts.Add(modifier.ToString());
            parts.Add(MainKey.ToString());
            return string.Join(" + ", parts);
        }
    }
}
