/*
 * Builds the SHOW CLUSTER table: one block per node listing its signed-in users, starting with
 * this node and followed by signed-in peer nodes sorted by call. Peers come from this node's
 * direct connections and from those connections' own connections. Each node is passed to
 * ProcessNode, which returns how many users it listed, so Exec can print a final nodes/users
 * count. An exception is logged and skips publishing.
 */
using ArcEngine.ArcCmds.Publish;
using ArcEngine.ArcObjs;
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace ArcEngine.ArcCmds.User.Network
{
  [ArcReqInfo(0, ArcReqInfoAttribute.ArcDevice.Any, false, true, "ShowCluster")]
  public sealed class ShowCluster : IArcCmd
  {
    private static readonly ILog _log =
      LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    public void Exec(NodeUserCmd cmd)
    {
      var userCnt = 0;
      try
      {
        cmd.Tx.DistroType = DistroType.ToRequester;
        cmd.Tx.Msg.Add("Cluster Configuration:");
        cmd.Tx.Msg.Add("   Node         Connected stations:");

        // Add this node's users
        userCnt = ProcessNode(cmd, cmd.Requester.Om.ThisNode);

        // Add connected State node
        var nodeList = new List<ArcConnect>();
        // First level: direct connections that are signed in and are PCxx or ARX nodes.
        foreach (var node in cmd.Requester.Om.ThisNode.ArcConnects)
        {
          if (node.Value.SignedIn)
          {
            if (node.Value.ConnectState == ArcInterfaces.ConnectStateType.PcxxNode ||
              node.Value.ConnectState == ArcInterfaces.ConnectStateType.ArxNode)
            {
              nodeList.Add(node.Value);
            }
          }

          // Add connect State node
          foreach (var node2 in node.Value.ArcConnects)
          {
            if (node2.Value.SignedIn)
            {
              if (node2.Value.ConnectState == ArcInterfaces.ConnectStateType.PcxxNode ||
                node2.Value.ConnectState == ArcInterfaces.ConnectStateType.ArxNode ||
                node2.Value.ConnectState == ArcInterfaces.ConnectStateType.Pc92Node)
              {
                nodeList.Add(node2.Value);
              }
            }
          }
        }
        // Sorting by Call gives a stable output order whatever order the connection dictionaries
        // hold.
        nodeList.Sort((node1, node2) => node1.Call.CompareTo(node2.Call));
        nodeList.ForEach(node =>
        {
          userCnt += ProcessNode(cmd, node);
        });

        // The +1 counts this node itself, which is not in nodeList; for example, three peers give
        // 4.
        var cnt = nodeList.Count + 1;
        cmd.Tx.Msg.Add("Nodes/Users: " + cnt +"/" + userCnt);

        var pub = new Publisher();
        pub.Process(cmd);
      }
      catch (Exception ex)
      {
        _log.Error("SHOW/CLUSTER failed: call=" + (cmd == null ? "(unknown)" : cmd.RequesterCallForLog), ex);
      }
    }
    /// <summary>
    /// Appends one node's signed-in users in the five user connect states to cmd.Tx, five per line,
    /// and returns how many users it listed.
    /// </summary>
    private static int ProcessNode(NodeUserCmd cmd, ArcConnect node)
    {
      // Add users of this node
      var userList = new List<ArcConnect>();
      foreach (var user in node.ArcConnects)
      {
        if (user.Value.SignedIn)
        {
          if (user.Value.ConnectState == ArcInterfaces.ConnectStateType.TelnetUser ||
            user.Value.ConnectState == ArcInterfaces.ConnectStateType.ArxClient ||
            user.Value.ConnectState == ArcInterfaces.ConnectStateType.AgwBpqUser ||
            user.Value.ConnectState == ArcInterfaces.ConnectStateType.PcxxUser ||
            user.Value.ConnectState == ArcInterfaces.ConnectStateType.Pc92User)
          {
            userList.Add(user.Value);
          }
        }
      }

      var cnt = 0;
      // The node call fills a 16-column prefix; continuation lines start with 16 spaces, so users
      // line up under the first one.
      var buf = node.Call.PadRight(16);
      userList.Sort((user1, user2) => user1.Call.CompareTo(user2.Call));
      userList.ForEach(user =>
      {
        buf += user.Call.PadRight(12);
        // The line is flushed after every fifth user; for example, 7 users give a line of 5 and a
        // line of 2.
        if (++cnt == 5)
        {
          cmd.Tx.Msg.Add(buf);
          cnt = 0;
          buf = string.Empty.PadRight(16);
        }
      });

      // buf always holds at least 16 characters here, so the pending line is added in every case;
      // a node with no users prints just its call.
      if (buf.Length > 14)
      {
        cmd.Tx.Msg.Add(buf);
      }
      return userList.Count;
    }
  }
}
