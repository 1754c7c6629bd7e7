/*
 * Defines the byte-level format both ends of a channel use to talk to each other. LinkWriter
 * appends little-endian primitives, length-prefixed strings and blobs, and list counts into a
 * growing buffer. LinkReader walks a bounded slice of received bytes and throws
 * LinkFormatException when a field would run past the end or over its limit. LinkEnvelope puts a
 * magic byte and a kind byte before every message, then lets a caller-supplied delegate append the
 * body. The format has no field tags, so each message class's Write and static Read must visit
 * fields in the same order; ParamBag instead stores keyed blobs and falls back to defaults when a
 * value is malformed.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace AliceLink
{
    /*
     * AliceLink — the binary wire contract for Alice's loopback channels.
     *
     * Conventions: little-endian multi-byte integers; f32 on the wire in place of a
     * float (every coordinate and radius). Strings are u16 length-prefixed UTF-8,
     * blobs are u32 length-prefixed, both checked against a limit; on the read side
     * short or oversized data throws, which the caller turns into a disconnect.
     */

    /// <summary>Thrown whenever bytes off either socket fail validation. Always means "drop this connection".</summary>
    public sealed class LinkFormatException : Exception
    {
        public LinkFormatException(string message) : base(message) { }
    }

    /// <summary>
    /// A ZDO reference. Zero user AND zero id is the explicit "no object".
    /// </summary>
    public readonly struct ZdoRef : IEquatable<ZdoRef>
    {
        public readonly long User;
        public readonly uint Id;

        public ZdoRef(long user, uint id) { User = user; Id = id; }

        /// <summary>
        /// Only the pair (0, 0) counts as none; a ref with user 0 and a nonzero id is a real
        /// reference.
        /// </summary>
        public bool IsNone { get { return User == 0 && Id == 0; } }

        public bool Equals(ZdoRef other) { return User == other.User && Id == other.Id; }
        public override bool Equals(object obj) { return obj is ZdoRef a && Equals(a); }
        /// <summary>
        /// Folds the 64-bit user into 32 bits by XORing its high half into its low half, multiplies
        /// by 397 (unchecked lets it wrap), then XORs in the id. Example: user 1, id 2 gives 1 *
        /// 397 ^ 2 = 399.
        /// </summary>
        public override int GetHashCode() { unchecked { return ((int)(User ^ (User >> 32)) * 397) ^ (int)Id; } }
        /// <summary>
        /// Prints as "user:id", for example "1:2".
        /// </summary>
        public override string ToString() { return User + ":" + Id; }
        public static bool operator ==(ZdoRef a, ZdoRef b) { return a.Equals(b); }
        public static bool operator !=(ZdoRef a, ZdoRef b) { return !a.Equals(b); }
    }

    /// <summary>Append-only little-endian builder over a byte[].</summary>
    public sealed class LinkWriter
    {
        /// <summary>
        /// Only the first _len bytes hold output; anything after them is spare capacity left by
        /// growth.
        /// </summary>
        private byte[] _buf;
        private int _len;

        /// <summary>
        /// The floor of 16 matters because Ensure grows by doubling, and doubling a zero-length
        /// buffer would never reach the needed size.
        /// </summary>
        public LinkWriter(int capacity = 128) { _buf = new byte[Math.Max(16, capacity)]; }
        public int Length { get { return _len; } }
        /// <summary>
        /// Copies exactly _len bytes, so spare capacity never reaches the output and the writer can
        /// keep appending afterwards.
        /// </summary>
        public byte[] ToArray() { var a = new byte[_len]; Buffer.BlockCopy(_buf, 0, a, 0, _len); return a; }

        private void Ensure(int extra)
        {
            // Grows only when the write would not fit. Example: a 16-byte buffer holding 14 bytes,
            // asked for 40 more, tries 32 and then 64, which is the first size at least 54.
            if (_len + extra <= _buf.Length) return;
            int n = _buf.Length * 2;
            while (n < _len + extra) n *= 2;
            Array.Resize(ref _buf, n);
        }

        /// <summary>
        /// Every append returns this, so encoders chain calls in wire order.
        /// </summary>
        public LinkWriter U8(byte v) { Ensure(1); _buf[_len++] = v; return this; }
        public LinkWriter Bool(bool v) { return U8(v ? (byte)1 : (byte)0); }
        /// <summary>
        /// Low byte first, so 0x1234 goes out as 34 12.
        /// </summary>
        public LinkWriter U16(ushort v) { Ensure(2); _buf[_len++] = (byte)v; _buf[_len++] = (byte)(v >> 8); return this; }
        public LinkWriter U32(uint v) { Ensure(4); _buf[_len++] = (byte)v; _buf[_len++] = (byte)(v >> 8); _buf[_len++] = (byte)(v >> 16); _buf[_len++] = (byte)(v >> 24); return this; }
        public LinkWriter I32(int v) { return U32((uint)v); }
        /// <summary>
        /// Casting to ulong makes the shifts logical, so byte i is bits 8i to 8i+7; for example, -1
        /// encodes as eight 0xFF bytes.
        /// </summary>
        public LinkWriter I64(long v) { Ensure(8); ulong u = (ulong)v; for (int i = 0; i < 8; i++) _buf[_len++] = (byte)(u >> (8 * i)); return this; }
        public LinkWriter F32(float v)
        {
            // BitConverter gives host byte order; reversing on big-endian hosts keeps the wire
            // little-endian IEEE 754 single precision on any machine.
            var four = BitConverter.GetBytes(v);
            if (!BitConverter.IsLittleEndian) Array.Reverse(four);
            Ensure(4);
            Buffer.BlockCopy(four, 0, _buf, _len, 4);
            _len += 4;
            return this;
        }
        public LinkWriter Str(string s, int maxBytes = LinkLimits.MaxString)
        {
            // A null string is encoded as an empty one, which is just a zero length prefix; this
            // encoder replaces unpaired surrogates instead of throwing.
            var b = Utf8.GetBytes(s ?? "");
            // The limit counts UTF-8 bytes, not characters, so "é" uses 2 of the budget; the
            // 0xFFFF bound is there because the prefix is a u16.
            if (b.Length > maxBytes || b.Length > 0xFFFF) throw new ArgumentException("string of " + b.Length + " bytes exceeds the limit of " + maxBytes);
            U16((ushort)b.Length);
            Ensure(b.Length);
            Buffer.BlockCopy(b, 0, _buf, _len, b.Length);
            _len += b.Length;
            return this;
        }
        public LinkWriter Bytes(byte[] b)
        {
            // A four-byte length then the payload. The size cap is applied by the reader through
            // the maxLen it passes to LinkReader.Bytes.
            U32((uint)b.Length);
            Ensure(b.Length);
            Buffer.BlockCopy(b, 0, _buf, _len, b.Length);
            _len += b.Length;
            return this;
        }
        /// <summary>Append already-encoded bytes verbatim (embedding one message inside another).</summary>
        public LinkWriter Raw(byte[] b)
        {
            Ensure(b.Length);
            Buffer.BlockCopy(b, 0, _buf, _len, b.Length);
            _len += b.Length;
            return this;
        }
        /// <summary>
        /// Twelve bytes: the 8-byte user followed by the 4-byte id, the same order LinkReader.Ref
        /// reads.
        /// </summary>
        public LinkWriter Ref(ZdoRef r) { return I64(r.User).U32(r.Id); }
        public LinkWriter Vec3(float x, float y, float z) { return F32(x).F32(y).F32(z); }
        /// <summary>
        /// The range check runs before the ushort cast, so an oversized or negative count throws
        /// instead of being truncated.
        /// </summary>
        public LinkWriter Count(int n) { if (n < 0 || n > LinkLimits.MaxList) throw new ArgumentException("list of " + n + " elements exceeds the limit of " + LinkLimits.MaxList); return U16((ushort)n); }

        /// <summary>
        /// No byte-order mark, and invalid UTF-16 is substituted rather than rejected.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, false);
    }

    /// <summary>
    /// Little-endian reader over a byte[] slice. Every get throws
    /// <see cref="LinkFormatException"/> on short data — this type owns its own
    /// bounds, callers own nothing.
    /// </summary>
    public sealed class LinkReader
    {
        /// <summary>
        /// The caller's array is kept by reference, so it must not change while this reader is in
        /// use.
        /// </summary>
        private readonly byte[] _b;
        private readonly int _end;
        private int _p;

        /// <summary>
        /// A null array is sent through with length 0 so the main constructor reports it as "bad
        /// buffer".
        /// </summary>
        public LinkReader(byte[] data) : this(data, 0, data == null ? 0 : data.Length) { }
        public LinkReader(byte[] data, int offset, int length)
        {
            if (data == null || offset < 0 || length < 0 || offset + length > data.Length) throw new LinkFormatException("bad buffer");
            // The whole-message cap is checked up front, so every later field check works inside
            // an already bounded slice.
            if (length > LinkLimits.MaxPacket) throw new LinkFormatException("message of " + length + " bytes exceeds the limit of " + LinkLimits.MaxPacket);
            _b = data; _p = offset; _end = offset + length;
        }

        public int Remaining { get { return _end - _p; } }

        /// <summary>
        /// Every read calls this before touching any byte, so a failed read leaves _p where it was.
        /// </summary>
        private void Need(int n) { if (n < 0 || n > _end - _p) throw new LinkFormatException("truncated message (need " + n + ", have " + (_end - _p) + ")"); }

        public byte U8() { Need(1); return _b[_p++]; }
        public bool Bool() { return U8() != 0; }
        public ushort U16() { Need(2); ushort v = (ushort)(_b[_p] | (_b[_p + 1] << 8)); _p += 2; return v; }
        public uint U32() { Need(4); uint v = (uint)(_b[_p] | (_b[_p + 1] << 8) | (_b[_p + 2] << 16) | (_b[_p + 3] << 24)); _p += 4; return v; }
        /// <summary>
        /// Reinterprets the same four bytes, so 0xFFFFFFFF reads back as -1.
        /// </summary>
        public int I32() { return (int)U32(); }
        public long I64() { Need(8); ulong v = 0; for (int i = 0; i < 8; i++) v |= (ulong)_b[_p + i] << (8 * i); _p += 8; return (long)v; }
        public float F32()
        {
            Need(4);
            // Copies into a fresh array so the big-endian reversal never changes the caller's
            // buffer.
            var four = new byte[4];
            Buffer.BlockCopy(_b, _p, four, 0, 4);
            _p += 4;
            if (!BitConverter.IsLittleEndian) Array.Reverse(four);
            return BitConverter.ToSingle(four, 0);
        }
        public string Str(int maxBytes = LinkLimits.MaxString)
        {
            // The declared length is checked against maxBytes before Need, so an oversized claim
            // fails with the limit message even when that many bytes are not present.
            int n = U16();
            if (n > maxBytes) throw new LinkFormatException("string of " + n + " bytes exceeds the limit of " + maxBytes);
            Need(n);
            try
            {
                // The strict decoder throws on malformed sequences (DecoderFallbackException is an
                // ArgumentException), and this is turned into LinkFormatException; _p moves only
                // when decoding succeeds.
                string s = StrictUtf8.GetString(_b, _p, n);
                _p += n;
                return s;
            }
            catch (ArgumentException)
            {
                throw new LinkFormatException("string is not valid UTF-8");
            }
        }
        public byte[] Bytes(int maxLen)
        {
            uint n = U32();
            // With a non-negative maxLen, comparing as uint means a prefix above int.MaxValue is
            // rejected here before it is ever cast to int.
            if (n > (uint)maxLen) throw new LinkFormatException("blob of " + n + " bytes exceeds the limit of " + maxLen);
            Need((int)n);
            var r = new byte[n];
            Buffer.BlockCopy(_b, _p, r, 0, (int)n);
            _p += (int)n;
            return r;
        }
        public ZdoRef Ref() { long u = I64(); uint id = U32(); return new ZdoRef(u, id); }
        public void Vec3(out float x, out float y, out float z) { x = F32(); y = F32(); z = F32(); }
        /// <summary>
        /// Defaults to the global list cap; message types with smaller lists pass their own
        /// maximum.
        /// </summary>
        public int Count(int max = LinkLimits.MaxList) { int n = U16(); if (n > max) throw new LinkFormatException("list of " + n + " elements exceeds the limit of " + max); return n; }
        /// <summary>
        /// Takes everything left and moves to the end, so a later Remaining is 0; at the end
        /// already, it returns an empty array.
        /// </summary>
        public byte[] Rest()
        {
            var r = new byte[_end - _p];
            Buffer.BlockCopy(_b, _p, r, 0, r.Length);
            _p = _end;
            return r;
        }

        /// <summary>
        /// Throws on invalid input, unlike the writer's encoder, so bad text on the wire becomes a
        /// format error.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
    }

    /// <summary>Outer framing shared by control datagrams and data payloads.</summary>
    public static class LinkEnvelope
    {
        /// <summary>
        /// Every message starts with the magic byte 0xA1 followed by the kind byte.
        /// </summary>
        public static LinkWriter Begin(MsgKind kind) { return new LinkWriter().U8(0xA1).U8((byte)kind); }

        /// <summary>
        /// Check the magic byte and read the kind byte at offset 1; the returned
        /// reader is positioned at the message body.
        /// </summary>
        public static LinkReader Open(byte[] data, out MsgKind kind)
        {
            var r = new LinkReader(data);
            // Checking for two bytes first means a one-byte input is reported as "not an Alice
            // message" rather than as truncated.
            if (r.Remaining < 2 || r.U8() != 0xA1) throw new LinkFormatException("not an Alice message");
            // Any byte value becomes a MsgKind here; mapping it to a handler is left to the
            // caller.
            kind = (MsgKind)r.U8();
            return r;
        }

        public static byte[] EncodeAdvertise(AdvertiseMsg m) { var w = Begin(MsgKind.Advertise); m.Write(w); return w.ToArray(); }
        public static byte[] EncodeHello(HelloMsg m) { var w = Begin(MsgKind.Hello); m.Write(w); return w.ToArray(); }
        public static byte[] EncodeWelcome(WelcomeMsg m) { var w = Begin(MsgKind.Welcome); m.Write(w); return w.ToArray(); }
        /// <summary>
        /// Layout is magic, kind, u32 id, op byte, then the body, so the body starts at offset 7;
        /// the optional delegate appends it in place.
        /// </summary>
        public static byte[] EncodeRequest(uint id, Op op, Action<LinkWriter> body = null)
        {
            var w = Begin(MsgKind.Request).U32(id).U8((byte)op);
            if (body != null) body(w);
            return w.ToArray();
        }
        /// <summary>
        /// Same layout as a request with a status byte in place of the op, so a reply can be
        /// matched to its request by id.
        /// </summary>
        public static byte[] EncodeReply(uint id, Status status, Action<LinkWriter> body = null)
        {
            var w = Begin(MsgKind.Reply).U32(id).U8((byte)status);
            if (body != null) body(w);
            return w.ToArray();
        }
        /// <summary>
        /// Pushes carry no id: magic, kind, event byte, then the body from offset 3.
        /// </summary>
        public static byte[] EncodePush(PushEvent evt, Action<LinkWriter> body = null)
        {
            var w = Begin(MsgKind.Push).U8((byte)evt);
            if (body != null) body(w);
            return w.ToArray();
        }
    }

    public sealed class AdvertiseMsg
    {
        public ushort ProtoMin = 1;
        public ushort ProtoMax = 1;
        public string ServerVersion = "";
        public uint Nonce;

        /// <summary>
        /// Wire layout is ProtoMin, ProtoMax, the version string (at most 64 bytes), then Nonce;
        /// Read uses the same 64-byte cap.
        /// </summary>
        public void Write(LinkWriter w) { w.U16(ProtoMin).U16(ProtoMax).Str(ServerVersion, 64).U32(Nonce); }
        public static AdvertiseMsg Read(LinkReader r) { return new AdvertiseMsg { ProtoMin = r.U16(), ProtoMax = r.U16(), ServerVersion = r.Str(64), Nonce = r.U32() }; }
    }

    public sealed class HelloMsg
    {
        public ushort ProtoMin = 1;
        public ushort ProtoMax = 1;
        public string ClientVersion = "";
        public Feature Features;
        public uint Nonce;

        /// <summary>
        /// Features travels as a 32-bit bit set between the version string and the nonce.
        /// </summary>
        public void Write(LinkWriter w) { w.U16(ProtoMin).U16(ProtoMax).Str(ClientVersion, 64).U32((uint)Features).U32(Nonce); }
        public static HelloMsg Read(LinkReader r) { return new HelloMsg { ProtoMin = r.U16(), ProtoMax = r.U16(), ClientVersion = r.Str(64), Features = (Feature)r.U32(), Nonce = r.U32() }; }
    }

    public sealed class WelcomeMsg
    {
        public ushort Proto;
        public ParamBag Params = new ParamBag();
        public Feature Features;

        /// <summary>
        /// The wire order (Proto, Features, Params) differs from the declaration order;
        /// object-initializer assignments run left to right, which is what makes Read consume
        /// fields in wire order.
        /// </summary>
        public void Write(LinkWriter w) { w.U16(Proto).U32((uint)Features); Params.Write(w); }
        public static WelcomeMsg Read(LinkReader r) { return new WelcomeMsg { Proto = r.U16(), Features = (Feature)r.U32(), Params = ParamBag.Read(r) }; }
    }

    // Parameters: keys are named, every field is independently optional, values
    // are blobs. Unknown keys are carried and ignored; a missing key means the
    // caller's fallback, a present-but-malformed value is treated like a missing one.

    /// <summary>One wire ContainerSpec entry.</summary>
    public readonly struct ContainerSpec
    {
        public readonly string Prefab;
        public readonly byte Width;
        public readonly byte Height;
        public ContainerSpec(string prefab, byte width, byte height) { Prefab = prefab; Width = width; Height = height; }
    }

    public sealed class ParamBag
    {
        /// <summary>
        /// Keyed by the raw byte so keys that ParamKey does not define survive a Read and Write
        /// round trip; the sorted map makes Write emit keys in ascending order.
        /// </summary>
        private readonly SortedDictionary<byte, byte[]> _d = new SortedDictionary<byte, byte[]>();

        public int Count { get { return _d.Count; } }
        public bool Has(ParamKey key) { return _d.ContainsKey((byte)key); }

        /// <summary>
        /// Setting a key that is already present replaces its value; the array is stored as given,
        /// without a copy.
        /// </summary>
        public ParamBag SetBlob(ParamKey key, byte[] blob)
        {
            if (blob.Length > LinkLimits.MaxParamBlob) throw new ArgumentException("param " + key + " of " + blob.Length + " bytes exceeds the limit of " + LinkLimits.MaxParamBlob);
            _d[(byte)key] = blob;
            return this;
        }
        public ParamBag SetF32(ParamKey key, float v) { return SetBlob(key, new LinkWriter(4).F32(v).ToArray()); }
        public ParamBag SetU16(ParamKey key, ushort v) { return SetBlob(key, new LinkWriter(2).U16(v).ToArray()); }

        public float GetF32(ParamKey key, float fallback)
        {
            try
            {
                // A stored value shorter than four bytes gives the fallback, and bytes after the
                // first four are ignored; the catch also covers the reader constructor rejecting
                // the blob.
                return _d.TryGetValue((byte)key, out var b) && b.Length >= 4 ? new LinkReader(b).F32() : fallback;
            }
            catch (LinkFormatException)
            {
                return fallback;
            }
        }
        public ushort GetU16(ParamKey key, ushort fallback)
        {
            try
            {
                return _d.TryGetValue((byte)key, out var b) && b.Length >= 2 ? new LinkReader(b).U16() : fallback;
            }
            catch (LinkFormatException)
            {
                return fallback;
            }
        }

        /// <summary>
        /// The capacity is only a first guess; the count uses the global list cap, each prefab is
        /// limited to 96 bytes, and SetBlob throws ArgumentException if the finished blob exceeds
        /// the parameter limit.
        /// </summary>
        public ParamBag SetSpecs(IList<ContainerSpec> specs)
        {
            var w = new LinkWriter(specs.Count * 24 + 4).Count(specs.Count);
            // Each entry is a u16-prefixed prefab name followed by one width byte and one height
            // byte.
            foreach (ContainerSpec s in specs) w.Str(s.Prefab, 96).U8(s.Width).U8(s.Height);
            return SetBlob(ParamKey.ContainerSpecs, w.ToArray());
        }
        /// <summary>
        /// Either every entry decodes or the result is empty: a missing key gives an empty list,
        /// and a malformed blob clears entries already added.
        /// </summary>
        public List<ContainerSpec> GetSpecs()
        {
            var r = new List<ContainerSpec>();
            try
            {
                if (_d.TryGetValue((byte)ParamKey.ContainerSpecs, out var b))
                {
                    var lr = new LinkReader(b);
                    int n = lr.Count();
                    // C# evaluates arguments left to right, so the name, then width, then height
                    // are read in wire order.
                    for (int i = 0; i < n; i++) r.Add(new ContainerSpec(lr.Str(96), lr.U8(), lr.U8()));
                }
            }
            catch (LinkFormatException)
            {
                r.Clear();
            }
            return r;
        }

        public void Write(LinkWriter w)
        {
            // A u16 entry count, then for each entry its key byte and its u32-length-prefixed
            // blob.
            w.U16((ushort)_d.Count);
            foreach (KeyValuePair<byte, byte[]> kv in _d) w.U8(kv.Key).Bytes(kv.Value);
        }
        public static ParamBag Read(LinkReader r)
        {
            var p = new ParamBag();
            int n = r.U16();
            // More than 255 entries cannot all have distinct one-byte keys, so a larger count is
            // rejected; repeated keys are accepted, and the last value for a key wins.
            if (n > 255) throw new LinkFormatException("param bag of " + n + " entries");
            for (int i = 0; i < n; i++)
            {
                byte key = r.U8();
                p._d[key] = r.Bytes(LinkLimits.MaxParamBlob); // whole-message cap still applies
            }
            return p;
        }
    }

    /// <summary>One station's observation (wire element).</summary>
    public sealed class StationStatus
    {
        public ZdoRef Id;
        public StationKind Kind;
        public StationFlags Flags;
        public StationReason Reason;
        /// <summary>
        /// Unless it is set, an encoded status carries the largest u16 value here.
        /// </summary>
        public ushort NoteAgeSeconds = 65535;
        public string Prefab = "";
        public float X, Y, Z;

        /// <summary>
        /// Each of these three properties tests a single bit of Flags.
        /// </summary>
        public bool Enabled { get { return (Flags & StationFlags.Enabled) != 0; } }
        public bool FuelOn { get { return (Flags & StationFlags.FuelOn) != 0; } }
        public bool OreOn { get { return (Flags & StationFlags.OreOn) != 0; } }

        /// <summary>
        /// Example with prefab "abc": 12 (ref) + 5 (string) + 3 (kind, flags, reason) + 2 (age) +
        /// 12 (position) = 34 bytes.
        /// </summary>
        public void Write(LinkWriter w) { w.Ref(Id).Str(Prefab, 96).U8((byte)Kind).U8((byte)Flags).U8((byte)Reason).U16(NoteAgeSeconds).Vec3(X, Y, Z); }
        public static StationStatus Read(LinkReader r)
        {
            var s = new StationStatus { Id = r.Ref(), Prefab = r.Str(96), Kind = (StationKind)r.U8(), Flags = (StationFlags)r.U8(), Reason = (StationReason)r.U8(), NoteAgeSeconds = r.U16() };
            // The coordinates are read after the initializer because out arguments cannot target
            // fields of an object that is still being initialized.
            r.Vec3(out s.X, out s.Y, out s.Z);
            return s;
        }

        public static void WriteList(LinkWriter w, IList<StationStatus> list)
        {
            w.Count(list.Count);
            foreach (StationStatus s in list) s.Write(w);
        }
        public static List<StationStatus> ReadList(LinkReader r)
        {
            // The preallocated capacity is safe because Count has already bounded n.
            int n = r.Count();
            var list = new List<StationStatus>(n);
            for (int i = 0; i < n; i++) list.Add(Read(r));
            return list;
        }
    }

    public sealed class QueryStationsReq
    {
        public const byte ModeAround = 0;
        public const byte ModeIds = 1;
        public byte Mode;
        public float Radius;
        public List<ZdoRef> Ids = new List<ZdoRef>();

        public void Write(LinkWriter w)
        {
            // Radius and the id list are written whatever the mode, so both modes share one
            // layout.
            w.U8(Mode).F32(Radius).Count(Ids.Count);
            foreach (ZdoRef id in Ids) w.Ref(id);
        }
        public static QueryStationsReq Read(LinkReader r)
        {
            var q = new QueryStationsReq { Mode = r.U8(), Radius = r.F32() };
            int n = r.Count();
            for (int i = 0; i < n; i++) q.Ids.Add(r.Ref());
            return q;
        }
    }

    public sealed class SetStationPrefsReq
    {
        public ZdoRef Id;
        public StationFlags Mask;
        public StationFlags Values;
        public bool Toggle;

        /// <summary>
        /// Four fields in wire order: the 12-byte ref, then Mask, Values and Toggle as one byte
        /// each.
        /// </summary>
        public void Write(LinkWriter w) { w.Ref(Id).U8((byte)Mask).U8((byte)Values).Bool(Toggle); }
        public static SetStationPrefsReq Read(LinkReader r) { return new SetStationPrefsReq { Id = r.Ref(), Mask = (StationFlags)r.U8(), Values = (StationFlags)r.U8(), Toggle = r.Bool() }; }
    }

    public sealed class SetStationsInAreaReq
    {
        public AreaAction Action;
        public float Radius;

        public void Write(LinkWriter w) { w.U8((byte)Action).F32(Radius); }
        public static SetStationsInAreaReq Read(LinkReader r) { return new SetStationsInAreaReq { Action = (AreaAction)r.U8(), Radius = r.F32() }; }
    }

    public sealed class OpenContainerReq
    {
        public ZdoRef Id;
        public void Write(LinkWriter w) { w.Ref(Id); }
        public static OpenContainerReq Read(LinkReader r) { return new OpenContainerReq { Id = r.Ref() }; }
    }

    public sealed class CraftNeed
    {
        public const int MaxLines = 32;
        public string Item = "";
        public ushort Amount;

        public void Write(LinkWriter w) { w.Str(Item, 96).U16(Amount); }
        public static CraftNeed Read(LinkReader r) { return new CraftNeed { Item = r.Str(96), Amount = r.U16() }; }

        public static void WriteList(LinkWriter w, IList<CraftNeed> list)
        {
            // This smaller cap is checked before Count, so a long list fails with the
            // craft-specific message.
            if (list.Count > MaxLines) throw new ArgumentException("craft list of " + list.Count + " lines exceeds the limit of " + MaxLines);
            w.Count(list.Count);
            foreach (CraftNeed n in list) n.Write(w);
        }
        public static List<CraftNeed> ReadList(LinkReader r)
        {
            int n = r.Count(MaxLines);
            var list = new List<CraftNeed>(n);
            for (int i = 0; i < n; i++) list.Add(Read(r));
            return list;
        }
    }

    public sealed class CraftReserveReq
    {
        public ZdoRef Station;
        public List<CraftNeed> Needs = new List<CraftNeed>();
        public CraftPurpose Purpose;

        public void Write(LinkWriter w) { w.Ref(Station); CraftNeed.WriteList(w, Needs); w.U8((byte)Purpose); }
        public static CraftReserveReq Read(LinkReader r)
        {
            // Purpose is the last field and is optional: a request that ends right after the needs
            // list decodes with Purpose 0, because Remaining measures to the end of the whole
            // message.
            return new CraftReserveReq { Station = r.Ref(), Needs = CraftNeed.ReadList(r), Purpose = (CraftPurpose)(r.Remaining > 0 ? r.U8() : 0) };
        }
    }

    public sealed class CraftReserveReply
    {
        public uint Id;
        public ushort ExpiresSeconds;
        public List<CraftNeed> Taken = new List<CraftNeed>();

        /// <summary>
        /// Wire order is Id, ExpiresSeconds, then the taken list capped at MaxLines.
        /// </summary>
        public void Write(LinkWriter w) { w.U32(Id).U16(ExpiresSeconds); CraftNeed.WriteList(w, Taken); }
        public static CraftReserveReply Read(LinkReader r) { return new CraftReserveReply { Id = r.U32(), ExpiresSeconds = r.U16(), Taken = CraftNeed.ReadList(r) }; }
    }

    public sealed class CraftTicketReq
    {
        public uint Id;
        public void Write(LinkWriter w) { w.U32(Id); }
        public static CraftTicketReq Read(LinkReader r) { return new CraftTicketReq { Id = r.U32() }; }
    }

    public sealed class ReleaseOfferEntry
    {
        public const int MaxPerMessage = 16;
        public uint OfferId;
        public ZdoRef Id;

        /// <summary>
        /// Sixteen bytes per entry: a u32 offer id followed by the 12-byte ref.
        /// </summary>
        public void Write(LinkWriter w) { w.U32(OfferId).Ref(Id); }
        public static ReleaseOfferEntry Read(LinkReader r) { return new ReleaseOfferEntry { OfferId = r.U32(), Id = r.Ref() }; }

        public static void WriteList(LinkWriter w, IList<ReleaseOfferEntry> list)
        {
            if (list.Count > MaxPerMessage) throw new ArgumentException("release offer list of " + list.Count + " entries exceeds the limit of " + MaxPerMessage);
            w.Count(list.Count);
            foreach (ReleaseOfferEntry e in list) e.Write(w);
        }
        public static List<ReleaseOfferEntry> ReadList(LinkReader r)
        {
            int n = r.Count(MaxPerMessage);
            var list = new List<ReleaseOfferEntry>(n);
            for (int i = 0; i < n; i++) list.Add(Read(r));
            return list;
        }
    }

    public sealed class ReleaseAnswerEntry
    {
        public const int MaxPerMessage = 16;
        public uint OfferId;
        public ZdoRef Id;
        public bool Released;
        public ushort OwnerRevision;
        public uint DataRevision;
        public ReleaseReason Reason;

        /// <summary>
        /// Twenty-four bytes per entry (4 + 12 + 1 + 2 + 4 + 1), so a full list of 16 is 384 bytes
        /// plus its 2-byte count.
        /// </summary>
        public void Write(LinkWriter w) { w.U32(OfferId).Ref(Id).Bool(Released).U16(OwnerRevision).U32(DataRevision).U8((byte)Reason); }
        public static ReleaseAnswerEntry Read(LinkReader r) { return new ReleaseAnswerEntry { OfferId = r.U32(), Id = r.Ref(), Released = r.Bool(), OwnerRevision = r.U16(), DataRevision = r.U32(), Reason = (ReleaseReason)r.U8() }; }

        public static void WriteList(LinkWriter w, IList<ReleaseAnswerEntry> list)
        {
            if (list.Count > MaxPerMessage) throw new ArgumentException("release answer list of " + list.Count + " entries exceeds the limit of " + MaxPerMessage);
            w.Count(list.Count);
            foreach (ReleaseAnswerEntry e in list) e.Write(w);
        }
        public static List<ReleaseAnswerEntry> ReadList(LinkReader r)
        {
            int n = r.Count(MaxPerMessage);
            var list = new List<ReleaseAnswerEntry>(n);
            for (int i = 0; i < n; i++) list.Add(Read(r));
            return list;
        }
    }

    public sealed class VacuumNudgeReq
    {
        public const int MaxIds = 16;
        public List<ZdoRef> Ids = new List<ZdoRef>();
        public void Write(LinkWriter w)
        {
            // The writer throws ArgumentException above 16 ids, and the reader enforces the same
            // cap with a format error.
            if (Ids.Count > MaxIds) throw new ArgumentException("nudge of " + Ids.Count + " ids exceeds the limit of " + MaxIds);
            w.Count(Ids.Count);
            foreach (ZdoRef id in Ids) w.Ref(id);
        }
        public static VacuumNudgeReq Read(LinkReader r)
        {
            var q = new VacuumNudgeReq();
            int n = r.Count(MaxIds);
            for (int i = 0; i < n; i++) q.Ids.Add(r.Ref());
            return q;
        }
    }

    public sealed class VacuumNudgeReply
    {
        public byte Accepted;
        public void Write(LinkWriter w) { w.U8(Accepted); }
        public static VacuumNudgeReply Read(LinkReader r) { return new VacuumNudgeReply { Accepted = r.U8() }; }
    }

    public sealed class ContainerPrefsMsg
    {
        public const int MaxFilterTokens = 32;
        public const int MaxTokenBytes = 96;
        /// <summary>
        /// Starts true on a new object, but Read always overwrites it with the value from the wire.
        /// </summary>
        public bool VacuumOn = true;
        public VacuumMode Mode;
        public float Radius;
        public List<string> Filter = new List<string>();

        public void Write(LinkWriter w)
        {
            // The token-count cap is checked before Count so the filter-specific message is used;
            // each token is then limited to MaxTokenBytes.
            if (Filter.Count > MaxFilterTokens) throw new ArgumentException("filter of " + Filter.Count + " tokens exceeds the limit of " + MaxFilterTokens);
            w.Bool(VacuumOn).U8((byte)Mode).F32(Radius).Count(Filter.Count);
            foreach (string tok in Filter) w.Str(tok, MaxTokenBytes);
        }
        public static ContainerPrefsMsg Read(LinkReader r)
        {
            var m = new ContainerPrefsMsg { VacuumOn = r.Bool(), Mode = (VacuumMode)r.U8(), Radius = r.F32() };
            int n = r.Count(MaxFilterTokens);
            for (int i = 0; i < n; i++) m.Filter.Add(r.Str(MaxTokenBytes));
            return m;
        }
    }

    public sealed class QueryContainerPrefsReq
    {
        public ZdoRef Id;
        public void Write(LinkWriter w) { w.Ref(Id); }
        public static QueryContainerPrefsReq Read(LinkReader r) { return new QueryContainerPrefsReq { Id = r.Ref() }; }
    }

    public sealed class ContainerPrefsView
    {
        public bool CanEdit;
        public ContainerPrefsMsg Prefs = new ContainerPrefsMsg();
        /// <summary>
        /// Writes a one-byte CanEdit flag, then the full prefs layout.
        /// </summary>
        public void Write(LinkWriter w) { w.Bool(CanEdit); Prefs.Write(w); }
        public static ContainerPrefsView Read(LinkReader r) { return new ContainerPrefsView { CanEdit = r.Bool(), Prefs = ContainerPrefsMsg.Read(r) }; }
    }

    public sealed class SetContainerPrefsReq
    {
        public ZdoRef Id;
        public PrefsField Mask;
        public ContainerPrefsMsg Prefs = new ContainerPrefsMsg();
        /// <summary>
        /// The whole prefs body is always sent after the Mask byte, whatever bits the mask holds.
        /// </summary>
        public void Write(LinkWriter w) { w.Ref(Id).U8((byte)Mask); Prefs.Write(w); }
        public static SetContainerPrefsReq Read(LinkReader r) { return new SetContainerPrefsReq { Id = r.Ref(), Mask = (PrefsField)r.U8(), Prefs = ContainerPrefsMsg.Read(r) }; }
    }

    public sealed class ContainerPrefsChangedMsg
    {
        public ZdoRef Id;
        public ContainerPrefsMsg Prefs = new ContainerPrefsMsg();
        /// <summary>
        /// The ref comes first, then the full prefs body.
        /// </summary>
        public void Write(LinkWriter w) { w.Ref(Id); Prefs.Write(w); }
        public static ContainerPrefsChangedMsg Read(LinkReader r) { return new ContainerPrefsChangedMsg { Id = r.Ref(), Prefs = ContainerPrefsMsg.Read(r) }; }
    }

    public sealed class ReportedStatDelta
    {
        public ReportedStat Stat;
        public uint Delta;

        /// <summary>
        /// Five bytes per entry: the stat byte followed by a u32 delta.
        /// </summary>
        public void Write(LinkWriter w) { w.U8((byte)Stat).U32(Delta); }
        public static ReportedStatDelta Read(LinkReader r) { return new ReportedStatDelta { Stat = (ReportedStat)r.U8(), Delta = r.U32() }; }
    }

    /// <summary>
    /// Cumulative stat deltas plus the caller's top skill and skill-level sum.
    /// </summary>
    public sealed class ReportStatsReq
    {
        public const int MaxStats = 8;
        public const int MaxSkillBytes = 32;
        public List<ReportedStatDelta> Deltas = new List<ReportedStatDelta>();
        public string TopSkill = "";
        public ushort TopSkillLevel;
        public ushort SkillLevelsSum;

        public void Write(LinkWriter w)
        {
            if (Deltas.Count > MaxStats) throw new ArgumentException("report of " + Deltas.Count + " stats exceeds the limit of " + MaxStats);
            // The count is a single byte rather than the u16 that Count writes; the MaxStats check
            // above keeps it in range.
            w.U8((byte)Deltas.Count);
            foreach (ReportedStatDelta d in Deltas) d.Write(w);
            w.Str(TopSkill, MaxSkillBytes).U16(TopSkillLevel).U16(SkillLevelsSum);
        }
        public static ReportStatsReq Read(LinkReader r)
        {
            var q = new ReportStatsReq();
            int n = r.U8();
            // A byte can claim up to 255 entries, so the reader applies the same MaxStats cap as
            // the writer.
            if (n > MaxStats) throw new LinkFormatException("report of " + n + " stats exceeds the limit of " + MaxStats);
            for (int i = 0; i < n; i++) q.Deltas.Add(ReportedStatDelta.Read(r));
            // The skill name comes after all the deltas and is limited to MaxSkillBytes, followed
            // by two u16 level values.
            q.TopSkill = r.Str(MaxSkillBytes);
            q.TopSkillLevel = r.U16();
            q.SkillLevelsSum = r.U16();
            return q;
        }
    }
}
