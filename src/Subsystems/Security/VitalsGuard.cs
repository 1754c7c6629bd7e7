using System.Collections.Generic;
using Wonderland.Core.Data;

namespace Wonderland.Subsystems.Security
{
    /// <summary>Once a second, checks each character's health and stamina against their maximum. A finding is
    /// flagged once, until the value is back in range.</summary>
    public static class VitalsGuard
    {
        private const float CheckSeconds = 1f;
        private static readonly (int Value, int Max, string Label)[] Vitals =
        {
            (ZDOVars.s_health, ZDOVars.s_maxHealth, "health"),
            (ZDOVars.s_stamina, ZDOVars.s_maxStamina, "stamina"),
        };
        /// <summary>The findings of the last pass, by character ZDO and vital.</summary>
        private static HashSet<(ZDO, string)> _reported = new HashSet<(ZDO, string)>();
        private static float _timer;

        public static void OnUpdate(float dt)
        {
            _timer += dt;
            if (_timer < CheckSeconds) return;
            _timer = 0f;
            var found = new HashSet<(ZDO, string)>();
            foreach (ConnectedCharacter c in ConnectedCharacters.All())
                foreach (var vital in Vitals)
                {
                    // A character that carries no maximum has nothing to check against.
                    float max = c.Zdo.GetFloat(vital.Max, 0f);
                    float value = c.Zdo.GetFloat(vital.Value, 0f);
                    if (max <= 0f || value <= max) continue;
                    found.Add((c.Zdo, vital.Label));
                    if (!_reported.Contains((c.Zdo, vital.Label)))
                        ModEnforcement.Flag("Vitals", c.Peer, $"{vital.Label} {value:0.#} is above its maximum of {max:0.#}");
                }
            _reported = found;
        }
    }
}
