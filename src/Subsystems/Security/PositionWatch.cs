using System.Collections.Generic;
using UnityEngine;
using Wonderland.Core.Data;

namespace Wonderland.Subsystems.Security
{
    /// <summary>Samples each character's position once a second and flags a jump farther than a character can
    /// travel in that time. A portal jump shows as one too: the line is for an operator to judge.</summary>
    public static class PositionWatch
    {
        private const float SampleSeconds = 1f;
        /// <summary>Metres per second beyond which a move counts as a jump.</summary>
        private const float MaxMetresPerSecond = 50f;
        /// <summary>The last sample, by character ZDO.</summary>
        private static Dictionary<ZDO, Vector3> _last = new Dictionary<ZDO, Vector3>();
        private static float _timer;

        public static void OnUpdate(float dt)
        {
            _timer += dt;
            if (_timer < SampleSeconds) return;
            float elapsed = _timer;
            _timer = 0f;
            var next = new Dictionary<ZDO, Vector3>();
            foreach (ConnectedCharacter c in ConnectedCharacters.All())
            {
                Vector3 pos = c.Position;
                next[c.Zdo] = pos;
                if (!_last.TryGetValue(c.Zdo, out Vector3 before)) continue;
                float metres = Vector3.Distance(before, pos);
                if (metres > MaxMetresPerSecond * elapsed)
                    ModEnforcement.Flag("Position", c.Peer, $"moved {metres:0} m in {elapsed:0.0} s, from {before} to {pos}");
            }
            _last = next;
        }
    }
}
