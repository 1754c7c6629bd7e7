using HarmonyLib;
using Wonderland.Subsystems.Companion;

namespace Wonderland.Subsystems.Security
{
    // TODO(issue 8)
    public static class ModEnforcementPatches
    {
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        public static class Patch_ZNet_RPC_PeerInfo { }
        [HarmonyPatch(typeof(ZRpc), "HandlePackage")]
        public static class Patch_ZRpc_HandlePackage { }
        [HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC")]
        public static class Patch_ZRoutedRpc_HandleRoutedRPC { }
        [HarmonyPatch(typeof(ZNet), "RPC_ServerSyncedPlayerData")]
        public static class Patch_ZNet_RPC_ServerSyncedPlayerData { }
        /// <summary>A peer leaving the server ends its link session and its gate state.</summary>
        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        public static class Patch_ZNet_Disconnect
        {
            [HarmonyPrefix]
            public static void Prefix(ZNetPeer peer)
            {
                if (peer == null) return;
                CompanionLink.OnPeerDisconnected(peer);
                RoutedRpcGate.OnPeerDisconnected(peer);
            }
        }
        [HarmonyPatch(typeof(ZDOMan), "CreateNewZDO")]
        public static class Patch_ZDOMan_CreateNewZDO { }
        [HarmonyPatch(typeof(ZDO), "Deserialize")]
        public static class Patch_ZDO_Deserialize { }
    }
}
