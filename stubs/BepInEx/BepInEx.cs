// Plain stand-in for the BepInEx 5 mod loader: only the members the plug-in and the example call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    /// <summary>Takes its Name and GUID from its [BepInPlugin]: the log source and BepInEx/config/GUID.cfg.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each message with its level and source to standard output.</summary>
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) { _sourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{_sourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Reads "[Section]" headers and "Key = value" lines; "#" starts a comment.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath)) { return; }
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Split('#')[0].Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); }
                else if (line.Contains('='))
                {
                    string[] pair = line.Split(new[] { '=' }, 2);
                    _values[section + "." + pair[0].Trim()] = pair[1].Trim();
                }
            }
        }

        /// <summary>The file's value when it sets the key, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (_values.TryGetValue(section + "." + key, out string text))
            {
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            return entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}
