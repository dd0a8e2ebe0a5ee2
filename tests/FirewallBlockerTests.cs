/*
 * Starts with no rules, then checks that Block returns one rule per path (two here), that
 * RemoveRules returns how many it deleted, and that a second RemoveRules on an empty set returns
 * 0.
 */
using Xunit;

namespace Dropwall.Tests
{
    public class FirewallBlockerTests
    {
        [Fact]
        public void RemoveRulesDeletesEveryBlockAndCountsThem()
        {
            FirewallBlocker.RemoveRules();
            Assert.Equal(2, FirewallBlocker.Block(new[] { "/usr/bin/firefox", "/usr/bin/qbittorrent" }));
            Assert.Equal(2, TestState.RuleCount());
            Assert.Equal(2, FirewallBlocker.RemoveRules());
            Assert.Equal(0, TestState.RuleCount());
            Assert.Equal(0, FirewallBlocker.RemoveRules());
        }
    }
}
