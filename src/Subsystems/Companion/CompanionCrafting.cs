using System;
using System.Collections.Generic;
using UnityEngine;
using Wonderland.Core;
using Wonderland.Core.Data;
using Wonderland.Subsystems.ItemFlow;
using Wonderland.Subsystems.Storage;

namespace Wonderland.Subsystems.Companion
{
    /// <summary>
    /// Host side of the craft escrow. <see cref="Reserve"/> takes a recipe's ingredients out of the
    /// chests around the player and holds them under a ticket. <see cref="Commit"/> and
    /// <see cref="Cancel"/> then settle that ticket.
    /// </summary>
    internal static class CompanionCrafting
    {
        /// <summary>
        /// Most chests loaded per <see cref="Reserve"/> call.
        /// </summary>
        private const int MaxChestsLoaded = 48;

        /// <summary>
        /// Per-player cap on open tickets.
        /// </summary>
        private const int MaxOpenTicketsPerPlayer = 8;

        /// <summary>
        /// Added to a station's build range when checking how far the player stands from it.
        /// </summary>
        private const float StationSlack = 4f;
        /// <summary>
        /// Upper bound for that distance.
        /// </summary>
        private const float StationReachCap = 30f;

        /// <summary>
        /// Escrow lifetime in seconds, by purpose.
        /// </summary>
        public static int EscrowSeconds(AliceLink.CraftPurpose purpose)
        {
            // Build tickets default to 60 s within 20..300, all others to 20 s within 10..120; a
            // configured 500 for Build yields 300. Either range fits the ushort sent back as
            // ExpiresSeconds.
            return purpose == AliceLink.CraftPurpose.Build
                ? Mathf.Clamp(WonderlandConfig.AliceLinkBuildEscrowSeconds?.Value ?? 60, 20, 300)
                : Mathf.Clamp(WonderlandConfig.AliceLinkEscrowSeconds?.Value ?? 20, 10, 120);
        }
        /// <summary>
        /// Defaults to 20 and is clamped to 4..50, so a configured 100 searches only 50 around the
        /// centre.
        /// </summary>
        public static float CraftRange => Mathf.Clamp(WonderlandConfig.AliceLinkCraftRange?.Value ?? 20f, 4f, 50f);

        /// <summary>
        /// Only plain stacks of the token are reserved: stackable, base quality, not crafted by
        /// anyone, without custom data, and not cheated unless the config allows it.
        /// </summary>
        private static bool Eligible(ItemDrop.ItemData item, string token)
        {
            if (item.m_shared.m_name != token)
            {
                return false;
            }

            // Rejects single-item stacks, any quality above 1 and anything carrying a crafter id.
            if (item.m_shared.m_maxStackSize <= 1 || item.m_quality != 1 || item.m_crafterID != 0L)
            {
                return false;
            }

            if (item.m_cheated && !(WonderlandConfig.AliceLinkCraftCheated?.Value ?? false))
            {
                return false;
            }

            // A missing custom-data dictionary and an empty one count the same; stacks below the
            // current world level or holding nothing are skipped.
            return item.m_worldLevel >= Game.m_worldLevel
                   && (item.m_customData == null || item.m_customData.Count == 0)
                   && item.m_stack > 0;
        }

        /// <summary>
        /// One chest's plan: the inventory loaded from its ZDO and the (stack, amount) pairs to
        /// remove. Changes reach the chest only through ZdoInventoryIO.Save.
        /// </summary>
        private sealed class Take
        {
            public ZDO Chest;
            public Inventory Inventory;
            public readonly List<(ItemDrop.ItemData Stack, int Amount)> Stacks = new List<(ItemDrop.ItemData, int)>();
        }

        private struct Source
        {
            public ZDO Zdo;
            public GameObject Prefab;
            public Container Template;
            public float DistanceSqr;
        }

        /// <param name="body">The reply, filled on every status that has one.</param>
        public static AliceLink.Status Reserve(ConnectedCharacter who, AliceLink.LinkReader r,
            AliceLink.Feature features, out Action<AliceLink.LinkWriter> body)
        {
            // Stays null for every status that carries no reply.
            body = null;

            var craft = AliceLink.CraftReserveReq.Read(r);
            if (!Enum.IsDefined(typeof(AliceLink.CraftPurpose), craft.Purpose))
            {
                return AliceLink.Status.BadRequest;
            }

            bool build = craft.Purpose == AliceLink.CraftPurpose.Build;
            var gate = build ? AliceLink.Feature.BuildFromChests : AliceLink.Feature.CraftFromChests;
            if ((features & gate) == 0)
            {
                return AliceLink.Status.Disabled;
            }

            if (ZDOMan.instance == null || ZNetScene.instance == null || ZNet.instance == null)
            {
                return AliceLink.Status.Busy;
            }

            // Fold the needs first: the same token may be named twice, and reserving each
            // occurrence separately would draw on the chests twice.
            var want = new List<(string Token, int Amount)>();
            foreach (var line in craft.Needs)
            {
                // One bad line rejects the whole request; tokens must start with '$' and zero
                // amounts are refused.
                if (line == null || string.IsNullOrEmpty(line.Item) || line.Item[0] != '$' || line.Amount == 0)
                {
                    return AliceLink.Status.BadRequest;
                }
                int existing = want.FindIndex(n => n.Token == line.Item);
                if (existing >= 0)
                {
                    // Two lines "$x" 3 and "$x" 5 become a single need of 8.
                    want[existing] = (line.Item, want[existing].Amount + line.Amount);
                }
                else
                {
                    want.Add((line.Item, line.Amount));
                }
            }
            if (want.Count == 0)
            {
                return AliceLink.Status.BadRequest;
            }

            // Checked before any chest is searched or loaded.
            if (CraftEscrow.OpenCountFor(who.Peer.m_uid) >= MaxOpenTicketsPerPlayer)
            {
                return AliceLink.Status.Busy;
            }

            // Search around the player, or around the named station when the player is in its reach.
            var here = who.Position;
            if (!craft.Station.IsNone)
            {
                // A Build never names a station.
                if (build)
                {
                    return AliceLink.Status.BadRequest;
                }
                var stationZdo = ZDOMan.instance.GetZDO(new ZDOID(craft.Station.User, craft.Station.Id));
                var stationPrefab = stationZdo != null && stationZdo.IsValid()
                    ? ZNetScene.instance.GetPrefab(stationZdo.GetPrefab()) : null;
                var station = stationPrefab != null ? stationPrefab.GetComponent<CraftingStation>() : null;
                if (stationZdo == null || station == null)
                {
                    return AliceLink.Status.NotFound;
                }
                // A station with build range 20 allows 24; one with range 30 allows 30, not 34.
                // Squared lengths are compared, so no square root is taken.
                float reach = Mathf.Min(station.m_rangeBuild + StationSlack, StationReachCap);
                var d = stationZdo.GetPosition() - who.Position;
                if (d.sqrMagnitude > reach * reach)
                {
                    return AliceLink.Status.OutOfRange;
                }
                // The search centre moves to the station while the radius stays CraftRange, so
                // chests beyond that radius from the player may still count.
                here = stationZdo.GetPosition();
            }

            long playerId = who.PlayerId;
            float radius = CraftRange;

            // Candidates: player-built containers in range that the player may open.
            var sources = new List<Source>();
            bool anyBusy = false;
            WardAccess.WardSet wards = null;
            foreach (var zdo in ZdoSpatialQuery.FindNear(here, radius, null))
            {
                if (!ContainerRegistry.IsContainerPrefab(zdo.GetPrefab()))
                {
                    continue;
                }

                var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                var template = prefab != null ? ContainerRegistry.ResolveTemplate(prefab) : null;
                if (template == null)
                {
                    continue;
                }

                if (!ContainerRows.IsPlayerBuilt(prefab))
                {
                    continue;
                }

                // Wards are gathered once, on the first guarded container, and reused for the
                // rest; until then null is passed.
                if (template.m_checkGuardStone && wards == null)
                {
                    wards = WardAccess.Around(here, radius);
                }
                if (!ContainerAccess.Allows(zdo, template, playerId, wards))
                {
                    continue;
                }

                // A busy chest is skipped, but remembered, so a shortfall is answered with Busy.
                if (ZdoInventoryIO.IsBusy(zdo) || HullBorrow.IsPending(zdo.m_uid))
                {
                    anyBusy = true;
                    continue;
                }

                // Ships simulated by a client are not withdrawn from.
                if (prefab.GetComponent<Ship>() != null && ShipAttachment.IsSimulatedByClient(zdo))
                {
                    continue;
                }

                sources.Add(new Source
                {
                    Zdo = zdo,
                    Prefab = prefab,
                    Template = template,
                    DistanceSqr = (zdo.GetPosition() - here).sqrMagnitude,
                });
            }
            // Nearest first.
            sources.Sort((a, b) => a.DistanceSqr.CompareTo(b.DistanceSqr));

            // Each chest is loaded at most once for the whole call, however many needs name it.
            var takes = new Dictionary<ZDOID, Take>();
            var takeOrder = new List<ZDOID>();
            bool allSatisfied = true;
            int loaded = 0;
            // Each token is matched only by its own stacks and tokens are unique after folding, so
            // no stack is planned twice.
            foreach (var (token, required) in want)
            {
                int remaining = required;
                foreach (var source in sources)
                {
                    // The load budget is shared by all needs and by the Insufficient pass; a chest
                    // already loaded costs nothing again.
                    var take = LoadSource(source, token, takes, takeOrder, ref loaded, ref anyBusy);
                    if (take == null)
                    {
                        continue;
                    }
                    foreach (var stack in EligibleStacks(take.Inventory, token))
                    {
                        // Stacks are taken until the need is met: with 7 needed from stacks of 3
                        // and 5, 3 and then 4 are taken.
                        int amount = Math.Min(remaining, stack.m_stack);
                        take.Stacks.Add((stack, amount));
                        remaining -= amount;
                        if (remaining <= 0)
                        {
                            break;
                        }
                    }
                    if (remaining <= 0)
                    {
                        break;
                    }
                }

                if (remaining > 0)
                {
                    allSatisfied = false;
                    // The first unmet need ends planning; later needs are searched only in the
                    // Insufficient pass.
                    break;
                }
            }

            if (!allSatisfied)
            {
                // A skipped or failed chest might have covered the shortfall, so Busy is answered
                // rather than Insufficient.
                if (anyBusy)
                {
                    return AliceLink.Status.Busy;
                }

                // An Insufficient reply reports, per need, how much the candidate chests hold in total.
                var available = new List<AliceLink.CraftNeed>(want.Count);
                foreach (var (token, required) in want)
                {
                    // Summed as long and capped at 65535 when sent. Chests past the load budget or
                    // skipped as busy are not counted.
                    long total = 0;
                    foreach (var source in sources)
                    {
                        var take = LoadSource(source, token, takes, takeOrder, ref loaded, ref anyBusy);
                        if (take == null)
                        {
                            continue;
                        }
                        foreach (var stack in EligibleStacks(take.Inventory, token))
                        {
                            total += stack.m_stack;
                        }
                    }
                    available.Add(new AliceLink.CraftNeed
                        { Item = token, Amount = (ushort)Math.Min(total, ushort.MaxValue) });
                }
                body = w => AliceLink.CraftNeed.WriteList(w, available);
                return AliceLink.Status.Insufficient;
            }

            // DebitUtcTicks is wall-clock time, while ExpiresAt is on the realtime clock in
            // seconds.
            var escrow = new Escrow
            {
                Id = CraftEscrow.NextId(),
                PeerUid = who.Peer.m_uid,
                PlayerId = playerId,
                PlayerName = who.Name,
                Purpose = craft.Purpose,
                DebitUtcTicks = DateTime.UtcNow.Ticks,
                ExpiresAt = Time.realtimeSinceStartup + EscrowSeconds(craft.Purpose),
            };

            // The stacks to be removed are captured into the escrow first, chest by chest, so the
            // record of what was removed matches the removals themselves.
            foreach (var chestId in takeOrder)
            {
                var take = takes[chestId];
                if (take.Stacks.Count == 0)
                {
                    continue;
                }

                var held = new HeldStacks { Chest = chestId, ChestPos = take.Chest.GetPosition() };
                foreach (var (stack, amount) in take.Stacks)
                {
                    // The clone records the amount taken, apart from the live stack that the
                    // removal pass changes later.
                    var kept = stack.Clone();
                    kept.m_stack = amount;
                    held.Items.Add(kept);
                }
                escrow.Held.Add(held);
            }

            // Opened BEFORE the chests are written, and the write-back is wrapped so a failure there
            // hands the reservation back instead of leaving an open ticket over half-written chests.
            // The chests already written are passed along with it.
            CraftEscrow.Open(escrow);

            var written = new HashSet<ZDOID>();
            try
            {
                foreach (var chestId in takeOrder)
                {
                    var take = takes[chestId];

                    if (take.Stacks.Count == 0)
                    {
                        continue;
                    }

                    foreach (var (stack, amount) in take.Stacks)
                    {
                        take.Inventory.RemoveItem(stack, amount);
                        ItemLedger.RecordTransfer("CraftEscrow:Reserve", stack.m_shared.m_name, amount);
                    }

                    // Marked before Save, so a throw inside Save or RememberContainerNames still
                    // counts this chest as written.
                    written.Add(chestId);
                    ZdoInventoryIO.Save(take.Chest, take.Inventory);
                    VacuumEngine.RememberContainerNames(take.Chest, take.Inventory);
                }
            }
            catch (Exception ex)
            {
                WonderlandDebug.LogError(
                    $"[CraftEscrow] #{escrow.Id} {who.Name}: writing the chests failed ({ex.GetType().Name}: " +
                    $"{ex.Message}) - handing the reservation back.");
                CraftEscrow.DropUntouched(escrow, written);
                CraftEscrow.Cancel(escrow.Id, who.Peer.m_uid);
                return AliceLink.Status.BadRequest;
            }

            var taken = new List<AliceLink.CraftNeed>(want.Count);
            foreach (var (token, amount) in want)
            {
                // Reports the requested totals, each capped at 65535.
                taken.Add(new AliceLink.CraftNeed { Item = token, Amount = (ushort)Math.Min(amount, ushort.MaxValue) });
            }
            var reply = new AliceLink.CraftReserveReply
            {
                Id = escrow.Id,
                ExpiresSeconds = (ushort)EscrowSeconds(craft.Purpose),
                Taken = taken,
            };
            body = w => reply.Write(w);

            WonderlandDebug.LogInfo(
                $"[CraftEscrow] #{escrow.Id} {who.Name} ({craft.Purpose}): reserved {escrow.TotalItems()} item(s) " +
                $"from {escrow.Held.Count} chest(s) around {here:F0}, held {reply.ExpiresSeconds} s.");
            return AliceLink.Status.Ok;
        }

        /// <summary>
        /// Loads one candidate chest's inventory, at most once per call. Null when the chest is known
        /// not to hold the token, the per-call load budget has run out, or the load failed; a failed
        /// load is reported through <paramref name="busySkipped"/>.
        /// </summary>
        private static Take LoadSource(Source source, string token, Dictionary<ZDOID, Take> takes,
            List<ZDOID> takeOrder, ref int loaded, ref bool busySkipped)
        {
            // The cached knowledge lets an empty chest be passed over without a load and without
            // spending the budget.
            if (VacuumEngine.KnownToHoldAtMost(source.Zdo, token, 0))
            {
                return null;
            }

            if (takes.TryGetValue(source.Zdo.m_uid, out var existing))
            {
                return existing;
            }
            // At most 48 loads per call, counting failed ones, because loaded is raised before the
            // null check.
            if (loaded >= MaxChestsLoaded)
            {
                return null;
            }

            var grid = ContainerRows.GetGridSize(source.Prefab, source.Template);
            var inventory = ZdoInventoryIO.Load(source.Zdo, grid.width, grid.height);
            loaded++;
            if (inventory == null)
            {
                // A chest that cannot be read is treated like a busy one, so a shortfall is
                // answered with Busy.
                busySkipped = true;
                return null;
            }

            VacuumEngine.RememberContainerNames(source.Zdo, inventory);

            var take = new Take { Chest = source.Zdo, Inventory = inventory };
            takes[source.Zdo.m_uid] = take;
            // Load order follows the nearest-first sort of the sources. The escrow record and the
            // write-back both walk this order.
            takeOrder.Add(source.Zdo.m_uid);
            return take;
        }

        /// <summary>
        /// Eligible stacks of the token in the inventory, smallest first.
        /// </summary>
        private static List<ItemDrop.ItemData> EligibleStacks(Inventory inventory, string token)
        {
            var eligible = new List<ItemDrop.ItemData>();
            foreach (var item in inventory.GetAllItems())
            {
                if (Eligible(item, token))
                {
                    eligible.Add(item);
                }
            }
            // With stacks of 50, 2 and 10 and a need of 12, the 2 and the 10 are emptied and the
            // 50 stays untouched, so emptied slots are freed.
            eligible.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
            return eligible;
        }

        /// <summary>
        /// The peer is the gate: a ticket can only be completed by the connection that reserved it.
        /// </summary>
        public static AliceLink.Status Commit(ZNetPeer peer, AliceLink.LinkReader r)
        {
            var ticket = AliceLink.CraftTicketReq.Read(r);
            // A ticket held by another peer gets NotFound, the same answer as an unknown id.
            return CraftEscrow.Commit(ticket.Id, peer.m_uid) ? AliceLink.Status.Ok : AliceLink.Status.NotFound;
        }

        /// <inheritdoc cref="Commit"/>
        public static AliceLink.Status Cancel(ZNetPeer peer, AliceLink.LinkReader r)
        {
            var ticket = AliceLink.CraftTicketReq.Read(r);
            return CraftEscrow.Cancel(ticket.Id, peer.m_uid) ? AliceLink.Status.Ok : AliceLink.Status.NotFound;
        }
    }
}
