using HarmonyLib;
using Wonderland.Subsystems.AlteTec;

namespace Wonderland.Subsystems.DiscordNotify;

/// <summary>
/// Server finished loading the world. The world-loaded notification hangs
/// off this, so it means "the save is loaded" rather than "the process started".
/// </summary>
[HarmonyPatch(typeof(ZNet), nameof(ZNet.ServerLoadWorld))]
public static class WorldLoadedHook {
    [HarmonyPostfix]
    public static void Postfix(ZNet __instance) {
        // Runs after the world load returns. Only a server announces, so the message means the
        // save is loaded.
        if (!__instance.IsServer()) {
            return;
        }
        DiscordNotifySubsystem.OnWorldLoaded();
    }
}
