/*
 * Saves the text after the third token as the requester's station name, keeping its case as typed,
 * writes the user into the user cache and confirms. With three or fewer tokens, or on an
 * exception, it adds an error line and runs the name help, which publishes.
 */
using System;
using ArcEngine.ArcCmds.Publish;
using ArcShared;
using ArcShared.ArcUtils;

namespace ArcEngine.ArcCmds.User.Station
{
	public sealed class SetStationName : IArcCmd
	{
		#region IArcCmd Members

		public void Exec(NodeUserCmd cmd)
		{
			try
			{
				cmd.Tx.DistroType = DistroType.ToRequester;

                if (cmd.Rx.Split.Length > 3)
                {
                    string name = cmd.Rx.GetMsgEnd(3);

                    cmd.Requester.Cfg.Station.Name = name;
                    cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                    cmd.Tx.Msg.Add("Name set to: " + name);

                    Publisher pubNew = new Publisher();
                    pubNew.Process(cmd);
                    return;
                }

                OnError(cmd);
			}
			catch (Exception)
			{
				OnError(cmd);
			}
		}

		#endregion

		private static void OnError(NodeUserCmd cmd)
		{
			cmd.Tx.Msg.Add("Error processing Set Station Name command: " + cmd.Rx.Msg);

			SetStationNameHelp dx = new SetStationNameHelp();
			dx.Exec(cmd);
		}
	}
}
