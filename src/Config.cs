using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Dropwall
{
    // The settings, kept as JSON in <data folder>/config.json.
    public class Config
    {
        public string ConnectionProcessName { get; set; } = "browsec";
        public string ConnectionAppPath { get; set; } = "";
        public int ConnectionStartupWaitSec { get; set; } = 10;
        public string DetectionMode { get; set; } = "auto";
        public string AdapterKeywords { get; set; } = "browsec,vpn,tap,tun,wireguard";
        public string ConnectButtonNames { get; set; } = "Connect,Turn on,Protect me";
        public bool KeepConnectionAppRunning { get; set; }
        public bool AutoConnect { get; set; }
        public int ConnectionRestartIfDownSec { get; set; }

        public string TargetProcessPath { get; set; } = "";
        public string TargetProcessName { get; set; } = "";
        public string TargetStartArgs { get; set; } = "";
        public string Target2Path { get; set; } = "";
        public string Target2Args { get; set; } = "";
        public string Target3Path { get; set; } = "";
        public string Target3Args { get; set; } = "";
        public bool KeepTargetsRunning { get; set; }
        public bool StartTargetOnLaunch { get; set; }
        public bool AutoRestartTarget { get; set; } = true;
        public bool LaunchUnelevated { get; set; } = true;

        public int PollIntervalMs { get; set; } = 1000;
        public string OnDropMode { get; set; } = "block";
        public bool UseFirewallBlock { get; set; } = true;

        [ScriptIgnore]
        public bool CloseOnDrop { get { return OnDropMode == "close"; } }

        public bool NoUacLaunch { get; set; }
        public bool AutostartAtLogon { get; set; }
        public bool Watchdog { get; set; }
        public bool MinimizeToTray { get; set; } = true;
        public bool ShowOnDrop { get; set; } = true;
        public bool NotificationSound { get; set; }
        public string Language { get; set; } = "auto";

        // Set by hand in the file.
        public string LicenseServerUrl { get; set; } = "";

        private static string FilePath { get { return Path.Combine(LicenseManager.DataDir, "config.json"); } }

        public static Config Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return new JavaScriptSerializer().Deserialize<Config>(File.ReadAllText(FilePath, Encoding.UTF8)) ?? new Config();
            }
            catch
            {
                // Keep the unreadable file, which the next Save would overwrite.
                try { File.Copy(FilePath, FilePath + ".bad", true); } catch { }
            }
            return new Config();
        }

        public void Save()
        {
            Directory.CreateDirectory(LicenseManager.DataDir);
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this), new UTF8Encoding(false));
        }

        public static string ReadLanguageSetting()
        {
            return Load().Language;
        }
    }
}
