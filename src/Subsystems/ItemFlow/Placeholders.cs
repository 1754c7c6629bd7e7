using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Wonderland.Subsystems.ItemFlow
{
    // TODO(issue 4)
    public static class ProductionSupplyEngine
    {
        public static bool IsRunning => false;
        public static void Initialize() { }
        public static void OnUpdate(float dt) { }
        public static bool TryDescribeStation(ZDO zdo, out AliceLink.StationKind kind, out string prefab) { kind = AliceLink.StationKind.Other; prefab = ""; return false; }
        public static IEnumerable<ZDO> FindStations(Vector3 at, float radius, int cap) => Array.Empty<ZDO>();
        public static AliceLink.StationReason LastReason(ZDOID station, out ushort noteAgeSeconds) { noteAgeSeconds = 0xFFFF; return AliceLink.StationReason.None; }
        public static bool PeerSimulates(ZNetPeer peer, Vector3 position) => false;
        public static void Census(float ageSeconds, out int visited, out int fed, out int waitingFuel, out int waitingInput) { visited = fed = waitingFuel = waitingInput = 0; }
    }

    // TODO(issue 4)
    public static class SupplySwitch
    {
        public static event Action<ZDOID, AliceLink.StationFlags> Changed;
        public static int Count => 0;
        public static int PartialCount => 0;
        public static AliceLink.StationFlags GetFlags(ZDOID station) => AliceLink.StationFlags.All;
        public static bool TrySet(ZDOID station, AliceLink.StationFlags mask, AliceLink.StationFlags values, bool toggle, out AliceLink.StationFlags result) { result = AliceLink.StationFlags.All; Changed?.Invoke(station, result); return false; }
        public static string Describe(AliceLink.StationFlags flags) => flags.ToString();
        public static void Initialize() { }
        public static void OnUpdate(float dt) { }
        public static void Shutdown() { }
    }

    // TODO(issue 10)
    public static class SortEngine { public static void Initialize() { } public static void OnUpdate(float dt) { } }
    public static class EmoteSignals { public static void OnUpdate(float dt) { } }
    [HarmonyPatch(typeof(ZNet), "UpdatePlayerList")]
    public static class HarvestTriggerPatch { }
    public static class WaterBuoyancyEngine
    {
        public static void Initialize(Harmony harmony) { }
        public static void OnWorldReady() { }
        public static void OnUpdate(float dt) { }
        public static bool HasPickupGrace(ZDOID stack) => false;
    }
}
