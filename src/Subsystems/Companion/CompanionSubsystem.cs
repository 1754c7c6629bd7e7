/*
 * Hooks the companion link into the host's lifecycle. Initialize subscribes three static handlers
 * to the station-switch, container-preference and world-save events, and patches ZNet shutdown.
 * OnWorldReady recovers the craft escrow, OnUpdate ticks the link with each frame's delta time,
 * and Shutdown detaches the same handlers before shutting the link down. Initialize and Shutdown
 * must stay paired, since a second += without a matching -= makes each event reach the link twice.
 */
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using Wonderland.Core;
using Wonderland.Subsystems.ItemFlow;
using UnityEngine;

namespace Wonderland.Subsystems.Companion
{
    /// <summary>
    /// The Alice companion link subsystem. It wires station switches, container preference changes and world saves into
    /// the link, and drives the link every frame.
    /// </summary>
    public class CompanionSubsystem : IWonderlandSubsystem
    {
        public string Name => "Companion";
        public bool IsEnabled => true;

        public void Initialize(ConfigFile config, ConfigSync configSync, Harmony harmony)
        {
            SupplySwitch.Changed += CompanionLink.OnStationChanged;
            ContainerPrefs.Changed += CompanionVacuum.OnPrefsChanged;
            ZNet.WorldSaveStarted += CraftEscrow.OnWorldSaveStarted;
            SubsystemRegistry.SafePatch(harmony, typeof(CompanionPatches.Patch_ZNet_Shutdown));
            // The startup log reports whether the link patched and how the config switch stands; a
            // missing AliceLinkEnabled entry reads as off.
            WonderlandDebug.LogInfo("[Alice] link " + (CompanionLink.PatchReady ? "ready" : "NOT available - the routed-RPC gate did not patch") + "; section 20 switch is " + (WonderlandConfig.AliceLinkEnabled?.Value ?? false ? "ON" : "off") + ".");
        }

        public void OnWorldReady()
        {
            CraftEscrow.Recover();
        }

        public void OnUpdate()
        {
            CompanionLink.OnUpdate(Time.deltaTime);
        }

        public void Shutdown()
        {
            SupplySwitch.Changed -= CompanionLink.OnStationChanged;
            ContainerPrefs.Changed -= CompanionVacuum.OnPrefsChanged;
            ZNet.WorldSaveStarted -= CraftEscrow.OnWorldSaveStarted;
            CompanionLink.Shutdown();
        }
    }
}
