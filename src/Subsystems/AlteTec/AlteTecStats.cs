using System.Collections.Generic;

namespace Wonderland.Subsystems.AlteTec
{
    // TODO(issue 7)
    public static class AlteTecStats
    {
        public static bool Enabled => false;
        public static bool Loaded { get; private set; }
        public static Registry Current { get; private set; } = new Registry();

        public static string Now() => System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        public static void MarkDirty() { }
        public static PlayerRow EnsureRow(long playerId, string name) => null;
        public static void WriteAtomic(string path, string text) { }
        public static long Last24h(string source) => Wonderland.Core.Data.ItemLedger.Last24h(source);
        public static void OnDeath(long playerId, string name) { }

        public sealed class Registry
        {
            public string tracking_since;
            public string activity_since;
            public string reported_since;
            public long chest_materials_used_count;
            public long owner_releases_count;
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
