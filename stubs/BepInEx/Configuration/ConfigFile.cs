// Stand-in for BepInEx.Configuration's ConfigFile: Bind, SettingChanged, and the plain-text .cfg file it saves and reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _byDefinition = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file whose settings are not bound (yet): kept, and written back.
        private readonly Dictionary<ConfigDefinition, string> _unbound = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        internal ConfigFile(string path, BepInPlugin owner)
        {
            ConfigFilePath = path;
            _owner = owner;
            if (File.Exists(path)) Read();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Any type T is accepted here; BepInEx's Bind throws for a type its value converter cannot
        /// read and write.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_byDefinition.TryGetValue(def, out var known)) return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            if (_unbound.TryGetValue(def, out var text))
            {
                try { entry.Load((T)Parse(text, typeof(T))); }
                catch (Exception) { /* unreadable value: the default stays */ }
                _unbound.Remove(def);
            }
            _entries.Add(entry);
            _byDefinition[def] = entry;
            Save();
            return entry;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            // Every change saves at once; BepInEx saves here only while the file's SaveOnConfigSet
            // is true, and this stub has no such switch.
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        private void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                _unbound[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        private void Save()
        {
            var sections = new List<string>();
            foreach (var e in _entries) if (!sections.Contains(e.Definition.Section)) sections.Add(e.Definition.Section);
            foreach (var d in _unbound.Keys) if (!sections.Contains(d.Section)) sections.Add(d.Section);

            var sb = new StringBuilder();
            // The header and comment lines follow a simpler layout than BepInEx's own file, which
            // also notes each setting's type; Read skips them all either way.
            if (_owner != null) sb.Append("# Settings of ").Append(_owner.Name).Append(' ').Append(_owner.Version)
                .Append(" (").Append(_owner.GUID).Append(")\n");
            foreach (var section in sections)
            {
                sb.Append('\n').Append('[').Append(section).Append("]\n");
                foreach (var e in _entries)
                {
                    if (e.Definition.Section != section) continue;
                    sb.Append('\n');
                    foreach (var l in e.Description.Description.Split('\n')) if (l.Trim().Length > 0) sb.Append("# ").Append(l.TrimEnd()).Append('\n');
                    sb.Append("# Default: ").Append(Write(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(Write(e.BoxedValue)).Append('\n');
                }
                foreach (var kv in _unbound)
                    if (kv.Key.Section == section) sb.Append('\n').Append(kv.Key.Key).Append(" = ").Append(kv.Value).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        // Enums (KeyCode) by name, numbers in the invariant culture, bools as true/false.
        internal static string Write(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            Enum e => e.ToString(),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        private static object Parse(string text, Type type)
        {
            // Strings are taken raw, and Write writes them raw; BepInEx's converter escapes and
            // unescapes backslash sequences such as newlines.
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
