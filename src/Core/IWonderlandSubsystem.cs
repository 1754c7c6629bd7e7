using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;

namespace Wonderland.Core
{
    /// <summary>One part of the mod, driven by the plugin: Initialize at Awake, OnWorldReady once the world
    /// name is known, OnUpdate every frame after that, Shutdown at the end.</summary>
    public interface IWonderlandSubsystem
    {
        string Name { get; }
        bool IsEnabled { get; }
        void Initialize(ConfigFile config, ConfigSync configSync, Harmony harmony);
        void OnWorldReady();
        void OnUpdate();
        void Shutdown();
    }
}
