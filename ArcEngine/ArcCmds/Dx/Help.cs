/*
 * Two commands answer help requests for DX and DXTEST. Each queues fixed example lines, addresses
 * them only to the requester, and sends them through Publisher. Changing the examples only means
 * editing these strings.
 */
using System;
using ArcEngine.ArcCmds;
using ArcInterfaces.Io;
using ArcShared;
using log4net;
using ArcEngine.ArcCmds.Publish;

namespace ArcEngine.ArcCmds.Dx
{
	public class DxSpotUserHelp : IArcCmd
	{
		public void Exec(NodeUserCmd cmd)
		{
			// The ToRequester distribution keeps the help text to the asking user.
			cmd.Tx.DistroType = DistroType.ToRequester;
			cmd.Tx.Msg.Add("Help DX - Send a DX spot with optional comment. Examples:");
			cmd.Tx.Msg.Add("    DX N0CALL 14088.8");
			cmd.Tx.Msg.Add("    DX N1CALL 28025.5 Listening up");
			cmd.Tx.Msg.Add("    (Type HElp/Dx for more options)");
			
			var pub = new Publisher();
			pub.Process(cmd);
		}
	}

	public class DxTestHelp : IArcCmd
	{
		public void Exec(NodeUserCmd cmd)
		{
			cmd.Tx.DistroType = DistroType.ToRequester;
			cmd.Tx.Msg.Add("Help DXTEST - Format a private test DX spot echoed only to you");
			cmd.Tx.Msg.Add("    DXTEST N2CALL 21000.1 Test");
			cmd.Tx.Msg.Add("    DXTEST N3CALL 50100.5");
			cmd.Tx.Msg.Add("    (Type HElp/Dx for more options)");

			var pub = new Publisher();
			pub.Process(cmd);
		}
	}
}
