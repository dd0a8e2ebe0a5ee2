/*
 * Entry point that decides, from the command-line switches and whether the process holds the
 * Administrator role, whether to hand over to another instance, relaunch elevated, remove firewall
 * rules or run the main window. An unelevated start never shows the window itself: it signals a
 * running instance, runs the scheduled task and waits for its event, or relaunches with the verb
 * from StringCache. An elevated start takes a named mutex to stay single-instance, creates a named
 * auto-reset event that later launches set to bring the window forward, and runs MainForm with
 * that event until the message loop ends.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using App.Localization;
using Dropwall;

namespace Licensing
{
    internal static class Program
    {
        /// <summary>
        /// The Local\ prefix scopes the mutex to the session; the same name is both owned here and
        /// probed by IsInstanceRunning.
        /// </summary>
        private const string MutexName = "Local\\Dropwall_SingleInstance";

        // Signalled by a second launch so the running instance brings its window forward.
        public const string ShowWindowEventName = "Local\\Dropwall_ShowWindow";

        // Set when a scheduled-task start takes over a session that was left in a
        // recoverable state.
        public static bool IsRestarting { get; private set; }

        // The session state read from state.txt at startup.
        public static string PreviousSessionState { get; private set; }

        /// <summary>
        /// WinForms needs a single-threaded apartment on the UI thread; Main returns 1 only when
        /// another instance keeps the mutex.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Language must be known before any user-facing string.
            Localizer.Init(Config.ReadLanguageSetting());

            // Each switch is compared case-insensitively against whole arguments in any position;
            // the remove-rules and uninstall switches set the same flag.
            bool removeRules = false;
            bool waitForMutex = false;
            bool startedByTask = false;
            foreach (string arg in args)
            {
                if (string.Equals(arg, StringCache.WaitSwitch(), StringComparison.OrdinalIgnoreCase))
                    waitForMutex = true;
            }
            foreach (string arg in args)
            {
                if (string.Equals(arg, StringCache.TaskSwitch(), StringComparison.OrdinalIgnoreCase))
                    startedByTask = true;
            }
            foreach (string arg in args)
            {
                if (string.Equals(arg, StringCache.RemoveRulesSwitch(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(arg, StringCache.UninstallSwitch(), StringComparison.OrdinalIgnoreCase))
                    removeRules = true;
            }

            // Unelevated path: every branch below exits with 0.
            if (!ProcessLauncher.IsElevated())
            {
                // A task start without elevation exits at once, without any prompt.
                if (startedByTask)
                    return 0;

                if (removeRules)
                {
                    // The elevated copy receives only the remove-rules switch, even when the
                    // uninstall switch was given.
                    RelaunchElevated(StringCache.RemoveRulesSwitch());
                    return 0;
                }

                // Second launch of a running session: show that session instead.
                if (SignalRunningInstance())
                    return 0;

                // Elevate via the Task Scheduler when the task exists, otherwise via UAC.
                if (TaskSetup.RunTask() && WaitForElevatedInstance(8000))
                    return 0;

                // Reached when the task could not be run or its instance created no show event
                // within 8 seconds; the elevated copy gets no arguments.
                RelaunchElevated(string.Empty);
                return 0;
            }

            // ---- From here on we are elevated ----

            if (removeRules)
            {
                // Removal runs without taking the mutex; the message only depends on whether any
                // rule was removed.
                int removed = FirewallBlocker.RemoveRules();
                MessageBox.Show(
                    (removed > 0
                        ? Localizer.T(Strings.RemovedRules) + Localizer.Colon + Localizer.T(Strings.ExitPlain)
                        : Localizer.T(Strings.NoRulesFound) + Localizer.Colon + Localizer.T(Strings.ExitPlainDone)),
                    Strings.ProgramName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }

            // Read before the task check because a task start decides from it whether to continue.
            PreviousSessionState = SessionState.Read();
            if (startedByTask)
            {
                // A task start yields to any running session, including one whose mutex cannot be
                // opened for access.
                if (IsInstanceRunning())
                    return 0;
                // Only the three states from StringCache count as recoverable; any other value
                // ends the task start.
                if (PreviousSessionState != StringCache.RunningState()
                    && PreviousSessionState != StringCache.RestartState()
                    && PreviousSessionState != StringCache.ShutdownState())
                    return 0;
                IsRestarting = true;
            }

            bool created;
            // With initial ownership requested, created being true means this thread owns the
            // mutex for the whole message loop.
            using (Mutex mutex = new Mutex(true, MutexName, out created))
            {
                // The wait switch lets a relaunch wait up to 15 seconds for the previous owner to
                // exit instead of failing at once.
                if (!created && waitForMutex)
                {
                    try
                    {
                        created = mutex.WaitOne(15000);
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex passes to the waiter, so ownership is taken even
                        // though the previous holder ended without releasing it.
                        created = true;
                    }
                }

                if (!created)
                {
                    // Other starts bring the existing window forward; task starts leave it alone.
                    if (!startedByTask)
                        SignalRunningInstance();
                    return 1;
                }

                // Read again once ownership is settled, so the value reflects any state written
                // while this process waited.
                PreviousSessionState = SessionState.Read();
                using (EventWaitHandle showWindowEvent = CreateShowWindowEvent())
                {
                    // Handlers are attached before the window exists, so exceptions thrown while
                    // building it are covered too.
                    AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
                    Application.ThreadException += OnThreadException;

                    // WinForms handles UI exceptions without terminating the app, keeping firewall blocking active.
                    Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // Blocks until the main window closes; the event is disposed only after that.
                    Application.Run(new MainForm(showWindowEvent));
                }
                // Keeps the mutex object reachable through the whole message loop.
                GC.KeepAlive(mutex);
            }
            return 0;
        }

        // The event is opened by unelevated launches too, so everyone may signal it.
        private static EventWaitHandle CreateShowWindowEvent()
        {
            try
            {
                // Everyone gets only modify and synchronize, enough for unelevated launches to set
                // and wait on the event; administrators get full control.
                EventWaitHandleSecurity security = new EventWaitHandleSecurity();
                security.AddAccessRule(new EventWaitHandleAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow));
                security.AddAccessRule(new EventWaitHandleAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    EventWaitHandleRights.FullControl, AccessControlType.Allow));
                bool createdNew;
                // If the event already exists, it is opened and this security is not applied.
                return new EventWaitHandle(false, EventResetMode.AutoReset, ShowWindowEventName, out createdNew, security);
            }
            catch
            {
                // When building the security fails, the event is created with default security.
                return new EventWaitHandle(false, EventResetMode.AutoReset, ShowWindowEventName);
            }
        }

        private static bool IsInstanceRunning()
        {
            try
            {
                // Only existence matters; the handle is closed at once without waiting.
                using (Mutex.OpenExisting(MutexName))
                {
                    return true;
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied still means the mutex exists, so it counts as running.
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool SignalRunningInstance()
        {
            try
            {
                // Asks for just the rights the everyone rule grants; any failure to open, such as
                // no running instance, returns false.
                using (EventWaitHandle showWindowEvent = EventWaitHandle.OpenExisting(ShowWindowEventName,
                    EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize))
                {
                    // Auto-reset: one waiting thread is released, then the event resets.
                    showWindowEvent.Set();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        // Waits until the elevated instance started by the scheduled task has created its event.
        private static bool WaitForElevatedInstance(int timeoutMs)
        {
            // Polls every 200 ms, so 8000 ms allows about 40 attempts.
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                try
                {
                    using (EventWaitHandle.OpenExisting(ShowWindowEventName, EventWaitHandleRights.Synchronize))
                    {
                        return true;
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Access denied also proves the event exists, so the instance is up.
                    return true;
                }
                catch
                {
                }
                Thread.Sleep(200);
            }
            return false;
        }

        private static void RelaunchElevated(string arguments)
        {
            try
            {
                ProcessStartInfo si = new ProcessStartInfo(Application.ExecutablePath, arguments);
                si.UseShellExecute = true;
                // The verb comes from StringCache, and the relaunch goes through the shell.
                si.Verb = StringCache.RunAsVerb();
                Process.Start(si);
            }
            catch (Win32Exception)
            {
                // The user declined the UAC prompt.
            }
            catch (Exception ex)
            {
                // Other failures are shown together with the exception's message.
                MessageBox.Show(
                    Localizer.T(Strings.ElevationFailed) + Localizer.Colon + Localizer.T(Strings.ElevationFailedDetails) + ex.Message,
                    Strings.ProgramName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Called for an exception that is not caught; firewall rules are removed before the
            // process ends.
            FirewallBlocker.RemoveRules();
        }

        private static void OnThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // UI-thread exceptions are reported and, with CatchException mode, the application
            // keeps running.
            MessageBox.Show(Localizer.T(Strings.UnexpectedError) + e.Exception.Message,
                Strings.ProgramName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
