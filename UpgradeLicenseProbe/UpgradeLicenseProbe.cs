/*
 * Finds a server identity for an upgrade, saves it to Cfg/ArcServerCfg.xml under the program's
 * base directory, and reports the outcome as one pipe-separated console line plus exit code 0 or
 * 1. Sources are tried in order: that config file, a path given as the sole argument, then a
 * bootstrap lookup.
 */
using System;
using System.IO;
using ArcEngine.ArcServerConfig;
using ArcShared.ArcUtils;

internal static class UpgradeLicenseProbe
{
    private static int Main(string[] args)
    {
        try
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string cfg = Path.Combine(baseDir, "Cfg", "ArcServerCfg.xml");
            ServerIdentity identity = ServerIdentityStore.Read(cfg);
            // The argument is read only when exactly one is passed.
            if (identity is null && args.Length == 1)
                identity = ServerIdentityStore.Read(args[0]);
            if (identity is null)
                identity = ServerIdentityBootstrap.Resolve(baseDir, Path.GetDirectoryName(cfg));
            if (identity is null)
                throw new InvalidDataException("Configure a server callsign before upgrading this installation, or provide a readable original installation for legacy identity import.");
            // The identity is written back even if it came from this same file.
            ServerIdentityStore.Write(cfg, identity);
            Console.WriteLine("UPGRADE_IDENTITY|PASS|call=" + identity.Call + "|stableId|optionalLegacyLicense|noServerStart");
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception from these steps becomes a FAIL line on stderr.
            Console.Error.WriteLine("UPGRADE_IDENTITY|FAIL|" + ex.Message);
            return 1;
        }
    }
}
