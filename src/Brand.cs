/*
 * Holds fixed display strings and renames the game's own window. If no handle is cached,
 * ApplyWindowTitle enumerates top-level windows and keeps the first one owned by this process
 * whose class is UnityWndClass. It then sets that window's caption from WindowTitle. The handle is
 * kept in a static field, so later calls skip the search, and a search that finds nothing is
 * repeated on the next call.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace Aldemex
{
    public static class Brand
    {
        public const string Name = "Lumaheart";
        public const string Title = "LUMAHEART";
        public const string Studio = "TALROVIA Studio";

        public static string WindowTitle => "Lumaheart Demo";

        // Enumerated rather than FindWindow: the game window is found by its
        // process and its Unity window class.
        private delegate bool EnumProc(IntPtr hwnd, IntPtr lParam);
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc cb, IntPtr lParam);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hwnd, StringBuilder s, int max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetWindowText(IntPtr hwnd, string text);
        private static IntPtr window;

        public static void ApplyWindowTitle()
        {
            try
            {
                if (window == IntPtr.Zero)
                {
                    uint me = (uint)Process.GetCurrentProcess().Id;
                    // The callback returns true to keep enumerating and false to stop at the first
                    // match.
                    EnumWindows((h, _) => { GetWindowThreadProcessId(h, out uint d);
                        if (d != me) return true;
                        var c = new StringBuilder(64); GetClassName(h, c, 64);
                        if (c.ToString() != "UnityWndClass") return true;
                        window = h; return false; }, IntPtr.Zero);
                }
                if (window != IntPtr.Zero) SetWindowText(window, WindowTitle);
            }
            catch (Exception exception)
            {
                // Any failure, including user32.dll failing to load, ends here as a logged warning
                // and is not passed on to the caller.
                Debug.LogWarning("[LB] Window title: " + exception.Message);
            }
        }
    }
}
