// Stand-in for the BepInEx mod loader (not to be had here): the members that the plug-in calls.
// The config file is real: it is read when the plug-in is made and written at each Bind; the log
// writes each line with its level and source to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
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
        /// <summary>BepInEx/config under the folder the program starts in.</summary>
        public static string ConfigPath { get; set; } =
            Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);

        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        internal override object Clamp(object value)
        {
            T v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            return v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        internal override string Describe() =>
            $"# Acceptable value range: From {ConfigFile.Text(MinValue)} to {ConfigFile.Text(MaxValue)}";
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal object DefaultValue;
        internal ConfigDescription Description;

        internal abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        /// <summary>Held to the entry's acceptable range.</summary>
        public T Value
        {
            get => value;
            // Setting Value here only clamps; BepInEx's ConfigEntry also raises SettingChanged
            // and, with save-on-set on by default, rewrites the file.
            set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        internal override object BoxedValue => value;
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    saved[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>The value saved in the file wins over the default; the file is written anew.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key twice adds a second entry that is written twice,
            // whereas BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T> { Section = section, Key = key, DefaultValue = defaultValue, Description = configDescription };
            entry.Value = defaultValue;
            if (saved.TryGetValue((section, key), out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        internal static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var w = new StreamWriter(path);
            // Only bound entries are written, so keys read from the file but never bound are lost
            // on the next Save; BepInEx keeps such orphaned entries and writes them back.
            foreach (var group in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                w.WriteLine($"[{group.Key}]");
                foreach (ConfigEntryBase e in group)
                {
                    w.WriteLine();
                    foreach (string line in e.Description.Description.Split('\n')) w.WriteLine("## " + line);
                    w.WriteLine($"# Default value: {Text(e.DefaultValue)}");
                    if (e.Description.AcceptableValues != null) w.WriteLine(e.Description.AcceptableValues.Describe());
                    w.WriteLine($"{e.Key} = {Text(e.BoxedValue)}");
                }
                w.WriteLine();
            }
        }
    }
}
