namespace Wonderland.Core.Data
{
    public static class PeerPlatform
    {
        /// <summary>The platform the peer reported in its synced player data; "PC" when it reported none.</summary>
        public static string Label(ZNetPeer peer)
        {
            if (peer?.m_serverSyncedPlayerData == null || !peer.m_serverSyncedPlayerData.TryGetValue("platform", out string label)
                || string.IsNullOrEmpty(label)) return "PC";
            return label;
        }
    }
}
