// Stand-in for the game's world-wide keys held by ZoneSystem ("defeated_..." once a boss dies) (host stand-in, not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public partial class ZoneSystem
{
    public readonly HashSet<string> m_globalKeys = new HashSet<string>();

    // Reached through the routed "SetGlobalKey" a client sends; set again each time the event happens.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetGlobalKey(string name)
    {
        if (!string.IsNullOrEmpty(name)) m_globalKeys.Add(name);
    }

}
