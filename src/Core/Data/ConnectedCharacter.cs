/*
 * Pairs a connected peer with its character's ZDO and reads the player's id, name, position and
 * platform from that pair, falling back to the peer's own data or to fixed values where the ZDO
 * has none. ConnectedCharacters.All builds a new list on every call, keeping only peers whose
 * character ZDO exists and is valid.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Wonderland.Core.Data
{
    /// <summary>A connected peer and its character as the server's ZDOs know it.</summary>
    public readonly struct ConnectedCharacter
    {
        public readonly ZNetPeer Peer;
        public readonly ZDO Zdo;

        public ConnectedCharacter(ZNetPeer peer, ZDO characterZdo)
        {
            Peer = peer;
            Zdo = characterZdo;
        }

        /// <summary>0 until the character's player id shows up.</summary>
        public long PlayerId => Zdo?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;

        public string Name
        {
            get
            {
                string name = Zdo?.GetString(ZDOVars.s_playerName, "");
                // An empty ZDO name falls back to the peer's player name, and to "?" when there is
                // no peer or its name is null.
                return string.IsNullOrEmpty(name) ? Peer?.m_playerName ?? "?" : name;
            }
        }

        public Vector3 Position => Zdo != null ? Zdo.GetPosition() : default;

        public string Platform => PeerPlatform.Label(Peer);
    }

    public static class ConnectedCharacters
    {
        /// <summary>Every ready peer with a valid character ZDO.</summary>
        public static IReadOnlyList<ConnectedCharacter> All()
        {
            var list = new List<ConnectedCharacter>();
            // Before the network or the ZDO store exists, callers get an empty list, not null.
            if (ZNet.instance == null || ZDOMan.instance == null) return list;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Peers still connecting or without a character id are skipped before any ZDO
                // lookup.
                if (!peer.IsReady() || peer.m_characterID.IsNone()) continue;
                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo != null && zdo.IsValid()) list.Add(new ConnectedCharacter(peer, zdo));
            }
            return list;
        }
    }
}
