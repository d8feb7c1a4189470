/*
 * Holds only a static logger and a static lock object, with an empty parameterless constructor and
 * no other members.
 */
namespace ArcEngine.ArcCaches
{
    #region Directives and Namespace

    using System.Reflection;
    using log4net;

    #endregion

    public sealed class WsPcxxCache
    {
        #region Locals

        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly object _locker = new object();

        #endregion

        #region Constructors

        public WsPcxxCache()
        {
        }

        #endregion
    }
}
