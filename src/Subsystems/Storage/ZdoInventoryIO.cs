using System;
using System.Collections.Generic;
using UnityEngine;

namespace Wonderland.Subsystems.Storage
{
    /// <summary>A chest's inventory as the game keeps it in the chest's ZDO, and whether the server may
    /// write it right now.</summary>
    public static class ZdoInventoryIO
    {
        /// <summary>Chests handed over to a client to open, by chest, with the peer and when it began.</summary>
        private static readonly Dictionary<ZDOID, KeyValuePair<long, float>> Handovers = new Dictionary<ZDOID, KeyValuePair<long, float>>();
        private const float HandoverSeconds = 10f;

        /// <summary>The chest's items in a grid of the given size; null when they cannot be read.</summary>
        public static Inventory Load(ZDO zdo, int width, int height)
        {
            if (zdo == null || !zdo.IsValid()) return null;
            var inventory = new Inventory("", null, width, height);
            string data = zdo.GetString(ZDOVars.s_items, "");
            if (data.Length == 0) return inventory;
            try
            {
                inventory.Load(new ZPackage(Convert.FromBase64String(data)));
                return inventory;
            }
            catch (Exception ex)
            {
                WonderlandDebug.LogWarning("[Storage] chest " + zdo.m_uid + " could not be read: " + ex.Message);
                return null;
            }
        }

        public static void Save(ZDO zdo, Inventory inventory)
        {
            var pkg = new ZPackage();
            inventory.Save(pkg);
            zdo.Set(ZDOVars.s_items, Convert.ToBase64String(pkg.GetArray()));
        }

        /// <summary>A chest a connected client owns right now (a player has it open), or one being handed over.</summary>
        public static bool IsBusy(ZDO zdo)
        {
            if (zdo == null) return true;
            if (Handovers.ContainsKey(zdo.m_uid)) return true;
            long owner = zdo.GetOwner();
            return owner != 0L && owner != ZDOMan.GetSessionID() && ZNet.instance?.GetPeer(owner) != null;
        }

        public static void BeginHandover(ZDOID chest, long peerUid) =>
            Handovers[chest] = new KeyValuePair<long, float>(peerUid, Time.time);

        /// <summary>Ends hand-overs the client has taken (it owns the chest) or that timed out.</summary>
        public static void OnUpdate()
        {
            if (Handovers.Count == 0) return;
            var done = new List<ZDOID>();
            foreach (var kv in Handovers)
            {
                ZDO zdo = ZDOMan.instance?.GetZDO(kv.Key);
                if (zdo == null || zdo.GetOwner() == kv.Value.Key || Time.time - kv.Value.Value > HandoverSeconds) done.Add(kv.Key);
            }
            foreach (ZDOID id in done) Handovers.Remove(id);
        }

        public static void OnPeerDisconnected(long peerUid)
        {
            var gone = new List<ZDOID>();
            foreach (var kv in Handovers) if (kv.Value.Key == peerUid) gone.Add(kv.Key);
            foreach (ZDOID id in gone) Handovers.Remove(id);
        }
    }
}
