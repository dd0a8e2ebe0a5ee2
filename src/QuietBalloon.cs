/*
 * Shows a balloon on an existing NotifyIcon by sending the shell notification data itself, with
 * the no-sound flag added to the chosen icon kind. It reads the NotifyIcon's private id and hidden
 * window through reflection, so it depends on those WinForms field names. When a field is missing,
 * the window has no handle or anything throws, it returns false and shows nothing.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Dropwall
{
    // Shows the NotifyIcon balloon without a sound: the balloon is sent as a NIM_MODIFY
    // with NIIF_NOSOUND through the owning NotifyIcon's hidden window, which keeps the
    // same visual balloon while staying silent.
    public static class QuietBalloon
    {
        /// <summary>
        /// Shell notification constants; NIIF_NOSOUND is OR-ed onto whichever icon value is chosen.
        /// </summary>
        private const int NIM_MODIFY = 0x00000001;
        private const int NIF_INFO = 0x00000010;
        private const int NIIF_NONE = 0x00000000;
        private const int NIIF_INFO = 0x00000001;
        private const int NIIF_WARNING = 0x00000002;
        private const int NIIF_ERROR = 0x00000003;
        private const int NIIF_NOSOUND = 0x00000010;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Shell_NotifyIcon(int message, ref NotifyIconData data);

        public static bool Show(NotifyIcon icon, string title, string text, ToolTipIcon kind)
        {
            try
            {
                Type t = typeof(NotifyIcon);
                // The shell identifies an icon by its window handle and id, both private in
                // NotifyIcon.
                FieldInfo idField = t.GetField("id", BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo winField = t.GetField("window", BindingFlags.Instance | BindingFlags.NonPublic);
                if (idField == null || winField == null)
                    return false;

                NativeWindow window = winField.GetValue(icon) as NativeWindow;
                // Without a handle there is no icon the shell could match.
                if (window == null || window.Handle == IntPtr.Zero)
                    return false;

                NotifyIconData data = new NotifyIconData();
                // The size field tells the shell which layout it receives; this struct ends after
                // InfoFlags.
                data.Size = Marshal.SizeOf(typeof(NotifyIconData));
                data.WindowHandle = window.Handle;
                data.IconId = (int)idField.GetValue(icon);
                // Only NIF_INFO is set, so icon, tip and callback stay unchanged and only balloon
                // fields are read.
                data.Flags = NIF_INFO;
                // Cut one short of the fixed buffers to leave room for the terminating null: 63 of
                // 64 title characters, 255 of 256 text characters.
                data.InfoTitle = Trim(title, 63);
                data.Info = Trim(text, 255);
                // Balloon timeout in milliseconds.
                data.Timeout = 8000;

                int infoFlags;
                switch (kind)
                {
                    case ToolTipIcon.Error: infoFlags = NIIF_ERROR; break;
                    case ToolTipIcon.Warning: infoFlags = NIIF_WARNING; break;
                    case ToolTipIcon.Info: infoFlags = NIIF_INFO; break;
                    default: infoFlags = NIIF_NONE; break;
                }
                // e.g. Warning gives 0x02 | 0x10 = 0x12.
                data.InfoFlags = infoFlags | NIIF_NOSOUND;

                // Returns the shell's success flag.
                return Shell_NotifyIcon(NIM_MODIFY, ref data);
            }
            catch
            {
                return false;
            }
        }

        private static string Trim(string text, int max)
        {
            text = text ?? string.Empty;
            // Null becomes empty; longer text is cut, e.g. a 300-character text keeps its first
            // 255.
            return text.Length <= max ? text : text.Substring(0, max);
        }

        /// <summary>
        /// Field order must match the native layout; each ByValTStr is an inline fixed-size
        /// character buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NotifyIconData
        {
            public int Size;
            public IntPtr WindowHandle;
            public int IconId;
            public int Flags;
            public int CallbackMessage;
            public IntPtr IconHandle;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string Tip;
            public int State;
            public int StateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Info;
            public int Timeout;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string InfoTitle;
            public int InfoFlags;
        }
    }
}
