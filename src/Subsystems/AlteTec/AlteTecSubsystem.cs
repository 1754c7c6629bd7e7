using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using Wonderland.Core;
using Wonderland.Core.Data;

namespace Wonderland.Subsystems.AlteTec
{
    /// <summary>AlteTec: the statistics registry and its three files - activity, reported and base.</summary>
    public class AlteTecSubsystem : IWonderlandSubsystem
    {
        /// <summary>Characters are sampled every few seconds, whatever the write interval.</summary>
        private const float SweepSeconds = 5f;

        private float _sinceSweep;
        private float _sinceWrite;

        public string Name => "AlteTec";
        public bool IsEnabled => true;

        public void Initialize(ConfigFile config, ConfigSync configSync, Harmony harmony)
        {
            SubsystemRegistry.SafePatch(harmony, typeof(BossDefeatWatch));
        }

        public void OnWorldReady()
        {
            AlteTecStats.Load();
            BossDefeatWatch.OnWorldReady();
        }

        public void OnUpdate()
        {
            _sinceSweep += Time.deltaTime;
            _sinceWrite += Time.deltaTime;
            if (_sinceSweep >= SweepSeconds)
            {
                AlteTecActivity.Sweep(_sinceSweep, ConnectedCharacters.All());
                _sinceSweep = 0f;
            }
            AlteTecBase.OnUpdate();
            if (_sinceWrite < EffectiveWriteSeconds()) return;
            _sinceWrite = 0f;
            AlteTecStats.Save();
            // An export switched off loses its file; one switched on is written once the registry is there.
            if (!AlteTecActivity.On) AlteTecActivityExport.Remove();
            else if (AlteTecStats.Loaded) AlteTecActivityExport.Write();
            if (!AlteTecReported.Offered) AlteTecReportedExport.Remove();
            else if (AlteTecStats.Loaded) AlteTecReportedExport.Write();
            if (!AlteTecBase.On) AlteTecBaseExport.Remove();
            else if (AlteTecStats.Loaded) AlteTecBaseExport.Write();
            if (AlteTecStats.Loaded)
                WonderlandDebug.LogInfo("[AlteTec] files written: " + AlteTecStats.Current.players.Count + " player(s), "
                    + AlteTecReported.Count + " reporting, " + AlteTecBase.ContainersCounted + " container(s) in the last stock pass.");
        }

        public void Shutdown()
        {
            AlteTecStats.Unload();
            // With the registry gone a sweep only drops the saved positions, so none outlives the session.
            AlteTecActivity.Sweep(0f, ConnectedCharacters.All());
            AlteTecBase.Reset();
        }

        /// <summary>The write interval setting, kept between 10 seconds and an hour.</summary>
        public static float EffectiveWriteSeconds() =>
            Mathf.Clamp(WonderlandConfig.AlteTecWriteSeconds?.Value ?? 60, 10, 3600);
    }
}
