using System;
using System.Reflection;
using ArcEngine.ArcCmds.Publish;
using ArcShared.ArcUtils;
using ArcInterfaces;
using ArcInterfaces.Io;
using ArcShared;
using log4net;
using ArcEngine.ArcObjs;

namespace ArcEngine.ArcCmds.Node.Pc
{
    /// <summary>
    /// Parse PC19 messages
    /// </summary>
    public sealed class AddNodePc19 : IArcCmd
	{
		#region Public Methods

		/// <summary>
		/// Create a new instance of <see cref="AddNodePc19" /> class.
		/// </summary>
		public AddNodePc19()
		{
		}

		/// <summary>
		/// Execute and process the supplied PC message.
		/// </summary>
		/// <param name="cmd">
		/// A reference to a <see cref="NodeUserCmd" /> instance.
		/// </param>
		public void Exec(NodeUserCmd cmd)
		{
			try
			{
				var t = new PrecisionTimer();
				t.Start();
				// The topology update runs through the requester with the session version, and
				// ProcessPc19 runs inside that call. The timer covers that whole call.
				var shouldRelay = cmd.Requester.ApplyPcxxTopology(
					cmd.PcxxSessionVersion,
					() => ProcessPc19(cmd));
				t.Stop();
				// The message is only forwarded when it was applied and was not a loop. It is then
				// sent on unchanged to the other PCxx nodes.
				if (shouldRelay)
				{
					_log.Info(t + cmd.Requester.Call + "->" + cmd.Rx.Msg);
					cmd.Tx.Pcxx = cmd.Rx.Msg;
					cmd.Tx.DistroType = DistroType.ToPcxxNodes;
					var p = new Publisher();
					p.Process(cmd);
				}
				else if (cmd.Requester.Om.ArcServerCfg.AppLog.LogPcxxTraffic ||
						 !cmd.Rx.Msg.StartsWith("Rejected [dupe] - ", StringComparison.Ordinal))
				{
					// A repeated message is logged only when PCxx traffic logging is on. Any other
					// message that was not applied is always logged. The check works because
					// IsPc19Loop adds the "Rejected [dupe] - " prefix.
					_log.Warn(t + cmd.Requester.Call + "->" + cmd.Rx.Msg);
				}
			}
			catch (Exception e)
			{
				// Any failure while parsing or updating is logged and then swallowed, so nothing
				// is published for that message.
				_log.Warn(
					cmd.Requester.Call + "->" + cmd.Rx.Msg + " - " +
					e.Message);
			}
		}

		/// <summary>
		/// Process a PC19 node message: each group of here, call, conference and
		/// version fields updates the requesting node or adds a new node under it.
		/// </summary>
		private static bool ProcessPc19(NodeUserCmd cmd)
		{
			// The text is read before IsPc19Loop runs, because a repeated message gets the reject
			// prefix added to cmd.Rx.Msg. The split below therefore works on the text as it was
			// received.
			var s = cmd.Rx.Msg;
			// The announcement is recorded before the loop check, so it is remembered even when it
			// turns out to be a loop.
			var isFreshMessage = cmd.Requester.RememberPcxxAnnouncement(
				"PC19",
				UtilsString.StripHop(s));
			var isLoop = IsPc19Loop(cmd);
			// A repeat that is also not fresh changes nothing. A repeat that is still fresh is
			// applied below, but it is not forwarded.
			if (isLoop && !isFreshMessage)
			{
				return false;
			}

			var p1 = s.Split(new char[] { '^' });
			// Field 0 is skipped, and the rest are read in groups of four: here, call, conference
			// and version. For example, with 10 parts the groups start at 1 and 5.
			for (var c1 = 1; c1 < p1.Length - 2; c1 += 4)
			{
				var here = p1[c1];
				var call = p1[c1 + 1];
				var conference = p1[c1 + 2];
				var versionString = p1[c1 + 3];
				// When the call is the sending node itself, its details are overwritten and it is
				// marked online.
				if (call == cmd.Requester.Call)
				{
					cmd.Requester.ConnectState = ConnectStateType.PcxxNode;
					cmd.Requester.Here = here;
					cmd.Requester.Conference = conference;
					cmd.Requester.SwVersion = versionString;
				}
				else if (cmd.Requester.GetPcxxNodeByCall(call) == null)
				{
					var ac = new ArcConnect(cmd.Requester.Om, call)
					{
						Here = here,
						Conference = conference,
						SwVersion = versionString,
						Parent = cmd.Requester,
						ConnectState = ConnectStateType.PcxxNode,
						IsVisible = true,
						SignedIn = true
					};
					cmd.Requester.AddConnect(ac);
				}
			}

			// The return value is true only when the message was not a loop, and that is what
			// allows it to be published.
			return !isLoop;
		} // ProcessPc19

		private static bool IsPc19Loop(NodeUserCmd cmd)
		{
			var norm = UtilsString.StripHop(cmd.Rx.Msg);
			// Messages are compared after the hop count is stripped, so the same message with a
			// different hop still counts as a repeat.
			if (norm == _lastPc19)
			{
				cmd.Rx.Msg = "Rejected [dupe] - " + cmd.Rx.Msg;
				cmd.Tx.DistroType = DistroType.ToNil;
				return true;
			}
			// Only the most recent message is remembered. If a different message comes in between,
			// an earlier one is no longer seen as a repeat here.
			_lastPc19 = norm;
			return false;
		} // IsPc19Loop
        #endregion Public Methods

        #region Fields

        private static readonly ILog _log =
			LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// This field is static, so one last-message value is shared by every node link.
		/// </summary>
		private static string _lastPc19 = string.Empty;

        #endregion Fields
    } // class
}
