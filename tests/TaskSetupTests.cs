/*
 * Applies three settings combinations and queries Task Scheduler with schtasks: all options give a
 * logon task at highest privileges plus a watchdog running each minute with --task; no-UAC alone
 * leaves a one-time task; no options delete both, and RunTask then returns false. Run's output
 * starts with the exit code, so "0\n" means the task exists and "1\n" that it does not.
 */
using Xunit;

namespace Dropwall.Tests
{
    public class TaskSetupTests
    {
        [Fact]
        public void SettingsCreateAndDeleteTheTasks()
        {
            TaskSetup.Apply(new Config { NoUacLaunch = true, AutostartAtLogon = true, Watchdog = true });
            string start = TestState.Run("schtasks.exe", "/Query /TN Dropwall");
            string watchdog = TestState.Run("schtasks.exe", "/Query /TN \"Dropwall Watchdog\"");
            Assert.StartsWith("0\n", start);
            Assert.Contains("ONLOGON", start);
            Assert.Contains("HIGHEST", start);
            Assert.Contains("MINUTE 1", watchdog);
            Assert.Contains("--task", watchdog);

            TaskSetup.Apply(new Config { NoUacLaunch = true });
            Assert.Contains("ONCE", TestState.Run("schtasks.exe", "/Query /TN Dropwall"));

            TaskSetup.Apply(new Config());
            Assert.StartsWith("1\n", TestState.Run("schtasks.exe", "/Query /TN Dropwall"));
            Assert.StartsWith("1\n", TestState.Run("schtasks.exe", "/Query /TN \"Dropwall Watchdog\""));
            Assert.False(TaskSetup.RunTask());
        }
    }
}
