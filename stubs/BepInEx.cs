// Stand-in for the BepInEx plugin loader, which can't be had here: the plugin attribute, the
// plugin base class, the config folder the host sets, the .cfg file and the console log.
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = "";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here only changes the value, while in BepInEx the setter also saves the
        /// file while SaveOnConfigSet is on.
        /// </summary>
        public T Value { get; set; }
        internal ConfigEntry(string section, string key, T value, string description) { Section = section; Key = key; Value = value; Description = description; }

        internal override string Text => Value is bool flag ? (flag ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public bool SaveOnConfigSet { get; set; } = true;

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
                else if (!line.StartsWith("#") && equals > 0) _fileValues[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>The value in the .cfg file where it reads as a <typeparamref name="T"/>, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (_fileValues.TryGetValue(section + "\n" + key, out string text))
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception exception) when (exception is FormatException || exception is OverflowException) { }
            // Binding the same section and key twice adds a second entry here, while BepInEx hands
            // back the entry already bound.
            var entry = new ConfigEntry<T>(section, key, value, description);
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            string section = null;
            // Only bound entries are written, so keys in the file that nothing binds are dropped
            // on save, while BepInEx keeps them.
            foreach (ConfigEntryBase entry in _entries)
            {
                if (entry.Section != section) text.Append(section == null ? "" : Environment.NewLine).AppendLine("[" + (section = entry.Section) + "]");
                text.AppendLine().AppendLine("## " + entry.Description).AppendLine(entry.Key + " = " + entry.Text);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string sourceName) { _source = sourceName; }
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + _source + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + _source + "] " + data);
    }
}
