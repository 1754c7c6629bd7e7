/*
 * Tests three item-flow features in a StandInHost world: sorting chests on an emote, harvesting
 * ready pickables into a chest beside them, and lifting sunk item stacks. Chest builds a 5 by 2
 * inventory, puts the stacks into first-row slots in argument order and saves it into the chest
 * ZDO. Contents loads it back and lists the stacks row by row, then column by column, so
 * assertions that depend on order stay stable. Emote sends a client copy of the character ZDO
 * carrying the emote and a raised emote id. Each test turns on only its own feature in the "[30 -
 * Item Flow]" section, and the last test turns on none.
 */
using System;
using System.Linq;
using StandIn;
using UnityEngine;
using Wonderland.Subsystems.AlteTec;
using Wonderland.Subsystems.ItemFlow;
using Wonderland.Subsystems.Storage;
using Xunit;

namespace Wonderland.Tests
{
    public class ItemFlowPartsTests
    {
        private const string Flow = "[30 - Item Flow]";

        /// <summary>A chest with the stacks given, each in its own slot of the first row, in that order.</summary>
        private static ZDO Chest(StandInHost host, Vector3 at, params (string prefab, int stack)[] stacks)
        {
            ZDO zdo = host.Spawn("piece_chest_wood", at);
            // The grid is 5 by 2, the same size Contents passes to ZdoInventoryIO.Load.
            var inventory = new Inventory("", null, 5, 2);
            for (int x = 0; x < stacks.Length; x++)
            {
                ItemDrop.ItemData item = Content.CreateItem(stacks[x].prefab, stacks[x].stack);
                // Slot x of row 0 fixes the unsorted order. For example, Wood 20, Stone 10, Wood
                // 30 land at x = 0, 1 and 2.
                item.m_gridPos = new Vector2i(x, 0);
                inventory.GetAllItems().Add(item);
            }
            ZdoInventoryIO.Save(zdo, inventory);
            return zdo;
        }

        /// <summary>The chest's stacks in slot order, e.g. "$item_stone 10, $item_wood 50".</summary>
        private static string Contents(ZDO chest) => string.Join(", ", ZdoInventoryIO.Load(chest, 5, 2).GetAllItems()
            .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i => i.m_shared.m_name + " " + i.m_stack));

        /// <summary>The client plays an emote: its character ZDO gets the emote and a new emote id.</summary>
        private static void Emote(StandInHost host, ZNetPeer peer, string emote)
        {
            ZDO copy = StandInHost.ClientCopy(host.Character(peer));
            copy.Set(ZDOVars.s_emote, emote);
            // The id goes up by one, so the server sees a fresh emote even when the emote name
            // repeats.
            copy.Set(ZDOVars.s_emoteID, copy.GetInt(ZDOVars.s_emoteID) + 1);
            host.SendZdoData(peer, copy);
        }

        [Fact]
        public void PointEmoteSortsTheFreeChestsInReachAndOtherEmotesDoNot()
        {
            using var w = TestWorld.Start(Flow, "SortEnabled = true");
            var mixed = new[] { ("Wood", 20), ("Stone", 10), ("Wood", 30) };
            ZDO near = Chest(w.Host, new Vector3(2f, 0f, 0f), mixed);
            ZDO far = Chest(w.Host, new Vector3(20f, 0f, 0f), mixed);
            // far sits 20 m out, beyond reach. open becomes Bob's just below, so it is not a free
            // chest. Both must stay unsorted.
            ZDO open = Chest(w.Host, new Vector3(-2f, 0f, 0f), mixed);
            ZNetPeer bob = w.Host.Connect("Bob", Vector3.zero);
            open.SetOwner(bob.m_uid);
            const string unsorted = "$item_wood 20, $item_stone 10, $item_wood 30";

            // A wave is not the sort emote, so near must keep its original order.
            Emote(w.Host, bob, "wave");
            w.Host.Run(1f);
            Assert.Equal(unsorted, Contents(near));

            Emote(w.Host, bob, EmoteSignals.SortEmote);
            w.Host.Run(1f);
            // Sorting merges Wood 20 and Wood 30 into one stack of 50 and puts stone before wood,
            // leaving two stacks.
            Assert.Equal("$item_stone 10, $item_wood 50", Contents(near));
            Assert.Equal(unsorted, Contents(far));
            Assert.Equal(unsorted, Contents(open));
            Assert.Contains(w.Host.Log, l => l.Contains("[Sort] 1 chest(s) sorted for Bob."));

            // The same emote again, with nothing new to sort, changes nothing and is not read twice.
            w.Host.Run(1f);
            Assert.Single(w.Host.Log, l => l.Contains("[Sort]") && l.Contains("sorted"));
            Assert.Empty(w.Host.Errors);
        }

        [Fact]
        public void ReadyPickableNextToAChestIsHarvestedIntoItAndCounted()
        {
            using var w = TestWorld.Start(Flow, "AutoHarvestEnabled = true");
            // The counter is read before and compared after, so the assertion measures only this
            // test's harvest.
            long before = AlteTecStats.Last24h("AutoHarvest");
            ZDO chest = Chest(w.Host, Vector3.zero);
            ZDO bush = w.Host.Spawn("RaspberryBush", new Vector3(3f, 0f, 0f));
            // picked is already harvested with a pick time of now, so it must not be picked again.
            // alone, at 100 m, has no chest nearby.
            ZDO picked = w.Host.Spawn("RaspberryBush", new Vector3(0f, 0f, 3f));
            picked.Set(ZDOVars.s_picked, true);
            picked.Set(ZDOVars.s_pickedTime, Time.time);
            ZDO alone = w.Host.Spawn("RaspberryBush", new Vector3(100f, 0f, 0f));

            // Of the three bushes, only bush is harvested. That adds one raspberry to the chest
            // and one to the AutoHarvest count.
            w.Host.Run(2.5f);
            Assert.Equal("$item_raspberries 1", Contents(chest));
            Assert.True(bush.GetBool(ZDOVars.s_picked));
            Assert.True(picked.GetBool(ZDOVars.s_picked));
            Assert.False(alone.GetBool(ZDOVars.s_picked));
            Assert.Equal(before + 1, AlteTecStats.Last24h("AutoHarvest"));
            Assert.Empty(w.Host.Errors);
        }

        [Fact]
        public void SunkStackFloatsUpWithAPickupGraceAndOthersStayPut()
        {
            using var w = TestWorld.Start(Flow, "WaterBuoyancyEnabled = true");
            ZNetPeer bob = w.Host.Connect("Bob", new Vector3(0f, 20f, 0f));
            // Both stacks are created as Bob's ZDOs. sunk, at height 22, is expected to rise to 30
            // and pass to the server. dry, at 35, stays where it is and keeps Bob as owner.
            ZDO sunk = w.Host.NewClientZdo(bob, "Wood", new Vector3(5f, 22f, 5f));
            ZDO dry = w.Host.NewClientZdo(bob, "Wood", new Vector3(6f, 35f, 5f));
            w.Host.SendZdoData(bob, sunk, dry);
            // One frame is enough for the lift, so the checks run long before the pickup grace
            // could run out.
            w.Host.Frame();

            ZDO lifted = w.Host.Zdos.GetZDO(sunk.m_uid);
            Assert.Equal(30f, lifted.GetPosition().y);
            Assert.Equal(StandInHost.ServerUid, lifted.GetOwner());
            Assert.True(WaterBuoyancyEngine.HasPickupGrace(sunk.m_uid));
            ZDO kept = w.Host.Zdos.GetZDO(dry.m_uid);
            Assert.Equal(35f, kept.GetPosition().y);
            Assert.Equal(bob.m_uid, kept.GetOwner());
            Assert.False(WaterBuoyancyEngine.HasPickupGrace(dry.m_uid));
            // A swimming player is no ground stack.
            Assert.Equal(20f, w.Host.Character(bob).GetPosition().y);

            // Running half a second past PickupGraceSeconds must clear the grace on the lifted
            // stack.
            w.Host.Run(WaterBuoyancyEngine.PickupGraceSeconds + 0.5f);
            Assert.False(WaterBuoyancyEngine.HasPickupGrace(sunk.m_uid));
        }

        [Fact]
        public void SwitchedOffPartsLeaveChestsBushesAndStacksAlone()
        {
            // With no settings, sorting, harvesting and buoyancy are all off, so the same inputs
            // as in the tests above must leave every object unchanged.
            using var w = TestWorld.Start();
            long before = AlteTecStats.Last24h("AutoHarvest");
            ZDO chest = Chest(w.Host, new Vector3(2f, 0f, 0f), ("Wood", 20), ("Stone", 10));
            ZDO bush = w.Host.Spawn("RaspberryBush", new Vector3(3f, 0f, 0f));
            ZNetPeer bob = w.Host.Connect("Bob", Vector3.zero);
            ZDO sunk = w.Host.NewClientZdo(bob, "Wood", new Vector3(5f, 22f, 5f));
            w.Host.SendZdoData(bob, sunk);
            Emote(w.Host, bob, EmoteSignals.SortEmote);
            w.Host.Run(2.5f);

            Assert.Equal("$item_wood 20, $item_stone 10", Contents(chest));
            Assert.False(bush.GetBool(ZDOVars.s_picked));
            Assert.Equal(before, AlteTecStats.Last24h("AutoHarvest"));
            Assert.Equal(22f, w.Host.Zdos.GetZDO(sunk.m_uid).GetPosition().y);
            Assert.False(WaterBuoyancyEngine.HasPickupGrace(sunk.m_uid));
        }
    }
}
