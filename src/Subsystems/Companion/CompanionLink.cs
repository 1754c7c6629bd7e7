using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Wonderland;
using Wonderland.Core;
using Wonderland.Core.Data;
using Wonderland.Subsystems.AlteTec;
using Wonderland.Subsystems.ItemFlow;
using Wonderland.Subsystems.Security;
using Wonderland.Subsystems.Storage;

namespace Wonderland.Subsystems.Companion
{
    /// <summary>
    /// Server side of the link with the Alice companion mod. Ready PC peers are advertised to,
    /// a hello/welcome handshake settles the protocol level and the granted features, and
    /// requests are answered over a routed RPC with a per-peer token bucket.
    /// </summary>
    public static partial class CompanionLink
    {
        private const float FirstAdvertiseDelay = 3f;
        private const float AdvertiseRepeatDelay = 10f;
        /// <summary>
        /// Adverts sent to a peer that has not said hello; after these it is left alone.
        /// </summary>
        private const int MaxSilentAdverts = 3;
        private const float ScanInterval = 1f;
        private const float SettingsInterval = 2f;

        /// <summary>
        /// Range for station status pushes: only clients whose character is within this many
        /// metres of the station get the push.
        /// </summary>
        private const float PushRange = 128f;

        private const int MaxContainerSpecs = 400;

        /// <summary>
        /// How long Alice keeps a switched-off link's peers around to recognise the last few
        /// packets of the link it is forgetting. Bounded and then forgotten entirely.
        /// </summary>
        private const float EndedGraceSeconds = 30f;

        internal sealed class LinkSession
        {
            public ZNetPeer Peer;
            public uint Nonce;
            public int Adverts;
            public float NextAdvertAt;
            public bool Welcomed;

            /// <summary>True once the client's hello offered no protocol level this server
            /// speaks; such a client is not advertised to again.</summary>
            public bool Refused;

            /// <summary>The negotiated protocol level. 0 until welcomed.</summary>
            public ushort Proto;

            /// <summary>What the client offered, as it was last seen - kept so a settings change
            /// can be re-intersected without waiting for the client to re-send hello.</summary>
            public AliceLink.Feature ClientFeatures;

            /// <summary>The intersection actually granted.</summary>
            public AliceLink.Feature Features;

            public double Tokens;
            public float TokensAt;
            public float WelcomedAt;
            public string ClientVersion = "";
            public float LimitedReplyAt = -100f;

            /// <summary>When this client last sent a <c>ReportStats</c>. -1 until the first one.</summary>
            public float LastReportAt = -1f;

            /// <summary>Last time each request arrived, indexed by op; minus infinity before the first.</summary>
            public readonly float[] LastOpAt = Enumerable.Repeat(float.NegativeInfinity, 256).ToArray();
        }

        public static bool PatchReady;

        private static readonly Dictionary<long, LinkSession> _sessions = new Dictionary<long, LinkSession>();
        private static readonly List<long> _scratchUids = new List<long>();
        private static readonly HashSet<long> _seenUids = new HashSet<long>();

        public static bool IsActive =>
            PatchReady && RoutedRpcGate.PeekVerified
            && (WonderlandConfig.AliceLinkEnabled?.Value ?? false)
            && ZNet.instance != null && ZNet.instance.IsServer();

        public static int PairedCount
        {
            get
            {
                int n = 0;
                foreach (var s in _sessions.Values)
                    if (s.Welcomed) n++;
                return n;
            }
        }

        private sealed class EndedLink
        {
            public float At;

            /// <summary>Protocol packets that arrived for this peer after the link was switched
            /// off. They are ignored; the count is informational only.</summary>
            public int Packets;

            public string Name = "";
        }

        private static readonly Dictionary<long, EndedLink> _ended = new Dictionary<long, EndedLink>();

        private static bool _wasActive;
        private static float _scanTimer;
        private static float _settingsTimer = SettingsInterval;

        static CompanionLink()
        {
            CompanionVacuum.Host = new LinkHost();
        }

        public static void OnUpdate(float dt)
        {
            // These subsystems are updated every frame before the IsActive check, so they keep
            // running while the link is off.
            ZdoInventoryIO.OnUpdate();
            CraftEscrow.OnUpdate(dt);
            CompanionVacuum.OnUpdate(dt);

            // This runs even while the link is off, so grace records expire on schedule after a
            // switch-off.
            if (_ended.Count > 0) PruneEnded(Time.realtimeSinceStartup);

            // Switched off: advertising stops at once, and any client already paired is told
            // to forget it (an empty welcome) exactly once, on the first frame we are off.
            if (!IsActive)
            {
                // _wasActive makes Deactivate run only on the active-to-inactive transition, not
                // on every inactive frame.
                if (_wasActive) Deactivate();
                _wasActive = false;
                return;
            }
            _wasActive = true;

            float now = Time.realtimeSinceStartup;

            _scanTimer += dt;
            if (_scanTimer >= ScanInterval) { _scanTimer = 0f; ScanPeers(now); }

            _settingsTimer += dt;
            if (_settingsTimer >= SettingsInterval) { _settingsTimer = 0f; RefreshSettings(false); }

            foreach (var s in _sessions.Values)
            {
                // Adverts go out at 3 s, 13 s and 23 s after the session is created, then stop.
                // Welcomed and refused sessions are skipped.
                if (s.Welcomed || s.Refused || s.Adverts >= MaxSilentAdverts || now < s.NextAdvertAt) continue;
                Advertise(s, now);
            }
        }

        public static void OnPeerDisconnected(ZNetPeer peer)
        {
            if (peer == null) return;
            _sessions.Remove(peer.m_uid);
            // A peer that leaves inside the grace window loses its record at once, so its crossed
            // packets are never summarised.
            _ended.Remove(peer.m_uid);

            ZdoInventoryIO.OnPeerDisconnected(peer.m_uid);
            CraftEscrow.OnPeerDisconnected(peer.m_uid);
            CompanionVacuum.OnPeerGone(peer.m_uid);
        }

        /// <summary>Refunds open reservations, clears the vacuum and forgets every session.</summary>
        public static void Shutdown()
        {
            CraftEscrow.RefundAllNow("Wonderland shutting down");
            CompanionVacuum.Clear("Wonderland shutting down");
            _sessions.Clear();
        }

        /// <summary>
        /// Sends every paired client the same empty welcome - the one frame the protocol has
        /// for "this pairing is over" - and remembers the peers for the grace window.
        /// Only ever called on the frame the feature turns off.
        /// </summary>
        private static void Deactivate()
        {
            int told = 0;
            float now = Time.realtimeSinceStartup;
            foreach (var s in _sessions.Values)
            {
                if (s.Welcomed) { SendWelcome(s, 0, AliceLink.Feature.None, new AliceLink.ParamBag()); told++; }
                // Only peers that were welcomed or advertised to can have a link packet in flight,
                // so only they get a grace record.
                if (s.Peer != null && (s.Welcomed || s.Adverts > 0))
                {
                    _ended[s.Peer.m_uid] = new EndedLink { At = now, Name = s.Peer.m_playerName ?? "?" };
                }
            }
            // Sessions are cleared after the loop because the empty welcomes need each session's
            // peer.
            _sessions.Clear();
            CompanionVacuum.Clear("Alice link switched off");
            CraftEscrow.RefundAllNow("Alice link switched off");
            // Resetting the signature makes the next activation do a fresh first build without
            // pushing anything.
            _bagSignature = "";
            _serverFeatures = AliceLink.Feature.None;
            WonderlandDebug.LogAlways(
                $"[Alice] link switched off - {told} paired client(s) told to go back to vanilla.");
        }

        /// <summary>
        /// Whether this peer's link was switched off less than <see cref="EndedGraceSeconds"/> ago.
        /// Inside this window a protocol packet from that peer was already in flight and is ignored,
        /// never counted against it.
        /// </summary>
        public static bool InEndedGrace(long peerUid) =>
            _ended.Count > 0 && _ended.TryGetValue(peerUid, out EndedLink rec) && rec != null
            && Time.realtimeSinceStartup - rec.At < EndedGraceSeconds;

        public static bool AnyEndedGrace => _ended.Count > 0;

        /// <summary>Counts a protocol packet that arrived inside the grace window, for the summary
        /// line. Returns false outside it, so the caller can tell a live link's packet apart.</summary>
        public static bool NoteCrossedPacket(ZNetPeer peer)
        {
            if (!InEndedGrace(peer.m_uid)) return false;
            var rec = _ended[peer.m_uid];
            rec.Packets++;
            // Only the first crossed packet is logged. PruneEnded reports the total when there was
            // more than one.
            if (rec.Packets == 1)
                WonderlandDebug.LogInfo(
                    $"[Alice] {peer.m_playerName}: a link packet that was already on the wire when the link was switched off {(Time.realtimeSinceStartup - rec.At):0.0} s ago arrived after it - ignored (not a violation, not a kick; further ones are counted).");
            return true;
        }

        private static void PruneEnded(float now)
        {
            // Collected first, then removed, since the dictionary cannot change while it is
            // enumerated.
            _scratchUids.Clear();
            foreach (var kv in _ended)
                if (now - kv.Value.At >= EndedGraceSeconds) _scratchUids.Add(kv.Key);

            foreach (long uid in _scratchUids)
            {
                var rec = _ended[uid];
                if (rec.Packets > 1)
                    WonderlandDebug.LogInfo(
                        $"[Alice] {rec.Name}: {rec.Packets} link packets crossed the switch-off of the link and were ignored.");
                _ended.Remove(uid);
            }
        }

        /// <summary>
        /// New ready peers get a session and are advertised to 3 s later, then every 10 s, three
        /// times in all; sessions for peers that left are dropped.
        /// </summary>
        private static void ScanPeers(float now)
        {
            ZNet net = ZNet.instance;
            _seenUids.Clear();

            foreach (var peer in net.GetPeers())
            {
                // Peers that are unready or have uid 0 are not recorded as seen. Their existing
                // sessions are removed below.
                if (peer == null || !peer.IsReady() || peer.m_uid == 0) continue;
                _seenUids.Add(peer.m_uid);

                if (_sessions.ContainsKey(peer.m_uid)) continue;
                // The companion targets PC clients; a console/mobile peer is never advertised at.
                if (IsConsole(peer)) continue;
                // A peer already marked for disconnect after a kick is not advertised to.
                if (ZNet.PeersToDisconnectAfterKick.ContainsKey(peer)) continue;

                _sessions[peer.m_uid] = new LinkSession
                {
                    Peer = peer,
                    Nonce = BitConverter.ToUInt32(System.Guid.NewGuid().ToByteArray(), 0),
                    NextAdvertAt = now + FirstAdvertiseDelay,
                    Tokens = Math.Max(1, WonderlandConfig.AliceLinkBurst?.Value ?? 40),
                    TokensAt = now,
                };
            }

            _scratchUids.Clear();
            foreach (long uid in _sessions.Keys)
                if (!_seenUids.Contains(uid)) _scratchUids.Add(uid);
            // Removal happens after enumeration because the dictionary cannot change while it is
            // enumerated.
            foreach (long uid in _scratchUids) _sessions.Remove(uid);
        }

        /// <summary>True for any client that reports a platform other than PC.</summary>
        private static bool IsConsole(ZNetPeer peer)
        {
            var label = PeerPlatform.Label(peer);
            // An empty platform label counts as PC, so a peer that reports no platform is still
            // advertised to.
            return label.Length > 0 && label != "PC";
        }

        // ---------------------------------------------------------------------
        // Host-owned features and parameters
        // ---------------------------------------------------------------------

        private static AliceLink.Feature _serverFeatures = AliceLink.Feature.None;
        private static AliceLink.ParamBag _serverBag = new AliceLink.ParamBag();
        private static string _bagSignature = "";

        private static AliceLink.Feature ComputeServerFeatures()
        {
            var f = AliceLink.Feature.None;
            if ((WonderlandConfig.AliceLinkProduction?.Value ?? false)
                && (WonderlandConfig.ProductionSupplyEnabled?.Value ?? false)) f |= AliceLink.Feature.Production;
            if (WonderlandConfig.AliceLinkContainers?.Value ?? false)
            {
                f |= AliceLink.Feature.ReliableOpen;
                if (ContainerRows.IsEnabled) f |= AliceLink.Feature.ContainerRows;
            }
            if (WonderlandConfig.AliceLinkCrafting?.Value ?? false) f |= AliceLink.Feature.CraftFromChests;
            if (WonderlandConfig.AliceLinkBuildFromChests?.Value ?? false) f |= AliceLink.Feature.BuildFromChests;
            if (CompanionVacuum.VacuumOn) f |= AliceLink.Feature.VacuumCoop;
            if (AlteTecReported.Offered) f |= AliceLink.Feature.ReportedStats;
            return f;
        }

        /// <summary>
        /// Any value that goes into the welcome's bag or features must appear here. Otherwise a
        /// change to it never reaches clients that are already paired.
        /// </summary>
        private static string ComputeSignature(AliceLink.Feature features) => string.Join("|", new object[]
        {
            (uint)features,
            WonderlandConfig.AliceLinkStationRange?.Value,
            WonderlandConfig.AliceLinkAreaRadius?.Value,
            WonderlandConfig.AliceLinkAreaMaxRows?.Value,
            WonderlandConfig.AliceLinkOpenRange?.Value,
            WonderlandConfig.AliceLinkCraftRange?.Value,
            CompanionVacuum.Flags(),
            AlteTecReported.Offered, AlteTecReported.MinSeconds,

            // These shape the welcome's parameters and rows, so a change to them has to
            // reach already-connected clients too (RefreshSettings).
            WonderlandConfig.VacuumRadius?.Value,
            ContainerRows.IsEnabled, ContainerRows.Multiplier, WonderlandConfig.ContainerRowsExcludedContainers?.Value,
            ContainerRegistry.PrefabNames.Count,
        });

        private static AliceLink.ParamBag BuildBag(AliceLink.Feature features)
        {
            var bag = new AliceLink.ParamBag();
            bag.SetF32(AliceLink.ParamKey.StationRange, StationRange);
            bag.SetF32(AliceLink.ParamKey.AreaRadiusMax, AreaRadius);
            bag.SetU16(AliceLink.ParamKey.AreaMaxRows, (ushort)AreaMaxRows);
            bag.SetF32(AliceLink.ParamKey.OpenRange, OpenRange);
            bag.SetF32(AliceLink.ParamKey.CraftRange, CompanionCrafting.CraftRange);
            if ((features & AliceLink.Feature.ContainerRows) != 0) bag.SetSpecs(BuildSpecs());
            if ((features & AliceLink.Feature.ReportedStats) != 0)
                bag.SetU16(AliceLink.ParamKey.ReportMinSeconds, (ushort)AlteTecReported.MinSeconds);
            if ((features & AliceLink.Feature.VacuumCoop) != 0)
            {
                bag.SetU16(AliceLink.ParamKey.VacuumFlags, CompanionVacuum.Flags());
                bag.SetF32(AliceLink.ParamKey.VacuumRadius,
                    Mathf.Max(2f, WonderlandConfig.VacuumRadius?.Value ?? 10f));
                // The vacuum parameters are sent only when the vacuum feature is granted.
                bag.SetU16(AliceLink.ParamKey.PrefsFilterMax, ContainerPrefs.MaxFilter);
            }
            return bag;
        }

        /// <summary>
        /// Export of the registry's eligible containers (budget in <see cref="MaxContainerSpecs"/>).
        /// </summary>
        private static List<AliceLink.ContainerSpec> BuildSpecs()
        {
            var specs = new List<AliceLink.ContainerSpec>();
            if (ZNetScene.instance == null) return specs;
            foreach (string prefabName in ContainerRegistry.PrefabNames)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                Container container = prefab != null ? ContainerRegistry.ResolveTemplate(prefab) : null;
                // Names over 90 characters and templates that are not eligible are skipped. They
                // do not count toward the MaxContainerSpecs budget.
                if (container == null || !ContainerRows.IsEligible(prefab, container) || prefabName.Length > 90) continue;
                var (width, height) = ContainerRows.GetGridSize(prefab, container);
                specs.Add(new AliceLink.ContainerSpec(
                    prefabName,
                    (byte)Mathf.Clamp(width, 1, 255),
                    (byte)Mathf.Clamp(height, 1, 255)));
                if (specs.Count >= MaxContainerSpecs) break;
            }
            return specs;
        }

        /// <summary>
        /// Recomputes the effective feature set and parameter bag from host configuration.
        /// With <paramref name="force"/> the bag is rebuilt even if the signature is unchanged.
        /// </summary>
        private static void RefreshSettings(bool force)
        {
            var features = ComputeServerFeatures();
            string sig = ComputeSignature(features);
            if (!force && sig == _bagSignature) return;
            // An empty signature means nothing has been built since start or since Deactivate. No
            // welcomed session can exist then, so there is nobody to push to.
            bool firstBuild = _bagSignature.Length == 0;
            _bagSignature = sig;
            _serverFeatures = features;
            _serverBag = BuildBag(features);
            // On the first build the next welcome picks the bag up, so nothing is pushed.
            if (firstBuild) return;
            foreach (var s in _sessions.Values)
            {
                if (!s.Welcomed) continue;
                // If the granted set changes, a full welcome is resent. If only the parameters
                // changed, a SettingsChanged push carries the new bag.
                var effective = s.ClientFeatures & features;
                if (effective != s.Features)
                {
                    s.Features = effective;
                    SendWelcome(s, s.Proto, effective, _serverBag);
                }
                else
                    Send(s, AliceLink.LinkEnvelope.EncodePush(AliceLink.PushEvent.SettingsChanged,
                        w => _serverBag.Write(w)));
            }
        }

        // ---------------------------------------------------------------------
        // Ranges
        // ---------------------------------------------------------------------

        /// <summary>Station radius handed to the companion, clamped to 2-40 m.</summary>
        public static float StationRange => Mathf.Clamp(WonderlandConfig.AliceLinkStationRange?.Value ?? 12f, 2f, 40f);
        public static float AreaRadius => Mathf.Clamp(WonderlandConfig.AliceLinkAreaRadius?.Value ?? 32f, 4f, 100f);
        /// <summary>
        /// The upper bound matches MaxContainerSpecs, so a client is never told to expect more rows
        /// than a spec list can hold.
        /// </summary>
        public static int AreaMaxRows => Mathf.Clamp(WonderlandConfig.AliceLinkAreaMaxRows?.Value ?? 128, 8, MaxContainerSpecs);
        public static float OpenRange => Mathf.Clamp(WonderlandConfig.AliceLinkOpenRange?.Value ?? 8f, 2f, 20f);

        // ---------------------------------------------------------------------
        // Wire: routed RPCs to each peer.
        // ---------------------------------------------------------------------

        private static bool Send(LinkSession s, byte[] bytes)
        {
            var peer = s.Peer;
            // A peer that is unready or disconnected gets nothing and the message is not queued.
            // The caller sees false.
            if (ZRoutedRpc.instance == null || peer == null || !peer.IsReady()
                || peer.m_rpc == null || !peer.m_rpc.IsConnected())
                return false;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "ALICE_S2C", new ZPackage(bytes));
            return true;
        }

        private static void SendWelcome(LinkSession s, ushort proto, AliceLink.Feature features,
            AliceLink.ParamBag bag)
        {
            Send(s, AliceLink.LinkEnvelope.EncodeWelcome(
                new AliceLink.WelcomeMsg { Proto = proto, Features = features, Params = bag }));
        }

        private static void Advertise(LinkSession s, float now)
        {
            var peer = s.Peer;
            if (peer == null || !peer.IsReady() || ZNet.PeersToDisconnectAfterKick.ContainsKey(peer))
            {
                // Setting the count to the maximum stops further adverts to a peer that is gone or
                // kicked. NextAdvertAt is left unchanged.
                s.Adverts = MaxSilentAdverts;
                return;
            }

            s.Adverts++;
            s.NextAdvertAt = now + AdvertiseRepeatDelay;

            Send(s, AliceLink.LinkEnvelope.EncodeAdvertise(
                new AliceLink.AdvertiseMsg { ServerVersion = WonderlandPlugin.Version, Nonce = s.Nonce }));
        }

        /// <summary>
        /// Entry point for a routed packet from a peer. Only peers with a session are served;
        /// a server-to-client Alice message sent by a client is flagged and dropped, and a packet
        /// aimed at a ZDO is never forwarded.
        /// </summary>
        public static void OnRoutedPacket(ZNetPeer peer, int methodHash, ZPackage pkg)
        {
            // Peers without a session get no reply and are not flagged. That covers console peers,
            // kicked peers, peers not yet scanned, and every peer while the link is off.
            if (!_sessions.TryGetValue(peer.m_uid, out var s) || s == null) return;

            if (methodHash == RoutedRpcGate.AliceToClientHash)
            {
                RoutedRpcGate.FlagThrottled("AliceLink", peer,
                    "sent a server-to-client Alice message (ALICE_S2C) - dropped, not relayed");
                return;
            }

            byte[] bytes;
            try
            {
                var data = new ZRoutedRpc.RoutedRPCData();
                data.Deserialize(pkg);
                // A routed packet aimed at a ZDO is dropped without a reply and without being
                // flagged.
                if (!data.m_targetZDO.IsNone()) return;   // never forward
                bytes = data.m_parameters.ReadPackage().GetArray();
            }
            catch (Exception ex) { Malformed(s, "unreadable routed packet: " + ex.GetType().Name); return; }

            HandleMessage(s, bytes);
        }

        private static void HandleMessage(LinkSession s, byte[] bytes)
        {
            float now = Time.realtimeSinceStartup;

            AliceLink.MsgKind kind;
            AliceLink.LinkReader r;
            try { r = AliceLink.LinkEnvelope.Open(bytes, out kind); }
            catch (AliceLink.LinkFormatException ex) { Malformed(s, ex.Message); return; }

            // The token is taken before the kind is checked. An unexpected kind and a hello with
            // the wrong nonce therefore still use up budget.
            if (!TakeToken(s, now))
            {
                // Every excess message is dropped, but a request gets at most one RateLimited
                // reply per half second, so a flood cannot buy a reply for each message.
                if (kind == AliceLink.MsgKind.Request && now - s.LimitedReplyAt >= 0.5f)
                {
                    s.LimitedReplyAt = now;
                    // The request id is the first field of a request, so it can be read here
                    // without parsing further. A request too short to hold it gets no reply.
                    try { uint id = r.U32(); Send(s, AliceLink.LinkEnvelope.EncodeReply(id, AliceLink.Status.RateLimited, null)); }
                    catch (AliceLink.LinkFormatException) { }
                }
                RoutedRpcGate.FlagThrottled("AliceLink", s.Peer,
                    $"is sending Alice messages faster than {WonderlandConfig.AliceLinkRequestsPerSecond?.Value ?? 20}/s (burst {WonderlandConfig.AliceLinkBurst?.Value ?? 40}) - excess dropped");
                return;
            }

            try
            {
                switch (kind)
                {
                    case AliceLink.MsgKind.Hello: HandleHello(s, r); break;
                    case AliceLink.MsgKind.Request: HandleRequest(s, r, now); break;
                    default: Malformed(s, "unexpected message kind 0x" + ((byte)kind).ToString("X2")); break;
                }
            }
            catch (AliceLink.LinkFormatException ex) { Malformed(s, ex.Message); }
        }

        private static bool TakeToken(LinkSession s, float now)
        {
            double rate = Math.Max(1, WonderlandConfig.AliceLinkRequestsPerSecond?.Value ?? 20);
            double burst = Math.Max(1, WonderlandConfig.AliceLinkBurst?.Value ?? 40);
            // This refills at rate tokens per second, capped at burst. Example with rate 20 and
            // burst 40: a session with 0 tokens that stays idle for 0.5 s has 10 again. Negative
            // elapsed time adds nothing.
            s.Tokens = Math.Min(burst, s.Tokens + Math.Max(0f, now - s.TokensAt) * rate);
            s.TokensAt = now;
            if (s.Tokens < 1) return false;
            s.Tokens -= 1;
            return true;
        }

        private static void Malformed(LinkSession s, string detail) =>
            RoutedRpcGate.FlagThrottled("AliceLink", s.Peer, "sent a malformed Alice message (" + detail + ") - dropped");

        private static void HandleHello(LinkSession s, AliceLink.LinkReader r)
        {
            var hello = AliceLink.HelloMsg.Read(r);
            // A hello that does not echo this session's advert nonce is ignored without a reply.
            if (hello.Nonce != s.Nonce) return;
            // The settings are forced when nothing has been built yet. This way the first welcome
            // always carries a bag and a feature set.
            RefreshSettings(_bagSignature.Length == 0);

            // The server speaks only level 1. A result of 0 means the client's range does not
            // include it.
            int proto = AliceLink.LinkProtocol.Negotiate(hello.ProtoMin, hello.ProtoMax, 1, 1);
            string who = s.Peer.m_playerName ?? "?";
            // A hello from an already-paired client is answered again; only the first welcome
            // is logged.
            bool wasPaired = s.Welcomed;

            s.ClientVersion = hello.ClientVersion;

            if (proto == 0)
            {
                // No common protocol level: an empty welcome tells the client to stay vanilla,
                // and the session is not advertised to again.
                s.Refused = true;
                s.Welcomed = false;
                SendWelcome(s, 0, AliceLink.Feature.None, new AliceLink.ParamBag());
                WonderlandDebug.LogAlways($"[Alice] {who}: Alice {hello.ClientVersion} speaks " +
                    $"link protocol {hello.ProtoMin}-{hello.ProtoMax}, this server " +
                    "1-1 - not paired, nothing changes for them.");
                return;
            }

            s.ClientFeatures = hello.Features;
            // The granted features are what the client offers and the host allows. ClientFeatures
            // is kept so RefreshSettings can recompute this later.
            s.Features = hello.Features & _serverFeatures;
            s.Proto = (ushort)proto;
            // WelcomedAt keeps the time of the first welcome. A repeated hello does not move it.
            if (!s.Welcomed) s.WelcomedAt = Time.realtimeSinceStartup;
            s.Welcomed = true;
            SendWelcome(s, s.Proto, s.Features, _serverBag);
            if (!wasPaired)
                WonderlandDebug.LogAlways($"[Alice] {who} ({PeerPlatform.Label(s.Peer)}): " +
                    $"paired with Alice {hello.ClientVersion}, link protocol {proto}, " +
                    $"features {s.Features} (client offered {hello.Features}).");
        }

        // ---------------------------------------------------------------------
        // Requests
        // ---------------------------------------------------------------------

        /// <summary>
        /// Minimum spacing between two requests of the same kind from one peer. Commit, cancel and
        /// release answers are never spaced, so a reservation can always be resolved.
        /// </summary>
        private static float MinInterval(AliceLink.Op op)
        {
            switch (op)
            {
                case AliceLink.Op.QueryStations: return 0.25f;
                case AliceLink.Op.SetStationPrefs: return 0.1f;
                case AliceLink.Op.SetStationsInArea: return 1f;
                case AliceLink.Op.OpenContainer: return 0.5f;
                case AliceLink.Op.RecoverCache: return 2f;
                case AliceLink.Op.CraftReserve: return 0.05f;
                // This allows 80% of the reporting period. With MinSeconds = 30, a second
                // ReportStats is accepted after 24 s.
                case AliceLink.Op.ReportStats: return 0.8f * AlteTecReported.MinSeconds;
                case AliceLink.Op.ClearReportedStats: return 1f;
                case AliceLink.Op.VacuumNudge: return 0.2f;
                case AliceLink.Op.QueryContainerPrefs: return 0.25f;
                case AliceLink.Op.SetContainerPrefs: return 0.1f;
                default: return 0f;
            }
        }

        private static void HandleRequest(LinkSession s, AliceLink.LinkReader r, float now)
        {
            uint id = r.U32();
            var op = (AliceLink.Op)r.U8();

            // Requests before a welcome get no reply at all. The id and op are read first so the
            // reader has consumed them either way.
            if (!s.Welcomed) return;                       // silence

            // Which feature owns each operation; an unknown op is a bad request.
            AliceLink.Feature owner;
            switch (op)
            {
                case AliceLink.Op.QueryStations:
                case AliceLink.Op.SetStationPrefs:
                case AliceLink.Op.SetStationsInArea:
                    owner = AliceLink.Feature.Production;
                    break;
                case AliceLink.Op.OpenContainer:
                case AliceLink.Op.RecoverCache:
                    owner = AliceLink.Feature.ReliableOpen;
                    break;
                case AliceLink.Op.CraftReserve:
                case AliceLink.Op.CraftCommit:
                case AliceLink.Op.CraftCancel:
                    owner = AliceLink.Feature.None;
                    break;
                // VacuumCoop owns the whole item flow: answers, nudges and per-container prefs.
                case AliceLink.Op.ReleaseAnswer:
                case AliceLink.Op.VacuumNudge:
                case AliceLink.Op.QueryContainerPrefs:
                case AliceLink.Op.SetContainerPrefs:
                    owner = AliceLink.Feature.VacuumCoop;
                    break;
                case AliceLink.Op.ReportStats:
                case AliceLink.Op.ClearReportedStats:
                    owner = AliceLink.Feature.ReportedStats;
                    break;
                default:
                    Send(s, AliceLink.LinkEnvelope.EncodeReply(id, AliceLink.Status.BadRequest, null));
                    return;
            }

            // Feature.None marks the craft ops. They run whatever was granted, so a reservation
            // can still be committed or cancelled.
            if (owner != AliceLink.Feature.None && (s.Features & owner) == 0)
            {
                Send(s, AliceLink.LinkEnvelope.EncodeReply(id, AliceLink.Status.Disabled, null));
                return;
            }

            // A request must wait at least MinInterval since the last accepted request of the same
            // op. The time is stamped only when the request passes, so rejected requests do not
            // push the window forward. Ops with interval 0 are never spaced.
            if (now - s.LastOpAt[(int)op] < MinInterval(op))
            {
                Send(s, AliceLink.LinkEnvelope.EncodeReply(id, AliceLink.Status.RateLimited, null));
                return;
            }
            s.LastOpAt[(int)op] = now;

            AliceLink.Status status;
            Action<AliceLink.LinkWriter> write = null;

            // Commit and cancel touch only Alice's own escrow, so they need no character and are
            // not gated by a feature: a reservation still has to be resolved.
            if (op == AliceLink.Op.CraftCommit || op == AliceLink.Op.CraftCancel)
            {
                try
                {
                    status = op == AliceLink.Op.CraftCommit
                        ? CompanionCrafting.Commit(s.Peer, r)
                        : CompanionCrafting.Cancel(s.Peer, r);
                }
                catch (AliceLink.LinkFormatException)
                {
                    Send(s, AliceLink.LinkEnvelope.EncodeReply(id, AliceLink.Status.BadRequest, null));
                    throw;
                }
                Send(s, AliceLink.LinkEnvelope.EncodeReply(id, status, null));
                // Commit and cancel always answer with the status alone and no payload.
                return;
            }

            // The client's answer to an offer; it needs no character either.
            if (op == AliceLink.Op.ReleaseAnswer)
            {
                try { CompanionVacuum.OnAnswers(s.Peer, ReleaseAnswers(r)); }
                catch (AliceLink.LinkFormatException)
                {
                    Send(s, AliceLink.LinkEnvelope.EncodeReply(id, AliceLink.Status.BadRequest, null));
                    throw;
                }
                // Ok is sent once the answers are decoded and handed over, whatever the vacuum did
                // with them.
                Send(s, AliceLink.LinkEnvelope.EncodeReply(id, AliceLink.Status.Ok, null));
                return;
            }

            // With no valid character ZDO for the peer, the request is answered Busy and its
            // handler is never called.
            if (!TryGetCharacter(s.Peer, out var who)) status = AliceLink.Status.Busy;
            else
            {
                try
                {
                    switch (op)
                    {
                        case AliceLink.Op.QueryStations: status = CompanionStations.Query(who, r, out write); break;
                        case AliceLink.Op.SetStationPrefs: status = CompanionStations.SetPrefs(who, r, out write); break;
                        case AliceLink.Op.SetStationsInArea: status = CompanionStations.SetArea(who, r, out write); break;
                        case AliceLink.Op.OpenContainer: status = CompanionContainers.Open(who, r); break;
                        case AliceLink.Op.CraftReserve: status = CompanionCrafting.Reserve(who, r, s.Features, out write); break;
                        case AliceLink.Op.ReportStats: status = CompanionReports.Report(s, who, r); break;
                        case AliceLink.Op.ClearReportedStats: status = CompanionReports.Clear(who); break;
                        case AliceLink.Op.VacuumNudge: status = CompanionVacuum.HandleNudge(who, r, out write); break;
                        case AliceLink.Op.QueryContainerPrefs: status = CompanionVacuum.HandleQuery(who, r, out write); break;
                        case AliceLink.Op.SetContainerPrefs: status = CompanionVacuum.HandleSet(who, r, out write); break;
                        // Only RecoverCache reaches this branch, because unknown ops were already
                        // answered BadRequest above.
                        default: status = CompanionContainers.Recover(who, out write); break;
                    }
                }
                catch (AliceLink.LinkFormatException)
                {
                    Send(s, AliceLink.LinkEnvelope.EncodeReply(id, AliceLink.Status.BadRequest, null));
                    // The BadRequest reply is sent first, then the exception goes on to
                    // HandleMessage. That way the packet is both answered and flagged once as
                    // malformed.
                    throw;   // -> HandleMessage counts the malformed packet
                }
                catch (Exception ex)
                {
                    WonderlandDebug.LogWarning($"[Alice] {op} from {who.Name} threw {ex.GetType().Name}: {ex.Message}");
                    // The write callback is dropped, so a half-built payload from the failed
                    // handler is never encoded into the reply.
                    status = AliceLink.Status.BadRequest;
                    write = null;
                }
            }
            Send(s, AliceLink.LinkEnvelope.EncodeReply(id, status, write));
        }

        /// <summary>The peer's character as the server's ZDOs know it.</summary>
        internal static bool TryGetCharacter(ZNetPeer peer, out ConnectedCharacter who)
        {
            who = default;
            if (peer == null || peer.m_characterID.IsNone() || ZDOMan.instance == null) return false;
            ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (zdo == null || !zdo.IsValid()) return false;
            who = new ConnectedCharacter(peer, zdo);
            return true;
        }

        /// <summary>
        /// What the peer runs, as far as the link can tell: the Alice version once it said hello,
        /// "vanilla" once all adverts went unanswered (or for a console peer), otherwise null.
        /// </summary>
        internal static string ClientLabel(long peerUid)
        {
            if (!IsActive) return null;
            if (_sessions.TryGetValue(peerUid, out var s) && s != null)
            {
                if (s.ClientVersion.Length > 0) return "Alice " + s.ClientVersion;
                // After the third advert, NextAdvertAt is 10 s later. "vanilla" is therefore
                // reported only about 30 s after the last unanswered advert.
                if (s.Adverts < MaxSilentAdverts || !(Time.realtimeSinceStartup > s.NextAdvertAt + 20f)) return null;
                return "vanilla";
            }
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(peerUid) : null;
            // Console peers never get a session, so they are recognised here by platform instead.
            if (peer == null || !IsConsole(peer)) return null;
            return "vanilla";
        }

        /// <summary>
        /// Every bit of the feature must be granted, not just one of them.
        /// </summary>
        internal static bool PeerHas(long peerUid, AliceLink.Feature feature) =>
            _sessions.TryGetValue(peerUid, out var s) && s != null && s.Welcomed && (s.Features & feature) == feature;

        /// <summary>Decodes the client's answers to a release into offer answers.</summary>
        private static List<OfferAnswer> ReleaseAnswers(AliceLink.LinkReader r)
        {
            var all = new List<OfferAnswer>();
            foreach (var e in AliceLink.ReleaseAnswerEntry.ReadList(r))
                all.Add(new OfferAnswer(e.OfferId, new ZDOID(e.Id.User, e.Id.Id),
                    e.Released, e.OwnerRevision, e.DataRevision, (byte)e.Reason));
            return all;
        }

        /// <summary>
        /// Pushes the items that were moved for the client. Entries whose item name is longer
        /// than 96 UTF-8 bytes are left out; with nothing left nothing is sent.
        /// </summary>
        private static bool SendVacuumMoved(LinkSession s, List<MovedItem> items)
        {
            var entries = new List<AliceLink.VacuumMovedEntry>(items.Count);
            foreach (var m in items)
            {
                // The limit is measured in UTF-8 bytes, not characters. A name of 40 characters
                // that each encode to 3 bytes is 120 bytes and is skipped.
                if (System.Text.Encoding.UTF8.GetByteCount(m.Item) > 96) continue;
                entries.Add(new AliceLink.VacuumMovedEntry
                {
                    Item = m.Item,
                    Amount = m.Amount,
                    ChestPrefab = m.ChestPrefab,
                    DistanceMetres = m.Distance,
                });
            }
            // When every entry was filtered out, this reports success without sending anything.
            if (entries.Count == 0) return true;
            return Send(s, AliceLink.LinkEnvelope.EncodePush(AliceLink.PushEvent.VacuumMoved,
                w => AliceLink.VacuumMovedEntry.WriteList(w, entries)));
        }

        /// <summary>
        /// Pushes a station's new status to every paired client with the production feature
        /// whose character is within <see cref="PushRange"/> of it. The push is encoded once.
        /// </summary>
        public static void OnStationChanged(ZDOID station, AliceLink.StationFlags flags)
        {
            if (!IsActive || _sessions.Count == 0 || ZDOMan.instance == null) return;
            ZDO zdo = ZDOMan.instance.GetZDO(station);
            if (zdo == null) return;

            byte[] push = null;
            Vector3 stationPos = zdo.GetPosition();
            foreach (var s in _sessions.Values)
            {
                if (!s.Welcomed || (s.Features & AliceLink.Feature.Production) == 0) continue;
                if (!TryGetCharacter(s.Peer, out var who)) continue;
                // Squared distances are compared: 128 m gives 16384. A character exactly at the
                // range still receives the push.
                if ((who.Position - stationPos).sqrMagnitude > PushRange * PushRange) continue;
                // The status is described and encoded only once a recipient is found, and the same
                // bytes go to every recipient.
                if (push == null)
                {
                    var status = CompanionStations.Describe(zdo);
                    push = AliceLink.LinkEnvelope.EncodePush(AliceLink.PushEvent.StationChanged,
                        w => status.Write(w));
                }
                Send(s, push);
            }
        }

        /// <summary>
        /// The vacuum's view of the link: peer positions, feature checks and pushes.
        /// </summary>
        private sealed class LinkHost : IVacuumHost
        {
            /// Same as <see cref="TryGetPosition"/>.
            public bool TryCharacterPosition(long peerUid, out Vector3 position) =>
                TryGetPosition(peerUid, out position);

            public bool PeerOffers(long peerUid) =>
                CompanionLink.PeerHas(peerUid, AliceLink.Feature.VacuumCoop);

            public bool TryGetPosition(long peerUid, out Vector3 position)
            {
                position = default;
                if (!_sessions.TryGetValue(peerUid, out var s) || s == null) return false;
                if (!CompanionLink.TryGetCharacter(s.Peer, out var c)) return false;
                position = c.Position;
                return true;
            }

            public bool SendOffers(long peerUid, List<OfferItem> offers)
            {
                if (!_sessions.TryGetValue(peerUid, out var s) || s == null) return false;
                return CompanionLink.SendVacuumOffers(s, offers);
            }

            public void ToastPeers(List<KeyValuePair<long, Vector3>> into)
            {
                // Entries are appended to the list the caller passes in. It is not cleared here.
                foreach (var kv in _sessions)
                {
                    var s = kv.Value;
                    if (!s.Welcomed || (s.Features & AliceLink.Feature.VacuumCoop) == 0) continue;
                    if (!CompanionLink.TryGetCharacter(s.Peer, out var c)) continue;
                    into.Add(new KeyValuePair<long, Vector3>(kv.Key, c.Position));
                }
            }

            public bool SendMoved(long peerUid, List<MovedItem> items)
            {
                return _sessions.TryGetValue(peerUid, out var s) && s != null && CompanionLink.SendVacuumMoved(s, items);
            }

            public bool SendPrefsChanged(long peerUid, ZDOID chest, ContainerPrefsData prefs)
            {
                if (!_sessions.TryGetValue(peerUid, out var s) || s == null) return false;
                var msg = new AliceLink.ContainerPrefsChangedMsg
                {
                    Id = new AliceLink.ZdoRef(chest.UserID, chest.ID),
                    Prefs = CompanionVacuum.ToMsg(prefs ?? ContainerPrefsData.Default),
                };
                return Send(s, AliceLink.LinkEnvelope.EncodePush(AliceLink.PushEvent.ContainerPrefsChanged,
                    w => msg.Write(w)));
            }
        }
    }
}
