using System;
using System.Collections.Generic;

namespace AliceLink
{
    /// <summary>Reply status (byte on the wire).</summary>
    public enum Status : byte
    {
        Ok, BadRequest, NotFound, OutOfRange, Denied, Busy, Stale, Insufficient, Disabled, RateLimited,
    }

    /// <summary>Push events (byte on the wire).</summary>
    public enum PushEvent : byte
    {
        StationChanged = 1, SettingsChanged = 2, ReleaseOffer = 3, VacuumMoved = 4, ContainerPrefsChanged = 5,
    }

    /// <summary>Keys of the welcome's parameter bag (byte on the wire).</summary>
    public enum ParamKey : byte
    {
        StationRange = 1, AreaRadiusMax = 2, AreaMaxRows = 3, OpenRange = 4, CraftRange = 5,
        ContainerSpecs = 6, ReportMinSeconds = 7, VacuumFlags = 8, VacuumRadius = 9, PrefsFilterMax = 10,
    }

    /// <summary>Kiln: a station fed input only; Other: one that burns fuel (smelters, fires).</summary>
    public enum StationKind : byte { Other, Kiln }

    [Flags]
    public enum StationFlags : byte
    {
        None = 0, Enabled = 1, FuelOn = 2, OreOn = 4, All = Enabled | FuelOn | OreOn,
    }

    /// <summary>Why a station was or was not fed on the engine's last visit.</summary>
    public enum StationReason : byte { None, Fed, WaitingFuel, WaitingInput, Off, Blocked }

    /// <summary>Why a client kept a stack it was offered; 0 is no reason.</summary>
    public enum ReleaseReason : byte { None, PlayerOnIt, Gone, NotOwner, Busy }

    /// <summary>Shares its values with ItemFlow's ChestVacuumMode.</summary>
    public enum VacuumMode : byte { MatchOnly, Filter, CatchAll }

    [Flags]
    public enum PrefsField : byte { None = 0, Vacuum = 0x01, Mode = 0x02, Radius = 0x04, Filter = 0x08, All = 0x0F }

    public enum ReportedStat : byte { Crafts, Builds, Trees, BossLastHits, Kills, BossKills }

    public static class LinkProtocol
    {
        /// <summary>The highest level both sides speak, or 0 when the ranges do not meet.</summary>
        public static int Negotiate(ushort clientMin, ushort clientMax, int serverMin, int serverMax)
        {
            int level = Math.Min(clientMax, serverMax);
            return level >= Math.Max(clientMin, serverMin) ? level : 0;
        }
    }

    public sealed class VacuumMovedEntry
    {
        public const int MaxPerMessage = 8;
        public string Item = "";
        public ushort Amount;
        public int ChestPrefab;
        public byte DistanceMetres;

        public void Write(LinkWriter w) { w.Str(Item, 96).U16(Amount).I32(ChestPrefab).U8(DistanceMetres); }
        public static VacuumMovedEntry Read(LinkReader r) { return new VacuumMovedEntry { Item = r.Str(96), Amount = r.U16(), ChestPrefab = r.I32(), DistanceMetres = r.U8() }; }

        public static void WriteList(LinkWriter w, IList<VacuumMovedEntry> list)
        {
            if (list.Count > MaxPerMessage) throw new ArgumentException("moved list of " + list.Count + " entries exceeds the limit of " + MaxPerMessage);
            w.Count(list.Count);
            foreach (VacuumMovedEntry e in list) e.Write(w);
        }
        public static List<VacuumMovedEntry> ReadList(LinkReader r)
        {
            int n = r.Count(MaxPerMessage);
            var list = new List<VacuumMovedEntry>(n);
            for (int i = 0; i < n; i++) list.Add(Read(r));
            return list;
        }
    }
}
