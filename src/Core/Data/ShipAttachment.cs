namespace Wonderland.Core.Data
{
    public static class ShipAttachment
    {
        /// <summary>Whether a connected client (not the server) owns the ship's ZDO, and so simulates the ship, right now.</summary>
        public static bool IsSimulatedByClient(ZDO ship)
        {
            long owner = ship.GetOwner();
            return owner != 0L && owner != ZDOMan.GetSessionID() && ZNet.instance?.GetPeer(owner) != null;
        }

        // TODO(issue 7): read what the stand-in's ship records of the player steering it.
        public static bool IsSteeringShip(ConnectedCharacter character) => false;
    }
}
