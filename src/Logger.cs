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
                if (fileInfo.Exists && fileInfo.Length > 5 * 1024 * 1024)
                {
                    string path = this.logPath + App.Localization.StringCache.CachedText821();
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
                    App.Localization.StringCache.O());
                Directory.CreateDirectory(path);
                return Path.Combine(path, App.Localization.StringCache.CachedText822());
            }
            catch
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, App.Localization.StringCache.CachedText822());
            }
        }

        public event Action<string> OnLog;

        public void Info(string message)
        {
            this.Write(App.Localization.StringCache.CachedText823(), message);
        }

        public void Warn(string message)
        {
            this.Write(App.Localization.StringCache.CachedText824(), message);
        }

        public void Error(string message)
        {
            this.Write(App.Localization.StringCache.CachedText825(), message);
        }

        private void Write(string level, string message)
        {
            string logLine = string.Concat(new string[]
            {
                App.Localization.StringCache.I(),
                DateTime.Now.ToString(App.Localization.StringCache.CachedText826()),
                App.Localization.StringCache.CachedText827(),
                level,
                App.Localization.StringCache.i(),
                message
            });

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
