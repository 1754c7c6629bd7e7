namespace Wonderland.Subsystems.Security
{
    // TODO(issue 8)
    public static class ModEnforcement
    {
        public static void Initialize() { }
        public static void OnWorldReady() { }
        /// <summary>True for a peer on the server's admin list.</summary>
        public static bool IsAdmin(ZNetPeer peer) =>
            peer != null && ZNet.instance != null && ZNet.instance.IsAdmin(peer.m_socket?.GetHostName());
    }
}
