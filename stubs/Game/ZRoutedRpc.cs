// Stand-in for the game's ZRoutedRpc: RPCs routed through the server to peers (host stand-in, not the game's code).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    private readonly bool _server;
    private readonly Dictionary<int, Action<long, ZPackage>> _handlers = new Dictionary<int, Action<long, ZPackage>>();
    private long _msgID;


    public ZRoutedRpc(bool server)
    {
        _server = server;
        instance = this;
    }

    private static long MyID => ZNet.GetUID();

    // Called by ZNet for each new connection.
    public void AddPeer(ZNetPeer peer) => peer.m_rpc.Register("RoutedRPC", (rpc, p) => RPC_RoutedRPC(rpc, p.ReadPackage()));

    // The handler gets the sender and the routed parameters package (positioned at 0).
    public void Register(string name, Action<long, ZPackage> handler) => _handlers[name.GetStableHashCode()] = handler;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] args) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, args);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] args)
    {
        var data = new RoutedRPCData
        {
            m_msgID = MyID + ++_msgID,
            m_senderPeerID = MyID,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode(),
        };
        ZRpc.Serialize(args, ref data.m_parameters);
        data.m_parameters.SetPos(0);
        if (targetPeerID == Everybody || targetPeerID != MyID) RouteRPC(data);
        if (targetPeerID == Everybody || targetPeerID == MyID) HandleRoutedRPC(data);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (data.m_targetPeerID == MyID || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
        if (data.m_targetPeerID != MyID) RouteRPC(data);
    }

    // Sends to the target peer, or to every peer but the sender.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RouteRPC(RoutedRPCData rpcData)
    {
        if (!_server || ZNet.instance == null) return;
        var pkg = new ZPackage();
        rpcData.Serialize(pkg);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToArray())
        {
            if (peer.m_uid == rpcData.m_senderPeerID || !peer.IsReady()) continue;
            if (rpcData.m_targetPeerID != Everybody && peer.m_uid != rpcData.m_targetPeerID) continue;
            peer.m_rpc?.Invoke("RoutedRPC", pkg);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleRoutedRPC(RoutedRPCData data)
    {
        // Calls aimed at a ZDO are dropped here without running anything. The game instead finds
        // the ZDO's network view and lets that view handle the call, so only calls with no target
        // ZDO reach the handlers registered with Register.
        if (!data.m_targetZDO.IsNone()) return;
        if (!_handlers.TryGetValue(data.m_methodHash, out var handler)) return;
        data.m_parameters.SetPos(0);
        handler(data.m_senderPeerID, data.m_parameters);
    }
}
