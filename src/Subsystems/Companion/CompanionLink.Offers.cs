/*
 * Pushes the client's vacuum offers in batches: each pass fills a reusable list with up to
 * MaxPerMessage entries from the current index and sends them as one ReleaseOffer push. It reports
 * failure at the first push that cannot be sent.
 */
using System.Collections.Generic;

namespace Wonderland.Subsystems.Companion
{
    public static partial class CompanionLink
    {
        /// <summary>Pushes hand-over offers for the client's stacks, at most
        /// <see cref="AliceLink.ReleaseOfferEntry.MaxPerMessage"/> per push.</summary>
        private static bool SendVacuumOffers(LinkSession s, List<OfferItem> offers)
        {
            var entries = new List<AliceLink.ReleaseOfferEntry>(AliceLink.ReleaseOfferEntry.MaxPerMessage);
            // i advances by the size of the batch just filled; with a cap of 10 and 25 offers, i
            // takes 0, 10 and 20, and the last push holds 5. An empty list sends nothing and
            // returns true.
            for (int i = 0; i < offers.Count; i += entries.Count)
            {
                entries.Clear();
                for (int j = i; j < offers.Count && entries.Count < AliceLink.ReleaseOfferEntry.MaxPerMessage; j++)
                    entries.Add(new AliceLink.ReleaseOfferEntry { OfferId = offers[j].Id, Id = new AliceLink.ZdoRef(offers[j].Stack.UserID, offers[j].Stack.ID) });
                // The writer gets a fixed copy, so clearing entries for the next batch cannot
                // change what it writes.
                var batch = entries.ToArray();
                // Stops at the first failed push and returns false; the batches before it have
                // already gone out.
                if (!Send(s, AliceLink.LinkEnvelope.EncodePush(AliceLink.PushEvent.ReleaseOffer,
                    w => AliceLink.ReleaseOfferEntry.WriteList(w, batch)))) return false;
            }
            return true;
        }
    }
}
