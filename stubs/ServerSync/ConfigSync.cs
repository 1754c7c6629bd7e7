// Stand-in for ServerSync's ConfigSync, server side only (host stand-in, not ServerSync's code).
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public class ConfigSync
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigSync(string name) { Name = name; }

        public string Name { get; }
        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public bool ModRequired { get; set; }
        public IReadOnlyList<ConfigEntryBase> Entries => _entries;

        public ConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> entry)
        {
            if (entry != null && !_entries.Contains(entry)) _entries.Add(entry);
            return entry;
        }
    }
}
