// Stand-in for the BepInEx mod loader: config files, entries, descriptions, value ranges and keyboard shortcuts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }

        // Reads the values saved by an earlier start, in the form Save writes ("# " lines are comments).
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, (ConfigDescription)description);

        // A second Bind of the same section and key returns the entry bound first, with its current value;
        // a new entry starts at the value saved for it, else at its default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var old = Find(section, key);
            if (old != null)
                return old as ConfigEntry<T> ?? throw new ArgumentException("[" + section + "] " + key + " is bound as " + old.SettingType.Name + ", not " + typeof(T).Name);
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            entries.Add(entry);
            // A saved value that does not parse leaves the default.
            if (saved.TryGetValue((section, key), out var value))
                try { entry.SetSerializedValue(value); } catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException) { }
            Save();
            return entry;
        }

        public bool TryGetEntry(string section, string key, out ConfigEntryBase entry) => (entry = Find(section, key)) != null;

        ConfigEntryBase Find(string section, string key) => entries.FirstOrDefault(e => e.Section == section && e.Key == key);

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(group.Key).Append("]\n");
                foreach (var e in group)
                {
                    // Only a "# " description line precedes each key here, with line breaks
                    // flattened; BepInEx writes the description after "## " and adds comment lines
                    // for the setting type, default value and accepted values.
                    if (!string.IsNullOrEmpty(e.Description?.Description)) text.Append("# ").Append(e.Description.Description.Replace("\n", " ")).Append('\n');
                    text.Append(e.Key).Append(" = ").Append(e.GetSerializedValue()).Append('\n');
                }
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, ConfigDescription description)
        { ConfigFile = file; Section = section; Key = key; SettingType = type; Description = description; }

        public string GetSerializedValue() => BoxedValue is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : BoxedValue?.ToString() ?? "";

        public void SetSerializedValue(string value)
        {
            value = value.Trim();
            if (SettingType == typeof(KeyboardShortcut)) BoxedValue = KeyboardShortcut.Parse(value);
            else if (SettingType.IsEnum) BoxedValue = Enum.Parse(SettingType, value, true);
            else BoxedValue = Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), description) { value = Clamp(defaultValue); }

        public T Value
        {
            get => value;
            // Every set saves the whole file here; BepInEx saves on set only while the file's
            // SaveOnConfigSet is on, which it is by default.
            set { this.value = Clamp(value); ConfigFile.Save(); }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        T Clamp(T v) => Description?.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        { Description = description; AcceptableValues = acceptableValues; }
        // Makes string the better target for a null description, so Bind(..., null) picks the string overload.
        public static implicit operator ConfigDescription(string description) => description == null ? null : new ConfigDescription(description);
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must not exceed maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        readonly KeyCode[] modifiers;
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        { MainKey = mainKey; this.modifiers = modifiers ?? Array.Empty<KeyCode>(); }

        /// <summary>
        /// Other modifier keys held down do not stop this shortcut; in BepInEx, IsDown is false
        /// while a modifier key not in the shortcut is held.
        /// </summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        // "F4", or with modifiers "F4 + LeftControl"; Parse reads the same form.
        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        public static KeyboardShortcut Parse(string text)
        {
            var keys = text.Split('+').Select(s => s.Trim()).Where(s => s.Length > 0).Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
