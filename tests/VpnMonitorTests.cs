using Xunit;

namespace Dropwall.Tests
{
    public class VpnMonitorTests
    {
        private static bool Connected(string mode, string keywords)
        {
            return VpnMonitor.IsConnected(new Config { DetectionMode = mode, AdapterKeywords = keywords });
        }

        [Fact]
        public void ProxyModesFollowTheSystemProxy()
        {
            try
            {
                TestState.SetProxy("127.0.0.1:8118");
                Assert.Equal("127.0.0.1:8118", VpnMonitor.GetSystemProxy());
                Assert.True(Connected("proxy", "no-such-adapter"));
                Assert.True(Connected("auto", "no-such-adapter"));
                Assert.False(Connected("adapter", "no-such-adapter"));
                TestState.SetProxy(null);
                Assert.Null(VpnMonitor.GetSystemProxy());
                Assert.False(Connected("proxy", "no-such-adapter"));
                Assert.False(Connected("auto", "no-such-adapter"));
            }
            finally { TestState.SetProxy(null); }
        }

        [Fact]
        public void AdapterAndRouteModesMatchKeywordsWithoutCase()
        {
            TestState.SetProxy(null);
            string best = VpnMonitor.BestInterfaceName();
            Assert.NotEqual("(none)", best);
            string keywords = "no-such-adapter, " + best.ToUpperInvariant();
            Assert.True(Connected("adapter", keywords));
            Assert.True(Connected("route", keywords));
            Assert.True(Connected("auto", keywords));
            Assert.False(Connected("adapter", "no-such-adapter"));
            Assert.False(Connected("route", "no-such-adapter"));
            Assert.Contains(VpnMonitor.DescribeAdapters(), line => line.StartsWith(best + " | "));
        }
    }
}
