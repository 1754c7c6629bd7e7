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
        // The name AlteTecActivity's table uses for each boss, by the boss's prefab name.
        private static readonly Dictionary<string, string> DisplayNameByPrefab =
            new Dictionary<string, string> {
                { "Eikthyr", "Eikthyr" }, { "gd_king", "The Elder" }, { "Bonemass", "Bonemass" },
                { "Dragon", "Moder" }, { "GoblinKing", "Yagluth" }, { "SeekerQueen", "The Queen" },
                { "Fader", "Fader" },
            };
        private static readonly Dictionary<string, string> DisplayNameByKey = new Dictionary<string, string>();

        /// <summary>Reads each boss prefab's defeat key once the scene's prefabs are there.</summary>
        public static void OnWorldReady()
        {
            DisplayNameByKey.Clear();
            if (ZNetScene.instance == null) return;
            foreach (KeyValuePair<string, string> boss in DisplayNameByPrefab)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(boss.Key);
                Character character = prefab != null ? prefab.GetComponent<Character>() : null;
                if (character != null && !string.IsNullOrEmpty(character.m_defeatSetGlobalKey))
                    DisplayNameByKey[character.m_defeatSetGlobalKey] = boss.Value;
            }
        }

        [HarmonyPostfix]
        public static void Postfix(string name)
        {
            if (name != null && DisplayNameByKey.TryGetValue(name, out string boss)) AlteTecActivity.OnBossDefeated(boss);
        }
    }
}
