using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace RevivalLauncher
{
    /// <summary>The place name on a game's window: 2007 doesn't title its own.</summary>
    internal static class GameWindowTitle
    {
        const int MaxLength = 100;
        const int WM_SETICON = 0x80, ICON_SMALL = 0, ICON_BIG = 1;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool SetWindowText(IntPtr window, string text);

        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The name as one line of at most 100 characters, control characters taken out and runs of
        /// spaces made one; null when nothing is left.
        /// </summary>
        public static string? Clean(string? name)
        {
            if (name is null) return null;
            string text = string.Join(" ", new string(name.Select(c => char.IsControl(c) ? ' ' : c).ToArray())
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            // A cut never splits a surrogate pair.
            if (text.Length > MaxLength)
                text = text.Substring(0, char.IsHighSurrogate(text[MaxLength - 1]) ? MaxLength - 1 : MaxLength).TrimEnd();
            return text.Length == 0 ? null : text;
        }

        /// <summary>
        /// Waits on a background thread for the game's window, then gives it the title (when there is
        /// one) and the icon. Gives up after a minute or when the game exits first.
        /// </summary>
        public static void Watch(Process game, string? title, string iconPath)
        {
            new Thread(() =>
            {
                try
                {
                    for (int i = 0; i < 240 && !game.HasExited; i++)
                    {
                        game.Refresh();
                        IntPtr window = game.MainWindowHandle;
                        if (window == IntPtr.Zero) { Thread.Sleep(250); continue; }
                        if (title is not null) SetWindowText(window, title);
                        // The icon stays loaded for the window's life.
                        if (File.Exists(iconPath))
                        {
                            Icon icon = new Icon(iconPath);
                            SendMessage(window, WM_SETICON, (IntPtr)ICON_SMALL, icon.Handle);
                            SendMessage(window, WM_SETICON, (IntPtr)ICON_BIG, icon.Handle);
                        }
                        return;
                    }
                }
                catch (Exception e) when (e is InvalidOperationException or ArgumentException or IOException) { }
            }) { IsBackground = true, Name = "Game window title" }.Start();
        }
    }
}
