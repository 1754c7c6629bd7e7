using System.Collections.Generic;
using HarmonyLib;
using Wonderland.Core;
using Wonderland.Core.Data;
using Wonderland.Subsystems.AlteTec;

namespace Wonderland.Subsystems.DiscordNotify;

/// <summary>
/// Diffs the roster for death (dead flips false to true). New characters
/// seed a baseline silently so boots and GUID re-resolves don't spam.
/// </summary>
public static class PlayerLifecycleWatch {
    /// <summary>
    /// Last seen dead flag per player id. A missing key means the next poll only records a
    /// baseline.
    /// </summary>
    private static readonly Dictionary<long, bool> LastDead = new();
    private static float _timer;

    public static void OnUpdate(float dt) {
        _timer += dt;
        var interval = WonderlandConfig.DiscordLifecycleInterval?.Value ?? 3f;
        // The timer keeps growing until the zone system exists, so the first poll runs on the
        // first tick after it is up.
        if (_timer < interval || ZoneSystem.instance == null) {
            return;
        }
        _timer = 0f;

        foreach (var character in ConnectedCharacters.All()) {
            var playerId = character.PlayerId;
            // Id 0 gets no baseline. The character is seeded once its real id shows up.
            if (playerId == 0L) {
                continue;
            }
            CheckDeath(character, playerId);
        }
    }

    private static void CheckDeath(ConnectedCharacter character, long playerId) {
        var dead = character.Zdo.GetBool(ZDOVars.s_dead);
        if (!LastDead.TryGetValue(playerId, out var was)) {
            LastDead[playerId] = dead;
            return; // new character; seed quietly
        }
        // Stored before announcing, so a player who stays dead across polls fires once. Going back
        // to false re-arms the announcement.
        LastDead[playerId] = dead;
        if (dead && !was) {
            DiscordNotifySubsystem.AnnounceDeath(character.Name, character.Platform);
            AlteTecStats.OnDeath(playerId, character.Name);
        }
    }
}
