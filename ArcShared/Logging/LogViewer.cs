using System;
using System.Windows.Forms;

namespace ArcShared.Logging
{
    /// <summary>
    /// Opens the log viewer window over the server's log files in the log folder. One window
    /// is kept; asking again brings it forward with the new choices.
    /// </summary>
    public static class LogViewer
    {
        private static LogViewerWindow _window;

        /// <param name="owner">Window that owns the viewer; may be null.</param>
        /// <param name="logFileName">Application log file name in the log folder, e.g. "ArcServer.log".</param>
        /// <param name="includeRolledFiles">Also read the rolled-over copies (name.1, name.2, ...).</param>
        /// <param name="source">"Application", "Protocol" (ProtocolTraffic.log) or "Combined" (both, in time order).</param>
        /// <param name="status">Gives a status line for the window's footer; may be null.</param>
        /// <param name="nodeCall">Node call, shown in the title.</param>
        /// <param name="version">Program version, shown in the title.</param>
        /// <param name="filter">Text an entry must contain; null shows all.</param>
        /// <param name="minimumLevel">Lowest level shown (DEBUG, INFO, WARN, ERROR, FATAL); null shows all.</param>
        public static void ShowWindow(IWin32Window owner, string logFileName, bool includeRolledFiles, string source,
            Func<string> status, string nodeCall, string version, string filter = null, string minimumLevel = null)
        {
            if (_window == null || _window.IsDisposed)
            {
                _window = new LogViewerWindow(logFileName, includeRolledFiles, status, nodeCall, version);
                _window.Choose(source, filter, minimumLevel);
                if (owner != null) _window.Show(owner);
                else _window.Show();
                return;
            }
            _window.Choose(source, filter, minimumLevel);
            if (_window.WindowState == FormWindowState.Minimized) _window.WindowState = FormWindowState.Normal;
            _window.Activate();
        }
    }
}
