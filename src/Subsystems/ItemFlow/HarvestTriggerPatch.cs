/*
 * Runs after the server's regrowth update of a pickable. If auto-harvest is on and the pickable is
 * not yet picked, Postfix tries the chests within Reach, nearest first. The first chest that takes
 * the whole yield is saved, the pickable is marked picked, and the move goes to the item ledger.
 * If no chest takes it, nothing changes.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Wonderland.Core;
using Wonderland.Core.Data;
using Wonderland.Subsystems.Storage;

namespace Wonderland.Subsystems.ItemFlow
{
    /// <summary>The auto-harvest: after the server's regrowth check of a pickable, a pickable ready to pick
    /// with a player-built chest in reach is picked straight into the nearest one with room.</summary>
    [HarmonyPatch(typeof(Pickable), "UpdateRespawn")]
    public static class HarvestTriggerPatch
    {
        private const float Reach = 8f;
        /// <summary>
        /// A shared list that FindNear refills on every call.
        /// </summary>
        private static readonly List<ZDO> Near = new List<ZDO>();

        [HarmonyPostfix]
        public static void Postfix(Pickable __instance, ZDO zdo)
        {
            if (!(WonderlandConfig.AutoHarvestEnabled?.Value ?? false) || zdo.GetBool(ZDOVars.s_picked)) return;
            ItemDrop drop = __instance.m_itemPrefab?.GetComponent<ItemDrop>();
            if (drop == null) return;
            Vector3 at = zdo.GetPosition();
            ZdoSpatialQuery.FindNear(at, Reach, Near);
            // Compares squared distances, so the nearest chest is tried first.
            Near.Sort((a, b) => (a.GetPosition() - at).sqrMagnitude.CompareTo((b.GetPosition() - at).sqrMagnitude));
            foreach (ZDO chest in Near)
            {
                Inventory inventory = PlayerChests.Load(chest);
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = __instance.m_itemPrefab;
                item.m_stack = __instance.m_amount;
                if (inventory == null || !inventory.AddItem(item)) continue;
                ZdoInventoryIO.Save(chest, inventory);
                // Once the flag is set, the check at the top returns early, so the same yield is
                // not harvested twice.
                zdo.Set(ZDOVars.s_picked, true);
                zdo.Set(ZDOVars.s_pickedTime, Time.time);
                ItemLedger.RecordTransfer("AutoHarvest:" + __instance.m_itemPrefab.name, item.m_shared.m_name, __instance.m_amount);
                return;
            }
        }
    }
}
