using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using Newtonsoft.Json;
using Wonderland.Core;
using Wonderland.Core.Data;

namespace Wonderland.Subsystems.AlteTec
{
    /// <summary>
    /// The AlteTec registry: the all-time figures per player and server-wide, kept per world in
    /// "Wonderland.AlteTec.{world}.json" in the config folder (the exports read it; it is not one of
    /// them). Loaded at world ready and saved whenever something marked it dirty, so the figures
    /// survive a restart.
    /// </summary>
    public static class AlteTecStats
    {
        private static bool _dirty;

        public static bool Enabled => WonderlandConfig.AlteTecStatsEnabled?.Value ?? false;

        /// <summary>True once the registry file has been read (or found missing) for this world.</summary>
        public static bool Loaded { get; private set; }

        public static Registry Current { get; private set; } = new Registry();

        public static string FilePath() => Path.Combine(Paths.ConfigPath, "Wonderland.AlteTec." + ZNet.instance.GetWorldName() + ".json");

        /// <summary>UTC, to the second, as every AlteTec file carries it.</summary>
        public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

        public static void MarkDirty() { _dirty = true; }

        /// <summary>The player's row, created on first use and renamed when the name changed;
        /// null until the registry is loaded or without a player id.</summary>
        public static PlayerRow EnsureRow(long playerId, string name)
        {
            if (!Loaded || playerId == 0L) return null;
            string key = playerId.ToString();
            if (!Current.players.TryGetValue(key, out PlayerRow row))
            {
                row = new PlayerRow { name = name };
                Current.players[key] = row;
                MarkDirty();
            }
            else if (!string.IsNullOrEmpty(name) && row.name != name)
            {
                row.name = name;
                MarkDirty();
            }
            return row;
        }

        /// <summary>Writes the text beside the path first and then puts it in place, so a reader
        /// never sees half a file.</summary>
        public static void WriteAtomic(string path, string text)
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text);
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        /// <summary>The items the server moved for that source over the last 24 hours, kept hour by hour.</summary>
        public static long Last24h(string source) => ItemLedger.Last24h(source);

        /// <summary>Counts a death the server saw on the player's character.</summary>
        public static void OnDeath(long playerId, string name)
        {
            if (!Enabled) return;
            PlayerRow row = EnsureRow(playerId, name);
            if (row == null) return;
            row.deaths++;
            MarkDirty();
        }

        /// <summary>Reads the registry at world ready. An unreadable file is left untouched and
        /// nothing is recorded, so its figures are not overwritten.</summary>
        public static void Load()
        {
            string path = FilePath();
            try
            {
                Registry registry = File.Exists(path)
                    ? JsonConvert.DeserializeObject<Registry>(File.ReadAllText(path)) ?? new Registry()
                    : new Registry();
                if (registry.players == null) registry.players = new Dictionary<string, PlayerRow>();
                Current = registry;
                _dirty = false;
                Loaded = true;
                WonderlandDebug.LogInfo("[AlteTec] registry loaded: " + registry.players.Count + " player(s).");
            }
            catch (Exception ex)
            {
                WonderlandDebug.LogWarning("[AlteTec] could not read " + path + ", statistics stay off: " + ex.Message);
            }
        }

        /// <summary>Starts the tracking clock the first time the stats are on, and writes the
        /// registry when it changed.</summary>
        public static void Save()
        {
            if (!Loaded) return;
            if (Enabled && string.IsNullOrEmpty(Current.tracking_since))
            {
                Current.tracking_since = Now();
                _dirty = true;
            }
            if (!_dirty) return;
            string path = FilePath();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                WriteAtomic(path, JsonConvert.SerializeObject(Current, Formatting.Indented));
                _dirty = false;
            }
            catch (Exception ex)
            {
                WonderlandDebug.LogWarning("[AlteTec] registry write failed: " + ex.Message);
            }
        }

        /// <summary>Saves and lets go of the registry at shutdown.</summary>
        public static void Unload()
        {
            Save();
            Loaded = false;
            Current = new Registry();
        }

        public sealed class Registry
        {
            public string tracking_since;
            public string activity_since;
            public string reported_since;
            public long chest_materials_used_count;
            public long owner_releases_count;
            /// <summary>Keyed by the player id.</summary>
            public Dictionary<string, PlayerRow> players = new Dictionary<string, PlayerRow>();
        }

        public sealed class PlayerRow
        {
            public string name;
            public string client;
            public double distance_metres;
            public Dictionary<string, long> biome_seconds;
            public long sailing_seconds;
            public int boss_fights;
            public int deaths;
            public long? chest_materials_used;
            public ReportedBlock reported;
        }

        public sealed class ReportedBlock
        {
            public string first_reported_at;
            public string reported_at;
            public long crafts, builds, trees, boss_last_hits, kills, boss_kills;
            public string skill_top = "";
            public int skill_top_level;
            public int skill_levels_sum;
        }
    }
}
