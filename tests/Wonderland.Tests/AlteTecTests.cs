/*
 * Drives the plugin through TestWorld and StandInHost to check the three AlteTec JSON exports kept
 * under the world folder: per-player activity, client-reported stats and the base summary of stock
 * and production stations. Start enables Alice Link crafting and every AlteTec export, with a 10 s
 * write interval and a 30 s minimum between reports. Each test spawns chests, stations and bosses,
 * and connects plain peers or AliceClients that move, fight, craft or report. It then advances the
 * host clock in frames and reads the written file back. Chests are filled by writing an inventory
 * straight into the spawned ZDO, so no client has to store anything.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using AliceLink;
using Newtonsoft.Json.Linq;
using StandIn;
using UnityEngine;
using Wonderland.Subsystems.Storage;
using Xunit;

namespace Wonderland.Tests
{
    public class AlteTecTests
    {
        /// <summary>
        /// Extra lines from a test are appended after these defaults, so a test can add sections or
        /// set further keys.
        /// </summary>
        private static TestWorld Start(params string[] more) => TestWorld.Start(new[] {
            "[20 - Alice Link]", "AliceLinkEnabled = true", "AliceLinkCrafting = true",
            "[40 - AlteTec]", "AlteTecStatsEnabled = true", "AlteTecWriteSeconds = 10", "AlteTecActivityExport = true",
            "AlteTecBaseExport = true", "AlteTecReportedExport = true", "AlteTecReportMinSeconds = 30" }.Concat(more).ToArray());

        private static string PathOf(TestWorld w, string file) => Path.Combine(w.Root, "Wonderland", file);
        private static JObject Read(TestWorld w, string file) => JObject.Parse(File.ReadAllText(PathOf(w, file)));
        /// <summary>
        /// Export rows are keyed by the player id derived from the peer uid; for example, uid 5000
        /// gives "1000005000" because PlayerIdFor adds 1,000,000,000.
        /// </summary>
        private static string Key(ZNetPeer peer) => StandInHost.PlayerIdFor(peer.m_uid).ToString();

        /// <summary>
        /// Each (item, n) tuple becomes its own stack in an 8×4 inventory, so three ("Coal", 50)
        /// entries put 150 coal in the chest. ZdoInventoryIO.Save then stores that inventory in the
        /// ZDO.
        /// </summary>
        private static ZDO Chest(TestWorld w, string prefab, Vector3 at, params (string item, int n)[] items)
        {
            ZDO zdo = w.Host.Spawn(prefab, at);
            var inv = new Inventory("", null, 8, 4);
            foreach (var (item, n) in items) inv.AddItem(Content.CreateItem(item, n));
            ZdoInventoryIO.Save(zdo, inv);
            return zdo;
        }

        /// <summary>The base file once the stock pass 600 s after the world's start is in it: the pass ends and is
        /// written a frame or a write interval past the 600 s when the summed clock or its per-frame time budget
        /// falls short.</summary>
        private static JObject BaseAfterTheNextPass(TestWorld w)
        {
            // Runs 600 one-second frames, then up to 30 more frames until the counted-container
            // figure turns non-zero. This returns at once if the pass has already been written,
            // and Read throws if the base file does not exist yet.
            w.Host.Run(600f, 1f);
            for (int i = 0; i < 30 && (int)Read(w, "altetec_wonderland_base.json")["stock"]["stock_containers_counted"] == 0; i++) w.Host.Frame(1f);
            return Read(w, "altetec_wonderland_base.json");
        }

        /// <summary>
        /// Sends fixed skill figures (level 54, sum 300) with the given deltas and returns only the
        /// status, discarding the reply body.
        /// </summary>
        private static Status? Report(AliceClient c, string skill, params (ReportedStat stat, uint n)[] deltas) =>
            c.Request(Op.ReportStats, b => new ReportStatsReq
            {
                Deltas = deltas.Select(d => new ReportedStatDelta { Stat = d.stat, Delta = d.n }).ToList(),
                TopSkill = skill, TopSkillLevel = 54, SkillLevelsSum = 300,
            }.Write(b), out _);

        [Fact]
        public void ActivityFileFromWalkJumpShipBossAndCraft()
        {
            // Walker is a paired AliceClient and can craft from chests; Jumper is a plain
            // connection that never pairs, which is why its chest-material field is expected to be
            // null.
            using var w = Start();
            var walker = new AliceClient(w.Host, "Walker", new Vector3(10, 0, 10));
            var jumper = w.Host.Connect("Jumper", new Vector3(20, 0, 10));
            Assert.True((walker.Pair().Features & Feature.CraftFromChests) != 0);
            ZDO boss = w.Host.Spawn("Eikthyr", new Vector3(15, 0, 40));
            // 5.5 s lets at least one 5 s sweep see the boss before the kill. Walker and Jumper
            // are each about 30 m from it (sqrt(5² + 30²)), so both get credit.
            w.Host.Run(5.5f);
            w.Host.KillBoss(jumper, boss);

            Chest(w, "piece_chest_wood", new Vector3(12, 0, 12), ("Wood", 30));
            // Reserving and then committing 7 wood from the nearby chest is what counts as 7 chest
            // materials used, both for Walker and in the base file's companion total.
            Assert.Equal(Status.Ok, walker.Request(Op.CraftReserve, b => new CraftReserveReq
            { Needs = { new CraftNeed { Item = "$item_wood", Amount = 7 } } }.Write(b), out LinkReader reply));
            uint ticket = CraftReserveReply.Read(reply).Id;
            Assert.Equal(Status.Ok, walker.Request(Op.CraftCommit, b => new CraftTicketReq { Id = ticket }.Write(b), out _));

            // Walker moves 20 m a step over five steps, for 100 m. Jumper's 2000 m jump at step 2
            // is over the per-sweep cap and adds no distance but reaches a second biome. From step
            // 3 Jumper steers the Karve, leaving about 25 s of runtime, which the 10 to 40 s range
            // on sailing brackets.
            for (int i = 1; i <= 5; i++)
            {
                w.Host.MoveCharacter(walker.Peer, new Vector3(10 + 20 * i, 0, 10));
                if (i == 2) w.Host.MoveCharacter(jumper, new Vector3(20, 0, 2010));
                if (i == 3) w.Host.Steer(jumper, w.Host.Spawn("Karve", new Vector3(22, 0, 2012)), true);
                w.Host.Run(5f);
            }
            w.Host.Run(10f);

            void Check()
            {
                // The same checks run before and after Restart, so the all-time values must
                // survive a reload of the plugin and the world.
                var players = Read(w, "altetec_wonderland_activity.json")["players"];
                var a = players[Key(walker.Peer)];
                var b = players[Key(jumper)];
                Assert.Equal(100L, (long)a["distance_travelled_metres_alltime"]);
                Assert.Equal(0L, (long)b["distance_travelled_metres_alltime"]);
                Assert.Equal("Meadows", (string)a["most_time_biome"]);
                Assert.Equal(2, (int)b["biomes_visited"]);
                Assert.Equal(0L, (long)a["sailing_seconds_alltime"]);
                Assert.InRange((long)b["sailing_seconds_alltime"], 10L, 40L);
                Assert.Equal(1, (int)a["boss_fights_alltime"]);
                Assert.Equal(1, (int)b["boss_fights_alltime"]);
                Assert.Equal(7L, (long)a["chest_materials_used_alltime"]);
                Assert.Equal(JTokenType.Null, b["chest_materials_used_alltime"].Type);
            }
            Check();
            Assert.Equal(7L, (long)Read(w, "altetec_wonderland_base.json")["companion"]["chest_materials_used_total_alltime"]);

            w.Restart();
            w.Host.Run(10f);
            Check();
            // Bind on a key that is already bound returns the live entry, so setting Value
            // switches the activity export off at runtime. The next write then removes the
            // activity file and keeps the base file.
            w.Host.Plugin.Config.Bind("40 - AlteTec", "AlteTecActivityExport", true).Value = false;
            w.Host.Run(10f);
            Assert.False(File.Exists(PathOf(w, "altetec_wonderland_activity.json")));
            Assert.True(File.Exists(PathOf(w, "altetec_wonderland_base.json")));
            Assert.Empty(w.Host.Errors);
        }

        [Fact]
        public void ReportedFileFromReportAndClear()
        {
            using var w = Start();
            var c = new AliceClient(w.Host, "Reporter", new Vector3(0, 0, 0));
            Assert.True((c.Pair().Features & Feature.ReportedStats) != 0);
            w.Host.Run(30f);
            Assert.Equal(Status.Ok, Report(c, "Swords", (ReportedStat.Crafts, 5), (ReportedStat.Kills, 3)));
            w.Host.Run(10f);
            var row = Read(w, "altetec_wonderland_reported.json")["players"][Key(c.Peer)];
            Assert.Equal("Swords 54", (string)row["skill_top_reported"]);
            Assert.Equal(5L, (long)row["crafts_reported_alltime"]);
            Assert.Equal(3L, (long)row["enemies_killed_reported_alltime"]);

            Assert.Equal(Status.Ok, c.Request(Op.ClearReportedStats, b => { }, out _));
            w.Host.Run(10f);
            Assert.Null(Read(w, "altetec_wonderland_reported.json")["players"][Key(c.Peer)]);
        }

        [Fact]
        public void BaseFileFromStockPassAndBlocks()
        {
            using var w = Start("[20 - Alice Link]", "AliceLinkProduction = true", "[30 - Item Flow]", "ProductionSupplyEnabled = true");
            Chest(w, "piece_chest_wood", new Vector3(0, 0, 0), ("Wood", 50), ("Stone", 20));
            Chest(w, "Karve", new Vector3(900, 0, 900), ("Wood", 10), ("Coal", 5));
            Chest(w, "Player_tombstone", new Vector3(5, 0, 5), ("Resin", 40));
            // The pass that began with the world saw no chests; the next one starts 600 s later.
            JObject doc = BaseAfterTheNextPass(w);
            var stock = doc["stock"];
            // Prefab names ("Wood") once the vacuum knows them, the shared name's tail ("wood") before.
            Assert.Equal("{\"coal\":5,\"stone\":20,\"wood\":60}", stock["stock_by_item"].ToString(Newtonsoft.Json.Formatting.None).ToLowerInvariant());
            Assert.Equal(2, (int)stock["stock_containers_counted"]);
            Assert.Equal(85L, (long)stock["stock_items_total"]);
            Assert.Equal(0, (int)doc["companion"]["companion_players_online"]);

            // Stations counted by their latest visit; the stock was measured already.
            Chest(w, "piece_chest_wood", new Vector3(300, 0, 0), ("Coal", 50), ("Coal", 50), ("Coal", 50));
            ZDO smelter = w.Host.Spawn("smelter", new Vector3(297, 0, 0));   // coal, but no ore: fed while it burns its coal
            w.Host.Spawn("charcoal_kiln", new Vector3(303, 0, 0));            // no wood: waits for input
            w.Host.Spawn("fire_pit", new Vector3(300, 0, 3));                 // no wood: waits for fuel
            ZDO off = w.Host.Spawn("fire_pit", new Vector3(300, 0, -3));
            w.Host.Spawn("fire_pit", new Vector3(600, 0, 0));                 // nobody near: never visited
            var ann = new AliceClient(w.Host, "Ann", new Vector3(300, 0, 5));
            ann.Pair();
            Assert.Equal(Status.Ok, ann.Request(Op.SetStationPrefs, x => new SetStationPrefsReq { Id = new ZdoRef(off.m_uid.UserID, off.m_uid.ID), Mask = StationFlags.Enabled, Values = StationFlags.None }.Write(x), out _));
            JToken Production() => Read(w, "altetec_wonderland_base.json")["production"];
            (int, int, int, int) Counts(JToken p) => ((int)p["stations_visited_recently"], (int)p["stations_fed_recently"], (int)p["stations_waiting_fuel"], (int)p["stations_waiting_input"]);
            // Zeroing the smelter's fuel on each of 12 one-second frames keeps it burning coal, so
            // it is fed. The expected counts are 4 visited (smelter, kiln and the two pits near
            // Ann), 1 fed, 1 pit waiting for fuel and the kiln waiting for input. The pit switched
            // off through SetStationPrefs is visited but counted in neither waiting figure.
            for (int i = 0; i < 12; i++) { smelter.Set(ZDOVars.s_fuel, 0f); w.Host.Frame(1f); }
            Assert.Equal((4, 1, 1, 1), Counts(Production()));
            // Once the smelter is full of coal it is no longer fed, and with no ore it joins the
            // kiln as waiting for input: (4, 0, 1, 2).
            w.Host.Run(12f, 1f);   // burns no more: full of coal, still no ore
            Assert.Equal((4, 0, 1, 2), Counts(Production()));
            w.Host.Disconnect(ann.Peer);
            w.Host.Run(605f, 1f);  // a visit older than ten minutes is not counted
            Assert.Equal((0, 0, 0, 0), Counts(Production()));
        }

        private static JToken Row(TestWorld w, ZNetPeer peer)
        {
            w.Host.Run(10f);
            return Read(w, "altetec_wonderland_activity.json")["players"][Key(peer)];
        }

        [Fact]
        public void DistanceStepsOverTheCapAndGapsAcrossAReconnectAreNotTravel()
        {
            using var w = Start();
            // A fixed uid makes the later reconnect the same player with the same export row.
            ZNetPeer p = w.Host.Connect("Runner", new Vector3(0, 0, 0), uid: 5000);
            w.Host.Run(7f);
            // Sweeps come every 5 s: 30 m/s allows 150 m a sweep.
            foreach (float x in new[] { 140f, 300f, 320f })
            {
                w.Host.MoveCharacter(p, new Vector3(x, 0, 0));
                w.Host.Run(7f);
            }
            w.Host.Disconnect(p);
            w.Host.Run(7f);
            p = w.Host.Connect("Runner", new Vector3(400, 0, 0), uid: 5000);
            w.Host.Run(7f);
            w.Host.MoveCharacter(p, new Vector3(410, 0, 0));
            w.Host.Run(7f);
            // 0→140 counts (under the 150 m cap), 140→300 is 160 m and is dropped, 300→320 adds
            // 20, the 80 m gap across the reconnect is dropped, and 400→410 adds 10: 140 + 20 + 10
            // = 170.
            Assert.Equal(170L, (long)Row(w, p)["distance_travelled_metres_alltime"]);
        }

        [Fact]
        public void BossCreditIsWithin60MetresOfTheLastSightingAndOnlyOnce()
        {
            using var w = Start();
            // 58 m and 64 m away in 3D, both 50 m on the ground.
            ZNetPeer near = w.Host.Connect("Near", new Vector3(0, 30, 50));
            // Near is sqrt(30² + 50²) ≈ 58.3 m from the boss and Far is sqrt(40² + 50²) ≈ 64.0 m,
            // so only the 3D distance separates them around the 60 m limit.
            ZNetPeer far = w.Host.Connect("Far", new Vector3(0, 40, 50));
            ZDO boss = w.Host.Spawn("Eikthyr", Vector3.zero);
            w.Host.Run(6f);
            w.Host.KillBoss(near, boss);
            // No sighting since the last defeat: nobody is credited again.
            w.Host.KillBoss(near, w.Host.Spawn("Eikthyr", Vector3.zero));
            // A sighting older than 900 s is forgotten.
            boss = w.Host.Spawn("Eikthyr", Vector3.zero);
            w.Host.Run(6f);
            boss.SetPosition(new Vector3(2000, 0, 0));
            w.Host.Run(905f, 1f);
            w.Host.KillBoss(near, boss);
            // Of the three kills, only the first credits Near: the second has no sighting after
            // the first defeat, and the third's last sighting is over 900 s old because the boss
            // was moved 2000 m away. Each Row call also runs 10 s before reading.
            Assert.Equal(1, (int)Row(w, near)["boss_fights_alltime"]);
            Assert.Equal(0, (int)Row(w, far)["boss_fights_alltime"]);
        }

        [Fact]
        public void ReportsOverTheLimitsOrWithRepeatsRecordNothing()
        {
            using var w = Start();
            var c = new AliceClient(w.Host, "Reporter", Vector3.zero);
            c.Pair();
            w.Host.Run(25f);
            // A window under a minute is judged as one: 61 crafts is over the 60.
            Assert.Equal(Status.Ok, Report(c, "Swords", (ReportedStat.Crafts, 61)));
            // A report over the rate still returns Ok; it is only logged to the audit and adds
            // nothing, as the final total of 120 shows.
            Assert.Contains(w.Host.Log, l => l.Contains("[Audit] StatReport") && l.Contains("61 crafts"));
            w.Host.Run(25f);
            // The same stat twice in one report is rejected outright.
            Assert.Equal(Status.BadRequest, Report(c, "Swords", (ReportedStat.Kills, 1), (ReportedStat.Kills, 1)));
            w.Host.Run(25f);
            // A single delta of 1,000,001 is rejected.
            Assert.Equal(Status.BadRequest, Report(c, "Swords", (ReportedStat.Trees, 1_000_001)));
            w.Host.Run(25f);
            // 75 s since the dropped report allows 75; a skill name with a digit is not taken.
            Assert.Equal(Status.Ok, Report(c, "Sw0rds", (ReportedStat.Crafts, 70), (ReportedStat.BossKills, 1)));
            w.Host.Run(25f);
            // 25 s is judged as a minute too: 50 crafts is within its 60.
            Assert.Equal(Status.Ok, Report(c, "Sw0rds", (ReportedStat.Crafts, 50)));
            w.Host.Run(10f);
            var row = Read(w, "altetec_wonderland_reported.json")["players"][Key(c.Peer)];
            // 120 is 70 + 50; the dropped 61 crafts are absent. The kills and trees from the
            // rejected reports stay at 0. The skill stays null because "Sw0rds" contains a digit.
            Assert.Equal(120L, (long)row["crafts_reported_alltime"]);
            Assert.Equal(0L, (long)row["enemies_killed_reported_alltime"]);
            Assert.Equal(0L, (long)row["trees_chopped_reported_alltime"]);
            Assert.Equal(JTokenType.Null, row["skill_top_reported"].Type);
        }

        [Fact]
        public void StockKeepsTheTopItemsWithTiesByNameAndNoneAtZero()
        {
            using var w = Start("AlteTecStockTopItems = 2");
            // Wood and stone tie at 50, and with a top-2 limit the tie is broken by name (stone
            // before wood). Coal at 10 is left out of stock_by_item but still counts in the 3 item
            // types and the 110 total.
            Chest(w, "piece_chest", Vector3.zero, ("Wood", 50), ("Stone", 50), ("Coal", 10));
            var stock = BaseAfterTheNextPass(w)["stock"];
            Assert.Equal(new[] { "stone", "wood" }, ((JObject)stock["stock_by_item"]).Properties().Select(p => p.Name.ToLowerInvariant()));
            Assert.Equal(3, (int)stock["stock_item_types"]);
            Assert.Equal(110L, (long)stock["stock_items_total"]);
            // A top-items setting of 0 removes the whole stock section from the next base file.
            w.Host.Plugin.Config.Bind("40 - AlteTec", "AlteTecStockTopItems", 40).Value = 0;
            w.Host.Run(10f);
            Assert.Null(Read(w, "altetec_wonderland_base.json")["stock"]);
        }

        [Fact]
        public void TimestampsKeepTheirFormatUnderAServerCultureWithDotTimes()
        {
            CultureInfo was = CultureInfo.CurrentCulture;
            // fi-FI formats times with dots, so culture-dependent formatting would break the ISO
            // pattern checked below. The finally block restores the previous culture for whatever
            // runs next on this thread.
            CultureInfo.CurrentCulture = new CultureInfo("fi-FI");
            try
            {
                using var w = Start();
                w.Host.Run(10f);
                string text = File.ReadAllText(PathOf(w, "altetec_wonderland_base.json"));
                // Both timestamps must be UTC ISO 8601 with a literal Z and colons, whatever the
                // server culture.
                Assert.Matches(@"""generated_at"": ""\d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ""", text);
                Assert.Matches(@"""tracking_since"": ""\d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ""", text);
            }
            finally { CultureInfo.CurrentCulture = was; }
        }
}
}
