using System.Collections.Generic;
using UnityEngine;
using Wonderland.Core;
using Wonderland.Core.Data;
using Wonderland.Subsystems.Storage;

namespace Wonderland.Subsystems.ItemFlow
{
    /// <summary>Sorts the chests around a player who asked for it (see <see cref="EmoteSignals"/>): each
    /// chest's stacks are merged and laid out by item name, the best quality first.</summary>
    public static class SortEngine
    {
        private const float Reach = 5f;
        private static readonly Queue<KeyValuePair<Vector3, string>> Requests = new Queue<KeyValuePair<Vector3, string>>();
        private static readonly List<ZDO> Near = new List<ZDO>();

        public static bool Enabled => WonderlandConfig.SortEnabled?.Value ?? false;

        public static void Initialize()
        {
            Requests.Clear();
            WonderlandDebug.LogInfo("[Sort] chest sorting by emote is " + (Enabled ? "on." : "off."));
        }

        /// <summary>Sorts the chests within reach of <paramref name="at"/> on the next update.</summary>
        public static void RequestAround(Vector3 at, string playerName)
        {
            if (Enabled) Requests.Enqueue(new KeyValuePair<Vector3, string>(at, playerName));
        }

        public static void OnUpdate(float dt)
        {
            while (Requests.Count > 0)
            {
                KeyValuePair<Vector3, string> request = Requests.Dequeue();
                int sorted = 0;
                foreach (ZDO zdo in ZdoSpatialQuery.FindNear(request.Key, Reach, Near))
                    if (Sort(zdo)) sorted++;
                WonderlandDebug.LogInfo("[Sort] " + sorted + " chest(s) sorted for " + request.Value + ".");
            }
        }

        private static bool Sort(ZDO chest)
        {
            Inventory inventory = PlayerChests.Load(chest);
            if (inventory == null) return false;
            var items = new List<ItemDrop.ItemData>(inventory.GetAllItems());
            items.Sort((a, b) =>
            {
                int byName = string.CompareOrdinal(a.m_shared.m_name, b.m_shared.m_name);
                return byName != 0 ? byName : b.m_quality.CompareTo(a.m_quality);
            });
            // Adding them back in that order merges equal stacks and fills the slots row by row; a chest
            // whose items no longer all fit its grid is left as it was.
            inventory.RemoveAll();
            foreach (ItemDrop.ItemData item in items)
                if (!inventory.AddItem(item)) return false;
            ZdoInventoryIO.Save(chest, inventory);
            return true;
        }
    }
}
