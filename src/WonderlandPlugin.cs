/*
 * Acts as the BepInEx entry point that starts the mod's subsystems and drives them from Unity's
 * frame loop. Awake binds the config, creates every subsystem and initialises the enabled ones,
 * logging a failure rather than rethrowing it so the loop goes on to the next subsystem. Update
 * waits until the world is ready and has a name, then calls OnWorldReady once on each enabled
 * subsystem, and after that calls OnUpdate on each enabled one every frame. OnDestroy shuts the
 * subsystems down and removes the Harmony patches made under the plugin's id.
 */
using System;
using BepInEx;
using HarmonyLib;
using ServerSync;
using Wonderland.Core;
using Wonderland.Core.Data;

namespace Wonderland
{
    [BepInPlugin(Guid, PluginName, Version)]
    public class WonderlandPlugin : BaseUnityPlugin
    {
        public const string Guid = "wonderland.server";
        public const string PluginName = "Wonderland";
        public const string Version = "1.12.4";

        private Harmony _harmony;
        private ConfigSync _configSync;
        private bool _worldReady;

        private void Awake()
        {
            WonderlandDebug.Source = Logger;
            WonderlandConfig.Bind(Config);
            _harmony = new Harmony(Guid);
            // With the minimum equal to the current version, ServerSync expects clients to run at
            // least this version.
            _configSync = new ConfigSync(Guid) { DisplayName = PluginName, CurrentVersion = Version, MinimumRequiredVersion = Version };
            SubsystemRegistry.CreateAll();
            foreach (IWonderlandSubsystem s in SubsystemRegistry.All)
            {
                if (!s.IsEnabled) continue;
                try
                {
                    s.Initialize(Config, _configSync, _harmony);
                    WonderlandDebug.LogAlways("[Wonderland] " + s.Name + " initialised.");
                }
                catch (Exception ex)
                {
                    WonderlandDebug.LogError("[Wonderland] " + s.Name + " failed to initialise: " + ex);
                }
            }
            ZdoPersistKey.Hook();
            WonderlandDebug.LogAlways("[Wonderland] " + Version + " loaded.");
        }

        private void Update()
        {
            if (!_worldReady)
            {
                if (!ZdoPersistKey.WorldReady || string.IsNullOrEmpty(ZNet.instance?.GetWorldName())) return;
                _worldReady = true;
                WonderlandDebug.LogAlways("[Wonderland] world " + ZNet.instance.GetWorldName() + " ready.");
                foreach (IWonderlandSubsystem s in SubsystemRegistry.All)
                    if (s.IsEnabled) s.OnWorldReady();
            }
            foreach (IWonderlandSubsystem s in SubsystemRegistry.All)
                if (s.IsEnabled) s.OnUpdate();
        }

        private void OnDestroy()
        {
            foreach (IWonderlandSubsystem s in SubsystemRegistry.All)
                if (s.IsEnabled) s.Shutdown();
            // UnpatchAll with this id removes only the patches made by this plugin's Harmony id,
            // leaving other mods' patches in place.
            _harmony?.UnpatchAll(Guid);
            WonderlandDebug.LogAlways("[Wonderland] shut down.");
        }
    }
}
