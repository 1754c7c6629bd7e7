// Stand-in for the game's ZDO: a networked object's typed key/value store (host stand-in, not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;

    private Vector3 _position;
    private long _owner;
    internal ZDOMan m_man;
    internal bool m_valid;

    private readonly Dictionary<int, long> _longs = new Dictionary<int, long>();
    private readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
    private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
    private readonly Dictionary<int, string> _strings = new Dictionary<int, string>();
    private readonly Dictionary<int, byte[]> _bytes = new Dictionary<int, byte[]>();

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; _position = position; }

    public bool Persistent { get; set; }
    public ushort OwnerRevision { get; set; }
    public uint DataRevision { get; set; }

    // Valid while registered in ZDOMan; a detached ZDO (a client's copy) counts as valid too.
    public bool IsValid() => m_valid || m_man == null;

    public int GetPrefab() => m_prefab;

    public Vector3 GetPosition() => _position;
    public void SetPosition(Vector3 pos)
    {
        if (_position.Equals(pos)) return;
        MoveTo(pos);
        DataRevision++;
    }

    private void MoveTo(Vector3 pos)
    {
        Vector3 old = _position;
        _position = pos;
        if (m_man != null && m_valid) m_man.OnMoved(this, old);
    }


    public long GetOwner() => _owner;
    public bool IsOwner() => _owner != 0L && _owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid)
    {
        if (_owner == uid) return;
        _owner = uid;
        OwnerRevision++;
    }

    // ---- setters ----
    public void Set(int hash, long value) { _longs[hash] = value; DataRevision++; }
    public void Set(int hash, int value) { _ints[hash] = value; DataRevision++; }
    public void Set(int hash, float value) { _floats[hash] = value; DataRevision++; }
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(int hash, string value) { _strings[hash] = value ?? ""; DataRevision++; }
    public void Set(int hash, byte[] value) { _bytes[hash] = value; DataRevision++; }
    public void Set(string key, string value) => Set(key.GetStableHashCode(), value);

    // ---- getters ----
    public long GetLong(int hash, long defaultValue = 0L) => _longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(string key, long defaultValue = 0L) => GetLong(key.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => _ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => _floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => _ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => _strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public string GetString(string key, string defaultValue = "") => GetString(key.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => _bytes.TryGetValue(hash, out var v) ? v : defaultValue;

    // ---- wire form: prefab, position, owner, revisions, persistent, then every typed table ----
    public void Serialize(ZPackage pkg)
    {
        // The game's ZDO writes its data in a different, flag-driven layout, so packages from this
        // stub and from the game cannot be read by each other.
        pkg.Write(m_prefab);
        pkg.Write(_position);
        pkg.Write(_owner);
        pkg.Write(OwnerRevision);
        pkg.Write(DataRevision);
        pkg.Write(Persistent);
        pkg.Write(_longs.Count); foreach (var kv in _longs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(_ints.Count); foreach (var kv in _ints) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(_floats.Count); foreach (var kv in _floats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(_strings.Count); foreach (var kv in _strings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(_bytes.Count); foreach (var kv in _bytes) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
    }

    // Replaces everything; byte arrays come back as new instances.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt();
        Vector3 pos = pkg.ReadVector3();
        _owner = pkg.ReadLong();
        OwnerRevision = pkg.ReadUShort();
        DataRevision = pkg.ReadUInt();
        Persistent = pkg.ReadBool();
        _longs.Clear(); for (int i = pkg.ReadInt(); i > 0; i--) _longs[pkg.ReadInt()] = pkg.ReadLong();
        _ints.Clear(); for (int i = pkg.ReadInt(); i > 0; i--) _ints[pkg.ReadInt()] = pkg.ReadInt();
        _floats.Clear(); for (int i = pkg.ReadInt(); i > 0; i--) _floats[pkg.ReadInt()] = pkg.ReadSingle();
        _strings.Clear(); for (int i = pkg.ReadInt(); i > 0; i--) _strings[pkg.ReadInt()] = pkg.ReadString();
        _bytes.Clear(); for (int i = pkg.ReadInt(); i > 0; i--) _bytes[pkg.ReadInt()] = pkg.ReadByteArray();
        if (!_position.Equals(pos)) MoveTo(pos);
    }

    public override string ToString() => $"ZDO {m_uid} prefab {m_prefab} at {_position}";
}
