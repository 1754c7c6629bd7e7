/*
 * Holds one BepInEx config entry per setting the mod reads and binds all of them in Bind, grouped
 * under numbered section names in the plugin's .cfg file. The fields are null until Bind has run,
 * which is why readers such as AlteTecStats.Enabled and AlteTecSubsystem.EffectiveWriteSeconds go
 * through ?.Value and repeat the default as a fallback. Once bound, .Value gives the file's value,
 * or the default written here when the file had no such entry.
 */
using BepInEx.Configuration;

namespace Wonderland.Core
{
    /// <summary>Every setting the mod reads, bound from the plugin's .cfg file. The defaults are the
    /// fallbacks the code uses when an entry is missing.</summary>
    public static class WonderlandConfig
    {
        // 10 - Security
        public static ConfigEntry<bool> RoutedSenderGuardEnabled;
        public static ConfigEntry<bool> ForcePlayerMapPosition;
        public static ConfigEntry<bool> ForcePlayerMapPositionAdminBypass;

        // 20 - Alice Link
        public static ConfigEntry<bool> AliceLinkEnabled;
        /// <summary>
        /// The link's feature grants, one entry each; the Production and Vacuum grants name a
        /// section 30 switch in their descriptions, but Bind does not enforce that, since every
        /// entry is stored and read on its own.
        /// </summary>
        public static ConfigEntry<bool> AliceLinkProduction;
        public static ConfigEntry<bool> AliceLinkContainers;
        public static ConfigEntry<bool> AliceLinkCrafting;
        public static ConfigEntry<bool> AliceLinkBuildFromChests;
        public static ConfigEntry<bool> AliceLinkCraftCheated;
        public static ConfigEntry<bool> AliceLinkVacuum;
        public static ConfigEntry<bool> AliceLinkVacuumRelease;
        public static ConfigEntry<bool> AliceLinkVacuumNudge;
        public static ConfigEntry<bool> AliceLinkContainerPrefs;
        public static ConfigEntry<bool> AliceLinkVacuumToasts;
        public static ConfigEntry<int> AliceLinkBurst;
        public static ConfigEntry<int> AliceLinkRequestsPerSecond;
        public static ConfigEntry<int> AliceLinkAreaMaxRows;
        public static ConfigEntry<int> AliceLinkEscrowSeconds;
        public static ConfigEntry<int> AliceLinkBuildEscrowSeconds;
        public static ConfigEntry<float> AliceLinkStationRange;
        public static ConfigEntry<float> AliceLinkAreaRadius;
        public static ConfigEntry<float> AliceLinkOpenRange;
        public static ConfigEntry<float> AliceLinkCraftRange;

        // 30 - Item Flow
        public static ConfigEntry<bool> VacuumEnabled;
        public static ConfigEntry<float> VacuumRadius;
        public static ConfigEntry<bool> ProductionSupplyEnabled;
        public static ConfigEntry<bool> SortEnabled;
        public static ConfigEntry<bool> AutoHarvestEnabled;
        public static ConfigEntry<bool> WaterBuoyancyEnabled;

        // 31 - Container Rows
        public static ConfigEntry<bool> ContainerRowsEnabled;
        public static ConfigEntry<int> ContainerRowsMultiplier;
        public static ConfigEntry<string> ContainerRowsExcludedContainers;

        // 40 - AlteTec
        public static ConfigEntry<bool> AlteTecStatsEnabled;
        public static ConfigEntry<int> AlteTecWriteSeconds;
        public static ConfigEntry<bool> AlteTecActivityExport;
        public static ConfigEntry<bool> AlteTecBaseExport;
        public static ConfigEntry<bool> AlteTecReportedExport;
        public static ConfigEntry<int> AlteTecStockTopItems;
        public static ConfigEntry<int> AlteTecReportMinSeconds;
        public static ConfigEntry<float> SweepBudgetMs;

        // 50 - Discord
        public static ConfigEntry<string> DiscordWebhookUrl;
        public static ConfigEntry<float> DiscordLifecycleInterval;

        /// <summary>
        /// cfg.Bind returns the existing entry with its stored value, or creates it with the given
        /// default and description when the file lacks it. The entry's type comes from the default,
        /// so 12f yields ConfigEntry&lt;float&gt;; a bare 12 would yield ConfigEntry&lt;int&gt; and
        /// no longer compile against a float field.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // The section and key strings identify an entry in the .cfg file; renaming either
            // makes BepInEx treat it as a new entry at its default, and the value saved under the
            // old name stops being read.
            const string sec = "10 - Security";
            // The only entry here bound with a default of true; every other bool entry in this
            // file starts false.
            RoutedSenderGuardEnabled = cfg.Bind(sec, "RoutedSenderGuardEnabled", true, "Drop routed RPCs whose header claims another peer as the sender (admins exempt).");
            ForcePlayerMapPosition = cfg.Bind(sec, "ForcePlayerMapPosition", false, "Show every player's position on the map.");
            ForcePlayerMapPositionAdminBypass = cfg.Bind(sec, "ForcePlayerMapPositionAdminBypass", false, "Admins keep their own map visibility.");

            const string alice = "20 - Alice Link";
            AliceLinkEnabled = cfg.Bind(alice, "AliceLinkEnabled", false, "The section 20 switch: offer the link to Alice clients.");
            AliceLinkProduction = cfg.Bind(alice, "AliceLinkProduction", false, "Grant station query and switching (needs ProductionSupplyEnabled).");
            AliceLinkContainers = cfg.Bind(alice, "AliceLinkContainers", false, "Grant opening containers over the link and item cache recovery.");
            AliceLinkCrafting = cfg.Bind(alice, "AliceLinkCrafting", false, "Grant crafting from nearby chests.");
            AliceLinkBuildFromChests = cfg.Bind(alice, "AliceLinkBuildFromChests", false, "Grant building from nearby chests.");
            AliceLinkCraftCheated = cfg.Bind(alice, "AliceLinkCraftCheated", false, "Let cheated items be taken for crafting.");
            AliceLinkVacuum = cfg.Bind(alice, "AliceLinkVacuum", false, "Grant vacuum co-operation (needs VacuumEnabled).");
            AliceLinkVacuumRelease = cfg.Bind(alice, "AliceLinkVacuumRelease", false, "Offer client-owned ground stacks for release.");
            AliceLinkVacuumNudge = cfg.Bind(alice, "AliceLinkVacuumNudge", false, "Accept vacuum nudges.");
            AliceLinkContainerPrefs = cfg.Bind(alice, "AliceLinkContainerPrefs", false, "Accept chest vacuum settings over the link.");
            AliceLinkVacuumToasts = cfg.Bind(alice, "AliceLinkVacuumToasts", false, "Tell nearby clients what the vacuum moved.");
            // Both rate entries are ints counted per peer; at the defaults a peer may send 40
            // requests at once, twice its sustained rate of 20 per second.
            AliceLinkBurst = cfg.Bind(alice, "AliceLinkBurst", 40, "Requests a peer may send at once.");
            AliceLinkRequestsPerSecond = cfg.Bind(alice, "AliceLinkRequestsPerSecond", 20, "Sustained requests per second per peer.");
            AliceLinkAreaMaxRows = cfg.Bind(alice, "AliceLinkAreaMaxRows", 128, "Most stations listed or switched per area request.");
            // Reservations are held in whole seconds: 20 for a craft and 60 for a build at the
            // defaults, so a build hold lasts three times as long as a craft hold.
            AliceLinkEscrowSeconds = cfg.Bind(alice, "AliceLinkEscrowSeconds", 20, "Seconds a craft reservation is held.");
            AliceLinkBuildEscrowSeconds = cfg.Bind(alice, "AliceLinkBuildEscrowSeconds", 60, "Seconds a build reservation is held.");
            // The four link ranges are floats in metres; at the defaults they rise from open (8)
            // through station (12) and craft (20) to the largest area radius (32).
            AliceLinkStationRange = cfg.Bind(alice, "AliceLinkStationRange", 12f, "Metres within which a single station can be switched.");
            AliceLinkAreaRadius = cfg.Bind(alice, "AliceLinkAreaRadius", 32f, "Largest radius of an area request.");
            AliceLinkOpenRange = cfg.Bind(alice, "AliceLinkOpenRange", 8f, "Metres within which a container can be opened.");
            AliceLinkCraftRange = cfg.Bind(alice, "AliceLinkCraftRange", 20f, "Metres within which chests supply a craft.");

            const string flow = "30 - Item Flow";
            VacuumEnabled = cfg.Bind(flow, "VacuumEnabled", false, "Chests pick up matching ground items nearby.");
            VacuumRadius = cfg.Bind(flow, "VacuumRadius", 10f, "Default vacuum radius of a chest, in metres.");
            ProductionSupplyEnabled = cfg.Bind(flow, "ProductionSupplyEnabled", false, "Feed kilns, smelters and fires from nearby chests.");
            // The 5 m sort range and the 8 m harvest reach appear only in these descriptions; no
            // entry binds them, so the .cfg file cannot change them.
            SortEnabled = cfg.Bind(flow, "SortEnabled", false, "A player's point emote sorts the chests within 5 m of them.");
            AutoHarvestEnabled = cfg.Bind(flow, "AutoHarvestEnabled", false, "Ready pickables pick themselves into a player-built chest within 8 m.");
            WaterBuoyancyEnabled = cfg.Bind(flow, "WaterBuoyancyEnabled", false, "Ground stacks sunk below the water level float back up to the surface.");

            const string rows = "31 - Container Rows";
            ContainerRowsEnabled = cfg.Bind(rows, "ContainerRowsEnabled", false, "Give player-built chests more rows.");
            // Bound without an acceptable-value range, so the file may hold any int; at the
            // default of 2 a chest with 4 rows would be given 8.
            ContainerRowsMultiplier = cfg.Bind(rows, "ContainerRowsMultiplier", 2, "Rows of an eligible chest are multiplied by this.");
            ContainerRowsExcludedContainers = cfg.Bind(rows, "ContainerRowsExcludedContainers", "", "Comma-separated prefab names that keep their own size.");

            const string alte = "40 - AlteTec";
            AlteTecStatsEnabled = cfg.Bind(alte, "AlteTecStatsEnabled", false, "Keep the statistics registry.");
            // Read through AlteTecSubsystem.EffectiveWriteSeconds, which clamps it to 10..3600: a
            // file value of 5 acts as 10, and 7200 acts as 3600.
            AlteTecWriteSeconds = cfg.Bind(alte, "AlteTecWriteSeconds", 60, "Seconds between writes of the statistics files.");
            AlteTecActivityExport = cfg.Bind(alte, "AlteTecActivityExport", false, "Write altetec_wonderland_activity.json.");
            AlteTecBaseExport = cfg.Bind(alte, "AlteTecBaseExport", false, "Write altetec_wonderland_base.json.");
            AlteTecReportedExport = cfg.Bind(alte, "AlteTecReportedExport", false, "Accept reported statistics and write altetec_wonderland_reported.json.");
            AlteTecStockTopItems = cfg.Bind(alte, "AlteTecStockTopItems", 40, "Items listed in the stock block (0: no stock pass).");
            AlteTecReportMinSeconds = cfg.Bind(alte, "AlteTecReportMinSeconds", 60, "Least seconds between two reports of one player.");
            // Unlike its neighbours this key has no AlteTec prefix, though it sits in the AlteTec
            // section; as a float it also accepts budgets below one millisecond per frame.
            SweepBudgetMs = cfg.Bind(alte, "SweepBudgetMs", 2f, "Milliseconds per frame the stock pass may use.");

            const string discord = "50 - Discord";
            DiscordWebhookUrl = cfg.Bind(discord, "DiscordWebhookUrl", "", "Webhook the notices are posted to (empty: off).");
            // A float in seconds, so values such as 1.5 are accepted; Bind sets no bounds on it.
            DiscordLifecycleInterval = cfg.Bind(discord, "DiscordLifecycleInterval", 3f, "Seconds between death checks.");
        }
    }
}
