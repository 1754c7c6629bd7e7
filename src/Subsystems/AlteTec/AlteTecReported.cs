using System;
using System.Linq;
using System.Text;
using Wonderland.Core;

namespace Wonderland.Subsystems.AlteTec;

/// <summary>
/// A player's own reported play counts, kept in a block of their leaderboard row
/// apart from what the server itself recorded.
/// </summary>
public static class AlteTecReported
{
    public const string FileName = "altetec_wonderland_reported.json";

    /// <summary>The most of each thing that could be done in a minute of play — the
    /// yardstick for whether a reported count is believable.</summary>
    public const int CraftsPerMinute = 60;
    public const int BuildsPerMinute = 300;
    public const int TreesPerMinute = 40;
    public const int BossLastHitsPerMinute = 30;
    public const int KillsPerMinute = 200;
    public const int BossKillsPerMinute = 10;

    public const uint MaxDelta = 1_000_000;

    public const int MaxSkillBytes = 32;
    public const int MaxSkillLevel = 100;
    /// <summary>The cap on the reported sum of all skill levels.</summary>
    public const int MaxSkillSum = 5000;

    /// <summary>Whether the stats are enabled and reported counts are exported.</summary>
    public static bool Offered =>
        AlteTecStats.Enabled && (WonderlandConfig.AlteTecReportedExport?.Value ?? false);

    /// <summary>
    /// The shortest played time a report is made from, in seconds. Read live, so it
    /// can be changed without a restart. Never below 30 seconds.
    /// </summary>
    public static int MinSeconds =>
        Math.Max(30,
            WonderlandConfig.AlteTecReportMinSeconds?.Value ?? 60);

    /// <summary>
    /// What a skill name has to look like to be taken: letters, spaces, apostrophes
    /// and hyphens only, and short. Anything else comes back empty.
    /// </summary>
    public static string SanitizeSkill(string raw)
    {
        var s = (raw ?? "").Trim();
        // The limit is in UTF-8 bytes, so letters outside ASCII take up more than one byte each.
        if (s.Length == 0 || Encoding.UTF8.GetByteCount(s) > MaxSkillBytes)
            return "";
        foreach (var c in s)
        {
            if (!char.IsLetter(c) && c != ' ' && c != '\'' && c != '-')
                return "";
        }
        return s;
    }

    public enum Outcome
    {
        /// <summary>Recorded.</summary>
        Applied,
        /// <summary>Over a limit, or without a player behind it — nothing was recorded.</summary>
        Dropped,
    }

    /// <summary>
    /// Adds one run's numbers to a player's running totals.
    ///
    /// Each count is checked against what could have been done in the played time;
    /// if any count is over its limit, the whole batch is dropped and nothing is
    /// recorded.
    /// </summary>
    public static Outcome Apply(long playerId, string playerName,
        long crafts, long builds, long trees, long bossLastHits, long kills, long bossKills,
        string topSkill, int topSkillLevel, int skillLevelsSum, float windowSeconds, out string why)
    {
        why = "";
        // A window under a minute is judged as a full minute, so a 20-second run still gets one
        // minute's allowance.
        var minutes = Math.Max(1.0, windowSeconds / 60.0);
        // Every count is checked before the row is touched, so a dropped batch leaves no partial
        // totals. Only the first count over its limit is named.
        var problem = Over("crafts", crafts, CraftsPerMinute, minutes)
            ?? Over("pieces built", builds, BuildsPerMinute, minutes)
            ?? Over("trees", trees, TreesPerMinute, minutes)
            ?? Over("boss last hits", bossLastHits, BossLastHitsPerMinute, minutes)
            ?? Over("kills", kills, KillsPerMinute, minutes)
            ?? Over("boss kills", bossKills, BossKillsPerMinute, minutes);
        if (problem != null)
        {
            why = problem;
            return Outcome.Dropped;
        }

        var row = AlteTecStats.EnsureRow(playerId, playerName);
        if (row == null)
        {
            why = "the registry is not loaded";
            return Outcome.Dropped;
        }
        var now = AlteTecStats.Now();
        // first_reported_at is set only when the block is created, and a later report keeps it.
        var c = row.reported ??= new AlteTecStats.ReportedBlock { first_reported_at = now };
        c.crafts += crafts;
        c.builds += builds;
        c.trees += trees;
        c.boss_last_hits += bossLastHits;
        c.kills += kills;
        c.boss_kills += bossKills;
        // The top skill is replaced on each report, not added to. A rejected name gives a level of
        // 0.
        c.skill_top = SanitizeSkill(topSkill);
        c.skill_top_level = c.skill_top.Length == 0 ? 0 : Math.Max(0, Math.Min(MaxSkillLevel, topSkillLevel));
        // This is clamped to 0–5000 and replaces the earlier sum.
        c.skill_levels_sum = Math.Max(0, Math.Min(MaxSkillSum, skillLevelsSum));
        c.reported_at = now;
        // reported_since is set once, by the first report that reaches any row.
        if (string.IsNullOrEmpty(AlteTecStats.Current.reported_since))
            AlteTecStats.Current.reported_since = now;
        AlteTecStats.MarkDirty();
        return Outcome.Applied;
    }

    /// <summary>Null when the count could have been made while playing, otherwise
    /// the reason it was over it.</summary>
    private static string Over(string what, long delta, int perMinute, double minutes)
    {
        // Zero is always accepted and never compared with the allowance.
        if (delta == 0) return null;
        if (delta < 0)
            return $"{delta} {what} is below zero";
        // This cap holds however long the window is, so a very long window cannot raise the
        // allowance past it.
        if (delta > MaxDelta)
            return $"{delta} {what} is over the {MaxDelta} a single report can carry";
        // Rounded up, so a part of a minute still counts towards the allowance.
        var allowed = (long)Math.Ceiling(perMinute * minutes);
        return delta <= allowed
            ? null
            : $"{delta} {what} in {minutes:0.#} minute(s) is over the {allowed} that could be done";
    }

    /// <summary>
    /// Wipes a player's reported counts. Returns whether there was anything to wipe.
    /// </summary>
    public static bool Clear(long playerId)
    {
        // A player id of 0 never has a row to wipe.
        if (!AlteTecStats.Loaded || playerId == 0) return false;
        if (!AlteTecStats.Current.players.TryGetValue(playerId.ToString(), out var row)
            || row.reported == null)
            return false;
        row.reported = null;
        AlteTecStats.MarkDirty();
        return true;
    }

    public static int Count => AlteTecStats.Current.players.Values.Count(r => r.reported != null);
}
