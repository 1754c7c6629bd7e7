// Stand-in for the game's sea: one water level for the whole world, in metres (host stand-in, not the game's code).
public partial class ZoneSystem
{
    public float m_waterLevel = 30f;
}
