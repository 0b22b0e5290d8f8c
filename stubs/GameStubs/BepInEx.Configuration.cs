/*
 * Stand-in for the BepInEx mod loader's config files. A ConfigFile reads a plain INI-like file of
 * [Section] headers, "## description" comments and "Key = Value" lines. Bind takes the file's value
 * for its key, else the default; keys that no Bind claims are kept and written back by Save.
 * Values are written and read in the invariant culture, enums by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>A setting's place in the file; two are equal when section and key are.</summary>
    public sealed record ConfigDefinition(string Section, string Key);

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, string description)
        {
            Definition = definition;
            Description = description;
        }

        internal ConfigDefinition Definition { get; }
        internal string Description { get; }

        internal abstract string GetSerializedValue();

        /// <summary>A text that does not parse as the entry's type leaves the value as it was.</summary>
        internal abstract void SetSerializedValue(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigDefinition definition, T defaultValue, string description)
            : base(definition, description)
        {
            Value = defaultValue;
        }

        public T Value { get; set; }

        internal override string GetSerializedValue() => Convert.ToString(Value, CultureInfo.InvariantCulture);

        internal override void SetSerializedValue(string text)
        {
            try
            {
                Value = (T)(typeof(T).IsEnum
                    ? Enum.Parse(typeof(T), text, true)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
            }
        }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<ConfigDefinition, string> _unclaimed = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
                _unclaimed = Read();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, description);
            if (_unclaimed.Remove(entry.Definition, out string text))
                entry.SetSerializedValue(text);
            _entries.Add(entry);
            return entry;
        }

        /// <summary>Drops the key, bound or kept, and rewrites the file if it was there.</summary>
        public bool Remove(ConfigDefinition key)
        {
            bool removed = _entries.RemoveAll(e => e.Definition == key) > 0;
            removed |= _unclaimed.Remove(key);
            if (removed)
                Save();
            return removed;
        }

        /// <summary>Re-reads the file into the bound entries; the file's other keys are kept.</summary>
        public void Reload()
        {
            var values = Read();
            foreach (var entry in _entries)
            {
                if (values.Remove(entry.Definition, out string text))
                    entry.SetSerializedValue(text);
            }
            _unclaimed = values;
        }

        public void Save()
        {
            var text = new StringBuilder();
            var sections = _entries.Select(e => e.Definition.Section)
                .Concat(_unclaimed.Keys.Select(k => k.Section)).Distinct();
            foreach (string section in sections)
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var entry in _entries.Where(e => e.Definition.Section == section))
                {
                    text.AppendLine("## " + entry.Description)
                        .AppendLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}")
                        .AppendLine();
                }
                foreach (var pair in _unclaimed.Where(p => p.Key.Section == section))
                    text.AppendLine($"{pair.Key.Key} = {pair.Value}").AppendLine();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private Dictionary<ConfigDefinition, string> Read()
        {
            var values = new Dictionary<ConfigDefinition, string>();
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int eq = line.IndexOf('=');
                if (eq > 0 && !line.StartsWith("#"))
                    values[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return values;
        }
    }
}
