namespace ArcEngine.ArcCmds;

/// <summary>
/// Command interface - implemented by all commands
/// </summary>
public interface IArcCmd
{
    /// <summary>
    /// Execute a command
    /// </summary>
    /// <param name="cmd"></param>
    void Exec(NodeUserCmd cmd);
}
