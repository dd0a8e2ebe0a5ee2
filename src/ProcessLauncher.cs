/*
 * Starts an executable either through the shell or, when the caller asks for it and this process
 * holds the Administrator role, under a primary copy of the token of the process that owns the
 * shell window, so the target runs with that process's rights instead of this one's. Start checks
 * the path, takes the program's folder as working directory and chooses among the routes.
 * TryStartUnelevated does the token work and reports either a Win32 error or one of its own
 * negative codes, and Start uses that code to pick a fallback. Each route returns a status message
 * for the caller to show.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Dropwall
{
    // Launcher: when Dropwall runs elevated (admin), a program opened from it would
    // inherit the Administrator token. To match a double-click in Explorer, we launch
    // the target non-elevated by borrowing the shell (explorer.exe) token via
    // CreateProcessWithTokenW. Plain launch when not elevated.
    public static class ProcessLauncher
    {
        /// <summary>
        /// Win32 error 740, elevation required; Start reads it as the target asking for
        /// administrator rights and switches to a shell launch that can raise the UAC prompt.
        /// </summary>
        private const int ERROR_ELEVATION_REQUIRED = 740;
        /// <summary>
        /// Access masks passed to OpenProcess, OpenProcessToken and DuplicateTokenEx; the values
        /// match the Win32 headers and must not change.
        /// </summary>
        private const uint PROCESS_QUERY_INFORMATION = 0x0400u;
        private const uint TOKEN_ASSIGN_PRIMARY = 0x0001u;
        private const uint TOKEN_DUPLICATE = 0x0002u;
        private const uint TOKEN_QUERY = 0x0008u;
        private const uint TOKEN_ADJUST_DEFAULT = 0x0080u;
        private const uint TOKEN_ADJUST_SESSIONID = 0x0100u;
        /// <summary>
        /// Native SECURITY_IMPERSONATION_LEVEL and TOKEN_TYPE values for DuplicateTokenEx; the copy
        /// must be a primary token because CreateProcessWithTokenW starts processes only with
        /// primary tokens.
        /// </summary>
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;

        /// <summary>
        /// Returns the desktop shell's window, or zero when no shell is running.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetShellWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes,
            int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessWithTokenW(IntPtr token, uint logonFlags, string applicationName,
            StringBuilder commandLine, uint creationFlags, IntPtr environment, string currentDirectory,
            ref StartupInfo startupInfo, out ProcessInformation processInformation);

        /// <summary>
        /// Managed mirror of the native STARTUPINFOW, passed by reference, so field order and types
        /// must match exactly; fields left zero or null let the new process use defaults.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int Size;
            public string Reserved;
            public string Desktop;
            public string Title;
            public int X;
            public int Y;
            public int Width;
            public int Height;
            public int CharWidth;
            public int CharHeight;
            public int FillAttribute;
            public int Flags;
            public short ShowWindow;
            public short ReservedSize;
            public IntPtr Reserved2;
            public IntPtr StdInput;
            public IntPtr StdOutput;
            public IntPtr StdError;
        }

        /// <summary>
        /// Receives the new process's handles and ids; the caller owns both handles and must close
        /// them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInformation
        {
            public IntPtr ProcessHandle;
            public IntPtr ThreadHandle;
            public int ProcessId;
            public int ThreadId;
        }

        // True if the current process runs with the Administrator role.
        public static bool IsElevated()
        {
            try
            {
                // The identity wraps a token handle, so it is disposed right after the role check.
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                // Any failure reading the identity counts as not elevated, which sends Start
                // straight to the plain shell launch.
                return false;
            }
        }

        // Starts the program, attempting a medium-integrity launch when elevated and
        // unelevated == true. Falls back to a plain launch.
        public static string Start(string path, string args, bool unelevated)
        {
            // Fails before any launch attempt on an empty or missing path; a directory path fails
            // too, because File.Exists is false for directories.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new FileNotFoundException(Localizer.T("Program not found: ") + path);

            // The program runs from its own folder, e.g. C:\Tools\app.exe starts in C:\Tools;
            // GetDirectoryName gives null for a root path, which becomes empty.
            string workingDirectory = Path.GetDirectoryName(path) ?? string.Empty;
            // Null arguments become empty so the length checks and concatenation below need no
            // null handling.
            args = args ?? string.Empty;

            // The token route is tried only when requested and needed; without the Administrator
            // role a plain launch already runs at the user's own level.
            if (unelevated && IsElevated())
            {
                int primaryError;
                if (TryStartUnelevated(path, args, workingDirectory, out primaryError))
                    return Localizer.T("Launched without elevation (medium integrity).");

                // Only error 740 leads here, since a shell launch can show the elevation prompt
                // the target demands.
                if (primaryError == ERROR_ELEVATION_REQUIRED)
                {
                    StartShellExecute(path, args, workingDirectory);   // target itself wants admin
                    return Localizer.T("Launched with elevation prompt (target requires administrator).");
                }

                // Last resort: explorer.exe on the command line.
                if (args.Length == 0)
                {
                    // explorer.exe opens the quoted path as a double-click would; this route is
                    // taken only without arguments because they cannot be passed along, so with
                    // arguments control falls through to the plain launch below at this process's
                    // own level.
                    ProcessStartInfo exSi = new ProcessStartInfo("explorer.exe", "\"" + path + "\"");
                    exSi.UseShellExecute = false;
                    Process.Start(exSi);
                    // The failed attempt's code is appended, e.g. code -1 when no shell window
                    // exists.
                    return Localizer.T("Launched via explorer.exe (code ") + primaryError + ").";
                }
            }

            StartShellExecute(path, args, workingDirectory);
            return Localizer.T("Launched normally.");
        }

        private static void StartShellExecute(string path, string args, string workingDirectory)
        {
            ProcessStartInfo si = new ProcessStartInfo(path, args);
            // The shell resolves file associations and can show the UAC prompt for targets that
            // require it.
            si.UseShellExecute = true;
            si.WorkingDirectory = workingDirectory;
            Process.Start(si);
        }

        // Runs the target as the medium-integrity (user) token by borrowing the shell's.
        private static bool TryStartUnelevated(string path, string args, string workingDirectory, out int win32Error)
        {
            // Negative codes come from this method, not Windows: -1 no shell window, -2 no owner
            // process id, -3 an exception; positive values are Win32 errors.
            win32Error = 0;
            // Handles start at zero so the finally block closes only those actually opened.
            IntPtr shellProcess = IntPtr.Zero;
            IntPtr shellToken = IntPtr.Zero;
            IntPtr userToken = IntPtr.Zero;
            try
            {
                IntPtr shellWindow = GetShellWindow();
                if (shellWindow == IntPtr.Zero) { win32Error = -1; return false; }

                uint shellPid;
                // The owning process id comes back through the out parameter; the return value, a
                // thread id, is not needed.
                GetWindowThreadProcessId(shellWindow, out shellPid);
                if (shellPid == 0) { win32Error = -2; return false; }

                // Query access is enough to open the process token.
                shellProcess = OpenProcess(PROCESS_QUERY_INFORMATION, false, shellPid);
                if (shellProcess == IntPtr.Zero) { win32Error = Marshal.GetLastWin32Error(); return false; }

                // Only duplicate access is asked for on the original; the rights needed to launch
                // are requested on the copy.
                if (!OpenProcessToken(shellProcess, TOKEN_DUPLICATE, out shellToken))
                {
                    win32Error = Marshal.GetLastWin32Error(); return false;
                }

                // The copy gets assign-primary, duplicate and query, which CreateProcessWithTokenW
                // needs on its token, plus adjust-default and adjust-sessionid.
                if (!DuplicateTokenEx(shellToken,
                        TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_QUERY | TOKEN_ADJUST_DEFAULT | TOKEN_ADJUST_SESSIONID,
                        IntPtr.Zero, SecurityImpersonation, TokenPrimary, out userToken))
                {
                    win32Error = Marshal.GetLastWin32Error(); return false;
                }

                StartupInfo si = new StartupInfo();
                // The size field must hold the marshalled size of the struct.
                si.Size = Marshal.SizeOf(typeof(StartupInfo));

                // The path is quoted so spaces don't split it, e.g. C:\My Tools\a.exe with args -x
                // becomes "C:\My Tools\a.exe" -x; a StringBuilder is used because the native call
                // may write into the command-line buffer.
                StringBuilder cmd = new StringBuilder("\"" + path + "\"" + (args.Length > 0 ? " " + args : string.Empty));
                ProcessInformation pi;
                if (!CreateProcessWithTokenW(userToken, 0, path, cmd, 0, IntPtr.Zero, workingDirectory, ref si, out pi))
                {
                    win32Error = Marshal.GetLastWin32Error();
                    return false;
                }

                // The child is not waited on or tracked, so both handles are closed at once; the
                // process keeps running.
                CloseHandle(pi.ThreadHandle);
                CloseHandle(pi.ProcessHandle);
                return true;
            }
            catch
            {
                win32Error = -3;
                return false;
            }
            finally
            {
                // The tokens and the shell process handle are closed on every path, success or
                // failure, in reverse order of opening.
                if (userToken != IntPtr.Zero) CloseHandle(userToken);
                if (shellToken != IntPtr.Zero) CloseHandle(shellToken);
                if (shellProcess != IntPtr.Zero) CloseHandle(shellProcess);
            }
        }
    }
}
