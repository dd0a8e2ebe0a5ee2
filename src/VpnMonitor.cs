/*
 * Decides whether the VPN is up in one of several ways chosen by the configured detection mode: an
 * active adapter matching keywords, a system proxy or PAC entry in the current user's registry, or
 * the interface the OS routes Internet traffic through. The same adapter, proxy and route probes
 * also supply the text of the settings diagnostics report. No state is kept; each call queries the
 * system again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;

namespace Dropwall
{
    // Tells whether the VPN connection is up, by the detection mode of the settings.
    public static class VpnMonitor
    {
        private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        public static bool IsConnected(Config cfg)
        {
            // Mode is trimmed and lower-cased; an empty or unknown mode reports connected when
            // either an adapter matches or a proxy is set.
            switch ((cfg.DetectionMode ?? "").Trim().ToLowerInvariant())
            {
                case "adapter": return AdapterUp(cfg.AdapterKeywords);
                case "proxy": return GetSystemProxy() != null;
                // Route mode matches keywords against the routed interface's name, which is
                // "(none)" when no route is found.
                case "route": return HasKeyword(BestInterfaceName(), cfg.AdapterKeywords);
                default: return AdapterUp(cfg.AdapterKeywords) || GetSystemProxy() != null;
            }
        }

        private static bool AdapterUp(string keywords)
        {
            // An adapter counts only while Up, and its name or its description must contain a
            // keyword.
            return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up
                && (HasKeyword(n.Name, keywords) || HasKeyword(n.Description, keywords)));
        }

        private static bool HasKeyword(string text, string keywords)
        {
            text = (text ?? "").ToLowerInvariant();
            // Comma-separated and case-insensitive substring matching; blank entries are skipped,
            // so an empty keyword list matches nothing. Example: "vpn, tap" matches "TAP-Windows
            // Adapter".
            return (keywords ?? "").Split(',').Select(k => k.Trim().ToLowerInvariant()).Any(k => k.Length > 0 && text.Contains(k));
        }

        public static List<string> DescribeAdapters()
        {
            var lines = new List<string>();
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only IPv4 addresses are listed, joined by commas.
                string ips = string.Join(", ", n.GetIPProperties().UnicastAddresses
                    .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork).Select(u => u.Address.ToString()).ToArray());
                lines.Add(n.Name + " | " + n.Description + " | " + n.NetworkInterfaceType + " | " + n.OperationalStatus + " | " + ips);
            }
            return lines;
        }

        // The system proxy of Windows' Internet Settings, or null when none is set.
        public static string GetSystemProxy()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(InternetSettings))
            {
                if (k == null) return null;
                // Convert.ToString turns a missing value into an empty string, so the Length
                // checks below never see null.
                string server = Convert.ToString(k.GetValue("ProxyServer"));
                // ProxyServer counts only when ProxyEnable is nonzero; otherwise a PAC URL, if
                // set, is returned instead.
                if (Convert.ToInt32(k.GetValue("ProxyEnable", 0)) != 0 && server.Length > 0) return server;
                string pac = Convert.ToString(k.GetValue("AutoConfigURL"));
                return pac.Length > 0 ? pac : null;
            }
        }

        // The up, non-loopback interface that routing picks for the Internet: the one holding the local address
        // of a UDP socket connected to an outside address (203.0.113.1, a documentation address; nothing is sent).
        public static string BestInterfaceName()
        {
            IPAddress local;
            try
            {
                using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // Connecting a UDP socket only picks a route and local address; no packet is
                    // sent.
                    s.Connect(IPAddress.Parse("203.0.113.1"), 53);
                    local = ((IPEndPoint)s.LocalEndPoint).Address;
                }
            }
            catch (SocketException) { return "(none)"; }
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Down and loopback interfaces are skipped, so only an active real adapter holding
                // the chosen local address is named.
                if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (n.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(local)))
                    return n.Name;
            }
            return "(none)";
        }
    }
}
