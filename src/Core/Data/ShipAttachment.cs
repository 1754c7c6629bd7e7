using System.Collections.Generic;
using UnityEngine;

namespace Wonderland.Core.Data
{
    public static class ShipAttachment
    {
        /// <summary>How far from a ship's centre its helmsman can stand.</summary>
        private const float HelmReach = 10f;
        private static readonly List<ZDO> Nearby = new List<ZDO>();

        /// <summary>Whether a connected client (not the server) owns the ship's ZDO, and so simulates the ship, right now.</summary>
        public static bool IsSimulatedByClient(ZDO ship)
        {
            long owner = ship.GetOwner();
            return owner != 0L && owner != ZDOMan.GetSessionID() && ZNet.instance?.GetPeer(owner) != null;
        }

        /// <summary>Whether a ship near the character records the character's player id as the one at its helm.</summary>
        public static bool IsSteeringShip(ConnectedCharacter character)
        {
            long playerId = character.PlayerId;
            if (playerId == 0L || ZNetScene.instance == null) return false;
            ZdoSpatialQuery.FindNear(character.Position, HelmReach, Nearby);
            foreach (ZDO zdo in Nearby)
            {
                if (zdo.GetLong(ZDOVars.s_user, 0L) != playerId) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (prefab != null && prefab.GetComponent<Ship>() != null) return true;
            }
            return false;
        }
    }
}
