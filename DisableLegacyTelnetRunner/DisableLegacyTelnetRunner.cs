/*
 * Command-line entry point that builds two paths under the staged directory's Cfg folder, passes
 * them to LegacyTelnetPolicy.DisableFile, and prints the returned count as a status line.
 */
using System;
using System.IO;
using ArcEngine.ArcServerConfig.Io;

internal static class DisableLegacyTelnetRunner
{
    private static int Main(string[] args)
    {
        try
        {
            // Any argument count other than one ends in the catch with exit code 1.
            if (args.Length != 1)
            {
                throw new ArgumentException("Staged runtime directory required.");
            }

            string cfg = Path.Combine(args[0], "Cfg", "ArcServerCfg.xml");
            string isolated = Path.Combine(args[0], "Cfg", "LegacyTelnetConnections.txt");
            int disabled = LegacyTelnetPolicy.DisableFile(cfg, isolated);
            Console.WriteLine("LEGACY_TELNET_DISABLED|count=" + disabled);
            // Guidance prints only when the count is above zero.
            if (disabled > 0)
            {
                Console.WriteLine("Telnet spot feeds are receive-only and deliver imported spots to local users only. Previously disabled entries require explicit sysop re-enablement. Configure RBN endpoints in RBN Feeds and use node protocols for peer links.");
            }
            return 0;
        }
        catch (Exception ex)
        {
            // Only the message goes to standard error, not the stack trace.
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
