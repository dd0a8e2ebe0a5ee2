/*
 * Each helper works directly on outside state: FreshTrial and TamperedTrial on the license
 * records, SetProxy on the per-user Internet Settings, RuleCount and Run on the output of external
 * commands.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Dropwall;
using Microsoft.Win32;
using Xunit;

// The tests share the data folder, the registry and the stand-ins' state: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dropwall.Tests
{
    // Puts the machine-wide state that the jobs read into a known shape.
    static class TestState
    {
        public static void FreshTrial()
        {
            // File.Delete ignores a missing file and DeleteSubKeyTree with false ignores a missing
            // key, so the next LicenseManager finds no trial records.
            File.Delete(Path.Combine(LicenseManager.DataDir, ".state.dat"));
            File.Delete(Path.Combine(LicenseManager.DataDir, ".license.dat"));
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Dropwall", false);
        }

        public static void TamperedTrial()
        {
            Directory.CreateDirectory(LicenseManager.DataDir);
            // The same text goes to the data file and the registry so the copies agree;
            // LicenseTests expects this state to read as an expired trial.
            File.WriteAllText(Path.Combine(LicenseManager.DataDir, ".state.dat"), "1|2|0|forged");
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Dropwall"))
                k.SetValue("State", "1|2|0|forged");
        }

        public static void SetProxy(string server)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            {
                k.SetValue("ProxyEnable", server == null ? 0 : 1, RegistryValueKind.DWord);
                if (server == null) k.DeleteValue("ProxyServer", false);
                else k.SetValue("ProxyServer", server);
                // Any AutoConfigURL is removed as well, so a PAC setting already on the machine
                // does not remain beside the value just set.
                k.DeleteValue("AutoConfigURL", false);
            }
        }

        // The number of Dropwall rules that the firewall (stand-in) holds.
        public static int RuleCount()
        {
            // Each listed rule has a "Rule Name:" line, so the match count is the number of rules
            // named "Dropwall block".
            return Regex.Matches(Run("netsh.exe", "advfirewall firewall show rule name=\"Dropwall block\""), "Rule Name:").Count;
        }

        public static string Run(string file, string args)
        {
            var si = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(si))
            {
                // Standard output is read to the end before WaitForExit so a full pipe cannot
                // block the child; the result is the exit code, a newline, then the output, which
                // callers test with StartsWith("0\n") or "1\n".
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode + "\n" + output;
            }
        }
    }
}
