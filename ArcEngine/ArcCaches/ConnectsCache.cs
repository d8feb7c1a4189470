using System.Reflection;
using log4net;

namespace ArcEngine.ArcCaches;

/// <summary>
/// Cache slot for SHOW/CONNECTS; the command lists the live connections of the node itself, so
/// nothing is held here.
/// </summary>
public sealed class ConnectsCache
{
    private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    public ConnectsCache()
    {
        _log.Info("Connects Cache Loaded");
    }
}
