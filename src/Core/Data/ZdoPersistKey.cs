using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Wonderland.Core.Data
{
    /// <summary>The spatially-locatable identity of a world object: prefab hash plus world position.
    /// A position within <see cref="Tolerance"/> picks the object from a nearby query; the prefab keeps
    /// two objects built on the same spot apart.</summary>
    public static class ZdoPersistKey
    {
        /// <summary>Search radius around a key's stored position, in metres.</summary>
        public const float Tolerance = 0.25f;

        static bool _hooked;

        /// <summary>Prefer ZNet.s_onZNetStart to the timer heuristic.</summary>
        public static void Hook()
        {
            // Guard so a second Hook call never subscribes the handler twice.
            if (_hooked) return;
            _hooked = true;
            try { ZNet.s_onZNetStart += OnZNetStart; }
            catch (Exception e) { WonderlandDebug.LogWarning($"[ZdoPersistKey] could not subscribe to ZNet.s_onZNetStart ({e.GetType().Name}); falling back to a timer before the world's ZDOs are looked up."); }
        }

        static int _znetStartFrame = -1;
        static float _prerequisitesSince = -1f;

        static void OnZNetStart() => _znetStartFrame = Time.frameCount;

        /// <summary>Whether a world's ZDOs have been loaded: a nonzero ZDOID.m_loadID, a frame after
        /// ZNet started, or, failing both, 20 seconds after this was first asked.</summary>
        public static bool WorldLoaded
        {
            get
            {
                if (ZDOID.m_loadID > 0) return true;
                // True only from the frame after the one ZNet started in, never on that frame
                // itself.
                if (_znetStartFrame >= 0) return Time.frameCount > _znetStartFrame;
                // The 20-second fallback counts from the first time this is read, not from
                // startup.
                if (_prerequisitesSince < 0f) _prerequisitesSince = Time.realtimeSinceStartup;
                return Time.realtimeSinceStartup - _prerequisitesSince >= 20f;
            }
        }

        /// <summary>True once both the ZDO table and the ZDO sectors are usable.</summary>
        public static bool WorldReady =>
            ZDOMan.instance != null && ZoneSystem.instance != null && ZNetScene.instance != null && WorldLoaded;

        public static string Make(ZDO zdo) => Make(zdo.GetPrefab(), zdo.GetPosition());

        /// <summary>Build a key with an invariant-culture "{prefab};{x};{y};{z}".</summary>
        public static string Make(int prefabHash, Vector3 position) =>
            prefabHash.ToString(CultureInfo.InvariantCulture)
            + ";" + position.x.ToString("R", CultureInfo.InvariantCulture)
            + ";" + position.y.ToString("R", CultureInfo.InvariantCulture)
            + ";" + position.z.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>Parse "{prefab};{x};{y};{z}". False on a stale-format key.</summary>
        public static bool TryParse(string key, out int prefabHash, out Vector3 position)
        {
            prefabHash = 0;
            position = default;
            string[] parts = key.Split(';');
            // A key with more or fewer than four ';'-separated fields is rejected.
            if (parts.Length != 4) return false;
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out prefabHash)) return false;
            if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)) return false;
            if (!float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)) return false;
            if (!float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) return false;
            position = new Vector3(x, y, z);
            return true;
        }

        /// <summary>The object with this prefab nearest the position, within <see cref="Tolerance"/>, or
        /// null. Null until <see cref="WorldReady"/>.</summary>
        public static ZDO Find(int prefabHash, Vector3 position) =>
            Nearest(position, z => z.GetPrefab() == prefabHash);

        /// <summary>The container nearest the position, within <see cref="Tolerance"/>, or null.</summary>
        public static ZDO FindContainer(Vector3 position) =>
            Nearest(position, z => ContainerRegistry.IsContainerPrefab(z.GetPrefab()));

        static ZDO Nearest(Vector3 position, Func<ZDO, bool> accept)
        {
            if (!WorldReady) return null;
            List<ZDO> zdos = ZdoSpatialQuery.FindNear(position, Tolerance);
            ZDO best = null;
            // Starting at Tolerance squared (0.0625) admits only objects within 0.25 m.
            float bestSq = Tolerance * Tolerance;
            for (int i = 0; i < zdos.Count; i++)
            {
                ZDO zdo = zdos[i];
                if (!accept(zdo)) continue;
                float sq = (zdo.GetPosition() - position).sqrMagnitude;
                // Equal distances do not skip, so on a tie the later object in query order wins.
                if (sq > bestSq) continue;
                bestSq = sq;
                best = zdo;
            }
            return best;
        }
    }
}
