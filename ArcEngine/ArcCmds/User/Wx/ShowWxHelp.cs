using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.User.Wx;

/// <summary>
///     Provider for the show WX help reply command.
/// </summary>
public sealed class ShowWxHelp : IArcCmd
{
    /// <summary>
    ///     This is the interface method for all commands.
    /// </summary>
    /// <param name="cmd">Command and user object.</param>
    public void Exec(NodeUserCmd cmd)
    {
        // The help reply is addressed only to the requesting user.
        cmd.Tx.DistroType = DistroType.ToRequester;
        cmd.Tx.Msg.Add("Help Show WX - Display previous WX spots");
        cmd.Tx.Msg.Add("    SHow WX");
        // The examples show field=value filters that ShowWx passes on as a query condition.
        cmd.Tx.Msg.Add("    SHow/WX SpotterCty=k");
        cmd.Tx.Msg.Add("    SHow WX SpotterState=tx or SpotterState=ok");
        cmd.Tx.Msg.Add("    SHow WX msg=*tornado*");
        cmd.Tx.Msg.Add("    SHow WX spotter=N0CALL");
        cmd.Tx.Msg.Add("    (Type HElp/Wx for more options)");

        var publisher = new Publisher();
        publisher.Process(cmd);
    }
}
