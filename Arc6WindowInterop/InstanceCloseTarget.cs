/*
 * Tags a main window with a named window property so another process can find it by process id and
 * ask it to close. Mark sets the property to 1, and Unmark removes it. Find walks top-level
 * windows with EnumWindows and returns the first one owned by the given process that carries the
 * mark, or IntPtr.Zero if none does. RequestClose checks the owner and mark again, requires the
 * window to be enabled, and posts WM_CLOSE (0x0010), so it returns without waiting for the window
 * to handle it.
 */
using System;
using System.Runtime.InteropServices;

namespace Arc6WindowInterop
{
    internal static class InstanceCloseTarget
    {
        private const string Marker = "ARCluster.MainWindow.CloseTarget.v1";
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetProp(IntPtr window, string name, IntPtr value);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetProp(IntPtr window, string name);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr RemoveProp(IntPtr window, string name);
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowCallback callback, IntPtr state);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
        [DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr window);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
        private delegate bool EnumWindowCallback(IntPtr window, IntPtr state);
        internal static bool Mark(IntPtr window) { return SetProp(window, Marker, new IntPtr(1)); }
        internal static void Unmark(IntPtr window) { RemoveProp(window, Marker); }
        internal static IntPtr Find(int processId)
        {
            IntPtr found = IntPtr.Zero;
            EnumWindows(delegate(IntPtr window, IntPtr state) {
                uint owner; GetWindowThreadProcessId(window, out owner);
                // Returning true continues enumeration; returning false stops at the first match.
                // A property holding any value other than 1 does not count as the mark.
                if ((int)owner != processId || GetProp(window, Marker) != new IntPtr(1)) return true;
                found = window; return false;
            }, IntPtr.Zero);
            return found;
        }
        internal static bool RequestClose(IntPtr window, int processId)
        {
            uint owner; GetWindowThreadProcessId(window, out owner);
            // Short-circuit order means a disabled window, or one not owned or not marked, gets no
            // message and the result is false.
            return (int)owner == processId && GetProp(window, Marker) == new IntPtr(1) &&
                   IsWindowEnabled(window) && PostMessage(window, 0x0010, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
