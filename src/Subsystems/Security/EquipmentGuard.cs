using System.Collections.Generic;
using Wonderland.Core.Data;

namespace Wonderland.Subsystems.Security
{
    /// <summary>Once a second, checks the items each character has equipped: each must be an item prefab of
    /// this game. A finding is flagged once, until the item is taken off.</summary>
    public static class EquipmentGuard
    {
        private const float CheckSeconds = 1f;
        private static readonly int[] Slots = { ZDOVars.s_rightItem, ZDOVars.s_leftItem, ZDOVars.s_chestItem, ZDOVars.s_legItem, ZDOVars.s_helmetItem };
        /// <summary>The findings of the last pass, by character ZDO and item name.</summary>
        private static HashSet<(ZDO, string)> _reported = new HashSet<(ZDO, string)>();
        private static float _timer;

        public static void OnWorldReady()
        {
            _reported.Clear();
            _timer = 0f;
        }

        public static void OnUpdate(float dt)
        {
            _timer += dt;
            if (_timer < CheckSeconds) return;
            _timer = 0f;
            var found = new HashSet<(ZDO, string)>();
            foreach (ConnectedCharacter c in ConnectedCharacters.All())
                foreach (int slot in Slots)
                {
                    string item = c.Zdo.GetString(slot, "");
                    if (item.Length == 0 || ItemTierClassifier.Get(item.GetStableHashCode()) != null) continue;
                    if (found.Add((c.Zdo, item)) && !_reported.Contains((c.Zdo, item)))
                        ModEnforcement.Flag("Equipment", c.Peer, $"has {item} equipped, which is no item of this game");
                }
            _reported = found;
        }
    }
}
