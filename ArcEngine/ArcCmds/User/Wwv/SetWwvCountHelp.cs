using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Wwv;

/// <summary>
///     Provider for the set Wwv count help command.
/// </summary>
public sealed class SetWwvCountHelp : IArcCmd
{
    /// <summary>
    ///     This is the interface method for all commands.
    /// </summary>
    /// <param name="cmd">Command and user object.</param>
    public void Exec(NodeUserCmd cmd)
    {
        // The help reply is addressed only to the requesting user.
        cmd.Tx.DistroType = DistroType.ToRequester;
        cmd.Tx.Msg.Add("Help Set WWV Count - Set the default number of displayed spots. Examples:");
        cmd.Tx.Msg.Add("    SEt WWv Count 20");
        cmd.Tx.Msg.Add("    set/wwv/count 10");
        // Shows that abbreviated keywords are accepted.
        cmd.Tx.Msg.Add("    se ww c 15");
        cmd.Tx.Msg.Add("    See also: SHOW/WWV/Options and help at https://cluster-help.example");
        cmd.Tx.Msg.Add("    (Type HElp/WWv for more options)");

        var publisher = new Publisher();
        publisher.Process(cmd);
    }
}
