// Stand-in for the game's ZNetScene (the prefab registry), ZoneSystem, WorldGenerator, Heightmap and Game (host stand-in, not the game's code).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetScene
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> _byHash = new Dictionary<int, GameObject>();
    private int _indexed = -1;

    public ZNetScene(IEnumerable<GameObject> prefabs)
    {
        instance = this;
        if (prefabs != null) m_prefabs.AddRange(prefabs);
    }

    private Dictionary<int, GameObject> Index()
    {
        if (_indexed == m_prefabs.Count) return _byHash;
        _byHash.Clear();
        foreach (var p in m_prefabs) if (p != null) _byHash[p.name.GetStableHashCode()] = p;
        _indexed = m_prefabs.Count;
        return _byHash;
    }

    public GameObject GetPrefab(int hash) => Index().TryGetValue(hash, out var p) ? p : null;
    public GameObject GetPrefab(string name) => name == null ? null : GetPrefab(name.GetStableHashCode());
}

public partial class ZoneSystem
{
    public static ZoneSystem instance;
    public ZoneSystem() { instance = this; ZRoutedRpc.instance?.Register("SetGlobalKey", (sender, p) => SetGlobalKey(p.ReadString())); }
}

public class Heightmap
{
    public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains, Ocean, Mistlands, AshLands, DeepNorth }
}

public partial class WorldGenerator
{
    public const float RingWidth = 500f;
    public const float WorldRadius = 10000f;

    public static WorldGenerator instance;
    public WorldGenerator() { instance = this; }

    // Rings of 500 m around the centre; beyond 3000 m the north is DeepNorth, the south AshLands; ocean past the edge.
    public Heightmap.Biome GetBiome(Vector3 pos)
    {
        // The game's biome choice also depends on terrain height, angle and noise, so its biomes
        // are not the fixed 500 m rings used here. For example, a point 1200 m from the centre is
        // always Swamp in this stub.
        float d = (float)Math.Sqrt(pos.x * pos.x + pos.z * pos.z);
        if (d >= WorldRadius) return Heightmap.Biome.Ocean;
        switch ((int)(d / RingWidth))
        {
            case 0: return Heightmap.Biome.Meadows;
            case 1: return Heightmap.Biome.BlackForest;
            case 2: return Heightmap.Biome.Swamp;
            case 3: return Heightmap.Biome.Mountain;
            case 4: return Heightmap.Biome.Plains;
            case 5: return Heightmap.Biome.Mistlands;
            default: return pos.z >= 0f ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands;
        }
    }
}

public class Game
{
    public static int m_worldLevel;
}
