/*
 * Decides whether a published DX spot reaches one text-mode user, and in what form.
 * SendToTelnetUser first applies the skimmer, output and beacon checks, then takes one of three
 * paths: a filter made only of first-valid terms, a compound filter that also has first-valid
 * terms, or the plain Filter/Debug/Needs checks. The two first-valid paths make their final
 * decision inside the user's DxCfg.WithCurrentDelivery callback. They use a FirstValidWindow, kept
 * per connection and per DxCfg object, so a skimmer report of a call on one band and mode passes
 * once per ten minutes unless its frequency moves. SendSpot then sends text, AR17 or XML, and
 * GetEnhancedDxSpot extends the text form.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ArcEngine.ArcCaches;
using ArcEngine.ArcObjs;
using ArcInterfaces.Io;
using ArcInterfaces.Spots;

namespace ArcEngine.ArcCmds.Publish {
  using ArcShared.ArcCfg;

  sealed class PublishDx {
    /// <summary>
    /// A window is only ever reached through FirstValidWindows, so each connection and DxCfg object
    /// pair has its own; Admit empties it whenever it is given a different delivery revision.
    /// </summary>
    internal sealed class FirstValidWindow {
      // First-valid reports keyed by (Call, band, mode). A repeated report of the same key is
      // suppressed for ten minutes unless its frequency moved beyond the tolerance.
      readonly Dictionary<(string Call, float Band, string Mode), (DateTime Dts, float Freq)> _reports = new();
      /// <summary>
      /// Starts at -1, so a first call with any other revision clears the map and sets _lastSweep
      /// from that spot.
      /// </summary>
      int _revision = -1;
      /// <summary>
      /// Time of the last expiry sweep, kept in spot receive time (DtsRx) rather than wall-clock
      /// time, so expiry follows the spots' own clock.
      /// </summary>
      DateTime _lastSweep;
      static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

      /// <summary>
      /// Returns true when the report should be shown. Example with tolerance 0.5: a report at t=0
      /// on 14025.0 is admitted and stored; the same call, band and mode at t=5 min on 14025.3 is
      /// refused; at t=5 min on 14026.0 it is admitted and replaces the stored entry, so the ten
      /// minutes restart from there; at t=11 min after the last stored entry it is admitted again.
      /// </summary>
      internal bool Admit(int revision, DxSpot spot, double tolerance, bool record = true)
      {
        // A new revision means the delivery settings changed, so earlier reports no longer count
        // and the sweep clock restarts at this spot.
        if(_revision != revision) {
          _reports.Clear();
          _revision = revision;
          _lastSweep = spot.DtsRx;
        }
        // The keys are copied with ToArray before any removal, because removing from a Dictionary
        // while enumerating it throws.
        if(spot.DtsRx - _lastSweep >= Window) {
          // Amortized sweep: once per window, not per spot.
          foreach(var key in _reports.Where(entry => spot.DtsRx - entry.Value.Dts >= Window).Select(entry => entry.Key).ToArray()) {
            _reports.Remove(key);
          }
          _lastSweep = spot.DtsRx;
        }
        var reportKey = (spot.Call, spot.Band, spot.Mode);
        if(_reports.TryGetValue(reportKey, out var last)) {
          var age = spot.DtsRx - last.Dts;
          // A negative age, meaning a report received earlier than the stored one, is refused as
          // well, whatever its frequency.
          if(age < TimeSpan.Zero || (age < Window && Math.Abs((double)spot.Freq - last.Freq) <= tolerance)) {
            return false; // within the window and on the same frequency
          }
        }
        // With record false the call only tests the window and leaves it unchanged;
        // SendWithCompoundFirstValid uses this when only the non-first-valid terms matched.
        if(record) {
          _reports[reportKey] = (spot.DtsRx, spot.Freq);
        }
        return true;
      }
    }

    /// <summary>
    /// Weak keys: a window goes away with its connection or DxCfg object, and a replaced DxCfg
    /// object gets a fresh, empty window.
    /// </summary>
    static readonly ConditionalWeakTable<ArcConnect, ConditionalWeakTable<DxCfg, FirstValidWindow>> FirstValidWindows = new();

    public static void SendToTelnetUser(ArcConnect user, NodeUserCmd cmd)
    {
      var dx = cmd.Tx.DxCmdMsgExt;
      var userDx = user.Cfg.Dx;
      // Read once so that WithCurrentDelivery and Admit are given the same revision for this
      // delivery.
      var deliveryRevision = userDx.GetDeliveryRevision();
      var filter = userDx.Filter;

      // Skimmer spots are never echoed back to receive-only (skimmer server) connections.
      if(dx.Skimmer && user.Io.IoCfg.Category == IoCategoryType.Server && user.ConnectState == ArcInterfaces.ConnectStateType.RcvOnly) {
        return;
      }
      if(user.Cfg.Dx.Output == OutputType.Off || !ArcEngine.ArcCmds.Dx.BeaconSpotPolicy.Allows(user.Cfg.Dx, dx)) {
        return;
      }

      // First-valid-only filter path; it is taken only for modes Filter and Debug, and other modes
      // fall through to the general checks below.
      if(FilterPreparation.SplitFirstValid(filter, out var asOne)) {
        // On this path skimmer FT4/FT8 spots are dropped outright, since only CW and RTTY skimmer
        // reports can be first-valid candidates.
        if(dx.Skimmer && dx.Mode is "FT4" or "FT8") {
          return;
        }
        var firstValidMode = userDx.Mode;
        if(firstValidMode is DxModeType.Filter or DxModeType.Debug) {
          var report = dx.SkimmerReport;
          // When the filter also parses as a compound, its WithFirst terms replace asOne; an empty
          // asOne then means every first-valid candidate matches.
          asOne = FilterPreparation.CompoundFirstValid(asOne)?.WithFirst ?? asOne;
          var matches = IsFirstValidCandidate(report) && (asOne.Length is 0 || cmd.Requester.Om.Caches.Dx.IsSpotFilterOk(cmd.Tx.Id, asOne));
          var ownReport = user.Call == cmd.Requester.Call;
          // Mode Debug still shows non-matching spots, marked with "-".
          if(!matches && !ownReport && firstValidMode is not DxModeType.Debug) {
            return;
          }
          // The callback checks again that the user's DxCfg is still this object and output is not
          // off, since the settings may have been replaced after the checks above ran.
          userDx.WithCurrentDelivery(deliveryRevision, () => {
            if(!ReferenceEquals(user.Cfg.Dx, userDx) || userDx.Output == OutputType.Off) {
              return;
            }
            // The user's own spot is always emitted and never passes through Admit, so it does not
            // enter the window.
            var emit = ownReport;
            if(!emit && matches) {
              emit = FirstValidWindows.GetOrCreateValue(user).GetOrCreateValue(userDx).Admit(deliveryRevision, report, cmd.Requester.Om.ArcServerCfg.Caches.Dx.DupeFrequencyRange);
            }
            if(emit || firstValidMode is DxModeType.Debug) {
              SendSpot(user, cmd, firstValidMode is DxModeType.Debug ? emit ? "+" : "-" : "");
            }
          });
          return;
        }
      }
      // Parsed once here and reused both by the FT4/FT8 check and by the compound path below.
      var compoundFilter = FilterPreparation.CompoundFirstValid(filter);
      bool? needsFilterMatch = null;
      if(dx.Skimmer && dx.Mode is "FT4" or "FT8") {
        // Skimmer FT4/FT8 spots must pass the filter in every mode, Needs included; the result is
        // stored so the Filter/Debug case below does not run the same check twice.
        needsFilterMatch = cmd.Requester.Om.Caches.Dx.IsSpotFilterOk(cmd.Tx.Id, compoundFilter?.WithoutFirst ?? filter);
        if(!needsFilterMatch.Value) {
          return;
        }
      }

      var mode = userDx.Mode;
      // Only when a compound filter exists and the mode is Filter or Debug; otherwise the filter
      // is used whole in the switch below.
      if(compoundFilter is not null && mode is DxModeType.Filter or DxModeType.Debug) {
        SendWithCompoundFirstValid(user, cmd, userDx, deliveryRevision, mode, compoundFilter, needsFilterMatch);
        return;
      }
      var needsFilter = true;
      switch(user.Cfg.Dx.Mode) {
      case DxModeType.Filter:
      case DxModeType.Debug:
        // An empty filter leaves needsFilter true, so every spot passes.
        if(filter.Length > 0) {
          needsFilter = needsFilterMatch ?? cmd.Requester.Om.Caches.Dx.IsSpotFilterOk(cmd.Tx.Id, filter);
        }
        break;
      case DxModeType.Needs:
        // The spot's country is wrapped in commas before the lookup, for example "DL" becomes
        // ",DL,".
        needsFilter = CheckNeedsFilter(user, cmd.Tx.DxCmdMsgExt.Mode, "," + cmd.Tx.DxCmdMsgExt.Cty + ",");
        break;
      default:
        needsFilter = true;
        break;
      }
      // Users always see their own spots, whatever the mode decided.
      if(user.Call == cmd.Requester.Call) {
        needsFilter = true;
      }

      if(!needsFilter && user.Cfg.Dx.Mode != DxModeType.Debug) {
        return;
      }

      var filterChar = string.Empty;
      // Mode Debug prefixes every text line with "+" for a filter match or "-" for a miss.
      if(user.Cfg.Dx.Mode == DxModeType.Debug) {
        filterChar = needsFilter ? "+" : "-";
      }
      SendSpot(user, cmd, filterChar);
    }

    /// <summary>
    /// Only valid skimmer reports in CW or RTTY take part in first-valid filtering; a null report
    /// never does.
    /// </summary>
    static bool IsFirstValidCandidate(DxSpot report) =>
      report is not null && report.Skimmer && report.IsSkimValid && report.Mode is "CW" or "RTTY";

    /// <summary>
    /// Applies a filter whose plain part (WithoutFirst) and first-valid part (WithFirst) may
    /// disagree. When both agree, the plain result is used as it is. When only WithFirst matches,
    /// Admit records the report and it is emitted if admitted. When only WithoutFirst matches,
    /// Admit runs without recording and the spot is emitted only if Admit refuses it.
    /// </summary>
    static void SendWithCompoundFirstValid(ArcConnect user, NodeUserCmd cmd, DxCfg settings,
        int deliveryRevision, DxModeType mode, FilterPreparation.FirstValidTerms filter,
        bool? evaluatedFilter)
    {
      var report = cmd.Tx.DxCmdMsgExt.SkimmerReport;
      var cache = cmd.Requester.Om.Caches.Dx;
      var ownReport = user.Call == cmd.Requester.Call;
      // evaluatedFilter is the FT4/FT8 result already computed against WithoutFirst by the caller,
      // so the filter is not run twice.
      var matchesWithoutFirst = ownReport || (evaluatedFilter ?? cache.IsSpotFilterOk(cmd.Tx.Id, filter.WithoutFirst));
      // For the user's own spots and for non-candidates the first-valid terms play no part, so
      // both results are equal and Admit is never reached.
      var matchesWithFirst = !ownReport && IsFirstValidCandidate(report) ?
        cache.IsSpotFilterOk(cmd.Tx.Id, filter.WithFirst) : matchesWithoutFirst;
      if(!matchesWithoutFirst && !matchesWithFirst && mode is not DxModeType.Debug) {
        return;
      }
      settings.WithCurrentDelivery(deliveryRevision, () => {
        if(!ReferenceEquals(user.Cfg.Dx, settings) || settings.Output == OutputType.Off) {
          return;
        }
        var emitFirstValid = matchesWithoutFirst;
        if(matchesWithFirst != matchesWithoutFirst && FirstValidWindows.GetOrCreateValue(user)
            .GetOrCreateValue(settings).Admit(deliveryRevision, report,
            cmd.Requester.Om.ArcServerCfg.Caches.Dx.DupeFrequencyRange, matchesWithFirst)) {
          emitFirstValid = matchesWithFirst;
        }
        if(emitFirstValid || mode is DxModeType.Debug) {
          SendSpot(user, cmd, mode is DxModeType.Debug ? emitFirstValid ? "+" : "-" : "");
        }
      });
    }

    /// <summary>
    /// The "+"/"-" marker is used only for text output; AR17 and XML send the preformatted forms,
    /// and any other output value sends nothing.
    /// </summary>
    static void SendSpot(ArcConnect user, NodeUserCmd cmd, string filterChar)
    {
      switch(user.Cfg.Dx.Output) {
      case OutputType.On:
        user.Send(filterChar + GetEnhancedDxSpot(user, cmd));
        break;
      case OutputType.AR17:
        user.Send(cmd.Tx.Arxx);
        break;
      case OutputType.XML:
        user.Send(cmd.Tx.ClientXml);
        break;
      }
    }

    /// <summary>
    /// Builds a "-"-joined extension from the comment fields the user enabled, in a fixed order,
    /// and puts it into the first message line.
    /// </summary>
    static string GetEnhancedDxSpot(ArcConnect user, NodeUserCmd cmd)
    {
      var line = string.Empty;
      // A leading "+" marks a LoTW user; fields added later follow it without a separator. For
      // example, "+" then Cty "DL" gives "+DL", and CqZone 14 then gives "+DL-14".
      if(user.Cfg.Dx.CommentExt.Lotw && cmd.Tx.DxCmdMsgExt.Lotw) {
        line = "+";
      }
      if(user.Cfg.Dx.CommentExt.Cty) {
        line = line + cmd.Tx.DxCmdMsgExt.Cty;
      }
      if(user.Cfg.Dx.CommentExt.State) {
        line = ScrubComment(line);
        line = line + cmd.Tx.DxCmdMsgExt.State;
      }
      if(user.Cfg.Dx.CommentExt.Loc) {
        line = ScrubComment(line);
        // Loc appends the state when there is one, otherwise the country.
        if(cmd.Tx.DxCmdMsgExt.State.Length > 0) {
          line = line + cmd.Tx.DxCmdMsgExt.State;
        } else {
          line = line + cmd.Tx.DxCmdMsgExt.Cty;
        }
      }
      // Section, County and Grid are added only for spots whose country is "K".
      if(user.Cfg.Dx.CommentExt.Section && cmd.Tx.DxCmdMsgExt.Cty == "K") {
        line = ScrubComment(line);
        line = line + cmd.Tx.DxCmdMsgExt.ArrlSection;
      }
      if(user.Cfg.Dx.CommentExt.County && cmd.Tx.DxCmdMsgExt.Cty == "K") {
        line = ScrubComment(line);
        line = line + cmd.Tx.DxCmdMsgExt.County;
      }
      if(user.Cfg.Dx.CommentExt.Grid && cmd.Tx.DxCmdMsgExt.Cty == "K") {
        line = ScrubComment(line);
        line = line + cmd.Tx.DxCmdMsgExt.Grid;
      }
      if(user.Cfg.Dx.CommentExt.CqZone) {
        line = ScrubComment(line);
        line = line + cmd.Tx.DxCmdMsgExt.CqZone;
      }
      if(user.Cfg.Dx.CommentExt.ItuZone) {
        line = ScrubComment(line);
        line = line + cmd.Tx.DxCmdMsgExt.ItuZone;
      }
      if(user.Cfg.Dx.CommentExt.Name) {
        line = ScrubComment(line);
        line = line + cmd.Tx.DxCmdMsgExt.Name;
      }
      if(user.Cfg.Dx.CommentExt.SkimmerQuality) {
        line = ScrubComment(line);
        line = line + cmd.Tx.DxCmdMsgExt.SkimmerQuality;
      }
      if(user.Cfg.Dx.CommentExt.SpotterCty) {
        line = ScrubComment(line);
        line = line + cmd.Tx.DxCmdMsgExt.SpotterCty;
      }
      if(user.Cfg.Dx.CommentExt.SpotterState) {
        line = ScrubComment(line);
        line = line + cmd.Tx.DxCmdMsgExt.SpotterState;
      }
      if(user.Cfg.Dx.CommentExt.SpotterLoc) {
        line = ScrubComment(line);
        if(cmd.Tx.DxCmdMsgExt.SpotterState.Length > 0) {
          line = line + cmd.Tx.DxCmdMsgExt.SpotterState;
        } else {
          line = line + cmd.Tx.DxCmdMsgExt.SpotterCty;
        }
      }
      if(user.Cfg.Dx.CommentExt.SpotterCont) {
        line = ScrubComment(line);
        line = line + cmd.Tx.DxCmdMsgExt.SpotterCont;
      }
      // Removes the single separator left when the last field appended was empty.
      if(line.EndsWith("-")) {
        line = line.Substring(0, line.Length - 1);
      }
      string msg;
      // With Eos the extension is appended after a space at the end of the line, with no length
      // limit.
      if(user.Cfg.Dx.CommentExt.Eos) {
        msg = cmd.Tx.Msg[0] + " " + line;
      } else {
        // Extensions longer than 28 characters are cut to 28 and end with "..", for a total of 30.
        if(line.Length > 28) {
          line = line.Substring(0, 28);
          line += "..";
        }
        // The extension overwrites the blank run just before the final six characters of the line;
        // if there is not enough blank space, the line is sent unchanged.
        msg = RoomInDxSpotForExtComment(cmd.Tx.Msg[0], line.Length) ? 
          cmd.Tx.Msg[0].Substring(0, cmd.Tx.Msg[0].Length - 6 - line.Length) + line + cmd.Tx.Msg[0].Substring(cmd.Tx.Msg[0].Length - 6) : 
          cmd.Tx.Msg[0];
      }
      return msg;
    }

    /// <summary>
    /// Appends a separator only when something is already there, so the first field never gets a
    /// leading "-".
    /// </summary>
    static string ScrubComment(string comment)
    {
      if(comment.Length > 0) {
        comment += "-";
      }
      return comment;
    }

    /// <summary>
    /// Example: a 40-character line and length 4 give spaceLocEnd 34 and spaceLocStart 30, so
    /// characters 30 to 33 must all be spaces, which is the span GetEnhancedDxSpot replaces.
    /// </summary>
    static bool RoomInDxSpotForExtComment(string msg, int lenght)
    {
      var dxCommentStartIndex = msg.Length - 5; 
      var spaceLocEnd = dxCommentStartIndex - 1;
      var spaceLocStart = spaceLocEnd - lenght;
      if(spaceLocStart < 0) {
        return false;
      }
      for(var i = spaceLocStart; i < spaceLocEnd; i++) {
        if(msg[i] != ' ') {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// The match is a Contains on the per-mode needs value; only CW, SSB and RTTY can match, and
    /// any other mode is filtered out.
    /// </summary>
    static bool CheckNeedsFilter(ArcConnect user, string mode, string cty)
    {
      return mode switch {
        "CW" => user.Cfg.Dx.Needs.Cw.Contains(cty),
        "SSB" => user.Cfg.Dx.Needs.Ssb.Contains(cty),
        "RTTY" => user.Cfg.Dx.Needs.Rtty.Contains(cty),
        _ => false
      };
    }
  }
}
