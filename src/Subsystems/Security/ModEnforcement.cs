using System.Collections.Generic;

namespace Wonderland.Subsystems.Security
{
    /// <summary>
    /// The rules a client connection keeps once the world is up: one hello per connection, no other
    /// packet before it, the platform it first reported, and no server-to-client Alice message.
    /// Each breach is flagged through <see cref="AuditLog"/>.
    /// </summary>
    public static class ModEnforcement
    {
        private static readonly int PeerInfoHash = "PeerInfo".GetStableHashCode();

        /// <summary>The platform each connection first reported, by connection uid.</summary>
        private static readonly Dictionary<long, string> _platforms = new Dictionary<long, string>();

        /// <summary>Set once the world is ready; the rules apply to client traffic from then on.</summary>
        public static bool Active { get; private set; }

        public static void Initialize()
        {
            Active = false;
            _platforms.Clear();
        }

        public static void OnWorldReady()
        {
            Active = true;
            WonderlandDebug.LogInfo("[ModEnforcement] active; " + (ZNet.instance?.m_adminList.Count ?? 0) + " admin(s) on the list.");
        }

        /// <summary>True for a peer on the server's admin list.</summary>
        public static bool IsAdmin(ZNetPeer peer) =>
            peer != null && ZNet.instance != null && ZNet.instance.IsAdmin(peer.m_socket?.GetHostName());

        public static void OnPeerDisconnected(ZNetPeer peer) => _platforms.Remove(peer.m_uid);

        /// <summary>One finding about a peer (null when the peer is not known).</summary>
        internal static void Flag(string category, ZNetPeer peer, string detail) =>
            AuditLog.Flag(category, peer?.m_playerName, detail, RoutedRpcGate.PlayerIdOf(peer), peer?.m_socket?.GetHostName());

        /// <summary>False drops a second hello, which would change the connection's uid and name mid-session.</summary>
        internal static bool AllowPeerInfo(ZNetPeer peer)
        {
            if (!Active || peer == null || !peer.IsReady()) return true;
            Flag("PeerInfo", peer, "sent a second hello on its connection - dropped");
            return false;
        }

        /// <summary>False drops a packet that arrives before the connection's hello.</summary>
        internal static bool AllowPackage(ZRpc rpc, ZPackage pkg)
        {
            if (!Active || pkg == null || !rpc.IsConnected()) return true;
            ZNetPeer peer = ZNet.instance?.GetPeer(rpc);
            if (peer == null || peer.IsReady()) return true;
            int start = pkg.GetPos();
            int hash = pkg.ReadInt();
            pkg.SetPos(start);
            if (hash == PeerInfoHash) return true;
            RoutedRpcGate.FlagThrottled("BeforeHello", peer, $"sent RPC 0x{hash:X8} before its hello - dropped");
            return false;
        }

        /// <summary>
        /// The Alice channel never reaches the server's own handlers; a server-to-client message sent by a
        /// client is flagged as well. Routing to other peers is left to the gate: while the link is off it goes on.
        /// </summary>
        internal static bool AllowRoutedRpc(ZRoutedRpc.RoutedRPCData data)
        {
            if (!Active || data == null) return true;
            if (data.m_methodHash == RoutedRpcGate.AliceToClientHash && data.m_senderPeerID != ZNet.GetUID())
            {
                Flag("AliceLink", ZNet.instance?.GetPeer(data.m_senderPeerID), "sent a server-to-client Alice message (ALICE_S2C) - flagged, kept from the server's handlers");
                return false;
            }
            return data.m_methodHash != RoutedRpcGate.AliceToServerHash;
        }

        /// <summary>A platform changed after it was first reported is flagged and put back.</summary>
        internal static void OnSyncedPlayerData(ZNetPeer peer)
        {
            if (!Active || peer == null || !peer.m_serverSyncedPlayerData.TryGetValue("platform", out string platform)) return;
            if (!_platforms.TryGetValue(peer.m_uid, out string first))
            {
                _platforms[peer.m_uid] = platform;
                return;
            }
            if (platform == first) return;
            peer.m_serverSyncedPlayerData["platform"] = first;
            Flag("SyncedData", peer, $"changed its platform from {first} to {platform} - kept {first}");
        }
    }
}
