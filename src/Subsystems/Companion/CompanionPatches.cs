/*
 * Hooks ZNet.Shutdown(bool) with a Harmony prefix so that CraftEscrow hands back every reservation
 * while the game's network state still exists.
 */
using System;
using HarmonyLib;
using Wonderland.Core;

namespace Wonderland.Subsystems.Companion
{
    public static class CompanionPatches
    {
        /// <summary>
        /// Refund reserved materials when the game shuts down, before ZNet.Shutdown runs.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown), new Type[] { typeof(bool) })]
        public static class Patch_ZNet_Shutdown
        {
            [HarmonyPrefix]
            public static void Prefix()
            {
                // The exception is caught and logged because an exception thrown from a Harmony
                // prefix would escape out of ZNet.Shutdown itself.
                try
                {
                    CraftEscrow.RefundAllNow("server shutting down");
                }
                catch (Exception ex)
                {
                    WonderlandDebug.LogError($"[CraftEscrow] refund at shutdown failed: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }
    }
}
