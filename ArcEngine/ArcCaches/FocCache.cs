/*
 * Loads member callsigns from FocMembers.dat in the setup data folder and answers exact membership
 * checks. The constructor loads the list once, and Init can be called again to reload it. The new
 * list replaces the old one only after the whole file has been read, so a failed reload keeps the
 * previous list, and a failed first load leaves it empty. One static lock guards both loading and
 * lookups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ArcShared.ArcUtils;
using log4net;

namespace ArcEngine.ArcCaches;

public sealed class FocCache
{
    public FocCache()
    {
        // Set up the member list
        _members = [];

        // Load the list
        Init();
    }

    public bool Init()
    {
        lock (_syncRoot)
        {
            try
            {
                PrecisionTimer pt = new();
                pt.Start();

                // Read the list of members from the file
                List<string> tmp = [];
                using (var freader = new FileStream(Path.Combine(ServerDataRuntime.SetupDataRoot, "FocMembers.dat"), FileMode.Open, FileAccess.Read))
                {
                    StreamReader txtStream = new(freader);

                    string line = txtStream.ReadLine();
                    while (line != null)
                    {
                        // Ignore '#'
                        if (line.Length > 0 && !line.StartsWith("#"))
                            // Add to list
                            tmp.Add(line);

                        // Next
                        line = txtStream.ReadLine();
                    }
                }

                tmp.TrimExcess();
                _members = tmp;

                pt.Stop();

                _log.Info($"{pt}FOC cache {_members.Count} members loaded.");

                return true;
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
                return false;
            }
        }
    }

    public bool IsMember(string callsign)
    {
        // List.Contains is case-sensitive and checks each member in turn.
        lock (_syncRoot)
            return _members.Contains(callsign);
    }

    internal List<string> _members;

    private static readonly ILog _log = LogManager.GetLogger("FocCache");

    /// <summary>
    /// The lock is static, so every FocCache instance shares it.
    /// </summary>
    private static readonly object _syncRoot = new();
}
