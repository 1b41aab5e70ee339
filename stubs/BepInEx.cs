// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration): the plugin attribute, the
// plugin base class with its config file and logger, and the config entries it binds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the working directory unless the host points it elsewhere.</summary>
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void LogInfo(object data) => Console.WriteLine("[Info   : " + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public sealed class ConfigEntry<T>
    {
        private T value;
        public ConfigDescription Description { get; }

        internal ConfigEntry(T value, ConfigDescription description) { Description = description; Value = value; }

        /// <summary>Clamped to the acceptable values on set.</summary>
        public T Value
        {
            get => value;
            // This setter only stores the clamped value. BepInEx also raises SettingChanged and,
            // with SaveOnConfigSet on, rewrites the file; this stub writes only on Bind.
            set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        internal string Text => Convert.ToString(value, CultureInfo.InvariantCulture) is var text && value is bool ? text.ToLowerInvariant() : text;
    }

    /// <summary>
    /// An ini-like file: entries already in it are read once, and every Bind writes the file anew
    /// with all bound entries.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> read = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Description, Func<string> Text)> entries = new List<(string, string, string, Func<string>)>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') is var at && at > 0) read[section + "." + line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key twice here makes a second, separate entry, and the key
        /// is written twice. BepInEx instead returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var value = defaultValue;
            if (read.TryGetValue(section + "." + key, out var text)) value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            var entry = new ConfigEntry<T>(value, configDescription);
            entries.Add((section, key, configDescription.Description, () => entry.Text));
            Save();
            return entry;
        }

        private void Save()
        {
            var file = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                file.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var e in group) file.Append("## ").AppendLine(e.Description).Append(e.Key).Append(" = ").AppendLine(e.Text()).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, file.ToString());
        }
    }
}
