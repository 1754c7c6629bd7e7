/*
 * Gives a chest its grid size: the template's width, and its height multiplied when the feature is
 * on, the prefab is player-built (it has a Piece or Ship component) and its name is not on the
 * comma-separated exclusion list.
 */
using System;
using System.Linq;
using UnityEngine;
using Wonderland.Core;

namespace Wonderland.Subsystems.Storage
{
    /// <summary>Bigger player-built chests: their rows are multiplied unless the prefab is excluded.</summary>
    public static class ContainerRows
    {
        public static bool IsEnabled => WonderlandConfig.ContainerRowsEnabled?.Value ?? false;

        /// <summary>
        /// A missing entry gives 2, and anything below 1 gives 1, so rows never shrink.
        /// </summary>
        public static int Multiplier => Math.Max(1, WonderlandConfig.ContainerRowsMultiplier?.Value ?? 2);

        /// <summary>Player-built chests and ship holds, not tombstones or world loot.</summary>
        public static bool IsPlayerBuilt(GameObject prefab) =>
            prefab != null && (prefab.GetComponent<Piece>() != null || prefab.GetComponent<Ship>() != null);

        public static bool IsEligible(GameObject prefab, Container template) =>
            template != null && IsPlayerBuilt(prefab) && !IsExcluded(prefab.name);

        public static (int width, int height) GetGridSize(GameObject prefab, Container template)
        {
            // The template must not be null, because its height is read before the eligibility
            // check. For example, a height of 4 with a multiplier of 2 gives 8 rows when the chest
            // is eligible.
            int rows = template.m_height;
            if (IsEnabled && IsEligible(prefab, template)) rows *= Multiplier;
            return (template.m_width, rows);
        }

        /// <summary>
        /// Each listed name is trimmed and compared ignoring case.
        /// </summary>
        private static bool IsExcluded(string prefabName) =>
            (WonderlandConfig.ContainerRowsExcludedContainers?.Value ?? "")
                .Split(',').Any(n => string.Equals(n.Trim(), prefabName, StringComparison.OrdinalIgnoreCase));
    }
}
