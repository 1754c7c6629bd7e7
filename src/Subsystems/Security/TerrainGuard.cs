using System.Collections.Generic;

namespace Wonderland.Subsystems.Security
{
    /// <summary>
    /// Watches the terrain compilers (the ZDOs holding a zone's terrain edits) on the server. A client
    /// packet that empties a compiler's data, or turns one into another object, is flagged
    /// against that client; other writes are counted. A DestroyZDO broadcast loses the compilers its
    /// sender does not own. Terrain operations routed to a compiler are counted per sender and dropped
    /// past <see cref="MaxOperationsPerWindow"/> in one window. The counts are logged once a window.
    /// </summary>
    public static class TerrainGuard
    {
        private const float WindowSeconds = 60f;
        private const int MaxOperationsPerWindow = 3000;

        public static int TerrainCompilerPrefabHash = "_TerrainCompiler".GetStableHashCode();

        private static ZNetPeer _packetPeer;
        private static long _routedSender;
        private static float _window;
        /// <summary>Compiler writes and routed operations in the running window, by connection uid.</summary>
        private static readonly Dictionary<long, int> _writes = new Dictionary<long, int>();
        private static readonly Dictionary<long, int> _operations = new Dictionary<long, int>();

        /// <summary>On the server once the world is ready.</summary>
        public static bool IsEnabled => ModEnforcement.Active && ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>True while a client's ZDO data packet is being applied.</summary>
        public static bool InPacket { get; private set; }

        /// <summary>The peer may be null when the connection is not known; its writes are then counted under 0.</summary>
        public static void BeginPacket(ZNetPeer peer)
        {
            _packetPeer = peer;
            InPacket = true;
        }

        public static void EndPacket()
        {
            _packetPeer = null;
            InPacket = false;
        }

        public static void OnCompilerWrite(ZDO zdo, bool wasCompiler, byte[] before, byte[] after)
        {
            long uid = _packetPeer?.m_uid ?? 0L;
            _writes[uid] = (_writes.TryGetValue(uid, out int n) ? n : 0) + 1;
            // A ZDO that becomes a compiler is a new compiler; one that stops being one loses its data.
            if (wasCompiler && zdo.m_prefab != TerrainCompilerPrefabHash)
                Flag(_packetPeer, $"turned terrain compiler {zdo.m_uid} into another object");
            else if (before != null && before.Length > 0 && (after == null || after.Length == 0))
                Flag(_packetPeer, $"wiped terrain compiler {zdo.m_uid} ({before.Length} bytes of terrain data)");
        }

        public static void BeginRoutedRpc(long senderUid) => _routedSender = senderUid;

        public static void EndRoutedRpc() => _routedSender = 0L;

        /// <summary>
        /// Takes out of a client's DestroyZDO broadcast (int count, then ZDOIDs) the terrain compilers
        /// the sender does not own, and flags them; the rest travels on unchanged.
        /// </summary>
        public static void FilterDestroy(ZRoutedRpc.RoutedRPCData data)
        {
            long sender = _routedSender;
            if (sender == 0L || sender == ZNet.GetUID() || ZDOMan.instance == null) return;
            data.m_parameters.SetPos(0);
            ZPackage list = data.m_parameters.ReadPackage();
            var keep = new List<ZDOID>();
            var removed = new List<ZDOID>();
            for (int n = list.ReadInt(); n > 0; n--)
            {
                ZDOID id = list.ReadZDOID();
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                bool guarded = zdo != null && zdo.m_prefab == TerrainCompilerPrefabHash && zdo.GetOwner() != sender;
                (guarded ? removed : keep).Add(id);
            }
            data.m_parameters.SetPos(0);
            if (removed.Count == 0) return;

            var filtered = new ZPackage();
            filtered.Write(keep.Count);
            foreach (ZDOID id in keep) filtered.Write(id);
            data.m_parameters = new ZPackage();
            ZRpc.Serialize(new object[] { filtered }, ref data.m_parameters);
            data.m_parameters.SetPos(0);
            Flag(ZNet.instance?.GetPeer(sender), $"tried to destroy terrain compiler(s) {string.Join(", ", removed)} it does not own - kept");
        }

        /// <summary>Counts the operation against its sender; false drops it once the sender is past the window's limit.</summary>
        public static bool NoteForwardedOperation(ZRoutedRpc.RoutedRPCData data)
        {
            long sender = _routedSender != 0L ? _routedSender : data.m_senderPeerID;
            int count = (_operations.TryGetValue(sender, out int n) ? n : 0) + 1;
            _operations[sender] = count;
            if (count <= MaxOperationsPerWindow) return true;
            if (count == MaxOperationsPerWindow + 1)
                Flag(ZNet.instance?.GetPeer(sender), $"sent more than {MaxOperationsPerWindow} terrain operations within {WindowSeconds:0} s - dropping the rest of the window");
            return false;
        }

        public static void OnWorldReady()
        {
            _window = 0f;
            _writes.Clear();
            _operations.Clear();
        }

        /// <summary>Logs the window's counts and starts the next window.</summary>
        public static void OnUpdate(float dt)
        {
            _window += dt;
            if (_window < WindowSeconds) return;
            _window = 0f;
            foreach (var kv in _writes)
                WonderlandDebug.LogInfo($"[TerrainGuard] {Name(kv.Key)}: {kv.Value} terrain compiler write(s) in the last {WindowSeconds:0} s.");
            foreach (var kv in _operations)
                WonderlandDebug.LogInfo($"[TerrainGuard] {Name(kv.Key)}: {kv.Value} terrain operation(s) in the last {WindowSeconds:0} s.");
            _writes.Clear();
            _operations.Clear();
        }

        private static string Name(long uid) => ZNet.instance?.GetPeer(uid)?.m_playerName ?? uid.ToString();

        private static void Flag(ZNetPeer peer, string detail) => ModEnforcement.Flag("Terrain", peer, detail);
    }
}
