/*
 * Drives MainForm while the system proxy, watched through the saved "proxy" detection mode, is
 * switched on and off, and checks the effect on firewall rules and target processes. StartWith
 * saves a Config before constructing the form, so the form reads it from disk, and each test steps
 * the form by calling Poll itself. xUnit builds a new instance per test, so Dispose kills the test
 * targets and resets proxy, rules, trial state and config file after every test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Dropwall.Tests
{
    public class MainFormTests : IDisposable
    {
        // Two target programs of their own name, so that no other process is touched.
        private readonly string first = CopyOfSleep("dwtest-first");
        private readonly string second = CopyOfSleep("dwtest-second");

        /// <summary>
        /// The copy's process name equals its file name, which Running counts by; the argument 300
        /// keeps each copy alive five minutes.
        /// </summary>
        private static string CopyOfSleep(string name)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            File.Copy("/bin/sleep", path, true);
            return path;
        }

        private MainForm StartWith(string dropMode)
        {
            // UseFirewallBlock follows the mode, matching what the settings dialog enforces for
            // block mode.
            new Config
            {
                DetectionMode = "proxy", OnDropMode = dropMode, UseFirewallBlock = dropMode == "block",
                TargetProcessPath = first, TargetStartArgs = "300", Target2Path = second, Target2Args = "300",
                LaunchUnelevated = false, ShowOnDrop = false, LicenseServerUrl = "http://127.0.0.1:1/"
            }.Save();
            return new MainForm(new EventWaitHandle(false, EventResetMode.AutoReset));
        }

        private static int Running(string path)
        {
            return Process.GetProcessesByName(Path.GetFileName(path)).Length;
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Checks up to 50 times at 100 ms (about 5 s), then asserts once more so a timeout
            // fails with the condition still false.
            for (int i = 0; i < 50 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void BlockModeBlocksOnDropAndUnblocksOnReconnect()
        {
            TestState.FreshTrial();
            // No rules at the start, so the counts below are the form's own work.
            FirewallBlocker.RemoveRules();
            TestState.SetProxy("127.0.0.1:8118");
            using (MainForm form = StartWith("block"))
            {
                // A poll while connected blocks nothing; dropping the proxy makes the next poll
                // add one rule per target (two), and restoring it removes them.
                form.Poll();
                Assert.Equal(0, TestState.RuleCount());
                TestState.SetProxy(null);
                form.Poll();
                Assert.Equal(2, TestState.RuleCount());
                TestState.SetProxy("127.0.0.1:8118");
                form.Poll();
                Assert.Equal(0, TestState.RuleCount());
            }
        }

        [Fact]
        public void CloseModeClosesOnDropAndRestartsOnReconnect()
        {
            TestState.FreshTrial();
            TestState.SetProxy("127.0.0.1:8118");
            Process.Start(first, "300");
            Process.Start(second, "300");
            // Both targets run before the form exists, so close mode has processes to end.
            WaitFor(() => Running(first) == 1 && Running(second) == 1);
            using (MainForm form = StartWith("close"))
            {
                form.Poll();
                TestState.SetProxy(null);
                form.Poll();
                WaitFor(() => Running(first) == 0 && Running(second) == 0);
                // Close mode ends the targets without adding firewall rules; after reconnect both
                // are running again from their configured paths and arguments.
                Assert.Equal(0, TestState.RuleCount());
                TestState.SetProxy("127.0.0.1:8118");
                form.Poll();
                WaitFor(() => Running(first) == 1 && Running(second) == 1);
            }
        }

        [Fact]
        public void NothingIsBlockedOrClosedOnceTheTrialHasExpired()
        {
            TestState.TamperedTrial();
            // A leftover rule and a running target with the proxy off: with the trial expired, the
            // poll must remove the rule and leave the process alone.
            FirewallBlocker.Block(new[] { first });
            TestState.SetProxy(null);
            Process.Start(first, "300");
            WaitFor(() => Running(first) == 1);
            using (MainForm form = StartWith("close"))
            {
                form.Poll();
                Assert.Equal(0, TestState.RuleCount());
                // The pause gives any close time to take effect before the process count is
                // checked.
                Thread.Sleep(300);
                Assert.Equal(1, Running(first));
            }
        }

        public void Dispose()
        {
            // Kills every process named after either copy, including any the form restarted.
            foreach (Process p in Process.GetProcessesByName(Path.GetFileName(first)).Concat(Process.GetProcessesByName(Path.GetFileName(second))))
                p.Kill();
            TestState.SetProxy(null);
            FirewallBlocker.RemoveRules();
            TestState.FreshTrial();
            File.Delete(Path.Combine(LicenseManager.DataDir, "config.json"));
        }
    }
}
