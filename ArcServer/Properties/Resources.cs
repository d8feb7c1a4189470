/*
 * Draws the two 16 by 16 health icons in code and wraps each bitmap in an in-memory .ico stream so
 * that it can become an Icon. Draw paints the disc and the white mark, and IconBytes lays the
 * pixels out in icon file form. The two Lazy fields build each icon on first use and hand back the
 * same instance afterwards.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace ArcServer.Properties
{
    /// <summary>
    /// The program's icons, drawn in code: a green disc with a tick for a healthy node and a red
    /// disc with a cross for a failing one. Each is built once as a 32-bit icon image.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Lazy uses its thread-safe default here, so concurrent first reads still build only one
        /// icon.
        /// </summary>
        private static readonly Lazy<Icon> healthOk = new Lazy<Icon>(() => Draw(Color.FromArgb(46, 160, 67), true));
        private static readonly Lazy<Icon> healthBad = new Lazy<Icon>(() => Draw(Color.FromArgb(207, 34, 46), false));

        internal static Icon HealthOk
        {
            get { return healthOk.Value; }
        }

        internal static Icon HealthBad
        {
            get { return healthBad.Value; }
        }

        private static Icon Draw(Color fill, bool tick)
        {
            const int size = 16;
            using (var bitmap = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    graphics.Clear(Color.Transparent);
                    using (var brush = new SolidBrush(fill))
                        graphics.FillEllipse(brush, 0.5f, 0.5f, size - 1.5f, size - 1.5f);
                    using (var pen = new Pen(Color.White, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        if (tick)
                            graphics.DrawLines(pen, new[] { new PointF(4f, 8.5f), new PointF(7f, 11.5f), new PointF(12f, 5f) });
                        else
                        {
                            graphics.DrawLine(pen, 5f, 5f, 11f, 11f);
                            graphics.DrawLine(pen, 11f, 5f, 5f, 11f);
                        }
                    }
                }
                return new Icon(new MemoryStream(IconBytes(bitmap)));
            }
        }

        /// <summary>
        /// One-image .ico file: directory, entry, 32-bit bottom-up DIB (height doubled for the
        /// mask) and an all-zero AND mask, as both Windows and Mono read it.
        /// </summary>
        private static byte[] IconBytes(Bitmap bitmap)
        {
            int width = bitmap.Width, height = bitmap.Height;
            // Mask rows are 1 bit per pixel, padded to 4 bytes: for width 16, (16+31)/32*4 gives 4
            // bytes per row.
            int maskStride = ((width + 31) / 32) * 4;
            // A 40-byte header plus the pixels plus the mask, which for 16 by 16 is 40 + 1024 + 64
            // = 1128 bytes.
            int imageBytes = 40 + width * height * 4 + maskStride * height;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                // The header is reserved 0, type 1 for icon and one image. The 16-byte directory
                // entry follows, and its last field points past both to offset 22.
                writer.Write((short)0); writer.Write((short)1); writer.Write((short)1);
                writer.Write((byte)width); writer.Write((byte)height); writer.Write((byte)0); writer.Write((byte)0);
                writer.Write((short)1); writer.Write((short)32); writer.Write(imageBytes); writer.Write(6 + 16);
                // BITMAPINFOHEADER, with the height doubled because the image is followed by an
                // AND mask of the same height.
                writer.Write(40); writer.Write(width); writer.Write(height * 2); writer.Write((short)1); writer.Write((short)32);
                writer.Write(0); writer.Write(width * height * 4); writer.Write(0); writer.Write(0); writer.Write(0); writer.Write(0);
                // Rows go bottom-up in blue, green, red, alpha order, as a bottom-up DIB expects.
                for (int y = height - 1; y >= 0; y--)
                    for (int x = 0; x < width; x++)
                    {
                        var pixel = bitmap.GetPixel(x, y);
                        writer.Write(pixel.B); writer.Write(pixel.G); writer.Write(pixel.R); writer.Write(pixel.A);
                    }
                // An all-zero mask leaves transparency to the alpha channel.
                writer.Write(new byte[maskStride * height]);
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
