using System.Collections.Generic;
using System.IO;
using System.Linq;
using AliceLink;
using StandIn;
using UnityEngine;
using Wonderland.Core.Data;
using Wonderland.Subsystems.ItemFlow;
using Wonderland.Subsystems.Storage;
using Xunit;

namespace Wonderland.Tests
{
    public class ProductionTests
    {
        private static readonly string[] Feeding = { "[30 - Item Flow]", "ProductionSupplyEnabled = true" };
        private static readonly string[] Linked =
        {
            "[20 - Alice Link]", "AliceLinkEnabled = true", "AliceLinkProduction = true",
            "[30 - Item Flow]", "ProductionSupplyEnabled = true",
        };

        /// <summary>A wooden chest at the position holding the stacks given (prefab name, count).</summary>
        private static ZDO Chest(TestWorld w, Vector3 at, params (string item, int n)[] stacks)
        {
            ZDO chest = w.Host.Spawn("piece_chest_wood", at);
            var inventory = new Inventory("", null, 5, 2);
            foreach (var (item, n) in stacks) inventory.AddItem(Content.CreateItem(item, n));
            ZdoInventoryIO.Save(chest, inventory);
            return chest;
        }

        private static int Count(ZDO chest, string item) =>
            ZdoInventoryIO.Load(chest, 5, 2).CountItems(Content.SharedName(item));

        private static List<StationStatus> Rows(LinkReader reply) => StationStatus.ReadList(reply);

        [Fact]
        public void FeedsKilnSmelterAndFireFromANearbyChest()
        {
            using var w = TestWorld.Start(Feeding);
            ZDO chest = Chest(w, new Vector3(0, 0, 0), ("Wood", 50), ("Wood", 50), ("CopperOre", 20), ("Coal", 30));
            ZDO kiln = w.Host.Spawn("charcoal_kiln", new Vector3(3, 0, 0));
            ZDO smelter = w.Host.Spawn("smelter", new Vector3(-3, 0, 0));
            ZDO fire = w.Host.Spawn("fire_pit", new Vector3(0, 0, 3));
            long before = ItemLedger.Last24h("ProductionSupply");
            w.Host.Run(5f);
            Assert.Equal(0, kiln.GetInt(ZDOVars.s_queued));   // nobody near: nothing is fed

            w.Host.Connect("Ann", new Vector3(5, 0, 5));
            w.Host.Run(5f);
            Assert.Equal(25, kiln.GetInt(ZDOVars.s_queued));
            Assert.Equal("Wood", kiln.GetString("item24"));
            Assert.Equal(20f, smelter.GetFloat(ZDOVars.s_fuel));
            Assert.Equal(10, smelter.GetInt(ZDOVars.s_queued));
            Assert.Equal("CopperOre", smelter.GetString("item0"));
            Assert.Equal(10f, fire.GetFloat(ZDOVars.s_fuel));
            Assert.Equal(65, Count(chest, "Wood"));
            Assert.Equal(10, Count(chest, "Coal"));
            Assert.Equal(10, Count(chest, "CopperOre"));
            Assert.Equal(65, ItemLedger.Last24h("ProductionSupply") - before);
            Assert.Contains(w.Host.Log, l => l.Contains("[ProductionSupply] fed smelter"));
            Assert.Empty(w.Host.Errors);
        }
    }
}
