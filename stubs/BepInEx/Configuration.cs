// Stand-in for BepInEx's configuration: a text file of "[Section]" headers and "Key = Value"
// lines with "## description" comments, read when an entry is bound and written when one changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }

        public T Value
        {
            get => value;
            // Every change rewrites the file at once and raises no SettingChanged event, while
            // BepInEx raises SettingChanged on each change.
            set { this.value = value; file.Save(); }
        }

        internal override string Text
        {
            get => value is KeyboardShortcut shortcut ? shortcut.Serialize() : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            set => this.value = typeof(T) == typeof(KeyboardShortcut) ? (T)(object)KeyboardShortcut.Deserialize(value)
                : typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), value, true)
                : (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    stored[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>
        /// Each call makes and adds a new entry, even for a section and key already bound, whereas
        /// BepInEx hands back the entry it already holds for that pair.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = description };
            if (stored.TryGetValue(section + "." + key, out string text))
                try { entry.Text = text; }
                catch (FormatException) { }
                catch (ArgumentException) { }
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Writes only bound entries, so values read from the file for keys nobody bound are
        /// dropped; BepInEx keeps such values and writes them back.
        /// </summary>
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using StreamWriter writer = new StreamWriter(path);
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                writer.WriteLine("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                    writer.WriteLine("## " + entry.Description + Environment.NewLine + entry.Key + " = " + entry.Text + Environment.NewLine);
            }
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) => keys = new[] { mainKey }.Concat(modifiers).ToArray();
        public KeyCode MainKey => keys == null ? KeyCode.None : keys[0];
        public IEnumerable<KeyCode> Modifiers => keys == null ? Enumerable.Empty<KeyCode>() : keys.Skip(1);

        /// <summary>The main key went down this frame while every modifier is held.</summary>
        public bool IsDown() => keys != null && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        /// <summary>The main key and every modifier are held.</summary>
        public bool IsPressed() => keys != null && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey);

        internal string Serialize() => string.Join(" + ", keys ?? new KeyCode[0]);

        internal static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] parsed = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(parsed[0], parsed.Skip(1).ToArray());
        }
    }
}
