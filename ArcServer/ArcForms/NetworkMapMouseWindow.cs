using System;
using System.Windows.Forms;

namespace ArcServer.ArcForms
{
    /// <summary>
    /// Subclasses the map's window to see left-button messages before the control handles them. The
    /// message codes are the Win32 left-button down (0x0201), up (0x0202) and double-click
    /// (0x0203).
    /// </summary>
    internal sealed class NetworkMapMouseWindow : NativeWindow, IDisposable
    {
        private readonly Action<int> begin;
        private readonly Action end;

        internal NetworkMapMouseWindow(Action<int> beforeDown, Action afterUp)
        {
            begin = beforeDown;
            end = afterUp;
        }

        /// <summary>Runs the press callback for a press seen by other means than a window message.</summary>
        internal void BeforeDown(int clicks)
        {
            begin(clicks);
        }

        /// <summary>Runs the release callback for a release seen by other means than a window message.</summary>
        internal void AfterUp()
        {
            end();
        }

        protected override void WndProc(ref Message message)
        {
            // begin runs before default processing, with 2 for a double-click and 1 for a press.
            if (message.Msg == 0x0201 || message.Msg == 0x0203)
                begin(message.Msg == 0x0203 ? 2 : 1);
            base.WndProc(ref message);
            // end runs only after the control has processed button-up.
            if (message.Msg == 0x0202)
                end();
        }

        /// <summary>
        /// Releases the subclass only if it is still attached; calling Dispose twice does nothing.
        /// </summary>
        public void Dispose()
        {
            if (Handle != IntPtr.Zero) ReleaseHandle();
        }
    }
}
