using System;
using System.Reflection;

namespace ArcShared.ArcUtils
{
    /// <summary>
    /// Version texts of the running program, read from the entry assembly (the library's own when
    /// there is none, e.g. under a test host).
    /// </summary>
    public static class UtilsVersion
    {
        private static Version Current
        {
            get
            {
                var assembly = Assembly.GetEntryAssembly() ?? typeof(UtilsVersion).Assembly;
                return assembly.GetName().Version ?? new Version(0, 0, 0, 0);
            }
        }

        /// <summary>All four parts, e.g. "6.0.1234.5"; PC18 and PC92 carry it.</summary>
        public static string LongVersion
        {
            get { return Current.ToString(4); }
        }

        /// <summary>Major, minor and build, e.g. "6.0.1234".</summary>
        public static string ShortVersion
        {
            get { return Current.ToString(3); }
        }

        /// <summary>Major and minor, e.g. "6.0".</summary>
        public static string VeryShortVersion
        {
            get { return Current.ToString(2); }
        }

        /// <summary>The long version with the process width, e.g. "6.0.1234.5 (64-bit)".</summary>
        public static string LongVersionAndBits
        {
            get { return LongVersion + (Environment.Is64BitProcess ? " (64-bit)" : " (32-bit)"); }
        }
    }
}
