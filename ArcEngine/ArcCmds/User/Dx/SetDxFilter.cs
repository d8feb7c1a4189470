using ArcEngine.ArcCaches;
using ArcShared.ArcUtils;
using System;
using System.Linq;

namespace ArcEngine.ArcCmds.User.Dx
{
  /// <summary>
  /// Three tokens clears the filter; more tokens compile the rest of the raw line as a filter or as
  /// DEFAULT.
  /// </summary>
  public sealed class SetDxFilter : IArcCmd
  {
    private static void OnError(NodeUserCmd cmd)
    {
      // Echoes at most 160 characters of the raw command so an oversized expression cannot flood
      // the reply.
      cmd.Tx.Msg.Add("Error processing Set Dx Filter command: " +
        cmd.Rx.Msg.Substring(0, Math.Min(160, cmd.Rx.Msg.Length)));
      SetDxFilterHelp setDxFilterHelp = new();
      setDxFilterHelp.Exec(cmd);
    }

    public void Exec(NodeUserCmd cmd)
    {
      cmd.Tx.DistroType           = DistroType.ToRequester;
      
      try
      {
        // Exactly three tokens means no expression was given, so the saved filter is cleared and
        // stored.
        if (cmd.Rx.Split.Length == 3)
        { // Removing the user's filter
          cmd.Requester.Cfg.Dx.Filter = string.Empty;
          cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
          cmd.Tx.Msg.Add("DX filter cleared.");
          Publish.Publisher publisher = new();
          publisher.Process(cmd);
        }
        else if (cmd.Rx.Split.Length >= 3)
        { // Valid length of command, parse into response List
          // Uses the raw text from token 3 onward so spacing and brackets inside the expression
          // survive splitting.
          string filter = cmd.Rx.GetRawMsgEnd(3);
          bool useSavedDefault = string.Equals(filter.Trim(), "DEFAULT",
            StringComparison.OrdinalIgnoreCase);
          if (useSavedDefault)
          {
            // The default comes from the server config entry matching the listener's Id and of
            // type Telnet; a non-server connection yields null and is treated as having no default.
            ArcShared.ServerIoCfg? incoming = cmd.Requester.Io?.IoCfg as ArcShared.ServerIoCfg;
            ArcShared.ServerIoCfg? ioCfg = incoming is null ? null :
              cmd.Requester.Om.ArcServerCfg.IoDevices.Server.List
                .FirstOrDefault(item => item.Id == incoming.Id &&
                  item.Type == ArcInterfaces.Io.ServerIoType.Telnet);
            filter = ioCfg?.DefaultDxFilter;
            // Blank or whitespace defaults return early, before any change to the requester's
            // filter.
            if (string.IsNullOrWhiteSpace(filter))
            {
              cmd.Tx.Msg.Add("This listener has no nonblank default DX filter. " +
                "Your current filter is unchanged.");
              new Publish.Publisher().Process(cmd);
              return;
            }
          }
          // Compilation can fail on the saved default too; the previous filter is kept in either
          // case.
          if (!FilterPreparation.TryPrepareCommand(cmd.Requester.Om.Caches.Dx.DataSet.Tables[0],
                filter, cmd.Requester.Call, SqlFilterType.Dx,
                out string compiledFilter, out string validationMessage, out bool normalizedOperators))
          {
            cmd.Tx.Msg.Add("DX filter rejected: " + validationMessage);
            cmd.Tx.Msg.Add("Your previous DX filter is unchanged. Use a Boolean expression, " +
              "for example: band=20 AND not skimmer.");
            new Publish.Publisher().Process(cmd);
            return;
          }

          // \/ \/ \/ Here we need to check to see if CT1BOH is enabled or not.  If CT1BOH
          // Processing is not enabled and CT1BOH specific attributes are requested in a
          // DX Filter command, we will want to advise the user of that, and then fail the
          // setting of the DX filter.
          if (!cmd.Requester.Om.ArcServerCfg.SpotProcessing.EnableCt1bohProcessing &&
            UtilsString.DxFilterContainsCt1boh(compiledFilter))
          {
            cmd.Tx.Msg.Add("Your DX filter contains a term that is specific to CT1BOH filters.   CT1BOH");
            cmd.Tx.Msg.Add("processing is NOT enabled on this node so the current DX filter command is");
            cmd.Tx.Msg.Add("ignored.  Contact your sysop for details on CT1BOH processing.");
            Publish.Publisher publisher = new();
            publisher.Process(cmd);
          }
          else
          { // CT1BOH is enabled or no CT1BOH filter is being set in this command
            // The filter is stored, its spot plan prepared and the user saved only after this
            // second validation passes.
            if (cmd.Requester.Om.Caches.Dx.IsValidFilter(compiledFilter))
            { // Returned filter is a valid DX Filter, so set it in the DxOptions
              cmd.Requester.Cfg.Dx.Filter = compiledFilter;
              cmd.Requester.Om.Caches.Dx.PrepareSpotFilterPlan(compiledFilter);
              cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
              cmd.Tx.Msg.Add("DX filter set to: " + UtilsSql.DisplayDxSqlFilter(compiledFilter));
              if (normalizedOperators)
              {
                cmd.Tx.Msg.Add("Operator spelling corrected and saved (&&/||/==/!= -> AND/OR/=/<>).");
              }
              // Informational only; the filter is saved even when FTSKIMMER is combined with
              // CT1BOH terms.
              if (FtFilterPolicy.HasCt1bohFtBranch(compiledFilter))
              {
                cmd.Tx.Msg.Add("INFO: A filter branch combines FTSKIMMER with CT1BOH terms.");
                cmd.Tx.Msg.Add("FT Modes spots do not receive CT1BOH quality flags or coverage values. "
                  + "Requiring SKIMVALID will not match FT spots; NOT SKIMBUSTED does not validate them.");
                cmd.Tx.Msg.Add("Your filter was saved unchanged; no terms were ignored.");
              }
              Publish.Publisher publisher = new();
              publisher.Process(cmd);
            }
            else
            { // This variant implies a flaw in the IsValidFilter() method, so return an error
              // Validation failure after successful compilation; OnError then appends the help and
              // publishes.
              cmd.Tx.Msg.Add("ERROR - The requested DX filter did not pass validation and was rejected.  Please re-check.");
              if (useSavedDefault)
              {
                cmd.Tx.Msg.Add("Your current DX filter is unchanged.");
              }
              cmd.Tx.Msg.Add("   Requested filter - " +
                compiledFilter.Substring(0, Math.Min(160, compiledFilter.Length)));
              OnError(cmd);
            }
          }
        } // End Valid Length of command, parse into Response List
        else
        { // Internal error, the command shouldn't have been called
          OnError(cmd);
        }
      }
      catch (Exception)
      { // Something went wrong in the parsing of the command, Show Help
        OnError(cmd);
      }
    }
  }
}
