using System;

namespace ArcEngine.ArcCmds;

/// <summary>
/// Describes a command class: the privilege level it needs, the kind of device that may run it,
/// whether only the sysop may run it, whether it is a command (false for help texts) and its
/// registered name.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class ArcReqInfoAttribute : Attribute
{
    public enum ArcDevice
    {
        Any
    }

    public ArcReqInfoAttribute(int privilege, ArcDevice device, bool sysopOnly, bool isCommand, string name)
    {
        Privilege = privilege;
        Device = device;
        SysopOnly = sysopOnly;
        IsCommand = isCommand;
        Name = name;
    }

    public int Privilege { get; }
    public ArcDevice Device { get; }
    public bool SysopOnly { get; }
    public bool IsCommand { get; }
    public string Name { get; }
}
