namespace ArcEngine.ArcCmds.UserProcessor;

/// <summary>
/// Pairs a user command definition with the class name handed to the factory to get a handler.
/// Capitals in the definition mark the shortest accepted abbreviation of each word.
/// </summary>
public sealed class UserCmdCfg
{
    public string Definition { get; set; }
    public string ClassName { get; set; }

    public UserCmdCfg()
    {
    }

    public UserCmdCfg(string definition, string className)
    {
        Definition = definition;
        ClassName = className;
    }
}
