using System;
using System.Drawing;
using System.Windows.Forms;

namespace ArcShared.Forms
{
    /// <summary>
    /// The one desktop font of the program's windows: Segoe UI 9 pt where installed, otherwise
    /// the system dialog font family.
    /// </summary>
    public static class DesktopTypography
    {
        public const float PointSize = 9f;

        private static readonly Lazy<Font> RegularFont = new Lazy<Font>(() => CreateFont(FontStyle.Regular));

        /// <summary>Shared regular font; don't dispose it.</summary>
        public static Font Regular
        {
            get { return RegularFont.Value; }
        }

        /// <summary>A new font of the desktop family and size; the caller owns it.</summary>
        public static Font CreateFont(FontStyle style)
        {
            return new Font(Family(), PointSize, style, GraphicsUnit.Point);
        }

        /// <summary>
        /// Gives the window the regular font. Controls that had a font of their own keep its size
        /// and style in the desktop family; the rest follow the window.
        /// </summary>
        public static void Apply(Control root)
        {
            if (root == null) return;
            Restyle(root);
            root.Font = Regular;
        }

        private static void Restyle(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                if (!child.Font.Equals(parent.Font))
                    child.Font = new Font(Regular.FontFamily, child.Font.SizeInPoints, child.Font.Style, GraphicsUnit.Point);
                Restyle(child);
            }
        }

        private static FontFamily Family()
        {
            try
            {
                var family = new FontFamily("Segoe UI");
                if (string.Equals(family.Name, "Segoe UI", StringComparison.OrdinalIgnoreCase)) return family;
            }
            catch (ArgumentException)
            {
            }
            var dialog = SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont;
            return dialog != null ? dialog.FontFamily : FontFamily.GenericSansSerif;
        }
    }
}
