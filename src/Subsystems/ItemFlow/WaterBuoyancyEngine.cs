using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Wonderland.Core;

namespace Wonderland.Subsystems.ItemFlow
{
    /// <summary>
    /// Ground stacks a client reports below the water level are lifted back to the surface and taken over
    /// by the server, so they float where a player can reach them. For a short grace after the lift the
    /// stack is left to a player's pickup rather than held for a vacuum offer.
    /// </summary>
    public static class WaterBuoyancyEngine
    {
        public const float PickupGraceSeconds = 10f;
        /// <summary>The ZDOs of the client batches since the last update.</summary>
        private static readonly List<ZDOID> Reported = new List<ZDOID>();
        private static readonly Dictionary<ZDOID, float> GraceUntil = new Dictionary<ZDOID, float>();

        public static bool Enabled => WonderlandConfig.WaterBuoyancyEnabled?.Value ?? false;

        public static void Initialize(Harmony harmony) => SubsystemRegistry.SafePatch(harmony, typeof(ZdoDataPatch));

        public static void OnWorldReady()
        {
            Reported.Clear();
            GraceUntil.Clear();
        }

        public static void OnUpdate(float dt)
        {
            float now = Time.time;
            foreach (ZDOID id in Reported) Lift(ZDOMan.instance?.GetZDO(id), now);
            Reported.Clear();
            if (GraceUntil.Count == 0) return;
            var ended = new List<ZDOID>();
            foreach (var kv in GraceUntil) if (now >= kv.Value) ended.Add(kv.Key);
            foreach (ZDOID id in ended) GraceUntil.Remove(id);
        }

        public static bool HasPickupGrace(ZDOID stack) => GraceUntil.TryGetValue(stack, out float until) && Time.time < until;

        private static void Lift(ZDO zdo, float now)
        {
            if (zdo == null || !VacuumEngine.IsGroundItemPrefab(zdo.GetPrefab()) || ZoneSystem.instance == null) return;
            Vector3 position = zdo.GetPosition();
            float surface = ZoneSystem.instance.m_waterLevel;
            if (position.y >= surface) return;
            // Taken over, so the client that let it sink does not move it down again.
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.SetPosition(new Vector3(position.x, surface, position.z));
            GraceUntil[zdo.m_uid] = now + PickupGraceSeconds;
            WonderlandDebug.LogInfo("[Water] stack " + zdo.m_uid + " lifted from " + position.y + " m to the surface.");
        }

        /// <summary>Notes the ZDOs of every ZDOData batch a client sends (int count, then ZDOID and data each).</summary>
        [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
        public static class ZdoDataPatch
        {
            [HarmonyPostfix]
            public static void Postfix(ZPackage pkg)
            {
                if (!Enabled || pkg == null) return;
                pkg.SetPos(0);
                for (int n = pkg.ReadInt(); n > 0; n--)
                {
                    Reported.Add(pkg.ReadZDOID());
                    pkg.ReadPackage();
                }
            }
        }
    }
}
