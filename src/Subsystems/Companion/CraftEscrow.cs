using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;
using Wonderland.Core;
using Wonderland.Core.Data;
using Wonderland.Subsystems.AlteTec;
using Wonderland.Subsystems.ItemFlow;
using Wonderland.Subsystems.Security;
using Wonderland.Subsystems.Storage;
using Object = UnityEngine.Object;

namespace Wonderland.Subsystems.Companion
{
    /// <summary>One chest's share of a reservation: the stacks pulled out of it, and where that chest stood.</summary>
    internal sealed class HeldStacks
    {
        public ZDOID Chest;
        public Vector3 ChestPos;
        public List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();
    }

    /// <summary>One outstanding reservation. Items leave the chests when the request is served and go back when the reservation is cancelled, expires, or its client is gone.</summary>
    internal sealed class Escrow
    {
        public uint Id;
        public long PeerUid;            // 0 for a reservation restored from the journal
        public string PlayerName = "";
        public long PlayerId;
        public AliceLink.CraftPurpose Purpose;
        public readonly List<HeldStacks> Held = new List<HeldStacks>();
        public long DebitUtcTicks;      // when the items were taken out of the chests
        public float ExpiresAt;         // realtime after which an uncommitted reservation is handed back
        public float RefundSince = -1f; // realtime the reservation became refundable, or -1 while it's still live
        public float NextRefundTry;     // realtime; a refund held back only by a busy chest retries after this
        public string Reason = "";
        public int BackToOriginal, BackToSibling, ToCache; // items handed back so far, over every refund pass
        public bool Refunding => RefundSince >= 0f;
        public int TotalItems()
        {
            int n = 0;
            foreach (HeldStacks h in Held)
                foreach (ItemDrop.ItemData d in h.Items) n += d.m_stack;
            return n;
        }
    }

    /// <summary>Materials held for a crafting/building request until the client commits or cancels. If the client stops answering, the reservation expires and the materials are put back into the chests they came from, a neighbouring chest, or the item cache. A journal on disk lets a restarted server hand back what a crash left reserved.</summary>
    internal static class CraftEscrow
    {
        private const float TickInterval = 0.25f;
        /// <summary>Grace over a reservation's own expiry, so a request answered exactly at the boundary isn't handed back.</summary>
        private const float ExpiryGraceSeconds = 2f;
        /// <summary>How long a refund waits for a player to close the original chest before going elsewhere.</summary>
        private const float RefundDeferSeconds = 10f;
        private const float RefundRetrySeconds = 1f;
        private const float SiblingRadius = 25f;

        /// <summary>Grid of the scratch inventory used to serialise stacks into the journal.</summary>
        private const int InventoryWidth = 16;
        private const int InventoryHeight = 64;

        /// <summary>FlagAfterExpiries reservations expiring uncommitted within this, from one peer, is read as a client that reserves and never spends or cancels - handed back to the chests, flagged once.</summary>
        private const float FlagWindowSeconds = 600f;
        private const int FlagAfterExpiries = 8;

        private static readonly Dictionary<uint, Escrow> _open = new Dictionary<uint, Escrow>();
        private static readonly List<uint> _scratch = new List<uint>();
        private static readonly Dictionary<long, List<float>> _expiries = new Dictionary<long, List<float>>(); // peer -> realtime each of its reservations expired uncommitted (rolling window above)
        /// <summary>
        /// Keeps bits 16–30 of the tick count and sets bit 0, so the seed is non-negative and
        /// nonzero. For example, 0x0123ABCD gives 0x01230001. Recovered reservations share _open
        /// under their journal ids.
        /// </summary>
        private static uint _nextId = (uint)(Environment.TickCount & 0x7FFF0000) | 1;
        /// <summary>
        /// UTC ticks of the last world-save start. It is 0 until a save starts or recovery restores
        /// it, and is written to the journal as SAVESTART.
        /// </summary>
        private static long _lastSaveStartTicks;

        public static int OpenCount => _open.Count;
        public static int OpenCountFor(long peerUid)
        {
            int n = 0;
            // Only live reservations count; ones already being handed back are excluded.
            foreach (Escrow e in _open.Values) if (e.PeerUid == peerUid && !e.Refunding) n++;
            return n;
        }
        /// <summary>0 would mean "nothing reserved" to the client - skip it rather than ever hand one out.</summary>
        public static uint NextId()
        {
            uint id = _nextId++;
            // In the default unchecked context _nextId wraps from uint.MaxValue to 0, and the
            // second increment steps past it.
            if (id == 0) id = _nextId++;
            return id;
        }

        /// <summary>Registers a served reservation and writes it to the journal.</summary>
        public static void Open(Escrow e)
        {
            // The indexer replaces any reservation already stored under the same id.
            _open[e.Id] = e;
            WriteJournal();
        }

        /// <summary>Drop the stacks taken from chests whose write-back never started.</summary>
        public static void DropUntouched(Escrow e, HashSet<ZDOID> writeStarted)
        {
            // Only stacks from chests in writeStarted stay reserved. The journal is rewritten at
            // once, so a crash won't hand back stacks dropped here.
            e.Held.RemoveAll(h => !writeStarted.Contains(h.Chest));
            WriteJournal();
        }

        /// <summary>The client spent the reserved materials: the reservation closes without anything going back.</summary>
        public static bool Commit(uint id, long peerUid)
        {
            // A reservation that has started refunding can't be committed, because its stacks may
            // already be back in chests. The same applies to one owned by another peer.
            if (!_open.TryGetValue(id, out Escrow e) || e.PeerUid != peerUid || e.Refunding) return false;
            // Removed and journalled before the statistics hook, so a throwing hook can't leave
            // spent items recoverable.
            _open.Remove(id);
            WriteJournal();
            int n = e.TotalItems();
            WonderlandDebug.LogInfo($"[CraftEscrow] #{id} {e.PlayerName} ({e.Purpose}): committed, {n} item(s) spent.");
            try { AlteTecActivity.OnMaterialsUsed(e.PlayerId, e.PlayerName, n); }
            catch (Exception ex) { WonderlandDebug.LogWarning("[CraftEscrow] statistics hook failed: " + ex.Message); }
            return true;
        }

        /// <summary>The client cancelled: start handing everything back.</summary>
        public static bool Cancel(uint id, long peerUid)
        {
            if (!_open.TryGetValue(id, out Escrow e) || e.PeerUid != peerUid) return false;
            // A repeated cancel still returns true and does not restart the refund.
            if (!e.Refunding) StartRefund(e, "cancelled");
            return true;
        }

        /// <summary>A peer left: every live reservation it held is handed back, and its expiry history is forgotten.</summary>
        public static void OnPeerDisconnected(long peerUid)
        {
            // A peer that comes back starts its expiry count from zero, whether or not it still
            // held a reservation.
            _expiries.Remove(peerUid);
            if (_open.Count == 0) return;
            _scratch.Clear();
            // Ids are collected first because StartRefund can remove entries from _open, which
            // would break enumerating it.
            foreach (Escrow e in _open.Values) if (e.PeerUid == peerUid && !e.Refunding) _scratch.Add(e.Id);
            foreach (uint id in _scratch) StartRefund(_open[id], "player disconnected");
        }

        /// <summary>One realtime clock for every reservation at once - expiry and refund retry both run here.</summary>
        public static void OnUpdate(float dt)
        {
            // Checked before the empty test, because recovery is what fills _open after a restart.
            if (_recoverPending && ZdoPersistKey.WorldReady) Recover();
            if (_open.Count == 0) return;
            _timer += dt;
            // Frame time accumulates until a quarter second has passed. At 60 fps that is about
            // one pass every 15 frames.
            if (_timer < TickInterval) return;
            _timer = 0f;
            float now = Time.realtimeSinceStartup;
            _scratch.Clear();
            _scratch.AddRange(_open.Keys); // TryRefund can remove entries while we iterate
            foreach (uint id in _scratch)
            {
                if (!_open.TryGetValue(id, out Escrow e)) continue;
                // Refunding reservations are never expired again; they only retry once
                // NextRefundTry has passed.
                if (e.Refunding) { if (now >= e.NextRefundTry) TryRefund(e, now, force: false); continue; }
                // Strictly later than ExpiresAt + 2 s. With ExpiresAt 100, the first tick after
                // 102 hands it back.
                if (now > e.ExpiresAt + ExpiryGraceSeconds) { NoteExpiry(e, now); StartRefund(e, "expired"); }
            }
        }

        /// <summary>Hands every open reservation back at once, without waiting for a busy chest.</summary>
        public static void RefundAllNow(string reason)
        {
            if (_open.Count == 0) return;
            float now = Time.realtimeSinceStartup;
            _scratch.Clear(); _scratch.AddRange(_open.Keys);
            int n = 0;
            foreach (uint id in _scratch)
            {
                if (!_open.TryGetValue(id, out Escrow e)) continue;
                // Skip the write-back deferral for reservations that weren't refunding yet.
                if (!e.Refunding) { e.RefundSince = now - RefundDeferSeconds - 1f; e.Reason = reason; }
                // Forcing doesn't write into a busy original chest. It skips it, so those stacks
                // go to neighbours or the cache instead.
                TryRefund(e, now, force: true);
                n++;
            }
            WonderlandDebug.LogAlways($"[CraftEscrow] {reason}: {n} open reservation(s) handed back.");
        }

        /// <summary>Count one reservation that expired without its player committing, and flag the player once the count within the rolling window reaches FlagAfterExpiries.</summary>
        private static void NoteExpiry(Escrow e, float now)
        {
            // Reservations with PlayerId 0 are never counted toward a flag.
            if (e.PlayerId == 0) return;
            if (!_expiries.TryGetValue(e.PeerUid, out List<float> times)) _expiries[e.PeerUid] = times = new List<float>();
            // Drops entries older than the window. With a window of 600 s, entries at 0 and 500
            // and now = 700, the entry at 0 goes.
            times.RemoveAll(t => now - t > FlagWindowSeconds);
            times.Add(now);
            // Uses == rather than >=, so the flag fires once on reaching the threshold. It fires
            // again only after the count has fallen below it and climbed back.
            if (times.Count == FlagAfterExpiries)
                AuditLog.Flag("CraftEscrow", e.PlayerName,
                    $"{FlagAfterExpiries} crafting/building reservations expired uncommitted within {FlagWindowSeconds / 60f:0} minutes (a client that reserves and never spends or cancels) - each was handed back to the chests",
                    e.PlayerId, ZNet.instance?.GetPeer(e.PeerUid)?.m_socket?.GetHostName());
        }

        /// <summary>Mark a reservation as refunding and make the first attempt to put its materials back.</summary>
        private static void StartRefund(Escrow e, string reason)
        {
            e.RefundSince = Time.realtimeSinceStartup;
            e.Reason = reason;
            // With 0, the next tick retries whatever this first attempt leaves behind.
            e.NextRefundTry = 0f;
            TryRefund(e, e.RefundSince, false);
        }

        /// <summary>Put every held stack back: first into the chest it was taken from (a chest a player has open is skipped until RefundDeferSeconds have passed or the refund is forced), then into a neighbouring container, then the item cache.</summary>
        private static void TryRefund(Escrow e, float now, bool force)
        {
            // After RefundDeferSeconds the refund no longer waits for an open original chest.
            bool forceOriginal = force || now - e.RefundSince >= RefundDeferSeconds;
            // Runs backwards because entries are removed by index inside the loop.
            for (int i = e.Held.Count - 1; i >= 0; i--)
            {
                HeldStacks h = e.Held[i];
                if (h.Items.Count == 0) { e.Held.RemoveAt(i); continue; }
                ZDO chest = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(h.Chest) : null;
                // A chest that isn't found goes straight to neighbours and the cache.
                if (chest != null && chest.IsValid())
                {
                    // While deferring, the whole entry waits, neighbours and cache included.
                    if (!forceOriginal && ZdoInventoryIO.IsBusy(chest)) continue; // open right now - try again on the next retry
                    if (!ZdoInventoryIO.IsBusy(chest)) e.BackToOriginal += PutBack(chest, h.Items);
                }
                // Passing the original, which may be null, keeps it out of the neighbour search.
                if (h.Items.Count > 0) e.BackToSibling += PutInSiblings(h, chest, e.PlayerId);
                if (h.Items.Count > 0) e.ToCache += SendToCache(h, e);
                if (h.Items.Count == 0) e.Held.RemoveAt(i);
            }
            if (e.Held.Count == 0) { _open.Remove(e.Id); WriteJournal(); WonderlandDebug.LogAlways($"[CraftEscrow] #{e.Id} {e.PlayerName} ({e.Purpose}): handed back ({e.Reason}) - {e.BackToOriginal} item(s) to their chest, {e.BackToSibling} to a neighbouring chest, {e.ToCache} to the item cache."); }
            else { WriteJournal(); e.NextRefundTry = now + RefundRetrySeconds; } // keep the journal in step with what is still held before waiting for the retry
        }

        /// <summary>Add what fits to the chest's stored inventory and save it; what didn't fit stays in the list.</summary>
        private static int PutBack(ZDO chest, List<ItemDrop.ItemData> items)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(chest.GetPrefab()) : null;
            Container template = prefab != null ? ContainerRegistry.ResolveTemplate(prefab) : null;
            // Returns 0 with the list untouched, so every stack moves on to the fallbacks.
            if (template == null) return 0; // not a container we can resolve - leave the materials with the caller's fallbacks
            (int w, int h) = ContainerRows.GetGridSize(prefab, template);
            Inventory inv = ZdoInventoryIO.Load(chest, w, h);
            if (inv == null) return 0;
            int n = 0;
            List<ItemDrop.ItemData> left = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData src in items)
            {
                // The clone goes into the inventory, leaving the held stack as it is. AddItem
                // leaves the unplaced remainder in clone.m_stack. For example, asked 50 with 30
                // fitting leaves 20, so moved is 30.
                ItemDrop.ItemData clone = src.Clone();
                int asked = clone.m_stack;
                int moved;
                if (inv.AddItem(clone)) moved = asked;
                else
                {
                    moved = asked - Mathf.Max(0, clone.m_stack);
                    // A stack that didn't fit at all stays in left with its full count and adds
                    // nothing to n.
                    if (clone.m_stack > 0) left.Add(clone);
                }
                if (moved <= 0) continue;
                n += moved;
                ItemLedger.RecordTransfer("CraftEscrow:Refund", src.m_shared.m_name, moved);
            }
            // A chest is saved only when something actually went into it.
            if (n > 0)
            {
                ZdoInventoryIO.Save(chest, inv);
                VacuumEngine.RememberContainerNames(chest, inv);
            }
            // The caller's list now holds only the remainders; placed clones live in the chest.
            items.Clear();
            items.AddRange(left);
            return n;
        }

        /// <summary>Any other player-built container near the original chest that the player may use takes what the original had no room for.</summary>
        private static int PutInSiblings(HeldStacks h, ZDO original, long playerId)
        {
            int n = 0;
            foreach (ZDO other in ZdoSpatialQuery.FindNear(h.ChestPos, SiblingRadius))
            {
                if (h.Items.Count == 0) break;
                if (!ContainerRegistry.IsContainerPrefab(other.GetPrefab())) continue;
                // The original was already tried, or skipped while busy.
                if (original != null && other.m_uid == original.m_uid) continue;
                if (ZdoInventoryIO.IsBusy(other)) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(other.GetPrefab());
                if (prefab == null) continue;
                // Not a ship's container while a client simulates the ship.
                if (prefab.GetComponent<Ship>() != null && ShipAttachment.IsSimulatedByClient(other)) continue;
                // Not a hull with a borrow still pending.
                if (HullBorrow.IsPending(other.m_uid)) continue;
                Container template = ContainerRegistry.ResolveTemplate(prefab);
                if (template == null || !ContainerRows.IsPlayerBuilt(prefab)) continue;
                // No WardSet is passed, so each candidate gets its own one-off ward lookup.
                if (!ContainerAccess.Allows(other, template, playerId)) continue; // the player may not use it
                n += PutBack(other, h.Items);
            }
            return n;
        }

        /// <summary>What won't fit anywhere goes to the item cache rather than evaporating.</summary>
        private static int SendToCache(HeldStacks h, Escrow e)
        {
            int n = 0;
            foreach (ItemDrop.ItemData item in h.Items)
            {
                // The cache entry sits at the original chest's position and is tagged with the
                // player and reason.
                ItemCache.Store(h.ChestPos, item, $"CraftEscrow:{e.PlayerName}:{e.Reason}");
                n += item.m_stack;
            }
            h.Items.Clear();
            return n;
        }

        // ---- crash survival: one file, rewritten whole whenever the open reservations change and at each world save ----

        private static string JournalPath()
        {
            // One journal per world name, or per "default" when no world is loaded.
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "default";
            return Path.Combine(Paths.ConfigPath, "Wonderland.CraftEscrow." + world + ".dat");
        }

        /// <summary>Called when a world save starts: records its time, so recovery can tell which reservations the save already contains.</summary>
        public static void OnWorldSaveStarted()
        {
            _lastSaveStartTicks = DateTime.UtcNow.Ticks;
            // Rewrites the journal so its SAVESTART matches the save now starting. With nothing
            // open, there is no journal to update.
            if (_open.Count > 0) WriteJournal();
        }

        private static string Pack(List<ItemDrop.ItemData> items)
        {
            Inventory inv = new Inventory("wonderland_escrow", null, InventoryWidth, InventoryHeight);
            // Clones keep the live held stacks out of the scratch inventory. The 16×64 grid gives
            // 1024 slots for one chest's stacks.
            foreach (ItemDrop.ItemData i in items) inv.AddItem(i.Clone());
            ZPackage pkg = new ZPackage();
            inv.Save(pkg); // the game's format, so its own Load reads it back with every field intact
            return Convert.ToBase64String(pkg.GetArray());
        }

        private static List<ItemDrop.ItemData> Unpack(string base64)
        {
            Inventory inv = new Inventory("wonderland_escrow", null, InventoryWidth, InventoryHeight);
            // Malformed Base64 throws here, which abandons the whole read in Recover.
            inv.Load(new ZPackage(Convert.FromBase64String(base64)));
            return new List<ItemDrop.ItemData>(inv.GetAllItems());
        }

        private static void WriteJournal()
        {
            try
            {
                string path = JournalPath();
                // With nothing open, the file and any leftover .tmp are deleted, so a restart
                // finds nothing to recover.
                if (_open.Count == 0)
                {
                    if (File.Exists(path)) File.Delete(path);
                    if (File.Exists(path + ".tmp")) File.Delete(path + ".tmp");
                    return;
                }
                StringBuilder sb = new StringBuilder();
                sb.Append("V1\n");
                // Recovery compares each reservation's debit time with this save-start time.
                sb.Append("SAVESTART ").Append(_lastSaveStartTicks).Append('\n');
                foreach (Escrow e in _open.Values)
                {
                    sb.Append("E ").Append(e.Id).Append(' ').Append(e.DebitUtcTicks).Append(' ').Append(e.PlayerId)
                      .Append(' ').Append((int)e.Purpose).Append(' ').Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(e.PlayerName ?? ""))).Append('\n');
                    foreach (HeldStacks h in e.Held)
                    {
                        if (h.Items.Count == 0) continue;
                        // Positions use "R" with the invariant culture so they round-trip exactly
                        // and never contain a comma. Recovery parses them that way and finds the
                        // chest by position, not by this id.
                        sb.Append("H ").Append(h.Chest.UserID).Append(':').Append(h.Chest.ID).Append(' ')
                          .Append(h.ChestPos.x.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                          .Append(h.ChestPos.y.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                          .Append(h.ChestPos.z.ToString("R", CultureInfo.InvariantCulture)).Append(' ')
                          .Append(Pack(h.Items)).Append('\n');
                    }
                }
                // Write-then-replace, so a kill mid-write can't leave a truncated journal behind
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, sb.ToString());
                if (File.Exists(path))
                {
                    // If the replace fails, the old journal is deleted and the new one moved into
                    // its place below.
                    try { File.Replace(tmp, path, null); return; }
                    catch (Exception) { File.Delete(path); }
                }
                File.Move(tmp, path);
            }
            catch (Exception ex)
            {
                // Logged once, so a write that keeps failing doesn't flood the log.
                if (!_journalFailedLogged)
                {
                    _journalFailedLogged = true;
                    WonderlandDebug.LogError($"[CraftEscrow] journal write failed ({ex.GetType().Name}: {ex.Message}); open reservations are still held in memory and handed back normally, but a crash now could not recover them.");
                }
            }
        }

        /// <summary>Set when Recover was called before the world was ready; OnUpdate runs it once the world is.</summary>
        private static bool _recoverPending;

        /// <summary>Reads the prior run's journal, if any, and hands back the reservations the last world save already contained.</summary>
        public static void Recover()
        {
            if (!ZdoPersistKey.WorldReady) { _recoverPending = true; return; }
            _recoverPending = false;
            try
            {
                string path = JournalPath();
                if (!File.Exists(path))
                {
                    // Only a .tmp exists when a crash came after the old journal was deleted but
                    // before the move.
                    if (!File.Exists(path + ".tmp")) return;
                    WonderlandDebug.LogAlways("[CraftEscrow] the journal was caught between two writes by a crash; reading its replacement.");
                    path += ".tmp";
                }
                string[] lines = File.ReadAllLines(path);
                long baseline = 0;
                Escrow cur = null;
                List<Escrow> read = new List<Escrow>();
                foreach (string line in lines)
                {
                    // 10 is the length of "SAVESTART ". A failed parse leaves the baseline at 0,
                    // so every reservation with a later debit time is dropped.
                    if (line.StartsWith("SAVESTART ", StringComparison.Ordinal)) { long.TryParse(line.Substring(10).Trim(), out baseline); continue; }
                    if (line.StartsWith("E ", StringComparison.Ordinal))
                    {
                        string[] p = line.Split(' ');
                        // Any malformed E line throws, and the whole journal is abandoned by the
                        // catch below.
                        cur = new Escrow { Id = uint.Parse(p[1]), DebitUtcTicks = long.Parse(p[2]), PlayerId = long.Parse(p[3]), Purpose = (AliceLink.CraftPurpose)int.Parse(p[4]), PlayerName = Encoding.UTF8.GetString(Convert.FromBase64String(p.Length > 5 ? p[5] : "")) };
                        read.Add(cur);
                        continue;
                    }
                    // H lines before the first E line are ignored.
                    if (line.StartsWith("H ", StringComparison.Ordinal) && cur != null)
                    {
                        string[] p = line.Split(' ');
                        string[] xyz = p[2].Split(',');
                        // The chest id is resolved from the position once the whole file is read.
                        cur.Held.Add(new HeldStacks { Chest = ZDOID.None, ChestPos = new Vector3(float.Parse(xyz[0], CultureInfo.InvariantCulture), float.Parse(xyz[1], CultureInfo.InvariantCulture), float.Parse(xyz[2], CultureInfo.InvariantCulture)), Items = Unpack(p[3]) });
                    }
                }
                // Resolve each chest by its position in the loaded world.
                foreach (Escrow e in read)
                    foreach (HeldStacks h in e.Held)
                    {
                        ZDO found = ZdoPersistKey.FindContainer(h.ChestPos);
                        h.Chest = found != null ? found.m_uid : ZDOID.None;
                        WonderlandDebug.LogInfo($"[CraftEscrow] #{e.Id}: the chest at ({h.ChestPos.x:F1}, {h.ChestPos.y:F1}, {h.ChestPos.z:F1}) {(found != null ? "is in the loaded world" : "is NOT in the loaded world")}; {h.Items.Count} stack(s) to hand back.");
                    }
                // The baseline is kept so the journal written below still carries the same save
                // time until a new save starts.
                _lastSaveStartTicks = baseline;
                int handedBack = 0, dropped = 0;
                foreach (Escrow e in read)
                {
                    if (e.Held.Count == 0) continue;
                    // A debit at or before the save start means the saved chests no longer held
                    // the items, so they are handed back. With a save at tick 1000, a debit at 900
                    // is refunded and a debit at 1100 is dropped.
                    if (e.DebitUtcTicks <= baseline)
                    {
                        // Setting RefundSince makes it refunding, so Commit refuses it, and the
                        // deferral clock starts from now.
                        e.PeerUid = 0; _open[e.Id] = e; e.RefundSince = Time.realtimeSinceStartup; e.Reason = "recovered after a server restart";
                        handedBack++;
                    }
                    else { dropped++; WonderlandDebug.LogAlways($"[CraftEscrow] #{e.Id} {e.PlayerName}: reservation of {e.TotalItems()} item(s) was debited after the last world save, so the restored chests still hold them - nothing to hand back."); }
                }
                WonderlandDebug.LogAlways($"[CraftEscrow] journal read: {handedBack} reservation(s) handed back, {dropped} dropped as never saved.");
                float now = Time.realtimeSinceStartup;
                // The keys are copied because TryRefund removes finished reservations.
                foreach (uint id in new List<uint>(_open.Keys))
                {
                    TryRefund(_open[id], now, false);
                }
                // Dropped reservations aren't in _open, so this rewrite leaves them out of the
                // journal.
                WriteJournal(); // whatever the retry loop hasn't managed yet stays on disk rather than being lost
            }
            catch (Exception ex) { WonderlandDebug.LogError($"[CraftEscrow] could not read the journal ({ex.GetType().Name}: {ex.Message}); the file is left in place for inspection: " + JournalPath()); }
        }
        private static float _timer;
        private static bool _journalFailedLogged;
    }
}
