// Stand-in for BepInEx, the plug-in loader (it can't be had here): the plug-in base class, its log,
// and a config file of "Key = Value" lines under [Section] headers that entries are bound from.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public readonly string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths { public static string ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config"); }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(info.Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
        public Configuration.ConfigFile Config { get; }
        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public readonly string SourceName;
        public static event Action<string> Written;
        public ManualLogSource(string name) { SourceName = name; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        private void Log(string level, object data) { var line = $"[{level,-7}:{SourceName}] {data}"; Console.WriteLine(line); Written?.Invoke(line); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file; private T value;
        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }
        /// <summary>
        /// Setting Value here always saves the file and raises no event; in BepInEx, setting a
        /// changed value raises SettingChanged and saves only while SaveOnConfigSet is on.
        /// </summary>
        public T Value { get => value; set { this.value = value; file.Save(); } }
        internal override string Text
        {
            get => value is bool b ? (b ? "true" : "false") : value.ToString();
            set => this.value = typeof(T) == typeof(bool) ? (T)(object)bool.Parse(value) : typeof(T) == typeof(KeyboardShortcut) ? (T)(object)KeyboardShortcut.Deserialize(value) : (T)Convert.ChangeType(value, typeof(T));
        }
    }

    /// <summary>Bound entries read their value from the file where it holds one, and the file is rewritten with all of them.</summary>
    public sealed class ConfigFile
    {
        private readonly string path; private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public ConfigFile(string path) { this.path = path; }
        public string ConfigFilePath => path;
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = description };
            // Each Bind adds a new entry, even for a section and key already bound; BepInEx
            // returns the entry that is already bound instead.
            entries.Add(entry); Read(entry); Save(); return entry;
        }
        /// <summary>
        /// Reload here raises no event; BepInEx's Reload raises ConfigReloaded.
        /// </summary>
        public void Reload() { foreach (var entry in entries) Read(entry); }
        private void Read(ConfigEntryBase entry)
        {
            if (!File.Exists(path)) return;
            string section = null;
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (section == entry.Section && line.Split('=', 2) is [var key, var value] && key.Trim() == entry.Key && !line.StartsWith("#"))
                    try { entry.Text = value.Trim(); } catch (Exception e) when (e is FormatException or ArgumentException) { }
            }
        }
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, entries.GroupBy(e => e.Section).SelectMany(g => new[] { $"[{g.Key}]" }.Concat(g.Select(e => $"## {e.Description}\n{e.Key} = {e.Text}\n")).Append("")));
        }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers; }
        /// <summary>The main key and every modifier are held.</summary>
        public bool IsPressed() => Input.GetKey(MainKey) && (Modifiers ?? Enumerable.Empty<KeyCode>()).All(Input.GetKey);
        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? Enumerable.Empty<KeyCode>()));
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
