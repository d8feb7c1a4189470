/*
 * Sends the login-related texts for a connection and expands brace macros inside them. The
 * pre-login, post-login, error and logout paths each first ask IsIncomingMessageApplicable whether
 * the text applies to the connection's config. They then load or read the text and pass it through
 * a macro expander. Before sign-in, a regex pass fills four macros; after sign-in, ExpandMacros
 * replaces a longer fixed list by plain string replacement.
 */
using System;
using ArcEngine.ArcCmds.Publish;
using ArcEngine.ArcObjs;
using ArcInterfaces.Io;
using ArcShared;
using ArcShared.ArcUtils;
using System.Reflection;
using log4net;

namespace ArcEngine.ArcCmds.User;

public sealed class Login
{
  private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
  internal static void PreLoginMessages(ArcConnect user, IIoDeviceCfg ioCfg)
  {
    if (!IsIncomingMessageApplicable(ioCfg, "IntroLoginFile"))
    {
      return;
    }
    SendTelnetIntroLoginFile(user, ioCfg);
  }

  internal static void PostLoginMessages(ArcConnect user, IIoDeviceCfg ioCfg)
  {
    if (!IsIncomingMessageApplicable(ioCfg, "WelcomeLoginFile"))
    {
      return;
    }
    SendTelnetWelcomeLoginFile(user, ioCfg);
    // This runs only when the welcome file applies. A config that excludes WelcomeLoginFile
    // therefore also gets no registration prompts and no SendId.
    RegistrationNagger(user);
  }
  internal static void LoginErrorMessage(ArcConnect user, IIoDeviceCfg ioCfg)
  {
    if (!IsIncomingMessageApplicable(ioCfg, "LoginErrorMsg"))
    {
      return;
    }
    // The text is read from the connection's own IoCfg, and an empty text sends nothing.
    if (!string.IsNullOrEmpty(user.Io.IoCfg.LoginErrorMsg))
    {
      user.Io.Send(ExpandPreLoginMacros(user, user.Io.IoCfg.LoginErrorMsg));
    }
  }

  internal static string GetLogoutMessage(ArcConnect user)
  {
    if (!IsIncomingMessageApplicable(user.Io.IoCfg, "LogoutMsg"))
    {
      return string.Empty;
    }
    var logout = user.Io.IoCfg.LogoutMsg;
    logout = ExpandMacros(user, logout);
    return logout;
  }

  private static bool IsIncomingMessageApplicable(IIoDeviceCfg ioCfg, string property)
  {
    // Any config that is not a ServerIoCfg always passes. For a ServerIoCfg, the policy decides
    // from its Type and the property name passed as a string.
    return ioCfg is not ServerIoCfg cfg || ServerIoMessagePolicy.IsApplicable(cfg.Type, property);
  }

  private static void SendTelnetIntroLoginFile(ArcConnect user, IIoDeviceCfg ioCfg)
  {
    if (string.IsNullOrEmpty(ioCfg.IntroLoginFile))
    {
      return;
    }

    var file = user.Om.Caches.LoginMsg.GetLoginMsg(ioCfg.IntroLoginFile);
    user.Io.Send(ExpandPreLoginMacros(user, file));
  }

  private static void SendTelnetWelcomeLoginFile(ArcConnect user, IIoDeviceCfg ioCfg)
  {
    SendLoginFile(user, ioCfg.WelcomeLoginFile);
  }

  public static void SendLoginFile(ArcConnect user, string file)
  {
    // This is gated on the connection's IoCfg, so direct public callers get the same
    // WelcomeLoginFile check.
    if (!IsIncomingMessageApplicable(user.Io.IoCfg, "WelcomeLoginFile"))
    {
      return;
    }
    if (string.IsNullOrEmpty(file))
    {
      return;
    }

    var msg = user.Om.Caches.LoginMsg.GetLoginMsg(file);
    user.Io.Send(ExpandMacros(user, msg));
  }
  #region REGISTRATION NAGGER

  private static void RegistrationNagger(ArcConnect user)
  {
    // Each prompt is independent. A field counts as missing when its string is empty and the
    // server config asks for it.
    if (user.Cfg.Station.Name.Length == 0 && user.Om.ArcServerCfg.LogIn.RequestName)
    {
      user.Send("Please update your name with the Set Station Name command.");
    }

    if (user.Cfg.Station.Melmelio.Length == 0 && user.Om.ArcServerCfg.LogIn.RequestMelmelio)
    {
      user.Send("Please update your MELMELIO with the Set Station MELMELIO command.");
    }

    // Position counts as unset only when Lat and Lon are both exactly 0.
    if (user.Cfg.Station.Lat == 0 && user.Cfg.Station.Lon == 0 && user.Om.ArcServerCfg.LogIn.RequestLatLon)
    {
      user.Send("Please update your Lat Lon with the Set Station LatLon command.");
    }

    if (user.Cfg.Station.Phone.Length == 0 && user.Om.ArcServerCfg.LogIn.RequestPhone)
    {
      user.Send("Please update your Phone number with the Set Station Phone command.");
    }

    if (user.Cfg.Station.Email.Length == 0 && user.Om.ArcServerCfg.LogIn.RequestEmail)
    {
      user.Send("Please update your Email address with the Set Station Email command.");
    }
    user.SendId();
  }
  #endregion

  private static string ExpandPreLoginMacros(ArcConnect user, string msg)
  {
    if (string.IsNullOrEmpty(msg))
      return string.Empty;

    // Matches any brace token that contains no inner braces. The four known tokens are filled, and
    // every other token, including signed-in macros such as {USERCALL}, becomes an empty string.
    return System.Text.RegularExpressions.Regex.Replace(
        msg,
        @"\{[^{}]*\}",
        m =>
        {
          switch (m.Value)
          {
            case "{CRLF}":
              return user.CrLf;
            case "{NODECALL}":
              return user.Parent.Call;
            case "{ARCVERSION}":
              return UtilsVersion.ShortVersion;
            case "{NODEUPTIME}":
              return GetNodeUptime(user);
            default:
              return string.Empty;
          }
        });
  }
  public static string ExpandMacros(ArcConnect user, string msg)
  {
    if (string.IsNullOrEmpty(msg))
      return string.Empty;

    // A user who is not signed in falls back to the regex path, which blanks user macros.
    if (!user.SignedIn)
      return ExpandPreLoginMacros(user, msg);

    // Only the listed tokens are replaced here, so unknown brace tokens stay in the text
    // unchanged.
    msg = msg.Replace("{CRLF}", user.CrLf);
    msg = msg.Replace("{NODECALL}", user.Parent.Call);
    msg = msg.Replace("{USERNAME}", user.Cfg.Station.Name);
    msg = msg.Replace("{USERCALL}", user.Call);
    msg = msg.Replace("{ARCVERSION}", UtilsVersion.ShortVersion);
    msg = msg.Replace("{NODEUPTIME}", GetNodeUptime(user));

    // The cache is queried only when the token is present, and a null latest row yields an empty
    // string.
    if (msg.Contains("{LATESTWWV}"))
    {
      System.Data.DataRow? latestWwv = user.Om.Caches.Wwv.GetLatestWwv();
      msg = msg.Replace("{LATESTWWV}",
          (latestWwv == null) ? string.Empty : ArcCmds.User.Wwv.ShowWwv.GetWwvSpot(latestWwv));
    }

    if (msg.Contains("{LATESTWCY}"))
    {
      System.Data.DataRow? latestWcy = user.Om.Caches.Wcy.GetLatestWcy();
      msg = msg.Replace("{LATESTWCY}",
          (latestWcy == null) ? string.Empty : ArcCmds.User.Wcy.ShowWcy.Format(latestWcy));
    }

    return msg;
  }

  private static string GetNodeUptime(ArcConnect user)
  {
    var uptime = user.Om.Timers.GetUptime.ToString();
    // Drops the last 8 characters and, if exactly 8 remain, prefixes "0.". For example,
    // "02:03:04.1234567" becomes "02:03:04" and then "0.02:03:04".
    uptime = uptime.Substring(0, uptime.Length - 8);

    if (uptime.Length == 8)
    {
      uptime = "0." + uptime;
    }
    return uptime;
  }
}
