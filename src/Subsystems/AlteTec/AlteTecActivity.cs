using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using Wonderland.Core;
using Wonderland.Core.Data;
using Wonderland.Subsystems.Companion;

namespace Wonderland.Subsystems.AlteTec
{
    /// <summary>
    /// Writes the second AlteTec mod-stats file, "altetec_wonderland_activity.json": per-player
    /// ALL-TIME play activity, measured by the server:
    /// <list type="bullet">
    /// <item><description>distance travelled - horizontal ground covered per connected player,
    /// sampled every sweep; a step faster than MaxMetresPerSecond (portals, respawns,
    /// teleports) is not counted.</description></item>
    /// <item><description>time per biome - connected seconds spent in each biome.</description></item>
    /// <item><description>time sailing - seconds a player spends steering a ship.</description></item>
    /// <item><description>bosses fought - when a boss is defeated, connected players standing within
    /// 60 m of where it was last seen are credited one fight each. This is "was there when it
    /// died", not a kill-credit claim.</description></item>
    /// <item><description>chest materials used - items the server took from chests on a
    /// player's behalf.</description></item>
    /// </list>
    /// </summary>
    public static class AlteTecActivity
    {
        /// <summary>
        /// The bot reads the file by this name from the Wonderland config folder, so renaming it
        /// breaks the hand-off.
        /// </summary>
        public const string FileName = "altetec_wonderland_activity.json";

        public static bool On
        {
            get { return AlteTecStats.Enabled && (WonderlandConfig.AlteTecActivityExport?.Value ?? false); }
        }

        // ---- sweep: distance, sailing time, per-player "last seen" fields --------------------

        private static readonly Dictionary<long, Vector3> LastPosition = new Dictionary<long, Vector3>();

        // A step between two samples longer than a fast ship could manage: a
        // portal jump, a respawn, a teleport - not travel.
        private const float MaxMetresPerSecond = 30f;

        /// <summary>Called with the current character snapshot.</summary>
        public static void Sweep(float elapsedSeconds, IReadOnlyList<ConnectedCharacter> characters)
        {
            if (!On || !AlteTecStats.Loaded)
            {
                // Dropping the saved positions means that when tracking resumes, each player's
                // first sample only records where they stand and adds no distance.
                if (LastPosition.Count > 0) LastPosition.Clear();
                return;
            }

            // The activity clock starts once, when this file is first switched on; it never resets.
            if (string.IsNullOrEmpty(AlteTecStats.Current.activity_since))
            {
                AlteTecStats.Current.activity_since = AlteTecStats.Now();
                AlteTecStats.MarkDirty();
            }

            // Stored before the elapsed check so that OnBossDefeated credits against the latest
            // snapshot even after a zero-length sweep.
            _lastCharacters = characters;
            if (elapsedSeconds <= 0f) return;
            // Biome and sailing time are added in whole seconds; a sweep shorter than half a
            // second adds none.
            long seconds = (long)Math.Round(elapsedSeconds);

            HashSet<long> stillOnline = new HashSet<long>();
            foreach (ConnectedCharacter c in characters)
            {
                long id = c.PlayerId;
                // Characters without an id or peer are not added to stillOnline, so any saved
                // position of theirs is dropped below.
                if (id == 0 || c.Peer == null) continue;
                AlteTecStats.PlayerRow row = AlteTecStats.EnsureRow(id, c.Name);
                if (row == null) continue;
                stillOnline.Add(id);

                Vector3 position = c.Position;
                Vector3 previous;
                if (LastPosition.TryGetValue(id, out previous))
                {
                    float dx = position.x - previous.x, dz = position.z - previous.z;
                    float step = Mathf.Sqrt(dx * dx + dz * dz);
                    // Example: with a 5 s sweep the limit is 150 m, so a 400 m portal hop adds
                    // nothing. The position is still stored below, so travel counts again from the
                    // new spot.
                    if (step <= MaxMetresPerSecond * elapsedSeconds)
                        row.distance_metres += step;
                }
                LastPosition[id] = position;

                // Time in the current biome - only where the world generator exists.
                if (WorldGenerator.instance != null)
                {
                    string biome = WorldGenerator.instance.GetBiome(position).ToString();
                    // The key is the biome enum's name; "None" is left out.
                    if (biome != "None")
                    {
                        long so_far;
                        if (row.biome_seconds == null) row.biome_seconds = new Dictionary<string, long>();
                        row.biome_seconds[biome] = (row.biome_seconds.TryGetValue(biome, out so_far) ? so_far : 0L) + seconds;
                    }
                }

                if (ShipAttachment.IsSteeringShip(c)) row.sailing_seconds += seconds;

                string client = CompanionLink.ClientLabel(c.Peer.m_uid);
                // A null label keeps the client recorded from an earlier sweep.
                if (client != null && row.client != client) row.client = client;

                AlteTecStats.MarkDirty();
            }

            // Forget anyone who has left, so a returning character does not inherit a position
            // from their previous stay.
            if (LastPosition.Count > stillOnline.Count)
            {
                List<long> gone = new List<long>();
                foreach (long id in LastPosition.Keys)
                    if (!stillOnline.Contains(id)) gone.Add(id);
                foreach (long id in gone) LastPosition.Remove(id);
            }

            NoteBosses(characters);
        }

        // ---- boss fights ----------------------------------------------------------------------

        // What the player-facing side calls each boss, and the prefab name of that boss.
        internal static readonly Dictionary<string, string> BossPrefabByName =
            new Dictionary<string, string> {
                { "Eikthyr", "Eikthyr" }, { "The Elder", "gd_king" }, { "Bonemass", "Bonemass" },
                { "Moder", "Dragon" }, { "Yagluth", "GoblinKing" }, { "The Queen", "SeekerQueen" },
                { "Fader", "Fader" },
            };
        /// <summary>
        /// Built on first use once ZNetScene exists. It maps the stable hash a ZDO reports back to
        /// the prefab name used as the BossLastSeen key.
        /// </summary>
        private static readonly Dictionary<int, string> BossNameByHash = new Dictionary<int, string>();

        /// <summary>
        /// Keyed by boss prefab name. The value holds the last seen position and its
        /// Time.realtimeSinceStartup.
        /// </summary>
        private static readonly Dictionary<string, (Vector3 Position, float At)> BossLastSeen =
            new Dictionary<string, (Vector3 Position, float At)>();
        private static readonly List<ZDO> Scratch = new List<ZDO>();

        // A defeat credits the players within 60 m of where the boss was last seen.
        private const float BossFightRadius = 60f;
        // A boss sighting older than this is forgotten, so a later defeat cannot mis-credit it.
        private const float BossSeenForgetSeconds = 900f;

        private const float BossScanRadius = 120f;
        private const int BossScansPerSweep = 4;
        private static int _bossScanCursor;

        private static IReadOnlyList<ConnectedCharacter> _lastCharacters;

        /// <summary>
        /// Called every sweep. Probes the surroundings of a few connected characters, taken from
        /// a rotating cursor, for boss ZDOs within 120 m, and records where and when each boss
        /// was last seen.
        /// </summary>
        private static void NoteBosses(IReadOnlyList<ConnectedCharacter> characters)
        {
            if (ZNetScene.instance == null) return;
            if (BossNameByHash.Count == 0)
                foreach (string prefab in BossPrefabByName.Values)
                    BossNameByHash[prefab.GetStableHashCode()] = prefab;

            int count = characters.Count;
            if (count == 0) return;
            // At most 4 characters are probed per sweep. Example: with 10 characters and the
            // cursor at 8, indexes 8, 9, 0 and 1 are probed and the cursor moves to 2. Each
            // character is probed every ceil(count/4) sweeps.
            int scans = Math.Min(count, BossScansPerSweep);
            float now = Time.realtimeSinceStartup;
            for (int s = 0; s < scans; s++)
            {
                ConnectedCharacter c = characters[(_bossScanCursor + s) % count];
                if (c.Zdo == null || !c.Zdo.IsValid()) continue;
                ZdoSpatialQuery.FindNear(c.Position, BossScanRadius, Scratch);
                foreach (ZDO zdo in Scratch)
                {
                    string name;
                    if (!BossNameByHash.TryGetValue(zdo.GetPrefab(), out name)) continue;
                    // A later sighting overwrites the earlier one, so two of the same boss share
                    // one entry.
                    BossLastSeen[name] = (zdo.GetPosition(), now);
                }
            }
            _bossScanCursor = (_bossScanCursor + scans) % count;
        }

        /// <summary>
        /// Called when a boss is defeated. Credits every connected player who was within
        /// BossFightRadius of the last place this boss was seen.
        /// </summary>
        public static void OnBossDefeated(string bossDisplayName)
        {
            string prefab;
            // The display name must match a BossPrefabByName key exactly (ordinal,
            // case-sensitive), or nothing is credited.
            if (!On || !AlteTecStats.Loaded || !BossPrefabByName.TryGetValue(bossDisplayName, out prefab)) return;
            (Vector3 Position, float At) seen;
            // If there is no sighting, or the last one is older than 900 s, nobody is credited.
            if (!BossLastSeen.TryGetValue(prefab, out seen)
                || Time.realtimeSinceStartup - seen.At > BossSeenForgetSeconds) return;

            int credited = 0;
            // Uses the last sweep's snapshot, or ConnectedCharacters.All() before the first sweep.
            foreach (ConnectedCharacter c in _lastCharacters ?? ConnectedCharacters.All())
            {
                if (c.Zdo == null || !c.Zdo.IsValid() || c.PlayerId == 0) continue;
                // Squared comparison against 3600 (60 m squared). Unlike distance travelled, this
                // is full 3D distance.
                if ((c.Position - seen.Position).sqrMagnitude > BossFightRadius * BossFightRadius) continue;
                AlteTecStats.PlayerRow row = AlteTecStats.EnsureRow(c.PlayerId, c.Name);
                if (row == null) continue;
                row.boss_fights++;
                credited++;
            }
            // Consuming the sighting means a repeated defeat report cannot credit the same group
            // twice without a new sighting.
            BossLastSeen.Remove(prefab);
            if (credited > 0)
            {
                AlteTecStats.MarkDirty();
                WonderlandDebug.LogInfo("[AlteTec] " + bossDisplayName + " defeated: " + credited + " player(s) within " + BossFightRadius.ToString("0") + " m of it credited with a boss fight.");
            }
        }

        // ---- chest materials used -------------------------------------------------------------

        /// <summary>
        /// Called once items have really left a chest for a player's craft, station upgrade or
        /// build placement.
        /// </summary>
        public static void OnMaterialsUsed(long playerId, string playerName, int items)
        {
            if (items <= 0 || playerId == 0 || !AlteTecStats.Loaded || !AlteTecStats.Enabled) return;
            // The server-wide total needs only the stats switch. The per-player figure below also
            // needs the activity file to be on.
            AlteTecStats.Current.chest_materials_used_count += items;
            if (On)
            {
                AlteTecStats.PlayerRow row = AlteTecStats.EnsureRow(playerId, playerName);
                // Null means the player has never had materials taken. The first use turns it into
                // a number.
                if (row != null) row.chest_materials_used = (row.chest_materials_used ?? 0) + items;
            }
            AlteTecStats.MarkDirty();
        }

        /// <summary>
        /// Called when a player's own game hands over a ground stack to the server for a chest;
        /// counts the all-time number of such hand-overs.
        /// </summary>
        public static void OnOwnerRelease()
        {
            if (!AlteTecStats.Loaded || !AlteTecStats.Enabled) return;
            AlteTecStats.Current.owner_releases_count++;
            AlteTecStats.MarkDirty();
        }
    }
}
