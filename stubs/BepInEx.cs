// Stand-in for the mod loader's plugin API (BepInEx): the plugin attribute, the plugin base class
// with its config file and log source. Nothing here loads plugins: the example and the tests add
// the plugin to a GameObject, as the loader does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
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

    public static class Paths
    {
        /// <summary>The folder of the plugins' config files: BepInEx/config under the working directory.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    /// <summary>Writes each message with its level and the plugin's name to standard output.</summary>
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);

        private void Log(string level, object data) => Console.WriteLine("[" + level + ": " + _sourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;

        public ConfigFile(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Reads `Key = value` under `[Section]` from the file; where the file lacks the entry, writes it
        /// there with its description and default, and gives the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var lines = File.Exists(_path) ? new List<string>(File.ReadAllLines(_path)) : new List<string>();
            var sectionEnd = -1;
            for (var index = 0; index < lines.Count; index++)
            {
                var line = lines[index].Trim();
                if (line.StartsWith("["))
                {
                    if (line == "[" + section + "]") sectionEnd = index + 1;
                    else if (sectionEnd >= 0) break;
                    continue;
                }
                var equals = line.IndexOf('=');
                if (sectionEnd < 0 || line.StartsWith("#") || equals < 0) continue;
                if (line.Substring(0, equals).Trim() == key)
                    return new ConfigEntry<T>((T)Convert.ChangeType(line.Substring(equals + 1).Trim(), typeof(T), CultureInfo.InvariantCulture));
            }

            if (sectionEnd < 0)
            {
                lines.Add("[" + section + "]");
                sectionEnd = lines.Count;
            }
            var text = defaultValue is bool flag ? (flag ? "true" : "false") : Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            lines.InsertRange(sectionEnd, new[] { string.Empty, "## " + description, "# Default value: " + text, key + " = " + text });
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
            return new ConfigEntry<T>(defaultValue);
        }
    }

    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
