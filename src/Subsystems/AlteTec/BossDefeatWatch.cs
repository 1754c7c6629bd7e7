using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Wonderland.Subsystems.AlteTec
{
    /// <summary>
    /// Tells AlteTecActivity when a boss is defeated: each time one dies the game sets that boss's
    /// world-wide defeat key on the server.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SetGlobalKey))]
    public static class BossDefeatWatch
    {
        private static readonly Dictionary<string, string> DisplayNameByKey = new Dictionary<string, string>();

        /// <summary>Reads each boss prefab's defeat key once the scene's prefabs are there.</summary>
        public static void OnWorldReady()
        {
            DisplayNameByKey.Clear();
            if (ZNetScene.instance == null) return;
            // AlteTecActivity's table gives each boss's prefab by the name it is known by.
            foreach (KeyValuePair<string, string> boss in AlteTecActivity.BossPrefabByName)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(boss.Value);
                Character character = prefab != null ? prefab.GetComponent<Character>() : null;
                if (character != null && !string.IsNullOrEmpty(character.m_defeatSetGlobalKey))
                    DisplayNameByKey[character.m_defeatSetGlobalKey] = boss.Key;
            }
        }

        [HarmonyPostfix]
        public static void Postfix(string name)
        {
            if (name != null && DisplayNameByKey.TryGetValue(name, out string boss)) AlteTecActivity.OnBossDefeated(boss);
        }
    }
}
