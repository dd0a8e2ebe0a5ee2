using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dropwall
{
    // Blocks the target programs with Windows Firewall outbound rules, all under one
    // rule name, through netsh.
    public static class FirewallBlocker
    {
        private const string RuleName = "Dropwall block";

        // Adds one outbound block rule per program path; returns how many were added.
        public static int Block(IEnumerable<string> programPaths)
        {
            int added = 0;
            foreach (string path in programPaths.Distinct())
            {
                string output;
                if (Run("netsh.exe", "advfirewall firewall add rule name=\"" + RuleName + "\" dir=out action=block program=\"" + path + "\" enable=yes", out output) == 0)
                    added++;
            }
            return added;
        }

        // Deletes every rule of Dropwall; returns how many went.
        public static int RemoveRules()
        {
            string output;
            Run("netsh.exe", "advfirewall firewall delete rule name=\"" + RuleName + "\"", out output);
            Match m = Regex.Match(output, @"Deleted (\d+) rule");
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }

        // Runs a command-line tool without a window; returns its exit code, -1 when it could not start.
        internal static int Run(string file, string args, out string output)
        {
            var si = new ProcessStartInfo(file, args);
            si.UseShellExecute = false;
            si.CreateNoWindow = true;
            si.RedirectStandardOutput = true;
            si.RedirectStandardError = true;
            try
            {
                using (Process p = Process.Start(si))
                {
                    output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch (System.Exception ex)
            {
                output = ex.Message;
                return -1;
            }
        }
    }
}
