namespace Wonderland.Subsystems.Security
{
    /// <summary>One line per finding that an operator may need to act on.</summary>
    public static class AuditLog
    {
        public static void Flag(string category, string playerName, string detail, long playerId, string host)
        {
            WonderlandDebug.LogWarning("[Audit] " + category + ": " + (playerName ?? "?") + " (id " + playerId + ", host " + (host ?? "?") + ") " + detail);
        }
    }
}
