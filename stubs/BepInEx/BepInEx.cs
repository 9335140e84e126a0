// Stand-in for the BepInEx 5 mod loader: the plug-in attribute and base class, the config file and the log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped here; BepInEx keeps it on the attribute as its Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>The plug-in's options in a .cfg file: [Section] headers, "Key = value" lines and # comments.</summary>
    public class ConfigFile
    {
        readonly string path;
        readonly List<string> lines;

        public ConfigFile(string path)
        {
            this.path = path;
            lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            int at = lines.IndexOf("[" + section + "]");
            for (int i = at + 1; at >= 0 && i < lines.Count && !lines[i].StartsWith("["); i++)
            {
                int eq = lines[i].IndexOf('=');
                if (!lines[i].StartsWith("#") && eq > 0 && lines[i].Substring(0, eq).Trim() == key)
                    return new ConfigEntry<T>((T)Convert.ChangeType(lines[i].Substring(eq + 1).Trim(), typeof(T), CultureInfo.InvariantCulture));
            }
            if (at < 0)
            {
                lines.Add("[" + section + "]");
                at = lines.Count - 1;
            }
            string text = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            if (defaultValue is bool) text = text.ToLowerInvariant();
            lines.InsertRange(at + 1, new[] { "## " + description, "# Default value: " + text, key + " = " + text, "" });
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return new ConfigEntry<T>(defaultValue);
        }
    }

    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value) => Value = value;

        /// <summary>
        /// Setting Value here only stores it; in BepInEx the setter also raises SettingChanged and,
        /// by default, saves the config file.
        /// </summary>
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;

        public ManualLogSource(string sourceName) => source = sourceName;

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + source + "] " + data);
    }
}
