/*
 * Tests production supply, which moves items from nearby chests into kilns, smelters and fires. It
 * also tests the per-station switches, which can be changed over the AliceLink connection and
 * survive restarts. Feeding turns on supply alone, while Linked also turns on the link and its
 * production feature. Chest fills a 5 by 2 inventory held in a chest ZDO, Count reads a stack
 * total back by shared name, and Rows decodes a link reply as StationStatus rows. The tests
 * compare station ZDO fields (queued count, fuel) and chest totals before and after simulated
 * time, so every expected number traces what each station took.
 */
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
            // Slots are chosen by Inventory.AddItem, so unlike the item-flow tests the stacks have
            // no fixed grid position.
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
            // The ledger is read first so that only this test's feeding is measured.
            long before = ItemLedger.Last24h("ProductionSupply");
            w.Host.Run(5f);
            Assert.Equal(0, kiln.GetInt(ZDOVars.s_queued));   // nobody near: nothing is fed

            // Feeding waits for a nearby player. Ann at (5,0,5) brings all three stations into
            // range.
            w.Host.Connect("Ann", new Vector3(5, 0, 5));
            w.Host.Run(5f);
            // Worked numbers: Wood drops from 100 to 65, so 35 was taken (25 queued in the kiln
            // plus 10 fuel at the fire). Coal drops from 30 to 10, giving the smelter 20 fuel.
            // CopperOre drops from 20 to 10, queuing 10 in the smelter. 35 + 20 + 10 = 65, which
            // matches the ledger change.
            Assert.Equal(25, kiln.GetInt(ZDOVars.s_queued));
            // Queued items are read by the key "item" plus an index. With 25 queued, index 24 is
            // the last entry, and for the smelter index 0 is the first.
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

        [Fact]
        public void StationSwitchedOverTheLinkIsHonouredByTheFeeding()
        {
            using var w = TestWorld.Start(Linked);
            ZDO chest = Chest(w, new Vector3(0, 0, 0), ("Wood", 50), ("CopperOre", 20), ("Coal", 30));
            ZDO kiln = w.Host.Spawn("charcoal_kiln", new Vector3(3, 0, 0));
            ZDO smelter = w.Host.Spawn("smelter", new Vector3(-3, 0, 0));
            ZDO fire = w.Host.Spawn("fire_pit", new Vector3(0, 0, 3));
            var ann = new AliceClient(w.Host, "Ann", new Vector3(2, 0, 2));
            var far = new AliceClient(w.Host, "Bob", new Vector3(200, 0, 0));
            // Pairing returns a welcome whose feature bits must include Production, since Linked
            // turns it on.
            WelcomeMsg welcome = ann.Pair();
            Assert.True((welcome.Features & Feature.Production) != 0);
            // Bob pairs from 200 m away and is the client that must receive no station pushes.
            far.Pair();
            w.Host.Run(3f);

            // A query with mode 0 and radius 0 from Ann must list all three stations, each with
            // every flag set and a recent note.
            Assert.Equal(Status.Ok, ann.Request(Op.QueryStations, x => new QueryStationsReq { Mode = 0, Radius = 0f }.Write(x), out LinkReader r));
            List<StationStatus> rows = Rows(r);
            Assert.Equal(3, rows.Count);
            Assert.Equal(StationKind.Kiln, rows.Single(s => s.Prefab == "charcoal_kiln").Kind);
            Assert.All(rows, s => Assert.Equal(StationFlags.All, s.Flags));
            Assert.All(rows, s => Assert.True(s.NoteAgeSeconds <= 2));   // visited; fed already, so full now

            // ZdoRef rebuilds the station's uid from its user and id parts, the form the link
            // messages carry.
            var smelterRef = new ZdoRef(smelter.m_uid.UserID, smelter.m_uid.ID);
            // Mask selects only FuelOn and Values clears it. The reply row therefore keeps Enabled
            // and OreOn, and reports the smelter as Off.
            Assert.Equal(Status.Ok, ann.Request(Op.SetStationPrefs, x => new SetStationPrefsReq { Id = smelterRef, Mask = StationFlags.FuelOn, Values = StationFlags.None }.Write(x), out r));
            StationStatus row = Rows(r).Single();
            Assert.Equal(StationFlags.Enabled | StationFlags.OreOn, row.Flags);
            Assert.Equal(StationReason.Off, row.Reason);
            // Ann, who is near the smelter, gets a StationChanged push naming it. Bob, far away,
            // gets none.
            Assert.Equal(smelterRef, StationStatus.Read(ann.Pushes(PushEvent.StationChanged).First()).Id);
            Assert.Empty(far.Pushes(PushEvent.StationChanged));

            // The smelter burned its coal and smelted its ore (as the game does it): a fuel-burning station with
            // its fuel off is off, so neither comes back.
            smelter.Set(ZDOVars.s_fuel, 0f);
            smelter.Set(ZDOVars.s_queued, 0);
            w.Host.Run(3f);
            Assert.Equal(0f, smelter.GetFloat(ZDOVars.s_fuel));
            Assert.Equal(0, smelter.GetInt(ZDOVars.s_queued));
            // Coal still at 10 shows that nothing more left the chest after fuel was switched off.
            Assert.Equal(10, Count(chest, "Coal"));

            // KilnsOff acts only on kilns in the area. The reply lists just the kiln, whose
            // Enabled flag is cleared, while the fire keeps all of its flags.
            Assert.Equal(Status.Ok, ann.Request(Op.SetStationsInArea, x => new SetStationsInAreaReq { Action = AreaAction.KilnsOff, Radius = 0f }.Write(x), out r));
            Assert.Equal("charcoal_kiln", Rows(r).Single().Prefab);
            Assert.Equal(StationFlags.FuelOn | StationFlags.OreOn, SupplySwitch.GetFlags(kiln.m_uid));
            Assert.Equal(StationFlags.All, SupplySwitch.GetFlags(fire.m_uid));
            Assert.Empty(w.Host.Errors);
        }

        [Fact]
        public void PartialSwitchesStopOnlyTheirFeeding()
        {
            using var w = TestWorld.Start(Linked);
            ZDO kiln = w.Host.Spawn("charcoal_kiln", new Vector3(3, 0, 0));
            ZDO smelter = w.Host.Spawn("smelter", new Vector3(-3, 0, 0));
            var ann = new AliceClient(w.Host, "Ann", new Vector3(0, 0, 5));
            ann.Pair();
            // Each call first advances the host 0.2 s, then sends a SetStationPrefs request for
            // the given station's uid.
            Status? Set(ZDO station, StationFlags mask, StationFlags values, bool toggle, out LinkReader r)
            {
                w.Host.Run(0.2f);
                return ann.Request(Op.SetStationPrefs, x => new SetStationPrefsReq { Id = new ZdoRef(station.m_uid.UserID, station.m_uid.ID), Mask = mask, Values = values, Toggle = toggle }.Write(x), out r);
            }
            // For the smelter, OreOn is masked and cleared, which leaves Enabled and FuelOn.
            Assert.Equal(Status.Ok, Set(smelter, StationFlags.OreOn, StationFlags.None, false, out _));
            Assert.Equal(Status.Ok, Set(kiln, StationFlags.OreOn, StationFlags.All, true, out LinkReader r));   // toggle flips
            StationStatus kilnRow = Rows(r).Single();   // a kiln with its ore off is off at once, not waiting for input
            Assert.Equal((StationFlags.Enabled | StationFlags.FuelOn, StationReason.Off), (kilnRow.Flags, kilnRow.Reason));

            // The chest is added only after the switches are set, so the very first feeding
            // already sees them.
            Chest(w, new Vector3(0, 0, 0), ("Wood", 50), ("CopperOre", 20), ("Coal", 30));
            w.Host.Run(3f);
            Assert.Equal(20f, smelter.GetFloat(ZDOVars.s_fuel));   // fuel still comes, ore does not
            Assert.Equal(0, smelter.GetInt(ZDOVars.s_queued));
            Assert.Equal(0, kiln.GetInt(ZDOVars.s_queued));        // a kiln takes input only: ore off is off
            // ModeIds queries only the listed ids, here the kiln alone, which must still report
            // Off.
            Assert.Equal(Status.Ok, ann.Request(Op.QueryStations, x => new QueryStationsReq { Mode = QueryStationsReq.ModeIds, Ids = { new ZdoRef(kiln.m_uid.UserID, kiln.m_uid.ID) } }.Write(x), out r));
            Assert.Equal(StationReason.Off, Rows(r).Single().Reason);

            // Both ore switches are turned back on, this time by explicit values instead of a
            // toggle.
            Assert.Equal(Status.Ok, Set(smelter, StationFlags.OreOn, StationFlags.OreOn, false, out _));
            Assert.Equal(Status.Ok, Set(kiln, StationFlags.OreOn, StationFlags.OreOn, false, out r));
            kilnRow = Rows(r).Single();   // back on: the visit while its ore was off gives it no reason
            Assert.Equal((StationFlags.All, StationReason.None, (ushort)0xFFFF), (kilnRow.Flags, kilnRow.Reason, kilnRow.NoteAgeSeconds));
            w.Host.Run(3f);
            Assert.Equal(10, smelter.GetInt(ZDOVars.s_queued));
            // With ore on again, the stations queue the same 10 and 25 as in the first feeding
            // test.
            Assert.Equal(25, kiln.GetInt(ZDOVars.s_queued));
        }

        [Fact]
        public void SwitchesSurviveRestartsByPersistentKey()
        {
            using var w = TestWorld.Start(Feeding);
            ZDO kiln = w.Host.Spawn("charcoal_kiln", new Vector3(3, 0, 0));
            ZDO smelter = w.Host.Spawn("smelter", new Vector3(-3, 0, 0));
            // These switches are set directly, without the link: the kiln loses Enabled and the
            // smelter loses FuelOn.
            SupplySwitch.TrySet(kiln.m_uid, StationFlags.Enabled, StationFlags.None, false, out _);
            SupplySwitch.TrySet(smelter.m_uid, StationFlags.FuelOn, StationFlags.None, false, out _);
            w.Host.SaveWorld();
            w.Host.Run(16f);   // the timed save
            string file = Path.Combine(w.Root, "Wonderland.SupplySwitch.Wonderland.dat");
            // The file holds one line per switched station, so two lines here.
            Assert.Equal(2, File.ReadAllLines(file).Length);

            // Even after a crash restart, both stations come back with the flags set before the
            // save.
            w.Restart(crash: true);
            Assert.Equal(StationFlags.FuelOn | StationFlags.OreOn, SupplySwitch.GetFlags(kiln.m_uid));
            Assert.Equal(StationFlags.Enabled | StationFlags.OreOn, SupplySwitch.GetFlags(smelter.m_uid));

            // A station destroyed since matches nothing at the next load and leaves the file at the next save.
            w.Host.Zdos.DestroyZDO(w.Host.Zdos.GetZDO(kiln.m_uid));
            w.Restart();
            // The destroyed kiln reads as the default All, and the load logs that one saved entry
            // matched no station.
            Assert.Equal(StationFlags.All, SupplySwitch.GetFlags(kiln.m_uid));
            Assert.Equal(StationFlags.Enabled | StationFlags.OreOn, SupplySwitch.GetFlags(smelter.m_uid));
            Assert.Contains(w.Host.Log, l => l.Contains("1 matched no station"));
            // The next timed save drops the unmatched entry, leaving one line.
            w.Host.Run(16f);
            Assert.Single(File.ReadAllLines(file));
        }
    }
}
