/*
 * Keeps the IP addresses and CIDR ranges that are locked out and answers whether an address
 * matches. Rules come from IpLockout.dat and MyIpLockout.dat under the setup data root. Each load
 * reads the rules into a new list and parses the joined list into an IpNetworkList. Only after
 * that does it replace both fields, so a failed load keeps the previous rules. A static lock
 * orders loads against matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ArcEngine.ArcObjs;
using ArcShared.ArcUtils;
using log4net;
using System.Reflection;

namespace ArcEngine.ArcCaches;

public sealed class IpLockoutCache
{
    private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private static readonly object _locker = new();
    private List<string> rules = new();
    /// <summary>
    /// Starts as an empty list so that matching works before any file has loaded.
    /// </summary>
    private IpNetworkList networks = IpNetworkList.Parse("");
    
    public IpLockoutCache()
    {
        Init();
    }

    public bool Init()
    {
        lock (_locker)
        {
            try
            {
                var updatedRules = new List<string>();
                ReadRules(Path.Combine(ServerDataRuntime.SetupDataRoot, "IpLockout.dat"), "IpLockout.dat", updatedRules);
                ReadRules(Path.Combine(ServerDataRuntime.SetupDataRoot, "MyIpLockout.dat"), "MyIpLockout.dat", updatedRules);
                // Rules from the second file follow those from the first, and the 4096 cap counts
                // both files together.
                var updated = IpNetworkList.Parse(string.Join("\n", updatedRules));
                rules = updatedRules;
                networks = updated;
                return true;
            }
            catch (Exception ex)
            {
                _log.Error("IP lockout reload failed; previous rules retained.", ex);
                return false;
            }
        }
    }

    public void LoadConfigFile(string filePath, string fileName)
    {
        lock (_locker)
        {
            try
            {
                // Starts from a copy of the current rules, so this file's rules are added to them
                // and the live list stays untouched until parsing succeeds.
                var updatedRules = new List<string>(rules);
                ReadRules(filePath, fileName, updatedRules);
                var updated = IpNetworkList.Parse(string.Join("\n", updatedRules));
                rules = updatedRules;
                networks = updated;
            }
            catch (Exception ex)
            {
                _log.Error("IP lockout load failed; previous rules retained.", ex);
            }
        }
    }

    private static void ReadRules(string path, string name, List<string> destination)
    {
        // A missing file adds nothing and is not an error.
        if (!File.Exists(path)) return;
        if (new FileInfo(path).Length > 1024 * 1024)
            throw new InvalidDataException("IP lockout file exceeds 1 MiB: " + name);
        var line = 0;
        var skipped = 0;
        var startCount = destination.Count;
        using var reader = new StreamReader(path);
        string input;
        while ((input = reader.ReadLine()) != null)
        {
            line++;
            try
            {
                // Each line is normalised by parsing it on its own. A blank result is skipped, and
                // an ArgumentException marks the line invalid.
                var parsed = IpNetworkList.Parse(input).Text;
                if (parsed.Length == 0) continue;
                destination.Add(parsed);
                // The cap applies to the destination's total, including rules from files read
                // earlier in the same load. InvalidDataException is not an ArgumentException, so
                // it escapes the catch below and fails the load.
                if (destination.Count > 4096)
                    throw new InvalidDataException("IP lockout lists exceed 4096 records.");
            }
            catch (ArgumentException)
            {
                skipped++;
                if (skipped <= 10)
                    _log.WarnFormat(
                        "Skipped invalid IP lockout entry: file={0}, line={1}; expected an IPv4/IPv6 address or CIDR range.",
                        name, line);
            }
        }
        // Example: a file with three invalid lines and no valid ones throws, but one valid line
        // among them lets the load go on.
        if (skipped > 0 && destination.Count == startCount)
            throw new InvalidDataException("IP lockout file has invalid entries and no valid rules: " + name);
        if (skipped > 10)
            _log.WarnFormat("IP lockout file {0} had {1} invalid entries; individual warnings limited to ten.", name, skipped);
        _log.InfoFormat("IP lockout cache loaded: file={0}, total-records={1}, skipped={2}.", name, destination.Count, skipped);
    }

    internal string MatchIpLockout(string ip)
    {
        lock (_locker)
        {
            return networks.Match(ip);
        }
    }

    internal bool IsIpLockout(string ip) { return MatchIpLockout(ip) != null; }
}
