using HarmonyLib;
using Wonderland.Core;

namespace Wonderland.Subsystems.Security
{
    /// <summary>
    /// Map position visibility.
    ///
    /// ENFORCEMENT: sets the "m_publicRefPos" flag on every ready player peer, so each player's
    /// position is shown on the map, and refreshes the peer's m_refPos from its character ZDO.
    /// Admins are skipped when the admin bypass is configured.
    /// </summary>
    public static class MapVisibilityPatches
    {
        /// <summary>
        /// A prefix, so the flags and positions are set before UpdatePlayerList reads them.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "UpdatePlayerList")]
        public static class Patch_ZNet_UpdatePlayerList
        {
            [HarmonyPrefix]
            public static void Prefix(ZNet __instance)
            {
                // Only the server changes peer flags.
                if (!__instance.IsServer()) return;
                // A missing config entry counts as disabled.
                if (WonderlandConfig.ForcePlayerMapPosition?.Value != true) return;

                bool adminBypass = WonderlandConfig.ForcePlayerMapPositionAdminBypass?.Value ?? false;

                foreach (ZNetPeer peer in __instance.GetPeers())
                {
                    // Peers that are not ready yet are picked up on a later player-list update.
                    if (peer == null || !peer.IsReady()) continue;
                    if (adminBypass && ModEnforcement.IsAdmin(peer)) continue;

                    // Enforcement: make the position public
                    peer.m_publicRefPos = true;

                    // The public flag is already set, so a peer without a character still shows;
                    // only the position refresh is skipped.
                    if (peer.m_characterID == ZDOID.None) continue;
                    if (ZDOMan.instance == null) continue;
                    ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                    if (zdo == null || !zdo.IsValid()) continue;

                    peer.m_refPos = zdo.GetPosition();
                }
            }
        }
    }
}
