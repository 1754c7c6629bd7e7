// Stand-in for the game's ZNet, ZNetPeer and ISocket: the server's session, peers and world saving (host stand-in, not the game's code).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

public interface ISocket
{
    string GetHostName();
    bool IsConnected();
    void Close();
}

public class StandInSocket : ISocket
{
    private readonly string _host;
    private bool _open = true;
    public StandInSocket(string hostName) { _host = hostName ?? ""; }
    public string GetHostName() => _host;
    public bool IsConnected() => _open;
    public void Close() => _open = false;
}

public partial class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public ISocket m_socket;
    public ZRpc m_rpc;
    public bool m_publicRefPos;
    public Vector3 m_refPos;
    public Dictionary<string, string> m_serverSyncedPlayerData = new Dictionary<string, string>();
    internal bool m_ready;
    // ZDOIDs the server force-sent to this peer (ZDOMan.ForceSendZDO), in order.
    public readonly List<ZDOID> m_forceSentZDOs = new List<ZDOID>();

    public ZNetPeer(ISocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }

    public bool IsReady() => m_ready && m_rpc != null && m_rpc.IsConnected();
    public override string ToString() => $"{m_playerName} ({m_uid})";
}

public partial class ZNet
{
    public class PlayerInfo
    {
        public string m_name;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public static ZNet instance;
    public static Action WorldSaveStarted;
    public static Action s_onZNetStart;
    public static Dictionary<ZNetPeer, float> PeersToDisconnectAfterKick = new Dictionary<ZNetPeer, float>();
    private static long s_uid;

    private readonly bool _server;
    private readonly string _worldName;
    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();
    private bool _worldLoaded;
    private float _playerListTimer;

    public List<string> m_adminList = new List<string>();
    public List<PlayerInfo> m_players = new List<PlayerInfo>();

    public ZNet(string worldName, long uid, bool server = true)
    {
        instance = this;
        _worldName = worldName;
        _server = server;
        s_uid = uid;
    }

    public static long GetUID() => s_uid;
    public bool IsServer() => _server;
    public string GetWorldName() => _worldName;
    public List<ZNetPeer> GetPeers() => _peers;
    public ZNetPeer GetPeer(long uid) => _peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetPeer(ZRpc rpc) => rpc == null ? null : _peers.Find(p => p.m_rpc == rpc);
    public bool IsAdmin(string hostName) => hostName != null && m_adminList.Contains(hostName);
    public string GetWorldPath() => Path.Combine(Paths.ConfigPath, "worlds", _worldName + ".db");

    // A new connection: the server's RPCs are registered on the peer's ZRpc.
    public void OnNewConnection(ZNetPeer peer)
    {
        _peers.Add(peer);
        peer.m_rpc.Register("PeerInfo", (rpc, p) => RPC_PeerInfo(rpc, p.ReadPackage()));
        peer.m_rpc.Register("ServerSyncedPlayerData", (rpc, p) => RPC_ServerSyncedPlayerData(rpc, p.ReadPackage()));
        peer.m_rpc.Register("RefPos", (rpc, p) => RPC_RefPos(rpc, p.ReadVector3(), p.ReadBool()));
        ZRoutedRpc.instance?.AddPeer(peer);
        ZDOMan.instance?.AddPeer(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerLoadWorld()
    {
        if (ZDOMan.instance != null && File.Exists(GetWorldPath())) ZDOMan.instance.Load(GetWorldPath());
        ZDOID.m_loadID++;
        _worldLoaded = true;
    }

    public void SaveWorld()
    {
        WorldSaveStarted?.Invoke();
        ZDOMan.instance?.Save(GetWorldPath());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true)
    {
        if (save && _worldLoaded && _server) SaveWorld();
        foreach (var peer in _peers.ToArray()) Disconnect(peer);
        _worldLoaded = false;
    }

    // Called by the host every frame: the player list once a second.
    public void Update(float dt)
    {
        _playerListTimer += dt;
        if (_playerListTimer < 1f) return;
        _playerListTimer = 0f;
        UpdatePlayerList();
    }

    // Builds the player list from the ready peers and sends it to each of them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerList()
    {
        // This stub only rebuilds m_players and never sends the list to any peer, whereas the
        // game's server sends the player list to its connected peers.
        m_players.Clear();
        foreach (var peer in _peers)
        {
            if (!peer.IsReady()) continue;
            m_players.Add(new PlayerInfo
            {
                m_name = peer.m_playerName,
                m_publicPosition = peer.m_publicRefPos,
                m_position = peer.m_publicRefPos ? peer.m_refPos : Vector3.zero,
            });
        }
    }

    // The client's hello: long uid, string version, string name, Vector3 refPos.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        // The version string is read and thrown away here. The game's server compares it with its
        // own and also checks the password, bans and player count before it accepts the peer.
        pkg.ReadString();
        peer.m_playerName = pkg.ReadString();
        peer.m_refPos = pkg.ReadVector3();
        peer.m_ready = true;
    }

    // int count, then that many string key/value pairs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ServerSyncedPlayerData(ZRpc rpc, ZPackage data)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        for (int n = data.ReadInt(); n > 0; n--)
        {
            string key = data.ReadString();
            peer.m_serverSyncedPlayerData[key] = data.ReadString();
        }
    }

    public void RPC_RefPos(ZRpc rpc, Vector3 pos, bool publicRefPos)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_refPos = pos;
        peer.m_publicRefPos = publicRefPos;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (peer == null || !_peers.Remove(peer)) return;
        peer.m_rpc?.Close();
        ZDOMan.instance?.ReleaseZDOs(peer.m_uid);
    }
}
