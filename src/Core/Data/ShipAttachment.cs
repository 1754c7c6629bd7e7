namespace Wonderland.Core.Data
{
    public static class ShipAttachment
    {
        /// <summary>Whether a client (not the server) simulates the ship right now.</summary>
        public static bool IsSimulatedByClient(ZDO ship)
        {
            long owner = ship.GetOwner();
            return owner != 0L && owner != ZDOMan.GetSessionID();
        }

        // TODO(issue 7): read what the stand-in's ship records of the player steering it.
        public static bool IsSteeringShip(ConnectedCharacter character) => false;
    }
}
