// Stand-in for BepInEx's configuration (BepInEx.Configuration): a ConfigFile that reads and writes a real .cfg file, its entries, descriptions and value ranges.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    internal interface IConfigEntry
    {
        string Section { get; }
        string Key { get; }
        string Write();
        void Read(string text);
    }

    public class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly List<IConfigEntry> _entries = new List<IConfigEntry>();
        // Values from the file that nothing has bound yet, by section and key. Save keeps them, so
        // a value bound later (or by another version of the plug-in) is not lost.
        private readonly List<(string Section, string Key, string Value)> _orphans = new List<(string, string, string)>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        // When true, every Bind and every change of an entry's value writes the file.
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            foreach (IConfigEntry existing in _entries)
                if (existing.Section == section && existing.Key == key) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            int orphan = _orphans.FindIndex(o => o.Section == section && o.Key == key);
            if (orphan >= 0)
            {
                ((IConfigEntry)entry).Read(_orphans[orphan].Value);
                _orphans.RemoveAt(orphan);
            }
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Reads the file again: bound entries take the file's values, other keys are kept as orphans.
        public void Reload()
        {
            _orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals < 0) continue;
                string key = line.Substring(0, equals).Trim();
                string value = line.Substring(equals + 1).Trim();
                IConfigEntry entry = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (entry != null) entry.Read(value);
                else _orphans.Add((section, key, value));
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
            {
                text.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                text.AppendLine("## Plugin GUID: " + _owner.GUID);
                text.AppendLine();
            }
            IEnumerable<string> sections = _entries.Select(e => e.Section).Concat(_orphans.Select(o => o.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.AppendLine("[" + section + "]");
                text.AppendLine();
                foreach (IConfigEntry entry in _entries.Where(e => e.Section == section))
                {
                    text.Append(entry.Write());
                    text.AppendLine();
                }
                foreach (var orphan in _orphans.Where(o => o.Section == section))
                {
                    text.AppendLine(orphan.Key + " = " + orphan.Value);
                    text.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnValueSet()
        {
            if (SaveOnConfigSet) Save();
        }
    }

    public sealed class ConfigEntry<T> : IConfigEntry
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            _file = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
            _value = Clamp(defaultValue);
        }

        public string Section { get; }
        public string Key { get; }
        public T DefaultValue { get; }
        public ConfigDescription Description { get; }

        public T Value
        {
            get => _value;
            // Saves on every assignment, even when the value does not change; BepInEx's setter
            // returns early when the clamped value equals the current one, and otherwise raises
            // SettingChanged and saves.
            set
            {
                _value = Clamp(value);
                _file.OnValueSet();
            }
        }

        private T Clamp(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        private static string Format(T value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        string IConfigEntry.Write()
        {
            var text = new StringBuilder();
            // This stub always writes a ## line, even for an empty description, and writes no '#
            // Setting type' line; BepInEx skips an empty description and writes the setting's type
            // name.
            foreach (string line in Description.Description.Split('\n'))
                text.AppendLine("## " + line.TrimEnd('\r'));
            text.AppendLine("# Default value: " + Format(DefaultValue));
            if (Description.AcceptableValues != null) text.AppendLine("# " + Description.AcceptableValues.ToDescriptionString());
            text.AppendLine(Key + " = " + Format(_value));
            return text.ToString();
        }

        // A value that does not parse as T leaves the entry as it was.
        void IConfigEntry.Read(string text)
        {
            // Convert.ChangeType throws InvalidCastException for enum types, and these catches do
            // not handle it; BepInEx parses enums through TomlTypeConverter, and for text it
            // cannot read it logs a warning and keeps the old value.
            try { _value = Clamp((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
            catch (FormatException) { }
            catch (OverflowException) { }
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // This stub turns a null description into an empty one; BepInEx's ConfigDescription
            // throws ArgumentNullException instead.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub does not check that MinValue is below MaxValue; BepInEx's constructor throws
        /// ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "Acceptable value range: From " + Convert.ToString(MinValue, CultureInfo.InvariantCulture) + " to " + Convert.ToString(MaxValue, CultureInfo.InvariantCulture);
    }
}
