using System.Collections.Generic;
using UnityEngine;

namespace Wonderland.Subsystems.Security
{
    /// <summary>The item prefabs of the running game by prefab hash, with their shared data (name, stack limit).</summary>
    public static class ItemTierClassifier
    {
        private static readonly Dictionary<int, ItemDrop.ItemData.SharedData> _items = new Dictionary<int, ItemDrop.ItemData.SharedData>();
        private static int _indexedPrefabs = -1;

        public static void OnWorldReady()
        {
            _indexedPrefabs = -1;
            OnUpdate();
            WonderlandDebug.LogInfo("[ItemTierClassifier] " + _items.Count + " item prefabs known.");
        }

        /// <summary>Indexes the prefabs again when more were registered since the last pass.</summary>
        public static void OnUpdate()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs.Count == _indexedPrefabs) return;
            _items.Clear();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData?.m_shared != null)
                    _items[prefab.name.GetStableHashCode()] = drop.m_itemData.m_shared;
            }
            _indexedPrefabs = scene.m_prefabs.Count;
        }

        /// <summary>The item's shared data, or null when the prefab is no item of this game.</summary>
        public static ItemDrop.ItemData.SharedData Get(int prefabHash) =>
            _items.TryGetValue(prefabHash, out var shared) ? shared : null;
    }
}
