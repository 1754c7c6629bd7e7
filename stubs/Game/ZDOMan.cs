// Stand-in for the game's ZDOMan: the server's ZDO table, sector grid, ZDO RPCs and world file (host stand-in, not the game's code).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZDOMan
{
    public const float SectorSize = 64f;

    public static ZDOMan instance;
    private static long s_sessionID;

    private readonly Dictionary<ZDOID, ZDO> _objects = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<Vector2i, List<ZDO>> _sectors = new Dictionary<Vector2i, List<ZDO>>();
    private List<Vector2i> _sectorOrder;
    // Process-wide, so a later host in the same process never reuses an earlier one's ids.
    private static uint _nextUid = 1;

    public ZDOMan(long sessionID)
    {
        instance = this;
        s_sessionID = sessionID;
        ZRoutedRpc.instance?.Register("DestroyZDO", (sender, p) => RPC_DestroyZDO(sender, p.ReadPackage()));
    }

    public static long GetSessionID() => s_sessionID;

    // Called by ZNet for each new connection.
    public void AddPeer(ZNetPeer peer) => peer.m_rpc.Register("ZDOData", (rpc, p) => RPC_ZDOData(rpc, p.ReadPackage()));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var id = new ZDOID(s_sessionID, _nextUid++);
        while (_objects.ContainsKey(id)) id = new ZDOID(s_sessionID, _nextUid++);
        var zdo = new ZDO(id, position) { m_prefab = prefabHash, Persistent = true };
        zdo.SetOwner(s_sessionID);
        AddZDO(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : _objects.TryGetValue(id, out var z) ? z : null;

    public List<ZDO> GetAllZDOs() => new List<ZDO>(_objects.Values);

    internal void AddZDO(ZDO zdo)
    {
        _objects[zdo.m_uid] = zdo;
        zdo.m_man = this;
        zdo.m_valid = true;
        SectorAdd(GetSector(zdo.GetPosition()), zdo);
    }

    public void DestroyZDO(ZDO zdo)
    {
        // Unlike the game, which destroys only ZDOs this session owns and queues their ids to tell
        // other peers, this stub removes any registered ZDO locally and sends nothing.
        if (zdo == null || !_objects.TryGetValue(zdo.m_uid, out var held) || held != zdo) return;
        _objects.Remove(zdo.m_uid);
        SectorRemove(GetSector(zdo.GetPosition()), zdo);
        zdo.m_valid = false;
    }

    // Records the ZDO on the peer and sends it a ZDOData package with it.
    public void ForceSendZDO(long peerID, ZDOID id)
    {
        ZDO zdo = GetZDO(id);
        ZNetPeer peer = ZNet.instance?.GetPeer(peerID);
        if (zdo == null || peer == null) return;
        peer.m_forceSentZDOs.Add(id);
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(id);
        var data = new ZPackage();
        zdo.Serialize(data);
        pkg.Write(data);
        peer.m_rpc?.Invoke("ZDOData", pkg);
    }

    // A departing peer's ZDOs: non-persistent ones are destroyed, the rest lose their owner.
    public void ReleaseZDOs(long uid)
    {
        foreach (var zdo in GetAllZDOs())
        {
            if (zdo.GetOwner() != uid) continue;
            if (zdo.Persistent) zdo.SetOwner(0L);
            else DestroyZDO(zdo);
        }
    }

    // pkg: int count, then that many ZDOIDs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_DestroyZDO(long sender, ZPackage pkg)
    {
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) DestroyZDO(GetZDO(pkg.ReadZDOID()));
    }

    // pkg: int count, then per ZDO its ZDOID and a nested package holding ZDO.Serialize's output.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            ZDOID id = pkg.ReadZDOID();
            ZPackage data = pkg.ReadPackage();
            ZDO zdo = GetZDO(id);
            if (zdo != null) { zdo.Deserialize(data); continue; }
            zdo = new ZDO(id, Vector3.zero);
            zdo.Deserialize(data);
            AddZDO(zdo);
        }
    }

    // ---- sectors ----
    public static Vector2i GetSector(Vector3 p) =>
        new Vector2i((int)Math.Floor(p.x / SectorSize), (int)Math.Floor(p.z / SectorSize));

    internal void OnMoved(ZDO zdo, Vector3 oldPos)
    {
        Vector2i a = GetSector(oldPos), b = GetSector(zdo.GetPosition());
        if (a == b) return;
        SectorRemove(a, zdo);
        SectorAdd(b, zdo);
    }

    private void SectorAdd(Vector2i s, ZDO zdo)
    {
        if (!_sectors.TryGetValue(s, out var list)) { _sectors[s] = list = new List<ZDO>(); _sectorOrder = null; }
        list.Add(zdo);
    }

    private void SectorRemove(Vector2i s, ZDO zdo)
    {
        if (!_sectors.TryGetValue(s, out var list)) return;
        list.Remove(zdo);
        if (list.Count == 0) { _sectors.Remove(s); _sectorOrder = null; }
    }

    private List<Vector2i> SectorOrder()
    {
        if (_sectorOrder != null) return _sectorOrder;
        _sectorOrder = new List<Vector2i>(_sectors.Keys);
        _sectorOrder.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
        return _sectorOrder;
    }

    // Non-empty sectors, in a stable (x, then z) order.
    public int SectorCount => SectorOrder().Count;
    public void GetSectorObjects(int sectorIndex, List<ZDO> into) => into.AddRange(_sectors[SectorOrder()[sectorIndex]]);
    public void FindSectorObjects(Vector2i sector, List<ZDO> into) { if (_sectors.TryGetValue(sector, out var l)) into.AddRange(l); }

    // Every ZDO in the sectors overlapping the square around the circle (no exact distance filter).
    public void FindObjects(Vector3 centre, float radius, List<ZDO> into)
    {
        radius = Math.Max(0f, radius);
        Vector2i lo = GetSector(new Vector3(centre.x - radius, 0f, centre.z - radius));
        Vector2i hi = GetSector(new Vector3(centre.x + radius, 0f, centre.z + radius));
        long cells = (long)(hi.x - lo.x + 1) * (hi.y - lo.y + 1);
        if (cells > _sectors.Count)
        {
            foreach (var s in SectorOrder())
                if (s.x >= lo.x && s.x <= hi.x && s.y >= lo.y && s.y <= hi.y) into.AddRange(_sectors[s]);
            return;
        }
        for (int x = lo.x; x <= hi.x; x++)
            for (int z = lo.y; z <= hi.y; z++)
                FindSectorObjects(new Vector2i(x, z), into);
    }

    // ---- world file: the id counter, then every persistent ZDO ----
    public void Save(string path)
    {
        var pkg = new ZPackage();
        pkg.Write(_nextUid);
        var keep = GetAllZDOs().FindAll(z => z.Persistent);
        pkg.Write(keep.Count);
        foreach (var zdo in keep)
        {
            pkg.Write(zdo.m_uid);
            var data = new ZPackage();
            zdo.Serialize(data);
            pkg.Write(data);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        string tmp = path + ".new";
        File.WriteAllBytes(tmp, pkg.GetArray());
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
    }

    public void Load(string path)
    {
        var pkg = new ZPackage(File.ReadAllBytes(path));
        _objects.Clear();
        _sectors.Clear();
        _sectorOrder = null;
        _nextUid = Math.Max(_nextUid, pkg.ReadUInt());
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            var zdo = new ZDO(pkg.ReadZDOID(), Vector3.zero);
            zdo.Deserialize(pkg.ReadPackage());
            AddZDO(zdo);
        }
    }
}
