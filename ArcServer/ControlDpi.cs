using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ArcServer
{
    /// <summary>
    /// Control.DeviceDpi, which Mono's Windows Forms lacks: off Windows the horizontal DPI of the
    /// control's Graphics stands in. The Windows call sits in its own method so Mono never
    /// compiles a reference to the missing member.
    /// </summary>
    internal static class ControlDpi
    {
        internal static int Of(Control control)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                using (var graphics = control.CreateGraphics())
                    return (int)Math.Round(graphics.DpiX);
            }
            return Windows(control);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Windows(Control control)
        {
            return control.DeviceDpi;
        }
    }
}
