using UnityEngine;
using Wonderland.Core.Data;
using Wonderland.Subsystems.Storage;

namespace Wonderland.Subsystems.ItemFlow
{
    /// <summary>The inventory of a player-built chest the server may write right now, in the chest's full grid.</summary>
    internal static class PlayerChests
    {
        /// <summary>Null when the ZDO is no player-built chest, a client has it, or its items cannot be read.</summary>
        public static Inventory Load(ZDO zdo)
        {
            if (!ContainerRegistry.IsContainerPrefab(zdo.GetPrefab()) || ZdoInventoryIO.IsBusy(zdo)) return null;
            GameObject prefab = ZNetScene.instance?.GetPrefab(zdo.GetPrefab());
            if (!ContainerRows.IsPlayerBuilt(prefab)) return null;
            var (width, height) = ContainerRows.GetGridSize(prefab, ContainerRegistry.ResolveTemplate(prefab));
            return ZdoInventoryIO.Load(zdo, width, height);
        }
    }
}
