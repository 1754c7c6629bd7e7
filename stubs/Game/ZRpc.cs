// Stand-in for the game's ZRpc: an in-process connection between the server and one client (host stand-in, not the game's code).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZRpc
{
    // One package the server sent to the client.
    public sealed class Sent
    {
        public string Method;
        public ZPackage Parameters;
    }

    private readonly Dictionary<int, Action<ZRpc, ZPackage>> _handlers = new Dictionary<int, Action<ZRpc, ZPackage>>();
    private bool _connected = true;

    public ZRpc(ISocket socket) { m_socket = socket; }

    public ISocket m_socket;
    // What the server sent to the client, in order.
    public readonly List<Sent> Outbox = new List<Sent>();

    public bool IsConnected() => _connected && (m_socket == null || m_socket.IsConnected());
    public void Close() { _connected = false; m_socket?.Close(); }

    // The handler receives the parameters package (ZRpc.Serialize's output) positioned at 0.
    public void Register(string method, Action<ZRpc, ZPackage> handler) => _handlers[method.GetStableHashCode()] = handler;

    // A package arriving from the client: int method hash, then the nested parameters package.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandlePackage(ZPackage pkg)
    {
        if (!IsConnected()) return;
        int hash = pkg.ReadInt();
        ZPackage parameters = pkg.ReadPackage();
        if (_handlers.TryGetValue(hash, out var handler)) handler(this, parameters);
    }

    // The server sends to the client.
    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        var p = new ZPackage();
        Serialize(parameters, ref p);
        p.SetPos(0);
        lock (Outbox) Outbox.Add(new Sent { Method = method, Parameters = p });
    }

    // The wire form a client sends: int method hash, then the serialized parameters as a nested package.
    public static ZPackage MakePackage(string method, params object[] parameters)
    {
        var p = new ZPackage();
        Serialize(parameters, ref p);
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        pkg.Write(p);
        pkg.SetPos(0);
        return pkg;
    }

    public static void Serialize(object[] parameters, ref ZPackage pkg)
    {
        if (pkg == null) pkg = new ZPackage();
        foreach (object o in parameters ?? new object[0])
        {
            switch (o)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case byte v: pkg.Write(v); break;
                case ushort v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case List<string> v: pkg.Write(v.Count); foreach (string s in v) pkg.Write(s); break;
                case null: throw new ArgumentNullException(nameof(parameters), "ZRpc cannot serialize null");
                default: throw new NotSupportedException("ZRpc cannot serialize " + o.GetType().Name);
            }
        }
    }
}
