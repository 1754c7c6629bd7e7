namespace Wonderland.Subsystems.ItemFlow
{
    /// <summary>What a chest's vacuum takes: what it already holds, a filter list, or everything.
    /// The byte values are shared with AliceLink.VacuumMode.</summary>
    public enum ChestVacuumMode : byte { MatchOnly, Filter, CatchAll }
}
