// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the
// plug-in attribute and base class, settings bound in memory, and a log written to the console.
// The host's part sets Paths.ConfigPath and adds the plug-in to a GameObject, as the loader does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), object> _entries = new Dictionary<(string, string), object>();

        /// <summary>
        /// Settings live in memory only: this stub never reads or writes the file at
        /// ConfigFilePath, unlike BepInEx, which loads it and saves it when a setting changes.
        /// </summary>
        public ConfigFile(string configPath) => ConfigFilePath = configPath;

        public string ConfigFilePath { get; }

        /// <summary>Raised after any of the file's settings changes.</summary>
        public event EventHandler SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.TryGetValue((section, key), out object old))
            {
                return (ConfigEntry<T>)old;
            }
            var entry = new ConfigEntry<T>(this, defaultValue);
            _entries[(section, key)] = entry;
            return entry;
        }

        internal void OnSettingChanged(object entry) => SettingChanged?.Invoke(entry, EventArgs.Empty);
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T defaultValue)
        {
            _file = file;
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                _file.OnSettingChanged(this);
            }
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Enumerable.Empty<KeyCode>();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        /// <summary>Raised for every line logged: level and text.</summary>
        public event Action<string, string> LogEvent;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);

        /// <summary>
        /// This stub prints each line to the console itself and passes plain level and text strings
        /// to LogEvent, unlike BepInEx, whose LogEvent hands listeners a LogEventArgs.
        /// </summary>
        private void Log(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
            LogEvent?.Invoke(level, data?.ToString());
        }
    }
}
