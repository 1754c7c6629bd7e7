using System.Collections.Generic;
using Wonderland.Core.Data;

namespace Wonderland.Subsystems.ItemFlow
{
    /// <summary>Reads the emotes of connected players as signals to the item flow: a new point emote asks
    /// <see cref="SortEngine"/> to sort the chests around the player.</summary>
    public static class EmoteSignals
    {
        public const string SortEmote = "point";
        private const float CheckInterval = 0.5f;
        /// <summary>The last emote id seen on each peer's character; a new id is a new emote.</summary>
        private static Dictionary<long, int> _seen = new Dictionary<long, int>();
        private static float _sinceCheck;

        public static void OnUpdate(float dt)
        {
            _sinceCheck += dt;
            if (_sinceCheck < CheckInterval) return;
            _sinceCheck = 0f;
            // Rebuilt on every check, so peers that left drop out.
            var seen = new Dictionary<long, int>();
            foreach (ConnectedCharacter character in ConnectedCharacters.All())
            {
                int id = character.Zdo.GetInt(ZDOVars.s_emoteID);
                seen[character.Peer.m_uid] = id;
                // A peer seen for the first time only records its emote.
                if (_seen.TryGetValue(character.Peer.m_uid, out int last) && id != last && character.Zdo.GetString(ZDOVars.s_emote) == SortEmote)
                    SortEngine.RequestAround(character.Position, character.Name);
            }
            _seen = seen;
        }
    }
}
