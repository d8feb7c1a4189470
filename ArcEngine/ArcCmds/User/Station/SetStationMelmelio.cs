using System;
using ArcEngine.ArcCmds.Publish;
using ArcShared;

namespace ArcEngine.ArcCmds.User.Station
{
	/// <summary>
	/// Handles "SEt Station MelmeLio &lt;text&gt;" and stores everything after the third token as the
	/// location.
	/// </summary>
	public sealed class SetStationMelmelio : IArcCmd
	{

		#region IArcCmd Members

		public void Exec(NodeUserCmd cmd)
		{
			try
			{
				cmd.Tx.DistroType = DistroType.ToRequester;

                // At least one token after the command words is required; otherwise help is shown.
                if (cmd.Rx.Split.Length > 3)
                {
                    string melmelio = cmd.Rx.GetMsgEnd(3);

                    cmd.Requester.Cfg.Station.Melmelio = melmelio;
                    cmd.Requester.Om.Caches.User.UpSert(cmd.Requester);
                    cmd.Tx.Msg.Add("MELMELIO set to: " + melmelio);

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

		/// <summary>
		/// Sends the error line followed by the Set Station MELMELIO help text.
		/// </summary>
		private static void OnError(NodeUserCmd cmd)
		{
			cmd.Tx.Msg.Add("Error processing Set Station MELMELIO command: " + cmd.Rx.Msg);

			SetStationMelmelioHelp dx = new SetStationMelmelioHelp();
			dx.Exec(cmd);
		}
	}
}
