using System.Collections.Generic;
using UnityEngine;
using Wonderland.Core.Data;

namespace Wonderland.Subsystems.Companion
{
    /// <summary>Guard stone knowledge shared between the player's and the companions' container checks, so both use the same snapshot and the same math. The ward prefabs' radius and enabled-by-default values are read once from the prefab templates.</summary>
    internal static class WardAccess
    {
        private struct WardInfo
        {
            public float Radius;
            public bool EnabledByDefault; // the m_enabledByDefault template value, for ZDOs that never stored an "enabled" key
        }
        private static Dictionary<int, WardInfo> _wards; // prefab hash -> info; null while not discovered
        private static float _maxRadius;
        private static readonly List<ZDO> _buffer = new List<ZDO>();

        private static void Discover()
        {
            _wards = new Dictionary<int, WardInfo>();
            _maxRadius = 0f;
            // Reset to null so the next call tries discovery again instead of caching an empty
            // registry.
            if (ZNetScene.instance == null) { _wards = null; return; } // too early to build the registry yet - the next call retries
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                PrivateArea area = prefab != null ? prefab.GetComponent<PrivateArea>() : null;
                if (area == null) continue;
                // Keyed by the stable hash of the prefab name, the same value a ZDO's GetPrefab
                // returns.
                _wards[StringExtensionMethods.GetStableHashCode(prefab.name)] = new WardInfo { Radius = area.m_radius, EnabledByDefault = area.m_enabledByDefault };
                if (area.m_radius > _maxRadius) _maxRadius = area.m_radius;
            }
        }

        /// <summary>One-off form of Around(point, 0) + Allows - for callers that only ever ask one point and don't hold a snapshot.</summary>
        public static bool Allows(Vector3 point, long playerId)
        {
            // Radius 0, since the snapshot is only asked about this one point.
            return WardSet.Around(point, 0f).Allows(point, playerId);
        }

        /// <summary>Every enabled ward close enough to `centre` that it might cover any point within `radius` of it.</summary>
        public static WardSet Around(Vector3 centre, float radius)
        {
            return WardSet.Around(centre, radius);
        }

        /// <summary>A snapshot of the enabled wards around a point: position, radius, creator and permitted players.</summary>
        internal sealed class WardSet
        {
            private struct Ward
            {
                public float X;
                public float Z;
                public float Radius;
                public long Creator;
                public long[] Permitted;
            }

            private readonly List<Ward> _near = new List<Ward>();

            internal static WardSet Around(Vector3 centre, float radius)
            {
                WardSet set = new WardSet();
                if (_wards == null) Discover();
                if (_wards == null || _wards.Count == 0) return set;
                // A ward centred farther (horizontally) than radius plus the largest ward radius can't
                // reach any point within radius of centre. The extra 1 is margin. For example, radius 5
                // with a largest ward of 32 searches 38. The search is by sector, with no height
                // filter: a ward covers its radius at any height.
                _buffer.Clear();
                ZDOMan.instance?.FindObjects(centre, radius + _maxRadius + 1f, _buffer);
                foreach (ZDO zdo in _buffer)
                {
                    if (zdo == null || !zdo.IsValid() || !_wards.TryGetValue(zdo.GetPrefab(), out WardInfo info)) continue;
                    if (!zdo.GetBool(ZDOVars.s_enabled, info.EnabledByDefault)) continue;
                    Vector3 pos = zdo.GetPosition();
                    // The stored count is clamped to 0–256 before it sizes the array.
                    int count = Mathf.Clamp(zdo.GetInt(ZDOVars.s_permitted, 0), 0, 256);
                    long[] permitted = new long[count];
                    // Permitted ids are read from keys pu_id0 up to pu_id(count-1); a missing key
                    // reads as 0.
                    for (int i = 0; i < count; i++) permitted[i] = zdo.GetLong("pu_id" + i, 0L);
                    set._near.Add(new Ward { X = pos.x, Z = pos.z, Radius = info.Radius, Creator = zdo.GetLong(ZDOVars.s_creator, 0L), Permitted = permitted });
                }
                return set;
            }

            /// <summary>True when no ward covers the point, or when a covering ward was built by or permits the player.</summary>
            public bool Allows(Vector3 point, long playerId)
            {
                bool covered = false;
                foreach (Ward w in _near)
                {
                    float dx = w.X - point.x;
                    float dz = w.Z - point.z;
                    // Only horizontal distance counts, and a point exactly on the radius is
                    // outside.
                    if (Mathf.Sqrt(dx * dx + dz * dz) >= w.Radius) continue;
                    covered = true;
                    // An id of 0 is never matched against creator or permitted lists, so any
                    // covered point refuses it.
                    if (playerId == 0) continue;
                    if (w.Creator == playerId) return true;
                    foreach (long id in w.Permitted)
                        if (id == playerId) return true;
                }
                // One covering ward that admits the player is enough, even if another covering
                // ward doesn't.
                return !covered;
            }
        }
    }
}
