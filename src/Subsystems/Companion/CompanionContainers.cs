using System;
using UnityEngine;
using Wonderland.Core;
using Wonderland.Core.Data;
using Wonderland.Subsystems.ItemFlow;
using Wonderland.Subsystems.Storage;

namespace Wonderland.Subsystems.Companion;

/// <summary>
/// Container bridge requests. Open hands the container ZDO to the asking
/// machine when it is in range, accessible and not owned by a player who
/// simulates it. Recover claims cached items near the asker's position,
/// falling back to any range when nothing is close.
/// </summary>
internal static class CompanionContainers {
    private const float RecoverNearRadius = 30f;

    public static AliceLink.Status Open(ConnectedCharacter who, AliceLink.LinkReader r) {
        var req = AliceLink.OpenContainerReq.Read(r);
        if (req.Id.IsNone || ZDOMan.instance == null || ZNetScene.instance == null) {
            return AliceLink.Status.BadRequest;
        }
        ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(req.Id.User, req.Id.Id));
        if (zdo == null || !zdo.IsValid() || !ContainerRegistry.IsContainerPrefab(zdo.GetPrefab())) {
            return AliceLink.Status.NotFound;
        }
        var pos = zdo.GetPosition();
        // Squared distances avoid a square root. Exactly OpenRange away still counts as in range.
        if ((pos - who.Position).sqrMagnitude > CompanionLink.OpenRange * CompanionLink.OpenRange) {
            return AliceLink.Status.OutOfRange;
        }
        GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
        Container template = prefab != null ? ContainerRegistry.ResolveTemplate(prefab) : null;
        if (template == null) {
            return AliceLink.Status.NotFound;
        }
        if (!ContainerAccess.Allows(zdo, template, who.PlayerId)) {
            return AliceLink.Status.Denied;
        }
        // A container with a pending borrow is reported Busy, not handed over.
        if (HullBorrow.IsPending(zdo.m_uid)) {
            return AliceLink.Status.Busy;
        }
        long owner = zdo.GetOwner();
        if (owner == who.Peer.m_uid) {
            return AliceLink.Status.Stale; // already theirs; snapshot again
        }
        // Unowned or server-owned containers are handed over. A peer's ownership blocks only when
        // that peer simulates this position.
        if (owner != 0L && owner != ZNet.GetUID()) {
            ZNetPeer ownerPeer = ZNet.instance.GetPeer(owner);
            if (ownerPeer != null && ProductionSupplyEngine.PeerSimulates(ownerPeer, pos)) {
                return AliceLink.Status.Stale; // a real player owns it; they use their own tools
            }
        }

        // Handover is registered and the ZDO pushed to the asker before the owner changes.
        ZdoInventoryIO.BeginHandover(zdo.m_uid, who.Peer.m_uid);
        ZDOMan.instance.ForceSendZDO(who.Peer.m_uid, zdo.m_uid);
        zdo.SetOwner(who.Peer.m_uid);
        WonderlandDebug.LogInfo($"[Alice] {who.Name}: handed {prefab.name} {zdo.m_uid} at {pos:F0} to them (owner was {(owner == 0L ? "nobody" : owner == ZNet.GetUID() ? "the server" : owner.ToString())}).");
        return AliceLink.Status.Ok;
    }

    public static AliceLink.Status Recover(ConnectedCharacter who,
        out Action<AliceLink.LinkWriter> body) {
        body = null;
        Vector3 pos = who.Position;
        // Radius -1 means any range. An empty cache returns NotFound without claiming.
        var (stacks, items) = ItemCache.GetSummary(pos, -1f);
        if (stacks == 0) {
            return AliceLink.Status.NotFound;
        }
        // Claim within 30 units first, widening only when that yields nothing.
        int claimed = ItemCache.ClaimAt(pos, RecoverNearRadius);
        if (claimed == 0) {
            claimed = ItemCache.ClaimAt(pos, -1f); // nothing that close: sweep at any range
        }
        WonderlandDebug.LogAlways($"[CacheClaimControl] {who.Name} recovered {claimed} of {stacks} cached stack(s) ({items} items) at {pos:F0} via Alice.");
        if (claimed == 0) {
            return AliceLink.Status.Insufficient;
        }
        // Clamped so the ushort cast cannot wrap. For example, 70000 claimed sends 65535.
        ushort count = (ushort)Mathf.Clamp(claimed, 0, ushort.MaxValue);
        body = w => w.U16(count);
        return AliceLink.Status.Ok;
    }
}
