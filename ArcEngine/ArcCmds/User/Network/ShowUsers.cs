/*
 * Lists the users connected to this node, optionally with each one's DX filter. Exec walks the
 * node's connections and keeps those that qualify. In filter mode it writes one line per user with
 * call, endpoint and filter. Otherwise it collects the calls, sorts them and prints five per row.
 * The reply goes to the requester through a new Publisher.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using ArcEngine.ArcCmds.Publish;
using ArcInterfaces;
using ArcEngine.ArcObjs;

namespace ArcEngine.ArcCmds.User.Network
{
    public sealed class ShowUsersHelp : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            cmd.Tx.Msg.Add("Help Show Users - Display the users connected to the node");
            cmd.Tx.Msg.Add("    SHow Users");
            cmd.Tx.Msg.Add("    SHow/Users");
            cmd.Tx.Msg.Add("    SHow Users Filters - Include each connected user's active DX filter");
            cmd.Tx.Msg.Add("    (Type HElp/NETwork for more options)");
            var pub = new Publisher();
            pub.Process(cmd);
        }
    }

    public sealed class ShowUsers : IArcCmd
    {
        public void Exec(NodeUserCmd cmd)
        {
            cmd.Tx.DistroType = DistroType.ToRequester;
            // Filter mode applies only to exactly three words with FILTERS last, as in SH USERS
            // FILTERS, in any case. Anything else gives the plain list.
            bool showFilters = cmd.Rx.Split.Length == 3 &&
                string.Equals(cmd.Rx.Split[2], "filters", StringComparison.OrdinalIgnoreCase);
            cmd.Tx.Msg.Add((showFilters ? "Users and filters connected to AR-Cluster node:" :
                "Users connected to AR-Cluster node:") + cmd.Requester.Om.ThisNode.Call);
            int loop = 0;
            string listdisplay = string.Empty;
            var users = new List<string>();
            foreach (KeyValuePair<Guid, ArcEngine.ArcObjs.ArcConnect> kvp in cmd.Requester.Om.ThisNode.ArcConnects)
            {
                // AGW/BPQ and ARC6 client users are listed even when not visible. Telnet users are
                // listed only when visible.
                if ((kvp.Value.IsVisible && kvp.Value.ConnectState == ConnectStateType.TelnetUser) ||
                    (kvp.Value.ConnectState == ConnectStateType.AgwBpqUser ||
                     kvp.Value.ConnectState == ConnectStateType.ArxClient))
                {
                    if (showFilters)
                    {
                        // The endpoint is left blank when the connection has no Io. These lines
                        // follow the collection's iteration order and are not sorted.
                        cmd.Tx.Msg.Add("  " + kvp.Value.FormattedCall + " " +
                            (kvp.Value.Io == null ? "" : kvp.Value.Io.EndPoint) + " " +
                            ArcShared.ArcUtils.UtilsSql.DisplayDxSqlFilter(kvp.Value.Cfg.Dx.Filter));
                        // This skips the name list, so in filter mode users stays empty and the
                        // grid below prints nothing.
                        continue;
                    }
                    users.Add(kvp.Value.FormattedCall);
                }
            }
            users.Sort((left, right) => left.CompareTo(right));
            foreach (string user in users)
            {
                // Each call is right-aligned in 12 columns. After five calls the row is sent and a
                // new one started, so seven users give a row of five and a row of two, with the
                // last row flushed below.
                listdisplay += user.PadLeft(12);
                if (++loop >= 5)
                {
                    cmd.Tx.Msg.Add(listdisplay);
                    loop = 0;
                    listdisplay = string.Empty;
                }
            }
            if( listdisplay.Length > 0 )
            {
                cmd.Tx.Msg.Add(listdisplay);
            }
            var pub = new Publisher();
            pub.Process(cmd);
        }
    }
} // End namespace
