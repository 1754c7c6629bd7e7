using System.Collections.Generic;
using UnityEngine;

namespace Wonderland.Core.Data
{
    /// <summary>ZDOs near a point, read from the ZDO store's sectors.</summary>
    public static class ZdoSpatialQuery
    {
        /// <summary>Clears and fills <paramref name="results"/> (a new list when null) with the ZDOs
        /// within <paramref name="radius"/> of <paramref name="centre"/>.</summary>
        public static List<ZDO> FindNear(Vector3 centre, float radius, List<ZDO> results = null)
        {
            results ??= new List<ZDO>();
            results.Clear();
            if (ZDOMan.instance == null) return results;
            ZDOMan.instance.FindObjects(centre, radius, results);
            float sq = radius * radius;
            results.RemoveAll(z => z == null || !z.IsValid() || (z.GetPosition() - centre).sqrMagnitude > sq);
            return results;
        }

        /// <summary>Walks the world sector by sector and collects the ZDOs of a set of prefabs.</summary>
        public sealed class PrefabSetSweeper
        {
            private readonly HashSet<int> _prefabs;
            private readonly List<ZDO> _scratch = new List<ZDO>();
            private int _next;

            public PrefabSetSweeper(List<int> prefabHashes) { _prefabs = new HashSet<int>(prefabHashes); }

            /// <summary>Appends the matching ZDOs of the next <paramref name="sectors"/> sectors; true once
            /// the walk has gone round all of them (and starts over on the next call).</summary>
            public bool Advance(int sectors, List<ZDO> into)
            {
                if (ZDOMan.instance == null) return true;
                int count = ZDOMan.instance.SectorCount;
                for (int i = 0; i < sectors && _next < count; i++, _next++)
                {
                    _scratch.Clear();
                    ZDOMan.instance.GetSectorObjects(_next, _scratch);
                    foreach (ZDO z in _scratch)
                        if (z.IsValid() && _prefabs.Contains(z.GetPrefab())) into.Add(z);
                }
                if (_next < count) return false;
                _next = 0;
                return true;
            }
        }
    }
}
