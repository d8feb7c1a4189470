using System.Reflection;

namespace ArcShared.ArcUtils
{
    public static class UtilsCopyright
    {
        /// <summary>
        /// The copyright notice of the entry assembly (the library's own when there is none).
        /// </summary>
        public static string Copyright
        {
            get
            {
                var assembly = Assembly.GetEntryAssembly() ?? typeof(UtilsCopyright).Assembly;
                var attribute = (AssemblyCopyrightAttribute)System.Attribute.GetCustomAttribute(
                    assembly, typeof(AssemblyCopyrightAttribute));
                // An entry assembly without the attribute still falls back to the library's own
                // notice.
                if (attribute == null)
                    attribute = (AssemblyCopyrightAttribute)System.Attribute.GetCustomAttribute(
                        typeof(UtilsCopyright).Assembly, typeof(AssemblyCopyrightAttribute));
                return attribute == null ? string.Empty : attribute.Copyright;
            }
        }
    }
}
