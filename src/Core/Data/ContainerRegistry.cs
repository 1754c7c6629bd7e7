/*
 * Records the names and name hashes of the scene prefabs that carry a Container component, so a
 * prefab hash can be tested against that set with one lookup. Until Discover runs with a scene
 * present, both sets are empty and every test is false.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Wonderland.Core.Data
{
    /// <summary>The container prefabs of the loaded game, found once the world is ready.</summary>
    public static class ContainerRegistry
    {
        private static readonly List<string> Names = new List<string>();
        private static readonly HashSet<int> Hashes = new HashSet<int>();

        public static IReadOnlyList<string> PrefabNames => Names;

        public static void Discover()
        {
            // Clearing first makes a repeated Discover replace the earlier result instead of
            // adding duplicate names to the list.
            Names.Clear();
            Hashes.Clear();
            if (ZNetScene.instance == null) return;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null || ResolveTemplate(prefab) == null) continue;
                Names.Add(prefab.name);
                Hashes.Add(prefab.name.GetStableHashCode());
            }
            WonderlandDebug.LogInfo("[Containers] " + Names.Count + " container prefab(s) found.");
        }

        public static bool IsContainerPrefab(int prefabHash) => Hashes.Contains(prefabHash);

        /// <summary>The prefab's Container, or null when it has none.</summary>
        public static Container ResolveTemplate(GameObject prefab) => prefab?.GetComponent<Container>();
    }
}
