/*
 * Tests server-side security checks. Each is driven by a simulated client through StandInHost and
 * judged by lines the host logs under "[Audit] category:". Audit collects the lines for one
 * category, and EditCharacter sends a client copy of the player's character ZDO with an edit
 * applied. The checks cover forced map positions, terrain compiler wipes and destroys, a cap on
 * terrain operations, item stack limits, equipment, vitals, position jumps and handshake rules.
 * Most tests send an acceptable change and assert no audit line, then send a breach and assert
 * exactly one.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace Wonderland.Tests
{
    public class SecurityTests
    {
        /// <summary>
        /// The colon after the category stops a category from matching another one that merely
        /// starts with the same text.
        /// </summary>
        private static List<string> Audit(TestWorld w, string category) =>
            w.Host.Log.Where(l => l.Contains("[Audit] " + category + ":")).ToList();

        /// <summary>A client's edit of its own character ZDO, sent as ZDO data.</summary>
        private static void EditCharacter(StandInHost host, ZNetPeer peer, System.Action<ZDO> edit)
        {
            ZDO copy = StandInHost.ClientCopy(host.Character(peer));
            edit(copy);
            host.SendZdoData(peer, copy);
        }

        [Fact]
        public void PlayerListUpdateForcesMapPositionExceptForBypassedAdmins()
        {
            using var w = TestWorld.Start("[10 - Security]", "ForcePlayerMapPosition = true", "ForcePlayerMapPositionAdminBypass = true");
            // Bob's host name is put on the admin list, so with the bypass on he keeps his own map
            // setting.
            w.Host.Net.m_adminList.Add("admin-host");
            ZNetPeer alice = w.Host.Connect("alice", new Vector3(10, 0, 10));
            ZNetPeer bob = w.Host.Connect("bob", new Vector3(20, 0, 20), hostName: "admin-host");
            w.Host.Character(alice).SetPosition(new Vector3(40, 0, 40));
            w.Host.Character(bob).SetPosition(new Vector3(45, 0, 45));

            // Just over one second gives the player list one update.
            w.Host.Run(1.1f);

            // Alice is forced public, and her reference position follows her character to
            // (40,0,40). Bob stays private and keeps his connect position, not his character's.
            Assert.True(alice.m_publicRefPos);
            Assert.Equal(new Vector3(40, 0, 40), alice.m_refPos);
            Assert.False(bob.m_publicRefPos);
            Assert.Equal(new Vector3(20, 0, 20), bob.m_refPos);
            Assert.Contains(w.Host.Net.m_players, p => p.m_name == "alice" && p.m_publicPosition && p.m_position == new Vector3(40, 0, 40));
        }

        [Fact]
        public void TerrainCompilerWipeIsFlaggedAgainstTheClient()
        {
            using var w = TestWorld.Start();
            ZNetPeer bob = w.Host.Connect("bob", new Vector3(5, 0, 5));
            ZDO compiler = w.Host.Spawn("_TerrainCompiler", new Vector3(0, 0, 0));
            // The server's copy starts with three bytes of data.
            compiler.Set(ZDOVars.s_TCData, new byte[] { 1, 2, 3 });

            ZDO changed = StandInHost.ClientCopy(compiler);
            changed.Set(ZDOVars.s_TCData, new byte[] { 4, 5, 6, 7 });
            // Replacing the data with other non-empty bytes is a normal edit and raises no audit.
            w.Host.SendZdoData(bob, changed);
            Assert.Empty(Audit(w, "Terrain"));

            ZDO wiped = StandInHost.ClientCopy(compiler);
            // An empty byte array counts as a wipe and is flagged once, with the client's name and
            // the compiler uid.
            wiped.Set(ZDOVars.s_TCData, new byte[0]);
            w.Host.SendZdoData(bob, wiped);
            string line = Assert.Single(Audit(w, "Terrain"));
            Assert.Contains("bob", line);
            Assert.Contains("wiped terrain compiler " + compiler.m_uid, line);
        }

        [Fact]
        public void DestroyBroadcastKeepsForeignCompilersAndOperationsAreCappedPerWindow()
        {
            using var w = TestWorld.Start();
            ZNetPeer alice = w.Host.Connect("alice", new Vector3(5, 0, 5));
            ZNetPeer bob = w.Host.Connect("bob", new Vector3(6, 0, 6));
            ZDO foreign = w.Host.Spawn("_TerrainCompiler", new Vector3(0, 0, 0));
            // own is created by Bob and placed away from the other compiler, so it is his to
            // destroy.
            ZDO own = w.Host.NewClientZdo(bob, "_TerrainCompiler", new Vector3(70, 0, 0));
            w.Host.SendZdoData(bob, own);

            // A single destroy names both compilers. The server keeps the foreign one, removes
            // Bob's own, and logs the uid it refused.
            w.Host.ClientDestroy(bob, foreign.m_uid, own.m_uid);
            Assert.NotNull(w.Host.Zdos.GetZDO(foreign.m_uid));
            Assert.Null(w.Host.Zdos.GetZDO(own.m_uid));
            Assert.Contains("destroy terrain compiler(s) " + foreign.m_uid, Assert.Single(Audit(w, "Terrain")));

            // Bob routes 3001 operations at the foreign compiler. Only 3000 reach Alice, and one
            // audit line names Bob for going over the cap.
            for (int i = 0; i < 3001; i++)
                w.Host.SendRouted(bob, StandInHost.MakeRouted(bob.m_uid, ZRoutedRpc.Everybody, "RPC_ApplyOperation", new object[] { i }, foreign.m_uid));
            // Routed calls are identified by the stable hash of the method name, so the count
            // filters on that hash.
            int hash = "RPC_ApplyOperation".GetStableHashCode();
            Assert.Equal(3000, w.Host.RoutedReceived(alice).Count(d => d.m_methodHash == hash));
            Assert.Contains(Audit(w, "Terrain"), l => l.Contains("bob") && l.Contains("more than 3000 terrain operations"));
        }

        [Fact]
        public void ItemSweepFlagsStacksAboveTheItemLimit()
        {
            using var w = TestWorld.Start();
            ZNetPeer bob = w.Host.Connect("bob", new Vector3(5, 0, 5));
            ZDO fair = w.Host.NewClientZdo(bob, "Wood", new Vector3(6, 0, 6));
            // A stack of 50 wood is within the limit and raises nothing.
            fair.Set(ZDOVars.s_stack, 50);
            w.Host.SendZdoData(bob, fair);
            w.Host.Run(1.1f);
            Assert.Empty(Audit(w, "ItemIntegrity"));

            ZDO forged = w.Host.NewClientZdo(bob, "Wood", new Vector3(6, 0, 6));
            // A stack of 999 wood is flagged with Bob's name. A server-spawned bronze sword stack
            // of 3 is flagged as well, so the sweep checks stacks that did not come from clients
            // too.
            forged.Set(ZDOVars.s_stack, 999);
            w.Host.SendZdoData(bob, forged);
            w.Host.SpawnItem("SwordBronze", new Vector3(7, 0, 7), 3);
            w.Host.Run(1.1f);
            List<string> lines = Audit(w, "ItemIntegrity");
            Assert.Equal(2, lines.Count);
            Assert.Contains(lines, l => l.Contains("bob") && l.Contains("$item_wood") && l.Contains("999"));
            Assert.Contains(lines, l => l.Contains("$item_sword_bronze") && l.Contains("stack of 3"));
        }

        [Fact]
        public void EquipmentGuardFlagsAnUnknownEquippedItemOnce()
        {
            using var w = TestWorld.Start();
            ZNetPeer bob = w.Host.Connect("bob", new Vector3(5, 0, 5));
            EditCharacter(w.Host, bob, z => z.Set(ZDOVars.s_rightItem, "SwordBronze"));
            // A known item in the right hand raises nothing.
            w.Host.Run(2.1f);
            Assert.Empty(Audit(w, "Equipment"));

            EditCharacter(w.Host, bob, z => z.Set(ZDOVars.s_rightItem, "SwordOfAllPower"));
            // An unknown item is flagged only once, even over several seconds of checks.
            w.Host.Run(3.1f);
            Assert.Contains("SwordOfAllPower", Assert.Single(Audit(w, "Equipment")));
        }

        [Fact]
        public void EquipmentGuardFlagsAnUnknownItemInBothHandsOnce()
        {
            using var w = TestWorld.Start();
            ZNetPeer bob = w.Host.Connect("bob", new Vector3(5, 0, 5));
            // The same unknown item in both hands still gives a single line.
            EditCharacter(w.Host, bob, z => { z.Set(ZDOVars.s_rightItem, "KnifeOfAllPower"); z.Set(ZDOVars.s_leftItem, "KnifeOfAllPower"); });
            w.Host.Run(2.1f);
            Assert.Contains("KnifeOfAllPower", Assert.Single(Audit(w, "Equipment")));
        }

        [Fact]
        public void VitalsGuardFlagsHealthAboveItsMaximum()
        {
            using var w = TestWorld.Start();
            ZNetPeer bob = w.Host.Connect("bob", new Vector3(5, 0, 5));
            // The vitals start consistent: health equal to its maximum and stamina below its own
            // maximum.
            EditCharacter(w.Host, bob, z => { z.Set(ZDOVars.s_maxHealth, 100f); z.Set(ZDOVars.s_health, 100f); z.Set(ZDOVars.s_maxStamina, 50f); z.Set(ZDOVars.s_stamina, 20f); });
            w.Host.Run(1.1f);
            Assert.Empty(Audit(w, "Vitals"));

            // Only health changes here, and the maximum stays at 100 from the earlier edit.
            EditCharacter(w.Host, bob, z => z.Set(ZDOVars.s_health, 5000f));
            w.Host.Run(3.1f);
            Assert.Contains("health 5000 is above its maximum of 100", Assert.Single(Audit(w, "Vitals")));
        }

        [Fact]
        public void PositionWatchFlagsAJumpButNotAWalk()
        {
            using var w = TestWorld.Start();
            ZNetPeer bob = w.Host.Connect("bob", new Vector3(5, 0, 5));
            // This first run lets the watch record Bob's starting position before he moves.
            w.Host.Run(1.1f);
            // A 10 m move within about a second counts as a walk.
            w.Host.MoveCharacter(bob, new Vector3(15, 0, 5));
            w.Host.Run(1.1f);
            Assert.Empty(Audit(w, "Position"));

            // A step of nearly 2000 m is treated as a jump and flagged once.
            w.Host.MoveCharacter(bob, new Vector3(2000, 0, 5));
            w.Host.Run(1.1f);
            Assert.Contains("bob", Assert.Single(Audit(w, "Position")));
        }

        [Fact]
        public void ConnectionRulesDropAndFlagBreaches()
        {
            using var w = TestWorld.Start();
            ZNetPeer bob = w.Host.Connect("bob", new Vector3(5, 0, 5));

            // A second hello would rename the connection.
            var hello = new ZPackage();
            // A second PeerInfo hello carries a new uid and a new name. The name stays bob, and
            // one PeerInfo audit line is logged.
            hello.Write(4242L); hello.Write(StandInHost.ClientVersion); hello.Write("mallory"); hello.Write(Vector3.zero);
            w.Host.ClientSend(bob, "PeerInfo", hello);
            Assert.Equal("bob", bob.m_playerName);
            Assert.Single(Audit(w, "PeerInfo"));

            // The platform stays the one first reported.
            var synced = new ZPackage();
            // One synced entry sets the platform to a new value. The stored value stays PC, and
            // the audit records the attempted change.
            synced.Write(1); synced.Write("platform"); synced.Write("Xbox");
            w.Host.ClientSend(bob, "ServerSyncedPlayerData", synced);
            Assert.Equal("PC", bob.m_serverSyncedPlayerData["platform"]);
            Assert.Contains("from PC to Xbox", Assert.Single(Audit(w, "SyncedData")));

            // Only the server writes the server-to-client Alice channel.
            w.Host.SendRouted(bob, StandInHost.ServerUid, "ALICE_S2C", new ZPackage(new byte[] { 1, 2 }));
            Assert.Contains("bob", Assert.Single(Audit(w, "AliceLink")));

            // Nothing but the hello before the hello.
            var quiet = new ZNetPeer(new StandInSocket("quiet-host"));
            w.Host.Net.OnNewConnection(quiet);
            w.Host.ClientSend(quiet, "ServerSyncedPlayerData", synced);
            Assert.Empty(quiet.m_serverSyncedPlayerData);
            Assert.Contains("quiet-host", Assert.Single(Audit(w, "BeforeHello")));
        }
    }
}
