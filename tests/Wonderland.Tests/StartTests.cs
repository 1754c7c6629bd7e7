/*
 * Boots a test world with the section 20 link switch on, runs the host for one second and checks
 * the startup log for the self-test, the switch, each subsystem and world readiness, with no
 * errors recorded.
 */
using System.Linq;
using Xunit;

namespace Wonderland.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsBindsConfigPatchesAndRunsSubsystems()
        {
            using var w = TestWorld.Start("[20 - Alice Link]", "AliceLinkEnabled = true");
            w.Host.Run(1f);
            var log = w.Host.Log;
            Assert.Contains(log, l => l.Contains("self-test passed"));
            Assert.Contains(log, l => l.Contains("section 20 switch is ON"));
            // Each subsystem must log its own initialised line under the bracketed prefix; one
            // missing line fails the loop.
            foreach (string name in new[] { "Security", "Companion", "ItemFlow", "AlteTec", "DiscordNotify" })
                Assert.Contains(log, l => l.Contains("[Wonderland] " + name + " initialised."));
            Assert.Contains(log, l => l.Contains("world Wonderland ready"));
            Assert.Empty(w.Host.Errors);
        }
    }
}
