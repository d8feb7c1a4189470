/*
 * Delivers a WX message to one user. In modes Filter and Debug it runs a filter query against the
 * WX cache. The user's own message always passes. Debug marks each line with "+" or "-" instead of
 * dropping misses, and only output On sends the first message line.
 */
using ArcEngine.ArcObjs;

namespace ArcEngine.ArcCmds.Publish {
  using ArcShared.ArcCfg;

  sealed class PublishWx {
    public static void SendToTelnetUser(ArcConnect user, NodeUserCmd cmd)
    {
      if(user.Cfg.Wx.Output == OutputType.Off) {
        return;
      }

      bool isFilterOk;
      if(user.Cfg.Wx.Mode is ModeType.Filter or ModeType.Debug) {
        // The message's Id is always part of the query, and the user's filter is ANDed to it; for
        // Id 42 and filter F the query is "(Id = '42') AND (F)".
        var filter = "(Id = '" + cmd.Tx.Id + "')";
        if(user.Cfg.Wx.Filter.Length > 0) {
          filter += " AND (" + user.Cfg.Wx.Filter + ")";
        }
        isFilterOk = cmd.Requester.Om.Caches.Wx.IsFilterOk(filter);
      } else {
        isFilterOk = true;
      }
      if(user.Call == cmd.Requester.Call) {
        isFilterOk = true;
      }
      
      if(!isFilterOk && user.Cfg.Wx.Mode != ModeType.Debug) {
        return;
      }

      var filterChar = string.Empty;
      // Mode Debug marks matches "+" and misses "-" rather than dropping them.
      if(user.Cfg.Wx.Mode == ModeType.Debug) {
        filterChar = isFilterOk ? "+" : "-";
      }
      if(user.Cfg.Wx.Output == OutputType.On) {
        user.Send(filterChar + cmd.Tx.Msg[0]);
      }
    }
  }
}
