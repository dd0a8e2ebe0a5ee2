using System.Windows.Forms;

namespace Dropwall
{
    // Creates and deletes Dropwall's scheduled tasks through schtasks.
    public static class TaskSetup
    {
        private const string TaskName = "Dropwall";
        private const string WatchdogTaskName = "Dropwall Watchdog";

        // Applies the settings: the start task (highest privileges, at logon or on
        // demand) and the watchdog task (every minute, with --task).
        public static void Apply(Config cfg)
        {
            string exe = "\\\"" + Application.ExecutablePath + "\\\"";
            if (cfg.NoUacLaunch)
                Schtasks("/Create /F /RL HIGHEST /TN \"" + TaskName + "\" /TR \"" + exe + "\" " + (cfg.AutostartAtLogon ? "/SC ONLOGON" : "/SC ONCE /ST 00:00"));
            else
                Schtasks("/Delete /F /TN \"" + TaskName + "\"");

            if (cfg.Watchdog)
                Schtasks("/Create /F /RL HIGHEST /TN \"" + WatchdogTaskName + "\" /TR \"" + exe + " --task\" /SC MINUTE /MO 1");
            else
                Schtasks("/Delete /F /TN \"" + WatchdogTaskName + "\"");
        }

        // True when schtasks ran the "Dropwall" task.
        public static bool RunTask()
        {
            return Schtasks("/Run /TN \"" + TaskName + "\"") == 0;
        }

        private static int Schtasks(string args)
        {
            string output;
            return FirewallBlocker.Run("schtasks.exe", args, out output);
        }
    }
}
