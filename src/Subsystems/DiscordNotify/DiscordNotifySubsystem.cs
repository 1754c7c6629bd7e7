using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using Wonderland.Core;

namespace Wonderland.Subsystems.DiscordNotify
{
    // TODO(issue 9)
    public class DiscordNotifySubsystem : IWonderlandSubsystem
    {
        public string Name => "DiscordNotify";
        public bool IsEnabled => true;
        public void Initialize(ConfigFile config, ConfigSync configSync, Harmony harmony) { }
        public void OnWorldReady() { }
        public void OnUpdate() { }
        public void Shutdown() { }
        public static void AnnounceDeath(string name, string platform) { }
        public static void OnWorldLoaded() { }
    }
}
