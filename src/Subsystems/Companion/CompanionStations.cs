using System;
using System.Collections.Generic;
using AliceLink;
using Wonderland.Core.Data;
using Wonderland.Subsystems.ItemFlow;
using UnityEngine;

namespace Wonderland.Subsystems.Companion
{
    /// <summary>
    /// The station verbs of the companion link - see <see cref="CompanionLink"/>. Stations and their flag words live in
    /// ItemFlow; this class only finds stations near a player and translates between ZDOIDs and the protocol's refs.
    /// </summary>
    internal static class CompanionStations
    {
        /// <summary>
        /// One station as the protocol reports it. The prefab name is cut to 90 characters; a note age of 0xFFFF means
        /// the engine gave no reason yet.
        /// </summary>
        public static StationStatus Describe(ZDO zdo)
        {
            ProductionSupplyEngine.TryDescribeStation(zdo, out StationKind kind, out string prefab);
            StationFlags flags = SupplySwitch.GetFlags(zdo.m_uid);
            StationReason reason;
            ushort noteAge = 0xFFFF;
            // Off when not enabled, when an Other-kind station has its fuel flag cleared, or when a
            // kiln (fed input only) has its ore flag cleared. Off and Blocked both report a note age of 0.
            if ((flags & StationFlags.Enabled) == 0 || (kind == StationKind.Other && (flags & StationFlags.FuelOn) == 0)
                || (kind == StationKind.Kiln && (flags & StationFlags.OreOn) == 0))
            {
                reason = StationReason.Off;
                noteAge = 0;
            }
            else if (!ProductionSupplyEngine.IsRunning)
            {
                reason = StationReason.Blocked;
                noteAge = 0;
            }
            else
            {
                reason = ProductionSupplyEngine.LastReason(zdo.m_uid, out noteAge);
            }
            Vector3 p = zdo.GetPosition();
            return new StationStatus
            {
                Id = new ZdoRef(zdo.m_uid.UserID, zdo.m_uid.ID),
                Prefab = prefab.Length > 90 ? prefab.Substring(0, 90) : prefab,
                Kind = kind,
                Flags = flags,
                Reason = reason,
                NoteAgeSeconds = noteAge,
                X = p.x, Y = p.y, Z = p.z
            };
        }

        /// <summary>
        /// Zero, negative or NaN asks for the full cap; anything else is held to it. With a cap of
        /// 40: 25 gives 25, 60 gives 40, 0 gives 40.
        /// </summary>
        private static float ClampRadius(float requested)
        {
            float cap = CompanionLink.AreaRadius;
            return requested <= 0f || float.IsNaN(requested) ? cap : Mathf.Min(requested, cap);
        }

        private static bool TryGetStation(ZdoRef id, out ZDO zdo)
        {
            zdo = null;
            if (id.IsNone || ZDOMan.instance == null) return false;
            ZDO found = ZDOMan.instance.GetZDO(new ZDOID(id.User, id.Id));
            // Only ZDOs the engine describes as stations resolve; any other ZDO behind a valid ref
            // counts as not found.
            if (found == null || !found.IsValid() || !ProductionSupplyEngine.TryDescribeStation(found, out _, out _)) return false;
            zdo = found;
            return true;
        }

        /// <summary>
        /// The list is captured, not copied, and is written only when the body is invoked.
        /// </summary>
        private static Action<LinkWriter> ListBody(List<StationStatus> list)
        {
            return w => StationStatus.WriteList(w, list);
        }

        public static Status Query(ConnectedCharacter who, LinkReader r, out Action<LinkWriter> body)
        {
            QueryStationsReq req = QueryStationsReq.Read(r);
            int cap = CompanionLink.AreaMaxRows;
            Vector3 at = who.Position;
            List<StationStatus> list = new List<StationStatus>();
            if (req.Mode == QueryStationsReq.ModeAround)
            {
                // Centred on the player, radius capped at the link's area radius.
                float radius = ClampRadius(req.Radius);
                foreach (ZDO zdo in ProductionSupplyEngine.FindStations(at, radius, cap))
                    list.Add(Describe(zdo));
            }
            else if (req.Mode == QueryStationsReq.ModeIds)
            {
                // Refs, capped at the area's row limit. Refs that no longer resolve, or lie outside the area radius, are dropped.
                float radius = CompanionLink.AreaRadius;
                // The cap counts kept rows, not refs examined; refs after the cap is reached are
                // never looked up.
                foreach (ZdoRef id in req.Ids)
                {
                    if (list.Count >= cap) break;
                    if (TryGetStation(id, out ZDO zdo) && (zdo.GetPosition() - at).sqrMagnitude <= radius * radius)
                        list.Add(Describe(zdo));
                }
            }
            else
            {
                // Any mode other than 0 or 1 is refused with no body.
                body = null;
                return Status.BadRequest;
            }
            body = ListBody(list);
            return Status.Ok;
        }

        public static Status SetPrefs(ConnectedCharacter who, LinkReader r, out Action<LinkWriter> body)
        {
            body = null;
            SetStationPrefsReq req = SetStationPrefsReq.Read(r);
            // Bits outside All are dropped first; a mask left empty is refused before any lookup.
            StationFlags mask = req.Mask & StationFlags.All;
            if (mask == StationFlags.None) return Status.BadRequest;
            if (!TryGetStation(req.Id, out ZDO zdo)) return Status.NotFound;

            // Range is measured on the station's current position.
            float reach = CompanionLink.StationRange;
            // NotFound is checked before OutOfRange, and distances are compared squared.
            if ((zdo.GetPosition() - who.Position).sqrMagnitude > reach * reach) return Status.OutOfRange;

            // Only a change that TrySet reports is logged; the reply still describes the station,
            // with Ok, when nothing changed.
            if (SupplySwitch.TrySet(zdo.m_uid, mask, req.Values, req.Toggle, out StationFlags result))
            {
                ProductionSupplyEngine.TryDescribeStation(zdo, out _, out string switched);
                WonderlandDebug.LogAlways($"[SupplySwitch] {who.Name} switched {switched} {zdo.m_uid} {SupplySwitch.Describe(result)} via Alice at {zdo.GetPosition():F0} ({SupplySwitch.Count} station(s) off, {SupplySwitch.PartialCount} partly).");
            }
            body = ListBody(new List<StationStatus> { Describe(zdo) });
            return Status.Ok;
        }

        public static Status SetArea(ConnectedCharacter who, LinkReader r, out Action<LinkWriter> body)
        {
            body = null;
            SetStationsInAreaReq req = SetStationsInAreaReq.Read(r);
            bool kilnsOnly = req.Action == AreaAction.KilnsOff || req.Action == AreaAction.KilnsOn;
            bool turnOff = req.Action == AreaAction.AllOff || req.Action == AreaAction.KilnsOff;
            // Undefined actions are refused before any station is touched.
            if (!Enum.IsDefined(typeof(AreaAction), req.Action)) return Status.BadRequest;

            float radius = ClampRadius(req.Radius);
            List<StationStatus> list = new List<StationStatus>();
            int seen = 0;
            // The row cap goes to the search before the kiln filter, so a kilns-only pass can
            // switch fewer than the cap.
            foreach (ZDO zdo in ProductionSupplyEngine.FindStations(who.Position, radius, CompanionLink.AreaMaxRows))
            {
                ProductionSupplyEngine.TryDescribeStation(zdo, out StationKind kind, out _);
                if (kilnsOnly && kind != StationKind.Kiln) continue;
                seen++;
                // Off clears only Enabled; on sets every flag in All, fuel included.
                bool ok = turnOff
                    ? SupplySwitch.TrySet(zdo.m_uid, StationFlags.Enabled, StationFlags.None, false, out _)
                    : SupplySwitch.TrySet(zdo.m_uid, StationFlags.All, StationFlags.All, false, out _);
                // seen counts every matching station, but only those TrySet reports are listed and
                // counted as switched.
                if (ok) list.Add(Describe(zdo));
            }
            if (list.Count > 0)
                WonderlandDebug.LogAlways($"[SupplySwitch] {who.Name} switched {list.Count} of {seen} station(s) {req.Action} within {radius:0} m of {who.Position:F0} via Alice ({SupplySwitch.Count} station(s) off, {SupplySwitch.PartialCount} partly).");
            body = ListBody(list);
            return Status.Ok;
        }
    }
}
