/*
 * Measures how many items sit in player-built containers, spreading the work over many calls, and
 * assembles the base-and-production export. OnUpdate starts a pass through BeginPass once the
 * interval has passed. Then, under a stopwatch budget, it either asks a PrefabSetSweeper for the
 * next run of sectors and queues the matching ZDO ids, or visits one queued container and adds its
 * items to PassTotals. Once the sweeper reports it has wrapped and the queue is empty, FinishPass
 * publishes the totals as _stock. Running totals are kept apart from the published ones, so Build
 * always reports the last completed pass. Build then adds the production census, rolling 24-hour
 * automation counts and companion counts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using UnityEngine;
using Wonderland.Core;
using Wonderland.Core.Data;
using Wonderland.Subsystems.Companion;
using Wonderland.Subsystems.ItemFlow;
using Wonderland.Subsystems.Storage;

namespace Wonderland.Subsystems.AlteTec
{
    /// <summary>
    /// Writes the third AlteTec mod-stats file, "altetec_wonderland_base.json": the world's
    /// stock of items in player-built chests and ship holds, by prefab name, and the automation
    /// tallies of Production, Vacuum and AutoHarvest.
    ///
    /// The stock pass re-measures at most every 600 s, walks the player-built container prefabs
    /// sector by sector in 120-sector steps under a per-frame time budget, and takes each
    /// inventory from Vacuum's cached item counts when there are any, otherwise loading the
    /// inventory itself (ZdoInventoryIO.Load).
    /// </summary>
    public static class AlteTecBase
    {
        /// <summary>
        /// Read by AlteTecBaseExport to name the file it writes.
        /// </summary>
        public const string FileName = "altetec_wonderland_base.json";

        // A new pass starts at most once every 10 minutes.
        private const float PassIntervalSeconds = 600f;
        /// <summary>
        /// The number of sectors handed to the sweeper on each refill. All matches from one refill
        /// are queued before any of them is visited.
        /// </summary>
        private const int SectorsPerStep = 120;
        /// <summary>
        /// The window, in seconds, passed to ProductionSupplyEngine.Census for the "recently"
        /// station counts.
        /// </summary>
        private const float CensusAgeSeconds = 600f;

        /// <summary>
        /// A reusable scratch list, emptied before and after each Advance call.
        /// </summary>
        private static readonly List<ZDO> Chunk = new List<ZDO>();
        /// <summary>
        /// Holds ids rather than ZDOs. Each id is looked up again when it is dequeued, so a
        /// container removed in the meantime is skipped.
        /// </summary>
        private static readonly Queue<ZDOID> Queue = new Queue<ZDOID>();
        /// <summary>
        /// Restarted on every OnUpdate call to measure that call's time budget.
        /// </summary>
        private static readonly Stopwatch Clock = new Stopwatch();

        /// <summary>
        /// Null before the first pass and after Reset; BeginPass replaces it for each new pass.
        /// </summary>
        private static ZdoSpatialQuery.PrefabSetSweeper _sweeper;
        private static bool _sweeping;
        /// <summary>
        /// Set once the sweeper reports that it has covered every sector. Whatever is still queued
        /// is visited before the pass finishes.
        /// </summary>
        private static bool _wrapped;
        /// <summary>
        /// Realtime seconds at which the next pass may begin; zero means a pass may begin at once.
        /// </summary>
        private static float _nextPassAt;

        /// <summary>
        /// Replaced as a whole, never changed in place, so Build always reads one complete
        /// snapshot.
        /// </summary>
        private static Dictionary<string, long> _stock = new Dictionary<string, long>();
        private static readonly Dictionary<string, long> PassTotals = new Dictionary<string, long>();
        private static long _passItems;
        private static int _passContainers;
        /// <summary>
        /// The figures from the last completed pass: _stockItems, _stockContainers and
        /// _stockMeasuredAt. They stay zero or empty until the first pass finishes.
        /// </summary>
        private static long _stockItems;
        private static int _stockContainers;
        private static string _stockMeasuredAt = "";

        // Filled fresh at each pass's start.
        private static readonly Dictionary<int, bool> PlayerBuiltByPrefab = new Dictionary<int, bool>();

        public static bool On
        {
            get { return AlteTecStats.Enabled && (WonderlandConfig.AlteTecBaseExport?.Value ?? false); }
        }

        /// <summary>
        /// 0 until the first pass finishes and again after a Reset.
        /// </summary>
        public static int ContainersCounted
        {
            get { return _stockContainers; }
        }

        // ---- chunked per-frame pass ----------------------------------------------------------

        public static void OnUpdate()
        {
            // Switching the export off drops every measurement. Because Reset zeroes _nextPassAt,
            // switching it back on starts a new pass on the next call.
            if (!On)
            {
                Reset();
                return;
            }
            if (ZDOMan.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null) return;
            if (!AlteTecStats.Loaded) return;
            // A top-items limit of zero or less turns off stock measuring, and Build then leaves
            // out the stock block too. An unset option counts as 40.
            if ((WonderlandConfig.AlteTecStockTopItems?.Value ?? 40) <= 0) return;

            float now = Time.realtimeSinceStartup;
            if (!_sweeping)
            {
                if (now < _nextPassAt) return;
                BeginPass(now);
                // BeginPass leaves _sweeping false when no player-built container prefab is found.
                // _nextPassAt has already moved 600 s ahead, so the lookup is not repeated on
                // every call.
                if (!_sweeping) return;
            }

            // The budget in stopwatch ticks: SweepBudgetMs (2 ms if unset), never below 0.5 ms.
            // For example, 2 ms at a frequency of 10,000,000 gives 20,000 ticks.
            long tickBudget = (long)(Math.Max(0.5f, WonderlandConfig.SweepBudgetMs?.Value ?? 2f) * Stopwatch.Frequency / 1000f);
            Clock.Restart();
            // Because this is a do-while, every call does at least one step, and a single Visit
            // can run past the budget before the check.
            do
            {
                if (Queue.Count == 0)
                {
                    // A pass ends only when the sweeper has wrapped and every queued id has been
                    // visited.
                    if (_wrapped) { FinishPass(now); return; }
                    Chunk.Clear();
                    // Advance fills Chunk with the ZDOs of the next sectors and returns true once
                    // it has wrapped.
                    _wrapped = _sweeper.Advance(SectorsPerStep, Chunk);
                    for (int i = 0; i < Chunk.Count; i++) Queue.Enqueue(Chunk[i].m_uid);
                    Chunk.Clear();
                }
                else
                {
                    // A continue here jumps straight to the budget check at the bottom of the
                    // loop.
                    ZDO zdo = ZDOMan.instance.GetZDO(Queue.Dequeue());
                    if (zdo == null || !zdo.IsValid()) continue;
                    Visit(zdo);
                }
            } while (Clock.ElapsedTicks < tickBudget);
        }

        /// <summary>Drops the measured stock and any pass in progress.</summary>
        public static void Reset()
        {
            // When nothing has been measured and no pass is running, only _nextPassAt is zeroed
            // below, so repeated calls while the export is off cost little.
            if (_sweeping || _stock.Count > 0 || _stockMeasuredAt.Length > 0)
            {
                _sweeping = false;
                _wrapped = false;
                Queue.Clear();
                PassTotals.Clear();
                _stock = new Dictionary<string, long>();
                _stockItems = 0;
                _stockContainers = 0;
                _stockMeasuredAt = "";
                _sweeper = null;
            }
            _nextPassAt = 0f;
        }

        /// <summary>
        /// Hashes each container prefab name that ContainerRows.IsPlayerBuilt accepts, with the
        /// same stable hash that ZDO.GetPrefab returns. The next start is set from this pass's
        /// start, so a pass that takes longer than 600 s is followed by a new one right after it
        /// finishes.
        /// </summary>
        private static void BeginPass(float now)
        {
            List<int> prefabHashes = new List<int>();
            foreach (string prefab in ContainerRegistry.PrefabNames)
            {
                GameObject go = ZNetScene.instance.GetPrefab(prefab);
                if (go == null || !ContainerRows.IsPlayerBuilt(go)) continue;
                prefabHashes.Add(prefab.GetStableHashCode());
            }
            // Rebuilt each pass, so containers registered after a pass start are picked up by the
            // next pass.
            PlayerBuiltByPrefab.Clear();
            foreach (int hash in prefabHashes) PlayerBuiltByPrefab[hash] = true;

            _sweeper = new ZdoSpatialQuery.PrefabSetSweeper(prefabHashes);
            Queue.Clear();
            PassTotals.Clear();
            _passItems = 0;
            _passContainers = 0;
            _wrapped = false;
            _sweeping = prefabHashes.Count > 0;
            _nextPassAt = now + PassIntervalSeconds;
        }

        /// <summary>
        /// Tallies one player-built chest's contents into PassTotals: from the vacuum's cached
        /// item counts when it has them (<see cref="VacuumEngine.TryGetCachedItemCounts"/>),
        /// otherwise by loading the container's inventory with <see cref="ZdoInventoryIO.Load"/>.
        /// </summary>
        private static void Visit(ZDO zdo)
        {
            // ZDOs whose prefab is not in this pass's player-built set are ignored.
            if (!PlayerBuiltByPrefab.ContainsKey(zdo.GetPrefab())) return;

            // Cached counts are keyed by shared item name, the same key the loaded-inventory path
            // passes to Add.
            IReadOnlyDictionary<string, int> cached = VacuumEngine.TryGetCachedItemCounts(zdo);
            if (cached != null)
            {
                foreach (KeyValuePair<string, int> kv in cached) Add(kv.Key, kv.Value);
                _passContainers++;
                return;
            }

            // The template is needed for the grid size. A container with no template, or whose
            // inventory does not load, is skipped and not counted in _passContainers.
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            Container template = prefab != null ? ContainerRegistry.ResolveTemplate(prefab) : null;
            if (template == null) return;
            (int w, int h) = ContainerRows.GetGridSize(prefab, template);
            Inventory inv = ZdoInventoryIO.Load(zdo, w, h);
            if (inv == null) return;

            // Null items and items with no shared name are skipped.
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                string shared = item?.m_shared?.m_name;
                if (string.IsNullOrEmpty(shared)) continue;
                Add(shared, item.m_stack);
            }
            _passContainers++;
        }

        /// <summary>Adds <paramref name="count"/> of the item <paramref name="sharedName"/>
        /// names to this pass's running totals, keyed by prefab name.</summary>
        private static void Add(string sharedName, int count)
        {
            // Counts of zero or less are ignored. Different shared names that map to the same
            // prefab name are merged into one total.
            if (count <= 0) return;
            string name = VacuumEngine.PrefabNameForSharedName(sharedName) ?? FallbackName(sharedName);
            long so_far;
            PassTotals[name] = (PassTotals.TryGetValue(name, out so_far) ? so_far : 0L) + count;
            _passItems += count;
        }

        /// <summary>
        /// A best-effort name for an item whose shared name has no known prefab behind it:
        /// $item_X becomes X, anything else loses its leading '$' characters, and an empty
        /// result becomes "unknown".
        /// </summary>
        private static string FallbackName(string sharedName)
        {
            // Examples: "$item_wood" becomes "wood", "$$foo" becomes "foo", and both "$" and
            // "$item_" become "unknown".
            bool itemPrefix = sharedName.StartsWith("$item_", StringComparison.OrdinalIgnoreCase);
            string name = itemPrefix ? sharedName.Substring(6) : sharedName.TrimStart('$');
            return name.Length > 0 ? name : "unknown";
        }

        private static void FinishPass(float now)
        {
            // Copies the totals into a new dictionary before PassTotals is cleared for the next
            // pass.
            _stock = new Dictionary<string, long>(PassTotals);
            _stockItems = _passItems;
            _stockContainers = _passContainers;
            _stockMeasuredAt = AlteTecStats.Now();
            _sweeping = false;
            _wrapped = false;
            PassTotals.Clear();
            WonderlandDebug.LogInfo("[AlteTec] chest stock pass finished: " + _stockContainers + " player-built container(s), " + _stockItems + " item(s) of " + _stock.Count + " type(s).");
        }

        // ---- export build ---------------------------------------------------------------------

        public static Dictionary<string, object> Build()
        {
            AlteTecStats.Registry registry = AlteTecStats.Current;
            string now = AlteTecStats.Now();

            // A negative option is clamped to 0, which leaves the stock block out.
            int top = Math.Max(0, WonderlandConfig.AlteTecStockTopItems?.Value ?? 40);
            Dictionary<string, object> root = new Dictionary<string, object>
            {
                { "schema_version", 1 },
                { "generated_at", now },
                { "source", "Wonderland " + WonderlandPlugin.Version },
                { "intervals", new Dictionary<string, object>
                    { { "write_seconds", (int)AlteTecSubsystem.EffectiveWriteSeconds() } } },
                { "tracking_since", registry.tracking_since },
                { "export_notes", "Measured by the server itself from the world's containers and stations and from the mod's own ledgers - never reported by a client. stock is a snapshot from the last completed pass (stock_measured_at), not live; the *_last_24h figures are rolling windows of the last 24 hours (including the hour still running) and are the same automation counted in altetec_wonderland.json's lifetime block over a different period; the companion block counts Alice's extras. The server's online state and roster live in altetec_wonderland.json only." },
            };

            if (top > 0)
            {
                // Takes the `top` largest counts, breaking ties by ordinal name, then stores them
                // in a SortedDictionary so the output is in alphabetical order. Example with top =
                // 2 and {Wood: 500, Stone: 500, Resin: 30}: Stone and Wood are kept and listed in
                // that order.
                SortedDictionary<string, long> byItem = new SortedDictionary<string, long>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, long> kv
                         in _stock.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal).Take(top))
                    byItem[kv.Key] = kv.Value;
                root["stock"] = new Dictionary<string, object>
                {
                    { "stock_by_item", byItem },
                    { "stock_item_types", _stock.Count },
                    { "stock_items_total", _stockItems },
                    { "stock_containers_counted", _stockContainers },
                    { "stock_measured_at", _stockMeasuredAt.Length == 0 ? null : _stockMeasuredAt },
                };
                root["stock_notes"] = "stock_by_item is what the world's player-built chests and ship holds contain, by prefab name (Wood, IronScrap), the most plentiful first; tombstones and world loot are not counted. It is a snapshot from stock_measured_at (null until the first pass has finished after a start), never live, and it counts items sitting in chests - not what players carry. stock_items_total and stock_item_types cover every type, not only the listed ones.";
            }

            // Fills four counts from the production engine over the last CensusAgeSeconds.
            int visited, fed, waitingFuel, waitingInput;
            ProductionSupplyEngine.Census(CensusAgeSeconds, out visited, out fed, out waitingFuel, out waitingInput);
            root["production"] = new Dictionary<string, object>
            {
                { "stations_visited_recently", visited },
                { "stations_fed_recently", fed },
                { "stations_waiting_fuel", waitingFuel },
                { "stations_waiting_input", waitingInput },
                { "production_items_fed_last_24h", AlteTecStats.Last24h("ProductionSupply") },
            };
            root["production_notes"] = "The automatic feeding of kilns, smelters and fires, as the server last saw each station within the past ten minutes: stations_visited_recently is how many it looked at, stations_fed_recently how many it gave something to on their latest visit, stations_waiting_fuel and stations_waiting_input how many it could not feed for want of a chest with fuel or the right material in reach. Counts since the server last started; stations switched off are in altetec_wonderland.json. These are Wonderland's automation, never a player's own actions.";

            root["automation_last_24h"] = new Dictionary<string, object>
            {
                { "vacuum_items_moved_last_24h", AlteTecStats.Last24h("Vacuum") },
                { "auto_harvest_items_last_24h", AlteTecStats.Last24h("AutoHarvest") },
            };
            root["automation_notes"] = "Items the vacuum put into chests and the auto-harvest picked in the last 24 hours (the hour still running included, so 23 to 24 hours of history). Automation, not player actions: never sum, rank or compare them across mods or against a player.";

            // The companion count is boxed to object so that it and null fit one conditional; it
            // is null while the link is inactive.
            bool compOn = CompanionLink.IsActive;
            root["companion"] = new Dictionary<string, object>
            {
                { "companion_players_online", compOn ? (object)CompanionLink.PairedCount : null },
                { "chests_with_vacuum_settings", ContainerPrefs.Count },
                { "catch_all_chests", ContainerPrefs.SinkCount },
                { "stations_customised", SupplySwitch.PartialCount },
                { "vacuum_owner_releases_alltime", registry.owner_releases_count },
                { "chest_materials_used_total_alltime", registry.chest_materials_used_count },
            };
            // These are totals over the whole registry, not per player; the per-player share of
            // materials used is in the activity file.
            root["companion_notes"] = "Alice is the optional PC client mod. companion_players_online is how many connected players are using it right now (null while the link is switched off). chests_with_vacuum_settings and catch_all_chests are chests a player has set up (a catch-all takes whatever no other chest wants), stations_customised is stations whose fuel or ore feeding a player switched separately. vacuum_owner_releases_alltime counts ground stacks a player's own game handed over to the server for a chest, chest_materials_used_total_alltime the items the server took from chests for players' crafts, upgrades and placements. Counted since tracking_since.";

            return root;
        }
    }
}
