/*
 * Immutable value carriers for the companion link: an offered item id paired with its stack's
 * ZDOID, the answer to such an offer, and an item moved into a chest. Each is a readonly struct
 * whose constructor only copies its arguments into fields.
 */
namespace Wonderland.Subsystems.Companion
{
    public readonly struct OfferItem
    {
        public readonly uint Id;
        public readonly ZDOID Stack;
        public OfferItem(uint id, ZDOID stack) { Id = id; Stack = stack; }
    }

    public readonly struct OfferAnswer
    {
        public readonly uint OfferId;
        public readonly ZDOID Stack;
        public readonly bool Released;
        public readonly ushort OwnerRevision;
        public readonly uint DataRevision;
        /// <summary>
        /// Reason is kept as a raw byte, so its meaning lies with whoever builds or reads the
        /// answer.
        /// </summary>
        public readonly byte Reason;
        public OfferAnswer(uint offerId, ZDOID stack, bool released, ushort ownerRevision, uint dataRevision, byte reason)
        {
            OfferId = offerId;
            Stack = stack;
            Released = released;
            OwnerRevision = ownerRevision;
            DataRevision = dataRevision;
            Reason = reason;
        }
    }

    public readonly struct MovedItem
    {
        public readonly string Item;
        public readonly ushort Amount;
        public readonly int ChestPrefab;
        /// <summary>
        /// As a byte, Distance holds only whole values from 0 to 255.
        /// </summary>
        public readonly byte Distance;
        public MovedItem(string item, ushort amount, int chestPrefab, byte distance)
        {
            Item = item;
            Amount = amount;
            ChestPrefab = chestPrefab;
            Distance = distance;
        }
    }
}
