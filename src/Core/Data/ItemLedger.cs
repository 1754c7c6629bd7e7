using System;
using System.Collections.Generic;

namespace Wonderland.Core.Data
{
    /// <summary>Tallies the items the server moved, per source ("Vacuum:...", "ProductionSupply:..."),
    /// in hourly buckets covering the last 24 hours.</summary>
    public static class ItemLedger
    {
        private const int Hours = 24;
        private static readonly Dictionary<string, long[]> Buckets = new Dictionary<string, long[]>();
        private static readonly Dictionary<string, long> BucketHour = new Dictionary<string, long>();

        /// <summary>Counts <paramref name="amount"/> items under the part of the source before its first ':'.</summary>
        public static void RecordTransfer(string source, string sharedName, int amount)
        {
            if (amount <= 0 || string.IsNullOrEmpty(source)) return;
            int colon = source.IndexOf(':');
            string key = colon < 0 ? source : source.Substring(0, colon);
            long[] b = Roll(key);
            b[CurrentHour() % Hours] += amount;
        }

        /// <summary>Items of that source over the last 24 hours, the running hour included.</summary>
        public static long Last24h(string source)
        {
            if (!Buckets.ContainsKey(source)) return 0;
            long total = 0;
            foreach (long n in Roll(source)) total += n;
            return total;
        }

        private static long CurrentHour() => DateTime.UtcNow.Ticks / TimeSpan.TicksPerHour;

        /// <summary>Clears the buckets of the hours that passed since the source was last touched.</summary>
        private static long[] Roll(string key)
        {
            long now = CurrentHour();
            if (!Buckets.TryGetValue(key, out long[] b))
            {
                b = new long[Hours];
                Buckets[key] = b;
                BucketHour[key] = now;
                return b;
            }
            long last = BucketHour[key];
            for (long h = last + 1; h <= now && h <= last + Hours; h++) b[h % Hours] = 0;
            BucketHour[key] = now;
            return b;
        }
    }
}
