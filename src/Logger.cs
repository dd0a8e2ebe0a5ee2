/*
 * Appends timestamped, level-tagged lines to a log file and forwards each finished line to OnLog
 * subscribers. The file sits in a program folder under the common application data directory, or
 * in the application's base directory if that folder can't be created. The constructor rotates an
 * existing file over 5 MB to a suffixed copy. File and handler errors are swallowed.
 */
using System;
using System.IO;

namespace Dropwall
{
    public class Logger
    {
        private readonly string logPath;
        private readonly object syncRoot = new object();

        public Logger()
        {
            this.logPath = GetLogPath();

            try
            {
                FileInfo fileInfo = new FileInfo(this.logPath);
                // 5 * 1024 * 1024 is 5,242,880 bytes; the check runs only at construction, so a
                // long-lived instance can grow past it.
                if (fileInfo.Exists && fileInfo.Length > 5 * 1024 * 1024)
                {
                    string path = this.logPath + App.Localization.StringCache.OldLogSuffix();
                    // File.Move fails if the target exists, so the earlier rotated copy is deleted
                    // and only one old copy is kept.
                    if (File.Exists(path))
                        File.Delete(path);
                    File.Move(this.logPath, path);
                }
            }
            catch
            {
            }
        }

        private static string GetLogPath()
        {
            try
            {
                string path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    App.Localization.StringCache.ProgramName());
                Directory.CreateDirectory(path);
                return Path.Combine(path, App.Localization.StringCache.LogFileName());
            }
            catch
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, App.Localization.StringCache.LogFileName());
            }
        }

        public event Action<string> OnLog;

        public void Info(string message)
        {
            this.Write(App.Localization.StringCache.InfoLevel(), message);
        }

        public void Warn(string message)
        {
            this.Write(App.Localization.StringCache.WarnLevel(), message);
        }

        public void Error(string message)
        {
            this.Write(App.Localization.StringCache.ErrorLevel(), message);
        }

        private void Write(string level, string message)
        {
            string logLine = string.Concat(new string[]
            {
                App.Localization.StringCache.LogLineStart(),
                DateTime.Now.ToString(App.Localization.StringCache.LogTimeFormat()),
                App.Localization.StringCache.LogTimeEnd(),
                level,
                App.Localization.StringCache.Separator(),
                message
            });

            // The lock keeps concurrent appends through this instance from interleaving within the
            // file.
            lock (this.syncRoot)
            {
                try
                {
                    File.AppendAllText(this.logPath, logLine + Environment.NewLine);
                }
                catch
                {
                }
            }

            // Copying the delegate first means a handler removed after the null check cannot cause
            // a null call; handlers run outside the lock.
            Action<string> onLog = this.OnLog;
            if (onLog != null)
            {
                try
                {
                    onLog(logLine);
                }
                catch
                {
                }
            }
        }
    }
}
