using AliceLink;
using Wonderland.Core;
using Wonderland.Core.Data;
using Wonderland.Subsystems.AlteTec;
using Wonderland.Subsystems.Security;
using UnityEngine;

namespace Wonderland.Subsystems.Companion
{
    /// <summary>
    /// The report verbs of the companion link. A connected character reports the statistics it counted (crafts, builds,
    /// trees, boss last hits, kills, boss kills and its skill figures) to AlteTec's reported board, or withdraws its
    /// reported row. Reports the board drops are flagged through the routed-RPC gate.
    /// </summary>
    internal static class CompanionReports
    {
        /// <summary>
        /// Reads the request before any gate, then answers Disabled while the board is not offered,
        /// and Busy while the character has no player id or the stats are not loaded yet.
        /// </summary>
        public static AliceLink.Status Report(CompanionLink.LinkSession s, ConnectedCharacter who, AliceLink.LinkReader r)
        {
            ReportStatsReq req = ReportStatsReq.Read(r);
            if (!AlteTecReported.Offered) return AliceLink.Status.Disabled;
            long pid = who.PlayerId;
            if (pid == 0 || !AlteTecStats.Loaded) return AliceLink.Status.Busy;

            long crafts = 0, builds = 0, trees = 0, boss = 0, kills = 0, bossKills = 0;
            bool seenCrafts = false, seenBuilds = false, seenTrees = false, seenBoss = false, seenKills = false, seenBossKills = false;
            // A stat may appear at most once, and a repeat rejects the whole report. Stats absent
            // from the request stay 0, and stat values the switch does not list are ignored.
            foreach (ReportedStatDelta d in req.Deltas)
            {
                // Delta is unsigned, so the accepted range is 0 to 1000000 inclusive. This bound
                // is checked before the duplicate check.
                if (d.Delta > AlteTecReported.MaxDelta) return AliceLink.Status.BadRequest; // no single report comes anywhere near a million
                switch (d.Stat)
                {
                    case ReportedStat.Crafts:       if (seenCrafts)       return AliceLink.Status.BadRequest; seenCrafts = true;       crafts = d.Delta;     break;
                    case ReportedStat.Builds:       if (seenBuilds)       return AliceLink.Status.BadRequest; seenBuilds = true;       builds = d.Delta;     break;
                    case ReportedStat.Trees:        if (seenTrees)        return AliceLink.Status.BadRequest; seenTrees = true;        trees = d.Delta;      break;
                    case ReportedStat.BossLastHits: if (seenBoss)         return AliceLink.Status.BadRequest; seenBoss = true;         boss = d.Delta;       break;
                    case ReportedStat.Kills:        if (seenKills)        return AliceLink.Status.BadRequest; seenKills = true;        kills = d.Delta;      break;
                    case ReportedStat.BossKills:    if (seenBossKills)    return AliceLink.Status.BadRequest; seenBossKills = true;    bossKills = d.Delta;  break;
                }
            }
            // How long this character was observed before this report - from their welcome, or from their last report. That
            // is the window AlteTecReported measures the reported figures against.
            float now = Time.realtimeSinceStartup;
            // A negative LastReportAt means no report yet, so the window runs from the welcome.
            // Example: welcomed at 100 s and reporting at 160 s gives 60; a next report at 190 s
            // gives 30.
            float since = s.LastReportAt >= 0f ? s.LastReportAt : s.WelcomedAt;
            // Clamped so a clock reading earlier than the start never yields a negative window.
            float window = Mathf.Max(0f, now - since);
            // Moved even when the report is later dropped, so the next window always starts from
            // this report.
            s.LastReportAt = now;

            string why;
            if (AlteTecReported.Apply(pid, who.Name, crafts, builds, trees, boss, kills, bossKills, req.TopSkill, req.TopSkillLevel, req.SkillLevelsSum, window, out why) == AlteTecReported.Outcome.Dropped)
            {
                // The reported figures were refused.
                RoutedRpcGate.FlagThrottled("StatReport", s.Peer, "reported figures dropped: " + why);
            }
            else
            {
                // Every accepted report is logged at info level.
                WonderlandDebug.LogInfo(
                    $"[Alice] {who.Name} reported crafts +{crafts}, builds +{builds}, trees +{trees}, boss last hits +{boss}, kills +{kills}, boss kills +{bossKills}, top skill '{req.TopSkill}' {req.TopSkillLevel}, skill sum {req.SkillLevelsSum} ({window:0} s window).");
            }
            // Ok whether accepted or dropped; a drop shows only through the gate flag.
            return AliceLink.Status.Ok;
        }

        /// <summary>
        /// Ok whether or not a row existed; the log line is written only when a row was removed.
        /// </summary>
        public static AliceLink.Status Clear(ConnectedCharacter who)
        {
            if (!AlteTecReported.Offered) return AliceLink.Status.Disabled;
            if (who.PlayerId == 0) return AliceLink.Status.Busy;
            // Takes the character's reported row off the board.
            if (AlteTecReported.Clear(who.PlayerId))
                WonderlandDebug.LogAlways("[Alice] " + who.Name + " withdrew their shared statistics - their reported row is removed.");
            return AliceLink.Status.Ok;
        }
    }
}
