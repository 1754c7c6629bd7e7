/*
 * Tests the ground-item vacuum on a simulated host: plain server sweeps, the cooperative offer,
 * answer and proof handshake with a paired client, per-chest settings and their saved file, nudge
 * limits, and the radius sent at pairing. Chests are built by saving an Inventory into a chest ZDO
 * and counted by loading it back at the same 5 by 2 size. Time moves either through Run with
 * seconds or one Frame at a time. Client requests are spaced per op, so callers advance the host
 * about 0.3 s before each one, through Spaced or an explicit Run.
 */
using System.IO;
using System.Linq;
using AliceLink;
using StandIn;
using UnityEngine;
using Wonderland.Subsystems.Storage;
using Xunit;

namespace Wonderland.Tests
{
    public class VacuumTests
    {
        /// <summary>
        /// Configuration that turns on the link, vacuum release, nudges, container settings, toasts
        /// and the item-flow vacuum; NudgesAreLimited removes the release line by its prefix.
        /// </summary>
        private static readonly string[] Coop =
        {
            "[20 - Alice Link]", "AliceLinkEnabled = true", "AliceLinkVacuum = true", "AliceLinkVacuumRelease = true",
            "AliceLinkVacuumNudge = true", "AliceLinkContainerPrefs = true", "AliceLinkVacuumToasts = true",
            "[30 - Item Flow]", "VacuumEnabled = true",
        };

        /// <summary>
        /// The items are written with ZdoInventoryIO.Save at 5 by 2, which must match the size
        /// Count loads with, or counts would read a different grid.
        /// </summary>
        private static ZDO Chest(StandInHost h, Vector3 at, params (string prefab, int n)[] items)
        {
            ZDO chest = h.Spawn("piece_chest_wood", at);
            var inv = new Inventory("", null, 5, 2);
            foreach (var (prefab, n) in items) inv.AddItem(Content.CreateItem(prefab, n));
            ZdoInventoryIO.Save(chest, inv);
            return chest;
        }

        /// <summary>
        /// Counts by shared name, the form chest filters use, such as "$item_wood".
        /// </summary>
        private static int Count(ZDO chest, string prefab) => ZdoInventoryIO.Load(chest, 5, 2).CountItems(Content.SharedName(prefab));

        /// <summary>A request after the per-op spacing has passed.</summary>
        private static Status? Spaced(AliceClient c, Op op, System.Action<LinkWriter> body, out LinkReader reply)
        {
            c.Host.Run(0.3f);
            return c.Request(op, body, out reply);
        }

        /// <summary>
        /// Sends the mode and filter list under one mask and returns only the status, dropping the
        /// reply; with no filter arguments the list is empty.
        /// </summary>
        private static Status? SetPrefs(AliceClient c, ZDO chest, VacuumMode mode, params string[] filter) =>
            Spaced(c, Op.SetContainerPrefs, w => new SetContainerPrefsReq
            {
                Id = new ZdoRef(chest.m_uid.UserID, chest.m_uid.ID), Mask = (PrefsField)0x0F,
                Prefs = new ContainerPrefsMsg { Mode = mode, Filter = filter.ToList() },
            }.Write(w), out _);

        /// <summary>
        /// Acts out the client's release: a client copy, now owned by the server, is sent before
        /// the answer, so the revisions the answer carries can be checked against the server's copy
        /// when it arrives.
        /// </summary>
        private static Status? Answer(AliceClient c, uint offer, ZDO stack, ushort ownerRevision, uint dataRevision)
        {
            ZDO copy = StandInHost.ClientCopy(stack);
            copy.SetOwner(StandInHost.ServerUid);
            c.Host.SendZdoData(c.Peer, copy);
            var e = new ReleaseAnswerEntry { OfferId = offer, Id = new ZdoRef(stack.m_uid.UserID, stack.m_uid.ID), Released = true, OwnerRevision = ownerRevision, DataRevision = dataRevision };
            return c.Request(Op.ReleaseAnswer, w => ReleaseAnswerEntry.WriteList(w, new[] { e }), out _);
        }

        private static void Until(StandInHost h, System.Func<bool> done)
        {
            // Gives the condition up to 1200 frames and checks it once more, so a timeout fails
            // the test instead of passing silently.
            for (int i = 0; i < 1200 && !done(); i++) h.Frame();
            Assert.True(done());
        }

        private static uint WaitOffer(AliceClient c, ZDO stack)
        {
            for (int i = 0; i < 100; i++)
            {
                // An offer counts only when both user and id match this stack; offers for other
                // stacks are skipped, and after 100 empty frames the test fails.
                foreach (LinkReader r in c.Pushes(PushEvent.ReleaseOffer))
                    foreach (ReleaseOfferEntry e in ReleaseOfferEntry.ReadList(r))
                        if (e.Id.Id == stack.m_uid.ID && e.Id.User == stack.m_uid.UserID) return e.OfferId;
                c.Host.Frame();
            }
            throw new Xunit.Sdk.XunitException("no offer for " + stack.m_uid);
        }

        [Fact]
        public void GroundStacksGoIntoTheChestThatHoldsThem()
        {
            using var w = TestWorld.Start("[30 - Item Flow]", "VacuumEnabled = true");
            ZDO chest = Chest(w.Host, new Vector3(10, 0, 10), ("Wood", 5));
            ZDO wood = w.Host.SpawnItem("Wood", new Vector3(13, 0, 10), 7);
            ZDO stone = w.Host.SpawnItem("Stone", new Vector3(13, 0, 11), 4);
            // Wood joins the chest that already holds wood, 5 + 7 = 12; stone, which no chest
            // holds, stays on the ground.
            w.Host.Run(5f);
            Assert.Null(w.Host.Zdos.GetZDO(wood.m_uid));
            Assert.Equal(12, Count(chest, "Wood"));
            Assert.NotNull(w.Host.Zdos.GetZDO(stone.m_uid));
            Assert.Equal(0, Count(chest, "Stone"));
            Assert.Empty(w.Host.Errors);
        }

        [Fact]
        public void ClaimedStacksAPlayerPicksUpAreNotKeptTwice()
        {
            using var w = TestWorld.Start("[30 - Item Flow]", "VacuumEnabled = true");
            ZNetPeer carl = w.Host.Connect("Carl", new Vector3(30, 0, 10));
            ZDO chest = Chest(w.Host, new Vector3(10, 0, 10), ("Wood", 1));
            ZDO early = w.Host.SpawnItem("Wood", new Vector3(12, 0, 10), 2, carl.m_uid);
            ZDO late = w.Host.SpawnItem("Wood", new Vector3(13, 0, 10), 3, carl.m_uid);
            // The stacks belong to the client at spawn; waiting for the server to own the early
            // one means the claim has been made.
            Until(w.Host, () => early.GetOwner() == StandInHost.ServerUid);
            w.Host.ClientDestroy(carl, early.m_uid);     // picked up before the claim reached the client
            Until(w.Host, () => w.Host.Zdos.GetZDO(late.m_uid) == null);
            // The early stack, destroyed by the client before the claim reached it, is not added:
            // the chest has 1 + 3 = 4, from the late stack only.
            Assert.Equal(4, Count(chest, "Wood"));
            w.Host.ClientDestroy(carl, late.m_uid);      // picked up after the vacuum stowed it
            w.Host.Frame();
            // Destroying the late stack after it was stowed takes its 3 back out, 4 - 3 = 1, so a
            // pickup is never counted both in the chest and by the player.
            Assert.Equal(1, Count(chest, "Wood"));
            Assert.Contains(w.Host.Log, l => l.Contains("before the vacuum's claim reached it"));
        }

        [Fact]
        public void OfferAnswerAndProofMoveTheClientsStack()
        {
            using var w = TestWorld.Start(Coop);
            var alice = new AliceClient(w.Host, "Alice", new Vector3(20, 0, 10));
            // Pairing must report the cooperative vacuum feature before offers can be expected.
            Assert.True((alice.Pair().Features & Feature.VacuumCoop) != 0);
            ZDO chest = Chest(w.Host, new Vector3(10, 0, 10), ("Wood", 5));
            // Owned by the client, so the server sends an offer and leaves the stack on the ground
            // until it is answered.
            ZDO stack = w.Host.SpawnItem("Wood", new Vector3(13, 0, 10), 6, alice.Peer.m_uid);
            uint offer = WaitOffer(alice, stack);
            Assert.NotNull(w.Host.Zdos.GetZDO(stack.m_uid));
            // The released copy carries an owner revision one past the server's, as a release
            // would bump it; the data revision is unchanged.
            Assert.Equal(Status.Ok, Answer(alice, offer, stack, (ushort)(stack.OwnerRevision + 1), stack.DataRevision));
            w.Host.Run(0.5f);
            Assert.Null(w.Host.Zdos.GetZDO(stack.m_uid));
            Assert.Equal(11, Count(chest, "Wood"));
            // Toasts go out at most once a second: wait for this one.
            Until(w.Host, () => alice.Pushes(PushEvent.VacuumMoved).Count > 0);
            LinkReader moved = alice.Pushes(PushEvent.VacuumMoved).Single();
            VacuumMovedEntry entry = VacuumMovedEntry.ReadList(moved).Single();
            Assert.Equal(("$item_wood", 6), (entry.Item, (int)entry.Amount));

            // Unanswered: the offer expires and the stack is claimed and moved the ordinary way.
            ZDO late = w.Host.SpawnItem("Wood", new Vector3(13, 0, 12), 3, alice.Peer.m_uid);
            WaitOffer(alice, late);
            w.Host.Run(10f);
            Assert.Contains(w.Host.Log, l => l.Contains("no answer"));
            Assert.Null(w.Host.Zdos.GetZDO(late.m_uid));
            // The expired offer's 3 wood go in as usual: 11 + 3 = 14.
            Assert.Equal(14, Count(chest, "Wood"));
            Assert.Empty(w.Host.Errors);
        }

        [Fact]
        public void ProofAllowsWrappedOwnerRevisionsOnly()
        {
            using var w = TestWorld.Start(Coop);
            var alice = new AliceClient(w.Host, "Alice", new Vector3(20, 0, 10));
            alice.Pair();
            ZDO chest = Chest(w.Host, new Vector3(10, 0, 10), ("Wood", 1));
            ZDO stack = w.Host.SpawnItem("Wood", new Vector3(13, 0, 10), 2, alice.Peer.m_uid);
            stack.OwnerRevision = 65535;
            uint offer = WaitOffer(alice, stack);
            // The client's copy wraps to 0; an answer carrying 65535 is caught up.
            Assert.Equal(Status.Ok, Answer(alice, offer, stack, 65535, stack.DataRevision));
            w.Host.Run(0.3f);
            Assert.Null(w.Host.Zdos.GetZDO(stack.m_uid));

            // An answer ahead of the server's copy is never proven: it expires and the walk moves it.
            ZDO ahead = w.Host.SpawnItem("Wood", new Vector3(13, 0, 12), 2, alice.Peer.m_uid);
            offer = WaitOffer(alice, ahead);
            // The answer itself is accepted with Ok; the proof is what fails, so the stack is
            // still on the ground half a second later.
            Assert.Equal(Status.Ok, Answer(alice, offer, ahead, (ushort)(ahead.OwnerRevision + 10), ahead.DataRevision));
            w.Host.Run(0.5f);
            Assert.NotNull(w.Host.Zdos.GetZDO(ahead.m_uid));
            w.Host.Run(4f);
            Assert.Contains(w.Host.Log, l => l.Contains("revisions did not arrive"));
            Assert.Null(w.Host.Zdos.GetZDO(ahead.m_uid));
            // One wood, plus 2 from the proven stack, plus 2 moved by the walk after expiry, gives
            // 5.
            Assert.Equal(5, Count(chest, "Wood"));
        }

        [Fact]
        public void ChestSettingsDecideWhatGoesInAndSurviveARestart()
        {
            using var w = TestWorld.Start(Coop);
            var alice = new AliceClient(w.Host, "Alice", new Vector3(10, 0, 14));
            alice.Pair();
            var bob = new AliceClient(w.Host, "Bob", new Vector3(10, 0, 30));
            bob.Pair();
            ZDO sink = Chest(w.Host, new Vector3(10, 0, 10));
            ZDO match = Chest(w.Host, new Vector3(10, 0, 18), ("Wood", 1));
            ZDO filter = Chest(w.Host, new Vector3(14, 0, 14), ("Resin", 1));
            ZDO far = Chest(w.Host, new Vector3(10, 0, 44));
            // The first client stands 4 m from the sink and filter chests but 30 m from the far
            // chest, which is why that one is out of range.
            Assert.Equal(Status.Ok, SetPrefs(alice, sink, VacuumMode.CatchAll));
            Assert.Equal(Status.Ok, SetPrefs(alice, filter, VacuumMode.Filter, "$item_coal"));
            // A filter entry without the leading "$" of a shared name is rejected.
            Assert.Equal(Status.BadRequest, SetPrefs(alice, filter, VacuumMode.Filter, "item_coal"));
            Assert.Equal(Status.OutOfRange, SetPrefs(alice, far, VacuumMode.CatchAll));
            Assert.Equal(Status.Ok, Spaced(alice, Op.QueryContainerPrefs, x => new QueryContainerPrefsReq { Id = new ZdoRef(filter.m_uid.UserID, filter.m_uid.ID) }.Write(x), out LinkReader view));
            Assert.Equal(new[] { "$item_coal" }, ContainerPrefsView.Read(view).Prefs.Filter);
            // The second client gets one change push for each accepted setting; the two rejected
            // requests push nothing.
            Assert.Equal(2, bob.Pushes(PushEvent.ContainerPrefsChanged).Count);

            // Wood goes to the chest holding it though the sink is nearer; coal to the filter; the rest to the sink.
            ZDO wood = w.Host.SpawnItem("Wood", new Vector3(11, 0, 12), 4);
            ZDO coal = w.Host.SpawnItem("Coal", new Vector3(12, 0, 13), 3);
            ZDO stone = w.Host.SpawnItem("Stone", new Vector3(10, 0, 12), 2);
            ZDO resin = w.Host.SpawnItem("Resin", new Vector3(14, 0, 15), 2);
            w.Host.Run(4f);
            // Resin stays out of the filter chest though it already holds resin (its count stays
            // 1): a filter chest takes only listed items, and the 2 resin go to the sink.
            Assert.Equal((5, 3, 2, 2, 1), (Count(match, "Wood"), Count(filter, "Coal"), Count(sink, "Stone"), Count(sink, "Resin"), Count(filter, "Resin")));
            // The moved toast also reaches the second paired client, who dropped nothing.
            Until(w.Host, () => bob.Pushes(PushEvent.VacuumMoved).Count > 0);

            // The settings file is rewritten without old-form lines and read back after a restart.
            string file = Path.Combine(w.Root, "Wonderland.ContainerPrefs.Wonderland.dat");
            // The first restart writes the settings file; the old-form line is appended after it,
            // so the second restart has to read it.
            w.Restart();
            File.AppendAllText(file, "C 1:77 V=1 M=2 R=0.0\n");
            w.Restart();
            w.Host.Run(1f);
            Assert.Contains(w.Host.Log, l => l.Contains("old \"user:id\" form"));
            // Two settings are the sink and the filter chest; the appended line is not among them.
            Assert.Contains(w.Host.Log, l => l.Contains("loaded 2 chest setting(s) (1 sink(s))"));
            w.Restart();
            Assert.DoesNotContain("1:77", File.ReadAllText(file));
            // The third restart rewrites the file with exactly the two current settings in the "C
            // @" form.
            Assert.Equal(2, File.ReadAllLines(file).Count(l => l.StartsWith("C @")));
        }

        [Fact]
        public void NudgesAreLimited()
        {
            using var w = TestWorld.Start(Coop.Where(l => !l.StartsWith("AliceLinkVacuumRelease")).ToArray());
            var alice = new AliceClient(w.Host, "Alice", new Vector3(20, 0, 10));
            alice.Pair();
            Chest(w.Host, new Vector3(10, 0, 10), ("Stone", 1));
            // The spacing passes before the drop and the first nudge follows it with no frame between: a tick of
            // the 2 s walk inside the wait would otherwise claim the stack before the nudge.
            w.Host.Run(0.3f);
            ZDO own = w.Host.SpawnItem("Stone", new Vector3(13, 0, 10), 2, alice.Peer.m_uid);
            ZDO server = w.Host.SpawnItem("Stone", new Vector3(40, 0, 10), 2);
            ZDO distant = w.Host.SpawnItem("Stone", new Vector3(120, 0, 10), 2, alice.Peer.m_uid);
            // Returns the accepted count on Ok and the status negated otherwise, so both fit one
            // int.
            int Nudge(params ZDOID[] ids)
            {
                Status? st = alice.Request(Op.VacuumNudge, x => new VacuumNudgeReq { Ids = ids.Select(i => new ZdoRef(i.UserID, i.ID)).ToList() }.Write(x), out LinkReader r);
                return st == Status.Ok ? VacuumNudgeReply.Read(r).Accepted : -(int)st;
            }
            Assert.Equal(1, Nudge(own.m_uid));
            Assert.Equal(StandInHost.ServerUid, own.GetOwner());   // the restart claimed it at once
            w.Host.Run(0.3f);
            Assert.Equal(0, Nudge(own.m_uid));                     // the same stack within 2 s
            w.Host.Run(0.3f);
            Assert.Equal(0, Nudge(server.m_uid, distant.m_uid));   // not the peer's; too far from it
            w.Host.Run(0.3f);
            // An id not yet known on the server is still accepted and kept waiting.
            Assert.Equal(1, Nudge(new ZDOID(alice.Peer.m_uid, 999))); // not arrived yet: waits
            w.Host.Run(0.3f);
            // An empty id list is a bad request.
            Assert.Equal(-(int)Status.BadRequest, Nudge());
        }

        [Fact]
        public void AShipHoldKeepsItsSettingsWhereItSailedTo()
        {
            using var w = TestWorld.Start(Coop);
            var alice = new AliceClient(w.Host, "Alice", new Vector3(10, 0, 14));
            alice.Pair();
            ZDO karve = w.Host.Spawn("Karve", new Vector3(10, 0, 10));
            Assert.Equal(Status.Ok, SetPrefs(alice, karve, VacuumMode.CatchAll));
            w.Host.Run(16f);   // the settings are saved
            // Only the client's data moves the ship 290 m; after the restart its setting still
            // loads as a sink, so the setting follows the ship and not the place it was saved.
            ZDO sailed = StandInHost.ClientCopy(karve);
            sailed.SetPosition(new Vector3(300, 0, 10));
            w.Host.SendZdoData(alice.Peer, sailed);
            w.Restart();
            w.Host.Run(1f);
            Assert.Contains(w.Host.Log, l => l.Contains("loaded 1 chest setting(s) (1 sink(s))"));
        }

        [Fact]
        public void TheWelcomeTellsTheVacuumRadiusTheServerUses()
        {
            // The configuration asks for a 1 m radius, below the 2 m the server reports.
            using var w = TestWorld.Start(Coop.Concat(new[] { "VacuumRadius = 1" }).ToArray());
            var alice = new AliceClient(w.Host, "Alice", Vector3.zero);
            Assert.Equal(2f, alice.Pair().Params.GetF32(ParamKey.VacuumRadius, 0f));   // the vacuum reaches 2 m at least
        }
    }
}
