/*
 * For one band, shows each country (CTY) that skimmers have reported and which skimmers reported
 * it. Exec requires exactly one band argument and maps it through GetCoverage to that band's
 * coverage cache. It then prints each CTY key followed by its skimmer calls, sorted, six to a
 * line. A wrong argument count or an unknown band adds an error line and falls through to
 * ShowSkimCtyHelp; an exception is logged and skips publishing.
 */
using ArcEngine.ArcCmds.Publish;
using ArcEngine.ArcCaches;
using ArcInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;


namespace ArcEngine.ArcCmds.User.Network
{
  /// <summary>
  /// SHOW SKIMCTY [band] - detailed skimmer node & CTY data.
  /// </summary>
  [ArcReqInfo(0, ArcReqInfoAttribute.ArcDevice.Any, false, true, "ShowSkimCty")]
  public sealed class ShowSkimCty : IArcCmd
  {
    private static readonly ILog Log = LogManager.GetLogger("ShowSkimCty");

    public void Exec(NodeUserCmd cmd)
    {
      try
      {
        // Split[2] holds the band, for example "SH SKIMCTY 20".
        if (cmd.Rx.Split.Length != 3)
        {
          cmd.Tx.Msg.Add("Error processing Show SKIMCty command: " + cmd.Rx.Msg);
          new ShowSkimCtyHelp().Exec(cmd);
          return;
        }

        cmd.Tx.DistroType = DistroType.ToRequester;
        cmd.Tx.Msg.Add("CTY   Reported by Skimmers:");

        var overview = GetCoverage(cmd.Requester.Om.Caches.SkimmerCt1boh, cmd.Rx.Split[2]);
        // The header line is already in cmd.Tx, so for an unknown band the error and the help text
        // follow it in the same reply.
        if (overview == null)
        {
          cmd.Tx.Msg.Add("Error processing Show SKIMCty command: " + cmd.Rx.Msg);
          new ShowSkimCtyHelp().Exec(cmd);
          return;
        }
        // ToArray copies the entries before looping, so the loops walk a copy rather than the live
        // dictionary.
        foreach (var cty in overview.CtyCoverageDict.ToArray())
        {
          // The CTY key fills a 6-column prefix; continuation lines use 6 spaces, so calls line
          // up.
          var outStr = cty.Key.PadRight(6);

          var list = new List<string>();
          foreach (var skimm in cty.Value.SkimmerCoverage.ToArray())
          {
            list.Add(skimm.Key);
          }
          // sort
          list.Sort((left, right) => string.Compare(left, right));

          // The counter reaches 6 on the sixth call and flushes the line; for example, 8 skimmers
          // give a line of 6 and a line of 2.
          var i = 0;
          foreach (var skim in list)
          {
            outStr += skim.PadRight(12);
            // line spans 6 skimmers
            if (++i > 5)
            {
              cmd.Tx.Msg.Add(outStr);
              i = 0;
              outStr = string.Empty.PadRight(6);
            }
          }
          // capture the stragglers
          if (i > 0)
          {
            // This line is printed only when calls remain after the last flush, so no empty line
            // follows a full row.
            cmd.Tx.Msg.Add(outStr);
          }
        }

        var p = new Publisher();
        p.Process(cmd);
      }
      catch (Exception ex)
      {
        Log.Error("SHOW/SKIMCTY failed: call=" + (cmd == null ? "(unknown)" : cmd.RequesterCallForLog), ex);
      }
    }

    /// <summary>
    /// Maps the band text to its processor's coverage cache. The match is exact, so "20m" or " 20"
    /// returns null.
    /// </summary>
    private static SkimmerCtyCoverageCache GetCoverage(SkimmerCt1bohCache cache, string band)
    {
      switch (band)
      {
        case "160":
          return cache.Skim160Processor.SkimCtyCoverageCache;
        case "80":
          return cache.Skim80Processor.SkimCtyCoverageCache;
        case "40":
          return cache.Skim40Processor.SkimCtyCoverageCache;
        case "30":
          return cache.Skim30Processor.SkimCtyCoverageCache;
        case "20":
          return cache.Skim20Processor.SkimCtyCoverageCache;
        case "17":
          return cache.Skim17Processor.SkimCtyCoverageCache;
        case "15":
          return cache.Skim15Processor.SkimCtyCoverageCache;
        case "12":
          return cache.Skim12Processor.SkimCtyCoverageCache;
        case "10":
          return cache.Skim10Processor.SkimCtyCoverageCache;
        case "6":
          return cache.Skim6Processor.SkimCtyCoverageCache;
        default:
          return null;
      }
    }

  }
}
