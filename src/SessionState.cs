using System;
using System.IO;
using System.Text;

namespace Dropwall
{
    // Records the session state (value + timestamp) in a small file stored in
    // ProgramData, so the next instance can read it on startup.
    public static class SessionState
    {
        public const string Running = "running";
        public const string UserExit = "user-exit";
        public const string Restart = "restart";
        public const string Shutdown = "shutdown";
        public const string Other = "other";

        private static string FilePath
        {
            get
            {
                return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dropwall"), "state.txt");
            }
        }

        // Returns the recorded state, or empty when the file is missing or unreadable.
        public static string Read()
        {
            try
            {
                if (!File.Exists(FilePath)) return string.Empty;
                string text = File.ReadAllText(FilePath, Encoding.UTF8).Trim();
                int space = text.IndexOf(' ');
                return (space > 0 ? text.Substring(0, space) : text).ToLowerInvariant();
            }
            catch
            {
                return string.Empty;
            }
        }

        public static void Write(string state)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, state + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), new UTF8Encoding(false));
            }
            catch
            {
            }
        }
    }
}
