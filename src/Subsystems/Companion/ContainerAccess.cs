using Wonderland.Core.Data;

namespace Wonderland.Subsystems.Companion
{
    /// <summary>THE container-permission decision - shared so players and bots can't drift apart. Private: only its builder; Group: nobody; Public: anyone. Where access is possible, the guard-stone check applies if the prefab asks for one.</summary>
    internal static class ContainerAccess
    {
        /// <param name="template">The container prefab whose m_privacy and m_checkGuardStone decide access.</param>
        public static bool Allows(ZDO zdo, Container template, long playerId, WardAccess.WardSet wards = null)
        {
            // Group and any other setting fall to the default branch and are refused before wards
            // are consulted.
            switch (template.m_privacy)
            {
                // Only the player who built it, and then still subject to the ward test below.
                case Container.PrivacySetting.Private:
                    // The creator lookup defaults to 0, so without the playerId == 0 test an
                    // anonymous caller would match a chest that never stored a creator.
                    if (playerId == 0 || zdo.GetLong(ZDOVars.s_creator, 0L) != playerId) return false;
                    break;
                case Container.PrivacySetting.Public:
                    break;
                default: return false;
            }
            // No ward test at all when the prefab doesn't ask for one.
            if (!template.m_checkGuardStone) return true;
            // Inside a ward: creator or permitted list, else nothing.
            return wards == null ? WardAccess.Allows(zdo.GetPosition(), playerId) : wards.Allows(zdo.GetPosition(), playerId);
        }
    }
}
