using System;

using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Wwv;

/// <summary>
///     Provider for the set Wwv default help reply command.
/// </summary>
public sealed class SetWwvDefaultHelp : IArcCmd
{
    /// <summary>
    ///     This is the interface method for all commands.
    /// </summary>
    /// <param name="cmd">Command and user object.</param>
    public void Exec(NodeUserCmd cmd)
    {
        // The help reply is addressed only to the requesting user.
        cmd.Tx.DistroType = DistroType.ToRequester;
        // Text only; this class changes no settings.
        cmd.Tx.Msg.Add("Help Set WWV Default - Sets the WWV options to the default state. Examples:");
        cmd.Tx.Msg.Add("    SEt WWv Default");
        cmd.Tx.Msg.Add("    set/wwv/default");
        cmd.Tx.Msg.Add("    See also: SHOW/WWV/Options and help at https://cluster-help.example");
        cmd.Tx.Msg.Add("    (Type HElp/WWv for more options)");

        var publisher = new Publisher();
        publisher.Process(cmd);
    }
}
