/*
 * Declares a P/Invoke binding to the shell32 SHChangeNotify function, through which callers tell
 * the Windows shell that items have changed.
 */
using System;
using System.Runtime.InteropServices;

namespace ArcShared.ArcUtils
{
    public static class UpgradeShellRefresh
    {
        [DllImport("shell32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern void SHChangeNotify(int eventId, uint flags, [MarshalAs(UnmanagedType.LPWStr)] string item, IntPtr unused);
    }
}
