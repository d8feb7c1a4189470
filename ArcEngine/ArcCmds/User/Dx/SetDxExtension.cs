using System;
using System.Collections.Generic;
using ArcShared.ArcCfg;

namespace ArcEngine.ArcCmds.User.Dx
{
  /// <summary>
  /// SET DX EXTENSION name [name ...]: each named comment extension is switched to the opposite
  /// state, e.g. "SEt Dx EXTension LOTW CTY" turns LOTW and CTY on when they were off.
  /// </summary>
  public sealed class SetDxExtension : IArcCmd
  {
    /// <summary>Option names as SHOW/DX/OPTIONS lists them, with their settings.</summary>
    private static readonly Dictionary<string, (Func<CommentExtCfg, bool> Get, Action<CommentExtCfg, bool> Set)> Options =
      new Dictionary<string, (Func<CommentExtCfg, bool>, Action<CommentExtCfg, bool>)>(StringComparer.OrdinalIgnoreCase)
      {
        { "LOTW", (c => c.Lotw, (c, v) => c.Lotw = v) },
        { "CTY", (c => c.Cty, (c, v) => c.Cty = v) },
        { "State", (c => c.State, (c, v) => c.State = v) },
        { "Loc", (c => c.Loc, (c, v) => c.Loc = v) },
        { "Section", (c => c.Section, (c, v) => c.Section = v) },
        { "County", (c => c.County, (c, v) => c.County = v) },
        { "Grid", (c => c.Grid, (c, v) => c.Grid = v) },
        { "CqZone", (c => c.CqZone, (c, v) => c.CqZone = v) },
        { "ItuZone", (c => c.ItuZone, (c, v) => c.ItuZone = v) },
        { "Name", (c => c.Name, (c, v) => c.Name = v) },
        { "SkimmerQuality", (c => c.SkimmerQuality, (c, v) => c.SkimmerQuality = v) },
        { "SpotterCTY", (c => c.SpotterCty, (c, v) => c.SpotterCty = v) },
        { "SpotterState", (c => c.SpotterState, (c, v) => c.SpotterState = v) },
        { "SpotterLoc", (c => c.SpotterLoc, (c, v) => c.SpotterLoc = v) },
        { "SpotterCont", (c => c.SpotterCont, (c, v) => c.SpotterCont = v) },
        { "EOS", (c => c.Eos, (c, v) => c.Eos = v) },
      };

    /// <inheritdoc />
    public void Exec(NodeUserCmd cmd)
    {
      try
      {
        cmd.Tx.DistroType = DistroType.ToRequester;
        // At least one name must follow SET DX EXTENSION.
        if (cmd.Rx.Split.Length < 4)
        {
          OnError(cmd);
          return;
        }

        // Every name is checked before anything changes, so one unknown name leaves all settings
        // as they were.
        for (int i = 3; i < cmd.Rx.Split.Length; i++)
        {
          if (!Options.ContainsKey(cmd.Rx.Split[i]))
          {
            OnError(cmd);
            return;
          }
        }

        CommentExtCfg ext = cmd.Requester.Cfg.Dx.CommentExt;
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 3; i < cmd.Rx.Split.Length; i++)
        {
          string name = cmd.Rx.Split[i];
          // A name given twice is switched once.
          if (!done.Add(name))
          {
            continue;
          }
          var option = Options[name];
          bool value = !option.Get(ext);
          option.Set(ext, value);
          cmd.Tx.Msg.Add("DX extension " + name.ToUpperInvariant() + " set to: " + (value ? "ON" : "OFF"));
        }
        cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
        new Publish.Publisher().Process(cmd);
      }
      catch (Exception)
      {
        OnError(cmd);
      }
    }

    private static void OnError(NodeUserCmd cmd)
    {
      cmd.Tx.Msg.Add("Error processing Set Dx Extension command: " + cmd.Rx.Msg);
      new SetDxExtensionHelp().Exec(cmd);
    }
  }
}
