using System;
using System.Collections.Generic;
using UnityEngine;
using Wonderland.Core;
using Wonderland.Core.Data;
using Wonderland.Subsystems.Companion;
using Wonderland.Subsystems.Storage;

namespace Wonderland.Subsystems.ItemFlow
{
    /// <summary>
    /// The chest vacuum: on a timer, ground item stacks near player-built chests go into the nearest
    /// chest that accepts them under its settings (<see cref="ContainerPrefs"/>). A stack a client owns is
    /// offered to that client first (<see cref="CompanionVacuum"/>) or claimed, and moved once the server
    /// owns it. What a chest holds is cached by shared name while the chest's data revision stands.
    /// </summary>
    public static class VacuumEngine
    {
        /// <summary>Seconds between two walks over the world's chests.</summary>
        private const float ScanInterval = 2f;
        /// <summary>Sectors the chest sweep reads per frame.</summary>
        private const int SectorsPerFrame = 32;
        /// <summary>Chests loaded per walk to learn what they hold; the rest wait for a later walk.</summary>
        private const int MaxLoadsPerWalk = 64;

        private sealed class CachedChest { public uint Revision; public Dictionary<string, int> Counts; }
        private static readonly Dictionary<ZDOID, CachedChest> _cache = new Dictionary<ZDOID, CachedChest>();
        private static readonly HashSet<int> _itemPrefabs = new HashSet<int>();
        private static readonly HashSet<int> _chestPrefabs = new HashSet<int>();
        private static readonly Dictionary<string, string> _prefabBySharedName = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>Stacks claimed from a client, with that client; they are moved once the claim has gone round.</summary>
        private static readonly Dictionary<ZDOID, long> _claims = new Dictionary<ZDOID, long>();
        private static readonly List<ZDO> _chests = new List<ZDO>();
        private static readonly List<ZDO> _near = new List<ZDO>();
        private static ZdoSpatialQuery.PrefabSetSweeper _sweeper;
        private static float _timer;
        private static bool _sweeping;
        private static int _loads;

        private static bool On => WonderlandConfig.VacuumEnabled?.Value == true;
        private static float Radius => Mathf.Max(2f, WonderlandConfig.VacuumRadius?.Value ?? 10f);

        public static void Initialize()
        {
            _cache.Clear(); _itemPrefabs.Clear(); _chestPrefabs.Clear(); _prefabBySharedName.Clear();
            _claims.Clear(); _chests.Clear();
            _timer = 0f;
            _sweeping = false;
            if (ZNetScene.instance == null) return;
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                _itemPrefabs.Add(go.name.GetStableHashCode());
                string shared = drop.m_itemData?.m_shared?.m_name;
                if (!string.IsNullOrEmpty(shared) && !_prefabBySharedName.ContainsKey(shared)) _prefabBySharedName[shared] = go.name;
            }
            // Only player-built chests vacuum: not tombstones or world loot.
            foreach (string name in ContainerRegistry.PrefabNames)
                if (ContainerRows.IsPlayerBuilt(ZNetScene.instance.GetPrefab(name))) _chestPrefabs.Add(name.GetStableHashCode());
            _sweeper = new ZdoSpatialQuery.PrefabSetSweeper(new List<int>(_chestPrefabs));
            WonderlandDebug.LogInfo("[Vacuum] " + _itemPrefabs.Count + " item prefab(s), " + _chestPrefabs.Count + " chest prefab(s); vacuum " + (On ? "on, radius " + Radius.ToString("0.#") + " m." : "off."));
        }

        public static void OnUpdate(float dt)
        {
            if (!On || _sweeper == null || ZDOMan.instance == null) return;
            if (!_sweeping)
            {
                _timer += dt;
                if (_timer < ScanInterval) return;
                _timer = 0f;
                _sweeping = true;
                _chests.Clear();
            }
            // The sweep collects the chests over several frames; the walk runs once it has gone round.
            if (!_sweeper.Advance(SectorsPerFrame, _chests)) return;
            _sweeping = false;
            Prune();
            Walk(_chests);
        }

        /// <summary>Restarts the vacuum around a point at once, for the chests that can reach it.</summary>
        public static void NudgeAround(Vector3 position)
        {
            if (!On || ZDOMan.instance == null) return;
            var chests = new List<ZDO>();
            foreach (ZDO z in ZdoSpatialQuery.FindNear(position, Radius, _near))
                if (_chestPrefabs.Contains(z.GetPrefab())) chests.Add(z);
            if (chests.Count > 0) Walk(chests);
        }

        /// <summary>Moves proven releases into the chests they were offered for, one batch per chest.</summary>
        public static void AcceptReleases(List<KeyValuePair<ZDO, ZDOID>> releases)
        {
            if (ZDOMan.instance == null) return;
            var byChest = new Dictionary<ZDOID, List<ZDO>>();
            foreach (KeyValuePair<ZDO, ZDOID> kv in releases)
            {
                if (kv.Key == null || !kv.Key.IsValid()) continue;
                if (!byChest.TryGetValue(kv.Value, out List<ZDO> list)) byChest[kv.Value] = list = new List<ZDO>();
                list.Add(kv.Key);
            }
            try
            {
                foreach (KeyValuePair<ZDOID, List<ZDO>> kv in byChest)
                {
                    // A chest gone or busy leaves the stacks, now the server's, to the next walk.
                    ZDO chest = ZDOMan.instance.GetZDO(kv.Key);
                    if (chest == null || !chest.IsValid()) continue;
                    int moved = Stow(chest, kv.Value, "Release");
                    for (int i = 0; i < moved; i++) CompanionVacuum.NoteReleaseMoved();
                }
                CompanionVacuum.CommitMoved();
            }
            catch (Exception ex)
            {
                CompanionVacuum.DiscardMoved();
                WonderlandDebug.LogWarning("[Vacuum] moving released stacks failed: " + ex.Message);
            }
        }

        /// <summary>A client's destroy batch: a stack the vacuum had claimed and the client picked up is no
        /// longer the vacuum's. The package's read position is left as it was.</summary>
        public static void OnClientDestroy(long sender, ZPackage pkg)
        {
            if (_claims.Count == 0) return;
            int pos = pkg.GetPos();
            try
            {
                for (int n = pkg.ReadInt(); n > 0; n--)
                {
                    ZDOID id = pkg.ReadZDOID();
                    if (!_claims.Remove(id)) continue;
                    WonderlandDebug.LogInfo("[Vacuum] peer " + sender + " picked up " + id + " before the vacuum's claim reached it.");
                }
            }
            finally { pkg.SetPos(pos); }
        }

        /// <summary>What the chest holds, by shared name, while its data revision still matches; null otherwise.</summary>
        public static IReadOnlyDictionary<string, int> TryGetCachedItemCounts(ZDO chest) => Fresh(chest)?.Counts;

        public static string PrefabNameForSharedName(string sharedName) =>
            sharedName != null && _prefabBySharedName.TryGetValue(sharedName, out string name) ? name : null;

        /// <summary>Caches a chest's contents just read or written, against its current data revision.</summary>
        public static void RememberContainerNames(ZDO chest, Inventory inventory)
        {
            if (chest == null || inventory == null) return;
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                string shared = item?.m_shared?.m_name;
                if (string.IsNullOrEmpty(shared)) continue;
                counts.TryGetValue(shared, out int n);
                counts[shared] = n + item.m_stack;
            }
            _cache[chest.m_uid] = new CachedChest { Revision = chest.DataRevision, Counts = counts };
        }

        /// <summary>True only when the cache knows the chest holds no more than <paramref name="amount"/> of the token.</summary>
        public static bool KnownToHoldAtMost(ZDO chest, string token, int amount)
        {
            CachedChest c = Fresh(chest);
            if (c == null) return false;
            c.Counts.TryGetValue(token, out int n);
            return n <= amount;
        }

        public static bool IsGroundItemPrefab(int prefabHash) => _itemPrefabs.Contains(prefabHash);

        /// <summary>An item a player placed as a piece (it carries a creator), not a dropped stack.</summary>
        public static bool IsPlacedItem(ZDO zdo) => zdo.GetLong(ZDOVars.s_creator, 0L) != 0L;

        private static CachedChest Fresh(ZDO chest)
        {
            if (chest == null || !_cache.TryGetValue(chest.m_uid, out CachedChest c)) return null;
            return c.Revision == chest.DataRevision ? c : null;
        }

        /// <summary>Forgets cached chests and claims whose ZDO is gone, and claims the server no longer holds.</summary>
        private static void Prune()
        {
            var gone = new List<ZDOID>();
            foreach (ZDOID id in _cache.Keys) if (ZDOMan.instance.GetZDO(id) == null) gone.Add(id);
            foreach (ZDOID id in gone) _cache.Remove(id);
            gone.Clear();
            foreach (ZDOID id in _claims.Keys)
            {
                ZDO z = ZDOMan.instance.GetZDO(id);
                if (z == null || z.GetOwner() != ZDOMan.GetSessionID()) gone.Add(id);
            }
            foreach (ZDOID id in gone) _claims.Remove(id);
        }

        /// <summary>One walk: every stack in reach of these chests goes to the nearest chest that accepts it,
        /// a catch-all sink only when no other chest in reach does.</summary>
        private static void Walk(List<ZDO> chests)
        {
            var reach = new Dictionary<ZDOID, List<KeyValuePair<ZDO, float>>>();
            var stacks = new List<ZDO>();
            foreach (ZDO chest in chests)
            {
                if (!chest.IsValid()) continue;
                ContainerPrefsData prefs = ContainerPrefs.TryGet(chest.m_uid);
                if (prefs != null && !prefs.Vacuum) continue;
                // An empty chest that only takes what it holds has nothing to match: no scan around it.
                CachedChest known = Fresh(chest);
                if (known != null && known.Counts.Count == 0 && !ContainerPrefs.CanReceiveWhenEmpty(chest.m_uid)) continue;
                Vector3 at = chest.GetPosition();
                foreach (ZDO z in ZdoSpatialQuery.FindNear(at, ContainerPrefs.EffectiveRadius(prefs, Radius), _near))
                {
                    if (!IsGroundItemPrefab(z.GetPrefab()) || IsPlacedItem(z)) continue;
                    if (!reach.TryGetValue(z.m_uid, out var list)) { reach[z.m_uid] = list = new List<KeyValuePair<ZDO, float>>(); stacks.Add(z); }
                    list.Add(new KeyValuePair<ZDO, float>(chest, (z.GetPosition() - at).sqrMagnitude));
                }
            }
            if (stacks.Count == 0) return;
            _loads = 0;
            var batches = new Dictionary<ZDO, List<ZDO>>();
            foreach (ZDO z in stacks)
            {
                string shared = SharedName(z);
                if (shared == null) continue;
                List<KeyValuePair<ZDO, float>> candidates = reach[z.m_uid];
                candidates.Sort((a, b) => a.Value.CompareTo(b.Value));
                ZDO chest = Pick(candidates, shared);
                if (chest == null || !Claim(z, chest)) continue;
                if (!batches.TryGetValue(chest, out List<ZDO> batch)) batches[chest] = batch = new List<ZDO>();
                batch.Add(z);
            }
            try
            {
                foreach (KeyValuePair<ZDO, List<ZDO>> kv in batches) Stow(kv.Key, kv.Value, "Walk");
                CompanionVacuum.CommitMoved();
            }
            catch (Exception ex)
            {
                CompanionVacuum.DiscardMoved();
                WonderlandDebug.LogWarning("[Vacuum] walk failed: " + ex.Message);
            }
        }

        private static ZDO Pick(List<KeyValuePair<ZDO, float>> candidates, string shared)
        {
            ZDO sink = null;
            foreach (KeyValuePair<ZDO, float> c in candidates)
            {
                ZDOID id = c.Key.m_uid;
                if (ContainerPrefs.IsSink(id)) { if (sink == null) sink = c.Key; continue; }
                ContainerPrefsData prefs = ContainerPrefs.TryGet(id);
                bool holds = false;
                // Only the match-only mode needs to know what the chest holds.
                if (prefs == null || prefs.Mode == ChestVacuumMode.MatchOnly)
                {
                    Dictionary<string, int> counts = Counts(c.Key);
                    if (counts == null) continue;
                    holds = counts.ContainsKey(shared);
                }
                if (ContainerPrefs.Accepts(prefs, shared, holds)) return c.Key;
            }
            return ContainerPrefs.HasSinks ? sink : null;
        }

        /// <summary>The chest's contents from the cache, or loaded (within the walk's budget); null when busy or unreadable.</summary>
        private static Dictionary<string, int> Counts(ZDO chest)
        {
            CachedChest c = Fresh(chest);
            if (c != null) return c.Counts;
            if (_loads >= MaxLoadsPerWalk || ZdoInventoryIO.IsBusy(chest)) return null;
            _loads++;
            Inventory inv = PlayerChests.Load(chest);
            if (inv == null) return null;
            RememberContainerNames(chest, inv);
            return _cache[chest.m_uid].Counts;
        }

        /// <summary>Whether the stack can be moved now. A stack a client owns is offered to it, or claimed
        /// and moved on a later walk; a stack under an open offer is held while the offer says so.</summary>
        private static bool Claim(ZDO z, ZDO chest)
        {
            long owner = z.GetOwner(), session = ZDOMan.GetSessionID();
            if (CompanionVacuum.IsPending(z.m_uid))
            {
                bool hold = owner == session ? CompanionVacuum.ShouldHold(z, session) : CompanionVacuum.TryOffer(z, chest, owner);
                if (hold) return false;
            }
            if (owner == 0L || owner == session) return true;
            if (CompanionVacuum.TryOffer(z, chest, owner)) return false;
            z.SetOwner(session);
            _claims[z.m_uid] = owner;
            WonderlandDebug.LogInfo("[Vacuum] claimed " + z.m_uid + " from peer " + owner + " for chest " + chest.m_uid + ".");
            return false;
        }

        /// <summary>Moves the stacks into the chest: the chest is saved first, then each ground stack is
        /// destroyed (or keeps what did not fit). Returns how many stacks gave items.</summary>
        private static int Stow(ZDO chest, List<ZDO> stacks, string source)
        {
            Inventory inv = PlayerChests.Load(chest);
            if (inv == null) return 0;
            var moved = new List<KeyValuePair<ZDO, ItemDrop.ItemData>>();
            var amounts = new List<int>();
            foreach (ZDO z in stacks)
            {
                if (!z.IsValid()) continue;
                ItemDrop.ItemData item = ToItem(z);
                if (item == null) continue;
                int asked = item.m_stack;
                int amount = inv.AddItem(item) ? asked : asked - item.m_stack;
                if (amount <= 0) continue;
                moved.Add(new KeyValuePair<ZDO, ItemDrop.ItemData>(z, item));
                amounts.Add(amount);
            }
            if (moved.Count == 0) return 0;
            ZdoInventoryIO.Save(chest, inv);
            RememberContainerNames(chest, inv);
            for (int i = 0; i < moved.Count; i++)
            {
                ZDO z = moved[i].Key;
                string shared = moved[i].Value.m_shared.m_name;
                int left = z.GetInt(ZDOVars.s_stack, 1) - amounts[i];
                if (_claims.TryGetValue(z.m_uid, out long from)) { _claims.Remove(z.m_uid); ClaimEcho.Note(z.m_uid, from, chest.m_uid, shared, amounts[i]); }
                if (left > 0) z.Set(ZDOVars.s_stack, left);
                else ZDOMan.instance.DestroyZDO(z);
                ItemLedger.RecordTransfer("Vacuum:" + source, shared, amounts[i]);
                CompanionVacuum.StageMoved(chest, shared, amounts[i]);
            }
            WonderlandDebug.LogInfo("[Vacuum] " + moved.Count + " stack(s) into chest " + chest.m_uid + " (" + source + ").");
            return moved.Count;
        }

        private static ItemDrop DropOf(int prefabHash)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }

        private static string SharedName(ZDO z) => DropOf(z.GetPrefab())?.m_itemData?.m_shared?.m_name;

        /// <summary>The ground stack as an item, with the stack, quality and crafter its ZDO carries.</summary>
        private static ItemDrop.ItemData ToItem(ZDO z)
        {
            ItemDrop drop = DropOf(z.GetPrefab());
            if (drop == null) return null;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = drop.gameObject;
            item.m_stack = z.GetInt(ZDOVars.s_stack, 1);
            item.m_quality = z.GetInt(ZDOVars.s_quality, 1);
            item.m_crafterID = z.GetLong(ZDOVars.s_crafterID, 0L);
            item.m_crafterName = z.GetString(ZDOVars.s_crafterName, "");
            item.m_worldLevel = z.GetInt(ZDOVars.s_worldLevel, 0);
            return item;
        }
    }
}
