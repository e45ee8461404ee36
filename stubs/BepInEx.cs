/*
 * Stand-in for BepInEx, the plug-in loader: BaseUnityPlugin with its Logger, Config and Info,
 * the [BepInPlugin] attribute, ManualLogSource writing to the console, a ConfigFile that keeps
 * entries in memory, Paths.ConfigPath (a folder beside the running program), and
 * Chainloader.Load, which starts a plug-in class on its own GameObject as the loader does.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
            this.Version = new Version(Version);
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = meta, Instance = this };
            // A class without [BepInPlugin] gets its type name as its log source in this stub,
            // whereas BepInEx refuses to create such a plug-in and throws.
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            // The config starts empty and is never read from disk, so every Bind returns its
            // default value; BepInEx loads the plug-in's GUID.cfg from the config folder.
            Config = new ConfigFile();
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>The config folder, BepInEx/config beside the running program, created when missing.</summary>
        public static string ConfigPath => Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config")).FullName;
    }

    public static class Chainloader
    {
        /// <summary>Creates the plug-in's GameObject and adds the plug-in, which runs its Awake.</summary>
        public static T Load<T>() where T : BaseUnityPlugin
        {
            var go = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go.AddComponent<T>();
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public static Action<string> Output = Console.WriteLine;
        /// <summary>
        /// Lines go to Output, which is the console by default, instead of to BepInEx's log
        /// listeners and log file.
        /// </summary>
        public void Log(LogLevel level, object data) => Output?.Invoke($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; protected set; }
        public string Description { get; protected set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigDefinition definition, T defaultValue, string description)
        {
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
            _value = defaultValue;
        }
        public T DefaultValue { get; }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>The plug-in's settings, kept in memory for the run.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        public int SaveCount { get; private set; }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, description);
            _entries[(section, key)] = entry;
            return entry;
        }
        /// <summary>
        /// Save only counts its calls here; BepInEx writes the entries to the .cfg file.
        /// </summary>
        public void Save() => SaveCount++;
    }
}
