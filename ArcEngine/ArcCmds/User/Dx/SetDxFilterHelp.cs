
/*
 * Builds the reply for a DX filter help request. It routes the reply to the requester, queues a
 * fixed series of example and rule lines into cmd.Tx.Msg, and sends them in one Process call.
 * SetDxFilter's OnError queues its own error line first and then calls Exec here, so the error and
 * this help reach the user in one published reply. The order of the Msg.Add calls is the order in
 * which the lines are sent.
 */
namespace ArcEngine.ArcCmds.User.Dx
{
  /// <summary>
  /// Help text only; these lines describe filter syntax that the parser must keep honouring, so
  /// update them together.
  /// </summary>
  public sealed class SetDxFilterHelp : IArcCmd
  {
    /// <summary>
    /// Exec reads none of the command tokens, so the output is identical whether it runs as a typed
    /// help request or from SetDxFilter's error path.
    /// </summary>
    public void Exec(NodeUserCmd cmd)
    {
      // Routes the whole reply to the requester alone. Without this line the publisher would use
      // whatever DistroType the command already carried.
      cmd.Tx.DistroType = DistroType.ToRequester;
      cmd.Tx.Msg.Add("Help Set DX Filter - Sets the DX filters. Examples:");
      cmd.Tx.Msg.Add("    SEt Dx Filter SpotterCont=NA");
      cmd.Tx.Msg.Add("    SEt/Dx/Filter SpotterCty=K");
      cmd.Tx.Msg.Add("    SEt Dx Filter SpotterState=TX");
      cmd.Tx.Msg.Add("    SEt/Dx/Filter SpotterState=[CA,NV,UT,OR,WA,NM,ID,MT]");
      cmd.Tx.Msg.Add("    SEt/Dx/Filter Cty=[K,VE] And SpotterCty=[K,VE]");
      cmd.Tx.Msg.Add("    SEt/Dx/Filter Cont=[EU,AS] And SpotterCont=[NA,EU]");
      cmd.Tx.Msg.Add("    Field=[value1,value2] matches any listed value (OR).");
      cmd.Tx.Msg.Add("    Cty<>[K,VE] excludes every listed value; equivalent to Not (Cty=[K,VE]).");
      cmd.Tx.Msg.Add("    SEt/Dx/Filter Band=[2200,630,60]");
      cmd.Tx.Msg.Add("    SEt/Dx/Filter Not (Band=2200 Or Band=630)");
      cmd.Tx.Msg.Add("    SEt/Dx/Filter Freq>=472 And Freq<=479");
      // The units stated here must match how the Band and Freq terms are compared. For example,
      // Freq>=472 And Freq<=479 in the example above is a range in kHz, not a band number.
      cmd.Tx.Msg.Add("    Band is in metres; Freq is always in kHz, including LF/MF.");
      cmd.Tx.Msg.Add("    SEt/Dx/Filter Not Skimmer Or FtSkimmer");
      cmd.Tx.Msg.Add("    SEt/Dx/Filter Not Beacon");
      cmd.Tx.Msg.Add("    SEt/Dx/Filter Skimmer And Not Beacon");
      cmd.Tx.Msg.Add("    Beacon identifies propagation-beacon spots; Beacons is accepted as an alias.");
      cmd.Tx.Msg.Add("    SET BEACON OUTPUT OFF is the master gate; ON lets this filter decide.");
      cmd.Tx.Msg.Add("    SEt/Dx/Filter FtSkimmer And Mode=FT8 And Snr>=-10");
      cmd.Tx.Msg.Add("    FtSkimmer opts into FT4/FT8. Mode selects either mode.");
      cmd.Tx.Msg.Add("    Snr aliases SkimDb (signed dB); Grid may be blank; SkimCq marks CQ.");
      cmd.Tx.Msg.Add("    FtSkimmer And TXOffset<1000 selects FT reports below 1000 Hz audio offset.");
      cmd.Tx.Msg.Add("    TXOffset is Hz above the USB dial frequency; missing values do not match comparisons.");
      cmd.Tx.Msg.Add("    Ask your sysop for the RBN FT Modes feed on port 7002 to receive TXOffset.");
      cmd.Tx.Msg.Add("    Keep filters for CQWWCW, CWT Mini, POTA or DX chasing: SAVE DX FILTER <name>.");
      cmd.Tx.Msg.Add("    Type HELP SAVE DX FILTER for saving/loading filters. Expressions are limited to 16,384 characters.");
      cmd.Tx.Msg.Add("    Pause flowing spots while editing: SET DX OUTPUT OFF. When done: SET DX OUTPUT ON.");
      // A filter must name FtSkimmer to receive FT4/FT8 spots, which is why the FtSkimmer examples
      // above include it.
      cmd.Tx.Msg.Add("    Existing filters without FT opt-in exclude FT spots.");
      // Matches the DEFAULT branch in SetDxFilter, which leaves the filter untouched when the
      // listener default is blank or fails validation.
      cmd.Tx.Msg.Add("    SET DX FILTER DEFAULT restores this listener's current nonblank, valid sysop default.");
      cmd.Tx.Msg.Add("    Missing or invalid defaults leave your existing filter unchanged.");
      cmd.Tx.Msg.Add("    See also: SHow/Dx/Options");
      cmd.Tx.Msg.Add("    Extensive filter help at https://cluster-help.example");
      cmd.Tx.Msg.Add("    (Type HElp/Dx for more options)");
      // Published here because SetDxFilter's error path relies on this help to send its queued
      // messages.
      Publish.Publisher publisher = new();
      publisher.Process(cmd);
    }
  }
}
