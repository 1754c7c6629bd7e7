// Stand-in for the game's ZoneSystem zones and active area (host stand-in, not the game's code).
using System;
using UnityEngine;

public partial class ZoneSystem
{
    public const float ZoneSize = 64f;

    // Zones around a peer's reference zone that the peer's game simulates, in each direction.
    public int m_activeArea = 2;

    // The zone holding a position; zones are centred on multiples of ZoneSize.
    public static Vector2i GetZone(Vector3 p) =>
        new Vector2i((int)Math.Floor((p.x + ZoneSize / 2f) / ZoneSize), (int)Math.Floor((p.z + ZoneSize / 2f) / ZoneSize));
}
