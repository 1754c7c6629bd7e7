namespace Wonderland.Subsystems.Storage
{
    /// <summary>Borrows of a ship hull's container. Callers skip a container with one pending (Open answers
    /// Busy, Reserve and the refund pass it over); nothing on this server starts a borrow, so none is ever pending.</summary>
    public static class HullBorrow
    {
        public static bool IsPending(ZDOID container) => false;
    }
}
