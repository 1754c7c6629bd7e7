// Stand-in for the game's pickables at work: the server's pickable ZDOs regrow once their time is up (host stand-in, not the game's code).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Pickable
{
    public float m_respawnTimeMinutes = 5f;

    // A picked pickable (ZDOVars.s_picked) grows back once m_respawnTimeMinutes have passed since s_pickedTime (Time.time seconds).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRespawn(ZDO zdo)
    {
        if (!zdo.GetBool(ZDOVars.s_picked)) return;
        if (Time.time - zdo.GetFloat(ZDOVars.s_pickedTime) >= m_respawnTimeMinutes * 60f) zdo.Set(ZDOVars.s_picked, false);
    }
}

public partial class ZNetScene
{
    private float _pickableTimer;

    // Called by the host every frame: once a second each pickable ZDO the server owns runs its prefab's UpdateRespawn.
    public void Update(float dt)
    {
        _pickableTimer += dt;
        if (_pickableTimer < 1f || ZDOMan.instance == null) return;
        _pickableTimer = 0f;
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
        {
            Pickable pickable = zdo.IsOwner() ? GetPrefab(zdo.GetPrefab())?.GetComponent<Pickable>() : null;
            if (pickable != null) pickable.UpdateRespawn(zdo);
        }
    }
}
