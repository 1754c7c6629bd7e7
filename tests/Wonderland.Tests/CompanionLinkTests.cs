/*
 * Exercises the companion link end to end against a test host, with no real network. Each test
 * starts its own world from config lines and disposes it through `using`. `AliceClient` peers pair
 * and send requests, and the tests advance time with `Frame` or `Run` before reading the replies,
 * adverts, pushes and welcomes the host routed back. The helpers below count host log audit lines
 * and delivered chat RPCs. Config values are changed mid-test and must show up within the next
 * frames or seconds. `CompanionLink.PairedCount` is static state shared with the subsystem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AliceLink;
using UnityEngine;
using Wonderland.Core;
using Wonderland.Subsystems.Companion;
using Xunit;

namespace Wonderland.Tests
{
    public class CompanionLinkTests
    {
        /// <summary>
        /// Config lines in section-and-key form, handed to `TestWorld.Start`, that switch the link
        /// and its container support on.
        /// </summary>
        private static readonly string[] Link = { "[20 - Alice Link]", "AliceLinkEnabled = true", "AliceLinkContainers = true" };

        /// <summary>
        /// Counts host log lines that carry the audit tag and also contain `what`. With the default
        /// empty `what`, every audit line matches, because every string contains the empty string.
        /// </summary>
        private static int Audits(TestWorld w, string what = "") => w.Host.Log.Count(l => l.Contains("[Audit]") && l.Contains(what));

        /// <summary>
        /// Counts routed RPCs delivered to `to` whose method hash is that of "ChatMessage", so a
        /// chat the gate dropped leaves the count unchanged.
        /// </summary>
        private static int Chats(TestWorld w, ZNetPeer to) =>
            w.Host.RoutedReceived(to).Count(d => d.m_methodHash == "ChatMessage".GetStableHashCode());

        /// <summary>
        /// Each reply starts with a 32-bit field followed by a status byte; the field is read and
        /// discarded so that only the status is collected.
        /// </summary>
        private static List<Status> Statuses(AliceClient c) =>
            c.Messages(MsgKind.Reply).Select(r => { r.U32(); return (Status)r.U8(); }).ToList();

        [Fact]
        public void PairsThroughTheStart()
        {
            using var w = TestWorld.Start(Link);
            var ann = new AliceClient(w.Host, "Ann", Vector3.zero);
            var console = new AliceClient(w.Host, "Cy", Vector3.zero, "Xbox");
            // Baseline for the advert timings: each advert is recorded as seconds since this
            // connect time.
            float connected = Time.time;
            var adverts = new List<float>();
            // Compares the advert count before and after each frame, so every new advert is
            // stamped with the time of the frame that delivered it.
            for (int i = 0; i < 800; i++)
            {
                int n = ann.Messages(MsgKind.Advertise).Count;
                w.Host.Frame();
                if (ann.Messages(MsgKind.Advertise).Count > n) adverts.Add(Time.time - connected);
            }
            Assert.InRange(adverts[0], 3f, 4.1f);   // sessions come from a once-a-second scan
            // Later adverts, rounded to whole seconds after the first one, must fall at 10 and 20,
            // which pins the repeat interval.
            Assert.Equal(new[] { 10, 20 }, adverts.Skip(1).Select(t => (int)Math.Round(t - adverts[0])));
            // The client created with a platform string gets no traffic at all, not even adverts.
            Assert.Empty(console.Received());
            AdvertiseMsg ad = AdvertiseMsg.Read(ann.Messages(MsgKind.Advertise)[0]);
            Assert.Equal("1.12.4", ad.ServerVersion);

            // Before pairing, a request gets no reply of any kind, so `Request` yields null rather
            // than a status.
            Assert.Null(ann.Request(Op.OpenContainer, x => x.Ref(default), out _));

            WelcomeMsg welcome = ann.Pair();
            Assert.Equal((1, Feature.ReliableOpen, 8f), (welcome.Proto, welcome.Features, welcome.Params.GetF32(ParamKey.OpenRange, 0f)));
            // An unknown op number is answered BadRequest, while a known op whose feature this
            // config leaves off is answered Disabled.
            Assert.Equal(Status.BadRequest, ann.Request((Op)99, null, out _));
            Assert.Equal(Status.Disabled, ann.Request(Op.QueryStations, null, out _));
        }

        [Fact]
        public void NoCommonProtocolGetsAnEmptyWelcomeAndNoMoreAdverts()
        {
            using var w = TestWorld.Start(Link);
            var ann = new AliceClient(w.Host, "Ann", Vector3.zero);
            var bob = new AliceClient(w.Host, "Bob", Vector3.zero);
            // Asking for protocols 2 to 3 has no overlap with the server's protocol 1, so the
            // welcome is all zeros and this client is never counted as paired.
            WelcomeMsg refused = ann.Pair(protoMin: 2, protoMax: 3);
            Assert.Equal((0, Feature.None, 0), (refused.Proto, refused.Features, refused.Params.Count));
            Assert.Equal(1, bob.Pair(protoMin: 0, protoMax: 5).Proto);
            // 30 seconds would bring further adverts at 10-second spacing, but the refused client
            // still holds only the one it had.
            w.Host.Run(30f);
            Assert.Single(ann.Messages(MsgKind.Advertise));
            Assert.Equal(1, CompanionLink.PairedCount);
        }

        [Fact]
        public void RateLimitAndPerOpSpacing()
        {
            using var w = TestWorld.Start(Link);
            var ann = new AliceClient(w.Host, "Ann", Vector3.zero);
            ann.Pair();
            // A default ref is always a bad target, so BadRequest shows the open was accepted and
            // processed, while RateLimited shows it was throttled before that.
            Status? Open() => ann.Request(Op.OpenContainer, x => x.Ref(default), out _);
            Assert.Equal(Status.BadRequest, Open());
            Assert.Equal(Status.RateLimited, Open());
            // 0.3 s after the accepted open is still inside the per-op spacing; after a further
            // 0.1 s (0.4 s in all) the next open passes.
            w.Host.Run(0.3f);
            Assert.Equal(Status.RateLimited, Open());
            w.Host.Run(0.1f);
            Assert.Equal(Status.BadRequest, Open());   // the window runs from the last accepted one

            // The 2 s pause lets the earlier limits lapse, and clearing the inbox keeps old
            // replies out of the count.
            w.Host.Run(2f);
            w.Host.ClearInbox(ann.Peer);
            for (uint i = 0; i < 50; i++) ann.Send(LinkEnvelope.EncodeRequest(100 + i, (Op)99));
            w.Host.Frame();
            List<Status> replies = Statuses(ann);
            // Of 50 requests sent in one frame, 40 are answered BadRequest, one gets a single
            // RateLimited reply, and the other 9 get no reply at all.
            Assert.Equal((40, 1, 41), (replies.Count(s => s == Status.BadRequest), replies.Count(s => s == Status.RateLimited), replies.Count));
            // The whole burst leaves exactly one audit line naming the client.
            Assert.Equal(1, Audits(w, "AliceLink: Ann"));
        }

        [Fact]
        public void SettingsArePushedAndSwitchingOffUnpairs()
        {
            using var w = TestWorld.Start(Link);
            var ann = new AliceClient(w.Host, "Ann", Vector3.zero);
            ann.Pair();
            w.Host.ClearInbox(ann.Peer);
            // A changed open range reaches the paired client within 2.5 s as one SettingsChanged
            // push carrying the new value, with no fresh welcome.
            WonderlandConfig.AliceLinkOpenRange.Value = 15f;
            w.Host.Run(2.5f);
            LinkReader push = Assert.Single(ann.Pushes(PushEvent.SettingsChanged));
            Assert.Equal(15f, ParamBag.Read(push).GetF32(ParamKey.OpenRange, 0f));
            Assert.Empty(ann.Messages(MsgKind.Welcome));

            w.Host.ClearInbox(ann.Peer);
            // Switching the link off sends an all-zero welcome in the same frame, which unpairs
            // the client.
            WonderlandConfig.AliceLinkEnabled.Value = false;
            w.Host.Frame();
            WelcomeMsg bye = WelcomeMsg.Read(Assert.Single(ann.Messages(MsgKind.Welcome)));
            Assert.Equal((0, Feature.None, 0), (bye.Proto, bye.Features, bye.Params.Count));
            // A request sent after that welcome gets no reply (only the welcome is in the inbox)
            // and raises no audit line; it is only logged by name.
            ann.Send(LinkEnvelope.EncodeRequest(9, Op.OpenContainer, x => x.Ref(default)));
            w.Host.Frame();
            Assert.Single(ann.Received());
            Assert.Equal(0, Audits(w));
            Assert.Contains(w.Host.Log, l => l.Contains("Ann: a link packet that was already on the wire"));
        }

        [Fact]
        public void WelcomeCarriesContainerSpecsWhenRowsAreOn()
        {
            // Adds the container rows section with a multiplier and one excluded prefab to the
            // base link config.
            using var w = TestWorld.Start(Link.Concat(new[] { "[31 - Container Rows]", "ContainerRowsEnabled = true",
                "ContainerRowsMultiplier = 3", "ContainerRowsExcludedContainers = piece_chest_private" }).ToArray());
            var ann = new AliceClient(w.Host, "Ann", Vector3.zero);
            WelcomeMsg welcome = ann.Pair();
            Assert.Equal(Feature.ReliableOpen | Feature.ContainerRows, welcome.Features);
            // The welcome lists a width and height per container prefab; the excluded private
            // chest is absent from the expected set.
            var specs = welcome.Params.GetSpecs().ToDictionary(s => s.Prefab, s => (s.Width, s.Height));
            Assert.Equal(new Dictionary<string, (byte, byte)>
            {
                ["piece_chest_wood"] = (5, 6), ["piece_chest"] = (6, 12), ["piece_chest_blackmetal"] = (8, 12), ["Karve"] = (2, 6),
            }, specs);

            w.Host.ClearInbox(ann.Peer);
            // Turning rows off re-sends a welcome within 2.5 s, without the ContainerRows flag and
            // without the specs parameter.
            WonderlandConfig.ContainerRowsEnabled.Value = false;
            w.Host.Run(2.5f);
            WelcomeMsg off = WelcomeMsg.Read(Assert.Single(ann.Messages(MsgKind.Welcome)));
            Assert.Equal(Feature.ReliableOpen, off.Features);
            Assert.False(off.Params.Has(ParamKey.ContainerSpecs));
        }

        [Fact]
        public void AWardHighAboveAChestStillGuardsIt()
        {
            using var w = TestWorld.Start(Link);
            // The client stands 2 m from the chest at the origin, well inside the open range.
            var ann = new AliceClient(w.Host, "Ann", new Vector3(2, 0, 0));
            ann.Pair();
            ZDO chest = w.Host.Spawn("piece_chest_wood", Vector3.zero);
            ZDO ward = w.Host.Spawn("guard_stone", new Vector3(10, 40, 0));   // 10 m away across, on a cliff
            ward.Set(ZDOVars.s_enabled, true);
            ward.Set(ZDOVars.s_creator, 42L);
            // The ward is about 41 m from the chest in a straight line (10 across, 40 up), yet the
            // open is Denied, so the height gap does not take the chest out of the ward's cover.
            Assert.Equal(Status.Denied, ann.Request(Op.OpenContainer, x => x.Ref(new ZdoRef(chest.m_uid.UserID, chest.m_uid.ID)), out _));
        }

        [Fact]
        public void GateDropsForgedSendersExemptsAdminsRoutesAliceAndForgetsLeavers()
        {
            using var w = TestWorld.Start(Link);
            var ann = new AliceClient(w.Host, "Ann", Vector3.zero);
            var bob = new AliceClient(w.Host, "Bob", Vector3.zero);
            // Cy connects as a plain peer and is never paired; its uid serves as the forged
            // sender.
            ZNetPeer cy = w.Host.Connect("Cy", Vector3.zero);
            Assert.Equal(1, ann.Pair().Proto);

            // Ann sends a chat that claims Cy as its sender: it is not delivered to Bob, and one
            // audit line names Ann.
            w.Host.SendRoutedForged(ann.Peer, cy.m_uid, bob.Peer.m_uid, "ChatMessage", "hi");
            Assert.Equal(0, Chats(w, bob.Peer));
            Assert.Equal(1, Audits(w, "RoutedSender: Ann"));
            // Once Ann's host name is on the admin list, the same forged chat is delivered.
            w.Host.Net.m_adminList.Add(ann.Peer.m_socket.GetHostName());
            w.Host.SendRoutedForged(ann.Peer, cy.m_uid, bob.Peer.m_uid, "ChatMessage", "hi");
            Assert.Equal(1, Chats(w, bob.Peer));

            // A link request routed to Bob is handled by the server as Ann's own request (she gets
            // the BadRequest reply) and is never forwarded to Bob.
            w.Host.SendRouted(ann.Peer, bob.Peer.m_uid, "ALICE_C2S", new ZPackage(LinkEnvelope.EncodeRequest(77, (Op)99)));
            Assert.Contains(Status.BadRequest, Statuses(ann));
            Assert.Empty(w.Host.Inbox(bob.Peer, "ALICE_C2S"));

            int annInbox = ann.Received().Count;
            // A server-to-client link message sent by a client is not delivered, and it is audited
            // once under the sender's name.
            w.Host.SendRouted(bob.Peer, ann.Peer.m_uid, "ALICE_S2C", new ZPackage(LinkEnvelope.EncodePush(PushEvent.SettingsChanged)));
            Assert.Equal(annInbox, ann.Received().Count);
            Assert.Equal(1, Audits(w, "AliceLink: Bob"));

            // Leaving ends the session and the gate's throttle: Bob back is reported at once.
            w.Host.Disconnect(ann.Peer);
            w.Host.Disconnect(bob.Peer);
            // Both disconnects end their sessions, so the paired count falls back to zero.
            Assert.Equal(0, CompanionLink.PairedCount);
            // Bob reconnects with the same uid, so the audit he earns next shows that his earlier
            // throttling was cleared.
            ZNetPeer back = w.Host.Connect("Bob", Vector3.zero, uid: bob.Peer.m_uid);
            w.Host.SendRoutedForged(back, cy.m_uid, ZRoutedRpc.Everybody, "ChatMessage", "hi");
            Assert.Equal(1, Audits(w, "RoutedSender: Bob"));
        }
    }
}
