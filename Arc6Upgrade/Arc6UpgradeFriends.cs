using System.Runtime.CompilerServices;

/* ----------------
 * File: ARC6/Arc6Upgrade/Arc6UpgradeFriends.cs
 * Purpose: The shared Arc6Upgrade library keeps its catalog, process-control, update-origin,
 * update-cache and installer-text classes internal; these programs use them.
 * ---------------- */
[assembly: InternalsVisibleTo("ArcServer")]
[assembly: InternalsVisibleTo("UpgradeHeadless")]
[assembly: InternalsVisibleTo("InPlaceUpgradeWindow")]
[assembly: InternalsVisibleTo("CleanInstallHost")]
[assembly: InternalsVisibleTo("UpdateCacheWorker")]
[assembly: InternalsVisibleTo("InstanceMaintenance")]
[assembly: InternalsVisibleTo("ArcEngine.Tests")]
