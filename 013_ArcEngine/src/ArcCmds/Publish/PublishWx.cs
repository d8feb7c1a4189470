using ArcEngine.ArcObjs;

namespace ArcEngine.ArcCmds.Publish {
  using static ArcShared.ArcCfg;
  using static Globals;

  sealed class PublishWx {
    public static void SendToTelnetUser(ArcConnect user, NodeUserCmd cmd)
    {
      if(user.Cfg.Wx.Output == OutputType.None) {
        return;
      }

      bool needsFilter;
      // The spot's own id is always ANDed in, so the cache tests only this report against the
      // user's filter.
      if(user.Cfg.Wx.Mode is ModeType.One or ModeType.Two) {
        var filter = "(Id = '" + cmd.Tx.Id + "')";
        if(user.Cfg.Wx.Filter.Length > 0) {
          filter += " AND (" + user.Cfg.Wx.Filter + ")";
        }
        needsFilter = cmd.Requester.Om.Caches.Wx.IsFilterOk(filter);
      } else {
        needsFilter = true;
      }
      if(user.Call == cmd.Requester.Call) {
        needsFilter = true;
      }
      
      if(!needsFilter && user.Cfg.Wx.Mode != ModeType.Two) {
        return;
      }

      var filterChar = string.Empty;
      // Mode Two marks matches "+" and misses "-" rather than dropping them.
      if(user.Cfg.Wx.Mode == ModeType.Two) {
        filterChar = needsFilter ? "+" : "-";
      }
      if(user.Cfg.Wx.Output == OutputType.Text) {
        user.Send(filterChar + cmd.Tx.Msg[0]);
      }
    }
  }
}
