/*
 * Checks the Discord webhook notices end to end. Each test starts a TestWorld whose "[50 -
 * Discord]" settings point at a local WebhookReceiver, advances the host's simulated time, then
 * reads the JSON bodies the receiver collected. Posts arrive asynchronously, so WaitForPosts polls
 * the receiver's Bodies list, and any assertion that counts posts must first wait for the expected
 * number. SetDead stands in for a client: it copies the character ZDO, sets the dead flag and
 * sends it back, which is how a death or revival reaches the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using StandIn;
using UnityEngine;
using Xunit;

namespace Wonderland.Tests
{
    public class DiscordTests
    {
        /// <summary>The "content" of each body the receiver got, once at least <paramref name="count"/> came (or 5 s passed).</summary>
        private static List<string> WaitForPosts(WebhookReceiver receiver, int count)
        {
            // Posts land on another thread, so this polls instead of checking once. After 5 s it
            // returns whatever has come, and the caller's assertion then shows a short count
            // instead of the test hanging.
            var clock = Stopwatch.StartNew();
            while (receiver.Bodies.Count < count && clock.Elapsed < TimeSpan.FromSeconds(5)) Thread.Sleep(10);
            // Each body must be JSON with a string "content" property. A body without one makes
            // GetProperty throw and fails the test.
            return receiver.Bodies.Select(b => JsonDocument.Parse(b).RootElement.GetProperty("content").GetString()).ToList();
        }

        /// <summary>The client's own death or revival: its character ZDO sent back with the dead flag set.</summary>
        private static void SetDead(TestWorld w, ZNetPeer peer, bool dead)
        {
            // Editing a client-side copy sends the change through the same ZDO data path a real
            // client update takes, instead of changing the server's object in place.
            ZDO copy = StandInHost.ClientCopy(w.Host.Character(peer));
            copy.Set(ZDOVars.s_dead, dead);
            w.Host.SendZdoData(peer, copy);
        }

        [Fact]
        public void WorldLoadPostsOneNoticeAndAnEmptyOrDeadWebhookRaisesNothing()
        {
            using (var receiver = new WebhookReceiver())
            using (var w = TestWorld.Start("[50 - Discord]", "DiscordWebhookUrl = " + receiver.Url))
            {
                // The load notice is the only post expected. Running 2 s more and still holding a
                // single body shows it is not repeated on later ticks.
                Assert.Equal(new[] { "World Wonderland loaded: the server is up." }, WaitForPosts(receiver, 1));
                w.Host.Run(2f);
                Assert.Single(receiver.Bodies);
            }

            // An empty URL must turn posting off entirely: no failure warning and no error.
            using (var w = TestWorld.Start("[50 - Discord]", "DiscordWebhookUrl = "))
            {
                w.Host.Run(1f);
                Assert.DoesNotContain(w.Host.Log, l => l.Contains("Discord post failed"));
                Assert.Empty(w.Host.Errors);
            }

            string gone;
            // Disposing the receiver at once leaves a URL with nothing listening, so the post must
            // fail and be logged as a warning, not as an error.
            using (var receiver = new WebhookReceiver()) gone = receiver.Url;
            using (var w = TestWorld.Start("[50 - Discord]", "DiscordWebhookUrl = " + gone))
            {
                // This uses the same 5 s polling as WaitForPosts, but waits for the failure line
                // in the host log instead.
                var clock = Stopwatch.StartNew();
                while (!w.Host.Log.Any(l => l.Contains("Discord post failed")) && clock.Elapsed < TimeSpan.FromSeconds(5)) Thread.Sleep(10);
                Assert.Contains(w.Host.Log, l => l.Contains("[Warning:") && l.Contains("Discord post failed"));
                Assert.Empty(w.Host.Errors);
            }
        }

        [Fact]
        public void DeathPostsOncePerDeathAfterASilentBaseline()
        {
            using var receiver = new WebhookReceiver();
            // With a 0.5 s lifecycle interval, each of the 1 to 2 s runs below covers several
            // polls.
            using var w = TestWorld.Start("[50 - Discord]", "DiscordWebhookUrl = " + receiver.Url, "DiscordLifecycleInterval = 0.5");
            // The load notice is awaited and thrown away so that later counts start after it.
            WaitForPosts(receiver, 1);

            // Unused uids, so no baseline is left from another test's characters.
            ZNetPeer alice = w.Host.Connect("Alice", new Vector3(0, 0, 0), "Xbox", uid: 9101);
            ZNetPeer bob = w.Host.Connect("Bob", new Vector3(5, 0, 0), "PC", uid: 9102);
            SetDead(w, bob, true); // seen first already dead
            // Bob is already dead the first time he is seen, which forms the baseline and must
            // post nothing.
            w.Host.Run(1.5f);

            SetDead(w, alice, true);
            w.Host.Run(2f); // stays dead over several polls
            // Revival posts nothing, but it resets the state so the next death counts again.
            SetDead(w, alice, false);
            w.Host.Run(1f);
            SetDead(w, alice, true);
            w.Host.Run(1f);

            // Three posts are awaited: the load notice plus two deaths. Only the "died" lines are
            // compared, and Bob's baseline death must not appear among them.
            List<string> posts = WaitForPosts(receiver, 3);
            Assert.Equal(new[] { "Alice (Xbox) died.", "Alice (Xbox) died." }, posts.Where(p => p.Contains("died")));
            Assert.Empty(w.Host.Errors);
        }
    }
}
