namespace Wonderland.Subsystems.Storage
{
    // TODO(issue 5)
    public static class HullBorrow
    {
        public static bool IsPending(ZDOID container) => false;
    }
}
