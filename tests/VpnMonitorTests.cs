/*
 * Checks each DetectionMode against the system proxy and the network interfaces: "proxy" follows
 * the proxy, "adapter" and "route" match a keyword list against interface names, and "auto"
 * accepts either a proxy or a keyword match. The last test adds a veth pair and a route with ip so
 * the route check finds a VPN-like interface, and deletes it afterwards.
 */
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
                // With a proxy set, adapter mode still reports disconnected when no adapter name
                // matches, so it ignores the proxy.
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
            // The best interface's name in upper case, after another comma-separated keyword,
            // still matches, so matching ignores case.
            string keywords = "no-such-adapter, " + best.ToUpperInvariant();
            Assert.True(Connected("adapter", keywords));
            Assert.True(Connected("route", keywords));
            Assert.True(Connected("auto", keywords));
            Assert.False(Connected("adapter", "no-such-adapter"));
            Assert.False(Connected("route", "no-such-adapter"));
            // Some line of the adapter description starts with that name followed by " | ".
            Assert.Contains(VpnMonitor.DescribeAdapters(), line => line.StartsWith(best + " | "));
        }

        [Fact]
        public void RouteModeFollowsTheRouteRatherThanTheAdapterOrder()
        {
            // A VPN adapter after the physical one, both with a gateway, the VPN routing the outside address
            // that the route check asks about (203.0.113.1, a documentation address; nothing is sent).
            try
            {
                foreach (string args in new[] { "link add vpntest0 type veth peer name vpntest1", "addr add 10.213.0.2/24 dev vpntest0",
                    "link set vpntest1 up", "link set vpntest0 up", "route add 203.0.113.0/24 via 10.213.0.1 dev vpntest0" })
                    Assert.StartsWith("0\n", TestState.Run("ip", args));
                // The interface chosen is the one carrying the route, here vpntest0, even though
                // it was added after the physical adapter; deleting vpntest0 in finally removes
                // its peer as well.
                Assert.Equal("vpntest0", VpnMonitor.BestInterfaceName());
                Assert.True(Connected("route", "vpntest"));
            }
            finally { TestState.Run("ip", "link del vpntest0"); }
        }
    }
}
