// Small working replacement of BepInEx for this project: a settings file that really reads and
// writes ".cfg" text ([Section] headers, "Key = value" lines, "#" comments) and keeps the
// settings bound to it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        private static readonly char[] Forbidden = { '=', '\n', '\r', '\t', '\\', '"', '\'', '[', ']' };

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        /// <summary>Rejects text the .cfg format could not read back (the plug-in sanitizes keys for this).</summary>
        private static void Check(string value, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
            if (value != value.Trim()) throw new ArgumentException("Cannot start or end with whitespace: \"" + value + "\"", name);
            if (value.IndexOfAny(Forbidden) >= 0) throw new ArgumentException("Contains a character not allowed in a .cfg file: \"" + value + "\"", name);
        }

        public bool Equals(ConfigDefinition other) =>
            !(other is null) && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => unchecked(Section.GetHashCode() * 397 ^ Key.GetHashCode());
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes an empty string in this stub, whereas BepInEx's
            // ConfigDescription throws ArgumentNullException for it.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>
    /// Enumerates the bound settings. Values read from the file that nothing bound (orphans) are
    /// kept apart and written back by Save.
    /// </summary>
    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly object ioLock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;
        private bool reloading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        /// <summary>Reads the file when it exists; otherwise writes it when saveOnInit.</summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>When true, every value change and every new binding writes the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// Takes the value the file holds for the definition, else the default. Binding the same
        /// definition again returns the first entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (configDefinition == null) throw new ArgumentNullException(nameof(configDefinition));
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T).FullName + " cannot be stored in a config file.");
            lock (ioLock)
            {
                // Binding a definition again with another type throws InvalidOperationException in
                // this stub; BepInEx casts the existing entry to ConfigEntry<T>, so it throws
                // InvalidCastException instead.
                if (entries.TryGetValue(configDefinition, out var existing))
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException(
                        configDefinition + " is already bound as " + existing.SettingType.Name + ", not " + typeof(T).Name + ".");
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                if (orphans.TryGetValue(configDefinition, out var text))
                {
                    orphans.Remove(configDefinition);
                    try { entry.Load(TomlTypeConverter.ConvertToValue(text, typeof(T))); }
                    catch (Exception e) { Log.LogWarning("Config value of " + configDefinition + " could not be parsed; using the default: " + e.Message); }
                }
                entries.Add(configDefinition, entry);
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Re-reads the file: bound settings take its values, the rest become orphans; then ConfigReloaded.</summary>
        public void Reload()
        {
            lock (ioLock)
            {
                var values = Read(ConfigFilePath);
                orphans.Clear();
                reloading = true; // the file already holds these values: no save per change
                try
                {
                    foreach (var pair in values)
                    {
                        if (entries.TryGetValue(pair.Key, out var entry)) entry.SetSerializedValue(pair.Value);
                        else orphans[pair.Key] = pair.Value;
                    }
                }
                finally { reloading = false; }
            }
            OnConfigReloaded();
        }

        /// <summary>Writes every section in name order, bound settings with their descriptions, then orphans.</summary>
        public void Save()
        {
            lock (ioLock)
            {
                var text = new StringBuilder();
                if (owner != null)
                {
                    text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                    text.AppendLine("## Plugin GUID: " + owner.GUID);
                    text.AppendLine();
                }
                var lines = entries.Select(p => new { p.Key, Entry = p.Value, Value = p.Value.GetSerializedValue() })
                    .Concat(orphans.Select(p => new { p.Key, Entry = (ConfigEntryBase)null, p.Value }));
                foreach (var section in lines.GroupBy(l => l.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.AppendLine("[" + section.Key + "]");
                    foreach (var line in section)
                    {
                        text.AppendLine();
                        if (line.Entry != null) WriteDescription(text, line.Entry);
                        text.AppendLine(line.Key.Key + " = " + line.Value);
                    }
                    text.AppendLine();
                }
                var folder = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        private static void WriteDescription(StringBuilder text, ConfigEntryBase entry)
        {
            var description = entry.Description.Description;
            if (!string.IsNullOrEmpty(description))
                foreach (var line in description.Replace("\r", "").Split('\n'))
                    text.AppendLine("## " + line);
            text.AppendLine("# Setting type: " + entry.SettingType.Name);
            text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
            if (entry.Description.AcceptableValues != null)
                text.AppendLine("# " + entry.Description.AcceptableValues.ToDescriptionString());
        }

        /// <summary>Values of a .cfg file by definition; lines that are not settings are skipped.</summary>
        private static Dictionary<ConfigDefinition, string> Read(string path)
        {
            var values = new Dictionary<ConfigDefinition, string>();
            var section = "";
            foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                var equals = line.IndexOf('=');
                if (equals < 0) continue;
                try { values[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim(); }
                catch (ArgumentException e) { Log.LogWarning("Skipped line \"" + line + "\" of " + path + ": " + e.Message); }
            }
            return values;
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            Raise(SettingChanged, h => h(sender, new SettingChangedEventArgs(changed)));
            if (SaveOnConfigSet && !reloading) Save();
        }

        /// <summary>Private on purpose: the plug-in reaches it by reflection after copying values in itself.</summary>
        private void OnConfigReloaded() => Raise(ConfigReloaded, h => h(this, EventArgs.Empty));

        /// <summary>Calls each handler; one that throws is logged and does not stop the others.</summary>
        private static void Raise<THandler>(THandler handlers, Action<THandler> call) where THandler : Delegate
        {
            if (handlers == null) return;
            foreach (THandler handler in handlers.GetInvocationList())
            {
                try { call(handler); }
                catch (Exception e) { Log.LogError("Config event handler failed: " + e); }
            }
        }

        // IDictionary over the bound settings. Entries are added only by Bind.
        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (ioLock) return entries[key]; }
            set => throw new NotSupportedException("Use Bind to add a setting.");
        }

        public ICollection<ConfigDefinition> Keys { get { lock (ioLock) return entries.Keys.ToList(); } }
        public ICollection<ConfigEntryBase> Values { get { lock (ioLock) return entries.Values.ToList(); } }
        public int Count { get { lock (ioLock) return entries.Count; } }
        public bool IsReadOnly => false;

        public bool ContainsKey(ConfigDefinition key) { lock (ioLock) return entries.ContainsKey(key); }
        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { lock (ioLock) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)entries).Contains(item); }
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) { lock (ioLock) return entries.TryGetValue(key, out value); }

        /// <summary>Unbinds a setting; its value is no longer written by Save.</summary>
        public bool Remove(ConfigDefinition key) { lock (ioLock) return entries.Remove(key); }
        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { lock (ioLock) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)entries).Remove(item); }
        public void Clear() { lock (ioLock) entries.Clear(); }

        void IDictionary<ConfigDefinition, ConfigEntryBase>.Add(ConfigDefinition key, ConfigEntryBase value) =>
            throw new NotSupportedException("Use Bind to add a setting.");
        void ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) =>
            throw new NotSupportedException("Use Bind to add a setting.");

        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex)
        { lock (ioLock) ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)entries).CopyTo(array, arrayIndex); }

        /// <summary>Enumerates a snapshot, so handlers may bind while a caller loops.</summary>
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            lock (ioLock) return entries.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
