// Stand-in for BepInEx's configuration (not available here): a settings file of
// `[Section]` then `Key = value` lines, bound entry by entry and saved when a value changes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        internal override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        internal abstract string Serialized { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, T defaultValue)
        {
            this.file = file;
            value = defaultValue;
        }

        // Values outside the acceptable range are clamped; each change is saved at once.
        public T Value
        {
            get { return value; }
            set
            {
                this.value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                // Each set saves the file at once and raises no event; in BepInEx the setter also
                // raises SettingChanged, and it saves only while the file's SaveOnConfigSet is
                // true.
                file.Save();
            }
        }

        internal override string Serialized => TomlConverter.Write(value);

        internal void Read(string text)
        {
            // A value that doesn't parse keeps the default.
            try { value = (T)TomlConverter.Read(text, typeof(T)); }
            catch (FormatException) { }
            catch (ArgumentException) { }
            if (Description?.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
        }
    }

    public class ConfigFile
    {
        readonly string path;
        readonly bool saveOnInit;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // What the file held when it was opened, by section and key.
        readonly Dictionary<string, string> stored = new Dictionary<string, string>();

        public string ConfigFilePath => path;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            this.saveOnInit = saveOnInit;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0)
                    stored[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = configDescription };
            if (stored.TryGetValue(section + "\n" + key, out var text)) entry.Read(text);
            entries.Add(entry);
            if (saveOnInit) Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            // Only bound entries are written, so a key read from the file but never bound is
            // dropped on the next save; BepInEx keeps such orphaned entries and writes them back.
            // BepInEx also writes a header and each entry's type, default value and acceptable
            // range as comment lines, which this stub leaves out.
            foreach (var group in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var entry in group)
                {
                    if (!string.IsNullOrEmpty(entry.Description?.Description))
                        text.Append("## ").Append(entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(entry.Serialized).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    // Turns setting values into the file's text and back.
    static class TomlConverter
    {
        public static string Write(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString(CultureInfo.InvariantCulture);
                case IFormattable formattable: return formattable.ToString(null, CultureInfo.InvariantCulture);
                default: return value?.ToString() ?? "";
            }
        }

        public static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public struct KeyboardShortcut
    {
        readonly KeyCode[] modifiers;

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? new KeyCode[0];

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers;
        }

        // "F", or with modifiers "F + LeftControl".
        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()));

        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
