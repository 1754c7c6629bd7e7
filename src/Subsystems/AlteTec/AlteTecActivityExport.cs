/*
 * Turns the per-player figures in the shared AlteTecStats registry into the activity JSON and
 * writes or deletes that file. Build reads AlteTecStats.Current, which AlteTecActivity's sweep and
 * event hooks fill in, and returns nested dictionaries that Newtonsoft.Json serializes as JSON
 * objects. Write serializes Build's result with indentation and hands the text to
 * AlteTecStats.WriteAtomic. Remove deletes the file when the export is switched off. Neither Write
 * nor Remove lets an exception reach its caller; failures are only logged, and the class keeps no
 * state of its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using Wonderland.Core;
using Wonderland.Core.Data;

namespace Wonderland.Subsystems.AlteTec
{
    /// <summary>
    /// The second AlteTec stats file, "live stats", kept as its own sibling file in the
    /// BepInEx config folder. Remove() deletes the file when the export is switched off.
    /// </summary>
    public static class AlteTecActivityExport
    {
        /// <summary>
        /// Write and Remove both resolve the path here, so they always act on the same file:
        /// ConfigPath/Wonderland/altetec_wonderland_activity.json.
        /// </summary>
        public static string FilePath()
        {
            // Sits beside the other AlteTec files in the Wonderland folder under BepInEx's config
            // path.
            return Path.Combine(Paths.ConfigPath, "Wonderland", AlteTecActivity.FileName);
        }

        /// <summary>
        /// Any exception from creating the folder, building the data or writing is caught below, so
        /// a failed export never reaches the caller.
        /// </summary>
        public static void Write()
        {
            string path = FilePath();
            try
            {
                // On the first write the Wonderland folder may not exist yet; CreateDirectory does
                // nothing when it already does.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                AlteTecStats.WriteAtomic(path, JsonConvert.SerializeObject(Build(), Formatting.Indented));
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace.
                WonderlandDebug.LogWarning("[AlteTec] activity export write failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes the export and also any file at the same path with ".tmp" appended. A file that
        /// does not exist is skipped, and an IO error is logged rather than thrown.
        /// </summary>
        public static void Remove()
        {
            string path = FilePath();
            try
            {
                if (File.Exists(path)) File.Delete(path);
                if (File.Exists(path + ".tmp")) File.Delete(path + ".tmp");
            }
            catch (Exception ex)
            {
                WonderlandDebug.LogWarning("[AlteTec] could not remove " + path + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Players are keyed by their registry key and visited in case-insensitive name order. That
        /// order only decides the order in which entries are inserted into the players map.
        /// </summary>
        public static Dictionary<string, object> Build()
        {
            AlteTecStats.Registry registry = AlteTecStats.Current;
            string now = AlteTecStats.Now();

            Dictionary<string, object> players = new Dictionary<string, object>();
            foreach (KeyValuePair<string, AlteTecStats.PlayerRow> entry
                     in registry.players.OrderBy(p => p.Value.name, StringComparer.OrdinalIgnoreCase))
            {
                AlteTecStats.PlayerRow row = entry.Value;
                // A row with no name is never exported, whatever it has recorded.
                if (string.IsNullOrEmpty(row.name)) continue;
                // Rows with nothing recorded are left out. A row is kept if chest_materials_used
                // has a value, even zero, because null and zero mean different things in the
                // export.
                if (row.distance_metres <= 0d && row.sailing_seconds <= 0
                    && (row.biome_seconds == null || row.biome_seconds.Count == 0)
                    && row.boss_fights == 0 && !row.chest_materials_used.HasValue) continue;

                // Picks the biome with the most seconds. The comparison is strict, so on a tie the
                // first one enumerated wins, and a biome at zero seconds can never be chosen.
                // Example: {Meadows: 120, BlackForest: 300} gives biomes_visited 2 and
                // most_time_biome BlackForest.
                string topBiome = "";
                long topSeconds = 0;
                int biomesVisited = 0;
                if (row.biome_seconds != null)
                {
                    foreach (KeyValuePair<string, long> biome in row.biome_seconds)
                    {
                        biomesVisited++;
                        if (biome.Value > topSeconds) { topSeconds = biome.Value; topBiome = biome.Key; }
                    }
                }

                // Distance is rounded to whole metres (1234.6 becomes 1235). Empty strings and
                // missing values become JSON null rather than "" or 0.
                players[entry.Key] = new Dictionary<string, object>
                {
                    { "name", row.name },
                    { "distance_travelled_metres_alltime", (long)Math.Round(row.distance_metres) },
                    { "sailing_seconds_alltime", row.sailing_seconds },
                    { "biomes_visited", biomesVisited },
                    { "most_time_biome", topBiome.Length == 0 ? null : topBiome },
                    { "boss_fights_alltime", row.boss_fights },
                    { "chest_materials_used_alltime", row.chest_materials_used.HasValue ? (object)row.chest_materials_used.Value : null },
                    { "client", string.IsNullOrEmpty(row.client) ? null : row.client },
                };
            }

            // If Sweep has not yet stamped activity_since, tracking_since falls back to this
            // build's own time. write_seconds is EffectiveWriteSeconds truncated to a whole
            // number.
            return new Dictionary<string, object>
            {
                { "schema_version", 1 },
                { "generated_at", now },
                { "source", "Wonderland " + WonderlandPlugin.Version },
                { "intervals", new Dictionary<string, object>
                    { { "write_seconds", (int)AlteTecSubsystem.EffectiveWriteSeconds() } } },
                { "tracking_since", string.IsNullOrEmpty(registry.activity_since) ? now : registry.activity_since },
                { "export_notes", "Measured by the server itself for every player, console included, from where the character stands and what the server does - never reported by a client. Figures are cumulative since tracking_since (when this file was switched on) and do not reset when the server restarts. An empty players map means nothing recorded yet, not nobody." },
                { "players", players },
                { "players_notes", "distance_travelled_metres_alltime is horizontal ground covered on foot, by ship or by any other means, sampled every few seconds; portals, respawns and teleports are not counted, and it shares no base with any other mod's distance counter - never sum, rank or compare them together. sailing_seconds_alltime is time spent steering a ship. biomes_visited is how many different biomes the character has been seen in; most_time_biome is the one with the most connected seconds (a name, not ranked). boss_fights_alltime counts boss defeats the player was standing near (within 60 m) - a fight, not a kill: the server cannot tell who landed the last hit. chest_materials_used_alltime is how many items the server took from chests for that player's crafts, upgrades and placements, null for a player who has never been able to (not zero). client is what their last connection used, 'vanilla' or 'Alice <version>'. Kills are not here: the server cannot measure them (the owner of a creature credits its own kill locally)." },
            };
        }
    }
}
