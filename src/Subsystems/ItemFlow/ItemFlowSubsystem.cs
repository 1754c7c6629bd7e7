/*
 * Hooks the item-flow engines into the host's lifecycle. Initialize applies the Harmony patches,
 * OnWorldReady sets up each engine once a world exists, OnUpdate ticks them every frame with
 * Time.deltaTime, and Shutdown flushes SupplySwitch and ContainerPrefs. A prefix on ZDOMan's
 * destroy RPC hands each incoming batch to VacuumEngine and ClaimEcho before the game applies it.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using Wonderland.Core;
using Wonderland.Core.Data;

namespace Wonderland.Subsystems.ItemFlow
{
    public class ItemFlowSubsystem : IWonderlandSubsystem
    {
        public string Name => "ItemFlow";
        public bool IsEnabled => true;

        public void Initialize(ConfigFile config, ConfigSync configSync, Harmony harmony)
        {
            WaterBuoyancyEngine.Initialize(harmony);
            SubsystemRegistry.SafePatch(harmony, typeof(HarvestTriggerPatch));
            SubsystemRegistry.SafePatch(harmony, typeof(LatePickupPatch));
        }

        public void OnWorldReady()
        {
            ContainerRegistry.Discover();
            VacuumEngine.Initialize();
            ProductionSupplyEngine.Initialize();
            SupplySwitch.Initialize();
            // Loads the chest settings file, which is named after the current world through ZNet,
            // so it runs here once a world is up. The keys it reads are matched to chests over
            // later frames.
            ContainerPrefs.Initialize();
            SortEngine.Initialize();
            WaterBuoyancyEngine.OnWorldReady();
        }

        public void OnUpdate()
        {
            float dt = Time.deltaTime;
            EmoteSignals.OnUpdate(dt);
            VacuumEngine.OnUpdate(dt);
            ProductionSupplyEngine.OnUpdate(dt);
            SupplySwitch.OnUpdate(dt);
            // Resolves loaded chest keys 64 per frame, then writes pending changes once they have
            // waited 15 seconds.
            ContainerPrefs.OnUpdate(dt);
            SortEngine.OnUpdate(dt);
            WaterBuoyancyEngine.OnUpdate(dt);
        }

        public void Shutdown()
        {
            SupplySwitch.Shutdown();
            ContainerPrefs.Shutdown();
        }
    }

    /// <summary>
    /// Passes every incoming destroy batch to the vacuum and claim tracking before the game handles it.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), "RPC_DestroyZDO")]
    public static class LatePickupPatch
    {
        /// <summary>
        /// Starts far in the past so the first failure is always logged.
        /// </summary>
        private static float _lastFailureLog = -999f;

        [HarmonyPrefix]
        public static void Prefix(long sender, ZPackage pkg)
        {
            // Never let an exception out of this prefix. It runs on every destroy, so at most one log line a minute.
            try { VacuumEngine.OnClientDestroy(sender, pkg); ClaimEcho.OnClientDestroyBatch(sender, pkg); }
            catch (Exception ex)
            {
                if (Time.time - _lastFailureLog < 60f) return;
                _lastFailureLog = Time.time;
                WonderlandDebug.LogWarning("[Vacuum] late-pickup check failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
