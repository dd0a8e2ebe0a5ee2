/*
 * Exercises the license manager: a fresh trial, tampered trial state, key normalisation, a refused
 * activation against a local HTTP server, and the hardware-ID match rule. TestState sets the
 * stored trial state before each LicenseManager is built, so the order of calls inside each test
 * matters.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Dropwall.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void FreshMachineStartsAFourteenDayTrial()
        {
            TestState.FreshTrial();
            var license = new LicenseManager(new Config(), new Logger());
            LicenseStatus st = license.GetStatus();
            // Only the manager that created the trial reports IsNewTrial; a second one built
            // afterwards finds the stored state and reports false.
            Assert.True(license.IsNewTrial);
            Assert.Equal(LicenseMode.Trial, st.Mode);
            Assert.True(st.ProtectionAllowed);
            // 14 × 86400 = 1,209,600 seconds; the lower bound allows up to two minutes to pass
            // during the run.
            Assert.InRange(st.SecondsLeft, 14 * 86400 - 120, 14 * 86400);
            Assert.False(new LicenseManager(new Config(), new Logger()).IsNewTrial);
        }

        [Fact]
        public void TamperedStateCountsAsExpired()
        {
            // The data file and the registry hold the same forged text, and GetStatus must report
            // an expired trial that denies protection rather than start a new one.
            TestState.TamperedTrial();
            LicenseStatus st = new LicenseManager(new Config(), new Logger()).GetStatus();
            Assert.Equal(LicenseMode.TrialExpired, st.Mode);
            Assert.False(st.ProtectionAllowed);
        }

        [Fact]
        public void KeysAreNormalisedOrRefused()
        {
            // Spaces and hyphens are dropped, letters uppercased and "DW-" added; 16 bare letters
            // give the same key.
            Assert.Equal("DW-ABCD-EFGH-JKLM-NPQR", LicenseManager.NormalizeKey(" dw-abcd efgh-jklm-npqr "));
            Assert.Equal("DW-ABCD-EFGH-JKLM-NPQR", LicenseManager.NormalizeKey("ABCDEFGHJKLMNPQR"));
            // A key containing '1', or one of only 12 characters, is refused with null.
            Assert.Null(LicenseManager.NormalizeKey("ABCD-EFGH-JKLM-NPQ1"));
            Assert.Null(LicenseManager.NormalizeKey("ABCD-EFGH-JKLM"));
        }

        [Fact]
        public void ServerRefusalLeavesTheTrialWithTheReasonsText()
        {
            Localizer.Init("en");
            TestState.FreshTrial();
            // A TcpListener on port 0 gets a free port from the OS; it is released so HttpListener
            // can bind the same number.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            var server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            string action = null;
            // One-shot server: answers the first request with a JSON refusal and records its
            // "action" query parameter.
            var answer = new Thread(() =>
            {
                HttpListenerContext ctx = server.GetContext();
                action = ctx.Request.QueryString["action"];
                byte[] body = Encoding.UTF8.GetBytes("{\"ok\":false,\"reason\":\"invalid_key\"}");
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            });
            answer.Start();
            try
            {
                var license = new LicenseManager(new Config { LicenseServerUrl = "http://127.0.0.1:" + port + "/" }, new Logger());
                LicenseResult r = license.Activate("ABCD-EFGH-JKLM-NPQR");
                // The timeout stops a request that never arrives from hanging the test; the assert
                // on action then fails instead.
                answer.Join(5000);
                Assert.Equal("activate", action);
                Assert.False(r.Ok);
                // A refusal from a reachable server is not a network error, and "invalid_key"
                // becomes English text because Localizer was set to "en".
                Assert.False(r.NetworkError);
                Assert.Equal("This license key is not valid.", r.Message);
                Assert.Equal(LicenseMode.Trial, license.GetStatus().Mode);
            }
            finally { server.Close(); }
        }

        [Fact]
        public void HardwareMatchNeedsTwoOfThreeOrTheOnlyOneCompared()
        {
            // Two equal pairs out of three match and one does not; case is ignored ("a" vs "A");
            // where empty entries leave one pair to compare, that pair decides, and with all
            // entries empty the result is false.
            Assert.True(HardwareId.Match(new[] { "a", "b", "c" }, new[] { "a", "b", "x" }));
            Assert.False(HardwareId.Match(new[] { "a", "b", "c" }, new[] { "a", "y", "x" }));
            Assert.True(HardwareId.Match(new[] { "a", "", "" }, new[] { "A", "b", "c" }));
            Assert.False(HardwareId.Match(new[] { "", "", "" }, new[] { "", "", "" }));
        }
    }
}
