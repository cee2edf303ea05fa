// Stand-in for BepInEx's ConfigFile: a real .cfg file of [Section]s with "Key = value" lines,
// each bound entry preceded by its description, type and default as comments. Bind returns the
// value stored in the file when there is one; keys nobody has bound are kept and written back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly BepInPlugin owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigEntryBase> bindOrder = new List<ConfigEntryBase>();
        private bool reloading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null)
            {
                throw new ArgumentNullException(nameof(configPath));
            }
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>When true, every bind and every changed value writes the file at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Values read from the file whose keys have not been bound (yet).</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException("Type " + typeof(T) + " has no config converter");
            }
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                if (existing is ConfigEntry<T> same)
                {
                    return same;
                }
                throw new ArgumentException("Setting " + definition + " is already bound as " + existing.SettingType.Name);
            }

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            if (OrphanedEntries.TryGetValue(definition, out string stored))
            {
                reloading = true;
                try
                {
                    entry.SetSerializedValue(stored);
                }
                finally
                {
                    reloading = false;
                }
                OrphanedEntries.Remove(definition);
            }
            entries[definition] = entry;
            bindOrder.Add(entry);
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        /// <summary>Reads the file again: bound entries take its values, other keys become orphans.</summary>
        public void Reload()
        {
            // BepInEx runs Reload under a lock on file access and raises ConfigReloaded
            // afterwards. This stub takes no lock and raises no event.
            if (!File.Exists(ConfigFilePath))
            {
                return;
            }
            OrphanedEntries.Clear();
            reloading = true;
            try
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq <= 0)
                    {
                        continue;
                    }
                    ConfigDefinition definition;
                    try
                    {
                        definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    }
                    catch (ArgumentException)
                    {
                        continue;
                    }
                    string value = line.Substring(eq + 1).Trim();
                    if (entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        entry.SetSerializedValue(value);
                    }
                    else
                    {
                        OrphanedEntries[definition] = value;
                    }
                }
            }
            finally
            {
                reloading = false;
            }
        }

        /// <summary>Writes every bound entry (with its comments) and every orphan, sections sorted by name.</summary>
        public void Save()
        {
            // Lines always end in \n here. BepInEx writes through a StreamWriter, which uses the
            // system newline.
            var text = new StringWriter { NewLine = "\n" };
            if (owner != null)
            {
                text.WriteLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                text.WriteLine("## Plugin GUID: " + owner.GUID);
                text.WriteLine();
            }

            var sections = bindOrder.Select(e => e.Definition.Section)
                .Concat(OrphanedEntries.Keys.Select(d => d.Section))
                .Distinct()
                .OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.WriteLine("[" + section + "]");
                foreach (ConfigEntryBase entry in bindOrder.Where(e => e.Definition.Section == section))
                {
                    text.WriteLine();
                    entry.WriteDescription(text);
                    text.WriteLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                }
                foreach (var orphan in OrphanedEntries.Where(o => o.Key.Section == section))
                {
                    text.WriteLine();
                    text.WriteLine(orphan.Key.Key + " = " + orphan.Value);
                }
                text.WriteLine();
            }

            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        internal void EntryChanged()
        {
            // In BepInEx a changed value also raises the SettingChanged events of the entry and
            // the file. This stub has no events, so a change can only lead to a save.
            if (SaveOnConfigSet && !reloading)
            {
                Save();
            }
        }
    }

    /// <summary>Section and key of one setting; compared exactly (ordinal).</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        private static readonly char[] invalidChars = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }

        private static void Check(string value, string what)
        {
            if (value == null)
            {
                throw new ArgumentNullException(what);
            }
            if (value != value.Trim())
            {
                throw new ArgumentException("A config " + what + " cannot start or end with whitespace: '" + value + "'");
            }
            if (value.IndexOfAny(invalidChars) >= 0)
            {
                throw new ArgumentException("A config " + what + " cannot contain = \\n \\t \\ \" ' [ ]: '" + value + "'");
            }
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && string.Equals(Section, other.Section, StringComparison.Ordinal)
                && string.Equals(Key, other.Key, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => HashCode.Combine(Section, Key);

        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>Extra objects for other tools, e.g. the configuration manager's attributes.</summary>
        public object[] Tags { get; }
    }
}
