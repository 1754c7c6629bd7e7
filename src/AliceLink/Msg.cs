/*
 * Defines the byte and bit values that the link protocol writes on the wire: envelope kinds,
 * request opcodes, capability flags, area actions and craft purposes, plus fixed size limits.
 */
namespace AliceLink
{
    /// <summary>Envelope kinds (byte on the wire).</summary>
    public enum MsgKind : byte
    {
        Advertise = 1,
        Welcome = 2,
        Reply = 3,
        Push = 4,

        /// <summary>
        /// These two kinds are 129 and above, so their high bit is set, while the kinds from 1 to 4
        /// have it clear.
        /// </summary>
        Hello = 129,
        Request = 130,
    }

    /// <summary>Request opcodes (byte on the wire).</summary>
    public enum Op : byte
    {
        /// <summary>
        /// Opcodes are spaced into blocks of 16: 1-3, 16-17, 32-34, 48-51 and 64-65.
        /// </summary>
        QueryStations = 1, SetStationPrefs = 2, SetStationsInArea = 3,
        OpenContainer = 16, RecoverCache = 17,
        CraftReserve = 32, CraftCommit = 33, CraftCancel = 34,
        ReleaseAnswer = 48, VacuumNudge = 49, QueryContainerPrefs = 50, SetContainerPrefs = 51,
        ReportStats = 64, ClearReportedStats = 65,
    }

    /// <summary>Capability bits.</summary>
    [System.Flags]
    public enum Feature : uint
    {
        None = 0,
        /// <summary>
        /// Each feature takes one bit, so a capability set is a bitwise OR; Production |
        /// ContainerRows is 3.
        /// </summary>
        Production = 1 << 0,
        ContainerRows = 1 << 1,
        ReliableOpen = 1 << 2,
        CraftFromChests = 1 << 3,
        VacuumCoop = 1 << 4,
        ReportedStats = 1 << 5,
        EnhancedChests = 1 << 6,
        BuildFromChests = 1 << 7,
    }

    public enum AreaAction : byte
    {
        /// <summary>
        /// Values are implicit from zero: AllOff 0, AllOn 1, KilnsOff 2, KilnsOn 3.
        /// </summary>
        AllOff, AllOn, KilnsOff, KilnsOn,
    }

    /// <summary>Why a craft broker wants materials.</summary>
    public enum CraftPurpose : byte
    {
        Craft,
        Upgrade,
        Build,
    }

    /// <summary>Wire limits.</summary>
    public static class LinkLimits
    {
        public const int MaxString = 512;
        public const int MaxPacket = 65536;
        public const int MaxList = 512;
        public const int MaxParamBlob = 32768;
    }
}
