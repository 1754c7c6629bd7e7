using System.Collections.Generic;
using UnityEngine;
using Wonderland.Subsystems.ItemFlow;

namespace Wonderland.Subsystems.Companion
{
    /// <summary>The vacuum's transport to companion clients: positions, feature checks and pushes.</summary>
    internal interface IVacuumHost
    {
        bool PeerOffers(long peerUid);
        bool TryCharacterPosition(long peerUid, out Vector3 position);
        bool SendOffers(long peerUid, List<OfferItem> offers);
        /// <summary>Appends the peers that take "moved" pushes, with their positions; does not clear.</summary>
        void ToastPeers(List<KeyValuePair<long, Vector3>> into);
        bool SendMoved(long peerUid, List<MovedItem> items);
        bool SendPrefsChanged(long peerUid, ZDOID chest, ContainerPrefsData prefs);
    }
}
