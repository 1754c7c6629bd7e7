using HarmonyLib;
using Wonderland.Subsystems.Companion;

namespace Wonderland.Subsystems.Security
{
    /// <summary>Harmony patches feeding <see cref="ModEnforcement"/> and the item sweep with what a client sends.</summary>
    public static class ModEnforcementPatches
    {
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        public static class Patch_ZNet_RPC_PeerInfo
        {
            [HarmonyPrefix]
            public static bool Prefix(ZNet __instance, ZRpc rpc) => ModEnforcement.AllowPeerInfo(__instance.GetPeer(rpc));
        }

        [HarmonyPatch(typeof(ZRpc), "HandlePackage")]
        public static class Patch_ZRpc_HandlePackage
        {
            [HarmonyPrefix]
            public static bool Prefix(ZRpc __instance, ZPackage pkg) => ModEnforcement.AllowPackage(__instance, pkg);
        }

        [HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC")]
        public static class Patch_ZRoutedRpc_HandleRoutedRPC
        {
            [HarmonyPrefix]
            public static bool Prefix(ZRoutedRpc.RoutedRPCData data) => ModEnforcement.AllowRoutedRpc(data);
        }

        /// <summary>A postfix, so the check sees the data as the game stored it.</summary>
        [HarmonyPatch(typeof(ZNet), "RPC_ServerSyncedPlayerData")]
        public static class Patch_ZNet_RPC_ServerSyncedPlayerData
        {
            [HarmonyPostfix]
            public static void Postfix(ZNet __instance, ZRpc rpc) => ModEnforcement.OnSyncedPlayerData(__instance.GetPeer(rpc));
        }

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
                ModEnforcement.OnPeerDisconnected(peer);
            }
        }

        /// <summary>A new ZDO is checked by the next item sweep, once its fields are set.</summary>
        [HarmonyPatch(typeof(ZDOMan), "CreateNewZDO")]
        public static class Patch_ZDOMan_CreateNewZDO
        {
            [HarmonyPostfix]
            public static void Postfix(ZDO __result) => ItemIntegritySweep.Note(__result);
        }

        /// <summary>A ZDO written from a client's data is checked by the next item sweep.</summary>
        [HarmonyPatch(typeof(ZDO), "Deserialize")]
        public static class Patch_ZDO_Deserialize
        {
            [HarmonyPostfix]
            public static void Postfix(ZDO __instance) => ItemIntegritySweep.Note(__instance);
        }
    }
}
