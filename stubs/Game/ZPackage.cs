// Stand-in for the game's ZPackage: a little-endian byte buffer with a read/write position (host stand-in, not the game's code).
using System;
using System.Text;
using UnityEngine;

public class ZPackage
{
    private byte[] _buf;
    private int _size;
    private int _pos;

    public ZPackage() { _buf = new byte[32]; }

    public ZPackage(byte[] data)
    {
        // Null data gives an empty package here. The game's constructor writes the array into a
        // MemoryStream, which throws on null.
        _buf = data == null ? new byte[0] : (byte[])data.Clone();
        _size = _buf.Length;
    }


    public int GetPos() => _pos;
    public void SetPos(int pos)
    {
        if (pos < 0 || pos > _size) throw new ArgumentOutOfRangeException(nameof(pos));
        _pos = pos;
    }

    public byte[] GetArray()
    {
        var a = new byte[_size];
        Buffer.BlockCopy(_buf, 0, a, 0, _size);
        return a;
    }


    // ---- writing (at the position, growing the buffer) ----
    private void Put(byte[] src, int offset, int count)
    {
        if (_pos + count > _buf.Length) Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _pos + count));
        Buffer.BlockCopy(src, offset, _buf, _pos, count);
        _pos += count;
        if (_pos > _size) _size = _pos;
    }

    private void PutLE(byte[] bytes)
    {
        if (!BitConverter.IsLittleEndian) Array.Reverse(bytes);
        Put(bytes, 0, bytes.Length);
    }

    public void Write(byte v) => Put(new[] { v }, 0, 1);
    public void Write(bool v) => Write(v ? (byte)1 : (byte)0);
    public void Write(ushort v) => PutLE(BitConverter.GetBytes(v));
    public void Write(int v) => PutLE(BitConverter.GetBytes(v));
    public void Write(uint v) => PutLE(BitConverter.GetBytes(v));
    public void Write(long v) => PutLE(BitConverter.GetBytes(v));
    public void Write(float v) => PutLE(BitConverter.GetBytes(v));

    public void Write(string v)
    {
        // Here a null string is written as empty, with a 4-byte int length. The game's ZPackage
        // hands strings to BinaryWriter, which writes a 7-bit encoded length and throws on null.
        byte[] b = Encoding.UTF8.GetBytes(v ?? "");
        Write(b.Length);
        Put(b, 0, b.Length);
    }

    public void Write(byte[] v)
    {
        v = v ?? new byte[0];
        Write(v.Length);
        Put(v, 0, v.Length);
    }

    public void Write(ZPackage pkg) => Write(pkg == null ? new byte[0] : pkg.GetArray());
    public void Write(ZDOID id) { Write(id.UserID); Write(id.ID); }
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }

    // ---- reading ----
    private int Take(int count)
    {
        if (count < 0 || _pos + count > _size) throw new System.IO.EndOfStreamException("ZPackage: read past the end");
        int at = _pos;
        _pos += count;
        return at;
    }

    private byte[] TakeLE(int count)
    {
        var b = new byte[count];
        Buffer.BlockCopy(_buf, Take(count), b, 0, count);
        if (!BitConverter.IsLittleEndian) Array.Reverse(b);
        return b;
    }

    public byte ReadByte() => _buf[Take(1)];
    public bool ReadBool() => ReadByte() != 0;
    public ushort ReadUShort() => BitConverter.ToUInt16(TakeLE(2), 0);
    public int ReadInt() => BitConverter.ToInt32(TakeLE(4), 0);
    public uint ReadUInt() => BitConverter.ToUInt32(TakeLE(4), 0);
    public long ReadLong() => BitConverter.ToInt64(TakeLE(8), 0);
    public float ReadSingle() => BitConverter.ToSingle(TakeLE(4), 0);

    public byte[] ReadByteArray()
    {
        int n = ReadInt();
        int at = Take(n);
        var b = new byte[n];
        Buffer.BlockCopy(_buf, at, b, 0, n);
        return b;
    }

    public string ReadString()
    {
        int n = ReadInt();
        return Encoding.UTF8.GetString(_buf, Take(n), n);
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
}
