// Stand-in for BepInEx.Configuration's ConfigFile and ConfigEntry (host stand-in, not BepInEx's code).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly object _gate = new object();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file that no entry is bound to (yet), keyed "section\nkey".
        private readonly Dictionary<string, string> _orphans = new Dictionary<string, string>();
        private bool _loading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;


        private static string Id(string section, string key) => section + "\n" + key;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            lock (_gate)
            {
                foreach (var e in _entries)
                    if (e.Section == section && e.Key == key)
                        return (ConfigEntry<T>)e;
                var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
                if (_orphans.TryGetValue(Id(section, key), out string text))
                {
                    _orphans.Remove(Id(section, key));
                    if (ConfigEntryBase.TryFromText(text, typeof(T), out object v)) entry.InitValue((T)v);
                }
                _entries.Add(entry);
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public void Reload()
        {
            lock (_gate)
            {
                _loading = true;
                try
                {
                    string section = "";
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                        var entry = _entries.Find(e => e.Section == section && e.Key == key);
                        if (entry != null) entry.SetSerializedValue(value);
                        else _orphans[Id(section, key)] = value;
                    }
                }
                finally { _loading = false; }
            }
        }

        public void Save()
        {
            lock (_gate)
            {
                var sb = new StringBuilder();
                var sections = new List<string>();
                foreach (var e in _entries) if (!sections.Contains(e.Section)) sections.Add(e.Section);
                foreach (var id in _orphans.Keys) { string s = id.Split('\n')[0]; if (!sections.Contains(s)) sections.Add(s); }
                foreach (string s in sections)
                {
                    sb.Append('[').Append(s).Append("]\n\n");
                    foreach (var e in _entries)
                    {
                        if (e.Section != s) continue;
                        // Here descriptions are written only as "# " lines, unlike BepInEx, which
                        // writes them as "## " lines followed by "# Setting type" and "# Default
                        // value" lines.
                        if (!string.IsNullOrEmpty(e.Description))
                            foreach (string d in e.Description.Split('\n')) sb.Append("# ").Append(d).Append('\n');
                        sb.Append(e.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                    }
                    foreach (var kv in _orphans)
                    {
                        string[] parts = kv.Key.Split('\n');
                        if (parts[0] == s) sb.Append(parts[1]).Append(" = ").Append(kv.Value).Append("\n\n");
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// This stub only saves here, unlike BepInEx, which also raises the entry's and the file's
        /// SettingChanged events, so no change handler ever runs.
        /// </summary>
        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (!_loading && SaveOnConfigSet) Save();
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, string description)
        {
            ConfigFile = file; Section = section; Key = key; SettingType = settingType; Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ToText(BoxedValue);

        /// <summary>
        /// A value that does not parse is silently dropped in this stub, unlike BepInEx, which also
        /// keeps the old value but logs a warning.
        /// </summary>
        public void SetSerializedValue(string text)
        {
            if (TryFromText(text, SettingType, out object v)) BoxedValue = v;
        }

        internal static bool TryFromText(string text, Type type, out object value)
        {
            try { value = FromText(text, type); return true; }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException || ex is InvalidCastException) { value = null; return false; }
        }

        internal static string ToText(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, typeof(T), description)
        {
            _value = defaultValue;
        }

        internal void InitValue(T value) => _value = value;


        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        public override string ToString() => $"{Section}.{Key} = {GetSerializedValue()}";
    }
}
