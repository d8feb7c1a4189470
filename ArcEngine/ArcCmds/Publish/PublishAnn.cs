using System;
using ArcInterfaces.Io;
using ArcEngine.ArcObjs;
using ArcShared.ArcCfg;

namespace ArcEngine.ArcCmds.Publish;

#region PublishAnn

internal sealed class PublishAnn
{
    public static void SendToTelnetUser(ArcConnect user, NodeUserCmd cmd)
    {
        // Config Notes:
        // Variables: Stn.Ann.Mode = Normal (0), Filter (1), Filter+/-SpecialTags (2)

        // User has output off
        if (user.Cfg.Ann.Output == OutputType.Off)
        {
            return;
        }

        bool isFilterOk;
        // Filter modes query the cache by spot Id plus the user's filter. With Tx.Id 42 and filter
        // "Band = 20" the query is "(Id = '42') AND (Band = 20)".
        if (user.Cfg.Ann.Mode == ModeType.Filter || user.Cfg.Ann.Mode == ModeType.Debug)
        {
            // Filter Tests
            string filter = $"(Id = '{cmd.Tx.Id}')";  // Build query with Spot Id
            if (user.Cfg.Ann.Filter.Length > 0)
            {
                filter += " AND (" + user.Cfg.Ann.Filter + ")";
            }

            isFilterOk = cmd.Requester.Om.Caches.Ann.IsFilterOk(filter);
        }
        else
        {
            isFilterOk = true;
        }

        // DON'T suppress users own spots/ann
        if (cmd.Requester.Call == user.Call)
        {
            isFilterOk = true;
        }

        // Spot does not passes filter
        if (!isFilterOk && user.Cfg.Ann.Mode != ModeType.Debug)
        {
            return;
        }

        // In Debug mode failing announcements are still sent, marked "-"; passing ones
        // are marked "+".
        string tag = string.Empty;
        if (user.Cfg.Ann.Mode == ModeType.Debug) // Filter and show special tags
        {
            tag = isFilterOk ? "+" : "-";
        }

        // Output is sent only for On, and only the first line of Tx.Msg.
        if (user.Cfg.Ann.Output == OutputType.On)
        {
            string msg = tag + cmd.Tx.Msg[0];
            if (user.Cfg.Ann.Wrap)
            {
                SendWrappedAnnouncement(user, msg);
                return;
            }
            user.Send(msg);
        }
    }

    /// <summary>
    /// Breaks at the last space at or before index 75 and indents continuation lines by three
    /// spaces. A 100-character message with its last such space at index 70 is sent as 70
    /// characters, then "   " plus the remaining 29.
    /// </summary>
    public static void SendWrappedAnnouncement(ArcConnect user, string msg)
    {
        var tmp = string.Empty;
        // An empty or all-blank message still sends one empty line.
        var buf = msg.Trim();

        while (buf.Trim().Length > 0)
        {
            if (buf.Length <= 75)
            {
                tmp += buf;
                buf = string.Empty;
                continue;
            }
            //crlf finding
            int x = buf.LastIndexOf(' ', 75);
            // Leading spaces, such as the continuation indent, are counted so that a break is
            // never taken inside them. Without a later space, the rest is sent unbroken even when
            // longer than 75.
            int i = buf.Length - (buf.TrimStart().Length);
            if (x > i)
            {
                tmp += buf.Substring(0, x);
                user.Send(tmp);
                tmp = string.Empty;
                buf = buf.Substring(x);
                buf = "   " + buf.Trim();
            }
            else
            {
                tmp += buf;
                buf = string.Empty;
            }
        }
        user.Send(tmp);
    }
}

#endregion unique implementation
