using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Wonderland.Subsystems.ItemFlow
{
    // TODO(issue 6)
    public static class VacuumEngine
    {
        public static void Initialize() { }
        public static void OnUpdate(float dt) { }
        public static void OnClientDestroy(long sender, ZPackage pkg) { }
        public static IReadOnlyDictionary<string, int> TryGetCachedItemCounts(ZDO chest) => null;
        public static string PrefabNameForSharedName(string sharedName) => null;
        public static void RememberContainerNames(ZDO chest, Inventory inventory) { }
        public static bool KnownToHoldAtMost(ZDO chest, string token, int amount) => false;
        public static void AcceptReleases(List<KeyValuePair<ZDO, ZDOID>> releases) { }
        public static bool IsGroundItemPrefab(int prefabHash) => false;
        public static bool IsPlacedItem(ZDO zdo) => false;
        public static void NudgeAround(Vector3 position) { }
    }

    // TODO(issue 6)
    public static class ClaimEcho { public static void OnClientDestroyBatch(long sender, ZPackage pkg) { } }

}
