using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows.Automation;

namespace Dropwall
{
    // Reads and drives the connection app's window through Windows UI Automation.
    public static class BrowsecAutomation
    {
        // The control tree (control type, name, automation id) of the process's top-level windows.
        public static string Dump(string processName)
        {
            Process[] procs = Process.GetProcessesByName(processName);
            if (procs.Length == 0) return processName + Localizer.T(" is not running.");
            var sb = new StringBuilder();
            foreach (AutomationElement window in Windows(procs))
                DumpElement(window, 0, sb);
            return sb.ToString();
        }

        // Invokes the first button whose name is one of the comma-separated names; false when none is found.
        public static bool Connect(string processName, string buttonNames)
        {
            string[] names = (buttonNames ?? "").Split(',').Select(n => n.Trim()).Where(n => n.Length > 0).ToArray();
            var isButton = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button);
            foreach (AutomationElement window in Windows(Process.GetProcessesByName(processName)))
            {
                foreach (AutomationElement button in window.FindAll(TreeScope.Descendants, isButton))
                {
                    if (!names.Any(n => string.Equals(n, button.Current.Name.Trim(), StringComparison.OrdinalIgnoreCase))) continue;
                    ((InvokePattern)button.GetCurrentPattern(InvokePattern.Pattern)).Invoke();
                    return true;
                }
            }
            return false;
        }

        private static AutomationElement[] Windows(Process[] procs)
        {
            return procs.SelectMany(p => AutomationElement.RootElement.FindAll(TreeScope.Children,
                new PropertyCondition(AutomationElement.ProcessIdProperty, p.Id)).Cast<AutomationElement>()).ToArray();
        }

        private static void DumpElement(AutomationElement e, int depth, StringBuilder sb)
        {
            sb.Append(' ', depth * 2).Append(e.Current.ControlType.ProgrammaticName)
              .Append(" \"").Append(e.Current.Name).Append("\" id=").Append(e.Current.AutomationId).Append("\r\n");
            TreeWalker walker = TreeWalker.ControlViewWalker;
            for (AutomationElement c = walker.GetFirstChild(e); c != null; c = walker.GetNextSibling(c))
                DumpElement(c, depth + 1, sb);
        }
    }
}
