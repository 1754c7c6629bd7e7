using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using Wonderland.Core;

namespace Wonderland.Subsystems.AlteTec
{
    // TODO(issue 7)
    public class AlteTecSubsystem : IWonderlandSubsystem
    {
        public string Name => "AlteTec";
        public bool IsEnabled => true;
        public void Initialize(ConfigFile config, ConfigSync configSync, Harmony harmony) { }
        public void OnWorldReady() { }
        public void OnUpdate() { }
        public void Shutdown() { }
        public static float EffectiveWriteSeconds() => 60f;
    }
}
