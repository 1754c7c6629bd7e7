namespace Wonderland.Subsystems.Security
{
    // TODO(issue 8)
    public static class TerrainGuard
    {
        public static bool IsEnabled => false;
        public static bool InPacket { get; private set; }
        public static int TerrainCompilerPrefabHash = "_TerrainCompiler".GetStableHashCode();
        public static void BeginPacket(ZNetPeer peer) { }
        public static void EndPacket() { }
        public static void OnCompilerWrite(ZDO zdo, bool wasCompiler, byte[] before, byte[] after) { }
        public static void BeginRoutedRpc(long senderUid) { }
        public static void EndRoutedRpc() { }
        public static void FilterDestroy(ZRoutedRpc.RoutedRPCData data) { }
        public static bool NoteForwardedOperation(ZRoutedRpc.RoutedRPCData data) => true;
        public static void OnWorldReady() { }
        public static void OnUpdate(float dt) { }
    }
}
