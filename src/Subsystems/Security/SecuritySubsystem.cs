/*
 * Connects the security guards to the subsystem lifecycle. Initialize sets up mod enforcement,
 * runs the routed-RPC self-test, then applies each Harmony patch through
 * SubsystemRegistry.SafePatch, keeping only the gate patch's result, in CompanionLink.PatchReady.
 * OnWorldReady starts the item, enforcement, equipment and terrain components once a world is
 * loaded. OnUpdate ticks the per-frame guards in a fixed order, each with the same frame delta.
 * Shutdown does nothing.
 */
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using Wonderland.Core;
using Wonderland.Subsystems.Companion;

namespace Wonderland.Subsystems.Security
{
    /// <summary>
    /// Security: mod enforcement, the routed-RPC gate, map visibility and the item,
    /// equipment, vitals, position and terrain guards.
    /// </summary>
    public class SecuritySubsystem : IWonderlandSubsystem
    {
        public string Name => "Security";
        public bool IsEnabled => true;

        public void Initialize(ConfigFile config, ConfigSync configSync, Harmony harmony)
        {
            ModEnforcement.Initialize();

            // Prove the routed-RPC header parsing before anything relies on it. If the round
            // trip comes back different, the gate stays off.
            RoutedRpcGate.RunSelfTest();

            // The self-test has already set the gate's verified flag by this point; without it,
            // the patched prefix passes every packet on to vanilla.
            CompanionLink.PatchReady = SubsystemRegistry.SafePatch(harmony, typeof(RoutedRpcGate.Patch_ZRoutedRpc_RPC_RoutedRPC_Gate));

            // The remaining patches are applied one by one and their SafePatch results are not
            // kept, so one of them failing does not stop the others.
            SubsystemRegistry.SafePatch(harmony, typeof(ModEnforcementPatches.Patch_ZNet_RPC_PeerInfo));
            SubsystemRegistry.SafePatch(harmony, typeof(ModEnforcementPatches.Patch_ZRpc_HandlePackage));
            SubsystemRegistry.SafePatch(harmony, typeof(ModEnforcementPatches.Patch_ZRoutedRpc_HandleRoutedRPC));
            SubsystemRegistry.SafePatch(harmony, typeof(ModEnforcementPatches.Patch_ZNet_RPC_ServerSyncedPlayerData));
            SubsystemRegistry.SafePatch(harmony, typeof(ModEnforcementPatches.Patch_ZNet_Disconnect));
            SubsystemRegistry.SafePatch(harmony, typeof(ModEnforcementPatches.Patch_ZDOMan_CreateNewZDO));
            SubsystemRegistry.SafePatch(harmony, typeof(ModEnforcementPatches.Patch_ZDO_Deserialize));
            SubsystemRegistry.SafePatch(harmony, typeof(MapVisibilityPatches.Patch_ZNet_UpdatePlayerList));
            SubsystemRegistry.SafePatch(harmony, typeof(TerrainGuardPatches.Patch_ZDOMan_RPC_ZDOData));
            SubsystemRegistry.SafePatch(harmony, typeof(TerrainGuardPatches.Patch_ZDO_Deserialize_TerrainGuard));
            SubsystemRegistry.SafePatch(harmony, typeof(TerrainGuardPatches.Patch_ZRoutedRpc_RPC_RoutedRPC_TerrainGuard));
            SubsystemRegistry.SafePatch(harmony, typeof(TerrainGuardPatches.Patch_ZRoutedRpc_RouteRPC_TerrainGuard));
            SubsystemRegistry.SafePatch(harmony, typeof(TerrainGuardPatches.Patch_ZRoutedRpc_HandleRoutedRPC_TerrainGuard));
        }

        public void OnWorldReady()
        {
            ItemTierClassifier.OnWorldReady();
            ItemIntegritySweep.Initialize();
            ModEnforcement.OnWorldReady();
            EquipmentGuard.OnWorldReady();
            TerrainGuard.OnWorldReady();
        }

        public void OnUpdate()
        {
            // Read once so that every guard in this frame works from the same delta.
            float dt = Time.deltaTime;

            // The classifier is the only per-frame component here that takes no delta.
            ItemTierClassifier.OnUpdate();
            ItemIntegritySweep.OnUpdate(dt);

            VitalsGuard.OnUpdate(dt);

            // Position first, then the equipment check.
            PositionWatch.OnUpdate(dt);

            EquipmentGuard.OnUpdate(dt);

            TerrainGuard.OnUpdate(dt);
        }

        /// <summary>
        /// Empty: no patches are removed and no guard state is cleared here.
        /// </summary>
        public void Shutdown()
        {
        }
    }
}
