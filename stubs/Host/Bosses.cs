// Stand-in host actions for a client's boss fight and ship helm (host stand-in, not the game's code).
using UnityEngine;

namespace StandIn
{
    public static class HostActions
    {
        // What a client does when the boss it simulates dies: the boss's ZDO is destroyed and the
        // boss's defeat key is set world-wide through the server.
        public static void KillBoss(this StandInHost host, ZNetPeer by, ZDO boss)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(boss.GetPrefab());
            string key = prefab?.GetComponent<Character>()?.m_defeatSetGlobalKey ?? "";
            boss.SetOwner(by.m_uid);
            host.ClientDestroy(by, boss.m_uid);
            host.SendRouted(by, ZRoutedRpc.Everybody, "SetGlobalKey", key);
        }

        // A client takes (or leaves) a ship's helm: the ship's ZDO records the steering player's id, 0 for none.
        public static void Steer(this StandInHost host, ZNetPeer by, ZDO ship, bool steering)
        {
            ZDO copy = StandInHost.ClientCopy(ship);
            copy.Set(ZDOVars.s_user, steering ? host.Character(by).GetLong(ZDOVars.s_playerID) : 0L);
            host.SendZdoData(by, copy);
        }
    }
}
