using System;
using System.Collections.Generic;
using UnityEngine;
using Wonderland.Core;
using Wonderland.Core.Data;
using Wonderland.Subsystems.AlteTec;
using Wonderland.Subsystems.ItemFlow;
using Wonderland.Subsystems.Security;
using Wonderland.Subsystems.Storage;

namespace Wonderland.Subsystems.Companion
{
    /// <summary>
    /// Alice's side of the vacuum hand-over cooperation with companion clients.
    ///
    /// Alice offers a stack to the client that owns it. The client answers with a release carrying
    /// the zdo's owner and data revisions, and Alice takes the stack only once the server's own copy
    /// shows that ownership moved and both revisions caught up. An unanswered or unproven offer
    /// expires, and the stack simply takes the ordinary claim path.
    ///
    /// Besides the offers this file handles vacuum nudges from clients, per-chest vacuum settings
    /// and the "moved into chest" toasts.
    /// </summary>
    internal static class CompanionVacuum
    {
        /// <summary>How long a sent offer waits for its answer.</summary>
        internal const float OfferAnswerSeconds = 1.5f;
        /// <summary>How long an answered release waits for the server's copy to prove it.</summary>
        internal const float ProofWaitSeconds = 1.0f;
        /// <summary>Offers in flight to one peer.</summary>
        internal const int MaxOpenOffersPerPeer = 24;
        /// <summary>Offers per packet; more are split over several packets.</summary>
        internal const int MaxOffersPerPush = 16;
        /// <summary>Unanswered offers tolerated before the peer gets no more for a while.</summary>
        internal const int StrikesBeforeMute = 3;
        internal const float MuteSeconds = 60f;
        internal const float StrikeWindowSeconds = 60f;
        /// <summary>No offer is made for a stack this close to the owner's eye position.</summary>
        internal const float NearPlayerNoOffer = 2.75f;
        private const float BackoffOther = 4f;                // overlap, full container, ...
        private const float BackoffForgetSeconds = 300f;      // the level falls back to 0 after this quiet
        private static readonly float[] PlayerOnItBackoff = { 2f, 4f, 8f, 16f, 30f }; // climbing while it STAYS the player's, reset by a quiet
        private const int MaxBackoffEntries = 4096;
        /// <summary>Proven hand-overs taken per frame; the rest wait for a later frame.</summary>
        private const int MaxAcceptsPerFrame = 6;
        private const float NudgeMinGap = 2f;                 // per stack
        private const float NudgePendingSeconds = 1.0f;       // the zdo may arrive a tick later
        private const float NudgeMaxDistance = 64f;
        private const int MaxPendingNudges = 128;
        private const int MaxNudgeIdsPerRequest = 16;
        /// <summary>Nudges applied per frame, with the token bucket below (20/s).</summary>
        private const int NudgesPerFrame = 4;
        private const float NudgesPerSecond = 20f;
        /// <summary>A nudge within this distance of one already queued shares its restart.</summary>
        private const float NudgeCoalesce = 2.5f;
        private const float ToastRange = 30f;
        private const float ToastInterval = 1f;
        private const int MaxToastEntries = 8;
        private const float StatsInterval = 600f;
        private const float PrefsPushRange = 64f;
        internal const byte FieldVacuum = 0x01, FieldMode = 0x02, FieldRadius = 0x04, FieldFilter = 0x08, FieldAll = 0x0F;
        internal const byte ReasonPlayerOnIt = 1, ReasonGone = 2, ReasonNotOwner = 3, ReasonBusy = 4;
        private static uint _nextId;
        private static float _backoffPruneAt, _toastAt;
        // counters for the 600 s attribution line
        internal static int OffersSent, ReleasesAnswered, Refusals, Expired, NoProof, Superseded, Accepted, Nudges;
        internal static int ReleaseMoves;
        internal static void NoteReleaseMoved() { ReleaseMoves++; AlteTecActivity.OnOwnerRelease(); }
        private static int _lastStatsTotal;
        private static float _statsAt;

        /// <summary>The cooperation flags this server advertises.</summary>
        internal static ushort Flags()
        {
            ushort f = 0;
            // Each bit is only set when VacuumOn holds as well, because every property below
            // requires it.
            if (ReleaseOn) f |= 1;
            if (NudgeOn) f |= 2;
            if (PrefsOn) f |= 4;
            if (ToastsOn) f |= 8;
            return f;
        }

        // ================================================================= offers =================================================================

        internal static bool VacuumOn { get { return WonderlandConfig.VacuumEnabled?.Value == true && WonderlandConfig.AliceLinkVacuum?.Value == true; } }
        internal static bool ReleaseOn { get { return VacuumOn && WonderlandConfig.AliceLinkVacuumRelease?.Value == true; } }
        internal static bool NudgeOn { get { return VacuumOn && WonderlandConfig.AliceLinkVacuumNudge?.Value == true; } }
        internal static bool PrefsOn { get { return VacuumOn && WonderlandConfig.AliceLinkContainerPrefs?.Value == true; } }
        internal static bool ToastsOn { get { return VacuumOn && WonderlandConfig.AliceLinkVacuumToasts?.Value == true; } }

        /// <summary>
        /// Lives in _byStack and _byId at the same time. Remove must drop both, plus the peer's
        /// Open count.
        /// </summary>
        private sealed class Offer
        {
            public uint Id;
            public ZDOID Stack, Chest;
            public long Peer;
            public float At, AnsweredAt;
            public Phase Phase;
            public bool Sent;
            public ushort OwnerRevision;
            public uint DataRevision;
        }

        private enum Phase : byte { Offered, Answered }

        private sealed class PeerState
        {
            public int Open, Strikes;
            public float MuteUntil;
            /// <summary>-1000 rather than 0, so a peer's first strike never counts as inside the strike window.</summary>
            public float LastStrikeAt = -1000f;
            public readonly List<Offer> Outbox = new List<Offer>();
        }

        private static readonly Dictionary<ZDOID, Offer> _byStack = new Dictionary<ZDOID, Offer>();
        private static readonly Dictionary<uint, Offer> _byId = new Dictionary<uint, Offer>();
        private static readonly Dictionary<long, PeerState> _peers = new Dictionary<long, PeerState>();
        private struct Backoff
        {
            public float Until;
            /// <summary>How many times in a row the player was on the stack.</summary>
            public byte Level;
            /// <summary>When the backoff was last set.</summary>
            public float LastAt;
        }
        private static readonly Dictionary<ZDOID, Backoff> _backoff = new Dictionary<ZDOID, Backoff>();
        private static readonly List<Offer> _scratch = new List<Offer>();
        private static readonly List<KeyValuePair<ZDO, ZDOID>> _accepted = new List<KeyValuePair<ZDO, ZDOID>>();
        private static readonly List<ZDOID> _idScratch = new List<ZDOID>();

        private struct PendingNudge { public ZDOID Id; public long Peer; public float At; }
        private static readonly Dictionary<ZDOID, float> _nudgedAt = new Dictionary<ZDOID, float>();
        private static readonly List<PendingNudge> _pendingNudges = new List<PendingNudge>();
        private static readonly List<Vector3> _nudgeQueue = new List<Vector3>();
        private static float _nudgeTokens = NudgesPerSecond;
        private static readonly List<KeyValuePair<long, Vector3>> _prefsPeers = new List<KeyValuePair<long, Vector3>>();

        /// <summary>The transport to the companion clients; NullHost sends nothing.</summary>
        internal static IVacuumHost Host = new NullHost();

        private sealed class NullHost : IVacuumHost
        {
            public bool PeerOffers(long peerUid) { return false; }
            public bool TryCharacterPosition(long peerUid, out Vector3 position) { position = default(Vector3); return false; }
            public bool SendOffers(long peerUid, List<OfferItem> offers) { return false; }
            public void ToastPeers(List<KeyValuePair<long, Vector3>> into) { }
            public bool SendMoved(long peerUid, List<MovedItem> items) { return false; }
            public bool SendPrefsChanged(long peerUid, ZDOID chest, ContainerPrefsData prefs) { return false; }
        }

        /// <summary>
        /// The count check avoids hashing the key while no offers are open.
        /// </summary>
        public static bool IsPending(ZDOID stack) { return _byStack.Count != 0 && _byStack.ContainsKey(stack); }

        /// <summary>Tries to offer a hand-over for this (owner, stack) pair. Returns true when a claim
        /// should be held OPEN (an offer is out and the answer or proof has not come yet).
        /// Returning false is always the normal behaviour - Alice then simply claims the stack.</summary>
        public static bool TryOffer(ZDO ground, ZDO chest, long owner)
        {
            ZDOID id = ground.m_uid;
            // This check comes before the switches. An offer already out keeps holding, and
            // OnUpdate clears the offers when release is switched off.
            if (_byStack.ContainsKey(id)) return true;        // already offered, still to be answered
            if (!ReleaseOn) return false;
            if (!Host.PeerOffers(owner)) return false;        // old client / gone: fallback

            float now = UnityEngine.Time.time;
            Backoff bo;
            // A stack in backoff is claimed normally, not held.
            if (_backoff.TryGetValue(id, out bo) && now < bo.Until) return false;
            PeerState ps = Peer(owner);
            if (now < ps.MuteUntil) return false;

            Vector3 head;
            if (!Host.TryCharacterPosition(owner, out head)) return false;
            // The character position is lifted 1 m to approximate the eye. Squared distances are
            // compared, so 2.75 m becomes 7.5625.
            Vector3 eye = head + UnityEngine.Vector3.up;
            if ((ground.GetPosition() - eye).sqrMagnitude <= NearPlayerNoOffer * NearPlayerNoOffer) return false;
            // No offer is created, so the stack is held and tried again on a later claim walk once
            // the peer has room.
            if (ps.Open >= MaxOpenOffersPerPeer) return true; // room is full: hold, do not fall back mid-storm

            Offer o = new Offer { Id = ++_nextId, Stack = id, Peer = owner, Chest = chest.m_uid, At = now, Phase = Phase.Offered };
            _byStack[id] = o;
            _byId[o.Id] = o;
            ps.Open++;
            ps.Outbox.Add(o);
            return true;
        }

        /// <summary>Whether the claim walk should keep holding a stack that has an open offer.</summary>
        public static bool ShouldHold(ZDO zdo, long targetUid)
        {
            if (_byStack.Count == 0 || !_byStack.ContainsKey(zdo.m_uid)) return false;
            // Not ours right now: let go.
            if (zdo.GetOwner() != ZDOMan.GetSessionID()) return false;
            // During a pickup grace the stack is released to the normal path even though an offer
            // is open.
            return !WaterBuoyancyEngine.HasPickupGrace(zdo.m_uid);
        }

        // ================================================================= clocks =================================================================

        public static void OnUpdate(float dt)
        {
            // The chest settings are only live while the link is up and the vacuum cooperation is on.
            ContainerPrefs.Enabled = PrefsOn && CompanionLink.IsActive;
            if (!CompanionLink.IsActive || !VacuumOn)
            {
                // Clearing only when something is held avoids logging the stats every frame while
                // the link is down.
                if (_byStack.Count > 0 || _peers.Count > 0 || _pendingNudges.Count > 0 || _nudgeQueue.Count > 0 || _movedPending.Count > 0)
                    Clear("link or vacuum cooperation switched off");
                return;
            }
            if (!ReleaseOn && _byStack.Count > 0) Clear("hand-over offers switched off");

            float now = UnityEngine.Time.time;
            if (_byStack.Count > 0 || _peers.Count > 0)
            {
                FlushOutboxes(now);
                if (_byStack.Count > 0) Progress(now);
            }
            if (_pendingNudges.Count > 0 || _nudgeQueue.Count > 0) DrainNudges(dt, now);
            else _nudgeTokens = UnityEngine.Mathf.Min(NudgesPerSecond, _nudgeTokens + dt * NudgesPerSecond);
            if (_movedPending.Count > 0) FlushToasts(now);
            if (now >= _backoffPruneAt) { _backoffPruneAt = now + 30f; PruneBackoff(now); }
            if (now - _statsAt >= StatsInterval) { _statsAt = now; LogStats(); }
        }

        private static PeerState Peer(long uid)
        {
            PeerState ps;
            if (!_peers.TryGetValue(uid, out ps)) { ps = new PeerState(); _peers[uid] = ps; }
            return ps;
        }

        /// <summary>Sends every peer's queued offers, split into several packets when the list is long.</summary>
        private static void FlushOutboxes(float now)
        {
            foreach (KeyValuePair<long, PeerState> kv in _peers)
            {
                PeerState ps = kv.Value;
                if (ps.Outbox.Count == 0) continue;
                // The outbox is copied and emptied before sending, because Remove on a failed send
                // also edits the outbox. Example: 40 queued offers go out as packets of 16, 16 and
                // 8.
                Offer[] all = ps.Outbox.ToArray();
                ps.Outbox.Clear();
                for (int off = 0; off < all.Length; )
                {
                    int n = Math.Min(MaxOffersPerPush, all.Length - off);
                    List<OfferItem> items = new List<OfferItem>(n);
                    for (int j = 0; j < n; j++) items.Add(new OfferItem(all[off + j].Id, all[off + j].Stack));
                    bool ok = Host.SendOffers(kv.Key, items);
                    if (ok) WonderlandDebug.LogInfo("[Alice] sent " + n + " hand-over offer(s) to peer " + kv.Key + " (offer ids " + all[off].Id + " to " + all[off + n - 1].Id + ").");
                    for (int j = 0; j < n; j++)
                    {
                        Offer o = all[off + j];
                        // At restarts at send time, so the answer window does not include time
                        // spent in the outbox.
                        if (ok) { o.Sent = true; o.At = now; OffersSent++; }
                        else Remove(o, "could not be sent");
                    }
                    off += n;
                }
            }
        }

        private static void Progress(float now)
        {
            // The values are copied first because Remove and Expire change _byStack inside the
            // loop.
            _scratch.Clear();
            foreach (Offer o in _byStack.Values) _scratch.Add(o);
            _accepted.Clear();
            long session = ZDOMan.GetSessionID();
            for (int i = 0; i < _scratch.Count; i++)
            {
                Offer o = _scratch[i];
                // Skips any offer that was removed or replaced for this stack after the snapshot
                // was taken, so a stale object is never acted on.
                Offer live; if (!_byStack.TryGetValue(o.Stack, out live) || !ReferenceEquals(live, o)) continue;
                ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(o.Stack) : null;
                if (z == null || !z.IsValid()) { Remove(o, null); continue; }  // gone: let Alice delete it, as before
                long owner = z.GetOwner();
                // A third party owns the stack now. The offer is dropped without a strike, because
                // the peer did not fail to answer.
                if (owner != o.Peer && owner != session)
                {
                    Superseded++;
                    Remove(o, "superseded - " + (owner == 0 ? "unowned" : "owner " + owner));
                    continue;
                }
                if (o.Phase == Phase.Offered)
                {
                    // An offer that was never sent gets 3 s and is then dropped quietly with no
                    // strike. A sent offer has OfferAnswerSeconds, counted from the moment it was
                    // sent.
                    if (o.Sent ? (now - o.At > OfferAnswerSeconds) : (now - o.At > 3f))
                    {
                        if (o.Sent) Expire(o, now, "no answer");
                        else Remove(o, "never left the outbox");
                    }
                    continue;
                }

                // Proof is only checked once an answer has arrived; offered-phase entries never
                // get past the continue above.
                if (owner == session && Proven(o, z))
                {
                    // An offer over the per-frame cap stays in _byStack with its proof still
                    // standing, so a later frame takes it. The proof timeout below does not apply
                    // while the first branch holds.
                    if (_accepted.Count < MaxAcceptsPerFrame)
                    {
                        _accepted.Add(new KeyValuePair<ZDO, ZDOID>(z, o.Chest));
                        Accepted++;
                        WonderlandDebug.LogInfo("[Alice] hand-over offer " + o.Id + " for " + o.Stack + " to peer " + o.Peer + ": proven by the server's own copy (owner revision " + z.OwnerRevision + ", data revision " + z.DataRevision + "); the vacuum moves it into chest " + o.Chest + " now.");
                        Remove(o, null);
                    }
                    // else hold for a later frame
                }
                else if (now - o.AnsweredAt > ProofWaitSeconds)
                {
                    NoProof++;
                    Expire(o, now, owner == session ? "released, but its revisions did not arrive" : "released, but the server's copy never changed hands");
                }
            }
            if (_accepted.Count > 0)
            {
                // Accepted stacks go to the vacuum in one batch after the loop, so their offers
                // are already gone from _byStack when it runs.
                VacuumEngine.AcceptReleases(_accepted);
                _accepted.Clear();
            }
        }

        /// <summary>Whether the server's copy proves an answered release: this session owns the zdo
        /// and its owner and data revisions have reached the ones the answer carried.
        /// Pure function: no ZDO, no server state.</summary>
        internal static bool Proven(ushort answerOwnerRevision, uint answerDataRevision,
            long ownerNow, long session, ushort ownerRevisionNow, uint dataRevisionNow)
        {
            if (ownerNow != session) return false;
            // ushort is 16 bits, so the revision wraps - unsigned distance keeps a wrapped revision
            // "advanced" correctly.
            ushort advance = (ushort)(ownerRevisionNow - answerOwnerRevision);
            // Example: the answer carried owner revision 65535 and the copy now shows 2, so the
            // advance is 3 and counts as caught up. A copy at 5 against an answer of 10 gives
            // 65531, which falls in the upper half and reads as still behind.
            if (advance >= 32768) return false;
            // The data revision is a plain comparison with no wrap allowance; equal is enough.
            if (dataRevisionNow < answerDataRevision) return false;
            return true;
        }

        private static bool Proven(Offer o, ZDO z)
        {
            return Proven(o.OwnerRevision, o.DataRevision, z.GetOwner(), ZDOMan.GetSessionID(),
                z.OwnerRevision, z.DataRevision);
        }

        private static void Expire(Offer o, float now, string why)
        {
            PeerState ps = Peer(o.Peer);
            // Strikes only chain while each one follows the previous within 60 s. Example:
            // expiries at 0 s, 50 s and 100 s mute the peer, but 0 s, 70 s and 140 s never reach a
            // count above 1.
            if (now - ps.LastStrikeAt > StrikeWindowSeconds) ps.Strikes = 0;
            ps.Strikes++;
            ps.LastStrikeAt = now;
            Expired++;
            WonderlandDebug.LogInfo("[Alice] hand-over offer " + o.Id + " for " + o.Stack + " to peer " + o.Peer + " ended: " + why + " (strike " + ps.Strikes + "); the stack takes the ordinary claim path.");
            if (ps.Strikes >= StrikesBeforeMute)
            {
                // The count restarts after a mute, so the next mute needs three fresh strikes.
                ps.Strikes = 0;
                ps.MuteUntil = now + MuteSeconds;
                // One line, then mute: a client that keeps ignoring offers must not cost a log line per stack.
                WonderlandDebug.LogAlways("[Alice] peer " + o.Peer + " left " + StrikesBeforeMute + " hand-over offers unanswered or unproven in a row - no more offers to it for " + MuteSeconds.ToString("0") + " s (stacks it owns are claimed as for any player).");
            }
            Remove(o, null);
            // Expiry leaves a flat 4 s backoff on the stack, so the ordinary claim path gets a go
            // before another offer is made.
            SetBackoff(o.Stack, ReasonBusy, now);
        }

        private static void Remove(Offer o, string why)
        {
            // Only the entry that still points at this exact offer is removed, so a newer offer
            // for the same stack survives.
            Offer live; if (_byStack.TryGetValue(o.Stack, out live) && ReferenceEquals(live, o)) _byStack.Remove(o.Stack);
            _byId.Remove(o.Id);
            PeerState ps;
            // Open is kept at zero or above. Removing the offer from the outbox keeps an unsent,
            // dropped offer from being sent later.
            if (_peers.TryGetValue(o.Peer, out ps)) { if (ps.Open > 0) ps.Open--; ps.Outbox.Remove(o); }
            if (why != null) WonderlandDebug.LogInfo("[Alice] hand-over offer " + o.Id + " for " + o.Stack + " to peer " + o.Peer + ": " + why + ".");
        }

        // ================================================================= answers =================================================================

        public static void OnAnswers(ZNetPeer peer, IList<OfferAnswer> answers)
        {
            long uid = peer.m_uid;
            float now = UnityEngine.Time.time;
            for (int i = 0; i < answers.Count; i++)
            {
                OfferAnswer a = answers[i];
                Offer o; if (!_byId.TryGetValue(a.OfferId, out o)) continue;   // expired or superseded: nothing to do
                // An answer must come from the peer the offer went to, name the same stack, and
                // refer to an offer that was actually sent.
                if (o.Peer != uid || o.Stack != a.Stack || !o.Sent)
                {
                    RoutedRpcGate.FlagThrottled("AliceLink", peer, "answered hand-over offer " + a.OfferId + " that is not theirs - ignored");
                    continue;
                }
                // Any valid answer, even a refusal, clears the peer's strike run.
                Peer(uid).Strikes = 0;                                        // it is answering: not unresponsive
                ReleasesAnswered++;
                if (!a.Released)
                {
                    Refusals++;
                    Remove(o, "refused (" + ReasonName(a.Reason) + ")");
                    SetBackoff(a.Stack, a.Reason, now);
                }
                else if (o.Phase != Phase.Answered)
                {
                    o.Phase = Phase.Answered;
                    o.AnsweredAt = now;
                    o.OwnerRevision = a.OwnerRevision;
                    o.DataRevision = a.DataRevision;
                    // A release that has been answered wipes any climbing "player is on it" level
                    // for the stack.
                    _backoff.Remove(a.Stack);                                 // it handed over: it will be taken next time round
                }
            }
        }

        private static string ReasonName(byte reason)
        {
            switch (reason)
            {
                case ReasonPlayerOnIt: return "the player is on it";
                case ReasonGone: return "gone";
                case ReasonNotOwner: return "not the owner";
                case ReasonBusy: return "busy";
                default: return "no reason";
            }
        }

        private static void SetBackoff(ZDOID stack, byte reason, float now)
        {
            // A "gone" refusal leaves no backoff at all; the stack record goes with it.
            if (reason == ReasonGone) { _backoff.Remove(stack); return; }
            // At the cap a new stack first triggers a prune. If the table is still full, no
            // backoff is recorded and the stack can be offered again at once.
            if (_backoff.Count >= MaxBackoffEntries && !_backoff.ContainsKey(stack))
            {
                PruneBackoff(now);
                if (_backoff.Count >= MaxBackoffEntries) return;
            }
            Backoff b; _backoff.TryGetValue(stack, out b);
            // Only a "player is on it" refusal climbs; every other reason keeps a flat backoff.
            float hold;
            if (reason == ReasonPlayerOnIt)
            {
                // The level resets after 300 s without any backoff being set. Example: successive
                // "player is on it" refusals hold the stack for 2, 4, 8, 16 and then 30 s, and
                // stay at 30 until a 300 s quiet spell.
                byte lv = now - b.LastAt > BackoffForgetSeconds ? (byte)0 : b.Level;
                hold = PlayerOnItBackoff[Math.Min(lv, PlayerOnItBackoff.Length - 1)];
                b.Level = (byte)Math.Min(lv + 1, PlayerOnItBackoff.Length - 1);
            }
            else hold = BackoffOther; // overlap, full container, ...
            b.Until = now + hold;
            // Every reason updates LastAt, so a flat-reason refusal also keeps the climbing level
            // from being forgotten, even though it leaves Level unchanged.
            b.LastAt = now;
            _backoff[stack] = b;
        }

        /// <summary>Drops entries that have expired and stayed quiet for the forget window.</summary>
        private static void PruneBackoff(float now)
        {
            if (_backoff.Count == 0) return;
            _idScratch.Clear();
            foreach (KeyValuePair<ZDOID, Backoff> kv in _backoff)
                if (now > kv.Value.Until && now - kv.Value.LastAt > BackoffForgetSeconds) _idScratch.Add(kv.Key);
            for (int i = 0; i < _idScratch.Count; i++) _backoff.Remove(_idScratch[i]);
        }

        // ================================================================= lifecycle =================================================================

        public static void OnPeerGone(long peerUid)
        {
            PeerState ps;
            if (_peers.TryGetValue(peerUid, out ps))
            {
                _scratch.Clear();
                // Offers are only swept when the peer has state. Pending nudges from that peer are
                // always dropped.
                foreach (Offer o in _byStack.Values) if (o.Peer == peerUid) _scratch.Add(o);
                for (int i = 0; i < _scratch.Count; i++) Remove(_scratch[i], null);
                _peers.Remove(peerUid);
            }
            for (int i = _pendingNudges.Count - 1; i >= 0; i--) if (_pendingNudges[i].Peer == peerUid) _pendingNudges.RemoveAt(i);
            // The backoff entries keep their own pacing; they are keyed by stack, not by who was asking.
        }

        public static void Clear(string why)
        {
            // Stats are logged before anything is cleared. The counters themselves are kept, as
            // are _backoff and _nudgedAt.
            LogStats();
            if (_byStack.Count > 0) WonderlandDebug.LogInfo("[Alice] dropped " + _byStack.Count + " open hand-over offer(s): " + why + ".");
            _byStack.Clear();
            _byId.Clear();
            _peers.Clear();
            _pendingNudges.Clear();
            _nudgeQueue.Clear();
            _staged.Clear();
            _movedPending.Clear();
        }

        // ================================================================= nudges =================================================================

        /// <summary>Restarts the vacuum near stacks a client just dropped. A stack whose zdo has not
        /// arrived yet waits briefly instead of being lost. Returns how many ids were accepted.</summary>
        public static int OnNudge(ConnectedCharacter who, IList<ZDOID> ids)
        {
            if (!NudgeOn || ZDOMan.instance == null) return 0;
            float now = UnityEngine.Time.time;
            int accepted = 0;
            // Ids past the first 16 of a request are ignored without a reply for them.
            int n = Math.Min(ids.Count, MaxNudgeIdsPerRequest);
            for (int i = 0; i < n; i++)
            {
                ZDOID id = ids[i];
                // The same stack is nudged at most once every 2 s, counted from its last accepted
                // nudge.
                float last; if (_nudgedAt.TryGetValue(id, out last) && now - last < NudgeMinGap) continue;
                ZDO z = ZDOMan.instance.GetZDO(id);
                if (z == null) // the drop's ZDO has not arrived yet: try again for a short while
                {
                    // A queued id counts as accepted now, even though its later check in
                    // DrainNudges may still reject it.
                    if (_pendingNudges.Count < MaxPendingNudges)
                    {
                        _pendingNudges.Add(new PendingNudge { Id = id, Peer = who.Peer.m_uid, At = now });
                        accepted++;
                    }
                    continue;
                }
                if (!AcceptNudge(who.Peer.m_uid, who.Position, z, now)) continue;
                accepted++;
            }
            Nudges += accepted;
            return accepted;
        }

        private static bool AcceptNudge(long peer, Vector3 characterAt, ZDO z, float now)
        {
            if (!z.IsValid()) return false;
            // Only the client that currently owns the stack may ask for a restart around it.
            if (z.GetOwner() != peer) return false;                          // not the claimant's to choose
            if (!VacuumEngine.IsGroundItemPrefab(z.GetPrefab())) return false;
            if (VacuumEngine.IsPlacedItem(z)) return false;
            Vector3 at = z.GetPosition();
            if ((at - characterAt).sqrMagnitude > NudgeMaxDistance * NudgeMaxDistance) return false;
            // At the cap: drop the whole table rather than stop refreshing - a flood of junk ids
            // must not leave the live stacks with permanently stale timestamps.
            if (_nudgedAt.Count > MaxBackoffEntries) _nudgedAt.Clear();
            _nudgedAt[z.m_uid] = now;
            for (int i = 0; i < _nudgeQueue.Count; i++)
            {
                // Example: a drop 2 m from a queued point returns true without adding a point, so
                // both share one restart.
                if ((_nudgeQueue[i] - at).sqrMagnitude <= NudgeCoalesce * NudgeCoalesce) return true; // a restart is already queued there
            }
            // Past 64 points the nudge still counts as accepted; only the extra restart point is
            // lost.
            if (_nudgeQueue.Count < 64) _nudgeQueue.Add(at);
            return true;
        }

        private static void DrainNudges(float dt, float now)
        {
            // The loop runs backwards so RemoveAt does not skip entries.
            for (int i = _pendingNudges.Count - 1; i >= 0; i--)
            {
                PendingNudge p = _pendingNudges[i];
                ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(p.Id) : null;
                if (z != null)
                {
                    _pendingNudges.RemoveAt(i);
                    ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(p.Peer) : null;
                    // A late zdo is checked against where the character's own zdo is now. If the
                    // peer or its character is gone, the nudge is dropped silently.
                    if (peer != null && !peer.m_characterID.IsNone())
                    {
                        ZDO cz = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                        if (cz != null && cz.IsValid()) AcceptNudge(p.Peer, cz.GetPosition(), z, now);
                    }
                }
                else if (now - p.At > NudgePendingSeconds) _pendingNudges.RemoveAt(i);
            }
            // At most 20 tokens and 4 restarts per frame. Example: at 60 frames per second about
            // 0.33 tokens arrive each frame, which holds the steady rate near 20 per second.
            _nudgeTokens = UnityEngine.Mathf.Min(NudgesPerSecond, _nudgeTokens + dt * NudgesPerSecond);
            int spent = 0;
            while (_nudgeQueue.Count > 0 && spent < NudgesPerFrame && _nudgeTokens >= 1f)
            {
                Vector3 at = _nudgeQueue[0];
                // Points are taken oldest first.
                _nudgeQueue.RemoveAt(0);
                _nudgeTokens -= 1f;
                spent++;
                VacuumEngine.NudgeAround(at);
            }
            // Only the newest 32 points are kept; the oldest are the ones trimmed.
            if (_nudgeQueue.Count > 32) _nudgeQueue.RemoveRange(0, _nudgeQueue.Count - 32);
        }

        // ================================================================= container preferences ================================================================

        private static AliceLink.Status CheckChest(ConnectedCharacter who, ZDOID chest, out ZDO zdo)
        {
            zdo = null;
            // The checks run in order: bad request, missing or not a container, out of range, not
            // player-built, then access. The first one that fails decides the status.
            if (chest.IsNone() || ZDOMan.instance == null || ZNetScene.instance == null) return AliceLink.Status.BadRequest;
            zdo = ZDOMan.instance.GetZDO(chest);
            if (zdo == null || !zdo.IsValid() || !ContainerRegistry.IsContainerPrefab(zdo.GetPrefab())) return AliceLink.Status.NotFound;
            if ((zdo.GetPosition() - who.Position).sqrMagnitude > CompanionLink.OpenRange * CompanionLink.OpenRange) return AliceLink.Status.OutOfRange;
            // Only player-built containers.
            UnityEngine.GameObject go = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            Container container = go != null ? ContainerRegistry.ResolveTemplate(go) : null;
            if (container == null || !ContainerRows.IsPlayerBuilt(go)) return AliceLink.Status.NotFound;
            if (!ContainerAccess.Allows(zdo, container, who.PlayerId, null)) return AliceLink.Status.Denied;
            return AliceLink.Status.Ok;
        }

        /// <summary>Reads a chest's vacuum settings for a player who may open it.</summary>
        public static AliceLink.Status QueryPrefs(ConnectedCharacter who, ZDOID chest, out ContainerPrefsData prefs)
        {
            prefs = ContainerPrefsData.Default;
            if (!PrefsOn) return AliceLink.Status.Disabled;
            AliceLink.Status chestStatus = CheckChest(who, chest, out _);
            if (chestStatus != AliceLink.Status.Ok) return chestStatus;
            prefs = ContainerPrefs.Stored(chest);
            return AliceLink.Status.Ok;
        }

        /// <summary>Partial update: the fields not named in <paramref name="mask"/> keep what Alice
        /// already holds.</summary>
        public static AliceLink.Status SetPrefs(ConnectedCharacter who, ZDOID chest, byte mask,
            bool vacuumOn, byte mode, float radius, IList<string> filter, out ContainerPrefsData stored)
        {
            stored = ContainerPrefsData.Default;
            if (!PrefsOn) return AliceLink.Status.Disabled;
            // Reserved bits are invalid - an unknown request must not land silently on fields the
            // client did not ask for.
            if (mask == 0 || (mask & ~FieldAll) != 0) return AliceLink.Status.BadRequest;
            // Modes 0 to 2 are valid.
            if ((mask & FieldMode) != 0 && mode > 2) return AliceLink.Status.BadRequest;
            if ((mask & FieldRadius) != 0 && (float.IsNaN(radius) || float.IsInfinity(radius) || radius < 0f)) return AliceLink.Status.BadRequest;
            if ((mask & FieldFilter) != 0)
            {
                // Ordinal set, so duplicates after trimming count once toward the limit of 16.
                HashSet<string> tokens = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < filter.Count; i++)
                {
                    string token = filter[i] ?? "";
                    // The "$" check is made on the token as sent, and the validity check on the
                    // trimmed token.
                    if (!token.StartsWith("$", StringComparison.Ordinal) || !ContainerPrefs.IsValidToken(token.Trim())) return AliceLink.Status.BadRequest;
                    tokens.Add(token.Trim());
                }
                if (tokens.Count > ContainerPrefs.MaxFilter) return AliceLink.Status.BadRequest;
            }
            AliceLink.Status chestStatus = CheckChest(who, chest, out _);
            if (chestStatus != AliceLink.Status.Ok) return chestStatus;
            ContainerPrefsData prior = ContainerPrefs.Stored(chest);
            bool v = (mask & FieldVacuum) != 0 ? vacuumOn : prior.Vacuum;
            byte m = (mask & FieldMode) != 0 ? mode : (byte)prior.Mode;
            float r = (mask & FieldRadius) != 0 ? ClampRadius(radius) : prior.Radius;
            IEnumerable<string> f;
            if ((mask & FieldFilter) != 0) f = filter;
            else f = prior.Filter;
            if (!ContainerPrefsData.TryCreate(v, m, r, f, out ContainerPrefsData next)) return AliceLink.Status.BadRequest;
            bool changed = ContainerPrefs.Set(chest, next);
            // Read back, never the request: the client leaves with what the host now enforces.
            stored = ContainerPrefs.Stored(chest);
            if (changed)
                WonderlandDebug.LogAlways("[Alice] " + who.Name + " set vacuum settings of chest " + chest + ": vacuum " + (stored.Vacuum ? "on" : "OFF") + ", " + stored.Mode + ", radius " + (stored.Radius > 0f ? stored.Radius.ToString("0.#") + " m" : "default") + ", " + stored.Filter.Length + " filter entr" + (stored.Filter.Length == 1 ? "y" : "ies") + " (" + ContainerPrefs.Count + " chest(s) with settings, " + ContainerPrefs.SinkCount + " sink(s)).");
            return AliceLink.Status.Ok;
        }

        /// <summary>Pushes a changed setting to clients near that chest.</summary>
        public static void OnPrefsChanged(ZDOID chest, ContainerPrefsData prefs)
        {
            if (!PrefsOn || !CompanionLink.IsActive || ZDOMan.instance == null) return;
            ZDO z = ZDOMan.instance.GetZDO(chest);
            if (z == null || !z.IsValid()) return;
            Vector3 at = z.GetPosition();
            _prefsPeers.Clear();
            Host.ToastPeers(_prefsPeers);
            for (int i = 0; i < _prefsPeers.Count; i++)
                if ((_prefsPeers[i].Value - at).sqrMagnitude <= PrefsPushRange * PrefsPushRange) Host.SendPrefsChanged(_prefsPeers[i].Key, chest, prefs);
        }

        /// <summary>The settings as they go on the wire.</summary>
        internal static AliceLink.ContainerPrefsMsg ToMsg(ContainerPrefsData d)
        {
            return new AliceLink.ContainerPrefsMsg
            {
                VacuumOn = d.Vacuum,
                Mode = (AliceLink.VacuumMode)d.Mode,
                Radius = DisplayRadius(d.Radius),
                Filter = new List<string>(d.Filter)
            };
        }

        // ================================================================= RPC handlers =================================================================

        public static AliceLink.Status HandleNudge(ConnectedCharacter who, AliceLink.LinkReader r, out Action<AliceLink.LinkWriter> body)
        {
            body = null;
            AliceLink.VacuumNudgeReq req = AliceLink.VacuumNudgeReq.Read(r);
            if (!NudgeOn) return AliceLink.Status.Disabled;
            if (req.Ids.Count == 0) return AliceLink.Status.BadRequest;
            List<ZDOID> ids = new List<ZDOID>(req.Ids.Count);
            // Empty refs are dropped. If every ref is empty, the reply is Ok with 0 accepted.
            foreach (AliceLink.ZdoRef z in req.Ids) { if (!z.IsNone) ids.Add(new ZDOID(z.User, z.Id)); }
            // OnNudge accepts at most 16, so the clamp to a byte never bites as written.
            byte accepted = (byte)Math.Min(255, OnNudge(who, ids));
            body = w =>
            {
                new AliceLink.VacuumNudgeReply { Accepted = accepted }.Write(w);
            };
            return AliceLink.Status.Ok;
        }

        public static AliceLink.Status HandleQuery(ConnectedCharacter who, AliceLink.LinkReader r, out Action<AliceLink.LinkWriter> body)
        {
            body = null;
            AliceLink.QueryContainerPrefsReq q = AliceLink.QueryContainerPrefsReq.Read(r);
            AliceLink.Status st = QueryPrefs(who, new ZDOID(q.Id.User, q.Id.Id), out ContainerPrefsData prefs);
            if (st != AliceLink.Status.Ok) return st;
            // Every player who reaches this view passed QueryPrefs's access gate.
            AliceLink.ContainerPrefsView view = new AliceLink.ContainerPrefsView { CanEdit = true, Prefs = ToMsg(prefs) };
            body = w =>
            {
                view.Write(w);
            };
            return AliceLink.Status.Ok;
        }

        public static AliceLink.Status HandleSet(ConnectedCharacter who, AliceLink.LinkReader r, out Action<AliceLink.LinkWriter> body)
        {
            body = null;
            AliceLink.SetContainerPrefsReq req = AliceLink.SetContainerPrefsReq.Read(r);
            AliceLink.Status st = SetPrefs(who, new ZDOID(req.Id.User, req.Id.Id), (byte)req.Mask,
                req.Prefs.VacuumOn, (byte)req.Prefs.Mode, req.Prefs.Radius, req.Prefs.Filter, out ContainerPrefsData stored);
            if (st != AliceLink.Status.Ok) return st;
            AliceLink.ContainerPrefsMsg msg = ToMsg(stored);
            body = w =>
            {
                msg.Write(w);
            };
            return AliceLink.Status.Ok;
        }

        private static float DisplayRadius(float stored)
        {
            if (stored <= 0f) return 0f;
            // The cap follows the current config, so a stored radius above a lowered cap is shown
            // capped while the stored value stays put. Example: stored 12, config 8, shown 8.
            float cap = UnityEngine.Mathf.Max(2f, WonderlandConfig.VacuumRadius?.Value ?? 10f);
            return UnityEngine.Mathf.Min(stored, cap);
        }

        /// <summary>Keeps stored radii inside range, so a hostile packet cannot park an absurd radius
        /// in the file.</summary>
        private static float ClampRadius(float radius)
        {
            if (radius <= 0f) return 0f;
            float cap = UnityEngine.Mathf.Max(2f, WonderlandConfig.VacuumRadius?.Value ?? 10f);
            // Zero stays zero and means "default". Anything else lands in [2, cap]. Example: with
            // a config of 8, a request for 1 stores 2 and a request for 50 stores 8.
            return UnityEngine.Mathf.Clamp(radius, 2f, cap);
        }

        // ================================================================= toasts =================================================================

        private struct StagedMove { public ZDOID Chest; public Vector3 Position; public int Prefab; public string Item; public int Amount; }
        private static readonly List<StagedMove> _staged = new List<StagedMove>();
        private static readonly Dictionary<(ZDOID Chest, string Item), StagedMove> _movedPending = new Dictionary<(ZDOID Chest, string Item), StagedMove>();
        private static readonly List<KeyValuePair<long, Vector3>> _toastPeers = new List<KeyValuePair<long, Vector3>>();
        private static readonly List<MovedItem> _toastItems = new List<MovedItem>();

        /// <summary>Called once a batch actually changes the chest. The position is the chest's, so it
        /// is taken while the ZDO is still there.</summary>
        public static void StageMoved(ZDO chest, string item, int amount)
        {
            if (!ToastsOn || amount <= 0 || !CompanionLink.IsActive) return;
            // The position and prefab are captured now, so the toast still has a place if the
            // chest goes away before the flush.
            _staged.Add(new StagedMove { Chest = chest.m_uid, Position = chest.GetPosition(), Prefab = chest.GetPrefab(), Item = item, Amount = amount });
        }

        /// <summary>Promotes what the last vacuum batch stowed into what a client hears about, summing
        /// amounts per chest and item.</summary>
        public static void CommitMoved()
        {
            if (_staged.Count == 0) return;
            for (int i = 0; i < _staged.Count; i++)
            {
                StagedMove s = _staged[i];
                var key = (s.Chest, s.Item);
                StagedMove prior;
                if (_movedPending.TryGetValue(key, out prior)) s.Amount += prior.Amount;
                // A later move of the same item into the same chest adds to the amount, and its
                // position and prefab replace the earlier ones.
                _movedPending[key] = s;
            }
            _staged.Clear();
        }

        /// <summary>
        /// Moves staged since the last commit are dropped and never reach a toast.
        /// </summary>
        public static void DiscardMoved() { _staged.Clear(); }

        private static void FlushToasts(float now)
        {
            // Moves gather for up to a second before they are flushed.
            if (now - _toastAt < ToastInterval) return;
            _toastAt = now;
            _toastPeers.Clear();
            Host.ToastPeers(_toastPeers);
            if (_toastPeers.Count > 0)
            {
                for (int i = 0; i < _toastPeers.Count; i++)
                {
                    _toastItems.Clear();
                    Vector3 eye = _toastPeers[i].Value;
                    foreach (StagedMove m in _movedPending.Values)
                    {
                        float dist = (m.Position - eye).magnitude;
                        if (dist > ToastRange) continue;
                        // The amount is capped at 65535 and the distance is rounded and capped at
                        // 255, to fit the wire fields.
                        _toastItems.Add(new MovedItem(m.Item, (ushort)Math.Min(m.Amount, ushort.MaxValue), m.Prefab, (byte)Math.Min(255, UnityEngine.Mathf.RoundToInt(dist))));
                    }
                    if (_toastItems.Count == 0) continue;
                    if (_toastItems.Count > MaxToastEntries)
                    {
                        // Past 8 entries, the largest amounts are the ones kept.
                        _toastItems.Sort((a, b) => b.Amount.CompareTo(a.Amount));
                        _toastItems.RemoveRange(MaxToastEntries, _toastItems.Count - MaxToastEntries);
                    }
                    Host.SendMoved(_toastPeers[i].Key, _toastItems);
                }
            }
            _movedPending.Clear(); // delivered or not, the one-second window has been spent
        }

        // ================================================================= attribution =================================================================

        private static void LogStats()
        {
            int total = OffersSent + ReleasesAnswered + Refusals + Expired + NoProof + Superseded + Accepted + Nudges;
            // Nothing is logged when no counter has moved since the last line. ReleaseMoves is not
            // part of this total.
            if (total == _lastStatsTotal) return;
            _lastStatsTotal = total;
            WonderlandDebug.LogAlways("[Alice] vacuum cooperation so far: " + OffersSent + " offer(s) sent, " + ReleasesAnswered + " answered, " + Accepted + " moved on proof, " + Refusals + " refused, " + Expired + " expired (" + NoProof + " without proof), " + Superseded + " taken by another player, " + Nudges + " nudge(s); " + ContainerPrefs.Count + " chest(s) with settings.");
        }
    }
}
