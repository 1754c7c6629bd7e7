/*
 * Hooks the game's networking so that TerrainGuard sees terrain compiler writes together with the
 * peer that sent them. The RPC_ZDOData prefix opens a packet scope for the sending peer, and its
 * finalizer closes that scope. Inside the scope, each ZDO.Deserialize is bracketed: the prefix
 * snapshots a compiler's s_TCData and the postfix reports any change. Routed RPCs get a similar
 * scope keyed by the sender's uid. RouteRPC and HandleRoutedRPC filter DestroyZDO broadcasts and
 * let TerrainGuard stop a forwarded RPC_ApplyOperation.
 */
using System;
using HarmonyLib;
using Wonderland.Core;

namespace Wonderland.Subsystems.Security
{
    /// <summary>Harmony patches feeding <see cref="TerrainGuard"/>.</summary>
    public static class TerrainGuardPatches
    {
        /// <summary>Carried from the Deserialize prefix to its postfix.</summary>
        public readonly struct DeserializeState
        {
            /// <summary>Whether the ZDO was the world's compiler before the write.</summary>
            public readonly bool WasCompiler;
            /// <summary>A compiler's s_TCData before the write.</summary>
            public readonly byte[] Before;

            public DeserializeState(bool wasCompiler, byte[] before)
            {
                WasCompiler = wasCompiler;
                Before = before;
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
        public static class Patch_ZDOMan_RPC_ZDOData
        {
            [HarmonyPrefix]
            public static void Prefix(ZRpc rpc)
            {
                if (!TerrainGuard.IsEnabled || rpc == null) return;
                // GetPeer can yield null for an unknown connection, and BeginPacket receives
                // whatever it returns.
                TerrainGuard.BeginPacket(ZNet.instance.GetPeer(rpc));
            }

            // Reset even when the game's own handler throws.
            [HarmonyFinalizer]
            public static Exception Finalizer(Exception __exception)
            {
                // A finalizer runs whether or not the handler threw, and even when the prefix
                // skipped BeginPacket. Returning __exception unchanged lets the original exception
                // propagate.
                TerrainGuard.EndPacket();
                return __exception;
            }
        }

        [HarmonyPatch(typeof(ZDO), "Deserialize", typeof(ZPackage))]
        public static class Patch_ZDO_Deserialize_TerrainGuard
        {
            [HarmonyPrefix]
            public static void Prefix(ZDO __instance, out DeserializeState __state)
            {
                // Snapshot only compiler writes inside a packet.
                if (!TerrainGuard.InPacket || __instance.m_prefab != TerrainGuard.TerrainCompilerPrefabHash)
                {
                    // The default state has WasCompiler false and Before null, which the postfix
                    // reads as "not a compiler before the write".
                    __state = default;
                    return;
                }
                // The s_TCData bytes are read before Deserialize overwrites the ZDO, so the
                // postfix can compare the old value with the new one.
                __state = new DeserializeState(true, __instance.GetByteArray(ZDOVars.s_TCData));
            }

            [HarmonyPostfix]
            public static void Postfix(ZDO __instance, DeserializeState __state)
            {
                // Outside a packet scope the prefix stored only a default state, so nothing is
                // reported.
                if (!TerrainGuard.InPacket) return;

                // A compiler is kept persistent after the write.
                bool isCompiler = __instance.m_prefab == TerrainGuard.TerrainCompilerPrefabHash;
                // A ZDO that is not a compiler either before or after the write is ignored. One
                // whose prefab changed to or from the compiler is still reported.
                if (!__state.WasCompiler && !isCompiler) return;
                if (isCompiler && !__instance.Persistent) __instance.Persistent = true;

                byte[] after = __instance.GetByteArray(ZDOVars.s_TCData);
                // The == on byte[] compares references, so a new array with equal contents still
                // counts as a change. Only the same instance, or null on both sides, is skipped.
                if (__state.WasCompiler == isCompiler && after == __state.Before) return;
                TerrainGuard.OnCompilerWrite(__instance, __state.WasCompiler, __state.Before, after);
            }
        }

        [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
        public static class Patch_ZRoutedRpc_RPC_RoutedRPC_TerrainGuard
        {
            [HarmonyPrefix]
            public static void Prefix(ZRpc rpc)
            {
                if (!TerrainGuard.IsEnabled || rpc == null) return;
                // A connection with no peer is reported as uid 0.
                TerrainGuard.BeginRoutedRpc(ZNet.instance.GetPeer(rpc)?.m_uid ?? 0L);
            }

            [HarmonyFinalizer]
            public static Exception Finalizer(Exception __exception)
            {
                // This runs even if the handler threw, so the routed-RPC scope never outlives the
                // call.
                TerrainGuard.EndRoutedRpc();
                return __exception;
            }
        }

        /// <summary>
        /// Filters DestroyZDO broadcasts with a ZDOID.None target and lets <see cref="TerrainGuard"/>
        /// decide whether a targeted RPC_ApplyOperation is routed on.
        /// </summary>
        [HarmonyPatch(typeof(ZRoutedRpc), "RouteRPC")]
        public static class Patch_ZRoutedRpc_RouteRPC_TerrainGuard
        {
            /// <summary>
            /// The hashes are computed once per class and compared with m_methodHash on every
            /// routed call.
            /// </summary>
            static readonly int ApplyOperationHash = "RPC_ApplyOperation".GetStableHashCode();
            static readonly int DestroyZdoHash = "DestroyZDO".GetStableHashCode();

            [HarmonyPrefix]
            public static bool Prefix(ZRoutedRpc.RoutedRPCData rpcData)
            {
                if (rpcData == null || !TerrainGuard.IsEnabled) return true;

                // DestroyZDO broadcast to ZDOID.None: filter it, then let it through.
                if (rpcData.m_methodHash == DestroyZdoHash && rpcData.m_targetZDO.IsNone())
                {
                    // FilterDestroy acts on the data in place, and returning true still lets the
                    // original RouteRPC run.
                    TerrainGuard.FilterDestroy(rpcData);
                    return true;
                }

                // Only an RPC_ApplyOperation with a real target reaches TerrainGuard; any other
                // method, or an untargeted ApplyOperation, is routed normally.
                if (rpcData.m_methodHash != ApplyOperationHash || rpcData.m_targetZDO.IsNone())
                    return true;
                // A false return from a Harmony prefix skips RouteRPC, so the operation is not
                // forwarded.
                return TerrainGuard.NoteForwardedOperation(rpcData);
            }
        }

        /// <summary>Filters a DestroyZDO with a ZDOID.None target before it is handled.</summary>
        [HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC")]
        public static class Patch_ZRoutedRpc_HandleRoutedRPC_TerrainGuard
        {
            static readonly int DestroyZdoHash = "DestroyZDO".GetStableHashCode();

            [HarmonyPrefix]
            public static void Prefix(ZRoutedRpc.RoutedRPCData data)
            {
                // All of these must hold for filtering: the guard is on, the method is DestroyZDO,
                // and the target is ZDOID.None.
                if (data == null || data.m_methodHash != DestroyZdoHash || !data.m_targetZDO.IsNone()
                    || !TerrainGuard.IsEnabled)
                    return;
                TerrainGuard.FilterDestroy(data);
            }
        }
    }
}
