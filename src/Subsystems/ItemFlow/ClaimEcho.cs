using System.Collections.Generic;
using UnityEngine;
using Wonderland.Subsystems.Storage;

namespace Wonderland.Subsystems.ItemFlow
{
    /// <summary>
    /// Claim tracking: the stacks the vacuum claimed from a client and stowed, kept for a few seconds. A
    /// destroy from that client for one of them is a late pickup: the client took the stack before the
    /// claim reached it, so the chest gives the amount back and the item exists once.
    /// </summary>
    public static class ClaimEcho
    {
        /// <summary>How long a stowed claim waits for the former owner's late pickup.</summary>
        private const float EchoSeconds = 3f;

        private struct Stowed { public long From; public ZDOID Chest; public string Item; public int Amount; public float At; }
        private static readonly Dictionary<ZDOID, Stowed> _stowed = new Dictionary<ZDOID, Stowed>();

        /// <summary>Records a claimed stack the vacuum moved into a chest.</summary>
        internal static void Note(ZDOID stack, long from, ZDOID chest, string item, int amount)
        {
            _stowed[stack] = new Stowed { From = from, Chest = chest, Item = item, Amount = amount, At = Time.time };
        }

        /// <summary>Reads a client's destroy batch, leaving the package's read position as it was.</summary>
        public static void OnClientDestroyBatch(long sender, ZPackage pkg)
        {
            if (_stowed.Count == 0) return;
            Expire(Time.time);
            int pos = pkg.GetPos();
            try
            {
                for (int n = pkg.ReadInt(); n > 0; n--)
                {
                    ZDOID id = pkg.ReadZDOID();
                    // Only the client the stack was claimed from can have picked it up late.
                    if (!_stowed.TryGetValue(id, out Stowed s) || s.From != sender) continue;
                    _stowed.Remove(id);
                    GiveBack(id, s);
                }
            }
            finally { pkg.SetPos(pos); }
        }

        private static void Expire(float now)
        {
            var old = new List<ZDOID>();
            foreach (KeyValuePair<ZDOID, Stowed> kv in _stowed) if (now - kv.Value.At > EchoSeconds) old.Add(kv.Key);
            foreach (ZDOID id in old) _stowed.Remove(id);
        }

        private static void GiveBack(ZDOID stack, Stowed s)
        {
            ZDO chest = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(s.Chest) : null;
            Inventory inv = chest != null ? PlayerChests.Load(chest) : null;
            if (inv == null)
            {
                WonderlandDebug.LogWarning("[Vacuum] peer " + s.From + " picked up " + stack + " after it went into chest " + s.Chest + ", which cannot be written now: " + s.Amount + " " + s.Item + " exist twice.");
                return;
            }
            inv.RemoveItem(s.Item, s.Amount);
            ZdoInventoryIO.Save(chest, inv);
            VacuumEngine.RememberContainerNames(chest, inv);
            WonderlandDebug.LogInfo("[Vacuum] peer " + s.From + " picked up " + stack + " late: " + s.Amount + " " + s.Item + " taken back out of chest " + s.Chest + ".");
        }
    }
}
