namespace Wonderland.Subsystems.Security
{
    // TODO(issue 8)
    public static class ModEnforcement
    {
        public static void Initialize() { }
        public static void OnWorldReady() { }
        public static bool IsAdmin(ZNetPeer peer) => false;
    }
}
