using System;
using System.Collections.Generic;
using AliceLink;
using UnityEngine;
using Wonderland.Core;
using Wonderland.Core.Data;
using Wonderland.Subsystems.Storage;

namespace Wonderland.Subsystems.ItemFlow
{
    /// <summary>
    /// Feeds production stations (kilns, smelters, fires) near players from the player-built chests in reach
    /// of them, as each station's <see cref="SupplySwitch"/> flags allow. A station keeps its fuel in the
    /// ZDO's fuel float and its queued input as a count plus one prefab name per queued item.
    /// </summary>
    public static class ProductionSupplyEngine
    {
        /// <summary>Seconds between two feeding passes.</summary>
        private const float VisitInterval = 2f;
        /// <summary>Stations within this many metres of a player are visited.</summary>
        private const float PlayerRadius = 64f;
        /// <summary>Chests within this many metres of a station feed it.</summary>
        private const float ChestReach = 10f;

        /// <summary>What the engine reads of a station prefab.</summary>
        private sealed class StationType
        {
            public StationKind Kind;
            public string Prefab;
            public string Fuel;
            public float MaxFuel;
            public int MaxInput;
            /// <summary>Input shared names with the prefab name a queued item is stored under.</summary>
            public readonly List<KeyValuePair<string, string>> Inputs = new List<KeyValuePair<string, string>>();
        }

        private struct StationNote { public StationReason Reason; public float At; public StationFlags Flags; }

        private static readonly Dictionary<int, StationType> Types = new Dictionary<int, StationType>();
        private static readonly Dictionary<ZDOID, StationNote> Notes = new Dictionary<ZDOID, StationNote>();
        private static readonly List<ZDO> Near = new List<ZDO>();
        private static float _timer;

        public static bool IsRunning => (WonderlandConfig.ProductionSupplyEnabled?.Value ?? false) && ZdoPersistKey.WorldReady;

        /// <summary>Finds the station prefabs of the loaded game: every prefab with a smelter or a fireplace.</summary>
        public static void Initialize()
        {
            Types.Clear();
            Notes.Clear();
            _timer = 0f;
            if (ZNetScene.instance == null) return;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                var type = new StationType { Prefab = prefab.name };
                Smelter smelter = prefab.GetComponent<Smelter>();
                Fireplace fire = prefab.GetComponent<Fireplace>();
                if (smelter != null)
                {
                    // A smelter without a fuel item is a kiln: it takes its input only.
                    type.Kind = smelter.m_fuelItem == null ? StationKind.Kiln : StationKind.Other;
                    type.Fuel = smelter.m_fuelItem?.m_itemData.m_shared.m_name;
                    type.MaxFuel = smelter.m_maxFuel;
                    type.MaxInput = smelter.m_maxOre;
                    foreach (Smelter.ItemConversion c in smelter.m_conversion)
                        if (c.m_from != null) type.Inputs.Add(new KeyValuePair<string, string>(c.m_from.m_itemData.m_shared.m_name, c.m_from.gameObject.name));
                }
                else if (fire != null)
                {
                    type.Kind = StationKind.Other;
                    type.Fuel = fire.m_fuelItem?.m_itemData.m_shared.m_name;
                    type.MaxFuel = fire.m_maxFuel;
                }
                else continue;
                Types[prefab.name.GetStableHashCode()] = type;
            }
            WonderlandDebug.LogInfo("[ProductionSupply] " + Types.Count + " station prefab(s) found; feeding is " + (IsRunning ? "on" : "off") + ".");
        }

        public static void OnUpdate(float dt)
        {
            if (!IsRunning || Types.Count == 0) return;
            _timer += dt;
            if (_timer < VisitInterval) return;
            _timer = 0f;
            var seen = new HashSet<ZDOID>();
            foreach (ConnectedCharacter who in ConnectedCharacters.All())
                foreach (ZDO station in FindStations(who.Position, PlayerRadius, int.MaxValue))
                    if (seen.Add(station.m_uid)) Visit(station);
        }

        /// <summary>Kind and prefab name of a station ZDO; false, Other and "" for anything else.</summary>
        public static bool TryDescribeStation(ZDO zdo, out StationKind kind, out string prefab)
        {
            kind = StationKind.Other;
            prefab = "";
            if (zdo == null || !Types.TryGetValue(zdo.GetPrefab(), out StationType type)) return false;
            kind = type.Kind;
            prefab = type.Prefab;
            return true;
        }

        /// <summary>The stations within the radius, nearest first, at most <paramref name="cap"/> of them.</summary>
        public static IEnumerable<ZDO> FindStations(Vector3 at, float radius, int cap)
        {
            var list = new List<ZDO>();
            foreach (ZDO zdo in ZdoSpatialQuery.FindNear(at, radius, Near))
                if (Types.ContainsKey(zdo.GetPrefab())) list.Add(zdo);
            list.Sort((a, b) => (a.GetPosition() - at).sqrMagnitude.CompareTo((b.GetPosition() - at).sqrMagnitude));
            if (list.Count > cap) list.RemoveRange(cap, list.Count - cap);
            return list;
        }

        /// <summary>Why the station was or wasn't fed on its last visit, and how many seconds ago; None and
        /// 0xFFFF when it was never visited under its current switches.</summary>
        public static StationReason LastReason(ZDOID station, out ushort noteAgeSeconds)
        {
            if (!Notes.TryGetValue(station, out StationNote note) || note.Flags != SupplySwitch.GetFlags(station))
            {
                noteAgeSeconds = 0xFFFF;
                return StationReason.None;
            }
            noteAgeSeconds = (ushort)Mathf.Clamp((int)Math.Floor(Time.time - note.At), 0, 0xFFFE);
            return note.Reason;
        }

        /// <summary>Whether the peer's game simulates the position: its zone lies within the game's active
        /// area around the zone of the peer's reference position.</summary>
        public static bool PeerSimulates(ZNetPeer peer, Vector3 position)
        {
            if (peer == null || ZoneSystem.instance == null) return false;
            Vector2i centre = ZoneSystem.GetZone(peer.m_refPos);
            Vector2i zone = ZoneSystem.GetZone(position);
            int area = ZoneSystem.instance.m_activeArea;
            return Math.Abs(zone.x - centre.x) <= area && Math.Abs(zone.y - centre.y) <= area;
        }

        /// <summary>The stations visited within the last <paramref name="ageSeconds"/>, by the reason of their latest visit.</summary>
        public static void Census(float ageSeconds, out int visited, out int fed, out int waitingFuel, out int waitingInput)
        {
            visited = fed = waitingFuel = waitingInput = 0;
            foreach (StationNote note in Notes.Values)
            {
                if (Time.time - note.At > ageSeconds) continue;
                visited++;
                if (note.Reason == StationReason.Fed) fed++;
                else if (note.Reason == StationReason.WaitingFuel) waitingFuel++;
                else if (note.Reason == StationReason.WaitingInput) waitingInput++;
            }
        }

        /// <summary>Tops the station's fuel and input up from the chests in reach, nearest chest first.</summary>
        private static void Visit(ZDO station)
        {
            StationType type = Types[station.GetPrefab()];
            StationFlags flags = SupplySwitch.GetFlags(station.m_uid);
            bool fuelOn = type.Fuel != null && (flags & StationFlags.FuelOn) != 0;
            bool inputOn = type.Inputs.Count > 0 && (flags & StationFlags.OreOn) != 0;
            // As CompanionStations reports it: an Other-kind station with its fuel switched off is off.
            if ((flags & StationFlags.Enabled) == 0 || (!fuelOn && !inputOn) || (type.Kind == StationKind.Other && (flags & StationFlags.FuelOn) == 0))
            {
                Note(station, StationReason.Off);
                return;
            }
            float fuel = station.GetFloat(ZDOVars.s_fuel);
            int queued = station.GetInt(ZDOVars.s_queued);
            int needFuel = fuelOn ? (int)Math.Floor(type.MaxFuel - fuel) : 0;
            int needInput = inputOn ? type.MaxInput - queued : 0;
            int fuelGiven = 0, inputGiven = 0, chests = 0;
            if (needFuel > 0 || needInput > 0)
            {
                Vector3 at = station.GetPosition();
                List<ZDO> near = ZdoSpatialQuery.FindNear(at, ChestReach);
                near.Sort((a, b) => (a.GetPosition() - at).sqrMagnitude.CompareTo((b.GetPosition() - at).sqrMagnitude));
                foreach (ZDO chest in near)
                {
                    if (fuelGiven >= needFuel && inputGiven >= needInput) break;
                    Inventory inventory = PlayerChests.Load(chest);
                    if (inventory == null) continue;
                    int taken = 0;
                    if (fuelGiven < needFuel)
                    {
                        int n = Math.Min(needFuel - fuelGiven, inventory.CountItems(type.Fuel));
                        if (n > 0 && inventory.RemoveItem(type.Fuel, n))
                        {
                            fuelGiven += n;
                            taken += n;
                            ItemLedger.RecordTransfer("ProductionSupply:" + type.Prefab, type.Fuel, n);
                        }
                    }
                    foreach (KeyValuePair<string, string> input in type.Inputs)
                    {
                        int n = Math.Min(needInput - inputGiven, inventory.CountItems(input.Key));
                        if (n <= 0 || !inventory.RemoveItem(input.Key, n)) continue;
                        for (int i = 0; i < n; i++) station.Set("item" + (queued + inputGiven + i), input.Value);
                        inputGiven += n;
                        taken += n;
                        ItemLedger.RecordTransfer("ProductionSupply:" + type.Prefab, input.Key, n);
                    }
                    if (taken == 0) continue;
                    ZdoInventoryIO.Save(chest, inventory);
                    chests++;
                }
                if (fuelGiven > 0) station.Set(ZDOVars.s_fuel, fuel + fuelGiven);
                if (inputGiven > 0) station.Set(ZDOVars.s_queued, queued + inputGiven);
            }
            if (fuelGiven > 0 || inputGiven > 0)
            {
                Note(station, StationReason.Fed);
                WonderlandDebug.LogInfo($"[ProductionSupply] fed {type.Prefab} {station.m_uid} at {station.GetPosition():F0}: {fuelGiven} fuel, {inputGiven} input from {chests} chest(s).");
            }
            else if (needFuel > 0) Note(station, StationReason.WaitingFuel);
            else if (needInput > 0) Note(station, StationReason.WaitingInput);
            else Note(station, StationReason.None);
        }

        private static void Note(ZDO station, StationReason reason) =>
            Notes[station.m_uid] = new StationNote { Reason = reason, At = Time.time, Flags = SupplySwitch.GetFlags(station.m_uid) };
    }
}
