// Stand-in host harness: plays the game's and the clients' part around the plugin (host stand-in, not the game's code).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace StandIn
{
    public sealed class StandInHost
    {
        public const long ServerUid = 1L;
        public const string ClientVersion = "stand-in";

        private readonly ManualLogSource _unityLog = new ManualLogSource("Unity");
        private readonly Dictionary<long, uint> _clientIds = new Dictionary<long, uint>();
        // Process-wide, like ZDO ids: a client of a later host never meets what the mod kept of an earlier one's.
        private static long _nextPeerUid = 1000L;
        private static long s_msgCounter;

        public string ConfigRoot { get; }
        public string WorldName { get; }
        public BaseUnityPlugin Plugin { get; private set; }
        // Exceptions thrown by the plugin's Update (logged and swallowed, as Unity does).
        public List<Exception> Errors { get; } = new List<Exception>();

        public ZNet Net => ZNet.instance;
        public ZDOMan Zdos => ZDOMan.instance;
        public IReadOnlyList<string> Log => ManualLogSource.Lines;

        public StandInHost(string configRoot, string worldName = "Wonderland")
        {
            ConfigRoot = Path.GetFullPath(configRoot);
            WorldName = worldName;
            Directory.CreateDirectory(ConfigRoot);
            Paths.ConfigPath = ConfigRoot;
            ManualLogSource.ClearLines();
            Time.Reset();
            ZDOID.m_loadID = 0;
            ZNet.WorldSaveStarted = null;
            ZNet.s_onZNetStart = null;
            ZNet.PeersToDisconnectAfterKick = new Dictionary<ZNetPeer, float>();
            Game.m_worldLevel = 0;

            new ZNet(worldName, ServerUid, server: true);
            new ZRoutedRpc(server: true);
            new ZDOMan(ServerUid);
            new ZNetScene(Content.Build());
            new ZoneSystem();
            new WorldGenerator();
        }

        // ---- plugin lifecycle, as BepInEx and Unity drive it ----
        public T LoadPlugin<T>() where T : BaseUnityPlugin
        {
            var pluginObject = new GameObject("BepInEx_Manager");
            T plugin;
            // The plugin is constructed directly and then attached with AddComponent(instance),
            // whereas Unity creates a MonoBehaviour only through AddComponent<T>.
            try { plugin = (T)Activator.CreateInstance(typeof(T), nonPublic: true); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
            pluginObject.AddComponent(plugin);
            Plugin = plugin;
            // An exception thrown by Awake reaches the caller of LoadPlugin here, unlike Unity,
            // which logs it and carries on.
            Call("Awake", rethrow: true);
            return plugin;
        }

        private void Call(string method, bool rethrow)
        {
            if (Plugin == null) return;
            for (Type t = Plugin.GetType(); t != null && t != typeof(BaseUnityPlugin); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(Plugin, null); }
                catch (TargetInvocationException e)
                {
                    if (rethrow) ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    Errors.Add(e.InnerException);
                    _unityLog.LogError($"{method}: {e.InnerException}");
                }
                return;
            }
        }

        // Starts ZNet (s_onZNetStart) and loads the world file if one exists.
        public void LoadWorld()
        {
            ZNet.s_onZNetStart?.Invoke();
            ZNet.instance.ServerLoadWorld();
        }

        public void Frame(float dt = 0.05f)
        {
            Time.Advance(dt);
            Call("Update", rethrow: false);
            ZNet.instance?.Update(dt);
            ZNetScene.instance?.Update(dt);
        }

        public void Run(float seconds, float dt = 0.05f)
        {
            for (int n = Math.Max(1, (int)Math.Round(seconds / dt)); n > 0; n--) Frame(dt);
        }

        public void SaveWorld() => ZNet.instance.SaveWorld();

        public void Shutdown()
        {
            ZNet.instance?.Shutdown(true);
            Call("OnDestroy", rethrow: false);
            Plugin = null;
        }

        // Drops everything at once: no save, no OnDestroy.
        public void Kill()
        {
            Plugin = null;
            ZNet.instance = null;
            ZRoutedRpc.instance = null;
            ZDOMan.instance = null;
            ZNetScene.instance = null;
            ZoneSystem.instance = null;
            WorldGenerator.instance = null;
        }

        // ---- world objects ----
        public ZDO Spawn(string prefab, Vector3 pos)
        {
            if (ZNetScene.instance.GetPrefab(prefab) == null) throw new ArgumentException("unknown prefab: " + prefab);
            return ZDOMan.instance.CreateNewZDO(pos, prefab.GetStableHashCode());
        }

        public ZDO SpawnItem(string prefab, Vector3 pos, int stack, long owner = 0L)
        {
            ZDO zdo = Spawn(prefab, pos);
            zdo.Set(ZDOVars.s_stack, stack);
            if (owner != 0L) zdo.SetOwner(owner);
            return zdo;
        }

        // A ZDO made on a client (its own id space, owned by it), not yet sent; send it with SendZdoData.
        public ZDO NewClientZdo(ZNetPeer from, string prefab, Vector3 pos)
        {
            _clientIds.TryGetValue(from.m_uid, out uint n);
            _clientIds[from.m_uid] = ++n;
            var zdo = new ZDO(new ZDOID(from.m_uid, n), pos) { m_prefab = prefab.GetStableHashCode(), Persistent = true };
            zdo.SetOwner(from.m_uid);
            return zdo;
        }

        // A client's copy of a server ZDO, to change and send back with SendZdoData.
        public static ZDO ClientCopy(ZDO zdo)
        {
            var pkg = new ZPackage();
            zdo.Serialize(pkg);
            pkg.SetPos(0);
            var copy = new ZDO(zdo.m_uid, zdo.GetPosition());
            copy.Deserialize(pkg);
            return copy;
        }

        // ---- clients ----
        public ZNetPeer Connect(string name, Vector3 position, string platform = "PC", long uid = 0L, string hostName = null)
        {
            if (uid == 0L) uid = ++_nextPeerUid;
            var peer = new ZNetPeer(new StandInSocket(hostName ?? "host_" + uid));
            ZNet.instance.OnNewConnection(peer);

            var info = new ZPackage();
            info.Write(uid); info.Write(ClientVersion); info.Write(name); info.Write(position);
            ClientSend(peer, "PeerInfo", info);

            var synced = new ZPackage();
            synced.Write(1); synced.Write("platform"); synced.Write(platform);
            ClientSend(peer, "ServerSyncedPlayerData", synced);

            ZDO character = NewClientZdo(peer, "Player", position);
            character.Persistent = false;
            character.Set(ZDOVars.s_playerID, PlayerIdFor(uid));
            character.Set(ZDOVars.s_playerName, name);
            SendZdoData(peer, character);
            peer.m_characterID = character.m_uid;
            return peer;
        }

        public static long PlayerIdFor(long uid) => 1_000_000_000L + uid;

        public ZDO Character(ZNetPeer peer) => ZDOMan.instance?.GetZDO(peer.m_characterID);

        // Any client-to-server RPC through the peer's ZRpc.HandlePackage.
        public void ClientSend(ZNetPeer from, string rpcMethod, params object[] args) =>
            from.m_rpc.HandlePackage(ZRpc.MakePackage(rpcMethod, args));

        public static ZRoutedRpc.RoutedRPCData MakeRouted(long sender, long target, string method, object[] args, ZDOID targetZdo = default)
        {
            var data = new ZRoutedRpc.RoutedRPCData
            {
                m_msgID = sender + ++s_msgCounter,
                m_senderPeerID = sender,
                m_targetPeerID = target,
                m_targetZDO = targetZdo,
                m_methodHash = method.GetStableHashCode(),
            };
            ZRpc.Serialize(args, ref data.m_parameters);
            data.m_parameters.SetPos(0);
            return data;
        }

        public void SendRouted(ZNetPeer from, long target, string method, params object[] args) =>
            SendRouted(from, MakeRouted(from.m_uid, target, method, args));

        public void SendRoutedForged(ZNetPeer from, long claimedSender, long target, string method, params object[] args) =>
            SendRouted(from, MakeRouted(claimedSender, target, method, args));

        public void SendRouted(ZNetPeer from, ZRoutedRpc.RoutedRPCData data)
        {
            var pkg = new ZPackage();
            data.Serialize(pkg);
            ClientSend(from, "RoutedRPC", pkg);
        }

        public void SendZdoData(ZNetPeer from, params ZDO[] zdos)
        {
            var pkg = new ZPackage();
            pkg.Write(zdos.Length);
            foreach (var zdo in zdos)
            {
                pkg.Write(zdo.m_uid);
                var data = new ZPackage();
                zdo.Serialize(data);
                pkg.Write(data);
            }
            ClientSend(from, "ZDOData", pkg);
        }

        // A client's destroy batch: a routed "DestroyZDO" to everybody with int count + ZDOIDs.
        public void ClientDestroy(ZNetPeer from, params ZDOID[] ids)
        {
            var pkg = new ZPackage();
            pkg.Write(ids.Length);
            foreach (var id in ids) pkg.Write(id);
            SendRouted(from, ZRoutedRpc.Everybody, "DestroyZDO", pkg);
        }

        // Moves the peer's character (ZDOData with its new position) and sends RefPos.
        public void MoveCharacter(ZNetPeer peer, Vector3 pos, bool publicRefPos = false)
        {
            ZDO zdo = Character(peer);
            if (zdo != null)
            {
                ZDO copy = ClientCopy(zdo);
                copy.SetPosition(pos);
                SendZdoData(peer, copy);
            }
            ClientSend(peer, "RefPos", pos, publicRefPos);
        }

        public void Disconnect(ZNetPeer peer) => ZNet.instance.Disconnect(peer);

        // ---- what reached a client ----
        public List<ZRoutedRpc.RoutedRPCData> RoutedReceived(ZNetPeer peer)
        {
            var list = new List<ZRoutedRpc.RoutedRPCData>();
            ZRpc.Sent[] sent;
            lock (peer.m_rpc.Outbox) sent = peer.m_rpc.Outbox.ToArray();
            foreach (var s in sent)
            {
                if (s.Method != "RoutedRPC") continue;
                var p = new ZPackage(s.Parameters.GetArray());
                var data = new ZRoutedRpc.RoutedRPCData();
                data.Deserialize(p.ReadPackage());
                list.Add(data);
            }
            return list;
        }

        // The first parameter (a ZPackage) of each routed RPC with that method that reached the peer, in order.
        public List<ZPackage> Inbox(ZNetPeer peer, string routedMethod)
        {
            int hash = routedMethod.GetStableHashCode();
            var list = new List<ZPackage>();
            foreach (var d in RoutedReceived(peer))
                if (d.m_methodHash == hash) { d.m_parameters.SetPos(0); list.Add(d.m_parameters.ReadPackage()); }
            return list;
        }

        public void ClearInbox(ZNetPeer peer) { lock (peer.m_rpc.Outbox) peer.m_rpc.Outbox.Clear(); }
    }
}
