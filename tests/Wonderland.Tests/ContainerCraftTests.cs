/*
 * Tests crafting from chests over the companion link. A chest is a ZDO whose "items" string holds
 * its inventory saved to a package and then base64-encoded, and `Fill` and `Contents` write and
 * read that form directly. A reserve request takes matching plain stacks out of nearby chests into
 * escrow and returns a ticket id. A commit consumes the reserved items. A cancel, an expiry, a
 * disconnect or a shutdown hands them back to their own chest, then to a neighbouring chest, then
 * to an item cache the client can recover as a ground drop. Container opens, ownership handover
 * and replay of the crash journal are checked too.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AliceLink;
using StandIn;
using UnityEngine;
using Wonderland;
using Xunit;

namespace Wonderland.Tests
{
    public class ContainerCraftTests
    {
        /// <summary>
        /// Base link config plus the crafting switch, which the welcome reports as CraftFromChests.
        /// </summary>
        private static readonly string[] Cfg = { "[20 - Alice Link]", "AliceLinkEnabled = true", "AliceLinkContainers = true", "AliceLinkCrafting = true" };
        /// <summary>
        /// The client always stands here, and every chest is placed at an offset from it so its
        /// distance is known.
        /// </summary>
        private static readonly Vector3 Here = new Vector3(100f, 0f, 100f);
        /// <summary>
        /// Needs are named by the item's shared name, not its prefab; lowercase "wood" is answered
        /// BadRequest further down.
        /// </summary>
        private const string Wood = "$item_wood";

        /// <summary>
        /// Creates a stack and lets the caller alter its fields (quality, crafter, world level and
        /// so on) before it is stored.
        /// </summary>
        private static ItemDrop.ItemData Item(string prefab, int stack, Action<ItemDrop.ItemData> change = null)
        {
            var item = Content.CreateItem(prefab, stack);
            change?.Invoke(item);
            return item;
        }

        /// <summary>A chest as the game keeps it: its inventory saved into the ZDO's "items", one stack a slot.</summary>
        private static ZDO Chest(StandInHost h, string prefab, Vector3 at, params ItemDrop.ItemData[] items)
        {
            ZDO zdo = h.Spawn(prefab, at);
            Fill(zdo, items);
            return zdo;
        }

        /// <summary>
        /// Replaces the chest's contents: stacks are placed row by row across the chest's width
        /// (with width 5, index 7 goes to column 2, row 1), then saved and base64-encoded back into
        /// the ZDO.
        /// </summary>
        private static void Fill(ZDO zdo, params ItemDrop.ItemData[] items)
        {
            var inv = Contents(zdo);
            inv.RemoveAll();
            for (int i = 0; i < items.Length; i++)
            {
                items[i].m_gridPos = new Vector2i(i % inv.GetWidth(), i / inv.GetWidth());
                inv.GetAllItems().Add(items[i]);
            }
            var pkg = new ZPackage();
            inv.Save(pkg);
            zdo.Set(ZDOVars.s_items, Convert.ToBase64String(pkg.GetArray()));
        }

        /// <summary>
        /// Rebuilds the inventory from the prefab's container size and the ZDO string; an empty
        /// string gives an empty inventory. The result is a separate copy, so edits persist only
        /// through `Fill`.
        /// </summary>
        private static Inventory Contents(ZDO zdo)
        {
            var c = ZNetScene.instance.GetPrefab(zdo.GetPrefab()).GetComponent<Container>();
            var inv = new Inventory("", null, c.m_width, c.m_height);
            string data = zdo.GetString(ZDOVars.s_items, "");
            if (data.Length > 0) inv.Load(new ZPackage(Convert.FromBase64String(data)));
            return inv;
        }

        /// <summary>
        /// Totals a chest's items by shared name across all its stacks.
        /// </summary>
        private static int Held(ZDO chest, string shared = Wood) => Contents(chest).CountItems(shared);

        /// <summary>
        /// Each reserve runs one host frame first, then sends one need; the amount is narrowed to
        /// `ushort`, and the purpose defaults to Craft.
        /// </summary>
        private static Status? Reserve(AliceClient a, string item, int amount, out LinkReader reply, CraftPurpose purpose = CraftPurpose.Craft)
        {
            a.Host.Frame();
            var req = new CraftReserveReq { Purpose = purpose };
            req.Needs.Add(new CraftNeed { Item = item, Amount = (ushort)amount });
            return a.Request(Op.CraftReserve, req.Write, out reply);
        }

        /// <summary>
        /// Commit and cancel both carry only the ticket id returned by the reserve.
        /// </summary>
        private static Status? Ticket(AliceClient a, Op op, uint id) => a.Request(op, w => new CraftTicketReq { Id = id }.Write(w), out _);

        /// <summary>
        /// Waiting 0.5 s before each open keeps successive opens outside the per-op spacing, which
        /// the link tests place between 0.3 and 0.4 s.
        /// </summary>
        private static Status? Open(AliceClient a, ZDO chest)
        {
            a.Host.Run(0.5f);
            return a.Request(Op.OpenContainer, w => new OpenContainerReq { Id = new ZdoRef(chest.m_uid.UserID, chest.m_uid.ID) }.Write(w), out _);
        }

        [Fact]
        public void OpensContainersAndRecoversTheItemCacheOverTheLink()
        {
            using var w = TestWorld.Start(Cfg);
            var a = new AliceClient(w.Host, "Alice", Here);
            Assert.True((a.Pair().Features & Feature.ReliableOpen) != 0);

            // A reservation whose chest is gone by the cancel has nowhere to go but the cache.
            ZDO lost = Chest(w.Host, "piece_chest_wood", Here + new Vector3(2f, 0f, 0f), Item("Wood", 7));
            Assert.Equal(Status.Ok, Reserve(a, Wood, 7, out LinkReader r));
            uint id = CraftReserveReply.Read(r).Id;
            w.Host.Zdos.DestroyZDO(lost);
            Assert.Equal(Status.Ok, Ticket(a, Op.CraftCancel, id));

            // With no chest left to refund into, the cancel put the stack in the cache: recovering
            // reports one entry and drops all 7 wood at the client's position.
            Assert.Equal(Status.Ok, a.Request(Op.RecoverCache, null, out r));
            Assert.Equal(1, r.U16());
            ZDO ground = w.Host.Zdos.GetAllZDOs().Single(z => z.GetPrefab() == "Wood".GetStableHashCode());
            Assert.Equal(7, ground.GetInt(ZDOVars.s_stack));
            Assert.Equal(Here, ground.GetPosition());
            w.Host.Run(2f);
            // After the 2 s run, a second recover finds nothing.
            Assert.Equal(Status.NotFound, a.Request(Op.RecoverCache, null, out _));

            ZDO near = w.Host.Spawn("piece_chest_wood", Here + new Vector3(5f, 0f, 0f));
            ZDO far = w.Host.Spawn("piece_chest_wood", Here + new Vector3(12f, 0f, 0f));
            ZDO theirs = w.Host.Spawn("piece_chest_private", Here + new Vector3(0f, 0f, 3f));
            theirs.Set(ZDOVars.s_creator, StandInHost.PlayerIdFor(4242));
            // Opening the 5 m chest hands its ownership to the client and force-sends its ZDO; a
            // second open of the same chest is Stale.
            Assert.Equal(Status.Ok, Open(a, near));
            Assert.Equal(a.Peer.m_uid, near.GetOwner());
            Assert.Contains(near.m_uid, a.Peer.m_forceSentZDOs);
            Assert.Equal(Status.Stale, Open(a, near));
            // 12 m is beyond the open range, while a private chest another player created is
            // Denied.
            Assert.Equal(Status.OutOfRange, Open(a, far));
            Assert.Equal(Status.Denied, Open(a, theirs));

            // A chest a connected player owns is handed over unless that player's game simulates it.
            ZNetPeer bob = w.Host.Connect("Bob", Here + new Vector3(1000f, 0f, 0f));
            ZDO bobs = w.Host.Spawn("piece_chest_wood", Here + new Vector3(-3f, 0f, 0f));
            bobs.SetOwner(bob.m_uid);
            Assert.Equal(Status.Ok, Open(a, bobs));
            // With Bob standing at the chest, a chest he owns is not handed over, and the open is
            // Stale.
            w.Host.MoveCharacter(bob, Here);
            bobs = w.Host.Spawn("piece_chest_wood", Here + new Vector3(-4f, 0f, 0f));
            bobs.SetOwner(bob.m_uid);
            Assert.Equal(Status.Stale, Open(a, bobs));
            Assert.Empty(w.Host.Errors);
        }

        [Fact]
        public void ReservesCommitsAndCancelsFromChestsOverTheLink()
        {
            using var w = TestWorld.Start(Cfg);
            var a = new AliceClient(w.Host, "Alice", Here);
            Assert.True((a.Pair().Features & Feature.CraftFromChests) != 0);
            // Three wood stacks of 50, 2 and 10.
            ZDO chest = Chest(w.Host, "piece_chest_wood", Here + new Vector3(3f, 0f, 0f), Item("Wood", 50), Item("Wood", 2), Item("Wood", 10));

            // Reserving 12 leaves only the 50 stack, so the 12 came wholly from the 2 and 10
            // stacks.
            Assert.Equal(Status.Ok, Reserve(a, Wood, 12, out LinkReader r));
            var reply = CraftReserveReply.Read(r);
            Assert.NotEqual(0u, reply.Id);
            Assert.Equal(20, reply.ExpiresSeconds);
            Assert.Equal(new[] { 50 }, Contents(chest).GetAllItems().Select(i => i.m_stack));
            // After a commit the ticket is spent, so a cancel finds nothing; 25 s later, past the
            // 20 s expiry, the chest still holds 50 and nothing has come back.
            Assert.Equal(Status.Ok, Ticket(a, Op.CraftCommit, reply.Id));
            Assert.Equal(Status.NotFound, Ticket(a, Op.CraftCancel, reply.Id));
            w.Host.Run(25f);
            Assert.Equal(50, Held(chest));

            // Reserve and cancel leave the chest whole again: 50 - 12 = 38, then back to 50.
            Assert.Equal(Status.Ok, Reserve(a, Wood, 12, out r));
            Assert.Equal(38, Held(chest));
            Assert.Equal(Status.Ok, Ticket(a, Op.CraftCancel, CraftReserveReply.Read(r).Id));
            Assert.Equal(50, Held(chest));

            // An Insufficient reply lists what is available: 50 wood against the 500 asked.
            Assert.Equal(Status.Insufficient, Reserve(a, Wood, 500, out r));
            Assert.Equal(50, CraftNeed.ReadList(r).Single(n => n.Item == Wood).Amount);
            Assert.Equal(Status.BadRequest, Reserve(a, "wood", 1, out _));
            // The Build purpose is answered Disabled under this config.
            Assert.Equal(Status.Disabled, Reserve(a, Wood, 1, out _, CraftPurpose.Build));

            Assert.Equal(Status.Ok, Reserve(a, Wood, 5, out _));
            Assert.Equal(45, Held(chest));
            // A disconnect hands the open 5 back at once: 45 becomes 50.
            w.Host.Disconnect(a.Peer);
            Assert.Equal(50, Held(chest));
            Assert.Empty(w.Host.Errors);
        }

        [Fact]
        public void ExpiredReservationsGoBackAndAClientThatNeverSpendsIsFlagged()
        {
            using var w = TestWorld.Start(Cfg);
            var a = new AliceClient(w.Host, "Alice", Here);
            a.Pair();
            ZDO chest = Chest(w.Host, "piece_chest_wood", Here, Item("Wood", 50));
            // Eight open reservations are allowed; the ninth is answered Busy.
            for (int i = 0; i < 8; i++) Assert.Equal(Status.Ok, Reserve(a, Wood, 1, out _));
            Assert.Equal(Status.Busy, Reserve(a, Wood, 1, out _));
            // At 20 s none has expired yet (42 held, no audit). By 23 s all eight are back, and a
            // single audit flags the client for reserving without ever spending.
            w.Host.Run(20f);
            Assert.Equal(42, Held(chest));
            Assert.DoesNotContain(w.Host.Log, l => l.Contains("[Audit]"));
            w.Host.Run(3f);
            Assert.Equal(50, Held(chest));
            Assert.Single(w.Host.Log, l => l.Contains("[Audit] CraftEscrow: Alice"));

            // A clean shutdown hands open reservations back before the world is saved.
            Assert.Equal(Status.Ok, Reserve(a, Wood, 4, out _));
            // After the restart the chest is found again by prefab, since the old ZDO object is
            // not the one the world reloads.
            w.Restart();
            Assert.Equal(50, Held(w.Host.Zdos.GetAllZDOs().Single(z => z.GetPrefab() == chest.GetPrefab())));
        }

        [Fact]
        public void ARefundGoesToANeighbourWhenItsChestIsFull()
        {
            using var w = TestWorld.Start(Cfg);
            var a = new AliceClient(w.Host, "Alice", Here);
            a.Pair();
            ZDO chest = Chest(w.Host, "piece_chest_wood", Here, Item("Wood", 10));
            ZDO neighbour = w.Host.Spawn("piece_chest_wood", Here + new Vector3(6f, 0f, 0f));
            Assert.Equal(Status.Ok, Reserve(a, Wood, 10, out LinkReader r));
            // Meanwhile a player fills the chest with stone.
            Fill(chest, Enumerable.Range(0, 10).Select(_ => Item("Stone", 50)).ToArray());
            Assert.Equal(Status.Ok, Ticket(a, Op.CraftCancel, CraftReserveReply.Read(r).Id));
            Assert.Equal(0, Held(chest));
            // The 10 wood go to the empty chest 6 m away instead.
            Assert.Equal(10, Held(neighbour));
        }

        [Fact]
        public void ARefundWaitsForAChestAPlayerHasOpenAndReportsAllItHandedBack()
        {
            using var w = TestWorld.Start(Cfg);
            var a = new AliceClient(w.Host, "Alice", Here);
            a.Pair();
            ZDO near = Chest(w.Host, "piece_chest_wood", Here, Item("Wood", 6));
            ZDO open = Chest(w.Host, "piece_chest_wood", Here + new Vector3(3f, 0f, 0f), Item("Wood", 9));
            // The 15 reserved wood are 6 from the near chest and 9 from the other one.
            Assert.Equal(Status.Ok, Reserve(a, Wood, 15, out LinkReader r));
            ZNetPeer bob = w.Host.Connect("Bob", Here);
            open.SetOwner(bob.m_uid);
            // The cancel returns the near chest's 6 at once, while the 9 wait because Bob owns the
            // chest they came from.
            Assert.Equal(Status.Ok, Ticket(a, Op.CraftCancel, CraftReserveReply.Read(r).Id));
            Assert.Equal((6, 0), (Held(near), Held(open)));
            w.Host.Disconnect(bob);
            // Once Bob has left, the held 9 go back within 2 s, and the log counts all 15 as
            // returned to their own chest.
            w.Host.Run(2f);
            Assert.Equal(9, Held(open));
            Assert.Contains(w.Host.Log, l => l.Contains("handed back (cancelled) - 15 item(s) to their chest, 0 to a neighbouring chest, 0 to the item cache"));
        }

        [Fact]
        public void OnlyPlainStacksInChestsNobodyHoldsAreReserved()
        {
            using var w = TestWorld.Start(Cfg);
            // World level 2 is set so that stacks marked with any other world level do not count
            // as plain.
            Game.m_worldLevel = 2;
            var a = new AliceClient(w.Host, "Alice", Here);
            a.Pair();
            ItemDrop.ItemData Plain(int n) => Item("Wood", n, i => i.m_worldLevel = 2);
            ZDO chest = Chest(w.Host, "piece_chest", Here,
                Item("Wood", 10, i => { i.m_worldLevel = 2; i.m_quality = 2; }),
                Item("Wood", 10, i => { i.m_worldLevel = 2; i.m_crafterID = 7; }),
                Item("Wood", 10, i => { i.m_worldLevel = 2; i.m_cheated = true; }),
                Item("Wood", 10, i => { i.m_worldLevel = 2; i.m_customData["mark"] = "1"; }),
                Item("Wood", 10, i => i.m_worldLevel = 1),
                Item("SwordBronze", 1, i => i.m_worldLevel = 2),
                Plain(3));
            // Only the final 3-wood stack qualifies; quality, crafter, cheated flag, custom data
            // and a different world level each exclude a stack, so the reply shows 3 available.
            Assert.Equal(Status.Insufficient, Reserve(a, Wood, 4, out LinkReader r));
            Assert.Equal(3, CraftNeed.ReadList(r)[0].Amount);
            Assert.Equal(Status.Insufficient, Reserve(a, "$item_sword_bronze", 1, out _));

            // A chest a connected player owns is not written, so the shortfall is Busy until they leave.
            var bob = w.Host.Connect("Bob", Here);
            ZDO bobs = Chest(w.Host, "piece_chest_wood", Here + new Vector3(4f, 0f, 0f), Plain(10));
            bobs.SetOwner(bob.m_uid);
            Assert.Equal(Status.Busy, Reserve(a, Wood, 4, out _));
            w.Host.Disconnect(bob);
            Assert.Equal(Status.Ok, Reserve(a, Wood, 4, out r));
            // After Bob leaves, the 4 are the chest's 3 plain wood and 1 from Bob's chest, which
            // leaves 9 in his.
            Assert.Equal(0, Contents(chest).GetAllItems().Count(i => i.m_stack < 10 && i.m_shared.m_name == Wood));
            Assert.Equal(9, Held(bobs));

            // Cancelled, the plain stacks go back apart from the chest's other wood, so all 13 can be reserved again.
            Assert.Equal(Status.Ok, Ticket(a, Op.CraftCancel, CraftReserveReply.Read(r).Id));
            Assert.Equal(Status.Ok, Reserve(a, Wood, 13, out _));
        }

        /// <summary>A killed server process takes the mod's memory with it; the test process keeps the mod's
        /// statics, so the escrow's tickets and the container registry are emptied as the crash would have.</summary>
        private static void LoseProcessMemory()
        {
            foreach (string name in new[] { "Wonderland.Subsystems.Companion.CraftEscrow", "Wonderland.Core.Data.ContainerRegistry" })
                foreach (FieldInfo f in typeof(WonderlandPlugin).Assembly.GetType(name).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
                {
                    if (f.Name == "_lastSaveStartTicks") f.SetValue(null, 0L);
                    else f.FieldType.GetMethod("Clear", Type.EmptyTypes)?.Invoke(f.GetValue(null), null);
                }
        }

        [Fact]
        public void AfterACrashTheJournalHandsBackOnlyWhatTheSaveHeld()
        {
            using var w = TestWorld.Start(Cfg);
            var a = new AliceClient(w.Host, "Alice", Here);
            a.Pair();
            ZDO chest = Chest(w.Host, "piece_chest_wood", Here, Item("Wood", 50));
            Assert.Equal(Status.Ok, Reserve(a, Wood, 10, out _));
            // The save holds the chest after the first reservation (40 wood), and the second
            // reservation of 5 is made only after it.
            w.Host.SaveWorld();
            Assert.Equal(Status.Ok, Reserve(a, Wood, 5, out _));
            Assert.Equal(35, Held(chest));

            LoseProcessMemory();
            // On reload, the journal returns the 10 that the save had already removed from the
            // chest. It drops the 5, since the saved chest still holds them, which makes 50 again.
            w.Restart(crash: true);
            chest = w.Host.Zdos.GetAllZDOs().Single(z => z.GetPrefab() == "piece_chest_wood".GetStableHashCode());
            Assert.Contains(w.Host.Log, l => l.Contains("journal read: 1 reservation(s) handed back, 1 dropped"));
            Assert.Equal(50, Held(chest));
            // Once replayed, the journal files are removed, so a later start cannot hand the same
            // items back twice.
            Assert.Empty(Directory.GetFiles(w.Root, "Wonderland.CraftEscrow.*"));
            // 30 s later, longer than the reservation expiry, nothing more has come back into the
            // chest.
            w.Host.Run(30f);
            Assert.Equal(50, Held(chest));
        }
    }
}
