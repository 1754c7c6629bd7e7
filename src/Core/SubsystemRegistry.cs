using System;
using System.Collections.Generic;
using HarmonyLib;
using Wonderland.Subsystems.AlteTec;
using Wonderland.Subsystems.Companion;
using Wonderland.Subsystems.DiscordNotify;
using Wonderland.Subsystems.ItemFlow;
using Wonderland.Subsystems.Security;

namespace Wonderland.Core
{
    /// <summary>The subsystems the plugin drives, in start order, and the guarded patch call they share.</summary>
    public static class SubsystemRegistry
    {
        public static readonly List<IWonderlandSubsystem> All = new List<IWonderlandSubsystem>();

        /// <summary>Security comes before Companion: it tells the link whether the gate patched. ItemFlow comes
        /// before Companion too: its world-ready discovers the containers the escrow's recovery looks up.</summary>
        public static void CreateAll()
        {
            All.Clear();
            All.Add(new SecuritySubsystem());
            All.Add(new ItemFlowSubsystem());
            All.Add(new CompanionSubsystem());
            All.Add(new AlteTecSubsystem());
            All.Add(new DiscordNotifySubsystem());
        }

        /// <summary>Applies one patch class; a failure is logged and reported as false.</summary>
        public static bool SafePatch(Harmony harmony, Type patchClass)
        {
            try
            {
                harmony.CreateClassProcessor(patchClass).Patch();
                return true;
            }
            catch (Exception ex)
            {
                WonderlandDebug.LogError("[Wonderland] patch " + patchClass.FullName + " failed: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }
    }
}
