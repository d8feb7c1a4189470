/*
 * Loads cluster records from DxCluster.dat under the setup data root into a dictionary keyed by
 * call, and answers lookups by exact call or by call prefix. Init builds a fresh dictionary and
 * swaps it in only when every record parses; if any step fails, the previous dictionary is put
 * back. DxClusterInfo turns one comma-separated line into a record. One static lock guards loads
 * and reads, so a lookup never sees a half-built dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ArcShared.ArcUtils;
using log4net;
using System.Reflection;
#pragma warning disable CS8602, CS8604

namespace ArcEngine.ArcCaches;

public sealed class DxClusterListCache
{
    private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// Static, so every instance of the cache shares this one lock.
    /// </summary>
    private static readonly object _locker = new();
    /// <summary>
    /// Counts every line read in the last load, blank and comment lines included, and is reset at
    /// the start of each load.
    /// </summary>
    private int _lineCnt;
    private Dictionary<string, DxClusterInfo> _clusterInfo;

    public DxClusterListCache()
    {
        _clusterInfo = new Dictionary<string, DxClusterInfo>();
        // If the file is missing or malformed, the cache keeps the empty dictionary set on the
        // line above.
        Init();
    }

    public bool Init()
    {
        lock (_locker)
        {
            // Kept so that a failed reload can restore the last good dictionary instead of leaving
            // a partial one.
            var previous = _clusterInfo;
            try
            {
                _lineCnt = 0;
                var pt = new PrecisionTimer();
                pt.Start();
                _clusterInfo = new Dictionary<string, DxClusterInfo>();
                using var fs =
                    new FileStream(Path.Combine(ServerDataRuntime.SetupDataRoot, "DxCluster.dat"), FileMode.Open,
                        FileAccess.Read);
                var sr = new StreamReader(fs);
                var line = sr.ReadLine();
                while (line != null)
                {
                    _lineCnt++;
                    if (line.Length > 0 && !line.StartsWith("#"))
                    {
                        var info = DxClusterInfo.GetDxClusterInfo(line);
                        // A line that does not have exactly four comma-separated fields yields a
                        // record with no call, so it aborts the whole load instead of being
                        // dropped.
                        if (info == null || string.IsNullOrEmpty(info.Call))
                            throw new InvalidDataException("Malformed cluster directory record.");
                        // Later lines with the same call overwrite earlier ones, and the VERSION
                        // record is not stored as a cluster.
                        if (info.Call != "VERSION")
                            _clusterInfo[info.Call] = info;
                    }

                    line = sr.ReadLine();
                }

                pt.Stop();
                _log.Info($"{pt}DxClusterList cache {_clusterInfo.Count} clusters loaded.");
                return true;
            }
            catch (Exception ex)
            {
                _clusterInfo = previous;
                _log.Warn("Cluster directory reload rejected; previous snapshot retained.", ex);
                return false;
            }
        }
    }

    internal DxClusterInfo GetDxCluster(string call)
    {
        lock (_locker)
        {
            // Only the lookup key is upper-cased, and stored keys keep the case found in the file,
            // so a match needs the call to be upper case in the file. A null call becomes the
            // empty key.
            var key = call == null ? string.Empty : call.ToUpperInvariant();
            return _clusterInfo.ContainsKey(key) ? _clusterInfo[key] : null;
        }
    }

    internal List<DxClusterInfo> GetDxClustersByPrefix(string prefix)
    {
        // Example: " ab1 " becomes "AB1". An empty or null prefix matches every record.
        var requested = prefix == null ? string.Empty : prefix.Trim().ToUpperInvariant();
        var matches = new List<DxClusterInfo>();
        lock (_locker)
        {
            foreach (var cluster in _clusterInfo.Values)
            {
                if (cluster.Call.StartsWith(requested, StringComparison.OrdinalIgnoreCase))
                    matches.Add(cluster);
            }
        }
        // The list is local to this call, so it is sorted outside the lock.
        matches.Sort((left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.Call, right.Call));
        return matches;
    }
}

public class DxClusterInfo
{
    private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    internal string Call { get; set; }
    internal string Url { get; set; } 
    internal string Port { get; set; }
    internal string Type { get; set; }

    public static DxClusterInfo GetDxClusterInfo(string line)
    {
        try
        {
            if (line.Length > 0)
            {
                // Quotes are stripped before splitting, so "AB1CD","host","1234","t" gives four
                // fields: call, Url, port and type.
                line = line.Replace("\"", string.Empty);
                var info = new DxClusterInfo();
                var items = line.Split(new[] { ',' });
                if (items.Length == 4)
                {
                    info.Call = items[0];
                    info.Url = items[1];
                    info.Port = items[2];
                    info.Type = items[3];
                }
                return info;
            }
        }
        catch (Exception ex)
        {
            _log.Warn("Error parsing DxClusterList data - " + line + " - " + ex);
        }
        return null;
    }
}
