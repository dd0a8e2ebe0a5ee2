/*
 * Checks that settings survive the settings dialog and a save/load round trip, that block mode
 * forces the firewall option, and that a corrupt or absent config file yields defaults. PressOk
 * builds the settings form over a Config, shows it and clicks its accept button, so each test sees
 * what the dialog wrote back into that same object before asserting on it or saving it.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Dropwall.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Show makes the accept button visible, without which WinForms' PerformClick does nothing;
        /// the form is disposed right after, so only what the accept handler wrote into cfg
        /// remains.
        /// </summary>
        private static void PressOk(Config cfg)
        {
            using (var form = new SettingsForm(cfg, new Logger()))
            {
                form.Show();
                ((Button)form.AcceptButton).PerformClick();
            }
        }

        [Fact]
        public void SettingsOkKeepsEveryFieldThroughSaveAndLoad()
        {
            var cfg = new Config
            {
                ConnectionAppPath = "/opt/vpn/Browsec.exe", ConnectionProcessName = "Browsec", TargetProcessName = "firefox", ConnectionStartupWaitSec = 30, DetectionMode = "route",
                AdapterKeywords = "wg", ConnectButtonNames = "Go", KeepConnectionAppRunning = true, AutoConnect = true,
                ConnectionRestartIfDownSec = 120, TargetProcessPath = "/usr/bin/firefox", TargetStartArgs = "-private",
                Target2Path = "/usr/bin/qbittorrent", Target2Args = "--x", Target3Path = "/usr/bin/thunderbird",
                KeepTargetsRunning = true, StartTargetOnLaunch = true, AutoRestartTarget = false, PollIntervalMs = 2500,
                OnDropMode = "close", UseFirewallBlock = false, LaunchUnelevated = false, NoUacLaunch = true,
                AutostartAtLogon = true, Watchdog = true, MinimizeToTray = false, ShowOnDrop = false,
                NotificationSound = true, Language = "fr", LicenseServerUrl = "http://127.0.0.1:8765/"
            };
            // The JSON of cfg taken before the dialog runs is the reference, so any field that the
            // dialog or the save/load round trip drops or alters makes the final string comparison
            // fail.
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            string expected = serializer.Serialize(cfg);
            PressOk(cfg);
            cfg.Save();

            Config loaded = Config.Load();
            Assert.Equal(expected, serializer.Serialize(loaded));
            // OnDropMode "close" must read back as CloseOnDrop true, and here UseFirewallBlock
            // false stays false, unlike block mode below.
            Assert.True(loaded.CloseOnDrop);
            Assert.False(loaded.UseFirewallBlock);
            Assert.Equal("fr", Config.ReadLanguageSetting());
        }

        [Fact]
        public void BlockModeAlwaysUsesTheFirewall()
        {
            // Block mode with the firewall flag off: after OK the flag must be on while the mode
            // text is unchanged.
            var cfg = new Config { OnDropMode = "block", UseFirewallBlock = false };
            PressOk(cfg);
            Assert.Equal("block", cfg.OnDropMode);
            Assert.True(cfg.UseFirewallBlock);
            Assert.False(cfg.CloseOnDrop);
        }

        [Fact]
        public void UnreadableOrMissingFileGivesDefaults()
        {
            string path = Path.Combine(LicenseManager.DataDir, "config.json");
            Directory.CreateDirectory(LicenseManager.DataDir);
            // Malformed JSON must not make Load throw; 1000 ms is the poll interval it falls back
            // to.
            File.WriteAllText(path, "{ not json");
            Assert.Equal(1000, Config.Load().PollIntervalMs);
            // A missing file gives defaults too, and the language setting then reads as "auto".
            File.Delete(path);
            Config cfg = Config.Load();
            Assert.Equal("auto", cfg.DetectionMode);
            Assert.Equal("browsec", cfg.ConnectionProcessName);
            Assert.Equal("auto", Config.ReadLanguageSetting());
        }
    }
}
