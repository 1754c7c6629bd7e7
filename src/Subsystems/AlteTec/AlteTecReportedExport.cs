/*
 * Builds and writes a JSON export of what players' clients reported about themselves. Build reads
 * the current registry from AlteTecStats and keeps only players that have both a reported block
 * and a name, visiting them in case-insensitive name order. It wraps those players with metadata
 * and explanatory notes. Write serializes the result indented and hands it to
 * AlteTecStats.WriteAtomic, and Remove deletes the file and its ".tmp" sibling. Both log any
 * failure as a warning instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using Wonderland.Core;

namespace Wonderland.Subsystems.AlteTec
{
    /// <summary>
    /// Writes altetec_wonderland_reported.json: what the players' own clients
    /// reported about themselves.
    ///
    /// Every figure here is a claim from a player, and the file says so in its
    /// notes, so every consumer of it must treat them as unverified.
    /// </summary>
    public static class AlteTecReportedExport
    {
        /// <summary>
        /// The path sits in a Wonderland folder under the BepInEx config directory, using the file
        /// name that AlteTecReported defines, so Write and Remove always act on the same file.
        /// </summary>
        public static string FilePath()
        {
            return Path.Combine(Paths.ConfigPath, "Wonderland", AlteTecReported.FileName);
        }

        public static void Write()
        {
            string path = FilePath();
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Build runs inside the try, so an exception while reading the registry or
                // serializing is logged like a write failure rather than escaping to the caller.
                AlteTecStats.WriteAtomic(path, JsonConvert.SerializeObject(Build(), Formatting.Indented));
            }
            catch (Exception ex) { WonderlandDebug.LogWarning("[AlteTec] reported-stats export write failed: " + ex.Message); }
        }

        /// <summary>
        /// Deletes the file and any temporary copy left beside it.
        /// </summary>
        public static void Remove()
        {
            string path = FilePath();
            try
            {
                if (File.Exists(path)) File.Delete(path);
                // The ".tmp" name is removed separately, so a leftover temporary copy next to the
                // file does not outlive the export.
                if (File.Exists(path + ".tmp")) File.Delete(path + ".tmp");
            }
            catch (Exception ex) { WonderlandDebug.LogWarning("[AlteTec] could not remove " + path + ": " + ex.Message); }
        }

        public static Dictionary<string, object> Build()
        {
            AlteTecStats.Registry reg = AlteTecStats.Current;
            // One timestamp is taken for the whole build, so generated_at and the tracking_since
            // fallback carry the identical value when no reported_since is stored.
            string now = AlteTecStats.Now();

            Dictionary<string, object> players = new Dictionary<string, object>();
            // Only players who actually shared appear at all - never a zero - so
            // "not here" and "did nothing" stay reading differently.
            foreach (KeyValuePair<string, AlteTecStats.PlayerRow> kv in reg.players.OrderBy(p => p.Value.name, StringComparer.OrdinalIgnoreCase))
            {
                AlteTecStats.PlayerRow row = kv.Value;
                // Rows are skipped rather than written as zeros, which keeps a player who never
                // shared absent instead of showing up with all-zero figures.
                if (row.reported == null || string.IsNullOrEmpty(row.name)) continue;
                AlteTecStats.ReportedBlock r = row.reported;
                // Entries are keyed by the registry key, not the display name, so two players with
                // the same name stay separate.
                players[kv.Key] = new Dictionary<string, object>
                {
                    { "name", row.name },
                    { "crafts_reported_alltime", r.crafts },
                    { "pieces_built_reported_alltime", r.builds },
                    { "trees_chopped_reported_alltime", r.trees },
                    { "boss_last_hits_reported_alltime", r.boss_last_hits },
                    { "enemies_killed_reported_alltime", r.kills },
                    { "boss_kills_reported_alltime", r.boss_kills },
                    { "skill_top_reported", r.skill_top.Length == 0 ? (object)null : r.skill_top + " " + r.skill_top_level },
                    { "skill_levels_sum_reported", r.skill_levels_sum },
                    { "reported_at", r.reported_at
                    }
                };
            }

            // The top level is rebuilt on every call. When the skill name is empty,
            // skill_top_reported is null; otherwise the name and level are joined with a space, so
            // "Swords" and 54 become "Swords 54". The write interval is cast to int before it is
            // written.
            return new Dictionary<string, object>
            {
                { "schema_version", 1 },
                { "generated_at", now },
                { "source", "Wonderland " + WonderlandPlugin.Version },
                { "intervals", new Dictionary<string, object> { { "write_seconds", (int)AlteTecSubsystem.EffectiveWriteSeconds() } } },
                { "tracking_since", string.IsNullOrEmpty(reg.reported_since) ? now : reg.reported_since },
                { "export_notes", "Reported by players' own Alice clients from the game's own character statistics, and NOT verified by the server - every figure carries _reported for that reason, and nothing in " + "altetec_wonderland.json"
                              + " ever comes from a client. Only players who chose to share appear: a missing player is not a zero, console players cannot install Alice, and this file must never be ranked against another. Figures are cumulative since tracking_since and do not reset when the server restarts; they count what happened on THIS world from the moment the player's client connected here. A crash or logout can lose up to one report interval, and a report far larger than the time since the previous one could explain is dropped whole. An empty players map means nobody has shared yet, not nobody." },
                { "players", players },
                { "players_notes", "crafts_reported_alltime counts crafting and upgrade actions, pieces_built_reported_alltime pieces placed, trees_chopped_reported_alltime trees felled (not axe hits), boss_last_hits_reported_alltime last hits on bosses, enemies_killed_reported_alltime enemies the player was credited with killing (everyone who damaged a creature is credited) and boss_kills_reported_alltime bosses likewise. skill_top_reported is the player's highest skill with its level, for example 'Swords 54', and null when none was reported; skill_levels_sum_reported is the sum of every skill's current level, so it can go down and is not cumulative. Kills can only be counted by the player's own game (the server cannot see a kill its owner credits locally), which is why they live here and nowhere else." }
            };
        }
    }
}
