using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Wonderland.Core;
using Wonderland.Subsystems.Companion;

namespace Wonderland.Subsystems.Security
{
    /// <summary>
    /// The routed-RPC gatekeeper. ZRoutedRpc.RPC_RoutedRPC re-fires a packet under the
    /// sender id written into the packet, so a forged packet could act as if another peer
    /// had sent it. This reads the claimed sender from the raw bytes without consuming the
    /// packet, and puts the position back so the original method reads it unchanged.
    ///
    ///   Alice's own channel - handled here while the companion link is active and never
    ///     passed on to vanilla.
    ///
    ///   Every other packet - the sender must match the connection it arrived on; admins
    ///     are exempt.
    /// </summary>
    public static class RoutedRpcGate
    {
        // ============================ self-test ============================
        // The header layout, as ZRoutedRpc.RoutedRPCData.Serialize writes it:
        //     msgID(long) senderPeerID(long) targetPeerID(long)
        //     targetZDO(ZDOID) methodHash(int) parameters(ZPackage)
        // The self-test proves the offsets with the game's own code.

        private static readonly int AliceToServer = StringExtensionMethods.GetStableHashCode("ALICE_C2S");
        /// <summary>
        /// Decide intercepts both directions, so a client sending the server-to-client hash is
        /// caught too.
        /// </summary>
        private static readonly int AliceToClient = StringExtensionMethods.GetStableHashCode("ALICE_S2C");

        /// <summary>Set by the self-test; a gate that failed its check stays off.</summary>
        private static bool _peekVerified;

        public static int AliceToServerHash => AliceToServer;
        public static int AliceToClientHash => AliceToClient;

        // Per-peer log throttle: log the first one and then at most every 60 seconds;
        // count the rest so the log still shows the volume.
        private const float LogIntervalSeconds = 60f;
        /// <summary>
        /// Both maps are keyed by connection uid and emptied in OnPeerDisconnected, so they hold at
        /// most one entry per live connection.
        /// </summary>
        private static readonly Dictionary<long, float> _lastLogAt = new Dictionary<long, float>();
        private static readonly Dictionary<long, int> _dropped = new Dictionary<long, int>();

        public static void OnPeerDisconnected(ZNetPeer peer)
        {
            if (peer == null) return;
            _lastLogAt.Remove(peer.m_uid);
            _dropped.Remove(peer.m_uid);
        }

        /// <summary>The player id stored on a peer's character ZDO, or 0 if there is none.</summary>
        public static long PlayerIdOf(ZNetPeer peer)
        {
            if (peer == null || peer.m_characterID.IsNone() || ZDOMan.instance == null)
                return 0L;
            var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            return (zdo != null && zdo.IsValid()) ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
        }

        /// <summary>
        /// Returns true only when a line was actually written. The peer must be non-null because
        /// its uid is read first.
        /// </summary>
        public static bool FlagThrottled(string category, ZNetPeer peer, string detail)
        {
            long uid = peer.m_uid;
            // The count includes the current packet. Example: a packet at 0 s logs, four more
            // within 60 s are only counted, and a sixth at 70 s logs with "(5 such packets ...)".
            _dropped[uid] = (_dropped.TryGetValue(uid, out int n) ? n : 0) + 1;

            // Real time, so a changed time scale does not stretch or shrink the 60-second window.
            float now = Time.realtimeSinceStartup;
            if (_lastLogAt.TryGetValue(uid, out float last) && now - last < LogIntervalSeconds)
                return false;

            _lastLogAt[uid] = now;
            int suppressed = _dropped[uid];
            // Reset only when a report is written; packets that are not logged keep adding to the
            // count.
            _dropped[uid] = 0;

            AuditLog.Flag(category, peer.m_playerName ?? "?",
                suppressed > 1 ? $"{detail} ({suppressed} such packets since the last report)" : detail,
                PlayerIdOf(peer), peer.m_socket?.GetHostName());
            return true;
        }

        public static bool PeekVerified => _peekVerified;

        /// <summary>
        /// Builds a packet with the game's own serializer, then checks that the peek finds the same
        /// header and that the game reads it back unchanged. Any mismatch or exception returns
        /// false.
        /// </summary>
        public static bool SelfTest()
        {
            try
            {
                // An Alice packet: a byte array wrapped as the rpc's single parameter.
                var payload = new byte[] { 0xA1, 0x81, 1, 2, 3, 0x00, 0xFF, 0x80 };
                int hash = AliceToServer;

                var data = new ZRoutedRpc.RoutedRPCData
                {
                    m_msgID = 99L,
                    m_senderPeerID = 0x1122334455667788L,
                    m_targetPeerID = 4242L,
                    m_targetZDO = ZDOID.None,
                    m_methodHash = hash,
                };
                ZRpc.Serialize(new object[] { new ZPackage(payload) }, ref data.m_parameters);
                data.m_parameters.SetPos(0);
                var pkg = new ZPackage();
                data.Serialize(pkg);
                // Rewound so the peek starts at the header, as it does on a received packet.
                pkg.SetPos(0);

                // The peek must read exactly what the game wrote...
                if (!TryPeekHeader(pkg, out long peekedSender, out int peekedHash)
                    || peekedSender != 0x1122334455667788L || peekedHash != hash || pkg.GetPos() != 0)
                {
                    WonderlandDebug.LogError(
                        $"[RoutedRpcGate] SELF-TEST FAILED: header peek read sender {peekedSender:X} hash {peekedHash:X} " +
                        $"(expected {0x1122334455667788L:X} / {hash:X}), position {pkg.GetPos()}. The gate is OFF.");
                    return false;
                }

                // ...and RoutedRPCData must read it back intact.
                var reread = new ZRoutedRpc.RoutedRPCData();
                // Reads the packet the peek has just touched, proving the game can still read it
                // afterwards.
                reread.Deserialize(pkg);
                byte[] parameters = reread.m_parameters.ReadPackage().GetArray();
                if (reread.m_senderPeerID != 0x1122334455667788L || reread.m_methodHash != hash
                    || parameters.Length != payload.Length)
                {
                    WonderlandDebug.LogError("[RoutedRpcGate] SELF-TEST FAILED: the Alice framing did not round-trip through " +
                                             "RoutedRPCData. The gate is OFF.");
                    return false;
                }
                for (int i = 0; i < payload.Length; i++)
                    if (parameters[i] != payload[i])
                    {
                        WonderlandDebug.LogError("[RoutedRpcGate] SELF-TEST FAILED: the Alice framing came back changed. The gate is OFF.");
                        return false;
                    }

                WonderlandDebug.LogInfo("[RoutedRpcGate] self-test passed: header layout and the Alice framing match the game's own ZPackage code.");
                return true;
            }
            catch (Exception e)
            {
                WonderlandDebug.LogError($"[RoutedRpcGate] SELF-TEST FAILED with {e.GetType().Name}: {e.Message}. The gate is OFF.");
                return false;
            }
        }

        /// <summary>
        /// The prefix reads this flag on every packet, so the test must run before the patch sees
        /// traffic.
        /// </summary>
        public static void RunSelfTest() => _peekVerified = SelfTest();

        /// <summary>
        /// Reads the header in place and puts the position back - the packet carries on to
        /// the original method untouched.
        /// </summary>
        private static bool TryPeekHeader(ZPackage pkg, out long claimedSender, out int methodHash)
        {
            // Restored in finally on success and on failure, so even a truncated packet reaches
            // vanilla at its original position.
            int start = pkg.GetPos();
            try
            {
                pkg.ReadLong();            // msgID
                claimedSender = pkg.ReadLong();
                pkg.ReadLong();            // targetPeerID
                pkg.ReadZDOID();           // targetZDO
                methodHash = pkg.ReadInt();
                return true;
            }
            catch (Exception)
            {
                // A header that cannot be read yields 0 and 0; the caller passes such packets on
                // without a verdict.
                claimedSender = 0L;
                methodHash = 0;
                return false;
            }
            finally
            {
                pkg.SetPos(start);
            }
        }

        /// <summary>
        /// The verdict: false drops the packet, true passes it on to vanilla.
        /// </summary>
        internal static bool Decide(ZNetPeer peer, long claimed, int hash, ZPackage pkg, bool checkSender, bool alice, bool ended)
        {
            // The forgery itself: a routed packet naming a sender that is not the connection
            // it arrived on. Admins are exempt.
            if (checkSender && claimed != peer.m_uid && !ModEnforcement.IsAdmin(peer))
            {
                // The forgery check runs before the Alice branch, so a forged Alice packet is
                // dropped before CompanionLink sees it.
                FlagThrottled("RoutedSender", peer,
                    $"routed RPC 0x{hash:X8} claims sender {claimed} but arrived on connection {peer.m_uid} - dropped " +
                    "(a vanilla client always writes its own id)");
                return false;
            }

            if (hash == AliceToServer || hash == AliceToClient)
            {
                if (alice)
                {
                    try { CompanionLink.OnRoutedPacket(peer, hash, pkg); }
                    catch (Exception e)
                    { WonderlandDebug.LogWarning($"[Alice] routed packet from {peer.m_playerName} threw {e.GetType().Name}: {e.Message}"); }
                    // Alice packets are dropped even when the handler throws, so they never reach
                    // vanilla while the link is active.
                    return false;
                }

                // The link is not active but a grace period has ended: let CompanionLink
                // note the packet, and drop it if it says so.
                if (ended && CompanionLink.NoteCrossedPacket(peer))
                    return false;
            }

            // Reached when the link has ended and CompanionLink does not ask for a drop; such
            // packets go on to vanilla.
            return true;
        }

        // ============================ the patch ============================
        // The claimed sender is peeked out first and the position put back (TryPeekHeader,
        // above), then Decide gives the verdict. If the self-test failed, the prefix does
        // nothing at all.
        // ========================================================================

        [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
        public static class Patch_ZRoutedRpc_RPC_RoutedRPC_Gate
        {
            /// <summary>
            /// Static, so only the first fault in the process is logged.
            /// </summary>
            private static bool _faulted;

            /// <summary>
            /// Runs before other prefixes on RPC_RoutedRPC, such as the terrain guard's, so later
            /// prefixes only see packets the gate let through.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            [HarmonyPrefix]
            public static bool Prefix(ZRpc rpc, ZPackage pkg)
            {
                try
                {
                    return Gate(rpc, pkg);
                }
                catch (Exception e)
                {
                    if (!_faulted)
                    {
                        _faulted = true;
                        WonderlandDebug.LogError($"[RoutedRpcGate] {e.GetType().Name}: {e.Message} - passing the packet to vanilla " +
                                                 "(further faults are not logged).\n" + e.StackTrace);
                    }
                    // A fault passes the packet on rather than dropping it.
                    return true;
                }
            }

            private static bool Gate(ZRpc rpc, ZPackage pkg)
            {
                var znet = ZNet.instance;
                // Clients, a failed self-test and missing objects all fall back to vanilla
                // behaviour.
                if (!_peekVerified || znet == null || !znet.IsServer() || rpc == null || pkg == null)
                    return true;

                // The check stays on when the config entry is missing.
                bool checkSender = WonderlandConfig.RoutedSenderGuardEnabled?.Value ?? true;
                bool alice = CompanionLink.IsActive;
                bool ended = !alice && CompanionLink.AnyEndedGrace;
                // With nothing to enforce, the header is not peeked at all.
                if (!checkSender && !alice && !ended)
                    return true;

                var peer = znet.GetPeer(rpc);
                // Packets from an unknown connection or with an unreadable header are passed on.
                if (peer == null || !TryPeekHeader(pkg, out long claimed, out int hash))
                    return true;

                return Decide(peer, claimed, hash, pkg, checkSender, alice, ended);
            }
        }
    }
}
