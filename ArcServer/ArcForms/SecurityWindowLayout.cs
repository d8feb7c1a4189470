    /*
     * Fits a form onto the screen that holds it, shrinking its minimum size when needed and then
     * delegating the bounds calculation.
     */
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    namespace ArcServer.ArcForms
    {
        internal static class SecurityWindowLayout
        {
            internal static void Fit(Form window)
            {
                var workingArea = Screen.FromControl(window).WorkingArea;
                // Each minimum dimension is capped to the working area, for example a minimum
                // height of 439 on a 400-high area becomes 400.
                window.MinimumSize = new Size(
                    Math.Min(window.MinimumSize.Width, workingArea.Width),
                    Math.Min(window.MinimumSize.Height, workingArea.Height));
                window.Bounds = SetupWindowPreference.Fit(window.Bounds, workingArea, window.MinimumSize);
            }
        }
    }
